// Stand-in for the input system's controls (UnityEngine.InputSystem.Controls: ButtonControl, KeyControl, Vector2Control).
using System;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool state;    // set by queued state events
        internal bool console;  // held by InputConsole
        readonly Func<bool> _raw;
        bool _down, _was;

        internal ButtonControl(Func<bool> raw = null) { _raw = raw ?? (() => state || console); }
        internal bool Raw => _raw();
        // Once per frame: the previous frame's value is kept for the this-frame edges.
        internal void Latch() { _was = _down; _down = Raw; }

        public bool isPressed => _down;
        public bool wasPressedThisFrame => _down && !_was;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}
