// Stand-in for UnityEngine's Camera (engine stand-in: real projection from the transform; nothing renders).
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        float _aspect;
        bool _aspectSet;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspectSet ? _aspect : (float)pixelWidth / pixelHeight; set { _aspect = value; _aspectSet = true; } }

        // The enabled camera tagged (or named) MainCamera, else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (!c.isActiveAndEnabled) continue;
                    // Unity matches only the MainCamera tag and gives null when no enabled camera
                    // has it; this stub also accepts these two names and falls back to the first
                    // enabled camera.
                    if (c.CompareTag("MainCamera") || c.name == "MainCamera" || c.name == "Main Camera") return c;
                    first ??= c;
                }
                return first;
            }
        }

        /// <summary>
        /// Empty in this stub; Unity renders the camera once when this is called.
        /// </summary>
        public void Render() { }

        // Camera space: x right, y up, z forward (depth), unscaled.
        Vector3 ToView(Vector3 p) => Quaternion.Inverse(transform.rotation) * (p - transform.position);
        float HalfHeight(float depth) => orthographic ? orthographicSize : depth * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = ToView(position);
            float h = HalfHeight(v.z), w = h * aspect;
            return new Vector3(0.5f + 0.5f * v.x / w, 0.5f + 0.5f * v.y / h, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 vp = WorldToViewportPoint(position);
            return new Vector3(vp.x * pixelWidth, vp.y * pixelHeight, vp.z);
        }
    }
}
