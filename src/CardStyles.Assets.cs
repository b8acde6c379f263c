/*
 * Reads the card options from cards/styles.json beside the plugin assembly into static lists that
 * the public properties return after calling Load. Load runs on the first request for any list. A
 * non-null _styles marks it as done, so the file is read at most once, even after a failed read.
 * Entries whose "missing" array names "skin" are skipped. The styles, backgrounds, coins and foils
 * arrays, plus formBadges, must exist; the other sections are optional. An exception logs a
 * warning and keeps what was read so far, after which built-in defaults are added for ids the
 * painting code relies on and for empty option lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Where the settings lists come from: card styles, backgrounds and the other options read
/// from the styles file, and the fallbacks for what the file omits.
/// </summary>
internal static partial class CardStyles
{
    /// <summary>
    /// Null until Load runs; its being set is the loaded flag.
    /// </summary>
    private static List<Def> _styles = null!;
    private static List<Def> _backgrounds = new();
    private static List<PaperDef> _papers = new();
    private static List<MetalDef> _metals = new();
    private static List<MetalDef> _inks = new();
    private static List<RimDef> _rims = new();
    private static List<PartDef> _parts = new();

    /// <summary>
    /// These option lists start empty so a property read before the file loads still returns a
    /// list; Load replaces each one.
    /// </summary>
    private static List<Opt> _bandStyles = new List<Opt>();
    private static List<Opt> _fontScopes = new List<Opt>();
    private static List<Opt> _nameCases = new List<Opt>();
    private static List<Opt> _zoneSplits = new List<Opt>();
    private static List<Opt> _zoneParts = new List<Opt>();
    private static List<FontDef> _fonts = new List<FontDef>();

    /// <summary>A lettering font: its id, names, the font family it draws with,
    /// an optional packaged font file, its size and whether it is paid.</summary>
    public sealed class FontDef
    {
        /// <summary>
        /// De and En are the two display names; Name picks one through Loc.T.
        /// </summary>
        public string Id = "", De = "", En = "";
        public string Name => Loc.T(De, En);
        public string Family = "";
        /// <summary>A packaged font file for this family, if any.</summary>
        public string? File;
        /// <summary>
        /// A font entry without a size in the file gets 18.
        /// </summary>
        public int Size = 18;
        public bool Paid;
    }

    /// <summary>
    /// Readonly and never replaced, so Load only appends to it; because Load runs once, the targets
    /// are read once.
    /// </summary>
    private static readonly List<Opt> _inkTargets = new();

    /// <summary>The shape, photo, decoration, badge side and back options, from the styles file.</summary>
    private static List<Opt> _shapes = new List<Opt>();
    /// <summary>
    /// Each of these is replaced by Opts during Load and, when the file gives none, by a single
    /// default entry.
    /// </summary>
    private static List<Opt> _photoShapes = new List<Opt>();
    private static List<Opt> _photoDecos = new List<Opt>();
    private static List<Opt> _badgeSides = new List<Opt>();
    private static List<Opt> _backs = new List<Opt>();

    private static void Load()
    {
        // Every later call returns here, whether the earlier read succeeded or not.
        if (_styles != null)
            return;
        // Setting _styles before the read marks the load as done, so a read that throws is not
        // retried.
        _styles = new List<Def>();
        _backgrounds = new List<Def>();
        _coins = new List<CoinDef>();
        _titleRules = new List<TitleRule>();
        _foils = new List<(string, string, string)>();
        _symbols = new List<(string, string, string, string, string)>();
        _form = new List<(string, string, string, string, string)>();
        _papers = new List<PaperDef>();
        _metals = new List<MetalDef>();
        _inks = new List<MetalDef>();
        _rims = new List<RimDef>();
        _shapes = new List<Opt>();
        _photoShapes = new List<Opt>();
        _photoDecos = new List<Opt>();
        _badgeSides = new List<Opt>();
        _backs = new List<Opt>();
        _parts = new List<PartDef>();
        _presets = new List<PresetDef>();
        _spots = new Dictionary<string, (float, float)>();
        // Every GetProperty, GetString or GetInt32 below throws on a missing required key or a
        // wrong value kind, which ends the read at that point.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "cards", "styles.json")));
            JsonElement root = doc.RootElement;
            // The styles array is required: without it the read fails and only the classic default
            // ends up in the list.
            foreach (JsonElement e in root.GetProperty("styles").EnumerateArray())
            {
                // Entries whose "missing" list names "skin" are left out.
                if (NotInSkin(e)) continue;
                // Base reads the id and both names as required fields, and paid as optional.
                Def s = Base(e);
                // Only keys present in the optional skin object override the Def defaults, such as
                // the rings {2, 2, 1}.
                if (e.TryGetProperty("skin", out JsonElement skin))
                {
                    if (skin.TryGetProperty("pad", out JsonElement pad)) s.Pad = pad.EnumerateArray().Select(x => x.GetInt32()).ToArray();
                    if (skin.TryGetProperty("ornaments", out JsonElement orn)) s.Ornaments = orn.GetBoolean();
                    if (skin.TryGetProperty("corners", out JsonElement cor)) s.Corners = cor.GetBoolean();
                    if (skin.TryGetProperty("rings", out JsonElement rings)) s.Rings = rings.EnumerateArray().Select(x => x.GetInt32()).ToArray();
                    if (skin.TryGetProperty("ring1", out JsonElement r1)) s.Ring1 = r1.GetString();
                    if (skin.TryGetProperty("ring2", out JsonElement r2)) s.Ring2 = r2.GetString();
                    if (skin.TryGetProperty("photoRadius", out JsonElement rad)) s.PhotoRadius = rad.GetSingle();
                    if (skin.TryGetProperty("bandInk", out JsonElement bi)) s.BandInk = bi.GetString();
                    if (skin.TryGetProperty("ornColor", out JsonElement oc)) s.OrnColor = oc.GetString();
                    if (skin.TryGetProperty("photoTint", out JsonElement pt)) s.PhotoTint = pt.GetString();
                    if (skin.TryGetProperty("crown", out JsonElement cr)) s.Crown = cr.GetBoolean();
                }
                _styles.Add(s);
            }
            // For backgrounds, overlay, twinkle and image default to false when absent. A floor
            // colour that does not parse leaves Floor at black.
            foreach (JsonElement e in root.GetProperty("backgrounds").EnumerateArray())
            {
                if (NotInSkin(e)) continue;
                Def s = Base(e);
                s.Overlay = e.TryGetProperty("overlay", out JsonElement o) && o.GetBoolean();
                s.Twinkle = e.TryGetProperty("twinkle", out JsonElement tw) && tw.GetBoolean();
                s.Image = e.TryGetProperty("image", out JsonElement im) && im.GetBoolean();
                if (e.TryGetProperty("channels", out JsonElement ch)) s.Channels = ch.GetString()!;
                if (e.TryGetProperty("tone", out JsonElement tn)) s.Tone = tn.GetString();
                if (e.TryGetProperty("stone", out JsonElement stn)) s.Stone = stn.GetString();
                if (e.TryGetProperty("floor", out JsonElement fl) && ColorUtility.TryParseHtmlString(fl.GetString(), out Color fcol)) s.Floor = fcol;
                _backgrounds.Add(s);
            }
            // Papers are optional; a paper without a tone reads as slate.
            if (root.TryGetProperty("papers", out JsonElement pap))
                foreach (JsonElement e in pap.EnumerateArray().Where(x => !NotInSkin(x)))
                    _papers.Add(new PaperDef
                    {
                        Id = e.GetProperty("id").GetString()!, De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                        Tone = e.TryGetProperty("tone", out JsonElement pt) ? pt.GetString()! : "slate",
                        Paid = e.TryGetProperty("paid", out JsonElement pp) && pp.GetBoolean(),
                        Tint = e.TryGetProperty("tint", out JsonElement pti) ? pti.GetString() : null,
                        PictureOnly = e.TryGetProperty("pictureOnly", out JsonElement po) && po.GetBoolean(),
                    });
            // Metals are optional; their tint may be a card variable that Var resolves when
            // painting.
            if (root.TryGetProperty("metals", out JsonElement met))
                foreach (JsonElement e in met.EnumerateArray().Where(x => !NotInSkin(x)))
                    _metals.Add(new MetalDef
                    {
                        Id = e.GetProperty("id").GetString()!, De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                        Paid = e.TryGetProperty("paid", out JsonElement pm) && pm.GetBoolean(),
                        Tint = e.TryGetProperty("tint", out JsonElement mt) ? mt.GetString() : null,
                    });
            // An ink's colour comes from its "ink" key, stored in Tint, unlike the metals' "tint"
            // key.
            if (root.TryGetProperty("inks", out JsonElement ink))
                foreach (JsonElement e in ink.EnumerateArray().Where(x => !NotInSkin(x)))
                    _inks.Add(new MetalDef
                    {
                        Id = e.GetProperty("id").GetString()!, De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                        Paid = e.TryGetProperty("paid", out JsonElement pi) && pi.GetBoolean(),
                        Tint = e.TryGetProperty("ink", out JsonElement it) ? it.GetString() : null,
                    });
            // Ink targets are read without the skin filter.
            if (root.TryGetProperty("inkTargets", out JsonElement tgs))
                foreach (JsonElement e in tgs.EnumerateArray())
                    _inkTargets.Add(new Opt
                    {
                        Id = e.GetProperty("id").GetString()!, De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                    });
            // Coin rims carry only an id and two names.
            if (root.TryGetProperty("coinRims", out JsonElement rims))
                foreach (JsonElement e in rims.EnumerateArray().Where(x => !NotInSkin(x)))
                    _rims.Add(new RimDef
                    {
                        Id = e.GetProperty("id").GetString()!, De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                    });
            // The coins array is required. Alias and not lists default to empty arrays.
            foreach (JsonElement e in root.GetProperty("coins").EnumerateArray().Where(x => !NotInSkin(x)))
                _coins.Add(new CoinDef
                {
                    Key = e.GetProperty("key").GetString()!, Icon = e.GetProperty("icon").GetString()!,
                    De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                    Alias = e.TryGetProperty("alias", out JsonElement a) ? a.EnumerateArray().Select(x => x.GetString()!).ToArray() : Array.Empty<string>(),
                    Not = e.TryGetProperty("not", out JsonElement n) ? n.EnumerateArray().Select(x => x.GetString()!).ToArray() : Array.Empty<string>(),
                });
            // A title rule's pattern is compiled here, culture-invariant; an invalid pattern
            // throws and ends the read.
            if (root.TryGetProperty("titleWords", out JsonElement words))
            {
                if (words.TryGetProperty("youth", out JsonElement y))
                    _youth = new Regex(y.GetString()!, RegexOptions.CultureInvariant);
                if (words.TryGetProperty("rules", out JsonElement rules))
                    foreach (JsonElement r in rules.EnumerateArray())
                        _titleRules.Add(Rule(r));
                if (words.TryGetProperty("supercup", out JsonElement sc)) _superCup = Rule(sc);
                if (words.TryGetProperty("league", out JsonElement lg)) _league = Rule(lg);
                if (words.TryGetProperty("cup", out JsonElement cp)) _cup = Rule(cp);
            }
            if (root.TryGetProperty("coinSymbols", out JsonElement sym))
                foreach (JsonElement e in sym.EnumerateArray())
                {
                    // The hint object is optional, and each missing language hint becomes an empty
                    // string.
                    bool hint = e.TryGetProperty("hint", out JsonElement h);
                    _symbols.Add((e.GetProperty("id").GetString()!, e.GetProperty("de").GetString()!, e.GetProperty("en").GetString()!,
                        hint && h.TryGetProperty("de", out JsonElement hd) ? hd.GetString()! : "",
                        hint && h.TryGetProperty("en", out JsonElement he) ? he.GetString()! : ""));
                }
            // The foils and form badges arrays are required. A form badge without an icon uses
            // "star", and one without a coin uses "g".
            foreach (JsonElement e in root.GetProperty("foils").EnumerateArray().Where(e => !NotInSkin(e)))
                _foils.Add((e.GetProperty("id").GetString()!, e.GetProperty("de").GetString()!, e.GetProperty("en").GetString()!));
            foreach (JsonElement e in root.GetProperty("formBadges").EnumerateArray().Where(e => !NotInSkin(e)))
                _form.Add((e.GetProperty("id").GetString()!, e.GetProperty("de").GetString()!, e.GetProperty("en").GetString()!,
                    e.TryGetProperty("icon", out JsonElement i) ? i.GetString()! : "star",
                    e.TryGetProperty("coin", out JsonElement c) ? c.GetString()! : "g"));
            // Opts returns an empty list for a missing section; the empty lists get a single
            // default after the read.
            _shapes = Opts(root, "shapes");
            _photoShapes = Opts(root, "photoShapes");
            _photoDecos = Opts(root, "photoDecos");
            _badgeSides = Opts(root, "badgeSides");
            _backs = Opts(root, "backs");
            _bandStyles = Opts(root, "bandStyles");
            _fontScopes = Opts(root, "fontScopes");
            _nameCases = Opts(root, "nameCases");
            _zoneSplits = Opts(root, "zoneSplits");
            _zoneParts = Opts(root, "zoneParts");
            _fonts = new List<FontDef>();
            // A font without a family gets an empty one, and without a size gets 18.
            if (root.TryGetProperty("fonts", out JsonElement fnt))
                foreach (JsonElement e in fnt.EnumerateArray().Where(e => !NotInSkin(e)))
                    _fonts.Add(new FontDef
                    {
                        Id = e.GetProperty("id").GetString()!, De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                        Family = e.TryGetProperty("family", out JsonElement f) ? f.GetString()! : "",
                        File = e.TryGetProperty("file", out JsonElement fil) ? fil.GetString() : null,
                        Size = e.TryGetProperty("size", out JsonElement sz) ? sz.GetInt32() : 18,
                        Paid = e.TryGetProperty("paid", out JsonElement fp) && fp.GetBoolean(),
                    });
            // A part with no "on" value defaults to shown.
            if (root.TryGetProperty("parts", out JsonElement prt))
                foreach (JsonElement e in prt.EnumerateArray().Where(e => !NotInSkin(e)))
                    _parts.Add(new PartDef
                    {
                        Id = e.GetProperty("id").GetString()!, De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                        On = !e.TryGetProperty("on", out JsonElement on) || on.GetBoolean(),
                    });
            // Each pitch spot maps a position key to two percentages; an entry that does not hold
            // exactly two numbers is ignored.
            if (root.TryGetProperty("pitchSpots", out JsonElement spots))
                foreach (JsonProperty p in spots.EnumerateObject())
                {
                    float[] xy = p.Value.EnumerateArray().Select(e => e.GetSingle()).ToArray();
                    if (xy.Length == 2)
                        _spots[p.Name] = (xy[0], xy[1]);
                }
            // A preset copies every string value of its look by key. Its "parts" object keeps only
            // true and false values, and other value kinds are ignored.
            if (root.TryGetProperty("presets", out JsonElement pres))
                foreach (JsonElement e in pres.EnumerateArray().Where(e => !NotInSkin(e)))
                {
                    PresetDef ps = new()
                    {
                        Id = e.GetProperty("id").GetString()!, De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                    };
                    if (e.TryGetProperty("look", out JsonElement look))
                        foreach (JsonProperty li in look.EnumerateObject())
                        {
                            if (li.Value.ValueKind == JsonValueKind.String) ps.Look[li.Name] = li.Value.GetString()!;
                            else if (li.Name == "parts" && li.Value.ValueKind == JsonValueKind.Object)
                                ps.Parts = li.Value.EnumerateObject().Where(e => e.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                                    .ToDictionary(e => e.Name, e => e.Value.GetBoolean());
                        }
                    _presets.Add(ps);
                }
            // The counts logged are those after the skin filter and before the defaults below are
            // added.
            Plugin.Logger.LogInfo($"Card styles: {_styles.Count} styles, {_backgrounds.Count} backgrounds, {_papers.Count} papers, {_metals.Count} metals, {_rims.Count} coin rims, {_coins.Count} badge kinds.");
        }
        catch (Exception e)
        {
            // Only the message is logged; the lists keep what was read before the failure.
            Plugin.Logger.LogWarning("Card styles missing (cards\\styles.json): " + e.Message);
        }
        // Every id the settle names has to exist, whatever the file does: defaults first.
        if (_styles.All(s => s.Id != Classic))
            _styles.Insert(0, new Def { Id = Classic, De = "Klassisch", En = "Classic" });
        // Each default is inserted at the front only when its id is missing, so ids from the file
        // are never duplicated.
        if (_backgrounds.All(s => s.Id != Guilloche))
            _backgrounds.Insert(0, new Def { Id = Guilloche, De = "Guilloché", En = "Guilloché" });
        // Sand is inserted before slate is checked, so when both are missing slate ends up first.
        if (_papers.All(p => p.Id != "sand"))
            _papers.Insert(0, new PaperDef { Id = "sand", De = "Sand", En = "Sand", Tone = "sand" });
        if (_papers.All(p => p.Id != "slate"))
            _papers.Insert(0, new PaperDef { Id = "slate", De = "Schiefer", En = "Slate", Tone = "slate" });
        if (_metals.All(m => m.Id != "original"))
            _metals.Insert(0, new MetalDef { Id = "original", De = "Original", En = "Original" });
        // "auto" is the ink that InkBase treats as no ink.
        if (_inks.All(m => m.Id != "auto"))
            _inks.Insert(0, new MetalDef { Id = "auto", De = "Automatisch", En = "Automatic" });
        if (_rims.All(r => r.Id != Metal))
            _rims.Insert(0, new RimDef { Id = Metal, De = "Metall", En = "Metal" });
        if (_symbols.All(x => x.Id != "flat"))
            _symbols.Insert(0, ("flat", "Flach", "Flat", "eine Farbe", "one colour"));

        // Reads one option list by section name, with id and both names required and paid
        // optional.
        static List<Opt> Opts(JsonElement root, string name)
        {
            var l = new List<Opt>();
            if (root.TryGetProperty(name, out JsonElement a))
                foreach (JsonElement e in a.EnumerateArray().Where(e => !NotInSkin(e)))
                    l.Add(new Opt { Id = e.GetProperty("id").GetString()!, De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
                        Paid = e.TryGetProperty("paid", out JsonElement p) && p.GetBoolean() });
            return l;
        }
        // A rule's pattern is optional; the youth flag marks rules that put the age group in front
        // of the word.
        static TitleRule Rule(JsonElement e) => new()
        {
            Match = e.TryGetProperty("match", out JsonElement m) ? new Regex(m.GetString()!, RegexOptions.CultureInvariant) : null,
            De = e.GetProperty("de").GetString()!, En = e.GetProperty("en").GetString()!,
            Youth = e.TryGetProperty("youth", out JsonElement y) && y.GetBoolean(),
        };

        // These defaults run after a failed read too. Fallback foils use their id as both names.
        if (_foils.Count == 0)
            foreach (string f in new[] { "rainbow", "stars", "ember", "flash", "violet" })
                _foils.Add((f, f, f));
        // Each empty option list gets a single default matching the value Resolve falls back to.
        if (_shapes.Count == 0) _shapes.Add(new Opt { Id = "card", De = "Karte", En = "Card" });
        if (_photoShapes.Count == 0) _photoShapes.Add(new Opt { Id = "rect", De = "Rechteck", En = "Rectangle" });
        if (_photoDecos.Count == 0) _photoDecos.Add(new Opt { Id = "none", De = "Ohne", En = "None" });
        if (_badgeSides.Count == 0) _badgeSides.Add(new Opt { Id = "right", De = "Rechts", En = "Right" });
        if (_backs.Count == 0) _backs.Add(new Opt { Id = Classic, De = "Klassik", En = "Classic" });
    }

    /// <summary>An entry whose "missing" list names "skin" is left out.</summary>
    private static bool NotInSkin(JsonElement e) =>
        e.TryGetProperty("missing", out JsonElement m) && m.ValueKind == JsonValueKind.Array
        && m.EnumerateArray().Any(x => x.GetString() == "skin");

    /// <summary>
    /// Reads the fields shared by styles and backgrounds; id and both names must exist.
    /// </summary>
    private static Def Base(JsonElement e) => new()
    {
        Id = e.GetProperty("id").GetString()!,
        De = e.GetProperty("de").GetString()!,
        En = e.GetProperty("en").GetString()!,
        Paid = e.TryGetProperty("paid", out JsonElement p) && p.GetBoolean(),
    };

    /// <summary>
    /// An unknown or null id gives the classic style, which Load always adds.
    /// </summary>
    public static Def Style(string? id) => Styles.FirstOrDefault(s => s.Id == id) ?? Styles.First(s => s.Id == Classic);
}
