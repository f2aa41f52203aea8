// Stand-in for FishNet.Managing.Scened: loading scenes for connections on top of the engine stand-in's scenes (stacked copies, moved objects), on the next frame.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using EngineScenes = UnityEngine.SceneManagement.SceneManager;

namespace FishNet.Managing.Scened
{
    /// <summary>
    /// FishNet also has OnlineOnly (value 1) between these two; this stub leaves it out.
    /// </summary>
    public enum ReplaceOption : byte { All, None = 2 }

    public class SceneLookupData
    {
        public int Handle;
        public string Name;
        public SceneLookupData(Scene scene) { Handle = scene.handle; Name = scene.name; }
        public SceneLookupData(string name) => Name = name;

        internal Scene Find()
        {
            for (int i = 0; i < EngineScenes.sceneCount; i++)
            {
                Scene scene = EngineScenes.GetSceneAt(i);
                if (Handle != 0 ? scene.handle == Handle : scene.name == Name) return scene;
            }
            return default;
        }
    }

    public class PreferredScene
    {
        public SceneLookupData Client, Server;
        public PreferredScene(SceneLookupData lookupData) { Client = Server = lookupData; }
    }

    public class LoadOptions
    {
        public bool AllowStacking;
        public LocalPhysicsMode LocalPhysics = LocalPhysicsMode.None;
    }

    public class LoadParams
    {
        public object[] ServerParams = new object[0];
    }

    public class SceneLoadData
    {
        public SceneLookupData[] SceneLookupDatas;
        public NetworkObject[] MovedNetworkObjects = new NetworkObject[0];
        /// <summary>
        /// ReplaceScenes is never read by Load, so loading never unloads a connection's current
        /// scenes, whereas FishNet with ReplaceOption.All replaces them.
        /// </summary>
        public ReplaceOption ReplaceScenes = ReplaceOption.All;
        public PreferredScene PreferredActiveScene;
        public LoadParams Params = new LoadParams();
        public LoadOptions Options = new LoadOptions();
        public SceneLoadData(string sceneName) => SceneLookupDatas = new[] { new SceneLookupData(sceneName) };
        public SceneLoadData(Scene scene) => SceneLookupDatas = new[] { new SceneLookupData(scene) };
    }

    public class UnloadOptions
    {
        public enum ServerUnloadMode { UnloadUnused, KeepUnused }
        public ServerUnloadMode Mode = ServerUnloadMode.UnloadUnused;
    }

    public class SceneUnloadData
    {
        public SceneLookupData[] SceneLookupDatas;
        public PreferredScene PreferredActiveScene;
        public UnloadOptions Options = new UnloadOptions();
        public SceneUnloadData(Scene scene) => SceneLookupDatas = new[] { new SceneLookupData(scene) };
    }

    public class LoadQueueData
    {
        public bool AsServer;
        public NetworkConnection[] Connections;
        public SceneLoadData SceneLoadData;
    }

    public struct SceneLoadEndEventArgs
    {
        public LoadQueueData QueueData;
        public Scene[] LoadedScenes;
    }

    public class SceneManager : MonoBehaviour
    {
        private NetworkManager _networkManager;

        public event Action<SceneLoadEndEventArgs> OnLoadEnd;
        public event Action<NetworkConnection, bool> OnClientLoadedStartScenes;

        public NetworkManager NetworkManager => _networkManager ??= GetComponent<NetworkManager>();

        internal void ClientLoadedStartScenes(NetworkConnection conn, bool asServer) => OnClientLoadedStartScenes?.Invoke(conn, asServer);

        public void AddConnectionToScene(NetworkConnection conn, Scene scene)
        {
            if (conn != null && conn.IsActive && scene.IsValid()) conn.Scenes.Add(scene);
        }

        public void LoadConnectionScenes(NetworkConnection conn, SceneLoadData sceneLoadData) => LoadConnectionScenes(new[] { conn }, sceneLoadData);

        public void LoadConnectionScenes(NetworkConnection[] conns, SceneLoadData sceneLoadData)
        {
            if (!NetworkManager.IsServerStarted) { Debug.LogWarning("[FishNet] Scenes can only be loaded for connections while the server is started."); return; }
            NetQueue.Post(() => Load(conns, sceneLoadData));
        }

        // Scenes found by handle are reused; by name, a loaded one is reused unless stacking, else a copy is built.
        private void Load(NetworkConnection[] conns, SceneLoadData data)
        {
            var loaded = new List<Scene>();
            var scenes = new List<Scene>();
            foreach (SceneLookupData lookup in data.SceneLookupDatas)
            {
                Scene scene = data.Options.AllowStacking && lookup.Handle == 0 ? default : lookup.Find();
                if (!scene.IsValid() && lookup.Handle == 0 && lookup.Name != null)
                {
                    scene = EngineScenes.LoadScene(lookup.Name, new LoadSceneParameters(LoadSceneMode.Additive, data.Options.LocalPhysics));
                    if (scene.IsValid()) loaded.Add(scene);
                }
                if (scene.IsValid()) scenes.Add(scene);
            }
            if (scenes.Count > 0 && data.MovedNetworkObjects != null)
                foreach (NetworkObject nob in data.MovedNetworkObjects)
                    if (nob != null && nob.transform.parent == null) EngineScenes.MoveGameObjectToScene(nob.gameObject, scenes[0]);
            foreach (NetworkConnection conn in conns)
                foreach (Scene scene in scenes) AddConnectionToScene(conn, scene);
            SetActive(data.PreferredActiveScene);
            // OnLoadEnd is raised once, only as the server (AsServer is always true), with no
            // client-side raise, whereas FishNet raises it on clients too.
            OnLoadEnd?.Invoke(new SceneLoadEndEventArgs
            {
                QueueData = new LoadQueueData { AsServer = true, Connections = conns, SceneLoadData = data },
                LoadedScenes = loaded.ToArray()
            });
        }

        public void UnloadConnectionScenes(NetworkConnection conn, SceneUnloadData sceneUnloadData) => UnloadConnectionScenes(new[] { conn }, sceneUnloadData);

        public void UnloadConnectionScenes(NetworkConnection[] conns, SceneUnloadData sceneUnloadData) =>
            NetQueue.Post(() => Unload(conns, sceneUnloadData));

        // The connections leave the scenes; a scene no connection is in any more is unloaded (its objects despawned) unless KeepUnused.
        private void Unload(NetworkConnection[] conns, SceneUnloadData data)
        {
            var server = NetworkManager.ServerManager;
            foreach (SceneLookupData lookup in data.SceneLookupDatas)
            {
                Scene scene = lookup.Find();
                if (!scene.IsValid()) continue;
                foreach (NetworkConnection conn in conns) conn?.Scenes.Remove(scene);
                if (data.Options.Mode == UnloadOptions.ServerUnloadMode.KeepUnused) continue;
                bool used = false;
                foreach (NetworkConnection conn in server.Clients.Values) used |= conn.Scenes.Contains(scene);
                if (used) continue;
                foreach (NetworkObject nob in new List<NetworkObject>(server.Objects.Spawned.Values))
                    if (nob.gameObject.scene == scene) server.Despawn(nob);
                EngineScenes.UnloadSceneAsync(scene);
            }
            SetActive(data.PreferredActiveScene);
        }

        private static void SetActive(PreferredScene preferred)
        {
            Scene scene = preferred?.Server?.Find() ?? default;
            if (scene.IsValid()) EngineScenes.SetActiveScene(scene);
        }
    }
}
