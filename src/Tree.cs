using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Walks over FM's element trees: lookups by name, class or test, and the texts they show. Every
/// walk goes depth-first over <c>hierarchy</c>, the start element included, and takes a null element.
/// </summary>
internal static class Tree
{
    /// <summary>The walks stop below this depth, which no screen of FM reaches.</summary>
    internal const int MaxDepth = 100;

    /// <summary>The first element named <paramref name="name"/>.</summary>
    public static VisualElement ByName(VisualElement root, string name) => Find(root, x => x.name == name);

    /// <summary>The first element carrying the USS class <paramref name="cls"/>.</summary>
    public static VisualElement ByClass(VisualElement root, string cls) => Find(root, x => x.ClassListContains(cls));

    /// <summary>The first element that passes the test; <paramref name="depth"/> is the start element's own depth.</summary>
    public static VisualElement Find(VisualElement e, Func<VisualElement, bool> test, int depth = 0) => FindOutside(e, test, null, depth);

    /// <summary>Like <see cref="Find"/>, but subtrees whose root is named <paramref name="skip"/> are passed over.</summary>
    public static VisualElement FindOutside(VisualElement e, Func<VisualElement, bool> test, string skip, int depth = 0)
    {
        if (e == null || depth > MaxDepth || (skip != null && e.name == skip)) return null;
        if (test(e)) return e;
        for (int i = 0, n = e.hierarchy.childCount; i < n; i++)
        {
            var f = FindOutside(e.hierarchy[i], test, skip, depth + 1);
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>The text the element itself shows, rich-text tags included; null when it is no text element.</summary>
    public static string Text(VisualElement e) => e?.TryCast<TextElement>()?.text;

    /// <summary>Every non-empty text in the subtree, in tree order, added to <paramref name="into"/> when given.</summary>
    public static List<string> Texts(VisualElement e, List<string> into = null, int depth = 0)
    {
        into ??= new List<string>();
        if (e == null || depth > MaxDepth) return into;
        var t = Text(e);
        if (!string.IsNullOrEmpty(t)) into.Add(t);
        for (int i = 0, n = e.hierarchy.childCount; i < n; i++) Texts(e.hierarchy[i], into, depth + 1);
        return into;
    }

    /// <summary>The first text in the subtree that is not blank, or null.</summary>
    public static string FirstText(VisualElement e) => Text(Find(e, x => !string.IsNullOrWhiteSpace(Text(x))));

    /// <summary>A copy of the element's USS classes, so callers may change the classes while they loop.</summary>
    public static List<string> Classes(VisualElement e)
    {
        var list = new List<string>();
        var l = e?.GetClasses()?.TryCast<Il2CppSystem.Collections.Generic.List<string>>();
        if (l != null) foreach (var c in l) list.Add(c);
        return list;
    }

    /// <summary>The game's class name of the element ("SIText", "FMTacticsShirt" …); "" for null.</summary>
    public static string TypeName(VisualElement e) => e == null ? "" : e.GetIl2CppType().Name;

    /// <summary>True when <paramref name="e"/> is <paramref name="root"/> or inside it; compared by native pointer.</summary>
    public static bool IsUnder(VisualElement e, VisualElement root)
    {
        for (; e != null && root != null; e = e.hierarchy.parent)
            if (e.Pointer == root.Pointer) return true;
        return false;
    }
}
