/*
 * Draws a player-of-the-week mail card onto the message tile that holds both a pinned-player text
 * and a TrackedBy element. Frame finds that tile and hangs a hidden container of binding probes
 * beside the player text. It reads each probe's plain value into a map keyed by path, then
 * rebuilds the card layer only when the name or a value changes. Static fields hold the current
 * tile, both injected elements, the probe list and the last key, and RemoveAll clears them when
 * the tile disappears or is replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static class PotwMail
{
    private static VisualElement _tile;
    private static VisualElement _layer, _remap;
    private static float _since;

    /// <summary>
    /// Both named elements must exist somewhere under the tile, and a null tile never matches.
    /// </summary>
    public static bool Is(VisualElement tile) =>
        tile != null && Tree.ByName(tile, "pin-target-player_text") != null && Tree.ByName(tile, "TrackedBy") != null;

    /// <summary>
    /// The pass from the message hub: probes FM's player beside his name on the tile, waits up to
    /// 3 s for his id, and draws him as a mail card in the tile's top right corner, again only
    /// when what it shows has changed.
    /// </summary>
    public static void Frame()
    {
        var tile = TrainingMail.Tiles().Find(Is);
        // With no matching tile, RemoveAll runs only when something was injected, so idle frames
        // do no work.
        if (tile == null) { if (_layer != null || _remap != null) RemoveAll(); return; }
        // A tile with a different Pointer resets all state and restarts the 3 s wait counted from
        // _since.
        if (_tile == null || _tile.Pointer != tile.Pointer) { RemoveAll(); _tile = tile; _since = Time.unscaledTime; }
        var text = Tree.ByName(tile, "pin-target-player_text");
        // The probe container is rebuilt when it is missing or detached from a panel. Zero size
        // and hidden overflow keep the probes out of sight while they stay bound.
        if (_remap == null || _remap.panel == null)
        {
            _remap = new VisualElement { name = "jm-potw-probes", pickingMode = PickingMode.Ignore };
            _remap.style.position = Position.Absolute;
            _remap.style.width = 0f; _remap.style.height = 0f;
            _remap.style.overflow = Overflow.Hidden;
            Probes.Clear();
            foreach (var p in Paths) { var pr = Bind.Probe(p); Probes.Add(pr); _remap.Add(pr); }
            (text.hierarchy.parent ?? text).Add(_remap);
            Bind.Now(_remap, 0);
        }
        var scope = new Captures { Values = new Dictionary<string, string>() };
        // A probe without a path is stored under the empty key, and null values become empty
        // strings.
        foreach (var pr in Probes) scope.Values[Bind.PathOf(pr) ?? ""] = Bind.Plain(Bind.Value(pr)) ?? "";
        // The pass returns while the id is empty, but after 3 s it draws anyway, and Int turns the
        // empty id into 0.
        if (Lookup("player.UniqueId", ref scope).Length == 0 && Time.unscaledTime - _since < 3f) return;
        // The name comes from the first descendant whose text holds a link tag, or else from the
        // text element itself.
        var name = Bind.Plain(Tree.Text(Tree.Find(text, x => (Tree.Text(x) ?? "").Contains("<link", StringComparison.OrdinalIgnoreCase)) ?? text)) ?? "";
        var key = name + "|" + string.Join("|", Paths.Select(p => Lookup(p, ref scope)));
        var w = tile.layout.width;
        // && binds before ||, so this skips when nothing changed and the layer is still attached,
        // or when the tile has no layout width yet.
        if (key == _key && _layer?.panel != null || float.IsNaN(w)) return;
        _key = key;
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        _layer = new VisualElement { name = "jm-potw", pickingMode = PickingMode.Ignore };
        MessagePaper.Place(_layer, 0f, 0f, w, 0f);
        _layer.style.overflow = Overflow.Visible;
        tile.Add(_layer);
        // At 0.8 the 210×286 card is 168 wide; it stands 16 px in from the right edge.
        ClubOverview.MailCard(_layer, name, Int(Lookup("player.UniqueId", ref scope)), Int(Lookup("player.Nation.UniqueId", ref scope)),
            Lookup("player.SquadNumberBlankIfInvalid", ref scope), Lookup("player.BestPositionShortString", ref scope),
            Int(Lookup("player.SeasonStatsCombinedRow.Appearances", ref scope)), Dbl(Lookup("player.SeasonStatsCombinedRow.AverageRating", ref scope)),
            Int(Lookup("player.SeasonStatsCombinedRow.Goals", ref scope)), Int(Lookup("player.SeasonStatsCombinedRow.CleanSheets", ref scope)),
            Int(Lookup("player.TotalCareerClubAppearances", ref scope)), Int(Lookup("player.TotalCareerClubGoals", ref scope)),
            Int(Lookup("player.TotalCareerLeagueCleanSheets", ref scope)), Int(Lookup("player.TotalCareerLeagueAssists", ref scope)),
            Int(Lookup("player.TotalCareerLeaguePlayerOfTheMatchAwards", ref scope)), Int(Lookup("player.PlayerCareerClubCount", ref scope)),
            w - 168f - 16f, 16f, 0.8f, out _);
        // Logged is never cleared, so each name is logged once per session.
        if (Logged.Add("card" + name)) Plugin.Logger.LogInfo($"Player of the week: card for '{name}' (id {Lookup("player.UniqueId", ref scope)}).");
    }

    // Removes the injected layer and remap elements and resets the tracked state.
    public static void RemoveAll()
    {
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        try { _remap?.RemoveFromHierarchy(); } catch (Exception) { }
        _tile = null; _remap = null; _layer = null;
        Probes.Clear();
        // Clearing the key forces the next card to be drawn even if its values match the last one.
        _key = "";
    }

    /// <summary>
    /// Dots, commas and spaces are stripped before matching, so "1.234" and "1 234" both give 1234,
    /// and a value with no digits gives 0.
    /// </summary>
    static int Int(string v) { var m = Regex.Match((v ?? "").Replace(".", "").Replace(",", "").Replace(" ", ""), @"-?\d+"); return m.Success && int.TryParse(m.Value, out var n) ? n : 0; }
    /// <summary>
    /// A comma becomes the decimal point and parsing ignores culture, so "6,85" gives 6.85.
    /// </summary>
    static double Dbl(string v) { var m = Regex.Match((v ?? "").Replace(',', '.'), @"-?\d+(\.\d+)?"); return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0; }
    /// <summary>
    /// This order sets the order of values inside the change key.
    /// </summary>
    static readonly string[] Paths = { "player.UniqueId", "player.Nation.UniqueId", "player.SquadNumberBlankIfInvalid", "player.BestPositionShortString", "player.SeasonStatsCombinedRow.Appearances", "player.SeasonStatsCombinedRow.Goals", "player.SeasonStatsCombinedRow.AverageRating", "player.SeasonStatsCombinedRow.CleanSheets", "player.TotalCareerClubAppearances", "player.TotalCareerClubGoals", "player.TotalCareerLeagueCleanSheets", "player.TotalCareerLeagueAssists", "player.TotalCareerLeaguePlayerOfTheMatchAwards", "player.PlayerCareerClubCount" };
    static readonly List<VisualElement> Probes = new();
    static string _key = "";
    static readonly HashSet<string> Logged = new();
    /// <summary>
    /// A path with no captured value reads as empty.
    /// </summary>
    static string Lookup(string p, ref Captures scope) { return scope.Values.TryGetValue(p, out var s) ? s : ""; }

    private struct Captures
    {
        public Dictionary<string, string> Values;
    }
}
