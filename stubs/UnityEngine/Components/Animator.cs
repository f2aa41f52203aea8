// Stand-in for UnityEngine's Animator (engine stand-in: stores its parameters, plays nothing).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public struct AnimatorStateInfo
    {
        /// <summary>
        /// Always false in this stub; Unity compares the tag of the current state.
        /// </summary>
        public bool IsTag(string tag) => false;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        readonly HashSet<int> _triggers = new HashSet<int>();

        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        /// <summary>
        /// Fixed at false here, so GetBoneTransform's null matches what Unity gives for a
        /// non-humanoid avatar.
        /// </summary>
        public bool isHuman => false;

        // A stable hash of the name (FNV-1a), so names and their hashes address the same parameter.
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        public void SetFloat(int id, float value) => _floats[id] = value;
        // Damped: the parameter eases toward the value with time constant dampTime.
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float now = GetFloat(id);
            _floats[id] = dampTime <= 0f ? value : now + (value - now) * (1f - Mathf.Exp(-deltaTime / dampTime));
        }
        public float GetFloat(int id) => _floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetBool(int id, bool value) => _bools[id] = value;
        public void SetTrigger(int id) => _triggers.Add(id);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public void SetLookAtPosition(Vector3 lookAtPosition) { }
        public void SetLookAtWeight(float weight, float bodyWeight = 0f, float headWeight = 1f, float eyesWeight = 0f, float clampWeight = 0.5f) { }
    }

    public enum HumanBodyBones
    {
        Head = 10, RightHand = 18, RightThumbProximal = 39, RightIndexProximal = 42, RightMiddleProximal = 45, RightLittleProximal = 51,
    }
}
