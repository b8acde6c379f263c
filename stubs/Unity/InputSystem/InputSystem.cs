// Stand-in for the Input System package (UnityEngine.InputSystem): Keyboard.current and Mouse.current read the input
// state the host sets through UnityEngine.HostLoop, the same state the legacy Input class reads.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock,
        PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputDevice { }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null here, whereas in the Input System Keyboard.current is null when no keyboard
        /// is connected.
        /// </summary>
        public static Keyboard current { get; } = new();
        readonly Dictionary<Key, ButtonControl> _keys = new();

        public ButtonControl anyKey { get; } = new(k => k < KeyCode.Mouse0);
        public ButtonControl this[Key key] => _keys.TryGetValue(key, out var c) ? c : _keys[key] = new ButtonControl(KeyCodeOf(key));

        // The legacy KeyCode of the same key: mostly the same name, a few renamed.
        static KeyCode KeyCodeOf(Key key)
        {
            var n = key switch
            {
                Key.Enter => "Return", Key.Backquote => "BackQuote", Key.ContextMenu => "Menu", Key.PrintScreen => "Print", Key.NumLock => "Numlock",
                _ => key.ToString().Replace("Numpad", "Keypad").Replace("Digit", "Alpha").Replace("Ctrl", "Control").Replace("Meta", "Command")
            };
            return Enum.TryParse(n, out KeyCode k) ? k : KeyCode.None;
        }
    }

    public sealed class Mouse : InputDevice
    {
        /// <summary>
        /// Never null here, unlike Mouse.current in the Input System when no mouse is connected;
        /// the rightButton and middleButton controls of the real Mouse are also absent.
        /// </summary>
        public static Mouse current { get; } = new();
        public Vector2Control position { get; } = new(() => HostLoop.MousePosition);
        public Vector2Control scroll { get; } = new(() => HostLoop.ScrollDelta);
        public ButtonControl leftButton { get; } = new(KeyCode.Mouse0);
        public ButtonControl backButton { get; } = new(KeyCode.Mouse3);
        public ButtonControl forwardButton { get; } = new(KeyCode.Mouse4);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        readonly Func<KeyCode, bool> _of;
        internal ButtonControl(KeyCode key) : this(k => k == key && key != KeyCode.None) { }
        internal ButtonControl(Func<KeyCode, bool> of) { _of = of; }
        bool Any(HashSet<KeyCode> set) { foreach (var k in set) if (_of(k)) return true; return false; }
        public bool isPressed => Any(HostLoop.Held);
        public bool wasPressedThisFrame => Any(HostLoop.Down);
    }

    public sealed class Vector2Control
    {
        readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) { _read = read; }
        public Vector2 ReadValue() => _read();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}
