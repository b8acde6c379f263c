/*
 * Builds the back of a card as a stack of UI Toolkit elements. Of gathers the back kind, tier,
 * club and colour pair for a card into an Info. Build turns that Info into layers taken from a
 * recipe for its back kind, in recipe order, and adds a tier frame last. The recipes are parsed
 * from cards/parts.json beside the plugin assembly on first use and then cached. Kinds offers only
 * the back options that have a loaded recipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>The card's back, from one recipe file.</summary>
internal static class CardBack
{
    /// <summary>
    /// Everything Build needs. C1 and C2 keep these defaults unless Of finds club colours to use.
    /// </summary>
    public sealed class Info
    {
        public int Tier;
        public string Back = "classic";
        public string Club = "";
        public int ClubId;
        public Color C1 = new Color(0.3529412f, 0.2901961f, 0.16470589f);
        public Color C2 = new Color(0.11372549f, 0.105882354f, 0.09803922f);
    }

    /// <summary>One layer of a back recipe.</summary>
    private sealed class Layer
    {
        public string Img;
        public string Tint;
        public string Fill;
        public string Stadium;
        public string Club;
        public bool Crest;
        public bool Crests;
    }

    /// <summary>
    /// Stays null until Recipes is first read, then holds whatever that read produced.
    /// </summary>
    static Dictionary<string, List<Layer>> _recipes;

    static Dictionary<string, List<Layer>> Recipes
    {
        get
        {
            if (_recipes != null) return _recipes;
            // Assigned before the try, so an early return or exception still leaves a cached
            // dictionary, possibly empty, and the file is read at most once.
            _recipes = new Dictionary<string, List<Layer>>();
            try
            {
                // When the parts are not ready, the empty dictionary is returned and stays cached.
                if (!CardParts.Ready) return _recipes;
                // Falls back to "." when the assembly location has no directory part.
                string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".",
                                           "cards", "parts.json");
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty("backs", out var backs))
                { Plugin.Logger.LogWarning("Card back: parts.json has no \"backs\"."); return _recipes; }
                // Each property of "backs" names a kind and holds an array of layer objects. A
                // non-array value throws inside the try, leaving only the kinds read before it.
                foreach (var kind in backs.EnumerateObject())
                {
                    var layers = new List<Layer>();
                    foreach (var l in kind.Value.EnumerateArray())
                    {
                        // S yields only string values and null otherwise; B is true only for a
                        // JSON true, so "crest": "yes" reads as false.
                        string S(string k) =>
                            l.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                        bool B(string k) => l.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
                        layers.Add(new Layer
                        {
                            Img = S("img"), Tint = S("tint"), Fill = S("fill"),
                            Stadium = S("stadium"), Club = S("club"), Crest = B("crest"), Crests = B("crests"),
                        });
                    }
                    // A repeated kind name overwrites the earlier one.
                    _recipes[kind.Name] = layers;
                }
                Plugin.Logger.LogInfo($"Card back: {_recipes.Count} kinds ({string.Join(", ", _recipes.Keys)}).");
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"Card back: recipes not readable - {e.Message}"); }
            return _recipes;
        }
    }

    public static Info Of(VisualElement card, PageMemory.CardPref pref,
                          string fallbackClub = "", int fallbackId = 0)
    {
        // Passes CardStyles.Resolve a fresh pref carrying only the club colours and back, with the
        // paper fixed to "club".
        var layer = CardStyles.Resolve(new PageMemory.CardPref { Paper = "club", ClubColours = pref?.ClubColours, Back = pref?.Back },
                                       ClubColours.ProfilePair(card?.panel?.visualTree));
        var (clubName, clubId) = CardStyles.CrestOf(card);
        // The caller's fallback club is used only when the crest gives neither a name nor a
        // positive id.
        if (clubName.Length == 0 && clubId <= 0) { clubName = fallbackClub ?? ""; clubId = fallbackId; }
        var info = new Info
        {
            Back = layer.Back, Tier = CardStyles.TierOf(card),
            Club = clubName, ClubId = clubId,
        };
        // Colours are taken from the resolved layer only if at least two club colours are set or a
        // profile pair exists; otherwise Info's defaults remain.
        if (pref?.ClubColours is { Count: >= 2 } || ClubColours.ProfilePair(card?.panel?.visualTree) is not null)
        { info.C1 = layer.C1; info.C2 = layer.C2; }
        return info;
    }

    public static VisualElement Build(Info info, float w, float h)
    {
        // With w = 105, u = 0.5, so the corner radius below becomes 12 × 0.5 = 6.
        float u = w / 210f;                                   // the design's unit
        // Clamping keeps an out-of-range tier such as 7 at the last entry, index 4.
        string tier = CardParts.Tiers[Math.Clamp(info.Tier, 0, 4)];
        // The third value is the metal highlight, used for the "mh" tint.
        var metal = CardParts.Ready ? CardParts.Metal(tier)
                                    : (Color.gray, Color.gray, Color.white);
        var back = new VisualElement
        {
            name = "jm-card-back", pickingMode = PickingMode.Ignore,
        };
        // "c1" and "c2" give the club pair, "mh" the metal highlight, null white, and any other
        // name goes through CardParts.Col.
        Color Col(string c) => c switch
        {
            "c1" => info.C1, "c2" => info.C2, "mh" => metal.Item3,
            null => Color.white, _ => CardParts.Col(c),
        };
        back.AddToClassList("jm-back");
        back.style.width = w; back.style.height = h;
        back.style.overflow = Overflow.Hidden;
        back.style.backgroundColor = new Color(0.11372549f, 0.105882354f, 0.09803922f);     // a back with no picture
        back.style.borderTopLeftRadius = back.style.borderTopRightRadius =
        back.style.borderBottomLeftRadius = back.style.borderBottomRightRadius = 12 * u;
        // An unknown kind falls back to "classic". If that recipe is missing too, the back is just
        // this fill plus the frame.
        if (!Recipes.TryGetValue(info.Back ?? "", out var layers)
            && !Recipes.TryGetValue("classic", out layers))
            layers = new List<Layer>();
        // Later layers sit on top. The first field set in a layer decides its kind, checked as
        // Img, Stadium, Fill, Crests, Crest, then Club.
        foreach (var l in layers)
        {
            // "{tier}" in the file name becomes the tier's name, so one recipe serves every tier.
            if (l.Img is { } file)
                back.Add(Full(CardParts.Tex(file.Replace("{tier}", tier)),
                             l.Tint is { } tnt ? Col(tnt) : Color.white));
            else if (l.Stadium is { } sf)
            {
                // The club's stadium shot where one exists (GraphicsIndex.Picture),
                // covering the face, centred. No shot? The recipe's own made-up stadium.
                var st = CardBack.Stadium(info.ClubId);
                var sv = Full(st ?? CardParts.Tex(sf), Color.white);
                // Unity's bool conversion on a Texture2D is true only for an existing object.
                if (st)
                {
                    // Only a real stadium shot is cropped to cover; the recipe's texture keeps
                    // Full's 100% stretch.
                    sv.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
                    sv.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
                    sv.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
                }
                back.Add(sv);
            }
            else if (l.Fill is { } fill)
            {
                var f = Full(null, Color.white);
                f.style.backgroundColor = Col(fill);
                back.Add(f);
            }
            else if (l.Crests)
                back.Add(Tiles(info, w, h, u));
            else if (l.Crest)
            {
                // Uses the larger crest variant above 120 wide. Left 22% plus width 56% leaves 22%
                // on the right, so the crest is centred horizontally.
                if (CardStyles.CrestImage(info.Club, info.ClubId, w > 120f) is { } crest)
                {
                    crest.pickingMode = PickingMode.Ignore;
                    crest.style.position = Position.Absolute;
                    crest.style.left = w * 0.22f; crest.style.top = h * 0.309f;
                    crest.style.height = crest.style.width = w * 0.56f;
                    back.Add(crest);
                }
            }
            else if (l.Club is { } tint && info.Club.Length > 0)
            {
                // A Club layer draws only when the club has a name; its value is the tint name for
                // the label.
                var cn = new Label(info.Club.ToUpperInvariant())
                { pickingMode = PickingMode.Ignore };
                cn.AddToClassList("jm-back__club");
                cn.style.position = Position.Absolute;
                cn.style.left = cn.style.right = 16 * u;
                cn.style.top = h * 0.728f;
                cn.style.fontSize = 15 * u; cn.style.letterSpacing = 2 * u;
                cn.style.color = Col(tint);
                back.Add(cn);
            }
        }
        // The frame goes last so it is drawn over every recipe layer.
        back.Add(Full(CardParts.Tex("back-frame-" + tier), Color.white));
        return back;
    }

    /// <summary>A club's stadium picture, for the <c>stadium</c> layers - keyed by the
    /// club's stadium code (StadiumTable) as <c>stadium/{code}/...</c>, else
    /// <c>club/{id}/...</c> and <c>team/{id}/...</c>. Null when no picture exists; the
    /// recipe's own shot is the fallback (<see cref="Build"/>).</summary>
    public static Texture2D Stadium(int clubId)
    {
        // Returns null when the id is not positive or either table is not ready.
        if (clubId <= 0 || !GraphicsIndex.Ready || !StadiumTable.Ready) return null;
        string cid = clubId.ToString();
        string code = StadiumTable.OfClub(cid);
        var keys = new List<string>();
        // Stadium-code keys are listed first, then the club keys and then the team keys, and
        // Picture receives them in that order.
        if (code.Length > 0)
            foreach (var v in new[] { "background", "stadium", "picture" })
                keys.Add($"stadium/{code}/{v}");
        foreach (var p in new[] { "club/{0}/background", "club/{0}/stadium",
                                  "team/{0}/background", "team/{0}/stadium" })
            keys.Add(string.Format(p, cid));
        return GraphicsIndex.Picture(keys);
    }

    /// <summary>The club crest tiled on a faint, rotated sheet - the back's crest pattern.</summary>
    static VisualElement Tiles(Info info, float w, float h, float k)
    {
        // At full size, k = 1 gives pitch 44 and pad 60, so a 210-wide card has a 330-wide sheet
        // with 8 columns (0, 44, …, 308).
        float pitch = 44f * k;                              // scales with the card, as the crest does
        float pad = 60 * k;                                 // room so the rotated sheet still covers the corners
        var sheet = new VisualElement { pickingMode = PickingMode.Ignore };
        sheet.style.position = Position.Absolute;
        sheet.style.left = sheet.style.top = -pad;
        sheet.style.width = w + 2 * pad; sheet.style.height = h + 2 * pad;
        sheet.style.opacity = 0.13f;
        sheet.style.rotate = new Rotate(new Angle(-18, AngleUnit.Degree));
        for (float y = 0; y < h + 2 * pad; y += pitch)
            for (float x = 0; x < w + 2 * pad; x += pitch)
            {
                var cell = CardStyles.CrestImage(info.Club, info.ClubId, false);
                // If no crest exists, the first cell returns the sheet still empty.
                if (cell is null) return sheet;             // no crest to tile
                cell.pickingMode = PickingMode.Ignore;
                cell.style.position = Position.Absolute;
                cell.style.left = x; cell.style.top = y;
                cell.style.width = cell.style.height = pitch;
                sheet.Add(cell);
            }
        return sheet;
    }

    /// <summary>
    /// Pins a layer to all four edges. With no texture it stays transparent, so Fill layers set its
    /// background colour themselves.
    /// </summary>
    static VisualElement Full(Texture2D tex, Color tint)
    {
        var v = new VisualElement { pickingMode = PickingMode.Ignore };
        v.style.position = Position.Absolute;
        v.style.left = v.style.top = v.style.right = v.style.bottom = 0;
        if (tex)
        {
            v.style.backgroundImage = new StyleBackground(tex);
            // The texture is stretched to the full layer on both axes and tinted.
            v.style.backgroundSize = new BackgroundSize(
                Length.Percent(100f), Length.Percent(100f));
            v.style.unityBackgroundImageTintColor = new StyleColor(tint);
        }
        return v;
    }

    /// <summary>The backs a card file can set — those whose recipes exist.</summary>
    public static IEnumerable<CardStyles.Opt> Kinds
        => CardStyles.Backs.Where(b => Recipes.ContainsKey(b.Id));
}
