using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// FM's live panels: the screens mounted in the game's UIDocuments ("ClubSite", "PortalScreen",
/// "SportsNewsCard" …), each a child of a document's root element ("MainUIDocument-container").
/// A document nested in a screen brings panels inside that panel. Documents are looked up once a frame.
/// </summary>
internal static class Panels
{
    private static int _frame = -1;
    /// <summary>The visual tree of every runtime panel that holds a document.</summary>
    private static readonly List<VisualElement> Trees = new();
    /// <summary>The root elements of the documents attached to a panel.</summary>
    private static readonly List<VisualElement> Docs = new();
    private static readonly HashSet<nint> DocSet = new();

    private static void Refresh()
    {
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        Trees.Clear(); Docs.Clear(); DocSet.Clear();
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<UIDocument>()))
        {
            // A disabled document's root is detached, so it has no panel.
            var root = o.TryCast<UIDocument>()?.rootVisualElement;
            var tree = root?.panel?.visualTree;
            if (tree == null) continue;
            Docs.Add(root);
            DocSet.Add(root.Pointer);
            if (!Trees.Exists(t => t.Pointer == tree.Pointer)) Trees.Add(tree);
        }
    }

    /// <summary>The visual trees of all live panels.</summary>
    public static List<VisualElement> Roots()
    {
        Refresh();
        return new List<VisualElement>(Trees);
    }

    /// <summary>Whether the element is a screen mounted in one of the documents.</summary>
    public static bool IsPanel(VisualElement e)
    {
        Refresh();
        var up = e?.hierarchy.parent;
        return up != null && DocSet.Contains(up.Pointer);
    }

    /// <summary>The panels of the top-level documents, in tree order, where neither they nor their document are set to display none.</summary>
    public static List<VisualElement> Shown()
    {
        Refresh();
        var list = new List<VisualElement>();
        foreach (var d in Docs)
        {
            // A document nested in a screen brings no screens of its own here.
            if (d.resolvedStyle.display == DisplayStyle.None || d.hierarchy.parent?.Pointer != d.panel.visualTree.Pointer) continue;
            for (int i = 0, n = d.hierarchy.childCount; i < n; i++)
                if (d.hierarchy[i].resolvedStyle.display != DisplayStyle.None) list.Add(d.hierarchy[i]);
        }
        return list;
    }

    /// <summary>Whether the element is in a panel and no panel or document around it is set to display none.</summary>
    public static bool IsShown(VisualElement e)
    {
        if (e?.panel == null) return false;
        Refresh();
        for (var a = e; a != null; a = a.hierarchy.parent)
            if ((IsPanel(a) || DocSet.Contains(a.Pointer)) && a.resolvedStyle.display == DisplayStyle.None) return false;
        return true;
    }

    /// <summary>Every element in all live panels whose name, or one of whose USS classes, is one of <paramref name="names"/>; one walk, in tree order.</summary>
    public static List<VisualElement> FindAll(params string[] names)
    {
        var found = new List<VisualElement>();
        foreach (var tree in Roots()) Collect(tree, names, found, 0);
        return found;
    }

    private static void Collect(VisualElement e, string[] names, List<VisualElement> into, int depth)
    {
        if (depth > Tree.MaxDepth) return;
        foreach (var name in names)
            if (e.name == name || e.ClassListContains(name)) { into.Add(e); break; }
        for (int i = 0, n = e.hierarchy.childCount; i < n; i++) Collect(e.hierarchy[i], names, into, depth + 1);
    }
}
