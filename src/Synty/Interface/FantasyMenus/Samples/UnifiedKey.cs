/*
 * Defines one set of keyboard key names, covering letters, digits, numpad keys, arrows, function
 * keys, editing keys and modifiers.
 */
namespace Synty.Interface.FantasyMenus.Samples
{
    public enum UnifiedKey
    {
        /// <summary>
        /// None comes first, so it is zero, the default value of any unset UnifiedKey.
        /// </summary>
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Space, Enter, Tab, Backspace, Escape,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt
    }
}
