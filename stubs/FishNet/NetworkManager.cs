// Stand-in for FishNet's NetworkManager and InstanceFinder, plus the in-process message pump (run from EngineLoop.BeforeUpdate).
using System;
using System.Collections.Generic;
using FishNet.Authenticating;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Serializing;
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        internal static readonly List<NetworkManager> Instances = new List<NetworkManager>();

        private ServerManager _serverManager;
        private ClientManager _clientManager;
        private TimeManager _timeManager;
        private SceneManager _sceneManager;

        public ServerManager ServerManager => _serverManager ??= Part<ServerManager>();
        public ClientManager ClientManager => _clientManager ??= Part<ClientManager>();
        public TimeManager TimeManager => _timeManager ??= Part<TimeManager>();
        public SceneManager SceneManager => _sceneManager ??= Part<SceneManager>();

        public bool IsServerStarted => ServerManager.Started;
        public bool IsClientStarted => ClientManager.Started;

        // The managers are components on this object, as in the engine; made here when missing.
        private T Part<T>() where T : UnityEngine.Component
        {
            T part = GetComponent<T>();
            return part != null ? part : gameObject.AddComponent<T>();
        }

        private void Awake()
        {
            if (!Instances.Contains(this)) Instances.Add(this);
            NetQueue.Ensure();
            _ = ServerManager; _ = ClientManager; _ = TimeManager; _ = SceneManager;
            InitializeAuthenticator();
        }

        // The authenticator is the serialized one on the ServerManager, else any on this object; initialized once.
        internal void InitializeAuthenticator()
        {
            Authenticator authenticator = ServerManager.Authenticator;
            if (authenticator == null || authenticator._initialized) return;
            authenticator._initialized = true;
            authenticator.InitializeOnce(this);
            authenticator.OnAuthenticationResult += ServerManager.AuthenticationResult;
        }

        // The application quits: the connections stop as on a normal stop (clients dropped, their objects despawned).
        private void OnApplicationQuit()
        {
            _serverManager?.StopConnection(true);
            _clientManager?.StopConnection();
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            _clientManager?.Shutdown();
            _serverManager?.Shutdown();
            if (Instances.Count == 0) NetQueue.Clear();
        }
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static Managing.NetworkManager NetworkManager
        {
            get
            {
                foreach (Managing.NetworkManager manager in Managing.NetworkManager.Instances)
                    if (manager != null) return manager;
                return UnityEngine.Object.FindAnyObjectByType<Managing.NetworkManager>();
            }
        }
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
    }

    // Everything that crosses the in-process "wire" waits here for the next frame and is run in order.
    internal static class NetQueue
    {
        private static List<Action> _queue = new List<Action>();
        private static bool _hooked;

        internal static void Ensure()
        {
            if (_hooked) return;
            _hooked = true;
            EngineLoop.BeforeUpdate += Pump;
        }

        internal static void Post(Action action) { Ensure(); _queue.Add(action); }
        internal static void Clear() => _queue.Clear();

        private static void Pump()
        {
            List<Action> now = _queue;
            _queue = new List<Action>();
            foreach (Action action in now) Safe(action);
            // FishNet's TimeManager drives its own ticks; here it is advanced from this pump once
            // per frame by Time.unscaledDeltaTime, after that frame's queued messages have run.
            foreach (Managing.NetworkManager manager in Managing.NetworkManager.Instances.ToArray())
                if (manager != null) Safe(() => manager.TimeManager.Advance(Time.unscaledDeltaTime));
        }

        internal static void Safe(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static byte[] Pack<T>(T message)
        {
            var writer = new Writer();
            GenericWriter<T>.Write(writer, message);
            return writer.GetArraySegment().ToArray();
        }

        internal static T Unpack<T>(byte[] bytes)
        {
            var reader = new Reader(bytes);
            T message = GenericReader<T>.Read(reader);
            if (reader.Remaining != 0) Debug.LogWarning($"[FishNet] {typeof(T).Name}: {reader.Remaining} byte(s) left unread; its reader does not match its writer.");
            return message;
        }
    }
}
