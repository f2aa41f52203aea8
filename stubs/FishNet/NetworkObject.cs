// Stand-in for FishNet.Object: NetworkObject, NetworkBehaviour with its start/stop callbacks, and the RPC attributes (markers: RPCs are plain calls in one process).
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace FishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
        [NonSerialized] private ServerManager _server;
        [NonSerialized] private NetworkConnection _owner;
        [NonSerialized] private NetworkBehaviour[] _behaviours;

        public int ObjectId { get; private set; } = -1;
        public NetworkConnection Owner => _owner ?? NetworkConnection.Empty;
        // The owner is the first in-process client (the one the UI follows).
        public bool IsOwner => Owner.IsActive && Owner.IsLocalClient;
        public bool IsSpawned { get; private set; }
        public bool IsServerInitialized { get; private set; }
        public bool IsClientInitialized { get; private set; }
        public NetworkManager NetworkManager => _server != null ? _server.NetworkManager : InstanceFinder.NetworkManager;

        // Authenticated connections that are in this object's scene.
        public HashSet<NetworkConnection> Observers
        {
            get
            {
                var observers = new HashSet<NetworkConnection>();
                if (IsSpawned)
                    foreach (NetworkConnection conn in _server.Clients.Values)
                        if (conn.IsAuthenticated && conn.Scenes.Contains(gameObject.scene)) observers.Add(conn);
                return observers;
            }
        }

        private void Each(Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour behaviour in _behaviours) NetQueue.Safe(() => callback(behaviour));
        }

        internal void StartServer(ServerManager server, int objectId, NetworkConnection owner)
        {
            _server = server; ObjectId = objectId; _owner = owner;
            _behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (NetworkBehaviour behaviour in _behaviours) behaviour.BindSyncVars();
            IsSpawned = IsServerInitialized = true;
            Each(b => b.OnStartNetwork());
            Each(b => b.OnStartServer());
        }

        internal void StartClient()
        {
            IsClientInitialized = true;
            Each(b => b.OnStartClient());
        }

        internal void StopClient()
        {
            Each(b => b.OnStopClient());
            IsClientInitialized = false;
        }

        internal void StopAll()
        {
            if (IsClientInitialized) StopClient();
            Each(b => b.OnStopServer());
            IsServerInitialized = false;
            Each(b => b.OnStopNetwork());
            IsSpawned = false;
        }

        private void OnDestroy()
        {
            if (IsSpawned && _server != null && _server.Started) _server.Forget(this);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private NetworkObject _networkObject;

        public NetworkObject NetworkObject => _networkObject != null ? _networkObject : (_networkObject = GetComponentInParent<NetworkObject>(true));
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkConnection.Empty;
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : InstanceFinder.NetworkManager;
        public ServerManager ServerManager => NetworkManager != null ? NetworkManager.ServerManager : null;
        public TimeManager TimeManager => NetworkManager != null ? NetworkManager.TimeManager : null;

        public virtual void Awake() { }
        public virtual void OnStartNetwork() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }

        // Lets this behaviour's SyncVars know whose side they are on.
        internal void BindSyncVars()
        {
            // FishNet wires SyncVars up through generated code; here each non-null ISyncVar field
            // declared on the behaviour's own classes, up to but not including NetworkBehaviour,
            // is found by reflection.
            for (Type t = GetType(); t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(ISyncVar).IsAssignableFrom(f.FieldType) && f.GetValue(this) is ISyncVar syncVar) syncVar.Bind(this);
        }
    }

    [AttributeUsage(AttributeTargets.Method)] public sealed class ServerRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ObserversRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class TargetRpcAttribute : Attribute { }
    /// <summary>
    /// Like the RPC attributes, [Server] is only a marker here: a marked member still runs when the
    /// server is not started, whereas FishNet's generated check returns early and logs a warning.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)] public sealed class ServerAttribute : Attribute { }
}
