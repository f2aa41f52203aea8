// Stand-in for UnityEngine.Object: the null rule (destroyed == null), Destroy at end of frame, Instantiate, Find*.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only None exists in this stub, while Unity also offers InstanceID ordering. So
    /// FindObjectsByType below ignores its sortMode and returns objects in creation order.
    /// </summary>
    public enum FindObjectsSortMode { None = 0 }

    public class Object
    {
        static int _nextId;
        internal readonly int _id = ++_nextId;
        internal string _name = "";
        internal bool _destroyed;

        public string name
        {
            get => this is Component c ? c.gameObject._name : _name;
            set { if (this is Component c) c.gameObject._name = value; else _name = value; }
        }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject g ? g.IsAsset : obj is Component c && c.gameObject.IsAsset) { Debug.LogError("Destroying assets is not permitted to avoid data loss."); return; }
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Cloner.CopyFields(original, copy, new Dictionary<Object, Object>());
                copy._name = original._name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            EngineLoop.Suspend();
            try
            {
                GameObject root = Cloner.CopyTree(src, map);
                root._name = src._name + "(Clone)";
                root._scene = parent != null ? null : SceneManagement.SceneManager.TargetScene();
                Transform t = root.transform;
                if (parent != null)
                {
                    if (worldStays) { Vector3 p = src.transform.position; Quaternion r = src.transform.rotation; t.SetParent(parent, false); t.position = p; t.rotation = r; }
                    else t.SetParent(parent, false);
                }
                if (pos.HasValue) t.SetPositionAndRotation(pos.Value, rot.Value);
                foreach (var pair in map)
                    if (pair.Key is Component from && !(from is Transform)) Cloner.CopyFields(from, pair.Value, map);
                foreach (var pair in map)
                    if (pair.Value is Behaviour b) EngineLoop.Sync(b);
                return map[original];
            }
            finally { EngineLoop.Resume(); }
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (T t in FindAll<T>()) return t;
            return null;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => new List<T>(FindAll<T>()).ToArray();

        static IEnumerable<T> FindAll<T>() where T : Object
        {
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if (g._destroyed || g.IsAsset || !g.activeInHierarchy) continue;
                if (g is T gt) yield return gt;
                foreach (Component c in g._components)
                    if (c is T ct && !c._destroyed) yield return ct;
            }
        }
    }
}
