/*
 * Lays a paper picture, and optionally a shadow, behind registered elements. Add tags an element
 * with the "jm-np" class and can store a tint and shadow choice for it. Frame forgets detached
 * elements and calls Fit on the rest. Fit snaps the layout size to a 6 px grid, takes paper and
 * shadow textures from a cache keyed by that size and inserts the layers at index 0. Cached
 * textures are destroyed once there are more than 48 sizes and one has gone unused for 20 s.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static class NotePaper
{
    public static void Add(VisualElement e)
    {
        if (e == null)
        {
            return;
        }
        e.AddToClassList("jm-np");
        All.Add(e);
    }

    /// <summary>
    /// Fits at once with the given size instead of waiting for layout; each error message is logged
    /// only once.
    /// </summary>
    public static void Add(VisualElement e, float w, float h)
    {
        Add(e);
        try
        {
            Fit(e, Time.unscaledTime, new Rect(0, 0, w, h));
        }
        catch (Exception ex)
        {
            if (Logged.Add("fitnow" + ex.Message))
            {
                Plugin.Logger.LogInfo("Note paper: " + ex.Message);
            }
        }
    }

    public static void Add(VisualElement e, Color tint, bool shadow)
    {
        if (e == null)
        {
            return;
        }
        // The look is stored before registering, so the first Fit already uses it.
        Looks[e.Pointer] = (tint, shadow);
        Add(e);
    }

    private static readonly List<VisualElement> All = new();
    /// <summary>
    /// The size tag each element was last fitted for, used to skip rebuilding.
    /// </summary>
    private static readonly Dictionary<nint, string> Sizes = new();
    private static readonly Dictionary<nint, (Color tint, bool shadow)> Looks = new();
    private static readonly Dictionary<string, (Texture2D paper, Texture2D shadow, float at)> Cache = new();
    private static readonly HashSet<string> Logged = new();

    public static void Frame()
    {
        var now = Time.unscaledTime;
        // Walks backwards so RemoveAt does not shift elements still to be visited.
        for (var i = All.Count - 1; i >= 0; i--)
        {
            var e = All[i];
            if (e == null || e.panel == null)
            {
                if (e != null)
                {
                    Sizes.Remove(e.Pointer);
                    Looks.Remove(e.Pointer);
                }
                All.RemoveAt(i);
                continue;
            }
            try
            {
                Fit(e, now, e.layout);
            }
            catch (Exception ex)
            {
                if (Logged.Add("fit" + ex.Message))
                {
                    Plugin.Logger.LogInfo("Note paper: " + ex.Message);
                }
            }
        }
        // Only sizes unused for 20 s are dropped, and only while the cache holds more than 48.
        if (Cache.Count > 48)
        {
            var drop = new List<string>();
            foreach (var kv in Cache)
            {
                if (now - kv.Value.at > 20f)
                {
                    drop.Add(kv.Key);
                }
            }
            foreach (var k in drop)
            {
                try
                {
                    UnityEngine.Object.Destroy(Cache[k].paper);
                    UnityEngine.Object.Destroy(Cache[k].shadow);
                }
                catch (Exception) { }
                Cache.Remove(k);
            }
        }
    }

    private static void Fit(VisualElement e, float now, Rect l)
    {
        if (float.IsNaN(l.width) || l.width < 12 || l.height < 12)
        {
            return;
        }
        // Sizes are snapped to 6 px steps, with a minimum of 12. For 250×97, 250/6 rounds to 42
        // and 97/6 to 16, giving the key "252x96".
        var w = Math.Max(12, (int)(Math.Round(l.width / 6.0) * 6));
        var h = Math.Max(12, (int)(Math.Round(l.height / 6.0) * 6));
        var key = w + "x" + h;
        // A missing entry or a destroyed texture, which Unity compares equal to null, makes a new
        // sheet.
        if (!Cache.TryGetValue(key, out var g) || g.paper == null)
        {
            var made = MessagePaper.Sheet(w, h, false, false, false, false);
            g = (made.Paper, made.Shadow, now);
            if (Logged.Add("made"))
            {
                Plugin.Logger.LogInfo("Note paper: notes drawn with the letter's paper "
                                      + "(first " + w + "×" + h + ").");
            }
        }
        // The entry's time is refreshed on every call, so sizes in use are not evicted.
        Cache[key] = (MessagePaper.Final(g.paper), MessagePaper.Final(g.shadow), now);
        g = Cache[key];
        // The tag also holds the exact size, so a change inside one grid step still rebuilds the
        // holder.
        var tag = key + "|" + (int)l.width + "x" + (int)l.height;
        // Skips the rebuild if the tag matches and the holder is at index 0, or at index 1 behind
        // a shadow.
        if (Sizes.TryGetValue(e.Pointer, out var was) && was == tag
            && ((e.hierarchy.childCount > 1 && e.hierarchy[1].name == "jm-np-paper")
                || (e.hierarchy.childCount > 0 && e.hierarchy[0].name == "jm-np-paper")))
        {
            return;
        }
        Sizes[e.Pointer] = tag;
        // Old layers are removed first, so a resize leaves only one of each.
        for (var i = e.hierarchy.childCount - 1; i >= 0; i--)
        {
            var c = e.hierarchy[i];
            if (c.name == "jm-np-paper" || c.name == "jm-msg-shadow")
            {
                c.RemoveFromHierarchy();
            }
        }
        var holder = new VisualElement { name = "jm-np-paper", pickingMode = PickingMode.Ignore };
        holder.AddToClassList("jm-np-paper");
        MessagePaper.Place(holder, 0, 0, l.width, l.height);
        MessagePaper.Picture(holder, g.paper);
        var shade = true;
        if (Looks.TryGetValue(e.Pointer, out var look))
        {
            holder.style.unityBackgroundImageTintColor = look.tint;
            shade = look.shadow;
        }
        // Index 0 puts the paper behind the element's own children; the shadow, inserted at 0
        // afterwards, ends up beneath the paper.
        e.Insert(0, holder);
        if (!shade)
        {
            return;
        }
        var sh = MessagePaper.ShadowOf(g.shadow, l.width, l.height, false, false, 0.7f);
        sh.pickingMode = PickingMode.Ignore;
        e.Insert(0, sh);
    }

    /// <summary>
    /// Forgets every element and look; layers already inserted stay in place.
    /// </summary>
    public static void RemoveAll()
    {
        All.Clear();
        Sizes.Clear();
        Looks.Clear();
    }
}
