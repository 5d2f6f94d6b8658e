// Stand-in for UnityEngine.InputSystem: a keyboard and a mouse whose buttons the host presses and
// releases through StandIn.Keys. A change shows on the next frame: wasPressedThisFrame /
// wasReleasedThisFrame are true for exactly that frame. Not the real Input System.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem;

/// <summary>Keyboard keys by their Input System names (what a user types in a key preference).</summary>
public enum Key
{
    None = 0,
    Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
    LeftBracket, RightBracket, Minus, Equals,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl,
    LeftMeta, RightMeta, LeftWindows = LeftMeta, RightWindows = RightMeta,
    LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
    ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
    Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
    NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
    Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    OEM1, OEM2, OEM3, OEM4, OEM5,
}

/// <summary>A key or mouse button.</summary>
public class ButtonControl
{
    internal bool _down;
    internal int _pressedFrame = -1, _releasedFrame = -1;

    internal ButtonControl() { }

    public bool isPressed => _down;
    public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;
    public bool wasReleasedThisFrame => _releasedFrame == Time.frameCount;

    internal void Apply(bool down)
    {
        if (down == _down) return;
        _down = down;
        if (down) _pressedFrame = Time.frameCount; else _releasedFrame = Time.frameCount;
    }
}

/// <summary>The keyboard.</summary>
public class Keyboard
{
    internal static readonly Keyboard Instance = new Keyboard();
    internal readonly Dictionary<Key, ButtonControl> _keys = new Dictionary<Key, ButtonControl>();

    public static Keyboard current => Instance;

    public ButtonControl this[Key key]
    {
        get
        {
            if (key == Key.None || !Enum.IsDefined(typeof(Key), key)) throw new ArgumentOutOfRangeException(nameof(key));
            if (!_keys.TryGetValue(key, out var c)) _keys[key] = c = new ButtonControl();
            return c;
        }
    }
}

/// <summary>The mouse.</summary>
public class Mouse
{
    internal static readonly Mouse Instance = new Mouse();

    public static Mouse current => Instance;

    public ButtonControl leftButton { get; internal set; } = new ButtonControl();
}
