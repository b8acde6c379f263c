using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxveVia;

/// <summary>
/// Key presses, preferring the Input System's Keyboard device and falling back to the legacy
/// <see cref="UnityEngine.Input"/> class, as <see cref="MouseInput"/> does. A source that throws once
/// is not tried again.
/// </summary>
internal static class Keys
{
    private static bool _newBroken, _oldBroken;

    /// <summary>Whether the key went down this frame; KeyCode.None (a key set to "off") never does.</summary>
    public static bool Pressed(KeyCode k)
    {
        if (k == KeyCode.None) return false;
        if (!_newBroken)
        {
            try
            {
                // The keys a setting can hold (F1-F12, Insert, Home, End, PageUp/Down, Pause,
                // ScrollLock, Escape) have the same names in both enums; others fall through.
                var kb = Keyboard.current;
                if (kb != null && Enum.TryParse<Key>(k.ToString(), out var key)) return kb[key].wasPressedThisFrame;
            }
            catch (Exception) { _newBroken = true; }
        }
        if (!_oldBroken)
        {
            try { return UnityEngine.Input.GetKeyDown(k); }
            catch (Exception) { _oldBroken = true; }
        }
        return false;
    }
}
