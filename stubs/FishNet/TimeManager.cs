// Stand-in for FishNet's TimeManager: ticks at TickRate on the frame loop while the server or client is started; no latency in one process.
using System;
using UnityEngine;

namespace FishNet.Managing.Timing
{
    public class TimeManager : MonoBehaviour
    {
        private const int MaxTicksPerFrame = 5;
        private NetworkManager _networkManager;
        private double _elapsed;

        public event Action OnPreTick, OnTick, OnPostTick;

        public NetworkManager NetworkManager => _networkManager ??= GetComponent<NetworkManager>();
        public ushort TickRate { get; private set; } = 30;
        public double TickDelta => 1d / TickRate;
        public uint Tick { get; private set; }
        public long RoundTripTime => 0;

        internal void Advance(float deltaTime)
        {
            if (!NetworkManager.IsServerStarted && !NetworkManager.IsClientStarted) { _elapsed = 0; return; }
            _elapsed += deltaTime;
            for (int n = 0; _elapsed >= TickDelta; n++)
            {
                if (n == MaxTicksPerFrame) { _elapsed = 0; break; }   // a long stall does not replay every missed tick
                _elapsed -= TickDelta;
                Tick++;
                OnPreTick?.Invoke();
                OnTick?.Invoke();
                OnPostTick?.Invoke();
            }
        }
    }
}
