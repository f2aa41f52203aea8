// Stand-in for FishNet.Connection.NetworkConnection: one client's connection, shared by the server and the client end in this process.
using System.Collections.Generic;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Object;
using UnityEngine.SceneManagement;

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        // What an object without an owner reports as its Owner (as FishNet's empty connection).
        internal static readonly NetworkConnection Empty = new NetworkConnection(-1, null, null);

        internal readonly ServerManager _server;
        internal ClientManager _client;            // the client end while it is connected
        internal bool _dropped, _loadedStartScenes;

        internal NetworkConnection(int clientId, ServerManager server, ClientManager client)
        {
            ClientId = clientId; _server = server; _client = client;
        }

        public int ClientId { get; }
        public bool IsValid => ClientId >= 0;
        public bool IsActive { get; internal set; }
        public bool IsAuthenticated { get; internal set; }
        public bool IsLocalClient => _client != null && !_client.IsExtra;
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();
        public HashSet<Scene> Scenes { get; } = new HashSet<Scene>();

        public void Disconnect(bool immediately) => _server?.Drop(this, immediately);
        public string GetAddress() => IsValid ? "127.0.0.1" : string.Empty;
        public override string ToString() => $"Id [{ClientId}] Address [{GetAddress()}]";
    }
}
