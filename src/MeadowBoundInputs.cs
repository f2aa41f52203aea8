using System;

/// <summary>
/// The game's input actions, as the engine generates them from the input actions asset. The
/// player's motor reads the keyboard and mouse itself; it only enables the Player map while its
/// owner is in the world and disposes of the actions when the character goes.
/// </summary>
public class MeadowBoundInputs : IDisposable
{
    private bool _playerEnabled;

    /// <summary>The Player action map.</summary>
    public PlayerActions Player => new PlayerActions(this);

    /// <summary>Turns every map off.</summary>
    public void Dispose() => _playerEnabled = false;

    /// <summary>The Player action map's handle.</summary>
    public readonly struct PlayerActions
    {
        private readonly MeadowBoundInputs _wrapper;

        public PlayerActions(MeadowBoundInputs wrapper) { _wrapper = wrapper; }

        /// <summary>Turns the map on.</summary>
        public void Enable() => _wrapper._playerEnabled = true;
    }
}
