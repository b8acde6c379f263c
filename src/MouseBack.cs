using System;
using System.Linq;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// Some screens react to the mouse's "back" (and "forward") button with nothing at all.
/// If the screen has not changed shortly after such a press, FM's own arrow button is
/// clicked instead.
internal static class MouseBack
{
    /// <summary>
    /// The screen key at the moment of the press; null means no press is waiting.
    /// </summary>
    static string _before;

    static float _checkAt;

    /// The next time the screen is compared.
    static float _nextLook;

    static bool _back;

    static bool _loggedFm;

    static bool _loggedOwn;

    public static void Frame()
    {
        var back = false;
        var forward = false;
        try
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
            {
                back = mouse.backButton.wasPressedThisFrame;
                forward = mouse.forwardButton.wasPressedThisFrame;
            }
        }
        catch (Exception)
        {
            // The input system is not usable - the legacy input path.
            try
            {
                // Buttons 3 and 4 are used here as back and forward.
                back = UnityEngine.Input.GetMouseButtonDown(3);
                forward = UnityEngine.Input.GetMouseButtonDown(4);
            }
            catch (Exception) { }
        }
        if (back || forward)
        {
            // A new press restarts the wait and replaces any press still waiting.
            _before = Screen();
            _back = back;
            // FM gets 0.9 s to react, checked every 0.1 s. For example, a press at t = 10.0 is
            // compared at 10.1, 10.2 and so on, and waiting stops at 10.9.
            _checkAt = Time.unscaledTime + 0.9f;
            _nextLook = Time.unscaledTime + 0.1f;
            return;
        }
        if (_before == null || Time.unscaledTime < _nextLook)
        {
            return;
        }
        _nextLook = Time.unscaledTime + 0.1f;
        var now = Screen();
        var before = _before;
        // The screen is unchanged but there is still time left, so keep waiting.
        if (now == before && Time.unscaledTime < _checkAt)
        {
            return;
        }
        // Cleared before acting, so one press leads to at most one click.
        _before = null;
        if (now != before)
        {
            if (!_loggedFm)
            {
                _loggedFm = true;
                Plugin.Logger.LogInfo("Mouse button " + (_back ? "back" : "forward") + ": FM reacted itself.");
            }
            return;
        }
        // Only a visible, enabled button is clicked; with none found, nothing happens.
        var b = Find(_back ? "BackButton" : "ForwardButton");
        if (b == null)
        {
            return;
        }
        b.SimulateButtonClick(false);
        if (!_loggedOwn)
        {
            _loggedOwn = true;
            Plugin.Logger.LogInfo("Mouse button " + (_back ? "back" : "forward") + ": FM did not react, pressed FM's arrow button.");
        }
    }

    internal static string ScreenKey() => Screen();

    /// Every shown panel, the texts of the secondary tabs and the shown person names:
    /// what changes on a screen change.
    static string Screen()
    {
        var parts = new System.Collections.Generic.List<string>();
        foreach (var el in Panels.Shown())
        {
            if (Shown.Visible(el))
            {
                // Name and identity: two different pages can mount a panel of the same name.
                parts.Add(el.name + ":" + el.Pointer);
            }
        }
        foreach (var list in Panels.FindAll("SecondaryTabsList"))
        {
            if (Shown.Visible(list))
            {
                // At most 12 tab texts are taken per tab list.
                parts.Add(string.Join(",", Tree.Texts(list).Take(12)));
            }
        }
        // Whose page this is: several person pages mount the same panel.
        foreach (var el in Panels.FindAll("player-name").Concat(Panels.FindAll("PersonName")))
        {
            if (Shown.Visible(el))
            {
                parts.Add(Tree.Text(el));
            }
        }
        return string.Join("|", parts);
    }

    static SIButton Find(string name)
    {
        foreach (var el in Panels.FindAll(name))
        {
            if (!Shown.Visible(el))
            {
                continue;
            }
            var b = el.TryCast<SIButton>();
            if (b != null && b.enabledInHierarchy)
            {
                return b;
            }
        }
        return null;
    }
}
