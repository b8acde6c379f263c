using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

namespace IxveVia;

// FM's player traits (preferred moves): the names shown in its traits list, and an icon for each.
internal static class Traits
{
    // The first group whose word the trait holds gives its icon; English and German words.
    static readonly (string Icon, string[] Words)[] Icons =
    {
        ("wall", new[] { "free kick", "long throw", "penalt", "freistoß", "einwurf", "elfmeter" }),
        ("target", new[] { "shoot", "shot", "lob", "finish", "schieß", "schuss", "schüss", "heber", "abschluss" }),
        ("pass", new[] { "pass", "cross", "switch", "killer", "one-two", "pässe", "flank", "doppelpass" }),
        ("boot", new[] { "run", "dribbl", "beat", "knock", "cuts inside", "hug", "läuft", "dribbel", "zieht" }),
        ("shield", new[] { "tackl", "mark", "stays back", "grätsch", "deckt", "bleibt hinten" }),
        ("bolt", new[] { "forward", "arrive", "channel", "rush", "nach vorne", "vorstoß", "schnittstell" }),
        ("armband", new[] { "argue", "official", "tempo", "dictat", "diskut", "schiedsrichter" }),
    };

    /// <summary>The icon name for a trait ("icon-" + name is the picture); sparkles for any other.</summary>
    public static string IconOf(string trait)
    {
        var t = (trait ?? "").ToLowerInvariant();
        foreach (var (icon, words) in Icons)
            if (words.Any(w => t.Contains(w, StringComparison.Ordinal))) return icon;
        return "sparkles";
    }

    /// <summary>The traits FM lists: its shown texts, tags removed, outside tooltips, each once;
    /// none without a list.</summary>
    public static List<string> Of(VisualElement list)
    {
        var traits = new List<string>();
        if (list == null) return traits;
        foreach (var t in list.Query(null, "sitext").Build().ToList())
        {
            if (!Shown.Visible(t) || InTooltip(t)) continue;
            var s = (Bind.Plain(Tree.Text(t)) ?? "").Trim();
            if (s.Length > 1 && !traits.Contains(s)) traits.Add(s);
        }
        return traits;
    }

    static bool InTooltip(VisualElement e)
    {
        for (var p = e.hierarchy.parent; p != null; p = p.hierarchy.parent)
            if (Tree.TypeName(p) == "Tooltip") return true;
        return false;
    }
}

// FM's training page, opened from the profile at the place where traits are trained.
internal static class TrainingProbe
{
    public static void PickTrait() =>
        FmNav.Item(Plugin.German ? "Training (Spielweisen)" : "Training (traits)",
            new[] { "Training", "Individual Training", "Individuelles Training" }, FmNav.Development);
}
