using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Card design: base style, background, coin rim, symbol and shape, all
/// exchangeable.
/// </summary>
internal static partial class CardStyles
{
    public const string Classic = "classic";
    public const string Guilloche = "guilloche";
    public const string Metal = "metal";
    /// <summary>
    /// The classic photo slot size. Everywhere else the width follows from the height at this
    /// ratio: a height of 137 gives 114, and 131 gives Round(131 * 114 / 137) = 109.
    /// </summary>
    private const float PhotoW = 114f;
    private const float PhotoH = 137f;

    /// <summary>An id with its German and English name, as the settings dialog lists it.</summary>
    public sealed class Opt
    {
        public string Id = "", De = "", En = "";
        public string Name => Loc.T(De, En);
        public bool Paid;
    }

    /// <summary>
    /// Every list getter calls Load first, so the styles file is read on first use and callers
    /// never get the lists before it is read.
    /// </summary>
    public static IReadOnlyList<Opt> BandStyles { get { Load(); return _bandStyles; } }
    public static IReadOnlyList<Opt> FontScopes { get { Load(); return _fontScopes; } }
    public static IReadOnlyList<Opt> NameCases { get { Load(); return _nameCases; } }
    public static IReadOnlyList<Opt> ZoneSplits { get { Load(); return _zoneSplits; } }
    public static IReadOnlyList<Opt> ZoneParts { get { Load(); return _zoneParts; } }
    public static IReadOnlyList<FontDef> Fonts { get { Load(); return _fonts; } }

    public static IReadOnlyList<Opt> Shapes { get { Load(); return _shapes; } }
    public static IReadOnlyList<Opt> PhotoShapes { get { Load(); return _photoShapes; } }
    public static IReadOnlyList<Opt> Backs { get { Load(); return _backs; } }
    public static IReadOnlyList<Opt> PhotoDecos { get { Load(); return _photoDecos; } }
    public static IReadOnlyList<Opt> BadgeSides { get { Load(); return _badgeSides; } }
    public static IReadOnlyList<PartDef> Parts { get { Load(); return _parts; } }
    public static IReadOnlyList<PresetDef> Presets { get { Load(); return _presets; } }

    /// <summary>Whether a part is shown: the card's own choice, otherwise the part's default, otherwise on.</summary>
    public static bool PartOn(Dictionary<string, bool>? parts, string id) =>
        (parts != null && parts.TryGetValue(id, out bool b)) ? b : Parts.FirstOrDefault(x => x.Id == id)?.On ?? true;

    /// <summary>Only the differences from the defaults: a card that says nothing keeps reading the same when defaults grow.</summary>
    public static Dictionary<string, bool>? CleanParts(Dictionary<string, bool>? parts)
    {
        // A missing or empty map stands for "all defaults" and stays null.
        if (parts is null || parts.Count == 0)
            return null;
        Dictionary<string, bool> clean = new();
        // Only ids the parts list knows survive, and only where they differ from that part's
        // default. With defaults orn=on and pitch=off, the card map {orn: true, pitch: true, foo:
        // false} becomes {pitch: true}.
        foreach (PartDef d in Parts)
            if (parts.TryGetValue(d.Id, out bool on) && on != d.On)
                clean[d.Id] = on;
        // A map that matches every default becomes null, not an empty map, so "no changes" has one
        // form.
        return clean.Count > 0 ? clean : null;
    }

    public static IReadOnlyList<Def> Styles { get { Load(); return _styles; } }
    public static IReadOnlyList<Def> Backgrounds { get { Load(); return _backgrounds; } }
    public static IReadOnlyList<PaperDef> Papers { get { Load(); return _papers; } }
    public static IReadOnlyList<MetalDef> Metals { get { Load(); return _metals; } }
    public static IReadOnlyList<MetalDef> Inks { get { Load(); return _inks; } }
    /// <summary>The parts besides the body an ink can be put on.</summary>
    public static IReadOnlyList<Opt> InkTargets { get { Load(); return _inkTargets; } }

    /// <summary>The colour part of an ink value. Values are kept as they are: "id;target=id"
    /// puts one colour on one part. A plain id is the body.</summary>
    public static string? InkBase(string? ink)
    {
        if (string.IsNullOrEmpty(ink))
            return null;
        int semi = ink.IndexOf(';');
        string head = semi < 0 ? ink : ink[..semi];
        // An empty head (as in ";name=red") or "auto" means no body ink. "gold;name=red" gives
        // "gold"; "auto;name=red" gives null.
        return head.Length == 0 || head == "auto" ? null : head;
    }

    /// <summary>The other parts an ink is put on: target id → colour id.</summary>
    public static Dictionary<string, string> InkParts(string? ink)
    {
        Dictionary<string, string> parts = new();
        if (string.IsNullOrEmpty(ink))
            return parts;
        // Skip(1) drops the body segment. Later pairs with the same target overwrite earlier ones.
        foreach (string part in ink.Split(';').Skip(1))
        {
            int eq = part.IndexOf('=');
            // Both key and value must be non-empty: "name=" and "=red" are skipped.
            if (eq > 0 && eq < part.Length - 1)
                parts[part[..eq]] = part[(eq + 1)..];
        }
        return parts;
    }

    /// <summary>Put <paramref name="value"/> on a part: <paramref name="target"/> = null is the body,
    /// "auto" (or null as the value) removes that part again. Parts are written in the order
    /// of the ink targets, and only those the targets list knows.</summary>
    public static string? InkWith(string? ink, string? target, string? value)
    {
        string? body = InkBase(ink);
        Dictionary<string, string> parts = InkParts(ink);
        // "auto" counts as removal, the same as null.
        if (value == "auto")
            value = null;
        if (target == null)
            body = value;
        else if (value == null)
            parts.Remove(target);
        else
            parts[target] = value;
        // A null body concatenates as "". Parts are written in InkTargets order, so the same set
        // of parts always gives the same string, and targets missing from that list are dropped.
        // InkWith("gold", "name", "red") gives "gold;name=red" when "name" is an ink target. With
        // no body the result starts with ';', which InkBase reads as no body ink.
        string result = body + string.Concat(InkTargets.Where(t => parts.ContainsKey(t.Id)).Select(t => ";" + t.Id + "=" + parts[t.Id]));
        // No body and no parts gives null, never "".
        return result.Length == 0 ? null : result;
    }

    public static IReadOnlyList<RimDef> Rims { get { Load(); return _rims; } }

    /// <summary>Tone of the chosen paper: which board class the text and trim pick.</summary>
    public static string ToneOf(string? paper) => Papers.FirstOrDefault(p => p.Id == paper)?.Tone ?? (paper == "sand" ? "sand" : "slate");

    /// <summary>The badge kinds and their wording, from the styles file.</summary>
    public static IReadOnlyList<CoinDef> Coins { get { Load(); return _coins; } }

    /// <summary>The form badges: id, German and English name, icon and coin tier.</summary>
    public static IReadOnlyList<(string Id, string De, string En, string Icon, string Coin)> FormBadges { get { Load(); return _form; } }

    /// <summary>The wording of a badge kind, by its key or one of its aliases.</summary>
    public static string? Word(string? key, bool german)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        // An exact key wins over an alias. Within each check, the first match in file order wins.
        CoinDef? coin = Coins.FirstOrDefault(x => x.Key == key) ?? Coins.FirstOrDefault(x => x.Alias.Contains(key));
        return coin == null ? null : german ? coin.De : coin.En;
    }

    /// <summary>Turns a card's stored preferences into the look it wears: unknown ids, and paid ones
    /// the user neither bought nor has sealed into the design, fall back to the free defaults.</summary>
    public static Look Resolve(PageMemory.CardPref? pref, (Color C1, Color C2)? club = null)
    {
        // With the license, every paid id counts as owned.
        bool paid = CardLicense.Paid;
        IReadOnlyDictionary<string, string> seal = CardSeal.Sealed(pref?.DesignSeal);
        // Without the license, only the exact id sealed under that field counts. A null id is
        // never owned.
        bool OwnsK(string field, string? id) => paid || (id != null && seal.TryGetValue(field, out string? v) && v == id);
        // An unknown id, or a paid one that isn't owned, falls back to the given free id.
        string WithOwn(IReadOnlyList<Def> list, string? want, string free, string field) =>
            list.FirstOrDefault(d => d.Id == want && (!d.Paid || OwnsK(field, d.Id)))?.Id ?? free;

        Look look = new()
        {
            Style = WithOwn(Styles, pref?.Style, Classic, "style"),
            Bg = WithOwn(Backgrounds, pref?.Background, Guilloche, "background"),
        };
        // Some choices below are only valid over a picture background.
        bool picture = Backgrounds.FirstOrDefault(b => b.Id == look.Bg)?.Image ?? false;
        // A picture-only paper is dropped unless the background is a picture.
        PaperDef? p = Papers.FirstOrDefault(p => p.Id == pref?.Paper && (!p.Paid || OwnsK("paper", p.Id)) && ((!p.PictureOnly) || picture));
        // Slate and sand become null. A null paper draws no paper texture in Face, and it tints a
        // picture by tone alone.
        look.Paper = p is { Id: "slate" or "sand" } ? null : p?.Id;
        MetalDef? m = Metals.FirstOrDefault(m => m.Id == pref?.Metal && (!m.Paid || OwnsK(Metal, m.Id)));
        // A metal is kept only over a picture background, and "original" is stored as null.
        look.Metal = picture && m is { Id: not "original" } ? m.Id : null;
        // The ink is checked where it is used: whether the body or one other part gets it.
        bool inkSealed = OwnsK("ink", pref?.Ink);
        // "auto" is never a valid colour, so it never reaches the look.
        bool InkOk(string? id) => id != null && id != "auto" && Inks.Any(m => m.Id == id && (!m.Paid || inkSealed));
        string? ink = null;
        // The ink is rebuilt part by part. An unowned colour or an unknown target drops only that
        // part, and the rest survive.
        if (InkOk(InkBase(pref?.Ink)))
            ink = InkBase(pref!.Ink);
        foreach (KeyValuePair<string, string> part in InkParts(pref?.Ink))
            if (InkOk(part.Value) && InkTargets.Any(t => t.Id == part.Key))
                ink = InkWith(ink, part.Key, part.Value);
        look.Ink = ink;
        // The metal rim is the default and is stored as null. Any other rim needs ownership
        // whether or not it is marked paid, and it must be listed in the rims.
        look.Rim = pref?.Rim is { } rim and not Metal && OwnsK("rim", rim) && Rims.Any(r => r.Id == pref.Rim) ? pref.Rim : null;
        // Whether the seal covers this trophy is passed along with the symbol.
        look.Symbol = pref?.Symbol is { } sym ? CardParts.LookFor(sym, CardSeal.TrophySealed(seal, sym)) : null;
        // Each of these falls back to the free default that Load guarantees is in its list.
        look.Shape = Shapes.FirstOrDefault(d => d.Id == pref?.Shape && (!d.Paid || OwnsK("shape", d.Id)))?.Id ?? "card";
        look.Photo = PhotoShapes.FirstOrDefault(d => d.Id == pref?.Photo && (!d.Paid || OwnsK("photo", d.Id)))?.Id ?? "rect";
        look.Deco = PhotoDecos.FirstOrDefault(d => d.Id == pref?.Deco && (!d.Paid || OwnsK("deco", d.Id)))?.Id ?? "none";
        look.Badges = BadgeSides.FirstOrDefault(d => d.Id == pref?.Badges && (!d.Paid || OwnsK("badges", d.Id)))?.Id ?? "right";
        look.Back = Backs.FirstOrDefault(d => d.Id == pref?.Back && (!d.Paid || OwnsK("back", d.Id)))?.Id ?? Classic;
        look.Parts = CleanParts(pref?.Parts);
        // Only a known zone split, and a paid one only when owned.
        string? zones = CardAdvanced.Clean(pref?.Zones);
        // The split decides whether the value is known, but ownership is checked against the whole
        // cleaned zones value.
        look.Zones = zones != null && ZoneSplits.Any(z => z.Id == CardAdvanced.SplitOf(zones) && (!z.Paid || OwnsK("zones", zones))) ? zones : null;
        look.Band = BandStyles.FirstOrDefault(d => d.Id == pref?.Band && (!d.Paid || OwnsK("band", d.Id)))?.Id;
        // "original" and "tier" never end up as a band metal.
        look.BandMetal = Metals.FirstOrDefault(m => m.Id == pref?.BandMetal && m.Id is not ("original" or "tier") && (!m.Paid || OwnsK("bandMetal", m.Id)))?.Id;
        // The id "barlow" resolves to null, the same as an unknown font.
        look.Font = Fonts.FirstOrDefault(f => f.Id == pref?.Font && f.Id != "barlow" && (!f.Paid || OwnsK("font", f.Id)))?.Id;
        // A font scope is kept only together with a font, and the "name" scope is dropped.
        look.FontScope = look.Font != null ? FontScopes.FirstOrDefault(s => s.Id == pref?.FontScope && s.Id != "name")?.Id : null;
        // "upper" is looked up as null. Since no case id is null, it resolves to null.
        look.Case = NameCases.FirstOrDefault(c => c.Id == (pref?.Case is "upper" ? null : pref?.Case) && (!c.Paid || OwnsK("case", c.Id)))?.Id;
        // Custom name text is kept only with the license. It is trimmed, and blank text becomes
        // null.
        look.NameText = paid && !string.IsNullOrWhiteSpace(pref?.NameText) ? pref!.NameText!.Trim() : null;
        // Club colours are filled only when the look uses them. Otherwise C1 and C2 keep the grey
        // defaults, and Key ignores them.
        if (look.ClubUsed)
        {
            if (club is { } clubPair)
                // The live card's club colours, when the caller knows them.
                (look.C1, look.C2) = (clubPair.C1, clubPair.C2);
            else if (pref?.ClubColours is { Count: >= 2 } club2 && ColorUtility.TryParseHtmlString(club2[0], out Color a) && ColorUtility.TryParseHtmlString(club2[1], out Color b))
                (look.C1, look.C2) = (a, b);
        }
        return look;
    }

    /// <summary>Remembers which look a card wears.</summary>
    public static void Choose(VisualElement card, PageMemory.CardPref? pref, (Color C1, Color C2)? club = null)
    {
        if (card == null)
            return;
        // The cache is emptied as a whole past 200 entries. A card dropped this way reads as a
        // default Look until Choose runs for it again.
        if (Chosen.Count > 200)
            Chosen.Clear();
        Chosen[card.Pointer] = Resolve(pref, club);
    }

    /// <summary>
    /// A card without a chosen look reads as a new default Look.
    /// </summary>
    public static Look Of(VisualElement card) => card != null && Chosen.TryGetValue(card.Pointer, out Look? look) ? look : new Look();
    public static string KeyOf(VisualElement card) => Of(card).Key;

    /// <summary>Coin rim: the color matches the tier; the rim itself stays metallic.</summary>
    public static Texture2D? RimTex(VisualElement card, string coinTier) => RimTex(Of(card).Rim, coinTier);

    /// <summary>
    /// The rim texture for this tier comes first, then the plain coin for the tier. For rim r and
    /// tier "bronze" that is "coin-r-bronze", otherwise "coin-bronze".
    /// </summary>
    public static Texture2D? RimTex(string? rim, string coinTier) =>
        (rim != null ? CardParts.Tex("coin-" + rim + "-" + coinTier) : null) as Texture2D ?? CardParts.Tex("coin-" + coinTier);

    /// <summary>Symbol strokes match the coin: in metallic rim colors with that rim, or in the tier color.</summary>
    public static Color SymbolInk(string? rim, string coinTier) => CardParts.RimInk(rim) ?? CardParts.Coin(coinTier);

    /// <summary>The tier the card was painted with, per card.</summary>
    private static readonly Dictionary<IntPtr, int> TierOfCard = new();

    /// <summary>
    /// A card without a remembered crest gives an empty club and id 0.
    /// </summary>
    public static (string Club, int ClubId) CrestOf(VisualElement card) => card != null && Crests.TryGetValue(card.Pointer, out (string, int) crest) ? crest : ("", 0);

    /// <summary>
    /// These caches are keyed by the element's native pointer.
    /// </summary>
    private static readonly Dictionary<IntPtr, (string Club, int ClubId)> Crests = new();
    private static readonly Dictionary<IntPtr, string> LateKeys = new();
    private static readonly Dictionary<IntPtr, bool> SandCards = new();

    /// <summary>
    /// The medal's fill colour.
    /// </summary>
    private static readonly Color Cream = new(0.9529412f, 0.9254902f, 0.8627451f);
}
