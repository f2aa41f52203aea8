// Stand-in for FishNet.Object.Synchronizing.SyncVar<T>: holds its value; OnChange runs at once for the server side and on the next frame for the client side.
using System;
using System.Collections.Generic;

namespace FishNet.Object.Synchronizing
{
    internal interface ISyncVar { void Bind(NetworkBehaviour owner); }

    public class SyncVar<T> : ISyncVar
    {
        public delegate void OnChanged(T prev, T next, bool asServer);
        public event OnChanged OnChange;

        private T _value;
        [NonSerialized] private NetworkBehaviour _owner;

        public SyncVar() { }
        public SyncVar(T initialValue) => _value = initialValue;

        void ISyncVar.Bind(NetworkBehaviour owner) => _owner = owner;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T prev = _value;
                _value = value;
                NetworkBehaviour owner = _owner;
                if (owner == null || !owner.IsSpawned) return;
                if (owner.IsServerInitialized) OnChange?.Invoke(prev, value, true);
                // Before the client side starts, the value simply arrives with the spawn (OnStartClient reads it).
                if (owner.IsClientInitialized)
                    NetQueue.Post(() => { if (owner != null && owner.IsClientInitialized) OnChange?.Invoke(prev, value, false); });
            }
        }
    }
}
