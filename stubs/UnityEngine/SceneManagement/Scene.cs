// Stand-in for UnityEngine.SceneManagement's Scene struct and load options.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    [Flags] public enum LocalPhysicsMode { None = 0, Physics3D = 2 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode) { loadSceneMode = mode; localPhysicsMode = physicsMode; }
    }

    internal sealed class SceneData { public int Handle; public string Name; public bool Loaded = true; }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData _data;
        internal Scene(SceneData data) { _data = data; }

        public int handle => _data?.Handle ?? 0;
        public string name => _data?.Name;
        public bool isLoaded => _data != null && _data.Loaded;
        public bool IsValid() => isLoaded;

        /// <summary>
        /// A default Scene gives an empty array here, and so does a scene that has been unloaded.
        /// Unity throws an ArgumentException when the scene is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            if (_data != null)
                foreach (GameObject g in GameObject.All)
                    if (g.transform.parent == null && !g._destroyed && !g._asset && g._scene == _data) roots.Add(g);
            return roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name ?? "(invalid scene)";
    }
}
