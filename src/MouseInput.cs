using System;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Mouse position and click, preferring the Input System's Mouse device and falling back
/// to the legacy <see cref="UnityEngine.Input"/> class. A source that throws once is not
/// tried again.
/// </summary>
internal static class MouseInput
{
    /// <summary>
    /// One pair of flags serves position and both button queries, so a throw in any of them retires
    /// that source for all three until the process ends.
    /// </summary>
    private static bool _newBroken, _oldBroken;

    /// <summary>Mouse position in screen space with the origin at the bottom left.</summary>
    public static bool Position(out Vector2 p)
    {
        p = default;
        if (!_newBroken)
        {
            try
            {
                var m = Mouse.current;
                // A null Mouse.current means no mouse device, not a fault, so it falls through to
                // the legacy class without marking the Input System broken.
                if (m != null) { p = m.position.ReadValue(); return true; }
            }
            catch (Exception) { _newBroken = true; }
        }
        if (!_oldBroken)
        {
            try { var v = UnityEngine.Input.mousePosition; p = new Vector2(v.x, v.y); return true; }
            catch (Exception) { _oldBroken = true; }
        }
        return false;
    }

    public static bool LeftPressed()
    {
        if (!_newBroken)
        {
            try { var m = Mouse.current; if (m != null) return m.leftButton.wasPressedThisFrame; }
            catch (Exception) { _newBroken = true; }
        }
        if (!_oldBroken)
        {
            try { return UnityEngine.Input.GetMouseButtonDown(0); }
            catch (Exception) { _oldBroken = true; }
        }
        return false;
    }

    public static bool LeftHeld()
    {
        if (!_newBroken)
        {
            try { var m = Mouse.current; if (m != null) return m.leftButton.isPressed; }
            catch (Exception) { _newBroken = true; }
        }
        if (!_oldBroken)
        {
            try { return UnityEngine.Input.GetMouseButton(0); }
            catch (Exception) { _oldBroken = true; }
        }
        return false;
    }

    /// <summary>
    /// The mouse position in the element's own panel space, origin top left and Y down -
    /// the space <see cref="Rect"/>, WorldBound and Pick all use.
    /// </summary>
    public static bool InPanel(VisualElement e, out Vector2 p)
    {
        p = default;
        var root = e?.panel?.visualTree;
        if (root == null || !Position(out var m)) return false;
        // Guards the divisions below against a zero or negative screen or panel size.
        if (Screen.width <= 0 || Screen.height <= 0) return false;
        var w = root.worldBound;
        if (w.width <= 0 || w.height <= 0) return false;
        // Scales screen pixels to panel units and flips Y; with a 1920x1080 screen, a 960x540
        // panel and the mouse at (480, 1080), the result is (240, 0).
        p = new Vector2(m.x * w.width / Screen.width, (Screen.height - m.y) * w.height / Screen.height);
        return true;
    }
}
