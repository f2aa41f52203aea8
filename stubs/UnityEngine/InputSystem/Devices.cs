// Stand-in for the input system's devices (InputDevice, Keyboard, Mouse); their state is set by queued events and the console.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
        internal abstract ButtonControl[] Buttons { get; }
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] _keys = new KeyControl[(int)Key.OEM5 + 1];
        readonly ButtonControl[] _all;

        internal Keyboard()
        {
            for (int i = 0; i < _keys.Length; i++) _keys[i] = new KeyControl((Key)i);
            shiftKey = new ButtonControl(() => leftShiftKey.Raw || rightShiftKey.Raw);
            ctrlKey = new ButtonControl(() => this[Key.LeftCtrl].Raw || this[Key.RightCtrl].Raw);
            altKey = new ButtonControl(() => this[Key.LeftAlt].Raw || this[Key.RightAlt].Raw);
            _all = new ButtonControl[_keys.Length + 3];
            _keys.CopyTo(_all, 0);
            _all[_keys.Length] = shiftKey; _all[_keys.Length + 1] = ctrlKey; _all[_keys.Length + 2] = altKey;
        }

        /// <summary>
        /// This is never null here, because the stub keyboard always exists. In Unity,
        /// Keyboard.current is null when no keyboard is present.
        /// </summary>
        public static Keyboard current => InputSystem.keyboard;
        public event Action<char> onTextInput;
        internal void RaiseText(char c) => onTextInput?.Invoke(c);
        internal override ButtonControl[] Buttons => _all;

        /// <summary>
        /// Key.None gives a control here, the first one in the array. Unity's keyboard indexer
        /// throws ArgumentOutOfRangeException for Key.None.
        /// </summary>
        public KeyControl this[Key key] => _keys[(int)key];
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl kKey => this[Key.K];
        public KeyControl mKey => this[Key.M];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl numLockKey => this[Key.NumLock];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
    }

    public class Mouse : InputDevice
    {
        internal Mouse() { _buttons = new[] { leftButton, rightButton, middleButton }; }
        readonly ButtonControl[] _buttons;

        /// <summary>
        /// This is never null here, because the stub mouse always exists. In Unity, Mouse.current
        /// is null when no mouse is present.
        /// </summary>
        public static Mouse current => InputSystem.mouse;
        internal override ButtonControl[] Buttons => _buttons;
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
    }
}
