// Stand-in for UnityEngine.SceneManagement.SceneManager: several loaded scenes built in code by builders that play registers.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly List<SceneData> _loaded = new List<SceneData>();
        static readonly Dictionary<string, Action<Scene>> _builders = new Dictionary<string, Action<Scene>>();
        static SceneData _active, _building;
        static int _nextHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static int sceneCount => _loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(_loaded[index]);
        public static Scene GetActiveScene() => new Scene(Active());
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || !_loaded.Contains(scene._data)) return false;
            _active = scene._data;
            return true;
        }

        // Plumbing for play: how to build a named scene (its GameObjects are created inside build).
        public static void RegisterBuilder(string sceneName, Action<Scene> build) => _builders[sceneName] = build;

        // An empty loaded scene; it becomes the active one if there is none yet.
        public static Scene CreateScene(string sceneName)
        {
            // Any name is accepted here, including one that a loaded scene already uses. Unity's
            // CreateScene throws an ArgumentException when a scene with that name is already
            // loaded.
            var data = new SceneData { Handle = ++_nextHandle, Name = sceneName };
            _loaded.Add(data);
            _active ??= data;
            return new Scene(data);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneName, mode);
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) => Load(sceneName, parameters.loadSceneMode);

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // An invalid scene gives null, as in Unity. The last loaded scene is still unloaded
            // here, whereas Unity refuses to unload it and returns null. When that happens,
            // Active() later makes a new "Untitled" scene.
            if (!scene.IsValid()) return null;
            var op = new AsyncOperation();
            EngineLoop._pending.Add(() => { try { Unload(scene._data); } finally { op.Complete(); } });
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) throw new ArgumentException("MoveGameObjectToScene: the object and the scene must be valid.");
            if (go.transform.parent != null) { Debug.LogError("Gameobject is not a root in a scene"); return; }
            go._scene = scene._data;
        }

        static void Missing(string name) =>
            Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");

        /// <summary>
        /// The scene is built, and sceneLoaded is raised, before LoadScene returns. In Unity,
        /// LoadScene completes the load in the next frame, not at once.
        /// </summary>
        static Scene Load(string sceneName, LoadSceneMode mode)
        {
            if (!_builders.TryGetValue(sceneName, out Action<Scene> build)) { Missing(sceneName); return default; }
            if (mode == LoadSceneMode.Single) foreach (SceneData s in _loaded.ToArray()) Unload(s);
            var data = new SceneData { Handle = ++_nextHandle, Name = sceneName };
            _loaded.Add(data);
            if (mode == LoadSceneMode.Single || _active == null) _active = data;
            var scene = new Scene(data);
            SceneData outer = _building;
            EngineLoop.Suspend();   // Awake/OnEnable of the scene's objects run after it is built, as after deserialization
            try { _building = data; build(scene); }
            finally { _building = outer; EngineLoop.Resume(); }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        static void Unload(SceneData data)
        {
            if (!data.Loaded) return;
            foreach (GameObject g in new Scene(data).GetRootGameObjects()) EngineLoop.DestroyNow(g);
            data.Loaded = false;
            _loaded.Remove(data);
            if (_active == data) _active = _loaded.Count > 0 ? _loaded[0] : null;
            sceneUnloaded?.Invoke(new Scene(data));
        }

        static SceneData Active()
        {
            if (_active == null) CreateScene("Untitled");
            return _active;
        }

        internal static SceneData TargetScene() => _building ?? Active();
    }
}
