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
    /// Both named children must be present; null gives false.
    /// </summary>
    public static bool Is(VisualElement tile) =>
        tile != null && Tree.ByName(tile, "pin-target-player_text") != null && Tree.ByName(tile, "TrackedBy") != null;

    // Removes the injected layer and remap elements and resets the tracked state.
    public static void RemoveAll()
    {
        // Failures here are swallowed so the state reset below always runs.
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        try { _remap?.RemoveFromHierarchy(); } catch (Exception) { }
        _tile = null; _remap = null; _layer = null;
        Probes.Clear();
        _key = "";
    }

    /// <summary>
    /// Dots, commas and spaces are dropped as group separators before taking the first integer, so
    /// "1.234" gives 1234; no digits or an int overflow gives 0.
    /// </summary>
    static int Int(string v) { var m = Regex.Match((v ?? "").Replace(".", "").Replace(",", "").Replace(" ", ""), @"-?\d+"); return m.Success && int.TryParse(m.Value, out var n) ? n : 0; }
    /// <summary>
    /// A comma is read as the decimal point, so "7,45" gives 7.45; no number gives 0.
    /// </summary>
    static double Dbl(string v) { var m = Regex.Match((v ?? "").Replace(',', '.'), @"-?\d+(\.\d+)?"); return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0; }
    static readonly string[] Paths = { "player.UniqueId", "player.Nation.UniqueId", "player.SquadNumberBlankIfInvalid", "player.BestPositionShortString", "player.SeasonStatsCombinedRow.Appearances", "player.SeasonStatsCombinedRow.Goals", "player.SeasonStatsCombinedRow.AverageRating", "player.SeasonStatsCombinedRow.CleanSheets", "player.TotalCareerClubAppearances", "player.TotalCareerClubGoals", "player.TotalCareerLeagueCleanSheets", "player.TotalCareerLeagueAssists", "player.TotalCareerLeaguePlayerOfTheMatchAwards", "player.PlayerCareerClubCount" };
    static readonly List<VisualElement> Probes = new();
    static string _key = "";
    static readonly HashSet<string> Logged = new();
    /// <summary>
    /// A missing path yields "".
    /// </summary>
    static string Lookup(string p, ref Captures scope) { return scope.Values.TryGetValue(p, out var s) ? s : ""; }

    private struct Captures
    {
        public Dictionary<string, string> Values;
    }
}
