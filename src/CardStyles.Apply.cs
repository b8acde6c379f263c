/*
 * Paints a resolved card look onto a UI Toolkit card tree. Apply reads the look that Choose stored
 * for the card (through Of) and resolves the style Def and the tier name. It then sets padding,
 * frame and band textures, ornaments, the photo rings and their colours. After that it hands the
 * face to Face, the text colours to Inked, and the optional parts and photo decoration to Sandbox.
 * Sandbox records the card's tone and ends in Late, which fills crest images and places the pitch
 * dot only when a key built from club, position and existing elements changes. ApplySmall chooses
 * and paints a small card in one call. Per-card state lives in dictionaries keyed by the element's
 * Pointer, most of them cleared wholesale once they pass a size limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;

namespace IxveVia;

/// <summary>
/// Applying card designs: painting the chosen look onto the card.
/// </summary>
internal static partial class CardStyles
{
    /// <summary>
    /// Paints the chosen look onto a big card: padding, frame and band, ornaments,
    /// photo rings, face, inks and the sandbox parts.
    /// </summary>
    public static void Apply(VisualElement card, int tier, string tone, List<string>? foils)
    {
        // A null card is neither painted nor recorded in TierOfCard.
        if (card == null)
            return;
        // The tier map is keyed by the native element pointer and is emptied entirely past 200
        // entries; TierOf then reads 0 for any card not repainted since.
        if (TierOfCard.Count > 200)
            TierOfCard.Clear();
        // The stored tier is clamped to 0..4, so a tier of 7 is remembered as 4.
        TierOfCard[card.Pointer] = Math.Clamp(tier, 0, 4);
        // Of returns the look Choose stored for this card, or a fresh default Look (classic style,
        // guilloche background) when Choose has not run for it.
        Look look = Of(card);
        string id = look.Style, bgImg = look.Bg;
        // Style falls back to the classic Def when the id is unknown.
        Def st = Style(id);
        // The tier name t is part of every texture key built below, such as
        // "frame-st-<style>-<t>".
        string t = CardParts.Tiers[Math.Clamp(tier, 0, 4)];
        (Color metal, Color rim, Color light) = CardParts.Metal(t);
        (Color txt, Color trim, Color world, Dictionary<string, Color> rims) = CardParts.Tone(tone);
        // A style's Pad array gives padding per tier; when it is shorter than the tier,
        // CardParts.Pad supplies it. With the default Pad {3, 3, 4, 5, 6}, tier 2 gives 4.
        int pad = st.Pad.Length > tier ? st.Pad[tier] : CardParts.Pad(t);

        // One value for all four sides; the photo height below shrinks by twice the extra padding.
        card.style.paddingLeft = card.style.paddingRight = card.style.paddingTop = card.style.paddingBottom = pad;

        // The classic style keeps the frame and band from the stylesheet; other styles put their
        // own textures on them.
        if (id != Classic)
        {
            // The style frame replaces the frame only for the retro style or when the card has no
            // foils. Background skips a missing texture, so the old frame then stays.
            if (id == "retro" || foils == null || foils.Count == 0)
            {
                Background(Tree.ByName(card, "jm-frame"), CardParts.Tex("frame-st-" + id + "-" + t), 34);
            }
            // The band art is optional per style and tier; slice 0 leaves the band's slice
            // settings untouched.
            if (CardParts.Tex("band-st-" + id + "-" + t) is Texture2D band)
            {
                Background(Tree.ByName(card, "jm-band"), band, 0);
            }
        }
        // Corners need a tier of 3 or more, a style with corners and the "orn" part on; any one
        // missing hides all four.
        bool topTier = tier >= 3;
        bool orn = PartOn(look.Parts, "orn");
        foreach (string n in new[] { "tl", "tr", "bl", "br" })
            Show(Tree.ByName(card, "jm-corner-" + n), topTier && st.Corners && orn);
        // The top and bottom flourishes ignore the tier. They are recoloured only when the style
        // names a colour; otherwise their earlier colour stays.
        foreach (string n in new[] { "jm-orn-top", "jm-orn-bottom" })
        {
            VisualElement? orn2 = Tree.ByName(card, n);
            Show(orn2, st.Ornaments && orn);
            if (orn2 != null && st.OrnColor != null)
                orn2.style.backgroundColor = CardParts.Col(st.OrnColor);
        }
        // Only hidden here: PlayerCard.Look shows the crown at tier 4 before every paint.
        if (!st.Crown || !PartOn(look.Parts, "crown"))
        {
            Show(Tree.ByName(card, "jm-crown"), false);
        }
        // The name colour set here can be overridden twice more: Face sets the tone text colour
        // when the band part is off, and Inked applies a chosen name ink.
        VisualElement? name = Tree.ByName(card, "jm-name");
        if (name != null)
        {
            // A null BandInk writes StyleKeyword.Null, which drops the inline colour so the
            // stylesheet's colour applies again.
            name.style.color = st.BandInk == null ? new StyleColor(StyleKeyword.Null)
                : st.BandInk == "tone" ? txt : st.BandInk == "metal-light" ? light : CardParts.Col(st.BandInk);
        }

        VisualElement? photo = Tree.ByName(card, "jm-photo");
        // Index 0 is the innermost ring and index 2 the outer one; Sandbox and the colour steps
        // below rely on that order.
        VisualElement?[] rings = { Tree.ByName(card, "jm-ring1"), Tree.ByName(card, "jm-ring2"), Tree.ByName(card, "jm-ring3") };
        // Each ring's corners follow the photo's, grown by the rings inside it.
        float radius = st.PhotoRadius;
        Radius(photo, radius);
        // Worked example: PhotoRadius 4 and rings {2, 2, 1} give corner radii of 4 on the photo,
        // then 6, 8 and 9 on the rings. A style listing fewer than three rings gives the rest
        // width 0.
        for (int i = 0; i < 3; i++)
        {
            VisualElement? ring = rings[i];
            if (ring == null)
                continue;
            int w = st.Rings.Length > i ? st.Rings[i] : 0;
            ring.style.borderTopWidth = ring.style.borderBottomWidth = ring.style.borderLeftWidth = ring.style.borderRightWidth = w;
            radius += w;
            Radius(ring, radius);
        }
        // With the default rings {2, 2, 1} the outer ring is pulled up by 5 - 2 = 3px. Sandbox
        // later writes this margin again.
        if (rings[2] is { } outer)
            outer.style.marginTop = -(st.Rings.Sum() - 2);   // the two bands below borrow 2px

        // The photo slot shrinks by what padding and rings take beyond the classic style.
        Def baseSt = Style(Classic);
        // The reference is the classic style's padding at index 0, not at the card's tier.
        int basePad = baseSt.Pad.Length != 0 ? baseSt.Pad[0] : CardParts.Pad("plain");
        // Worked example with the default Def values (classic padding 3, rings summing to 5): a
        // style with padding 6 and rings {3, 3, 2} gives 137 - 2*(6 - 3) - (8 - 5) = 128.
        float basePhotoH = PhotoH - 2 * (pad - basePad) - (st.Rings.Sum() - baseSt.Rings.Sum());
        if (photo != null)
        {
            // The height is written only when it differs by more than .1px or when a keyword is
            // set, so repaints with an unchanged size leave the style alone.
            if (Math.Abs(photo.style.height.value.value - basePhotoH) > .1f || photo.style.height.keyword != StyleKeyword.Undefined)
                photo.style.height = basePhotoH;
            // The width keeps the PhotoW:PhotoH ratio, rounded; a height of 128 gives 128 * 114 /
            // 137 = 106.5, which rounds to 107.
            var photoW = Mathf.Round(basePhotoH * PhotoW / PhotoH);
            if (Math.Abs(photo.style.width.value.value - photoW) > .1f || photo.style.width.keyword != StyleKeyword.Undefined)
                photo.style.width = photoW;
        }
        // Per-ring colours; the first ring defaults to the metal.
        if (st.Ring1 != null && rings[0] is { } r1)
            Border(r1, st.Ring1 != Metal ? CardParts.Col(st.Ring1) : metal);
        // A ring colour of "metal" means the tier's metal colour; any other value is parsed by
        // CardParts.Col.
        if (st.Ring2 != null && rings[1] is { } r2)
            Border(r2, st.Ring2 != Metal ? CardParts.Col(st.Ring2) : metal);
        // Without a style colour, the first ring is always drawn in the tier metal.
        if (st.Ring1 == null && rings[0] is { } r0)
            Border(r0, metal);

        // A chosen paper gives the second ring its mat colour. Otherwise the tone's rim colour for
        // this tier is used, or black when the tone has none.
        Color? matCol = look.Paper != null ? CardParts.PaperMat(look.Paper) : null;
        if (st.Ring2 == null && rings[1] is { } rb)
            Border(rb, matCol ?? (rims.TryGetValue(t, out Color rbc) ? rbc : Color.black));
        if (rings[0] is { } r0p)
        {
            // A photo tint lies over the picture, inside the first ring.
            VisualElement? tintT = Tree.ByName(r0p, "jm-veil");
            // The veil is created once, on the first ring, and only when a tint is needed. Later
            // paints find it by name and reuse it.
            if (tintT == null && st.PhotoTint != null)
            {
                // The veil ignores picking so clicks pass through to the card. Absolute placement
                // with zero insets makes it fill the ring.
                tintT = new VisualElement { name = "jm-veil", pickingMode = PickingMode.Ignore };
                tintT.style.position = Position.Absolute;
                tintT.style.top = tintT.style.left = tintT.style.right = tintT.style.bottom = 0;
                r0p.Add(tintT);
            }
            if (tintT != null)
            {
                // A veil left over from an earlier style with a tint is hidden when the current
                // style has none.
                Show(tintT, st.PhotoTint != null);
                if (st.PhotoTint != null)
                {
                    tintT.style.backgroundColor = CardParts.Col(st.PhotoTint);
                    Radius(tintT, st.PhotoRadius);   // the veil hugs the picture's corners too
                }
            }
        }

        // Face receives the second ring so a picture background can recolour it. It also receives
        // the name element for the band rule.
        Face(card, look, st, t, tone, rings[1], name);

        // Without the photo background part the photo is transparent; without the photo box the rings are cleared.
        if (photo != null)
            photo.style.backgroundColor = PartOn(look.Parts, "photobg") ? (StyleColor)StyleKeyword.Null : new StyleColor(Color.clear);
        // This runs after every ring colour above and after Face, so a card without the photo box
        // always ends up with clear ring borders.
        if (!PartOn(look.Parts, "photobox"))
            foreach (VisualElement? rg in rings)
                if (rg != null)
                    Border(rg, Color.clear);
        // Inked comes after Face so chosen inks win over the band and tone colours set before it.
        Inked(card, look, t);
        // Sandbox reuses this padding and photo height for the round photo size, the decoration
        // and the badge row position.
        Sandbox(card, look, st, t, tone, pad, basePhotoH);
    }

    /// <summary>
    /// Paints the card face in order: paper layers, then the background pattern or picture, then
    /// the CardAdvanced parts, then the band rule. The background can replace the paper.
    /// </summary>
    private static void Face(VisualElement card, Look look, Def st, string t, string tone, VisualElement? ring2, VisualElement? name)
    {
        string id = look.Style, bgImg = look.Bg;
        (Color txt, Color trim, Color world, Dictionary<string, Color> rims) = CardParts.Tone(tone);
        // Slot 0 is padding so that index 1 is the second ring, as in Apply. On a small card ring2
        // is null, and no ring is recoloured.
        VisualElement?[] rings = { null, ring2 };
        // Paper: its own art; the club paper with the chosen colours in its two layers.
        VisualElement? inner = Tree.ByName(card, "jm-in");
        VisualElement? paper2 = Tree.ByName(card, "jm-paper2");
        VisualElement? shade = Tree.ByName(card, "jm-shade");
        // The club paper uses three layers: the inner texture tinted with C1, the second layer
        // tinted with C2, and an untinted shade. Every other paper hides the last two through
        // Layer.
        bool club = look.Paper == "club";
        if (inner != null)
        {
            if (club)
            {
                // The club's first layer is drawn unsliced, which zeroes any slice left from an
                // earlier paper.
                Background(inner, CardParts.Tex("paper-club-a-" + t), 0, true);
                inner.style.unityBackgroundImageTintColor = look.C1;
            }
            else
            {
                // With no paper the inner background is left as it was; only its tint is reset.
                if (look.Paper != null)
                    Background(inner, CardParts.Tex("paper-" + look.Paper + "-" + t), 28);
                inner.style.unityBackgroundImageTintColor = new StyleColor(StyleKeyword.Null);
            }
        }
        Layer(paper2, club ? CardParts.Tex("paper-club-b-" + t) : null, look.C2);
        Layer(shade, club ? CardParts.Tex("paper-club-shade-" + t) : null, Color.white);

        // The background Def for the look's background id, or null when the id is unknown; an
        // unknown id gets no pattern layer.
        Def? pal = Backgrounds.FirstOrDefault(b => b.Id == bgImg);
        VisualElement? pat = Tree.ByName(card, "jm-pat");
        if (pal is { Image: true })
        {
            // A picture background is the whole card face, tinted to the paper colour.
            bool dark = tone == "sand";
            // The picture is built from the paper tint, the metal tint, a dark flag for the sand
            // tone and the "shade" part.
            Color? tint = PictureTint(look, t, tone);
            Texture2D? faceT = CardPictures.Face(pal, tint, MetalTint(look, t), dark, PartOn(look.Parts, "shade"));
            Layer(pat, faceT, Color.white);
            // The ring is recoloured only when the style sets no second-ring colour and a face
            // texture was made. For sand the tint is mixed 45% with 55% white; otherwise 30% tint
            // with 70% black. Without a tint the picture's Floor colour is used.
            if (st.Ring2 == null && rings[1] is { } rbW && faceT != null)
                Border(rbW, tint is { } tb ? (dark ? Mix(tb, Color.white, .45f) : Mix(tb, Color.black, .3f))
                    : pal.Floor);   // Alone: the colour the picture falls to on its own
        }
        else
            Layer(pat, pal is { Overlay: true } ? CardParts.Tex("pat-" + bgImg + "-" + tone) : null, Color.white);
        // Passing null still clears glints from an earlier paint. Only overlay backgrounds flagged
        // to twinkle get new ones.
        Twinkle(pat, pal is { Overlay: true, Twinkle: true } ? bgImg : null, tone);
        // Only hidden here: PlayerCard.Look shows the guilloche from tier 2 before every paint.
        if (bgImg != Guilloche)
            Show(Tree.ByName(card, "jm-guil"), false);
        // A plain background with its own "bg-<id>-<tone>" texture replaces whatever paper was
        // painted above. Its texture goes on the inner layer and both club layers are hidden.
        if (bgImg != Guilloche && pal is not { Overlay: true })
        {
            if (CardParts.Tex("bg-" + bgImg + "-" + tone) is Texture2D g)
            {
                Background(inner, g, 28);
                if (inner != null)
                    inner.style.unityBackgroundImageTintColor = new StyleColor(StyleKeyword.Null);
                Layer(paper2, null, Color.white);
                Layer(shade, null, Color.white);
            }
        }

        // The advanced parts run after paper and background so they can draw over them.
        CardAdvanced.Apply(card, look, t, tone, name);
        // Without the band part the band art goes, and the name falls back to the text colour.
        if (!PartOn(look.Parts, "band"))
        {
            VisualElement? bandEl = Tree.ByName(card, "jm-band");
            if (bandEl != null)
                bandEl.style.backgroundImage = StyleKeyword.None;
            if (name != null)
                name.style.color = txt;
        }
    }

    /// <summary>The same look on a small card, chosen and painted in one go.</summary>
    public static void ApplySmall(VisualElement card, PageMemory.CardPref? pref, int tier, string tone, List<string>? foils)
    {
        // Unlike Apply, this needs no earlier Choose call: it resolves the preference itself,
        // without live club colours.
        if (card == null)
            return;
        Choose(card, pref);
        Look look = Of(card);
        Def st = Style(look.Style);
        string t = CardParts.Tiers[Math.Clamp(tier, 0, 4)];
        // Writes only when both the element and the colour exist; a null colour leaves whatever
        // was set before.
        void Col(string n, Color? c)
        {
            VisualElement? e = Tree.ByName(card, n);
            if (e != null && c != null)
                e.style.color = c.Value;
        }
        // An ink part keeps its own colour; otherwise the body ink, softened.
        Color? Soft(string target) => !InkParts(look?.Ink).ContainsKey(target) && InkOf(look, t) is { } body ? Faint(body) : InkFor(look, t, target);
        // Same frame and band rule as Apply: the style frame only for retro or a foil-less card,
        // and the band only when its texture exists.
        if (look.Style != Classic)
        {
            if (look.Style == "retro" || foils == null || foils.Count == 0)
                Background(Tree.ByName(card, "jm-frame"), CardParts.Tex("frame-st-" + look.Style + "-" + t), 34);
            if (CardParts.Tex("band-st-" + look.Style + "-" + t) is Texture2D band)
                Background(Tree.ByName(card, "jm-band"), band, 0);
        }
        // Without a second ring the picture background never recolours a ring on small cards.
        Face(card, look, st, t, tone, null, Tree.ByName(card, "jm-name"));
        CardAdvanced.Apply(card, look, t, tone, Tree.ByName(card, "jm-name"));
        (Color txt, Color trim, Color world, _) = CardParts.Tone(tone);
        // The tone colours are written first and the inks after them, so a chosen ink wins. Where
        // InkFor returns null, the tone colour stays.
        Col("jm-nr", txt);
        if (Tree.ByName(card, "jm-stats") is { } stats)
            stats.style.borderTopColor = stats.style.borderBottomColor = world;
        // The four stat columns; the value takes the "stats" ink and the label the softened
        // "labels" ink.
        foreach (string n in new[] { "apps", "goals", "assists", "avg" })
        {
            Col("jm-stat-" + n, txt);
            Col("jm-label-" + n, trim);
            Col("jm-stat-" + n, InkFor(look, t, "stats"));
            Col("jm-label-" + n, Soft("labels"));
        }
        // The small card shows the position in the jm-nr element, so the "pos" ink goes there.
        Col("jm-nr", InkFor(look, t, "pos"));
        Col("jm-name", InkFor(look, t, "name"));
    }

    /// <summary>The body ink's colour, or none when no ink was chosen.</summary>
    public static Color? InkOf(Look? look, string t) => InkColour(InkBase(look?.Ink), t, look);

    /// <summary>The ink one part is put in: the colour chosen on that part, otherwise the body's.</summary>
    public static Color? InkFor(Look? look, string t, string target) =>
        InkParts(look?.Ink).TryGetValue(target, out string? id) && InkColour(id, t, look) is { } part ? part : InkOf(look, t);

    /// <summary>
    /// A null id gives no colour, and so does an ink id missing from the list, because Var returns
    /// null for a null tint.
    /// </summary>
    private static Color? InkColour(string? id, string t, Look? look) =>
        id == null ? null : Var(Inks.FirstOrDefault(m => m.Id == id)?.Tint, t, look);

    /// <summary>The ink at 78% opacity, for the softer parts.</summary>
    public static Color Faint(Color ink) => new(ink.r, ink.g, ink.b, .78f);

    /// <summary>
    /// Applies the chosen inks to the big card's text. Tier and nickname are reset first so an ink
    /// from an earlier paint does not linger once it is removed.
    /// </summary>
    private static void Inked(VisualElement card, Look look, string t)
    {
        void Col(string name, Color? c)
        {
            VisualElement? e = Tree.ByName(card, name);
            if (e != null && c != null)
                e.style.color = c.Value;
        }
        Color? Soft(string target) => !InkParts(look?.Ink).ContainsKey(target) && InkOf(look, t) is { } body ? Faint(body) : InkFor(look, t, target);
        VisualElement? tier = Tree.ByName(card, "jm-tier");
        VisualElement? nick = Tree.ByName(card, "jm-nick");
        // StyleKeyword.Null drops the inline colour and border widths, handing them back to the
        // stylesheet.
        if (tier != null)
        {
            tier.style.color = StyleKeyword.Null;
            tier.style.borderTopWidth = tier.style.borderBottomWidth = tier.style.borderLeftWidth = tier.style.borderRightWidth = StyleKeyword.Null;
        }
        if (nick != null)
            nick.style.color = StyleKeyword.Null;
        // Each part takes its own ink, otherwise the body ink; with neither, Col writes nothing
        // and the stylesheet colour shows.
        Col("jm-pos", InkFor(look, t, "pos"));
        Col("jm-name", InkFor(look, t, "name"));
        Col("jm-nick", InkFor(look, t, "nick"));
        Col("jm-nation", Soft("nation"));
        // Stat values take the ink at full strength; labels take the body ink at 78% opacity
        // unless the labels have their own ink.
        foreach (string n in new[] { "apps", "goals", "assists", "avg" })
        {
            Col("jm-stat-" + n, InkFor(look, t, "stats"));
            Col("jm-label-" + n, Soft("labels"));
        }
        // An inked tier label becomes an outline badge: transparent ground with a 1px border and
        // text in the same colour.
        if (tier != null && InkFor(look, t, "tier") is { } tc)
        {
            tier.style.color = tc;
            tier.style.backgroundColor = Color.clear;
            tier.style.borderLeftWidth = tier.style.borderRightWidth = tier.style.borderTopWidth = tier.style.borderBottomWidth = 1;
            Border(tier, tc);
        }
    }

    /// <summary>The coin words' colour: their own ink, otherwise the body ink softened.</summary>
    public static Color? CoinWordInk(Look look, string t) =>
        !InkParts(look?.Ink).ContainsKey("coinwords") && InkOf(look, t) is { } body ? Faint(body) : InkFor(look, t, "coinwords");

    /// <summary>What a picture background is tinted to: none for the original paper, the body or sand
    /// colour without a paper, otherwise the paper's own tint.</summary>
    internal static Color? PictureTint(Look look, string t, string tone)
    {
        // The "original" paper leaves the picture untinted.
        if (look.Paper == "original")
            return null;
        // No paper gives a fixed colour chosen by tone. A paper whose tint is missing or can't be
        // resolved falls back to the same colour.
        if (look.Paper == null)
            return CardParts.Col(tone == "sand" ? "#d9c9a6" : "#3b3834");
        return Var(Papers.FirstOrDefault(x => x.Id == look.Paper)?.Tint, t, look) ?? CardParts.Col(tone == "sand" ? "#d9c9a6" : "#3b3834");
    }

    /// <summary>
    /// Null when no metal is chosen, when the id is unknown or when its tint can't be resolved.
    /// </summary>
    private static Color? MetalTint(Look look, string t) =>
        look.Metal != null ? Var(Metals.FirstOrDefault(m => m.Id == look.Metal)?.Tint, t, look) : null;

    /// <summary>Resolves a colour value: a hex colour or one of the card variables (metal, highlight, club colours, lacquer).</summary>
    internal static Color? Var(string? v, string? t, Look? look)
    {
        // Null and empty values give no colour, which callers read as "not set".
        if (string.IsNullOrEmpty(v))
            return null;
        // Spaces are removed only for matching the card variables; any other value is passed to
        // TryParseHtmlString as given.
        string k = v!.Replace(" ", "");
        return k switch
        {
            "var(--m)" => CardParts.Metal(t!).Item1,
            "var(--mh)" => CardParts.Metal(t!).Item3,
            "var(--c1)" => look!.C1,
            "var(--c2)" => look!.C2,
            "var(--lq)" => CardParts.Col(t switch
            {
                "bronze" => "#5a3321",
                "silber" => "#22303f",
                "gold" => "#1f3a2c",
                "elite" => "#3d1f3f",
                _ => "#3a3631",
            }),
            _ => ColorUtility.TryParseHtmlString(v, out Color c) ? c : (Color?)null,
        };
    }

    /// <summary>
    /// A linear blend per channel where shareA is a's weight, so .3 gives 30% of a and 70% of b.
    /// The result's alpha is always 1.
    /// </summary>
    private static Color Mix(Color a, Color b, float shareA) => new(
        a.r * shareA + b.r * (1 - shareA), a.g * shareA + b.g * (1 - shareA), a.b * shareA + b.b * (1 - shareA));

    /// <summary>The tier the card was painted with.</summary>
    public static int TierOf(VisualElement card) => card != null && TierOfCard.TryGetValue(card.Pointer, out int t) ? t : 0;

    /// <summary>
    /// Lays out the sandbox options on a big card: photo shape, outer-ring margin, photo
    /// decoration, part visibility, badge side or row, the small pitch and the big crest. The
    /// decoration, pitch and crest elements are rebuilt on every paint. It ends by handing the card
    /// to Late.
    /// </summary>
    private static void Sandbox(VisualElement card, Look look, Def st, string t, string tone, int pad, float photoH)
    {
        // A style with fewer rings than asked for reads 0 for the missing ones.
        int Ring(int i) => st.Rings.Length > i ? st.Rings[i] : 0;
        // Visibility hides an element while keeping its space, so hiding a part never shifts the
        // rest of the card.
        void Vis(VisualElement? e, bool on)
        {
            if (e != null)
                e.style.visibility = on ? Visibility.Visible : Visibility.Hidden;
        }
        (Color metal, Color rim, Color hi) = CardParts.Metal(t);
        (Color txt, Color trim, Color world, Dictionary<string, Color> rims) = CardParts.Tone(tone);

        // Photo shape: a round photo is a square, an arch has a half-circle top; the rings follow.
        VisualElement? photo = Tree.ByName(card, "jm-photo");
        VisualElement?[] rings = { Tree.ByName(card, "jm-ring1"), Tree.ByName(card, "jm-ring2"), Tree.ByName(card, "jm-ring3") };
        // A round photo is a square 21px shorter than the computed height; for a height of 137
        // that is 116 by 116.
        bool round = look.Photo == "round";
        bool arch = look.Photo == "arch";
        // The default width follows the same 114:137 ratio as Apply.
        float w = Mathf.Round(photoH * PhotoW / PhotoH), h = photoH;
        if (round)
        {
            w = h = photoH - 21;
            if (photo != null)
            {
                photo.style.width = w;
                photo.style.height = h;
            }
        }
        if (round || arch)
        {
            // The top is a half circle of radius w / 2. The bottom is too for round photos, while
            // an arch keeps the style's photo radius. Each ring adds its running width: with w =
            // 116 and rings {2, 2, 1}, the tops are 58, 60, 62 and 63.
            float top = w / 2, bottom = round ? w / 2 : st.PhotoRadius, off = 0;
            Radii(photo, top, bottom);
            for (int i = 0; i < 3; i++)
            {
                off += Ring(i);
                Radii(rings[i], top + off, bottom + off);
            }
        }

        // This replaces the margin Apply set. A round photo moves down 8px and also gets a 14px
        // bottom margin; with rings summing to 5, a round photo gets -3 + 8 = 5.
        float dy = -(st.Rings.Sum() - 2) + (round ? 8 : 0);     // the two bands below borrow 2px
        if (rings[2] is { } rg2)
        {
            rg2.style.marginTop = dy;
            rg2.style.marginBottom = round ? 14 : StyleKeyword.Null;
        }

        // The decoration around the photo, inside the outer ring.
        VisualElement? inRings = rings[2];
        if (inRings != null)
        {
            // The old decoration is removed first so repeated paints never stack copies.
            Tree.ByName(inRings, "jm-deco")?.RemoveFromHierarchy();
            var deco = new VisualElement { name = "jm-deco", pickingMode = PickingMode.Ignore };
            deco.style.position = Position.Absolute;
            // A zero-size absolute anchor at the outer ring's top-left corner; every decoration is
            // placed relative to it.
            deco.style.top = deco.style.left = 0;
            deco.style.height = deco.style.width = 0;
            // The photo is taken to start this far in from the outer ring's corner, past the first
            // two ring widths.
            float ring2 = Ring(0) + Ring(1);
            // The outer radius is the top corners and the inner one the bottom corners, matching
            // Radii's top/bottom split.
            float photoROut = round || arch ? w / 2 : st.PhotoRadius, photoRIn = round ? w / 2 : st.PhotoRadius;
            if (look.Deco is "ring" or "medal")
            {
                // Bands around the rings, from the inside out: rim, mat, a faint metal line, rim, highlight, metal.
                Color? paper = look.Paper != null ? CardParts.PaperMat(look.Paper) : null;
                // The mat band uses the same colour as the second ring: paper mat, otherwise the
                // tone rim for this tier, otherwise black.
                Color matt = paper ?? (rims.TryGetValue(t, out Color rr) ? rr : Color.black);
                // Each tuple gives a band's inner and outer distance from the photo edge; its
                // border width is the difference. With rings summing to 5, the first band spans 5
                // to 6 (1px) and the mat spans 6 to 10 (4px). The faint metal line, 7.5 to 8.3, is
                // added after the mat and so is drawn over it.
                foreach ((float off, float coverOut, Color c) in new (float, float, Color)[] {
                    (st.Rings.Sum(), st.Rings.Sum() + 1f, rim),
                    (st.Rings.Sum() + 1f, st.Rings.Sum() + 5f, matt),
                    (st.Rings.Sum() + 2.5f, st.Rings.Sum() + 3.3f, new Color(metal.r, metal.g, metal.b, .75f)),
                    (st.Rings.Sum() + 5f, st.Rings.Sum() + 6f, rim),
                    (st.Rings.Sum() + 6f, st.Rings.Sum() + 7.5f, hi),
                    (st.Rings.Sum() + 7.5f, st.Rings.Sum() + 9f, metal) })
                {
                    var ln = new VisualElement { pickingMode = PickingMode.Ignore };
                    ln.style.position = Position.Absolute;
                    // Each band is a box grown by its outer distance on every side, so its border
                    // lands exactly on the band's span.
                    ln.style.top = ln.style.left = ring2 - coverOut;
                    ln.style.width = w + 2 * coverOut;
                    ln.style.height = h + 2 * coverOut;
                    float inOut = coverOut - off;
                    ln.style.borderLeftWidth = ln.style.borderRightWidth = ln.style.borderTopWidth = ln.style.borderBottomWidth = inOut;
                    Border(ln, c);
                    // The radii grow by the same distance, keeping every band concentric with the
                    // photo's corners.
                    Radii(ln, photoROut + coverOut, photoRIn + coverOut);
                    deco.Add(ln);
                }
            }
            // The laurel appears only when the tier has its texture; a missing texture leaves no
            // laurel.
            if (look.Deco == "laurel" && CardParts.Tex("deco-laurel-" + t) is Texture2D laurel)
            {
                // Laurel: 176x200 against the 137px photo height, centred on the photo.
                var ww = h * 176 / PhotoH; var hh = h * 200 / PhotoH;
                var lEl = new VisualElement { name = "jm-laurel", pickingMode = PickingMode.Ignore };
                lEl.style.position = Position.Absolute;
                // Centred on the photo. It scales with the photo height, so a round photo of 116
                // gives 116 * 176 / 137 = 149 by about 169.
                lEl.style.left = ring2 + w / 2 - ww / 2;
                lEl.style.top = ring2 + h / 2 - hh / 2;
                lEl.style.width = ww;
                lEl.style.height = hh;
                lEl.style.backgroundImage = new StyleBackground(laurel);
                lEl.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
                deco.Add(lEl);
            }
            // The medal is a 34px circle whose centre, given by the 17px offsets, sits at .854 of
            // the width and height on a round photo. On other shapes the centre is 3px inside the
            // photo's lower-right corner.
            if (look.Deco == "medal")
            {
                // The medal at the photo's lower right, bordered in the metal.
                var med = new VisualElement { name = "jm-medal", pickingMode = PickingMode.Ignore };
                med.style.position = Position.Absolute;
                med.style.left = round ? ring2 + w * .854f - 17 : ring2 + w - 20;
                med.style.top = round ? ring2 + h * .854f - 17 : ring2 + h - 20;
                med.style.width = med.style.height = 34f;
                Radii(med, 17, 17);
                // Centred flex alignment keeps the 24px logo that Late adds in the middle of the
                // medal.
                med.style.backgroundColor = Cream;
                med.style.borderLeftWidth = med.style.borderRightWidth = med.style.borderTopWidth = med.style.borderBottomWidth = 2;
                Border(med, metal);
                med.style.alignItems = Align.Center;
                med.style.justifyContent = Justify.Center;
                deco.Add(med);
            }
            // Added last, so the decoration sits above the outer ring's other children.
            inRings.Add(deco);
        }
        // The card's parts, hidden without moving the layout.
        Vis(Tree.ByName(card, "jm-pos"), PartOn(look.Parts, "pos"));
        Vis(Tree.ByName(card, "jm-tier"), PartOn(look.Parts, "tier"));
        Vis(Tree.ByName(card, "jm-clubs"), PartOn(look.Parts, "clubs"));
        Vis(Tree.ByName(card, "jm-name"), PartOn(look.Parts, "name"));
        Vis(Tree.ByName(card, "jm-nick"), PartOn(look.Parts, "nick"));
        Vis(Tree.ByName(card, "jm-stats"), PartOn(look.Parts, "stats"));
        Vis(Tree.ByName(card, "jm-coins"), PartOn(look.Parts, "coins"));
        Vis(Tree.ByName(card, "jm-badges"), PartOn(look.Parts, "fbadges"));

        // The nationality moves to the other side when the badges sit on the left.
        VisualElement? orig = Tree.ByClass(card, "jm-card__origin");
        // Unlike the parts above, the nationality uses display, so hiding it collapses its space.
        Show(orig, PartOn(look.Parts, "nation"));
        // With badges on the left, the origin is anchored 7px from the right edge. Every other
        // side resets both offsets to the stylesheet.
        bool left = look.Badges == "left";
        if (orig is { })
        {
            orig.style.left = left ? StyleKeyword.Auto : StyleKeyword.Null;
            orig.style.right = left ? 7 : StyleKeyword.Null;
        }
        VisualElement? badges = Tree.ByName(card, "jm-badges");
        bool row = look.Badges is "top" or "bottom";
        // The class lets the stylesheet lay the badges out as a row for the top and bottom sides.
        card.EnableInClassList("jm-card--fb-row", row);
        if (badges is { })
        {
            // Top/bottom: a centred row above or below the photo.
            float ringsIn = pad + 8 + 24 + dy + st.Rings.Sum();   // from the card's outer edge to inside the rings
            // A row spans the card width and is centred. Top places it 16px above the inner edge
            // of the rings, bottom 16px above the photo's lower edge.
            if (row)
            {
                badges.style.left = 0;
                badges.style.right = 0;
                badges.style.width = StyleKeyword.Auto;
                badges.style.flexDirection = FlexDirection.Row;
                badges.style.justifyContent = Justify.Center;
                badges.style.top = look.Badges == "top" ? ringsIn - 16 : ringsIn + h - 16;
            }
            else
            {
                // Every offset not set for the side layout is reset to the stylesheet, so
                // switching back from a row leaves no row values behind.
                badges.style.left = left ? 9 : StyleKeyword.Null;
                badges.style.right = left ? StyleKeyword.Auto : StyleKeyword.Null;
                badges.style.width = StyleKeyword.Null;
                badges.style.flexDirection = StyleKeyword.Null;
                badges.style.justifyContent = StyleKeyword.Null;
                badges.style.top = StyleKeyword.Null;
            }
        }
        // A small pitch with a dot where the player plays.
        VisualElement? inn = Tree.ByName(card, "jm-in");
        // The pitch is removed on every paint and rebuilt only when its part is on.
        Tree.ByName(card, "jm-pitch")?.RemoveFromHierarchy();
        if (inn != null && PartOn(look.Parts, "pitch"))
        {
            var dot = new VisualElement { name = "jm-pitch", pickingMode = PickingMode.Ignore };
            dot.style.position = Position.Absolute;
            // The pitch sits opposite the badges: right when badges are on the left, otherwise
            // left.
            if (left) dot.style.right = 11; else dot.style.left = 11;
            // It moves up to 44 when the nationality above it is hidden.
            dot.style.top = PartOn(look.Parts, "nation") ? 88 : 44;
            // The pitch is 24 by 36 with 1px borders, leaving 22 by 34 inside; Late positions the
            // dot within that area. A 1px line at 16.5 is centred in the 34px height.
            dot.style.width = 24;
            dot.style.height = 36;
            dot.style.borderLeftWidth = dot.style.borderRightWidth = dot.style.borderTopWidth = dot.style.borderBottomWidth = 1;
            Border(dot, trim);
            Radii(dot, 2, 2);
            // The half-way line and the two penalty boxes.
            var hLine = new VisualElement { pickingMode = PickingMode.Ignore };
            hLine.style.position = Position.Absolute;
            hLine.style.left = hLine.style.right = 0;
            hLine.style.top = 16.5f;
            hLine.style.height = 1;
            hLine.style.backgroundColor = trim;
            dot.Add(hLine);
            // One penalty box at each end, inset 5px from the sides, offset 1px outward so its
            // outer line meets the pitch border.
            foreach (bool top in new[] { true, false })
            {
                var tr = new VisualElement { pickingMode = PickingMode.Ignore };
                tr.style.position = Position.Absolute;
                tr.style.right = tr.style.left = 5;
                if (top) tr.style.top = -1; else tr.style.bottom = -1;
                tr.style.height = 6;
                tr.style.borderLeftWidth = tr.style.borderRightWidth = tr.style.borderTopWidth = tr.style.borderBottomWidth = 1f;
                Border(tr, trim);
                dot.Add(tr);
            }
            // A 7px dot with radius 3.5 is a circle; its position is set only in Late.
            var pitchDot = new VisualElement { name = "jm-pitch-dot", pickingMode = PickingMode.Ignore };
            pitchDot.style.position = Position.Absolute;
            pitchDot.style.width = pitchDot.style.height = 7;
            Radii(pitchDot, 3.5f, 3.5f);
            pitchDot.style.backgroundColor = hi;
            pitchDot.style.borderLeftWidth = pitchDot.style.borderRightWidth = pitchDot.style.borderTopWidth = pitchDot.style.borderBottomWidth = 1.5f;
            Border(pitchDot, rim);
            dot.Add(pitchDot);
            inn.Add(dot);
        }
        // The big crest watermark, only on the crest background.
        Tree.ByName(card, "jm-bigcrest")?.RemoveFromHierarchy();
        // The big crest exists only on the crest background; its picture is filled later by Late
        // through CrestEmboss.Fill.
        if (inn != null && look.Bg == "crest")
        {
            var big = new VisualElement { name = "jm-bigcrest", pickingMode = PickingMode.Ignore };
            big.style.position = Position.Absolute;
            big.style.right = big.style.left = 0;
            big.style.bottom = 14;
            big.style.height = 176;
            big.style.alignItems = Align.Center;
            // Right above the pattern, under everything else.
            VisualElement? pat2 = Tree.ByName(inn, "jm-pat");
            // Inserting right after the pattern puts the crest above it and under the later
            // children. Without a pattern it goes first, and the clamp keeps the index within
            // range.
            int at = pat2 != null ? inn.IndexOf(pat2) + 1 : 0;
            inn.Insert(Math.Clamp(at, 0, inn.childCount), big);
        }
        // Dropping the key forces the Late call below to refill the freshly rebuilt medal, crest
        // and pitch dot.
        LateKeys.Remove(card.Pointer);
        // The sand flag is what Late passes to the crest embossing; this map is cleared past 400
        // entries.
        if (SandCards.Count > 400)
            SandCards.Clear();
        SandCards[card.Pointer] = tone == "sand";
        Late(card);
    }

    /// <summary>
    /// Remembers a card's club and fills in its crest parts: the medal logo,
    /// the big crest and the pitch dot.
    /// </summary>
    public static void Late(VisualElement card, string? club, int clubId)
    {
        // A null card is ignored; otherwise the club is stored and the crest parts are refilled
        // right away.
        if (card == null)
            return;
        // A null club name is stored as an empty string. This map has no size limit.
        Crests[card.Pointer] = (club ?? "", clubId);
        Late(card);
    }

    /// <summary>
    /// Fills the crest-dependent elements that Sandbox created: the medal logo, the big crest and
    /// the pitch dot position. It returns early when nothing that affects them has changed.
    /// </summary>
    private static void Late(VisualElement card)
    {
        (string Club, int ClubId) crest = Crests.TryGetValue(card.Pointer, out var cr) ? cr : ("", 0);
        // The pitch dot is placed from the text already shown in the position element; an empty
        // text falls back to central midfield in Spot.
        string pos = Tree.Text(Tree.ByName(card, "jm-pos")) ?? "";
        bool sand = SandCards.TryGetValue(card.Pointer, out bool s) && s;
        // The crest element's presence decides whether the sand flag and the emboss readiness
        // belong in the key.
        VisualElement? bold = Tree.ByName(card, "jm-bigcrest");
        // Only runs again when something really changed: recreating the crest pictures on every settle is slow.
        string key = crest.Club + "|" + crest.ClubId + "|" + pos + "|"
            + (Tree.ByName(card, "jm-medal") != null) + (bold != null) + (Tree.ByName(card, "jm-pitch-dot") != null)
            + (bold != null ? "|" + sand + CrestEmboss.Ready(crest.Club, crest.ClubId, sand) : "");
        // The key includes whether the medal, crest and dot exist and, with a crest, whether the
        // emboss is ready, so the work reruns once the emboss becomes ready.
        if (LateKeys.TryGetValue(card.Pointer, out string? lastKey) && lastKey == key)
            return;
        // The key map is emptied past 200 entries, which only costs one extra refill per card.
        if (LateKeys.Count > 200)
            LateKeys.Clear();
        LateKeys[card.Pointer] = key;
        VisualElement? medal = Tree.ByName(card, "jm-medal");
        // The medal is emptied before the logo is added, so repeated refills never stack logos.
        if (medal != null)
        {
            medal.Clear();
            VisualElement? logo = CrestImage(crest.Club, crest.ClubId);
            if (logo != null)
            {
                logo.style.width = logo.style.height = 24;
                medal.Add(logo);
            }
        }
        // A card without the crest background passes a null element here.
        CrestEmboss.Fill(bold, crest.Club, crest.ClubId, sand);
        VisualElement? dot = Tree.ByName(card, "jm-pitch-dot");
        // Spot gives percentages that are mapped onto the 22 by 34 inner pitch, with 3.5 taken off
        // to centre the 7px dot. A spot of (50, 50) gives left 7.5 and top 13.5.
        if (dot != null)
        {
            (float x, float y) = Spot(pos);
            dot.style.left = 22 * x / 100 - 3.5f;
            dot.style.top = 34 * y / 100 - 3.5f;
        }
    }

    /// <summary>
    /// A crest image for a club: on a big card the game's own club art by id first, then a crest
    /// remembered for the club name, otherwise the game's club art by id.
    /// </summary>
    internal static VisualElement? CrestImage(string club, int id, bool big = false)
    {
        // Only a big card with a real id tries the game's club art before the remembered crest.
        if (big && id > 0)
            if (FmImages.Club(id, "jm-card__club") is { } exact)
                return exact;
        // An empty club name skips the remembered crest.
        Pic? settings = string.IsNullOrEmpty(club) ? null : PageMemory.CrestOf(club);
        if (settings != null)
        {
            var img = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
            settings.ShowIn(img);
            return img;
        }
        // With no remembered crest, the id decides: a positive id asks for the club art, and
        // anything else gives null.
        return id > 0 ? FmImages.Club(id, "jm-card__club") : null;
    }

    /// <summary>Where a player usually plays, in percent of the pitch, from the position text;
    /// unknown positions fall back to central midfield.</summary>
    public static (float X, float Y) Spot(string? pos)
    {
        // Load makes sure the spot table from the styles file is read.
        Load();
        // The position is uppercased. The leading letters become the role and the letters in
        // optional brackets the side, so "am (rc)" gives role AM and side RC.
        var m = System.Text.RegularExpressions.Regex.Match((pos ?? "").ToUpperInvariant(), @"^\s*([A-Z]+)\s*(?:\(([A-Z]+)\))?");
        string side = m.Success ? m.Groups[1].Value : "";
        string wing = m.Success && m.Groups[2].Success ? m.Groups[2].Value : "C";
        // L is checked before R, so "RL" counts as left and "RC" as right; a side with neither
        // letter is central.
        wing = wing.Contains('L') ? "L" : wing.Contains('R') ? "R" : "C";
        // Example: "D (LC)" gives DL, "AM (RC)" gives AMR and "GK" gives GK. A wing-back with no
        // side goes left, and an unknown role goes to MC.
        string key = side switch
        {
            "GK" or "TW" => "GK",
            "IV" or "CB" or "SW" or "LIB" or "D" or "V" => wing == "C" ? "DC" : "D" + wing,
            "WB" or "FV" or "AV" => wing == "R" ? "WBR" : "WBL",
            "DM" => "DM",
            "MC" or "M" => wing == "C" ? "MC" : "M" + wing,
            "AM" or "OM" => wing == "C" ? "AMC" : "AM" + wing,
            "ST" or "F" or "S" => "ST",
            _ => "MC",
        };
        // A key missing from the file falls back to the MC spot, and without that to the pitch
        // centre at (50, 50).
        return _spots.TryGetValue(key, out var spot) ? spot : _spots.TryGetValue("MC", out var mc) ? mc : (50, 50);
    }

    /// <summary>
    /// Sets the top and bottom corner pairs separately, which the round and arch photo shapes need;
    /// a null element is skipped.
    /// </summary>
    private static void Radii(VisualElement? e, float top, float bottom)
    {
        if (e == null)
            return;
        e.style.borderTopLeftRadius = e.style.borderTopRightRadius = top;
        e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = bottom;
    }

    /// <summary>
    /// Rebuilds the twinkle layers on a pattern element. Existing glints are always removed; new
    /// ones are added only for a background id.
    /// </summary>
    private static void Twinkle(VisualElement? pat, string? bg, string tone)
    {
        if (pat == null)
            return;
        // Re-painting a card has to clear its own glints again.
        for (int i = pat.childCount - 1; i >= 0; i--)
            if (pat[i].name == "jm-tw")
                pat.RemoveAt(i);
        if (bg == null)
            return;
        // Both sizes lay across the same card, so they share one phase.
        float phase = UnityEngine.Random.value;
        foreach (int n in new[] { 1, 2 })
        {
            // Each of the two sizes is optional; a tone without that texture simply gets fewer
            // glints.
            if (CardParts.Tex($"pat-{bg}-tw{n}-{tone}") is not { } tex)
                continue;
            var glint = new VisualElement { name = "jm-tw", pickingMode = PickingMode.Ignore };
            glint.style.position = Position.Absolute;
            glint.style.top = glint.style.left = glint.style.right = glint.style.bottom = 0;
            glint.style.backgroundImage = new StyleBackground(tex);
            pat.Add(glint);
            // FoilMotion animates each glint by its size number and the shared phase.
            FoilMotion.AddTwinkle(glint, n, phase);
        }
    }

    /// <summary>A tinted texture layer, hidden when there is no texture.</summary>
    private static void Layer(VisualElement? e, Texture2D? tex, Color tint)
    {
        // A missing texture hides the element but leaves its old image and tint in place.
        if (e == null)
            return;
        Show(e, tex != null);
        if (tex == null)
            return;
        e.style.backgroundImage = new StyleBackground(tex);
        e.style.unityBackgroundImageTintColor = tint;
    }

    /// <summary>The same radius on all four corners.</summary>
    private static void Radius(VisualElement? e, float r)
    {
        if (e != null)
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius =
            e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
    }

    /// <summary>
    /// Sets a background texture with optional nine-slicing. The truthiness test is Unity's object
    /// check, so a destroyed texture is also skipped.
    /// </summary>
    private static void Background(VisualElement? e, Texture2D? tex, int slice, bool unsliced = false)
    {
        if (e == null || !tex)
            return;
        e.style.backgroundImage = new StyleBackground(tex);
        // Unsliced zeroes all four slices. A positive slice sets them, drawing the borders at half
        // scale. Slice 0 without unsliced leaves earlier slice values in place.
        if (unsliced)
            e.style.unitySliceLeft = e.style.unitySliceRight = e.style.unitySliceTop = e.style.unitySliceBottom = 0;
        if (slice > 0)
        {
            e.style.unitySliceLeft = e.style.unitySliceRight = e.style.unitySliceTop = e.style.unitySliceBottom = slice;
            e.style.unitySliceScale = .5f;
        }
    }

    private static void Border(VisualElement e, Color c)
    {
        e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = c;
    }

    /// <summary>
    /// Shows or hides an element. Only writes when it really changes the value:
    /// this runs on every settle.
    /// </summary>
    private static void Show(VisualElement? e, bool on)
    {
        // Writes only when the inline display value differs or carries a keyword, so unchanged
        // elements are not restyled on each settle.
        if (e == null)
            return;
        DisplayStyle want = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (e.style.display.value != want || e.style.display.keyword != StyleKeyword.Undefined)
            e.style.display = want;
    }

    /// <summary>
    /// Filled by Choose and read by Of, keyed by the element's native pointer.
    /// </summary>
    private static readonly Dictionary<IntPtr, Look> Chosen = new();
}
