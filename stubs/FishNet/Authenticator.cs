// Stand-in for FishNet.Authenticating.Authenticator: the base of the game's authenticator; the server listens to its result.
using System;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Authenticating
{
    public abstract class Authenticator : MonoBehaviour
    {
        [NonSerialized] internal bool _initialized;

        protected NetworkManager NetworkManager { get; private set; }

        public abstract event Action<NetworkConnection, bool> OnAuthenticationResult;

        public virtual void InitializeOnce(NetworkManager networkManager) => NetworkManager = networkManager;
    }
}
