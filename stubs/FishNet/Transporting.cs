// Stand-in for FishNet.Transporting and FishNet.Broadcast: connection states, their event args, channels, the broadcast marker (in-process transport, no sockets).
namespace FishNet.Transporting
{
    public enum LocalConnectionState : byte { Stopped = 0, Starting = 1, Started = 2, Stopping = 3 }
    public enum RemoteConnectionState : byte { Stopped = 0, Started = 2 }
    public enum Channel : byte { Reliable = 0 }

    public struct ServerConnectionStateArgs { public LocalConnectionState ConnectionState; }
    public struct ClientConnectionStateArgs { public LocalConnectionState ConnectionState; }
    public struct RemoteConnectionStateArgs { public RemoteConnectionState ConnectionState; public int ConnectionId; }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}
