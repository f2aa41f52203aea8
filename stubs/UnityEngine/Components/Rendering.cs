// Stand-in for UnityEngine's renderers, materials, shaders, textures, meshes, lights and particle systems (engine stand-in: nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object { }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => _values[nameID] = value;
    }

    public class Renderer : Component
    {
        readonly Dictionary<int, object> _block = new Dictionary<int, object>();
        Material[] _shared = new Material[0];

        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => _shared.Length > 0 ? _shared[0] : null;
            set { if (_shared.Length == 0) _shared = new Material[1]; _shared[0] = value; }
        }

        // World box: the mesh's bounds placed by the transform when there is a mesh, else a point at the transform.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds m = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(m.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(m.center + Vector3.Scale(m.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Clear();
            if (properties != null) foreach (var kv in properties._values) _block[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest._values.Clear();
            foreach (var kv in _block) dest._values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; set; }
        /// <summary>
        /// Empty in this stub; in Unity it frees the texture's hardware resources.
        /// </summary>
        public void Release() { }
    }

    public class Sprite : Object { }

    public enum LightType { Directional = 1, Point = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public static class RenderSettings
    {
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static bool fog { get; set; }
    }

    public class ParticleSystem : Component
    {

        bool _loop = true;
        float _duration = 5f;
        MinMaxCurve _startLifetime = new MinMaxCurve(5f);

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public float duration { get => _ps._duration; set => _ps._duration = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
        }
    }
}
