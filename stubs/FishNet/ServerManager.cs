// Stand-in for FishNet's ServerManager and ServerObjects: an in-process server (listens on a port number, no socket), broadcasts as bytes, spawning.
using System;
using System.Collections.Generic;
using FishNet.Authenticating;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FishNet.Managing.Server
{
    public class ServerManager : MonoBehaviour
    {
        internal const ushort DefaultPort = 7770;
        private static readonly Dictionary<ushort, ServerManager> Listening = new Dictionary<ushort, ServerManager>();

        [SerializeField] private Authenticator _authenticator;
        [SerializeField] private bool _startOnHeadless = true;   // kept only: this stand-in never starts a server by itself

        private NetworkManager _networkManager;
        private ushort _port;
        private int _nextObjectId;
        private readonly Dictionary<Type, List<(Delegate handler, bool requireAuthentication)>> _handlers
            = new Dictionary<Type, List<(Delegate, bool)>>();

        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        public NetworkManager NetworkManager => _networkManager ??= GetComponent<NetworkManager>();
        public bool Started { get; private set; }
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public ServerObjects Objects { get; } = new ServerObjects();
        internal Authenticator Authenticator => _authenticator != null ? _authenticator : GetComponent<Authenticator>();

        public void SetStartOnHeadless(bool value) => _startOnHeadless = value;

        public bool StartConnection() => StartConnection(DefaultPort);

        public bool StartConnection(ushort port)
        {
            if (Started) return false;
            Raise(LocalConnectionState.Starting);
            if (Listening.TryGetValue(port, out ServerManager other) && other != null && other.Started)
            {
                Debug.LogError($"[FishNet] Server failed to start: port {port} is already in use.");
                Raise(LocalConnectionState.Stopped);
                return false;
            }
            NetQueue.Ensure();
            NetworkManager.InitializeAuthenticator();
            // Listening here only records this manager in a static table keyed by the port number,
            // so a second manager in the same process asking for that port is refused; no
            // transport is started and no socket opens, unlike FishNet, which starts its
            // transport.
            Listening[port] = this;
            _port = port;
            Started = true;
            Raise(LocalConnectionState.Started);
            return true;
        }

        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started) return false;
            Raise(LocalConnectionState.Stopping);
            // sendDisconnectMessage is never read in this stub; every client is torn down the same
            // way whatever it is, while FishNet uses it to decide whether clients are told of the
            // disconnect.
            foreach (NetworkConnection conn in new List<NetworkConnection>(Clients.Values)) Teardown(conn);
            foreach (NetworkObject nob in new List<NetworkObject>(Objects.Spawned.Values)) Despawn(nob);
            Listening.Remove(_port);
            Started = false;
            Raise(LocalConnectionState.Stopped);
            return true;
        }

        private void Raise(LocalConnectionState state) =>
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs { ConnectionState = state });

        internal static ServerManager ListeningOn(ushort port) =>
            Listening.TryGetValue(port, out ServerManager server) && server != null && server.Started ? server : null;

        // The client end reached this server: a new connection, authenticated at once when there is no authenticator.
        internal NetworkConnection Accept(Managing.Client.ClientManager client)
        {
            int id = 0;
            while (Clients.ContainsKey(id)) id++;
            var conn = new NetworkConnection(id, this, client) { IsActive = true };
            Clients[id] = conn;
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs { ConnectionState = RemoteConnectionState.Started, ConnectionId = id });
            if (Authenticator == null) Authenticate(conn);
            return conn;
        }

        internal void AuthenticationResult(NetworkConnection conn, bool passed)
        {
            if (conn == null || conn._server != this || !conn.IsActive || conn.IsAuthenticated) return;
            if (passed) Authenticate(conn);
            else conn.Disconnect(false);
        }

        // Authenticated: on the next frame the client has loaded the start scenes (the server's active scene).
        private void Authenticate(NetworkConnection conn)
        {
            conn.IsAuthenticated = true;
            NetQueue.Post(() =>
            {
                if (!conn.IsActive || conn._server != this || !Started) return;
                conn._loadedStartScenes = true;
                conn.Scenes.Add(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
                if (conn.IsLocalClient) conn._client.NetworkManager.SceneManager.ClientLoadedStartScenes(conn, false);
                NetworkManager.SceneManager.ClientLoadedStartScenes(conn, true);
                if (conn.IsLocalClient)
                {
                    var spawned = new List<int>(Objects.Spawned.Keys);
                    spawned.Sort();
                    foreach (int id in spawned) StartOnClient(Objects.Spawned[id]);
                }
            });
        }

        // The first in-process client (not an extra one) that has loaded the start scenes: objects start on the client side for it.
        internal NetworkConnection LocalClient
        {
            get
            {
                foreach (NetworkConnection conn in Clients.Values)
                    if (conn.IsActive && conn._loadedStartScenes && conn.IsLocalClient) return conn;
                return null;
            }
        }

        private void StartOnClient(NetworkObject nob) => NetQueue.Post(() =>
        {
            if (nob != null && nob.IsSpawned && !nob.IsClientInitialized && LocalClient != null) nob.StartClient();
        });

        internal void StopOnClients()
        {
            if (LocalClient != null) return;
            foreach (NetworkObject nob in new List<NetworkObject>(Objects.Spawned.Values))
                if (nob.IsClientInitialized) nob.StopClient();
        }

        internal void Drop(NetworkConnection conn, bool immediately)
        {
            if (conn._server != this || !conn.IsActive) return;
            if (immediately) conn._dropped = true;
            NetQueue.Post(() => Teardown(conn));
        }

        // The connection ends: the client is told, the objects it owns are despawned, remote Stopped is raised.
        internal void Teardown(NetworkConnection conn)
        {
            if (!Clients.TryGetValue(conn.ClientId, out NetworkConnection known) || known != conn) return;
            Clients.Remove(conn.ClientId);
            conn.IsActive = false;
            conn._loadedStartScenes = false;
            conn._client?.Lost(conn);
            StopOnClients();
            foreach (NetworkObject nob in new List<NetworkObject>(conn.Objects)) Despawn(nob);
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs { ConnectionState = RemoteConnectionState.Stopped, ConnectionId = conn.ClientId });
            conn.Scenes.Clear();
        }

        // The manager is being destroyed: stop without raising events.
        internal void Shutdown()
        {
            if (!Started) return;
            Started = false;
            Listening.Remove(_port);
            foreach (NetworkConnection conn in Clients.Values)
            {
                conn.IsActive = false;
                Managing.Client.ClientManager client = conn._client;
                if (client != null && client.NetworkManager != NetworkManager) NetQueue.Post(() => client.Lost(conn));
            }
            Clients.Clear();
            Objects.Spawned.Clear();
        }

        // ---- broadcasts ----

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new List<(Delegate, bool)>();
            list.Add((handler, requireAuthentication));
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            if (_handlers.TryGetValue(typeof(T), out var list)) list.RemoveAll(h => h.handler.Equals(handler));
        }

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!CanSend<T>()) return;
            if (connection == null || connection._server != this || !connection.IsActive || connection._dropped) return;
            if (requireAuthenticated && !connection.IsAuthenticated)
            {
                Debug.LogWarning($"[FishNet] {typeof(T).Name} not sent to connection {connection.ClientId}: it is not authenticated.");
                return;
            }
            // Delivery is a callback posted to NetQueue that hands the packed bytes to the
            // in-process client end on a later frame; nothing crosses a network.
            Send<T>(connection, NetQueue.Pack(message), channel);
        }

        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!CanSend<T>()) return;
            byte[] bytes = NetQueue.Pack(message);
            foreach (NetworkConnection conn in Clients.Values)
                if (conn.IsActive && !conn._dropped && (conn.IsAuthenticated || !requireAuthenticated)) Send<T>(conn, bytes, channel);
        }

        private bool CanSend<T>()
        {
            if (Started) return true;
            Debug.LogWarning($"[FishNet] Cannot send {typeof(T).Name}: the server is not active.");
            return false;
        }

        private static void Send<T>(NetworkConnection conn, byte[] bytes, Channel channel)
        {
            Managing.Client.ClientManager client = conn._client;
            NetQueue.Post(() => { if (client != null && !conn._dropped) client.Receive<T>(conn, bytes, channel); });
        }

        // A client's broadcast arrives: read back from its bytes and handed to the handlers for its type.
        internal void Receive<T>(NetworkConnection conn, byte[] bytes, Channel channel)
        {
            if (conn._server != this || !conn.IsActive || conn._dropped || !_handlers.TryGetValue(typeof(T), out var list) || list.Count == 0) return;
            T message = NetQueue.Unpack<T>(bytes);
            foreach (var (handler, requireAuthentication) in list.ToArray())
            {
                if (requireAuthentication && !conn.IsAuthenticated)
                {
                    Debug.LogWarning($"[FishNet] {typeof(T).Name} from connection {conn.ClientId} dropped: it is not authenticated.");
                    continue;
                }
                NetQueue.Safe(() => ((Action<NetworkConnection, T, Channel>)handler)(conn, message, channel));
            }
        }

        // ---- spawning ----


        public void Spawn(NetworkObject networkObject, NetworkConnection ownerConnection = null, Scene scene = default)
        {
            if (networkObject == null) { Debug.LogError("[FishNet] Spawn: the object is null or has no NetworkObject."); return; }
            if (!Started) { Debug.LogWarning($"[FishNet] Cannot spawn {networkObject.name}: the server is not active."); return; }
            if (networkObject.IsSpawned) return;
            if (scene.IsValid() && networkObject.transform.parent == null && networkObject.gameObject.scene != scene)
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(networkObject.gameObject, scene);
            NetworkConnection owner = ownerConnection != null && ownerConnection.IsValid ? ownerConnection : NetworkConnection.Empty;
            int id = _nextObjectId++;
            Objects.Spawned[id] = networkObject;
            if (owner.IsValid) owner.Objects.Add(networkObject);
            networkObject.StartServer(this, id, owner);
            if (networkObject.IsSpawned && LocalClient != null) StartOnClient(networkObject);
        }

        public void Despawn(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned) return;
            Forget(networkObject);
            // This stub takes no despawn type, so the GameObject is always destroyed and never
            // pooled.
            UnityEngine.Object.Destroy(networkObject.gameObject);
        }

        // Despawned without destroying (also when a spawned object is destroyed directly).
        internal void Forget(NetworkObject nob)
        {
            Objects.Spawned.Remove(nob.ObjectId);
            nob.Owner.Objects.Remove(nob);
            nob.StopAll();
        }
    }

    public class ServerObjects
    {
        public Dictionary<int, NetworkObject> Spawned { get; } = new Dictionary<int, NetworkObject>();

        // Observers are worked out when asked (NetworkObject.Observers), so there is nothing to rebuild.
        public void RebuildObservers(NetworkObject networkObject, bool timedOnly = false) { }
    }
}
