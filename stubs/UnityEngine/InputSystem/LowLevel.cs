// Stand-in for the input system's low-level state structs (UnityEngine.InputSystem.LowLevel: KeyboardState, MouseState, MouseButton).
namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>
    /// Only Left exists in this stub; the input system's MouseButton also has Right, Middle,
    /// Forward and Back.
    /// </summary>
    public enum MouseButton { Left }

    public struct KeyboardState
    {
        internal Key[] pressed;
        public KeyboardState(params Key[] pressedKeys) { pressed = pressedKeys; }
    }

    public struct MouseState
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            int bit = 1 << (int)button;
            buttons = (ushort)(state ? buttons | bit : buttons & ~bit);
            return this;
        }
    }
}
