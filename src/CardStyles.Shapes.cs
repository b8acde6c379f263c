using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace IxveVia;

/// <summary>
/// Badge kinds, competition title words, foils and coin symbols.
/// </summary>
internal static partial class CardStyles
{
    /// <summary>
    /// One kind of badge and the wording it prints, in both languages.
    /// </summary>
    public sealed class CoinDef
    {
        public string Key = "", Icon = "star", De = "", En = "";
        public string Name => Loc.T(De, En);
        public string[] Alias = System.Array.Empty<string>();
        public string[] Not = System.Array.Empty<string>();
    }

    private static List<CoinDef> _coins = new();
    private static System.Text.RegularExpressions.Regex? _youth;
    private static TitleRule? _superCup, _league, _cup;
    private static List<TitleRule> _titleRules = new();

    /// <summary>The foils: id, German name, English name.</summary>
    private static List<(string Id, string De, string En)> _foils = new();

    public static string[] FoilIds
    {
        // A new array on every call.
        get { Load(); return _foils.Select(f => f.Id).ToArray(); }
    }

    /// <summary>The coin symbols: id, names and German and English hints.</summary>
    private static List<(string Id, string De, string En, string Hd, string He)> _symbols = new();

    /// <summary>The coin symbols, the flat one first.</summary>
    public static IReadOnlyList<(string Id, string De, string En, string Hd, string He)> CoinSymbols
    { get { Load(); return _symbols.OrderBy(x => x.Id == "flat" ? 0 : 1).ToList(); } }

    public static string? FoilName(string? id)
    {
        Load();
        // An unknown id is returned as it is. A missing foil matches as the default tuple with a
        // null id, hence the null check.
        return _foils.FirstOrDefault(x => x.Id == id) is var (fid, de, en) && fid != null ? Loc.T(de, en) : id;
    }

    /// <summary>The title word for a competition: the first rule matching the competition id,
    /// otherwise the super cup, league or cup rule. Youth rules put the age group in front.</summary>
    /// <param name="comp">The competition id</param>
    /// <param name="league">The competition is a league</param>
    /// <param name="superCup">The competition is a super cup</param>
    /// <param name="german">The German wording instead</param>
    /// <returns>The title word, or null where no rule applies</returns>
    public static string? TitleWord(string? comp, bool league, bool superCup, bool german)
    {
        Load();
        // Rules are matched against the lower-cased id, and a null id as "".
        string m = (comp ?? "").ToLowerInvariant();
        // Listed rules come first. The super cup and league rules apply only when flagged, and the
        // cup rule only when its own pattern matches.
        TitleRule? r =
            _titleRules.FirstOrDefault(r => r.Match!.IsMatch(m))
            ?? (superCup ? _superCup : null)
            ?? (league ? _league : null)
            ?? (_cup?.Match?.IsMatch(m) == true ? _cup : null);
        if (r == null)
            return null;
        string t = german ? r.De : r.En;
        if (!r.Youth || _youth == null)
            return t;
        var y = _youth.Match(m);
        // The first non-empty group after the whole match is the age. "19" gives "U19-" in German
        // and "U19 " in English, in front of the word.
        string? age = y.Success ? y.Groups.Cast<Group>().Skip(1).FirstOrDefault(g => g.Success && g.Value.Length > 0)?.Value : null;
        return age != null ? "U" + age + (german ? "-" : " ") + t : t;
    }

    private sealed class TitleRule
    {
        public Regex? Match;
        public string De = "", En = "";
        public bool Youth;
    }
}
