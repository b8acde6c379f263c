/*
 * Builds the club page: a card face with founding text, reputation-tier badge, stadium photo with
 * crest, name band, three stats and up to four title coins, plus a modal editor for that club's
 * stored card preference. Clicking the face toggles _editing; Editor draws nothing unless that
 * flag is set. The face and the editor both read the preference through PrefOf and choose coins
 * through CoinTitles. Every editor change goes through Edit, which writes the preference under the
 * club's key and clears _key. Grad, ClubPair, Kits and News supply gradient textures, club colours
 * and the kit and news boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Vereinsübersicht.
/// Vereinskarte mit Titelmünzen, Kartenbearbeitung, Trikots und Nachrichten.
/// </summary>
internal static partial class ClubOverview
{
    /// <summary>
    /// Titel sortiert nach Stufe, dann Ansehen, dann Anzahl, dann juengstem Gewinn.
    /// </summary>
    private static List<Title> RankedTitles(Data d) =>
        d.Titles.OrderByDescending(TitleTier).ThenByDescending(t => t.Rep).ThenByDescending(t => t.Count).ThenByDescending(t => t.Last).ToList();

    /// <summary>Die Visitenkarte des Vereins im Stil der Spielerkarten, mit Titelmünzen.</summary>
    private static void ClubCard(Data d, bool de)
    {
        // Null when the club id is 0 or less or nothing is stored, and then only the tier default
        // foils apply.
        var pref = PrefOf(d.Id);
        var tier = RepTier(d.Rep);
        // The stars foil is on by default only at reputation tier 4.
        List<string> foils = tier == 4 ? new() { "stars" } : new();
        if (pref != null)
        {
            // Removal runs before addition, so a foil listed in both FoilsOff and FoilsOn ends up
            // on; FoilsOn entries are added only once.
            foils.RemoveAll(f => pref.FoilsOff.Contains(f));
            foreach (var f in pref.FoilsOn) if (!foils.Contains(f)) foils.Add(f);
        }

        // face receives the tooltip and click handler at the end of this method.
        var bg = CardShell(_canvas, 12, 4f, 1.09f, tier, foils, out var face, pref?.Tone, false);
        var head = new VisualElement { pickingMode = PickingMode.Ignore };
        head.AddToClassList("jm-tcd__head");
        var nr = new Label(d.Founded) { pickingMode = PickingMode.Ignore };
        nr.AddToClassList("jm-tcd__nr");
        nr.style.fontSize = 22;
        head.Add(nr);
        var badge = new Label(TierName(tier, de).ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
        badge.AddToClassList("jm-co__t"); badge.AddToClassList("jm-co--bc"); badge.style.fontSize = 15;
        badge.style.color = new Color(0.118f, 0.09f, 0.031f);
        // The badge background takes the first colour of the metal pair for this tier.
        badge.style.backgroundColor = CardParts.Metal(CardParts.Tiers[tier]).Item1; Round(badge, 4);
        badge.style.paddingLeft = badge.style.paddingRight = 8;
        head.Add(badge);
        bg.Add(head);

        // Titelzeile wie bei der Spielerkarte: Foto, Wappen, Vereinsname.
        var photo = CardPhoto(bg, tier, 150f);
        // The second element covers the same 170×150 area and is added after the picture, so its
        // 28% black sits over the stadium and under the crest.
        Pic(El(photo, 0, 0, 170, 150), StadiumPicture(d.StadiumId, d.Id), ScaleMode.ScaleAndCrop);
        El(photo, 0, 0, 170, 150).style.backgroundColor = new Color(0, 0, 0, .28f);
        var crest = FmImages.Club(d.Id, "jm-co__crest");
        if (crest != null)
        {
            crest.style.position = Position.Absolute; crest.style.left = 30; crest.style.top = 14f;
            crest.style.width = 110; crest.style.height = 122;
            photo.Add(crest);
        }
        // Names longer than 16 characters drop from size 21 to 17.
        CardBand(bg, tier, d.Name, d.Name.Length > 16 ? 17 : 21);

        // Kopfzahl: die Meistertitel der eigenen Liga, sonst alle Titel zusammen.
        var ranked = RankedTitles(d);
        // Only a title whose Id equals the club's division id counts; a DivId of 0 or less
        // disables the match, so a title with Id 0 is never picked.
        var headline = d.Titles.FirstOrDefault(t => t.Id == d.DivId && d.DivId > 0);
        var sl = Row(bg, 44);
        // Without a league title the number is the sum of all counts, e.g. counts 3, 1 and 2 show
        // "6" labelled HONOURS.
        Stat(sl, headline != null ? headline.Count.ToString(CultureInfo.InvariantCulture) : ranked.Sum(t => t.Count).ToString(CultureInfo.InvariantCulture),
            headline != null ? (de ? "MEISTER" : "TITLES") : (de ? "TITEL" : "HONOURS"));
        // A capacity of 0 or less shows a dash.
        Stat(sl, d.Capacity > 0 ? Short(d.Capacity) : "–", de ? "PLÄTZE" : "SEATS");
        // Takes the first run of digits, so "3rd" shows "3."; a position without digits yields an
        // empty match and a dash.
        var pos = System.Text.RegularExpressions.Regex.Match(d.LeaguePos, @"\d+").Value;
        Stat(sl, pos is { Length: > 0 } ? pos + "." : "–", de ? "TABELLE" : "TABLE");

        // Titelpokale
        var cup = Row(bg, 52);
        cup.style.justifyContent = Justify.Center;
        cup.style.marginTop = 8;
        foreach (var t in CoinTitles(d, pref)) cup.Add(TitleCoin(t, pref));

        // The long name is used when it is not empty.
        face.tooltip = (d.Long.Length > 0 ? d.Long : d.Name) + "\n" + (de ? "Klicken: Karte bearbeiten" : "Click: edit the card");
        // Each click flips editing on or off and clears _key.
        Hover.OnClick(face, () => { _editing = !_editing; _key = ""; });
    }

    /// <summary>
    /// The tier is clamped to 0..4, and tier 0 maps to an empty name.
    /// </summary>
    private static string TierName(int tier, bool de) => new[] { "", "Bronze", de ? "Silber" : "Silver", "Gold", "Elite" }[Math.Clamp(tier, 0, 4)];

    /// <summary>Bleibt ueber Saisons hinweg gleich; reine Anzahlen wuerden Muenzen bei jedem Gewinn umsortieren.</summary>
    private static string TitleKey(Title t) => "t:" + (t.Id > 0 ? t.Id.ToString(CultureInfo.InvariantCulture) : t.Name);

    /// <summary>Welche Titel sitzen auf der Kartenvorderseite: erst die Auswahl des Nutzers, sonst die besten.</summary>
    private static List<Title> CoinTitles(Data d, PageMemory.CardPref pref)
    {
        var ranked = RankedTitles(d);
        var keys = pref?.Coins;
        if (keys is { Count: > 0 })
        {
            // Keeps the user's click order, drops stored keys that no longer match any title, and
            // caps the result at four.
            var chosen = keys.Select(k => ranked.FirstOrDefault(t => TitleKey(t) == k)).Where(t => t != null).Take(4).ToList();
            // If no stored key matches, the card falls back to the four best-ranked titles.
            if (chosen.Count > 0) return chosen;
        }
        return ranked.Take(4).ToList();
    }

    /// <summary>Der Titel als Münze, deren Metall die Stufe zeigt (Bronze/Silber/Gold/Elite).</summary>
    private static VisualElement TitleCoin(Title t, PageMemory.CardPref pref)
    {
        // The coin-tier index is clamped to 1..4, so a tier-0 title uses the entry at index 1.
        var tier = TitleTier(t);
        var coinTier = CardParts.CoinTiers[Math.Clamp(tier, 1, 4)];
        var look = CardParts.LookFor(pref?.Symbol, false);
        // Without a trophy texture for this title the generic trophy icon is used.
        var tex = CardParts.Trophy(t.Id, null, look) ?? CardParts.Tex("icon-trophy");
        // The ink colour applies only to looks that take a tint; the rest stay white.
        var tint = CardParts.TintedFor(look) ? CardStyles.SymbolInk(pref?.Rim, coinTier) : Color.white;
        var coin = Coin(tier, tex, t.Count, ShortName(t), tint);
        coin.tooltip = t.Name + ": " + t.Count + "×";
        return coin;
    }

    /// <summary>Where this club's card presentation is kept; a club is the team itself.</summary>
    private static List<string> PrefKeys(int id) => new() { "club:" + id.ToString(CultureInfo.InvariantCulture) };

    /// <summary>
    /// Clubs with an id of 0 or less never have a stored preference.
    /// </summary>
    private static PageMemory.CardPref PrefOf(int id) => id <= 0 ? null : PageMemory.CardPrefOf(PrefKeys(id));

    private static string PrefKey(int id)
    {
        var pref = PrefOf(id);
        // Joins coins, tone, foils on, foils off and symbol; with no preference this part is
        // empty.
        var refs = pref == null ? "" : $"{string.Join(",", pref.Coins ?? new())}|{pref.Tone}|{string.Join(",", pref.FoilsOn)}|{string.Join(",", pref.FoilsOff)}|{pref.Symbol}";
        // Appends the editing flag and both license flags, so toggling any of them also changes
        // the string.
        return refs + "|" + _editing + CardLicense.Paid + CardLicense.SigningIn;
    }

    private static void Edit(int id, Action<PageMemory.CardPref> change)
    {
        // Starts from an empty preference when none is stored; the callback mutates it, then it is
        // stored back under the club key.
        var pref = PrefOf(id) ?? new PageMemory.CardPref();
        change(pref);
        PageMemory.SetCardPref(PrefKeys(id), pref);
        _key = "";
    }

    /// <summary>A card-editor choice button of fixed width.</summary>
    private static Label Btn(VisualElement parent, string text, float x, float y, float w, bool on, Action click)
    {
        // A selected button shows dark text on gold; an unselected one shows normal text on Box2
        // with a faint white border.
        var b = T(parent, text, x, y, 14, on ? new Color(.118f, .09f, .031f) : Tx, "bc", w, TextAnchor.MiddleCenter);
        b.style.height = 28; b.style.backgroundColor = on ? Gold : Box2; Round(b, 4); Border(b, 1, on ? Gold : new Color(1, 1, 1, .12f));
        Hover.OnClick(b, click);
        return b;
    }

    /// <summary>
    /// Unknown looks are shown under their own name.
    /// </summary>
    private static string LookName(string look, bool de) => look switch
    {
        "flat" => de ? "Flach" : "Flat",
        "embossed" => de ? "Geprägt" : "Embossed",
        "original" => "Original",
        _ => look,
    };

    // Editor für Münzen, Farbton, Sterne-Folie und Pokal-Look
    private static void Editor(Data d, bool de)
    {
        if (!_editing) return;
        var e = Box(270, 4, 620, 0, de ? "Vereinskarte bearbeiten" : "Edit club card", null, true);
        Border(e, 1, new Color(Gold.r, Gold.g, Gold.b, .55f));
        e.pickingMode = PickingMode.Position;
        // Registered with Hover.Modal and kept in _edWin.
        Hover.Modal.Add(e);
        _edWin = e;
        Btn(e, de ? "Fertig" : "Done", 520, 6, 86, true, () => { _editing = false; _key = ""; });

        float y = 44;
        // Without a paid license only the explanation and a sign-in or cancel button are shown;
        // the height is set and the method returns before any preference controls.
        if (!CardLicense.Paid)
        {
            T(e, de ? "Die Vereinskarte entsteht frei aus den Titeln des Vereins. Sie zu verändern gehört zur Vollversion, wie bei den Spielerkarten."
                        : "The club card is built from the club's titles, free. Changing it belongs to the full version, as for the player cards.",
                14, y, 14, Tx, "r", 592).style.whiteSpace = WhiteSpace.Normal;
            y += 52;
            if (CardLicense.SigningIn)
                Btn(e, de ? "Anmeldung abbrechen" : "Cancel sign-in", 14, y, 200, false, () => { CardLicense.CancelSignIn(); _key = ""; });
            else
                Btn(e, de ? "Mit Konto anmelden" : "Sign in", 14, y, 200, true, () => { CardLicense.SignIn(); _key = ""; });
            T(e, CardLicense.Status(), 228, y + 6, 12, Mu, "r", 378);
            e.style.height = y + 46;
            return;
        }

        // Only for display; an empty preference stands in when none is stored.
        var pref = PrefOf(d.Id) ?? new PageMemory.CardPref();
        var arts = RankedTitles(d);
        // Uses the stored preference itself, so with none saved the top four ranked titles already
        // appear picked and numbered 1 to 4.
        var coins = CoinTitles(d, PrefOf(d.Id)).Select(TitleKey).ToList();
        T(e, de ? "MÜNZEN · bis zu 4, in der Reihenfolge der Klicks" : "COINS · up to 4, in the order you click", 14, y, 13, Mu, "bc", 592);
        y += 22;
        for (int i = 0; i < arts.Count; i++)
        {
            var t = arts[i];
            // Four columns 150 px apart and rows 70 px apart; the sixth title (i = 5) lands at x
            // 164, one row down.
            var cell = El(e, 14 + (i % 4) * 150, y + (i / 4) * 70, 142, 64); Round(cell, 5);
            var key = TitleKey(t);
            var pick = coins.IndexOf(key);
            cell.style.backgroundColor = pick >= 0 ? new Color(Gold.r, Gold.g, Gold.b, .14f) : Box2;
            Border(cell, 1, pick >= 0 ? new Color(Gold.r, Gold.g, Gold.b, 0.8f) : new Color(1, 1, 1, .08f));
            var coin = TitleCoin(t, pref);
            coin.style.position = Position.Absolute; coin.style.left = 2f; coin.style.top = 6f;
            cell.Add(coin);
            T(cell, t.Short.Length > 0 ? t.Short : t.Name, 54, 10, 13, Tx, "sb", 70);
            T(cell, t.Count + "× · " + TierName(TitleTier(t), de), 54, 30, 12, Mu, "r", 84);
            if (pick >= 0)
            {
                // Shows the 1-based position of this title among the chosen coins.
                var idx = T(cell, (pick + 1).ToString(CultureInfo.InvariantCulture), 120, 4, 13, new(.118f, .09f, .031f), "bc", 18, TextAnchor.MiddleCenter); idx.style.height = 18; idx.style.backgroundColor = Gold; Round(idx, 9);
            }
            cell.tooltip = t.Name;
            Hover.OnClick(cell, () => Edit(d.Id, p =>
            {
                // Works on the current coin list: a chosen title is removed; otherwise, if four
                // are already chosen, the last is dropped first, so [A,B,C,D] plus E gives
                // [A,B,C,E].
                var list = CoinTitles(d, p).Select(TitleKey).ToList();
                if (list.Contains(key)) list.Remove(key);
                else { if (list.Count >= 4) list.RemoveAt(list.Count - 1); list.Add(key); }
                p.Coins = list;
            }));
        }
        // Rows are rounded up: five titles take two rows, 150 px including the 10 px gap.
        y += ((arts.Count + 3) / 4) * 70 + 10;

        // Without a stored tone the plugin setting decides: "sand" only when it is set to sand,
        // otherwise slate.
        var tone = pref.Tone ?? (Plugin.CardTone.Value == "sand" ? "sand" : "slate");
        T(e, de ? "FARBTON" : "TONE", 14, y + 6, 13, Mu, "bc");
        Btn(e, de ? "Schiefer" : "Slate", 120, y, 100, tone == "slate", () => Edit(d.Id, p => p.Tone = "slate"));
        Btn(e, "Sand", 226, y, 100, tone == "sand", () => Edit(d.Id, p => p.Tone = "sand"));
        y += 36;

        // Sterne-Folie: ab Elite-Rang von selbst an, sonst auf Wunsch
        var earned = RepTier(d.Rep) == 4;
        // Because && binds tighter than ||, stars count as on when earned and not switched off, or
        // when explicitly switched on.
        var starsOn = earned && !pref.FoilsOff.Contains("stars") || pref.FoilsOn.Contains("stars");
        T(e, de ? "STERNE" : "STARS", 14, y + 6, 13, Mu, "bc");
        Btn(e, de ? "an" : "on", 120, y, 100, starsOn, () => Edit(d.Id, p =>
        {
            // Turning on clears the switch-off; FoilsOn gets "stars" only when not earned, since
            // earned stars appear by default.
            p.FoilsOff.Remove("stars");
            if (!earned && !p.FoilsOn.Contains("stars")) p.FoilsOn.Add("stars");
        }));
        Btn(e, de ? "aus" : "off", 226, y, 100, !starsOn, () => Edit(d.Id, p =>
        {
            // Turning off also records "stars" in FoilsOff, which suppresses the earned default as
            // well.
            p.FoilsOn.Remove("stars");
            if (!p.FoilsOff.Contains("stars")) p.FoilsOff.Add("stars");
        }));
        y += 36;

        // Pokal-Look
        T(e, de ? "POKALE" : "TROPHIES", 14, y + 6, 13, Mu, "bc");
        var bx = 120f;
        var active = CardParts.LookFor(pref.Symbol, false);
        foreach (var look in CardParts.TrophyLooks)
        {
            var label = LookName(look, de);
            // Each button stores its own look in Symbol; the active one is the look resolved from
            // the stored symbol.
            Btn(e, label, bx, y, 100, active == look, () => Edit(d.Id, p => p.Symbol = look));
            bx += 106;
        }
        y += 44;
        Btn(e, de ? "Zurück zum Standard" : "Back to default", 14, y, 200, false, () =>
        {
            // Passing null stores no preference for the club, so the card returns to tier
            // defaults.
            PageMemory.SetCardPref(PrefKeys(d.Id), null);
            _key = "";
        });
        e.style.height = y + 42;
    }

    /// <summary>Die zwei Vereinsfarben: aus dem Verlauf unter dem Kopf, sonst aus dem Profil-Akzent.</summary>
    private static (Color a, Color b) ClubPair()
    {
        var own = ClubColours.GradientUnder(_head);
        if (own.HasValue) return own.Value;
        // Without a gradient under the head, the profile accent or a fixed crimson is used; the
        // second colour is that accent moved 45% toward black.
        var accent = ClubColours.ProfileAccent(_canvas?.panel?.visualTree ?? _canvas) ?? new Color(0.65f, 0f, 0.27f);
        return (accent, Color.Lerp(accent, Color.black, .45f));
    }

    /// <summary>Die Farbe mit anderem Alpha.</summary>
    private static Color A(Color c, float a) => new(c.r, c.g, c.b, a);

    /// <summary>
    /// A gradient strip as a runtime texture. UI Toolkit has no gradient brush, so the
    /// interpolation is done once per set of stops and cached.
    /// </summary>
    internal static Texture2D Grad(params (float at, Color col)[] stops)
    {
        // The key joins each stop's position at two decimals with its RGBA hex, so positions
        // closer than 0.005 share one texture.
        var key = string.Join(";", stops.Select(s => $"{s.at.ToString("0.00", CultureInfo.InvariantCulture)}{ColorUtility.ToHtmlStringRGBA(s.col)}"));
        // A cached texture that compares equal to null is rebuilt rather than returned.
        if (Grads.TryGetValue(key, out var cached) && cached != null) return cached;

        const int W = 256;
        var px = new Color32[W];
        for (var i = 0; i < W; i++)
        {
            // 256 samples spread evenly from 0 to 1.
            var at = i / (float)(W - 1);
            var k = 0;
            while (k < stops.Length - 2 && at > stops[k + 1].at) k++;
            var (aT, aC) = stops[k];
            var (bT, bC) = stops[Math.Min(k + 1, stops.Length - 1)];
            // Equal stop positions give f = 0 instead of dividing by zero; in the example above f
            // = (.7 − .5)/.5 = .4.
            var f = bT > aT ? Mathf.Clamp01((at - aT) / (bT - aT)) : 0f;
            px[i] = Color.Lerp(aC, bC, f);
        }
        var tex = new Texture2D(W, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        tex.SetPixels32(px);
        // Uploads without mipmaps and marks the pixels no longer readable.
        tex.Apply(false, true);
        // More than 40 entries clears the whole cache before this texture is added.
        if (Grads.Count > 40) Grads.Clear();
        Grads[key] = tex;
        return tex;
    }

    /// <summary>Lange Wettbewerbsnamen als Kuerzel, Zahlen bleiben ganz.</summary>
    private static string ShortName(Title t)
    {
        var s = t.Short.Length > 0 ? t.Short : t.Name;
        // Names no longer than ClubEliteWins characters are kept as they are.
        if (s.Length <= ClubEliteWins) return s;
        // Splits at spaces and hyphens, keeps words starting with a digit whole and others as
        // their first letter, so "Liga 2" becomes "L2".
        return string.Concat(s.Split(new[] { ' ', '-' }).Where(w => w.Length > 0).Select(w => char.IsDigit(w[0]) ? w + " " : w[0].ToString())).Trim();
    }

    // Trikots
    private static void Kits(Data d, bool de)
    {
        // Up to three kit pictures 76 px apart; missing ones are skipped, so those found pack to
        // the left.
        var c = Box(0, 430, 254, 150, de ? "Trikots" : "Kits");
        var shown = 0;
        var x = 14;
        foreach (var (which, label) in new[] { ("home", de ? "Heim" : "Home"), ("away", de ? "Auswärts" : "Away"), ("third", de ? "Drittes" : "Third") })
        {
            var tex = GraphicsIndex.Picture(new[] { "kit/" + d.Id + "/" + which });
            if (tex == null) continue;
            var pic = El(c, x, 40, 70, 70); pic.style.backgroundImage = new StyleBackground(tex); Mode(pic, ScaleMode.ScaleToFit);
            T(c, label, x, 112, 12, Mu, "r", 70, TextAnchor.UpperCenter);
            x += 76;
            shown++;
        }
        if (shown == 0) T(c, de ? "Keine Trikotbilder im Grafikordner." : "No kit pictures in the graphics folder.", 14, 44, 13, Dim, "r", 226).style.whiteSpace = WhiteSpace.Normal;
        // Logs the number of kit pictures found, under a key per club.
        Once("kits" + d.Id, "Club page: " + shown + " kit pictures for " + d.Name + ".");
    }

    /// <summary>
    /// Neuigkeiten unter dem Bild des Stadions, sonst die Saisonwerte.
    /// </summary>
    private static void News(Data d, bool de)
    {
        // With news text, the stadium picture sits above the text and the season box is not drawn.
        if (d.News.Length > 0)
        {
            var nc = Box(0, 590, 254, 200, de ? "Nachrichten" : "News");
            var nb = El(nc, 14, 38, 226, 92); Round(nb, 5);
            Pic(nb, StadiumPicture(d.StadiumId, d.Id), ScaleMode.ScaleAndCrop);
            var ntx = T(nc, d.News, 14, 136, 13.5f, Tx, "sb", 226);
            ntx.style.whiteSpace = WhiteSpace.Normal;
            ntx.style.height = 54;
            return;
        }

        // Ohne Nachrichten: die Saisonwerte.
        var c = Box(0, 590, 254, 200, de ? "Saison" : "Season");
        if (d.Top.Length == 0)
            T(c, de ? "Noch keine Spiele in dieser Saison." : "No matches yet this season.", 14, 42, 13, Dim, "r", 226);
        else
        {
            float y = 42;
            foreach (var (val, what) in d.Top)
            {
                // Each value is split at '|': the first part is a small caption and the second, if
                // present, the line below; the entry's other field is drawn large and
                // right-aligned.
                var p = val.Split('|');
                T(c, p[0], 14, y, 12, Mu, "r", 140);
                T(c, what, 14, y, 22, Gold, "bc", 226, TextAnchor.UpperRight);
                T(c, p.Length > 1 ? p[1] : "", 14, y + 16, 14, Tx, "sb", 160);
                y += 48;
            }
        }
    }

}
