using System;
using System.IO;
using System.Text;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Layout dumps for development and bug reports, written to BepInEx/IxveVia/dumps: one line per
/// element, indented by depth - Type #name .class "text" tip="…" {bound path} [x,y w×h] (hidden).
/// </summary>
internal static class TreeDump
{
    /// <summary>The screen dump key's job: the trees of every live panel, in one file.</summary>
    public static void Write()
    {
        var sb = new StringBuilder();
        foreach (var root in Panels.Roots()) Walk(sb, root, 0);
        Save("screen", sb);
    }

    /// <summary>One element and everything under it, in a file named after <paramref name="tag"/>.</summary>
    public static void WriteSubtree(VisualElement e, string tag)
    {
        var sb = new StringBuilder();
        Walk(sb, e, 0);
        Save(tag, sb);
    }

    private static void Walk(StringBuilder sb, VisualElement e, int depth)
    {
        if (e == null || depth > Tree.MaxDepth) return;
        sb.Append(' ', depth * 2).Append(Tree.TypeName(e));
        if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
        foreach (var c in Tree.Classes(e)) sb.Append(" .").Append(c);
        // Line breaks in texts are written as \n, so every element stays on one line.
        var t = Tree.Text(e);
        if (!string.IsNullOrEmpty(t)) sb.Append(" \"").Append(t.Replace("\n", "\\n")).Append('"');
        if (!string.IsNullOrEmpty(e.tooltip)) sb.Append(" tip=\"").Append(e.tooltip.Replace("\n", "\\n")).Append('"');
        var bp = Bind.PathOf(e);
        if (!string.IsNullOrEmpty(bp)) sb.Append(" {").Append(bp).Append('}');
        var w = e.worldBound;
        sb.Append($" [{w.x:0},{w.y:0} {w.width:0}×{w.height:0}]");
        sb.Append(e.resolvedStyle.display == DisplayStyle.None ? " (hidden)" : "").Append('\n');
        for (int i = 0; i < e.hierarchy.childCount; i++) Walk(sb, e.hierarchy[i], depth + 1);
    }

    private static void Save(string tag, StringBuilder sb)
    {
        var dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia", "dumps");
        Directory.CreateDirectory(dir);
        // Milliseconds in the name, so two dumps within a second do not overwrite each other.
        var file = Path.Combine(dir, $"{tag}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
        File.WriteAllText(file, sb.ToString());
        Plugin.Logger.LogInfo($"Layout saved: {file}");
    }
}
