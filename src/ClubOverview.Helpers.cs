using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Startup;
using Object = UnityEngine.Object;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    /// <summary>The club as you left it: the squad that carries it, what it has won, and what it is worth.</summary>
    internal static partial class ClubOverview
    {
        private static void Mode(VisualElement e, ScaleMode m) => e.style.backgroundSize = new StyleBackgroundSize(m switch
        {
            ScaleMode.ScaleToFit => new BackgroundSize(BackgroundSizeType.Contain),
            ScaleMode.ScaleAndCrop => new BackgroundSize(BackgroundSizeType.Cover),
            _ => new BackgroundSize(Length.Percent(100), Length.Percent(100)),
        });

        private static void Link(VisualElement e, string what, Func<VisualElement> probe)
        {
            if (e == null) return;
            e.tooltip = what;
            Hover.OnClick(e, () =>
            {
                // The probe runs at click time, so the link follows the page as it is then. A null
                // result is still passed to FmNav.OpenLink.
                var p = probe();
                Plugin.Logger.LogInfo($"Club page: click on {what}{(p == null ? " – no link from FM" : "")}.");
                FmNav.OpenLink(what, p);
            });
        }

        private static TypedValue TransferPerson(BindList.Feed feed, int idx)
        {
            var lists = _host == null ? null : Tree.ByName(_host, "jm-lists")?.TryCast<BindingRemapper>();
            // ".Person" is tried before ".Player", and a value that exists but is null counts as
            // missing.
            foreach (var leaf in new[] { ".Person", ".Player" })
            {
                var person = BindList.WatchValue(_host, lists, feed.Prefix + idx + leaf);
                if (person != null && !person.IsNull) return person;
            }
            return null;
        }

        private static TypedValue Appearance(BindList.Feed feed, int idx) =>
            BindList.WatchValue(_host, _host == null ? null : Tree.ByName(_host, "jm-lists")?.TryCast<BindingRemapper>(),
                feed.Prefix + idx + ".NewgenAppearanceDescription");

        /// <summary>A result cell bound to the given path, replacing any earlier cell.</summary>
        private static VisualElement MatchCell(string path)
        {
            // MatchCell and RowCell share one slot, so either call drops the cell the other made.
            // Removal errors are ignored so a stale cell never blocks the new one.
            try { _rowCell?.RemoveFromHierarchy(); } catch (Exception) { }
            _rowCell = null;
            var lists = _host == null ? null : Tree.ByName(_host, "jm-lists");
            if (lists == null || !Templates.Complete("ResultCell")) return null;
            var b = Bind.Remap("binding", path, 1718188148u);
            b.name = "jm-co-matchcell";
            TemplateContainer cell = Templates.Instantiate("ResultCell");
            if (cell == null) return null;
            b.Add(cell);
            lists.Add(b);
            Bind.Now(b);
            _rowCell = b;
            return b;
        }

        /// <summary>A result cell bound to the fixture at the given index, replacing any earlier cell.</summary>
        private static VisualElement RowCell(int idx)
        {
            try { _rowCell?.RemoveFromHierarchy(); } catch (Exception) { }
            _rowCell = null;
            var lists = _host == null ? null : Tree.ByName(_host, "jm-lists");
            // A negative index gives no cell.
            if (lists == null || idx < 0 || !Templates.Complete("ResultCell")) return null;
            var b = Bind.Remap("jmnone", "game");
            b.name = "jm-co-rowcell";
            lists.Add(b);
            // The wrapper is in the tree and bound before the fixture item is set on it.
            Bind.Now(b);
            // When the fixture cannot be set, the wrapper is taken out again so no empty binding
            // stays in the list.
            if (!BindList.SetItem(_host, b, "binding", Fixtures, idx)) { try { b.RemoveFromHierarchy(); } catch (Exception) { } return null; }
            TemplateContainer cell = Templates.Instantiate("ResultCell");
            if (cell == null) return null;
            b.Add(cell);
            Bind.Now(cell);
            _rowCell = b;
            return b;
        }

        private static void MatchLink(VisualElement e, string what, string opp, string score,
            Func<VisualElement> cell, params Func<VisualElement>[] links)
        {
            if (e == null) return;
            e.tooltip = what;
            Hover.OnClick(e, () =>
            {
                var p = cell();
                Plugin.Logger.LogInfo($"Club page: click on {what}{(p == null ? " – no link from FM" : "")}.");
                // The cell is tried first, then each link in order. The search stops at the first
                // non-null, so later probes are never called. The log note looks only at the cell,
                // even when a later link is found.
                FmNav.OpenLink(what, p ?? links.Select(x => x()).FirstOrDefault(x => x != null), opp, score);
            });
        }

        // ── page ───────────────────────────────────────────────────────────

        private static VisualElement P(string path) => Probes.TryGetValue(path, out var v) ? v : null;
        /// <summary>The badge of a club, in a square field of the given size.</summary>
        private static VisualElement Crest(VisualElement parent, int id, float x, float y, float size)
        {
            var field = El(parent, x, y, size, size);
            var c = id > 0 ? FmImages.Club(id, "jm-co__crest") : null;
            // With no id or no badge the empty field is still returned, so the layout keeps its
            // space.
            if (c != null) { c.style.width = size; c.style.height = size; field.Add(c); }
            return field;
        }

        /// <summary>The face of a person on the page.</summary>
        private static Texture FaceOf(Person p, BindList.Feed feed) => Face(p.Id, p.Name);

        private static int FmFacesReady() => FaceCache.Version;

        /// <summary>A face by id: the graphics index first, then the face cache by id and name.</summary>
        private static Texture Face(int id, string name)
        {
            // Ids of zero or below never look anything up.
            if (id <= 0) return null;
            // The graphics index wins over the face cache; only the cache also uses the name.
            return GraphicsIndex.Face(id.ToString(CultureInfo.InvariantCulture)) ?? FaceCache.Find(id.ToString(CultureInfo.InvariantCulture), name);
        }

        /// <summary>A round portrait with a gold ring; a "?" where there is no face.</summary>
        private static VisualElement Round(VisualElement parent, float x, float y, float size, Texture face)
        {
            var v = El(parent, x, y, size, size);
            Round(v, size / 2f);
            // Rounding by half the size makes a circle, and hidden overflow clips the face to it.
            v.style.overflow = Overflow.Hidden;
            v.style.backgroundColor = new Color(0.227f, 0.212f, 0.192f);
            Border(v, 1f, new Color(0.914f, 0.753f, 0.165f, 0.45f));
            if (face != null) Pic(El(v, 0f, 0f, size, size), face, ScaleMode.ScaleAndCrop);
            else T(v, "?", 0f, size * RestBeforeOpen, size * 0.5f, Dim, "bc", size, TextAnchor.UpperCenter);
            return v;
        }

        /// <summary>Money as FM writes it, in thousands or millions of euros.</summary>
        private static string Money(string value)
        {
            string raw = (value ?? "").Trim();
            // Only plain digit strings are reformatted, so the parse below cannot fail on format.
            // Signs, decimals and amounts that are already formatted come back as given.
            if (!Regex.IsMatch(raw, @"^\d+$")) return raw;
            double v = double.Parse(raw, CultureInfo.InvariantCulture);
            // Zero shows as a dash rather than as "€0K".
            if (v <= 0) return "–";
            // A page reads in its language, and so do its amounts — "9 Mio.€", never "€9M" inside a German sentence.
            var g = Plugin.German;
            var inv = g ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture;
            // Ten million and up drops the decimal. 9,500,000 reads "€9.5M" or "9,5 Mio. €",
            // 12,345,678 reads "€12M" or "12 Mio. €", and below a million 36,138 reads "€36K" or
            // "36 Tsd. €".
            string text = v >= 1e6 ? (v / 1e6).ToString(v >= 1e7 ? "0" : "0.#", inv) + (g ? " Mio." : "M")
                : (v / 1e3).ToString("0", inv) + (g ? " Tsd." : "K");
            return g ? text + " €" : "€" + text;
        }

        /// <summary>
        /// 36138 reads "36,138" in English and "36.138" in German.
        /// </summary>
        private static string Thousands(int n) => n.ToString("#,0", Plugin.German ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture);

        /// <summary>The magnitude beside a wage, a gate or a budget as FM words it — 36,138 reads as 36K.</summary>
        private static string Short(int n) => n < 1000 ? n.ToString(CultureInfo.InvariantCulture)
            : (n / 1000f).ToString(n >= 10000 ? "0" : "0.#", CultureInfo.InvariantCulture) + "K";

        // ── coins (FM icons, FM backing tintimages) ───────────────────────

        /// <summary>Reach 1 regional, 2 national, 3 continental, 4 world, read from the reputation word in English or
        /// German. An empty word reads as national, any other unknown word as regional.</summary>
        private static int RepTier(string rep)
        {
            var v = (rep ?? "").ToLowerInvariant();
            // Reach is checked from the widest down, so a word holding two stems takes the wider
            // one. "kontinent" needs its own test because it does not contain "contin".
            if (v.Contains("world") || v.Contains("welt")) return 4;
            if (v.Contains("contin") || v.Contains("kontinent")) return 3;
            if (v.Contains("nation")) return 2;
            // Any non-empty word that matched nothing counts as regional, so only an empty or null
            // word reaches the national default.
            if (v.Contains("region") || v.Length > 0) return 1;
            return 2;
        }

        // ── cards ──────────────────────────────────────────────────────────

        /// <summary>The card's shell: glow, frame and plate, and unless quiet its guilloche, foils, corners and crown.
        /// A frame over more than one foil uses the mixed frame. Returns the inner plate.</summary>
        private static VisualElement CardShell(VisualElement parent, float x, float y, float scale, int tier,
            List<string> foils, out VisualElement card, string toneWanted = null, bool quiet = false)
        {
            // The clamp only guards the tier's name. The checks for guilloche, corners and crown
            // below use the unclamped tier.
            string t = CardParts.Tiers[Math.Clamp(tier, 0, 4)];
            // A null tone falls back to the setting, and anything other than "sand" draws slate.
            string palette = (toneWanted ?? Plugin.CardTone.Value) == "sand" ? "sand" : "slate";

            card = El(parent, x, y, 210f, 0f, "jm-tcd");
            card.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(0f, 0f));
            // The top-left transform origin keeps the scaled card anchored at x, y instead of
            // shrinking toward its centre.
            card.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));

            int pad = CardParts.Pad(t); card.style.paddingTop = card.style.paddingBottom = card.style.paddingLeft = card.style.paddingRight = pad;

            // The glow around the plate, behind the card, hanging 40px each way from its own box.
            var shadow = El(card, -40f, -40f, 0f, 0f); shadow.style.bottom = -40f; shadow.style.right = -40f;
            // With a glow foil the shadow follows it; otherwise it is the tier's shadow.
            string glow = CardParts.GlowFoil(foils);
            PlayerCard.Background(shadow, CardParts.Tex(glow != null ? "shadow-fr-" + glow : "shadow-" + t), 108);

            var frame = El(card, -1f, -1f, 0f, 0f);
            frame.name = "jm-frame"; frame.style.bottom = -1f; frame.style.right = -1f;
            // foils must not be null. Two or more foils take the mixed frame, exactly one takes
            // that foil's frame, and none takes the tier's own.
            string fgrade = foils.Count > 1 ? "fr-mix" : foils.Count == 1 ? "fr-" + foils[0] : null;
            PlayerCard.Background(frame, CardParts.Tex(fgrade != null ? "frame-" + fgrade : "frame-" + t), 34);

            var inner = new VisualElement { name = "jm-in", pickingMode = PickingMode.Ignore };
            inner.AddToClassList("jm-card__in");
            inner.AddToClassList("jm-tcd__in");
            // These wells are added hidden, so they take no space and no clicks until shown.
            foreach (var name in new[] { "jm-paper2", "jm-shade", "jm-pat" })
            {
                var well = El(inner, 0f, 0f, 0f, 0f); well.name = name; well.style.bottom = 0; well.style.right = 0;
                Round(well, 9f);
                well.style.display = DisplayStyle.None;
            }
            PlayerCard.Background(inner, CardParts.Tex(quiet ? "stock-" + palette + "-plain" : "stock-" + palette + "-" + t), 28);
            card.Add(inner);

            // A quiet card stops at the plate.
            if (quiet) return inner;

            if (tier >= 2 && CardParts.Tex("guil-" + palette + "-" + t) is {} guil)
            {
                var guilov = new VisualElement { name = "jm-guil", pickingMode = PickingMode.Ignore };
                guilov.AddToClassList("jm-card__guil");
                // The guilloche band is half its art's pixel height, so 240 px art gives a 120 px
                // band.
                PlayerCard.Background(guilov, guil); guilov.style.height = guil.height / 2f;
                inner.Add(guilov);
            }

            if (foils.Count > 0) {
                var fxRoot = new VisualElement { pickingMode = PickingMode.Ignore }; fxRoot.AddToClassList("jm-card__fx");
                // Layers stack in list order, so a later foil draws over an earlier one.
                foreach (var layer in foils)
                {
                    var l = new VisualElement { pickingMode = PickingMode.Ignore }; l.AddToClassList("jm-card__fx-layer");
                    PlayerCard.Background(l, CardParts.Tex("fx-" + palette + "-" + layer));
                    fxRoot.Add(l);
                }
                inner.Add(fxRoot);
            }
            if (tier >= 3)
                foreach (var c in new[] { "tl", "tr", "bl", "br" })
                {
                    var v = new VisualElement { pickingMode = PickingMode.Ignore };
                    v.AddToClassList("jm-card__corner");
                    v.AddToClassList("jm-card__corner--" + c);
                    PlayerCard.Background(v, CardParts.Tex("corner-" + t + "-" + c));
                    inner.Add(v);
                }
            if (tier == 4)
            {
                var v = new VisualElement { pickingMode = PickingMode.Ignore };
                v.AddToClassList("jm-card__crown");
                PlayerCard.Background(v, CardParts.Tex("crown"));
                // The crown goes on the card rather than the plate, so it is placed against the
                // card's box.
                card.Add(v);
            }
            return inner;
        }

        // The photo well's three rings: the tone's well border, the tier's top colour and the tier's metal.
        private static VisualElement CardPhoto(VisualElement inner, int tier, float h)
        {
            string t = CardParts.Tiers[Math.Clamp(tier, 0, 4)];
            var (_, _, wellBorder, topColors) = CardParts.Tone(Plugin.CardTone.Value == "sand" ? "sand" : "slate");
            var (inner_, _, _) = CardParts.Metal(t);

            var r3 = new VisualElement { pickingMode = PickingMode.Ignore }; r3.AddToClassList("jm-tcd__r3");
            Border(r3, 1f, wellBorder);
            var r2 = new VisualElement { pickingMode = PickingMode.Ignore }; r2.AddToClassList("jm-tcd__r2");
            // A tier missing from the tone's top colours draws this ring black.
            Border(r2, 2f, topColors.TryGetValue(t, out var top) ? top : Color.black);
            var r1 = new VisualElement { pickingMode = PickingMode.Ignore }; r1.AddToClassList("jm-tcd__r1");
            Border(r1, 2f, inner_);
            var ph = new VisualElement { pickingMode = PickingMode.Ignore }; ph.AddToClassList("jm-tcd__ph"); ph.style.height = h;
            // The rings nest outer to inner as r3, r2, r1, and the element returned is the
            // innermost photo.
            r1.Add(ph); r2.Add(r1); r3.Add(r2); inner.Add(r3);
            return ph;
        }

        private static void CardBand(VisualElement inner, int tier, string text, float size = 21f)
        {
            var band = new VisualElement { name = "jm-band", pickingMode = PickingMode.Ignore };
            band.AddToClassList("jm-tcd__band");
            PlayerCard.Background(band, CardParts.Tex("band-" + CardParts.Tiers[Math.Clamp(tier, 0, 4)]));
            var n = new Label { name = "jm-name", text = (text ?? "").ToUpperInvariant(), pickingMode = PickingMode.Ignore };
            n.AddToClassList("jm-tcd__nm"); n.style.fontSize = size;
            band.Add(n); inner.Add(band);
        }

        /// <summary>A fixed-height row of stats on a card.</summary>
        private static VisualElement Row(VisualElement inner, float h)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row; row.style.height = h; row.style.marginTop = 6f;
            inner.Add(row); return row;
        }
        private static void Stat(VisualElement row, string big, string small, string key = null)
        {
            var v = new VisualElement { pickingMode = PickingMode.Ignore };
            v.style.flexGrow = 1f; v.style.flexBasis = 0f; v.style.alignItems = Align.Center;
            var b = new Label { text = big, pickingMode = PickingMode.Ignore }; if (key != null) b.name = "jm-stat-" + key;
            b.AddToClassList("jm-co__t"); b.AddToClassList("jm-co--bc"); b.style.fontSize = 24f; b.style.color = new Color(0.94f, 0.91f, 0.85f); b.style.unityTextAlign = TextAnchor.MiddleCenter; b.style.height = 26f;
            var l = new Label { text = small, pickingMode = PickingMode.Ignore }; if (key != null) l.name = "jm-label-" + key;
            l.AddToClassList("jm-co__t"); l.AddToClassList("jm-co--bc"); l.style.fontSize = 12f; l.style.color = new Color(0.725f, 0.686f, 0.624f); l.style.unityTextAlign = TextAnchor.MiddleCenter;
            v.Add(b); v.Add(l); row.Add(v);
        }

        /// <summary>A trophy coin: the tier's coin art, the competition's symbol in the tier's ink, a count badge from
        /// two wins up, and the word underneath.</summary>
        private static VisualElement Coin(int tier, Texture2D symbol, int n, string word, Color? ink = null)
        {
            var coin = new VisualElement { pickingMode = PickingMode.Ignore };
            coin.style.width = 40f; coin.style.alignItems = Align.Center; coin.style.marginLeft = coin.style.marginRight = 4f;

            var art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.style.width = art.style.height = 34f;
            // Coin art only runs from tier 1 to 4, so tier 0 or below uses the tier 1 coin.
            PlayerCard.Background(art, CardParts.Tex("coin-" + CardParts.CoinTiers[Math.Clamp(tier, 1, 4)]));

            if (symbol != null)
            {
                // A 6 px inset with a 22 px symbol centres it on the 34 px art.
                var sym = El(art, 6f, 6f, 22f, 22f);
                sym.style.backgroundImage = new StyleBackground(symbol);
                if (ink != null) sym.style.unityBackgroundImageTintColor = ink.Value;
                Mode(sym, ScaleMode.ScaleToFit);
            }
            coin.Add(art);

            if (n > 1)
            {
                // The count badge sits at x 20 and 6 px above the art, over its upper right edge.
                var count = T(art, n.ToString(CultureInfo.InvariantCulture), 20f, -6f, 10f, Color.white, "sb");
                count.style.backgroundColor = new Color(0.118f, 0.106f, 0.094f);
                Border(count, 1f, new Color(1f, 1f, 1f, 0.3f));
                Round(count, 6f);
                count.style.paddingLeft = count.style.paddingRight = 3f;
            }

            // The coin's word, small, under the art, on one line capped at 46px.
            var label = new Label { text = word ?? "", pickingMode = PickingMode.Ignore };
            label.AddToClassList("jm-co__t"); label.AddToClassList("jm-co--bc");
            label.style.fontSize = 10f; label.style.color = new Color(0.788f, 0.749f, 0.686f);
            label.style.unityTextAlign = TextAnchor.UpperCenter;
            label.style.whiteSpace = WhiteSpace.NoWrap; label.style.overflow = Overflow.Hidden;
            label.style.width = 46f;
            coin.Add(label);
            return coin;
        }

        /// <summary>The stadium picture: the stadium's own art first, then the club's, then the fallback picture.</summary>
        internal static Texture2D StadiumPicture(int stadium, int club)
        {
            var paths = new List<string>();
            // Stadium paths come before club paths, so a stadium's own art wins. Ids of zero or
            // below add no paths.
            if (stadium > 0) foreach (var f in new[] { "stadium", "picture", "background" }) paths.Add($"stadium/{stadium}/{f}");
            if (club > 0) foreach (var f in new[] { "club/{0}/stadium", "team/{0}/stadium", "club/{0}/background", "team/{0}/background" }) paths.Add(string.Format(f, club));
            return GraphicsIndex.Picture(paths) ?? GraphicsIndex.Fallback();
        }

        /// <summary>The trophy picture: the competition's own, then the numbered trophy member (or its stand-in),
        /// then member 0, and otherwise the card parts' own trophy art.</summary>
        private static Texture2D TrophyPicture(Title t)
        {
            // Without an id there is no lookup at all, not even the card parts' art.
            if (t.Id <= 0) return null;
            return GraphicsIndex.Picture(new[] { $"comp/{t.Id}/trophy", $"comp/trophy/{(t.Trophy > 0 ? t.Trophy : StandIn(t))}", "comp/trophy/0" })
                ?? CardParts.Trophy(t.Id, null, CardParts.LookFor("original"));
        }

        /// <summary>The trophy member for a title from its type values: a number from 1 to 11 is taken as it is, and a
        /// reputation type name maps to 1-2 international, 3-4 continental, 5-7 national championship, 8-10 national
        /// cup and 11 silver plate. Anything else gives 0.</summary>
        private static int TrophyType(params string[] values)
        {
            foreach (var raw in values)
            {
                var v = (raw ?? "").Trim();
                // Blank values and values starting with "SI." are skipped, so the next value can
                // answer.
                if (v.Length == 0 || v.StartsWith("SI.", StringComparison.Ordinal)) continue;
                if (int.TryParse(v, out int n) && n >= 1 && n <= 11) return n;
                var m = Regex.Match(v, @"^(International|Continental|NationalChampionship|NationalCup|SilverPlate)(\d?)$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    // The one digit after the name is the rank within its group, and no digit
                    // means 1. "Continental2" gives 4, "NationalCup" gives 8 and
                    // "NationalChampionship3" gives 7.
                    int tier = m.Groups[2].Length > 0 ? int.Parse(m.Groups[2].Value) : 1;
                    switch (m.Groups[1].Value.ToLowerInvariant())
                    {
                        // A rank outside its group's range returns 0 at once, and later values are
                        // not tried.
                        case "international": return tier is >= 1 and <= 2 ? tier : 0;
                        case "continental": return tier is >= 1 and <= 2 ? 2 + tier : 0;
                        case "nationalchampionship": return tier is >= 1 and <= 3 ? 4 + tier : 0;
                        case "nationalcup": return tier is >= 1 and <= 3 ? 7 + tier : 0;
                        case "silverplate": return 11;
                    }
                }
            }
            return 0;
        }

        /// <summary>The catalogue member for a title with no number of its own, guessed from its name, reach and
        /// reputation: nations competitions 1-2, other international ones 3-4, domestic cups 8-10, leagues 5-7.</summary>
        private static int StandIn(Title t)
        {
            // Reputation 150 and up counts as step 0, 105-149 as step 1 and lower as step 2.
            // International members have only two steps, so there the step is capped at 1. A
            // domestic cup of reputation 120 gives 9, and an international club competition of
            // reputation 160 gives 3.
            var n = t.Name ?? ""; int tier = t.Rep >= 150 ? 0 : t.Rep >= 105 ? 1 : 2;
            if (t.Intl) return NationsComp.IsMatch(n) ? 1 + Math.Min(tier, 1) : 3 + Math.Min(tier, 1);
            return (CupComp.IsMatch(n) ? 8 : 5) + tier;
        }

        /// <summary>The tier the card is drawn on, from the title's reputation (or its reach where there is none).
        /// Five wins promote one step, and from <see cref="ClubEliteWins"/> wins the card is at the top tier.</summary>
        private static int TitleTier(Title t)
        {
            // Reputation 170 and up is tier 4, 140-169 tier 3, 100-139 tier 2 and 1-99 tier 1.
            // With no reputation an international title starts at 3 and a domestic one at 2.
            int basis = t.Rep >= 170 ? 4 : t.Rep >= 140 ? 3 : t.Rep >= 100 ? 2 : t.Rep > 0 ? 1 : t.Intl ? 3 : 2;
            // Five or more wins lift one tier, capped at 4, so reputation 120 with 6 wins draws at
            // tier 3.
            int tier = Math.Min(4, basis + (t.Count >= 5 ? 1 : 0));
            if (t.Count >= ClubEliteWins) return 4; // Elite = 10+ wins — league titles count as well
            return tier;
        }

    }
}
