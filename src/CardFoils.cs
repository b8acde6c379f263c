using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Foils (draw-plan FX). Whole-card foils get edge-to-edge frame+fx+shadow art and a full-card
/// light oval; all of a card's foils fill the one stack, committed to one random sweep offset so
/// they show together. ballon/blackgold also get a gold band over the static border when they are
/// the card's only foil. Rendering only.
/// </summary>
internal static class CardFoils
{
    private const float LightSkew = 140f;
    private const float FxHeight = 215f;

    /// Foils drawn over the whole card rather than cropped to the bottom band.
    private static readonly HashSet<string> Whole = new() { "ballon", "blackgold", "rainbow", "confetti", "laurel", "lightning" };

    private static readonly Dictionary<string, (string Tex, float Skew)> Lights = new()
    {
        ["ballon"] = ("hl-ballon", 130f), ["blackgold"] = ("hl-ballon", 130f),
        ["rainbow"] = ("hl-rainbow", 122f), ["confetti"] = ("hl-confetti", 122f), ["laurel"] = ("hl-laurel", 122f),
    };

    /// Lightning strike colours: the chosen colour if known, else the board tier's.
    public static readonly string[] Colours = ["bronze", "silver", "gold", "elite", "blue", "red"];
    private static readonly Dictionary<string, Color> Glow = new()
    {
        ["bronze"] = Hex("#e0843a"), ["silver"] = Hex("#a9bccd"), ["gold"] = Hex("#f0b21e"),
        ["elite"] = Hex("#9b6cff"), ["blue"] = Hex("#2f7dff"), ["red"] = Hex("#ff2d24"),
    };
    private static readonly string[] TierColour = ["silver", "bronze", "silver", "gold", "elite"];

    public static bool IsWhole(string foil) => Whole.Contains(foil);

    /// <summary>
    /// A null, empty or unknown chosen colour falls back to the tier's colour. The tier is clamped
    /// so any int is a valid index: tier -3 reads index 0 ("silver") and tier 9 reads index 4
    /// ("elite").
    /// </summary>
    public static string StrikeColour(int tier, string chosen) =>
        string.IsNullOrEmpty(chosen) || !Glow.ContainsKey(chosen) ? TierColour[Math.Clamp(tier, 0, 4)] : chosen;

    public static Texture2D Frame(List<string> foils, string strike) =>
        foils.Count > 1 ? CardParts.Tex("frame-fr-mix")
        : foils.Count == 0 ? null
        : foils[0] == "lightning" ? CardParts.Tex("frame-fr-lightning-" + strike) ?? CardParts.Tex("frame-fr-lightning")
        : CardParts.Tex("frame-fr-" + foils[0]);

    public static Texture2D Shadow(List<string> foils, string strike)
    {
        string foil = CardParts.GlowFoil(foils);
        // A colour-specific lightning shadow is preferred and the plain one is the fallback.
        return foil == null ? null : foil == "lightning" ? CardParts.Tex("shadow-fr-lightning-" + strike) ?? CardParts.Tex("shadow-fr-lightning") : CardParts.Tex("shadow-fr-" + foil);
    }

    /// The gold (ballon) / grey-gold (blackgold) band over the child-card border — drawn only when that
    /// foil is the card's lone foil.
    public static (Texture2D Tex, Color Tint)? Band(List<string> foils)
    {
        if (foils.Count != 1 || foils[0] is not ("ballon" or "blackgold")) return null;
        Texture2D tex = CardParts.Tex("band-fr-" + foils[0]);
        return tex == null ? null : (tex, foils[0] == "ballon" ? Hex("#2a1d03") : Hex("#f3d27a"));
    }

    /// <summary>
    /// An unparsable hex string yields white rather than failing.
    /// </summary>
    private static Color Hex(string h) => ColorUtility.TryParseHtmlString(h, out Color c) ? c : Color.white;

    /// Fills the #fx stack, the lit half of a lightning strike's shadow (into its #shadow layer),
    /// and the whole-card sweep/light-oval (under #over).
    public static void Fill(VisualElement fx, VisualElement over, VisualElement shadow, string tone,
        List<string> foils, string strike)
    {
        // Without fx nothing is touched, and any stale lit shadow and holder children stay as they
        // were.
        if (fx == null) return;
        // Every fill rebuilds the stack from scratch, so repeated fills do not pile up layers.
        fx.Clear();
        fx.style.height = Length.Percent(100);
        fx.style.overflow = Overflow.Hidden;
        // Lit shadows die first — Strike() re-adds one for a lone lightning foil.
        if (shadow != null) for (int i = shadow.childCount - 1; i >= 0; i--) if (shadow[i].name == "jm-st-lit") shadow.RemoveAt(i);
        VisualElement holder = Holder(over); // the sweep + light oval stack in #over
        holder?.Clear();
        // One random value is drawn per fill, and every oval sweep on the card gets it.
        float offset = UnityEngine.Random.value; // committed window offset, so the foils show together
        foreach (string foil in foils)
        {
            // The shadow is passed only when lightning is the lone foil, so mixed-foil cards never
            // get the lit shadow.
            if (foil == "lightning") Strike(fx, holder, foils.Count == 1 ? shadow : null, tone, strike);
            else
            {
                bool whole = IsWhole(foil);
                var layer = Layer(whole);
                PlayerCard.Background(layer, CardParts.Tex($"fx-{tone}-{foil}"));
                fx.Add(layer);
                // The factory gives FoilMotion layers with the same whole-card or bottom-band crop
                // as the one just added.
                FoilMotion.Add(fx, foil, tone, _ => Layer(whole));
            }
        }
        if (holder == null) return;
        var lit = new HashSet<string>();
        foreach (string foil in foils)
            if (Lights.TryGetValue(foil, out var l) && lit.Add(l.Tex))
            {
                Texture2D tex = CardParts.Tex(l.Tex);
                if (tex == null) continue;
                // oval stretched past the full card on either side; a light sweep passes through it
                var layer = New();
                layer.AddToClassList("jm-card__fx-layer");
                // With top at -12% and height at 124%, the oval overhangs the card by 12% at the
                // top and at the bottom.
                layer.style.top = Length.Percent(-12);
                layer.style.height = Length.Percent(124);
                layer.style.bottom = layer.style.right = StyleKeyword.Auto;
                layer.style.left = -LightSkew;
                // The oval starts LightSkew to the left and is LightSkew wider on each side. For
                // ballon, left is -140 and width is 130 + 280 = 410.
                layer.style.width = l.Skew + 2 * LightSkew;
                PlayerCard.Background(layer, tex);
                holder.Add(layer);
                FoilMotion.AddSweep(layer, l.Skew, offset);
            }
    }

    /// Lightning strike: coloured clouds, a wash, an impact star and the core bolt over the art,
    /// a coloured glint over the front, and a lit copy of the shadow; FoilMotion.AddStrike animates them.
    private static void Strike(VisualElement fx, VisualElement front, VisualElement shadow, string tone, string c)
    {
        // Coloured sky, falling back to the plain lightning art.
        var clouds = Layer(true);
        PlayerCard.Background(clouds, CardParts.Tex($"st-clouds-{tone}-{c}") ?? CardParts.Tex($"fx-{tone}-lightning"));
        fx.Add(clouds);
        // The wash, hidden until the strike.
        var wash = Layer(true);
        PlayerCard.Background(wash, CardParts.Tex($"st-wash-{tone}-{c}"));
        wash.style.opacity = 0;
        fx.Add(wash);
        // The impact-star flash (the mark where the bolt crashes in).
        var stamp = Layer(true);
        PlayerCard.Background(stamp, CardParts.Tex($"st-impact-{c}"));
        stamp.style.opacity = 0;
        fx.Add(stamp);
        // The bolt's core at its art's own height (344px), inside a zero-height clipping wrapper
        // whose height FoilMotion.AddStrike drives.
        var hull = Layer(true);
        hull.style.bottom = StyleKeyword.Auto;
        hull.style.height = 0;
        hull.style.overflow = Overflow.Hidden;
        var bolt = New();
        bolt.AddToClassList("jm-card__fx-layer");
        bolt.style.bottom = StyleKeyword.Auto;
        bolt.style.height = 344;
        PlayerCard.Background(bolt, CardParts.Tex($"st-bolt-{tone}-{c}"));
        hull.Add(bolt);
        fx.Add(hull);
        VisualElement glint = null;
        VisualElement lit = null;
        if (front != null)
        {
            // The colour's own hue gleams across the glass at the flash
            glint = New();
            glint.style.position = Position.Absolute;
            glint.style.top = glint.style.bottom = glint.style.right = glint.style.left = 0;
            // An unknown colour glints with silver's hue.
            Color glow = Glow.TryGetValue(c, out var g) ? g : Glow["silver"];
            // The glow's own alpha is dropped for a fixed 0.22 so every colour tints the glass
            // equally.
            glint.style.backgroundColor = new Color(glow.r, glow.g, glow.b, 0.22f);
            glint.style.opacity = 0;
            front.Add(glint);
        }
        // The lit half of the shadow, faded in by the strike.
        if (shadow != null && CardParts.Tex("shadow-fr-lightning-" + c + "-lit") is { } unlit)
        {
            lit = New();
            lit.name = "jm-st-lit"; // Fill() drops any stale one — the next fill may not strike
            lit.style.position = Position.Absolute;
            lit.style.top = lit.style.bottom = lit.style.right = lit.style.left = 0;
            PlayerCard.Background(lit, unlit, 108);
            lit.style.opacity = 0;
            shadow.Add(lit);
        }
        FoilMotion.AddStrike(fx, hull, bolt, wash, stamp, glint, lit);
    }

    /// The whole-card light lives on this absolute, clipped child of #over, created once and reused.
    private static VisualElement Holder(VisualElement over)
    {
        if (over == null) return null;
        // The holder is looked up by name so repeat fills reuse it instead of adding another
        // clipped child.
        for (int i = 0; i < over.childCount; i++) if (over[i].name == "jm-hl") return over[i];
        var holder = New();
        holder.name = "jm-hl";
        holder.style.position = Position.Absolute;
        holder.style.top = holder.style.right = holder.style.bottom = holder.style.left = 0;
        holder.style.overflow = Overflow.Hidden;
        over.Add(holder);
        return holder;
    }

    /// Full card for whole-card foils; crops to the bottom band of FxHeight otherwise.
    private static VisualElement Layer(bool whole)
    {
        var layer = New();
        layer.AddToClassList("jm-card__fx-layer");
        if (!whole)
        {
            layer.style.bottom = StyleKeyword.Auto;
            // Non-whole foils keep a fixed FxHeight (215) band anchored to the top, with bottom
            // freed.
            layer.style.height = FxHeight;
        }
        return layer;
    }

    /// pickingMode Ignore, as every decoration layer gets.
    private static VisualElement New() => new() { pickingMode = PickingMode.Ignore };
}
