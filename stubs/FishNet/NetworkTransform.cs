// Stand-in for FishNet.Component.Transforming.NetworkTransform: nothing is interpolated in one process, so Teleport has nothing to skip.
using FishNet.Object;

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        public void Teleport() { }
    }
}
