using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace IxveVia;

/// Colours, textures and trophy symbols for the cards, read from the cards folder beside the plugin.
internal static class CardParts
{
    private static string? _dir;
    private static Dictionary<string, (Color Face, Color Rim, Color Extra)>? _metal;
    private static Dictionary<string, (Color Tx, Color Sub, Color Rule, Dictionary<string, Color> Mat)>? _tone;
    private static Dictionary<string, Color>? _coin;
    private static Dictionary<string, int>? _pad;
    private static readonly Dictionary<string, Texture2D?> Cache = new();
    public static readonly string[] Tiers = { "plain", "bronze", "silber", "gold", "elite" }; // compare order, not spelling
    /// <summary>
    /// Each code's index matches CardLimits.TierOf, so "" is plain at 0 and "e" is 4.
    /// </summary>
    public static readonly string[] CoinTiers = { "", "b", "s", "g", "e" }; // plain has no coin

    /// The live list of foil ids.
    public static string[] FoilKinds => CardStyles.FoilIds;

    /// A foil cropped to the bottom band rather than drawn over the whole card.
    public static bool IsPartial(string foil) => !CardFoils.IsWhole(foil);

    /// The foils a card shows: the forced ones always, the rest from the picks (or the cheat's)
    /// cut to the foils' limit.
    public static List<string> ShownFoils(IEnumerable<string> foils, PageMemory.CardPref? pref)
    {
        // A null foil list counts as empty, and duplicates are removed.
        var raw = (foils ?? Enumerable.Empty<string>()).Distinct().ToList();
        // Only forced foils that are on the card count.
        var forced = (pref?.FoilsForced ?? new List<string>()).Where(raw.Contains).ToList();
        // While the cheat is on, its foils replace the player's picks.
        var picks  = CardCheat.On(pref) ? pref!.CheatFoils : pref?.FoilsPicked;
        // The pair's loser goes before anything counts
        string? lost = GroupLoser(raw, pref);
        // The loser comes out of both lists, so it never takes a slot under the limit.
        if (lost != null) { raw.Remove(lost); forced.Remove(lost); }
        // Forced foils are kept out of the limit count.
        var rest = CardLimits.Apply(CardLimits.Foils, raw.Where(f => !forced.Contains(f)), f => f,
            picks?.Where(f => !forced.Contains(f)));
        // Forced foils go after the limited rest. With a limit of 3 and 2 forced foils, up to 5
        // are shown.
        rest.AddRange(forced);
        return rest;
    }

    /// Which of the black-gold/ballon pair is dropped: black-gold when it isn't picked,
    /// otherwise the one ranked earlier of the two.
    public static string? GroupLoser(ICollection<string>? foils, PageMemory.CardPref? pref)
    {
        if (foils == null || !foils.Contains("blackgold")) return null;
        var picks  = (CardCheat.On(pref) ? pref!.CheatFoils : pref?.FoilsPicked) ?? new List<string>();
        var forced = pref?.FoilsForced ?? new List<string>();
        // A forced foil outranks every pick, and an unpicked foil ranks -1.
        int Rank(string f) => forced.Contains(f) ? 100000 + forced.IndexOf(f) : picks.IndexOf(f);
        int g = Rank("blackgold");
        if (g < 0)            return "blackgold";       // not picked: it goes
        if (!foils.Contains("ballon")) return null;
        // With picks [ballon, blackgold], ballon ranks 0 and blackgold 1, so ballon is dropped. An
        // unpicked ballon (-1) is always dropped.
        return Rank("ballon") <= g ? "ballon" : "blackgold";
    }

    /// The one foil whose colour the symbols and strap wear: the single one (stars show no
    /// colour), or "mix" when there are several.
    public static string? GlowFoil(IReadOnlyCollection<string> foils)
        => foils.Count <= 1 ? foils.FirstOrDefault(f => f != "stars") : "mix";

    public static bool Ready
    {
        get
        {
            // Once set, the parts are never reloaded.
            if (_metal != null) return _metal.Count > 0; // parsed once; a failed parse leaves it empty
            // After a failure the empty set stays, so Ready returns false with no retry.
            try { Load(); } catch (Exception e) { Plugin.Logger.LogWarning("Card parts missing: " + e.Message); _metal = new(); }
            return _metal.Count > 0;
        }
    }

    private static void Load()
    {
        // Falls back to "." when the assembly has no directory.
        _dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "cards");
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "parts.json")));
        var root = doc.RootElement;

        // The metal, tone, coin and pad sections are required; GetProperty throws when one is
        // absent.
        _metal = new Dictionary<string, (Color, Color, Color)>();
        foreach (var tier in root.GetProperty("metal").EnumerateObject())
        {
            var x = tier.Value;
            // Each metal entry is an array of three colour strings: face, rim and extra.
            _metal[tier.Name] = (Col(x[0].GetString()!), Col(x[1].GetString()!), Col(x[2].GetString()!));
        }
        _tone = new Dictionary<string, (Color, Color, Color, Dictionary<string, Color>)>();
        foreach (var t in root.GetProperty("tone").EnumerateObject())
        {
            var mat = new Dictionary<string, Color>();
            foreach (var m in t.Value.GetProperty("mat").EnumerateObject()) mat[m.Name] = Col(m.Value.GetString()!);
            _tone[t.Name] = (Col(t.Value.GetProperty("tx").GetString()!),
                             Col(t.Value.GetProperty("sub").GetString()!),
                             Col(t.Value.GetProperty("rule").GetString()!), mat);
        }
        _coin = new Dictionary<string, Color>();
        foreach (var c in root.GetProperty("coin").EnumerateObject()) _coin[c.Name] = Col(c.Value.GetString()!);
        _pad = new Dictionary<string, int>();
        foreach (var p in root.GetProperty("pad").EnumerateObject()) _pad[p.Name] = p.Value.GetInt32();
        _paperMat = new Dictionary<string, Color>();
        // Papers and rimInk are optional; a paper without a string mat is skipped.
        if (root.TryGetProperty("papers", out var papers))
            foreach (var p in papers.EnumerateObject())
                if (p.Value.TryGetProperty("mat", out var m) && m.ValueKind == JsonValueKind.String)
                    _paperMat[p.Name] = Col(m.GetString()!);
        _rimInk = new Dictionary<string, Color>();
        if (root.TryGetProperty("rimInk", out var rims))
            foreach (var p in rims.EnumerateObject()) _rimInk[p.Name] = Col(p.Value.GetString()!);
    }

    public static Texture2D? Tex(string name)
    {
        // Misses are cached as null too, so a missing file is checked only once.
        if (Cache.TryGetValue(name, out var t)) return t;
        // Before Load, _dir is null and the path is relative to the working directory.
        var path = Path.Combine(_dir ?? "", name + ".png");
        if (File.Exists(path))
        {
            // LoadImage replaces the 2x2 size. HideAndDontSave keeps the texture out of scene
            // unloads.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Clamp;
            // The true argument marks the texture non-readable, so CPU-side pixels are freed after
            // upload.
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path), true)) t = null;
        }
        Cache[name] = t;
        return t;
    }

    /// The look the run's trophies wear, from the config and clamped by LookFor.
    public static string TrophyLook => LookFor(null);
    /// Every look that has trophy symbols.
    public static string[] TrophyLooks => CardStyles.CoinSymbols.Select(x => x.Item1).ToArray();
    /// The look actually worn: "flat" when unknown or unpaid; sealedLook skips the licence check.
    public static string LookFor(string? want, bool sealedLook = false)
    {
        want ??= Plugin.TrophyLook?.Value ?? "flat";
        // Unless sealedLook is set, an unpaid licence always yields flat.
        if (want == "flat" || !TrophyLooks.Contains(want) || (!CardLicense.Paid && !sealedLook)) return "flat";
        return want;
    }

    /// A known look stands as given; unknown or null goes through LookFor.
    private static string Resolved(string? look)
    {
        // A known look is returned with no licence check.
        if (look == null || !TrophyLooks.Contains(look)) return LookFor(look);
        return look;
    }
    public static bool TrophyTinted => TintedFor(TrophyLook);
    /// <summary>
    /// Only "original" stays untinted, and that includes "flat".
    /// </summary>
    public static bool TintedFor(string? look) => Resolved(look) != "original";

    /// The symbol archives per look, opened once; null when the file is missing.
    private static readonly Dictionary<string, System.IO.Compression.ZipArchive?> Zips = new();
    /// The symbol for a competition, else the cup's default, else the overall default.
    public static Texture2D? Trophy(int compId, string? cup, string? want = null)
    {
        var look = Resolved(want);
        // Lookup order is the competition's symbol, then the cup default, then the overall
        // default.
        foreach (var entry in new[] { compId > 0 ? compId + ".png" : null,
                     string.IsNullOrEmpty(cup) ? null : "default-" + cup + ".png", "default-default.png" })
        {
            if (entry == null) continue;
            // A cached null skips straight to the next fallback.
            if (Cache.TryGetValue("trophy/" + look + "/" + entry, out var cached)) { if (cached != null) return cached; continue; }
            Texture2D? t = null;
            try
            {
                // Each archive is opened once and stays open. A missing one is cached as null, so
                // it is warned about once.
                if (!Zips.TryGetValue(look, out var zip))
                {
                    var zipPath = Path.Combine(_dir ?? "", "trophies-" + look + ".zip");
                    zip = File.Exists(zipPath) ? System.IO.Compression.ZipFile.OpenRead(zipPath) : null;
                    if (zip == null) Plugin.Logger.LogWarning("Trophy symbols missing: " + zipPath);
                    Zips[look] = zip;
                }
                var e = zip?.GetEntry(entry);
                if (e != null)
                {
                    using var s = e.Open(); using var ms = new MemoryStream(); s.CopyTo(ms);
                    t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    t.wrapMode = TextureWrapMode.Clamp;
                    if (!ImageConversion.LoadImage(t, ms.ToArray(), true)) t = null;
                }
            }
            catch (Exception e) { Plugin.Logger.LogWarning("Trophy symbol " + entry + ": " + e.Message); }
            // Failed and missing entries are cached as null, so they are not retried.
            Cache["trophy/" + look + "/" + entry] = t;
            if (t != null) return t;
        }
        return null;
    }

    public static (Color Face, Color Rim, Color Extra) Metal(string tier)
        => _metal!.TryGetValue(tier, out var m) ? m : _metal!["plain"];
    public static (Color Tx, Color Sub, Color Rule, Dictionary<string, Color> Mat) Tone(string tone)
        => _tone!.TryGetValue(tone, out var t) ? t : _tone!["sand"];
    public static Color Coin(string tier) => _coin!.TryGetValue(tier, out var c) ? c : Color.white;
    public static int Pad(string tier) => _pad!.TryGetValue(tier, out var p) ? p : 3;

    /// The colour of one paper stock's mat.
    private static Dictionary<string, Color>? _paperMat;
    /// <summary>
    /// Null until Load, or for an unknown paper.
    /// </summary>
    public static Color? PaperMat(string? paper) => paper != null && _paperMat != null
        && _paperMat.TryGetValue(paper, out var m) ? m : null;
    private static Dictionary<string, Color>? _rimInk;
    /// The colour of one inner rim.
    public static Color? RimInk(string? rim) => rim != null && _rimInk != null
        && _rimInk.TryGetValue(rim, out var m) ? m : null;

    public static Color Col(string s)
    {
        s = s.Trim();
        // A "#" string that fails to parse falls through to magenta.
        if (s.StartsWith("#") && ColorUtility.TryParseHtmlString(s, out var c)) return c;
        if (s.StartsWith("rgba("))
        {
            // The rgb values are 0–255 and alpha is 0–1, so "rgba(255, 128, 0, 0.5)" gives (1,
            // 0.502, 0, 0.5). Fewer than four parts throws.
            var p = s[5..].TrimEnd(')').Split(',');
            // The invariant culture keeps "0.5" parsing under a German locale.
            float N(int i) => float.Parse(p[i].Trim(), CultureInfo.InvariantCulture);
            return new Color(N(0) / 255f, N(1) / 255f, N(2) / 255f, N(3));
        }
        // Any other format shows as magenta.
        return Color.magenta;
    }
}
