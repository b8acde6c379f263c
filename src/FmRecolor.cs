/*
 * Recolours a visual element tree in place. Each shown element's resolved background, text, border
 * and image tint colours are mapped onto a dark-to-cream neutral scale or a red or gold palette
 * and written back as inline styles. Paint walks the tree and One handles each element. A record
 * keyed by the element's native pointer notes which overrides were written and their values, so
 * later passes skip colours that still match and Restore clears exactly those overrides. When an
 * element's class list changes, One drops its overrides and forgets it, so the next Paint starts
 * from the element's own styling.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static class FmRecolor
{
    private const float GoldHue = 0.122f;

    private static readonly Dictionary<nint, St> States = new();
    private static readonly Color Dark  = new(0.075f, 0.069f, 0.063f);
    private static readonly Color Light = new(0.957f, 0.925f, 0.855f);

    private sealed class St
    {
        public Color Bg, Fg, Bd, Tint;
        public bool SetBg, SetFg, SetBd, SetTint;
        public string Sig = "";
    }

    internal static void Paint(VisualElement root)
    {
        if (root == null || root.panel == null) return;
        // Clearing the whole cache past 8000 entries bounds its growth; every element then counts
        // as unseen on this pass.
        if (States.Count > 8000) States.Clear();
        Walk(root, 0);
    }

    internal static void Restore(VisualElement root, int depth = 0)
    {
        // Same depth cap as Walk, but Restore also enters hidden elements, which may still carry
        // overrides from before they were hidden.
        if (root == null || depth > 70) return;
        if (States.TryGetValue(root.Pointer, out St? s))
        {
            if (s.SetBg) root.style.backgroundColor = StyleKeyword.Null;
            if (s.SetFg) root.style.color = StyleKeyword.Null;
            if (s.SetTint) root.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            if (s.SetBd)
            {
                root.style.borderRightColor  = StyleKeyword.Null;
                root.style.borderLeftColor   = StyleKeyword.Null;
                root.style.borderBottomColor = StyleKeyword.Null;
                root.style.borderTopColor    = StyleKeyword.Null;
            }

            States.Remove(root.Pointer);
        }

        for (int i = 0; i < root.hierarchy.childCount; i++)
            Restore(root.hierarchy[i], depth + 1);
    }

    private static void Walk(VisualElement e, int depth)
    {
        if (e == null || depth > 70) return;
        // A hidden element's whole subtree is skipped, children included.
        if (e.resolvedStyle.display == DisplayStyle.None) return;
        One(e);
        for (int i = 0; i < e.hierarchy.childCount; i++)
            Walk(e.hierarchy[i], depth + 1);
    }

    // Tolerance for "already at the new colour".
    private static bool Near(Color a, Color b) => Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f
                                                  && Mathf.Abs(a.b - b.b) < 0.01f && Mathf.Abs(a.a - b.a) < 0.01f;

    /// <summary>
    /// Near-transparent colours come back unchanged. Saturation under 0.22 lerps between Dark and
    /// Light by brightness, so grey (0.5,0.5,0.5) gives about (0.516,0.497,0.459). Reddish hues
    /// become hue 0.025 with saturation clamped to 0.4–0.6. Other hues become GoldHue with
    /// saturation clamped to 0.45–0.85. Text brightness is raised to at least 0.85 or 0.78, and
    /// other brightness is clamped. Alpha is always kept.
    /// </summary>
    internal static Color Map(Color c, bool text)
    {
        if (c.a < 0.01f) return c;
        Color.RGBToHSV(c, out var h, out var s, out var v);
        float d = v;                                   // 0 dark .. 1 light
        Color? m = null;
        if (s < 0.22f) { m = Color.Lerp(Dark, Light, d); }
        else if (h < 0.1f || h > 0.9f) { m = Color.HSVToRGB(0.025f, Mathf.Clamp(s, 0.4f, 0.6f),  text ? Mathf.Max(d, 0.85f) : Mathf.Clamp(d, 0.3f, 0.75f)); }
        else { m = Color.HSVToRGB(GoldHue, Mathf.Clamp(s, 0.45f, 0.85f), text ? Mathf.Max(d, 0.78f) : Mathf.Clamp(d, 0.3f, 0.92f)); }
        Color res = m ?? Color.white;
        res.a = c.a;
        return res;
    }

    private static void One(VisualElement e)
    {
        nint ptr = e.Pointer;
        // The space-joined class names serve as the signature for spotting a class change.
        string sig = string.Join(" ", Tree.Classes(e));
        States.TryGetValue(ptr, out St? st);
        if (st != null && st.Sig != sig)
        {
            // The element's classes changed: drop the overrides and look at it afresh next time.
            if (st.SetBg) e.style.backgroundColor = StyleKeyword.Null;
            if (st.SetFg) e.style.color = StyleKeyword.Null;
            if (st.SetTint) e.style.unityBackgroundImageTintColor = StyleKeyword.Null;
            if (st.SetBd)
            {
                e.style.borderRightColor  = StyleKeyword.Null;
                e.style.borderLeftColor   = StyleKeyword.Null;
                e.style.borderBottomColor = StyleKeyword.Null;
                e.style.borderTopColor    = StyleKeyword.Null;
            }

            States.Remove(ptr);
            // The element gets no new colours on this pass; the next Paint treats it as new.
            return;
        }

        if (st == null)
        {
            st = new St { Sig = sig };
            States[ptr] = st;
        }

        IResolvedStyle rs = e.resolvedStyle;
        Color bg = rs.backgroundColor;
        // On later passes the resolved colour is the written override, so Near skips it. A colour
        // that drifted away is mapped again.
        if (bg.a > 0.01f && (!st.SetBg || !Near(bg, st.Bg)))
        {
            Color mapped = Map(bg, false);
            e.style.backgroundColor = mapped;
            st.Bg    = mapped;
            st.SetBg = true;
        }

        // Only elements that cast to TextElement get their text colour mapped, using the brighter
        // text rules.
        if (e.TryCast<TextElement>() != null)
        {
            Color fg = rs.color;
            if (fg.a > 0.01f && (!st.SetFg || !Near(fg, st.Fg)))
            {
                Color mapped = Map(fg, true);
                e.style.color = mapped;
                st.Fg    = mapped;
                st.SetFg = true;
            }
        }

        if (rs.borderTopWidth > 0f || rs.borderBottomWidth > 0f || rs.borderLeftWidth > 0f || rs.borderRightWidth > 0f)
        {
            // Uses the first side with a width, in top, bottom, left, right order, and paints all
            // four sides with it.
            Color bd = rs.borderTopWidth > 0f ? rs.borderTopColor
                     : rs.borderBottomWidth > 0f ? rs.borderBottomColor
                     : rs.borderLeftWidth > 0f ? rs.borderLeftColor
                     : rs.borderRightColor;
            if (bd.a > 0.01f && (!st.SetBd || !Near(bd, st.Bd)))
            {
                Color mapped = Map(bd, false);
                e.style.borderRightColor  = mapped;
                e.style.borderLeftColor   = mapped;
                e.style.borderBottomColor = mapped;
                e.style.borderTopColor    = mapped;
                st.Bd    = mapped;
                st.SetBd = true;
            }
        }

        Background img = rs.backgroundImage;
        if (img.texture != null || img.sprite != null || img.vectorImage != null)
        {
            Color tint = rs.unityBackgroundImageTintColor;
            Color.RGBToHSV(tint, out _, out var sat, out _);
            // Greyish or white tints under 0.22 saturation are left alone; only coloured tints are
            // mapped, with the text brightness rules.
            if (tint.a > 0.01f && sat >= 0.22f && (!st.SetTint || !Near(tint, st.Tint)))
            {
                Color mapped = Map(tint, true);
                e.style.unityBackgroundImageTintColor = mapped;
                st.Tint    = mapped;
                st.SetTint = true;
            }
        }
    }
}
