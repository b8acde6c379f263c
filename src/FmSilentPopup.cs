using System;
using BepInEx.Logging;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
///     Opens FM's tooltip for an element while its floating popup is parked out of sight, until a face for the
///     id is cached, the cursor moves, the page changes or 6 s pass.
/// </summary>
internal static class FmSilentPopup
{
    /// <summary>
    /// A run exists from Start until Stop, and Start refuses to begin a second one.
    /// </summary>
    internal static bool Busy => _run != null;

    /// <summary>Id whose run was cut short by a mouse move or a page change before a face arrived.</summary>
    internal static string? Aborted { get; set; }

    private sealed class Run
    {
        public Tooltip Tip = null!;
        public string Id = "", Name = "", Where = "";
        public float Start;
        public Vector2 Mouse;
        public bool HasMouse, Saved;
        public StyleFloat Fade;
        public StyleEnum<Visibility> Vis;
        public StyleScale Scale;
    }

    private static Run? _run;
    private static int  _logs;

    /// <summary>
    /// Null when FM's floating element or its root can't be read; a throw is treated the same way.
    /// </summary>
    private static VisualElement? Floating()
    {
        try
        {
            return Tooltip.Visuals.s_floatingElement?.m_root;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The Tooltip behind `hot` or one of its ancestors.</summary>
    internal static Tooltip? TipOf(VisualElement hot)
    {
        VisualElement? e = hot;
        // Checks hot and up to three ancestors, searching each one's whole subtree.
        for (int i = 0; i < 4 && e != null; i++, e = e.hierarchy.parent)
        {
            Tooltip? t = Tree.Find(e, x => x.TryCast<Tooltip>() != null)?.TryCast<Tooltip>();
            if (t != null) return t;
        }

        return null;
    }

    private static void Hide(VisualElement? root)
    {
        if (root == null) return;
        root.style.visibility = Visibility.Hidden;
        root.style.opacity    = 0f;
        // Hidden, transparent and shrunk to 0.001 scale, so the popup stays out of sight while any
        // one of these holds.
        root.style.scale      = new StyleScale(new Scale(new Vector3(0.001f, 0.001f, 1f)));
    }

    /// <summary>False (nothing started, nothing soiled) when FM exposes no tooltip instance.</summary>
    internal static bool Start(VisualElement hot, string id, string name, string where)
    {
        if (_run != null || hot == null || hot.panel == null || string.IsNullOrEmpty(id)) return false;
        Tooltip? tip = TipOf(hot);
        Tooltip.TooltipManipulator? man = tip?.m_manipulator;
        if (man == null) return false;
        // _run is set before ShowTooltip, so Busy is already true while FM opens the popup.
        _run = new Run { Tip = tip!, Id = id, Name = name ?? "", Where = where, Start = Time.unscaledTime };
        _run.HasMouse = MouseInput.Position(out _run.Mouse);
        // Park the pop-up before FM shows it.
        VisualElement? f = Floating();
        // The floating element's own look is saved once, before the first Hide, so Stop gives back
        // FM's values rather than the hidden ones.
        if (f != null)
        {
            _run.Fade = f.style.opacity;
            _run.Vis  = f.style.visibility;
            _run.Scale = f.style.scale;
            _run.Saved = true;
            Hide(f);
        }

        try
        {
            Tooltip.TooltipManipulator.ShowTooltip(man);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"{where}: could not open FM's popup for {name} invisibly - {e.Message}");
            // Stop puts back any saved look and clears the run.
            Stop();
            return false;
        }

        // ShowTooltip may create the floating element or reset its style, so it is looked up,
        // saved if not yet saved, and hidden again.
        f = Floating();
        if (f != null && !_run.Saved) { _run.Fade = f.style.opacity; _run.Vis = f.style.visibility; _run.Scale = f.style.scale; _run.Saved = true; }
        Hide(f);
        return true;
    }

    internal static void Tick()
    {
        Run? r = _run;
        if (r == null) return;
        float age = Time.unscaledTime - r.Start;
        bool got  = FaceCache.Get(r.Id) != null;
        // A cursor move, a page change or 6 s without a face ends the run.
        bool moved = r.HasMouse && MouseInput.Position(out var now) && (now - r.Mouse).sqrMagnitude > 8f * 8f;
        // A cached face counts as read even if the cursor moved in the same frame.
        string? fail = got ? "read" : moved ? "aborted (mouse moved)" : FmNav.Busy ? "aborted (page change)" : age > 6f ? "none after 6 s" : null;
        if (fail == null) { Hide(Floating()); return; }   // the one image renderer may repaint itself after Start
        // At most 30 such lines are logged for the life of the process.
        if (_logs++ < 30) Plugin.Logger.LogInfo($"{r.Where}: face of {r.Name} ({r.Id}) via FM's invisible popup: {fail} ({age:0.0} s).");
        if (!got && age <= 6f) Aborted = r.Id;            // cut short by a mouse move or a page change
        Stop();
    }

    /// <summary>Hide FM's tooltip and give back the floating element's saved look.</summary>
    internal static void Stop()
    {
        Run? r = _run;
        if (r == null) return;
        // Cleared first, so a nested call returns at once. The saved look is restored in finally
        // even if HideTooltip throws.
        _run = null;
        try
        {
            Tooltip.TooltipManipulator? m = r.Tip?.m_manipulator;
            if (m != null) Tooltip.TooltipManipulator.HideTooltip(m);
        }
        catch (Exception)
        {
        }
        finally
        {
            VisualElement? f = Floating();
            if (f != null && r.Saved) { f.style.opacity = r.Fade; f.style.visibility = r.Vis; f.style.scale = r.Scale; }
        }
    }
}
