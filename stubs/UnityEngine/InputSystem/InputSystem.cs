// Stand-in for the input system's InputSystem class: queued state and text events, applied at the start of the next frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        internal static readonly Keyboard keyboard = new Keyboard();
        internal static readonly Mouse mouse = new Mouse();
        static readonly object _lock = new object();
        // Each queued event carries the frame it was queued in and applies on a later frame.
        static readonly List<(int frame, Action apply)> _queue = new List<(int, Action)>();
        static readonly List<(int frame, ButtonControl[] controls, float seconds)> _presses = new List<(int, ButtonControl[], float)>();
        static readonly Dictionary<ButtonControl, (int frame, double end)> _held = new Dictionary<ButtonControl, (int, double)>();
        static readonly List<char> _text = new List<char>();
        static Vector2 _moved, _scrolled;

        static InputSystem()
        {
            mouse.position.value = new Vector2(Screen.width / 2f, Screen.height / 2f);
            EngineLoop.BeforeUpdate += Frame;
        }

        /// <summary>
        /// The time argument is ignored. A state event here takes effect by frame order, in the
        /// first frame after the one it was queued in. Unity uses the time as the event's
        /// timestamp.
        /// </summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            Action apply = null;
            if (device is Keyboard k && state is KeyboardState ks)
                apply = () =>
                {
                    foreach (ButtonControl b in k.Buttons) b.state = false;
                    if (ks.pressed != null) foreach (Key key in ks.pressed) k[key].state = true;
                };
            else if (device is Mouse m && state is MouseState ms)
                apply = () =>
                {
                    m.position.value = ms.position; m.delta.value = ms.delta; m.scroll.value = ms.scroll;
                    for (int i = 0; i < m.Buttons.Length; i++) m.Buttons[i].state = (ms.buttons & (1 << i)) != 0;
                };
            else throw new ArgumentException($"No state {typeof(TState).Name} for {device?.GetType().Name}");
            Enqueue(apply);
        }

        /// <summary>
        /// The time argument is ignored here, unlike in Unity, which stamps the event with it. Text
        /// sent to a device that is not a Keyboard is dropped.
        /// </summary>
        public static void QueueTextEvent(InputDevice device, char character, double time = -1)
        {
            if (device is Keyboard) Enqueue(() => _text.Add(character));
        }

        internal static void Enqueue(Action apply) { lock (_lock) _queue.Add((Time.frameCount, apply)); }
        internal static void Press(ButtonControl[] controls, float seconds) { lock (_lock) _presses.Add((Time.frameCount, controls, seconds)); }
        internal static void Move(Vector2 delta) => Enqueue(() => _moved += delta);
        internal static void Scroll(float y) => Enqueue(() => _scrolled.y += y);

        // Before each frame's Updates: releases expired console holds, applies what was queued
        // on earlier frames, then latches every control against its previous-frame value.
        static void Frame()
        {
            int frame = Time.frameCount;
            double now = Time.realtimeSinceStartup;
            mouse.delta.value = default; mouse.scroll.value = default;
            _moved = _scrolled = default;
            var released = new HashSet<ButtonControl>();
            foreach (var pair in new List<KeyValuePair<ButtonControl, (int frame, double end)>>(_held))
                if (pair.Value.frame < frame && now >= pair.Value.end) { _held.Remove(pair.Key); pair.Key.console = false; released.Add(pair.Key); }
            lock (_lock)
            {
                for (int i = 0; i < _queue.Count; i++)
                    if (_queue[i].frame < frame) { _queue[i].apply(); _queue.RemoveAt(i--); }
                for (int i = 0; i < _presses.Count; i++)
                {
                    var p = _presses[i];
                    // A press of a control still held (or let go this very frame) waits, so that
                    // two presses in a row give two separate presses.
                    if (p.frame >= frame || Array.Exists(p.controls, c => _held.ContainsKey(c) || released.Contains(c))) continue;
                    foreach (ButtonControl c in p.controls) { c.console = true; _held[c] = (frame, now + p.seconds); }
                    _presses.RemoveAt(i--);
                }
            }
            if (_moved != default) { mouse.delta.value = _moved; mouse.position.value += _moved; }
            if (_scrolled != default) mouse.scroll.value = _scrolled;
            foreach (ButtonControl b in keyboard.Buttons) b.Latch();
            foreach (ButtonControl b in mouse.Buttons) b.Latch();
            char[] text = _text.ToArray();
            _text.Clear();
            foreach (char c in text) keyboard.RaiseText(c);
        }
    }

    // Plumbing for the console (and tests): presses keys and buttons, types text, moves the mouse.
    public static class InputConsole
    {
        public static bool Press(string keyName, float seconds)
        {
            var controls = new List<ButtonControl>();
            foreach (string part in (keyName ?? "").Split('+'))
            {
                ButtonControl c = Find(part.Trim());
                if (c == null) return false;
                controls.Add(c);
            }
            InputSystem.Press(controls.ToArray(), Math.Max(0f, seconds));
            return true;
        }

        static ButtonControl Find(string name)
        {
            Keyboard k = InputSystem.keyboard;
            Mouse m = InputSystem.mouse;
            switch (name.ToLowerInvariant())
            {
                case "": return null;
                case "return": return k.enterKey;
                case "esc": return k.escapeKey;
                case "ctrl": return k[Key.LeftCtrl];
                case "shift": return k.leftShiftKey;
                case "alt": return k[Key.LeftAlt];
                case "leftbutton": return m.leftButton;
                case "rightbutton": return m.rightButton;
                case "middlebutton": return m.middleButton;
            }
            if (name.Length == 1 && char.IsDigit(name[0])) return k[name[0] == '0' ? Key.Digit0 : Key.Digit1 + (name[0] - '1')];
            if (char.IsLetter(name[0]) && Enum.TryParse(name, true, out Key key) && key != Key.None && Enum.IsDefined(key)) return k[key];
            return null;
        }

        public static void Type(string text)
        {
            foreach (char c in text ?? "") InputSystem.QueueTextEvent(InputSystem.keyboard, c);
        }

        public static void MoveMouse(Vector2 delta) => InputSystem.Move(delta);
        public static void Scroll(float y) => InputSystem.Scroll(y);
    }
}
