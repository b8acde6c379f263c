namespace IxveVia;

#pragma warning disable CA1416, CA2255

using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;
using UIColor = UnityEngine.Color;

/// <summary>
/// Card zones: the card body is cut into strips along its own layout. Each strip
/// has its own background and paper. The same type also handles the name font,
/// the name casing and the band of a styled card.
/// </summary>
internal static class CardAdvanced
{
    /// <summary>
    /// Unscaled time before which Tick does nothing.
    /// </summary>
    private static float next;

    /// <summary>Three zones, in reading order.</summary>
    public static readonly string[] Parts = { "clubs", "stats", "coins" };

    /// <summary>Game name plates, keyed by the visual pointer.</summary>
    private static readonly Dictionary<nint, string> RawNames = new();

    /// <summary>Per card name sizes chosen by a font family.</summary>
    private static readonly Dictionary<nint, float> NameSizes = new();

    /// <summary>
    /// Walks up from the label's parent to the nearest card holding a font size. A null label or no
    /// match gives standard.
    /// </summary>
    public static float NameSize(VisualElement label, float standard)
    {
        for (VisualElement? card = label?.parent; card is not null; card = card.parent)
        {
            if (NameSizes.TryGetValue(card.Pointer, out float v)) return v;
        }
        return standard;
    }

    /// <summary>One background per zone; paper 'original' keeps the background's own colours.</summary>
    public sealed class Zone
    {
        public string Bg = "plain";
        public string Paper = "slate";
    }

    public sealed class ZoneSet
    {
        public readonly Dictionary<string, Zone> Of = new();
        public bool Used => Of.Count > 0;
        public string Split = "line";
    }

    /// <summary>split;part=bg:paper;part=bg:paper. Unknown parts are skipped.</summary>
    public static ZoneSet? Parse(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        string[] bits = s.Split(';');
        var z = new ZoneSet();
        // Split always returns at least one element, so bits[0] exists. An unknown split keeps
        // "line".
        if (CardStyles.ZoneSplits.Any(x => x.Id == bits[0])) z.Split = bits[0];
        foreach (string part in bits.Skip(1))
        {
            int eq = part.IndexOf('=');
            // Skips entries without '=' or with an empty part name.
            if (eq <= 0) continue;
            string name = part[..eq];
            string rest = part[(eq + 1)..];
            int c = rest.IndexOf(':');
            string bg = c < 0 ? rest : rest[..c];
            string paper = c < 0 ? "slate" : rest[(c + 1)..];
            if (Array.IndexOf(Parts, name) < 0) continue;
            // Unknown backgrounds and backgrounds without an image fall back to plain.
            if (bg != "plain" && CardStyles.Backgrounds.FirstOrDefault(x => x.Id == bg)?.Image != true) bg = "plain";
            // Unknown papers become slate. "original" needs artwork to take colours from, so a
            // plain background cannot keep it.
            if (CardStyles.Papers.All(p => p.Id != paper) || (paper == "original" && bg == "plain")) paper = "slate";
            // A repeated part overwrites the earlier one.
            z.Of[name] = new Zone { Bg = bg, Paper = paper };
        }
        // May hold no zones, in which case Used is false and Str returns null.
        return z;
    }

    /// <summary>
    /// The split comes first, then parts in Parts order whatever order they were given in, so
    /// "s;coins=plain:sand;clubs=plain:slate" comes out with clubs before coins.
    /// </summary>
    public static string? Str(ZoneSet? z)
        => z is not null && z.Used
            ? string.Join(";", new[] { z.Split }.Concat(Parts.Where(z.Of.ContainsKey)
                .Select(k => $"{k}={z.Of[k].Bg}:{z.Of[k].Paper}")))
            : null;

    /// <summary>Normalised, with dead ids and missing image backgrounds folded into plain.</summary>
    public static string? Clean(string? s) => Str(Parse(s));

    public static string? SplitOf(string? s) => Parse(s)?.Split;

    /// <summary>The look uses the club colour in its zones or its band.</summary>
    public static bool UsesClub(CardStyles.Look? l)
        => l is not null && ((l.Zones?.Contains(":club") ?? false) || l.Band == "club" || l.BandMetal == "club");

    public static bool UsesClub(PageMemory.CardPref? p)
        => p is not null && ((p.Zones?.Contains(":club") ?? false) || p.Band == "club" || p.BandMetal == "club");

    /// <summary>
    /// "original" paper takes the background's tone, slate when the background is unknown.
    /// </summary>
    public static string ToneOf(Zone z)
        => z.Paper != "original" ? CardStyles.ToneOf(z.Paper)
         : CardStyles.Backgrounds.FirstOrDefault(b => b.Id == z.Bg)?.Tone ?? "slate";

    /// <summary>The tone the named part of the card wears once zones have been cut in;
    /// the first zone flows down from the band, each later one restarts. Null when the
    /// card is not zoned or this part keeps the card tone.</summary>
    public static string? PartTone(CardStyles.Look? look, string part)
    {
        ZoneSet? z = Parse(look?.Zones);
        if (z is null || !z.Used) return null;
        // The tone carries down past unzoned parts. A part above the first zone, or a name not in
        // Parts, gives null.
        string? t = null;
        foreach (string p in Parts)
        {
            if (z.Of.TryGetValue(p, out Zone? def)) t = ToneOf(def);
            if (p == part) return t;
        }
        return null;
    }

    /// <summary>How a name plate is cased: normal keeps the stored case, lower folds it,
    /// last keeps the first name and puts the rest upper, only shows the rest upper,
    /// initial gives the first initial and the rest upper; anything else renders upper.</summary>
    public static string NameText(string? name, string? kase)
    {
        // For "ab cd ef": last gives "ab CD EF", only gives "CD EF", initial gives "A. CD EF". A
        // single word falls through to upper. Normal and lower keep the original inner spacing;
        // the other forms rejoin with single spaces.
        string n = (name ?? "").Trim();
        string[] w = n.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string first = w.Length > 0 ? w[0] : "";
        string rest = string.Join(" ", w.Skip(1));
        return kase switch
        {
            "normal" => n,
            "lower" => n.ToLowerInvariant(),
            "last" when rest.Length > 0 => first + " " + rest.ToUpperInvariant(),
            "only" when rest.Length > 0 => rest.ToUpperInvariant(),
            "initial" when rest.Length > 0 => first[..1].ToUpperInvariant() + ". " + rest.ToUpperInvariant(),
            _ => n.ToUpperInvariant(),
        };
    }

    /// <summary>The plate wording for this card, the raw game words when untouched.</summary>
    public static string Name(VisualElement? card, string? raw)
    {
        if (card is not null && raw is not null)
        {
            // Capped by clearing everything once over 300 cards.
            if (RawNames.Count > 300) RawNames.Clear();
            // Recorded before the look is applied, so RawName keeps the game's text even when the
            // look renames the plate.
            RawNames[card.Pointer] = raw;
        }
        CardStyles.Look? l = CardStyles.Of(card);
        // With no look, the case is null and the name renders upper.
        return NameText(l?.NameText ?? raw, l?.Case);
    }

    public static string? RawName(VisualElement? card)
        => card is not null && RawNames.TryGetValue(card.Pointer, out string? v) ? v : null;

    private static readonly Dictionary<nint, (string? F, string? S)> Classes = new();

    private static readonly List<VisualElement> Zoned = new();
    private static readonly Dictionary<nint, string> Keys = new();
    private static readonly Dictionary<string, Texture2D> Baked = new();
    private static readonly List<string> BakedOrder = new();

    /// <summary>Font classes, name size, band and stat tones put straight onto the live card.</summary>
    public static void Apply(VisualElement card, CardStyles.Look look, string t, string tone, VisualElement? name)
    {
        if (card is null || look is null) return;
        // No entry reads as (null, null), so a first apply only adds classes.
        Classes.TryGetValue(card.Pointer, out (string? F, string? S) prev);
        if (prev.F != look.Font || prev.S != look.FontScope)
        {
            if (prev.F is not null) card.RemoveFromClassList("jm-ft-" + prev.F);
            if (prev.S is not null) card.RemoveFromClassList("jm-fs-" + prev.S);
            if (look.Font is not null) card.AddToClassList("jm-ft-" + look.Font);
            if (look.Font is not null && look.FontScope is not null) card.AddToClassList("jm-fs-" + look.FontScope);
            if (Classes.Count > 300) Classes.Clear();
            // With no font the scope is stored as null, matching the missing scope class.
            Classes[card.Pointer] = (look.Font, look.Font is not null ? look.FontScope : null);
        }
        if (NameSizes.Count > 300) NameSizes.Clear();
        CardStyles.FontDef? fd = look.Font is null ? null : CardStyles.Fonts.FirstOrDefault(f => f.Id == look.Font);
        // Without a font the entry is removed, so NameSize falls back to the caller's size.
        if (fd is not null) NameSizes[card.Pointer] = fd.Size;
        else NameSizes.Remove(card.Pointer);
        Band(card, look, t, tone, name);
        // A stats zone with its own tone recolours the stat board and its figures,
        // unless the ink already sets them.
        string? own = PartTone(look, "stats");
        if (own is not null && own != tone)
        {
            (UIColor text, UIColor label, UIColor divider, _) = CardParts.Tone(own);
            // An ink base counts as setting both stats and labels.
            bool ownInk = CardStyles.InkParts(look.Ink).ContainsKey("stats") || CardStyles.InkBase(look.Ink) is not null;
            bool ownLabels = CardStyles.InkParts(look.Ink).ContainsKey("labels") || CardStyles.InkBase(look.Ink) is not null;
            VisualElement? board = Tree.ByName(card, "jm-stats");
            if (board is not null) board.style.borderTopColor = board.style.borderBottomColor = divider;
            foreach (string s in new[] { "apps", "goals", "assists", "avg" })
            {
                if (!ownInk)
                {
                    VisualElement? v = Tree.ByName(card, "jm-stat-" + s); if (v is not null) v.style.color = text;
                }
                if (!ownLabels)
                {
                    VisualElement? v = Tree.ByName(card, "jm-label-" + s); if (v is not null) v.style.color = label;
                }
            }
        }
        // Cards that lost their zones but still carry a pane are tracked too, so Draw can hide the
        // pane.
        if (look.Zones is not null || Tree.ByName(card, "jm-zones") is not null)
        {
            // Compared by reference so a card is listed once.
            if (Zoned.All(c => c != card)) Zoned.Add(card);
        }
    }

    private static void Band(VisualElement card, CardStyles.Look look, string t, string tone, VisualElement? name)
    {
        VisualElement? pane = Tree.ByName(card, "jm-band");
        if (pane is null) return;
        // Every look is painted fresh, and a frame that turns the band off must not leave the
        // coloured strip of the frame that cut it there.
        if (pane.style.unityBackgroundImageTintColor.keyword != StyleKeyword.Null)
            pane.style.unityBackgroundImageTintColor = StyleKeyword.Null;
        // The tint reset above still runs for looks without a band.
        if (look.Band is null && look.BandMetal is null) return;
        // Band style first, else the look's style if it is a band style, else classic.
        string s = look.Band ?? (CardStyles.BandStyles.Any(b => b.Id == look.Style) ? look.Style : "classic");
        // Metal texture such as "band-bs-classic-c-gold" first, then the tier texture.
        var tex = (look.BandMetal is not null ? CardParts.Tex("band-bs-" + s + "-c-" + look.BandMetal) : null)
                  ?? CardParts.Tex("band-bs-" + s + "-" + t);
        if (tex == null) return;
        pane.style.backgroundImage = new StyleBackground(tex);
        // Only club bands are tinted, with C1; white keeps the texture's colours.
        pane.style.unityBackgroundImageTintColor = s == "club" || look.BandMetal == "club"
            ? (UIColor)look.C1 : (StyleColor)UIColor.white;
        if (name is null) return;
        (_, _, UIColor metal) = CardParts.Metal(t);
        // The metal tint is moved 45% toward white. An unknown metal or tint uses the tier metal.
        UIColor? tint = look.BandMetal is null ? metal
            : CardStyles.Metals.FirstOrDefault(m => m.Id == look.BandMetal)?.Tint is var ut
              && CardStyles.Var(ut, t, look) is { } u ? Color.Lerp(u, UIColor.white, 0.45f) : metal;
        name.style.color = s switch
        {
            "chrome" => CardParts.Col("#1d2328"),
            "holo" => CardParts.Col("#1a1530"),
            "minimal" => CardParts.Tone(tone).Item1,
            "neon" or "glow" => tint ?? metal,
            _ => (UIColor)UIColor.white,
        };
    }

    public static void Tick()
    {
        // Throttled to one pass every 0.2 s of unscaled time. Cards no longer attached to a panel
        // are dropped.
        if (Zoned.Count == 0 || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.2f;
        Zoned.RemoveAll(c => c is null || c.panel is null);
        // Iterate over a copy, because Draw and the catch below both remove cards from Zoned.
        foreach (VisualElement card in Zoned.ToList())
        {
            try { Draw(card); }
            catch (System.Exception e) { Plugin.Logger.LogWarning("Card zones: " + e.Message); Zoned.Remove(card); }
        }
    }

    private static void Draw(VisualElement card)
    {
        CardStyles.Look look = CardStyles.Of(card);
        VisualElement? content = Tree.ByName(card, "jm-in");
        if (content is null) return;
        VisualElement? pane = Tree.ByName(content, "jm-zones");
        ZoneSet? z = Parse(look.Zones);
        if (z is null || !z.Used)
        {
            // Back to the game's single background: drop any cut we had left behind.
            if (pane is not null && pane.style.display != DisplayStyle.None) pane.style.display = DisplayStyle.None;
            // Forget the signature so that zoning the card again forces a redraw.
            Keys.Remove(card.Pointer);
            // A card that stopped being zoned has nothing left to keep in sync.
            Zoned.Remove(card);
            return;
        }
        float w = content.layout.width, h = content.layout.height;
        // Not laid out yet, or too small to cut; try again on a later tick.
        if (w <= 20 || h <= 40) return;
        VisualElement? band = Tree.ByName(card, "jm-band");
        VisualElement? clubs = Tree.ByName(card, "jm-clubs");
        VisualElement? stats = Tree.ByName(card, "jm-stats");
        VisualElement? coins = Tree.ByName(card, "jm-coins");
        if (band is null || stats is null) return;
        // Seams in layout pixels. For example, band at y 40 with height 20 gives l = 50; clubs
        // ending at 100 and stats starting at 120 give m = 110; stats ending at 200 and coins
        // starting at 220 give n = 210. That makes ln = {0, 50, 110, 210, h}.
        float l = band.layout.y + band.layout.height / 2f;
        float m = ((clubs is not null && clubs.resolvedStyle.display != DisplayStyle.None && clubs.layout.height > 0
            ? clubs.layout.yMax : (band.layout.yMax + stats.layout.y) / 2f) + stats.layout.y) / 2f;
        float n = (coins is not null && coins.layout.height > 0)
            ? (stats.layout.yMax + coins.layout.y) / 2f
            : stats.layout.yMax;
        // Seams: through the middle of the band, above the stat row and below it.
        if (!(l > 0 && m >= l && n >= m && n < h)) return;
        float[] ln = { 0, Mathf.Round(l), Mathf.Round(m), Mathf.Round(n), h };
        string tier = CardParts.Tiers[Math.Clamp(CardStyles.TierOf(card), 0, 4)];
        // The club colour is part of the signature only when the look uses it, so a club colour
        // change redraws just those cards.
        string sig = $"{look.Zones}|{Mathf.Round(w)}x{Mathf.Round(h)}|{string.Join(",", ln.Select(e => Mathf.Round(e)))}|{(UsesClub(look) ? ColorUtility.ToHtmlStringRGB(look.C1) : "")}|{tier}";
        // Skip the rebuild when nothing in the signature changed and the pane still exists.
        if (Keys.TryGetValue(card.Pointer, out string? prev) && prev == sig && pane is not null) return;
        Keys[card.Pointer] = sig;
        if (pane is null)
        {
            pane = new VisualElement { name = "jm-zones", pickingMode = PickingMode.Ignore };
            pane.style.position = Position.Absolute;
            pane.style.left = pane.style.top = pane.style.right = pane.style.bottom = 0f;
            // Just above the pattern layer, or first when there is none.
            VisualElement? under = Tree.ByName(content, "jm-pat");
            int at = under is not null ? content.hierarchy.IndexOf(under) + 1 : 0;
            content.hierarchy.Insert(Math.Max(0, at), pane);
        }
        pane.Clear();
        pane.style.display = DisplayStyle.Flex;
        float rad = content.resolvedStyle.borderTopLeftRadius;
        bool first = true;
        foreach ((Zone seg, int from, int to) in Segments(z))
        {
            float fy = ln[from], ty = ln[to];
            var part = new VisualElement { pickingMode = PickingMode.Ignore };
            part.style.position = Position.Absolute;
            part.style.left = part.style.top = part.style.right = part.style.bottom = 0f;
            part.style.borderTopLeftRadius = part.style.borderTopRightRadius =
            part.style.borderBottomLeftRadius = part.style.borderBottomRightRadius = rad;
            // top marks a strip starting at the band seam, bottom one reaching the card's bottom
            // edge.
            Texture2D? tex = Bake(seg, look, tier, w, h, z.Split, first, fy, ty, from == 1, to == 4);
            if (tex != null)
            {
                part.style.backgroundImage = new StyleBackground(tex);
                part.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            }
            pane.Add(part);
            // Panel splits frame every strip in the tier's metal trim.
            if (z.Split == "panel")
            {
                var edge = new VisualElement { pickingMode = PickingMode.Ignore };
                edge.style.position = Position.Absolute;
                edge.style.left = 7; edge.style.right = 7;
                // Same insets that Bake uses for panelTop and bot: 12 below the band seam, 2
                // elsewhere, 7 above the card bottom. The height is never below 4.
                edge.style.top = fy + (from == 1 ? 12f : 2f);
                edge.style.height = Math.Max(4f, ty - (to == 4 ? 7f : 2f) - (fy + (from == 1 ? 12f : 2f)));
                edge.style.borderTopWidth = edge.style.borderBottomWidth = edge.style.borderLeftWidth = edge.style.borderRightWidth = 1.5f;
                UIColor tr = CardParts.Metal(tier).Item1;
                edge.style.borderTopColor = edge.style.borderBottomColor = edge.style.borderLeftColor = edge.style.borderRightColor = tr;
                edge.style.borderTopLeftRadius = edge.style.borderTopRightRadius = edge.style.borderBottomLeftRadius = edge.style.borderBottomRightRadius = 7f;
                pane.Add(edge);
            }
            first = false;
        }
        Plugin.Logger.LogInfo($"Card zones drawn: {look.Zones} – lines {string.Join("/", ln.Select(e => Mathf.Round(e)))} on {Mathf.Round(w)}×{Mathf.Round(h)}.");
    }

    /// <summary>Each zoned part starts a strip; a part without a zone of its own
    /// extends the strip above it.</summary>
    private static List<(Zone Z, int From, int To)> Segments(ZoneSet z)
    {
        var s = new List<(Zone, int, int)>();
        for (int i = 0; i < Parts.Length; i++)
        {
            // Part i runs from ln[i+1] to ln[i+2]. With only clubs and coins zoned this yields
            // (clubs,1,3) and (coins,3,4). With only stats zoned it yields (stats,2,4), and the
            // area above m keeps the card's own background.
            if (z.Of.TryGetValue(Parts[i], out Zone? zd)) s.Add((zd, i + 1, i + 2));
            else if (s.Count > 0) s[^1] = (s[^1].Item1, s[^1].Item2, i + 2);
        }
        return s;
    }

    /// <summary>Paints one strip of the card: the zone's artwork or a paper gradient,
    /// masked by the shape of the split.</summary>
    private static Texture2D? Bake(Zone zone, CardStyles.Look look, string t,
        float w, float h, string split, bool first, float a, float b, bool top, bool bottom)
    {
        // The scale is 2 only until the clamp bites: a width of 400 gives pw 640, so scx is 1.6.
        // That is why seams are rescaled with scx and scy rather than doubled.
        int pw = Mathf.Clamp(Mathf.RoundToInt(w * 2f), 8, 640);
        int ph = Mathf.Clamp(Mathf.RoundToInt(h * 2f), 8, 960);
        // Baked at twice the layout size and cached by zone, size and seam geometry.
        float scx = pw / w, scy = ph / h;
        CardStyles.PaperDef? sp = CardStyles.Papers.FirstOrDefault(p => p.Id == zone.Paper);
        UIColor? paper = zone.Paper == "original" ? null
            : zone.Paper == "club" ? look.C1
            : CardStyles.Var(sp?.Tint, t, look) ?? CardParts.Col(zone.Paper == "sand" ? "#d9c9a6" : zone.Paper == "slate" ? "#3b3834" : "#3b3834");
        // The paper colour is in the key, so tier or club colour changes get their own texture.
        string key = zone.Bg + "|" + zone.Paper + "|" + (paper.HasValue ? ColorUtility.ToHtmlStringRGB(paper.Value) : "orig") + "|" + pw + "x" + ph + "|" + split + "|" + first + "|" + a + "|" + b + "|" + top + "|" + bottom;
        // Unity's null check also rejects a cached texture that was destroyed.
        if (Baked.TryGetValue(key, out Texture2D? cached) && cached != null) return cached;
        CardStyles.Def? art = zone.Bg == "plain"
            ? null : CardStyles.Backgrounds.FirstOrDefault(x => x.Id == zone.Bg);
        bool sand = CardStyles.ToneOf(zone.Paper) == "sand";
        UIColor[]? arts = art is null ? null
            : CardPictures.Painted(art, paper, sand, pw, ph);
        UIColor q = paper ?? CardParts.Col("#3b3834");
        UIColor hi = Color.Lerp(q, UIColor.white, 0.12f);
        float ext = 0.5f * pw * 1.4142f;
        float extY = 0.65f * ph * 1.4142f;
        float bx = a * scy, byy = b * scy;
        float panelTop = (a + (top ? 12f : 2f)) * scy;
        float bot = (b - (bottom ? 7f : 2f)) * scy;
        float rad = 7f * scx;
        float right = pw - 7f * scx;
        float rr = 7f * scx;
        var px = new Color32[pw * ph];
        for (int y = 0; y < ph; y++)
        {
            // Texture rows run bottom-up while layout y runs top-down, so by_ is the layout row,
            // and the artwork pixels are indexed by it as well.
            int by_ = ph - 1 - y;
            float ay = by_ + 0.5f;
            for (int x = 0; x < pw; x++)
            {
                float ax = x + 0.5f;
                float cov;
                if (split == "panel") cov = RoundRect(ax, ay, rad, panelTop, right, bot, rr);
                else if (split == "slant" && first)
                {
                    // The slant applies only to the first strip. Its seam sits 26 layout pixels
                    // below bx at the left edge and 26 above it at the right.
                    float seam = bx + 26f * scy - 52f * scy * ((ax) / pw);
                    cov = Mathf.Clamp01(ay - seam + .5f) * Mathf.Clamp01(byy - ay + .5f);
                }
                else cov = Mathf.Clamp01(ay - bx + .5f) * Mathf.Clamp01(byy - ay + .5f);
                // Uncovered pixels keep the zero-initialised, fully transparent colour.
                if (cov <= 0) continue;
                UIColor pc;
                if (arts is not null) pc = arts[by_ * pw + x];
                else
                {
                    float u = (ax - 0.5f * pw) / ext;
                    float v = (ay - 0.35f * ph) / extY;
                    // Radial gradient from a lightened paper colour at mid-width and 35% height
                    // out to the plain paper colour.
                    pc = Color.Lerp(hi, q, Mathf.Clamp01(Mathf.Sqrt(u * u + v * v) / 0.75f));
                }
                px[y * pw + x] = new Color32((byte)(Mathf.Clamp01(pc.r) * 255 + .5f),
                    (byte)(Mathf.Clamp01(pc.g) * 255 + .5f), (byte)(Mathf.Clamp01(pc.b) * 255 + .5f), (byte)(cov * 255 + .5f));
            }
        }
        var tx = new Texture2D(pw, ph, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
        tx.name = "jm-zone-" + zone.Bg;
        tx.SetPixels32(px);
        // Releasing the CPU copy; the pixels are never read back.
        tx.Apply(false, true);
        // Only the last 24 bakes are kept, besides textures a card still shows; older ones are destroyed.
        Baked[key] = tx;
        BakedOrder.Add(key);
        // Oldest first, skipping textures still shown and the one just baked.
        for (int i = 0; BakedOrder.Count > 24 && i < BakedOrder.Count - 1;)
        {
            string old = BakedOrder[i];
            if (Baked.TryGetValue(old, out Texture2D? o) && o != null)
            {
                if (Shown(o)) { i++; continue; }
                UnityEngine.Object.Destroy(o);
            }
            BakedOrder.RemoveAt(i);
            Baked.Remove(old);
        }
        return tx;
    }

    /// <summary>True when a zoned card's pane still draws this texture.</summary>
    private static bool Shown(Texture2D tex)
    {
        foreach (VisualElement card in Zoned)
        {
            VisualElement? pane = card is null ? null : Tree.ByName(card, "jm-zones");
            if (pane is null) continue;
            for (int i = 0; i < pane.hierarchy.childCount; i++)
                if (pane.hierarchy[i].style.backgroundImage.value.texture == tex) return true;
        }
        return false;
    }

    /// <summary>Coverage of a rounded rectangle at a pixel: full inside, zero outside,
    /// half a pixel of falloff at the rim.</summary>
    private static float RoundRect(float x, float y, float l, float tp, float r, float bt, float rad)
    {
        // Nearest point on the rectangle shrunk by the radius.
        float cx = Mathf.Clamp(x, l + rad, r - rad), cy = Mathf.Clamp(y, tp + rad, bt - rad);
        float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
        float inset = Mathf.Min(Mathf.Min(x - l, r - x), Mathf.Min(y - tp, bt - y));
        if (inset < 0) return 0;
        // Outside the corner squares, coverage comes from the distance to the nearest straight
        // edge.
        if (!((x < l + rad || x > r - rad) && (y < tp + rad || y > bt - rad))) return Mathf.Clamp01(inset + .5f);
        // In a corner square, coverage comes from the distance to that corner's centre.
        return Mathf.Clamp01(rad - d + .5f);
    }
}
