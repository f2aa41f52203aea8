// Stand-in for FishNet's ClientManager: an in-process client end; connects to a server of this process on a loopback address.
// Entry point for a second player: NetworkManager.ClientManager.CreateExtraClient() returns a further client with its own broadcast handlers.
using System;
using System.Collections.Generic;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Client
{
    public class ClientManager : MonoBehaviour
    {
        private NetworkManager _networkManager;
        private NetworkConnection _connection;
        private LocalConnectionState _state;
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();

        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        public NetworkManager NetworkManager => _networkManager ??= GetComponent<NetworkManager>();
        public bool Started => _state == LocalConnectionState.Started;
        public NetworkConnection Connection => _connection ?? NetworkConnection.Empty;
        // An extra client: its objects' IsOwner is false and the UI does not follow it.
        internal bool IsExtra { get; private set; }

        /// <summary>
        /// FishNet's ClientManager has no such method; here the extra client is a second
        /// ClientManager on the same object, with its own connection and its own broadcast
        /// handlers.
        /// </summary>
        public ClientManager CreateExtraClient()
        {
            ClientManager extra = gameObject.AddComponent<ClientManager>();
            extra.IsExtra = true;
            return extra;
        }

        /// <summary>
        /// With no arguments this aims at localhost on ServerManager.DefaultPort, whereas FishNet's
        /// StartConnection() takes the address and port set on the transport.
        /// </summary>
        public bool StartConnection() => StartConnection("localhost", ServerManager.DefaultPort);
        public bool StartConnection(string address) => StartConnection(address, ServerManager.DefaultPort);

        public bool StartConnection(string address, ushort port)
        {
            if (_state != LocalConnectionState.Stopped) return false;
            if (!IsExtra) NetworkManager.InitializeAuthenticator();
            SetState(LocalConnectionState.Starting);
            NetQueue.Post(() => Connect(address, port));
            return true;
        }

        private void Connect(string address, ushort port)
        {
            if (_state != LocalConnectionState.Starting) return;
            string host = address?.Trim().ToLowerInvariant();
            ServerManager server = host == "localhost" || host == "127.0.0.1" ? ServerManager.ListeningOn(port) : null;
            if (server == null)
            {
                Debug.LogWarning($"[FishNet] Could not connect to {address}:{port}: the server is unreachable.");
                SetState(LocalConnectionState.Stopped);
                return;
            }
            _connection = server.Accept(this);
            SetState(LocalConnectionState.Started);
        }

        public bool StopConnection()
        {
            if (_state == LocalConnectionState.Stopped || _state == LocalConnectionState.Stopping) return false;
            NetworkConnection conn = _connection;
            Lost(conn);
            if (conn != null) NetQueue.Post(() => conn._server.Teardown(conn));
            return true;
        }

        // This end of the connection is gone (stopped here, or dropped by the server).
        internal void Lost(NetworkConnection conn)
        {
            if (conn != _connection) return;
            SetState(LocalConnectionState.Stopping);
            _connection = null;
            if (conn != null)
            {
                conn._client = null;
                conn._loadedStartScenes = false;
                conn._server.StopOnClients();
            }
            SetState(LocalConnectionState.Stopped);
        }

        internal void Shutdown()
        {
            NetworkConnection conn = _connection;
            _connection = null;
            _state = LocalConnectionState.Stopped;
            if (conn == null) return;
            conn._client = null;
            if (conn._server.NetworkManager != NetworkManager) NetQueue.Post(() => conn._server.Teardown(conn));
        }

        private void SetState(LocalConnectionState state)
        {
            _state = state;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs { ConnectionState = state });
        }

        // ---- broadcasts ----

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new List<Delegate>();
            list.Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (_handlers.TryGetValue(typeof(T), out var list)) list.Remove(handler);
        }

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started)
            {
                Debug.LogWarning($"[FishNet] Cannot send {typeof(T).Name}: the client is not connected.");
                return;
            }
            NetworkConnection conn = _connection;
            byte[] bytes = NetQueue.Pack(message);
            NetQueue.Post(() => conn._server.Receive<T>(conn, bytes, channel));
        }

        internal void Receive<T>(NetworkConnection conn, byte[] bytes, Channel channel)
        {
            if (conn != _connection || !_handlers.TryGetValue(typeof(T), out var list) || list.Count == 0) return;
            T message = NetQueue.Unpack<T>(bytes);
            foreach (Delegate handler in list.ToArray())
                NetQueue.Safe(() => ((Action<T, Channel>)handler)(message, channel));
        }
    }
}
