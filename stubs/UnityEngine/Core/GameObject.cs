// Stand-in for UnityEngine.GameObject (engine stand-in; scene objects and "assets" (prefabs) made by play).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Sphere and Cylinder exist in this stub, while Unity's PrimitiveType also has Capsule,
    /// Cube, Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal SceneManagement.SceneData _scene;   // meaningful on roots only
        internal bool _asset;                         // meaningful on roots only
        bool _activeSelf = true;

        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool asset)
        {
            _name = name;
            _asset = asset;
            if (!asset) _scene = SceneManagement.SceneManager.TargetScene();
            var t = new Transform();
            t._gameObject = this;
            _components.Add(t);
            All.Add(this);
        }

        // Plumbing for play: a prefab that belongs to no scene and never receives messages.
        public static GameObject CreateAsset(string name) => new GameObject(name, true);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>();
            g.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else g.AddComponent<CapsuleCollider>();
            return g;
        }

        internal bool IsAsset => transform.root.gameObject._asset;
        public Transform transform => (Transform)_components[0];
        public SceneManagement.Scene scene => new SceneManagement.Scene(transform.root.gameObject._scene);
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        /// <summary>
        /// In this stub, a tag that is not defined just gives false, while Unity's CompareTag
        /// reports an error for it.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            EngineLoop.SyncTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && !need.IsAbstract && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            _components.Add(c);
            if (c is Behaviour b) EngineLoop.Sync(b);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (!c._destroyed && c is T t) return t;
            return default;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false);
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }
        void Collect<T>(List<T> list, bool includeInactive, bool first)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in _components)
                if (!c._destroyed && c is T t) { list.Add(t); if (first) return; }
            foreach (Transform child in transform._children)
            {
                child.gameObject.Collect(list, includeInactive, first);
                if (first && list.Count > 0) return;
            }
        }
    }
}
