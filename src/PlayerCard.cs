/*
 * Builds a player card into the game's profile header, refills it on a schedule from bound values
 * and remembered data, and animates it every frame. Tick finds each header, builds the card once
 * by putting it where the game's picture was and moving that picture into the card's photo slot,
 * then decides whether to call Fill. Tick also updates the portrait, the position alignment and
 * the header height. Fill waits until the read data has stayed the same for a moment, or uses a
 * remembered snapshot or a timeout, then applies the member's preferences and repaints through
 * Look, Clubs, Coins and FormBadges. FillPopup uses the same parts for pop-up cards. Per-card
 * state sits in static dictionaries keyed by the element's pointer, and each painter keeps a
 * string key so it only rebuilds when its inputs change.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// Builds the journeybook card into FM's own player header and fills it from FM's databinding.
internal static partial class PlayerCard
{
    /// <summary>
    /// Used both as the card root's element name and as its class. Tick looks for an existing card
    /// by this name inside the picture frame, so only one element there may carry it.
    /// </summary>
    private const string CardName = "jm-card";
    /// <summary>
    /// Seconds after a Progress starts before Fill gives up waiting and shows the card with a
    /// "timeout" state.
    /// </summary>
    private const float WaitMax = 6f;
    /// <summary>
    /// Design font size of the name label. FitName only goes below it when the name is too wide.
    /// </summary>
    private const float NameSize = 18f;
    /// <summary>
    /// Smallest font size FitName shrinks a long name to.
    /// </summary>
    private const float NameMin = 10f;
    /// <summary>
    /// Band width FitName assumes while the label has no measured content width yet.
    /// </summary>
    private const float NameWidth = 188f;
    /// <summary>
    /// BindList.Calls as it stood at the end of the last Tick. A different value on the next Tick
    /// counts as a rebind and can force a refill.
    /// </summary>
    private static int _calls;
    /// <summary>
    /// Set after ShowsCard's first log line, so the first decision is always logged.
    /// </summary>
    private static bool _toldShows;
    /// <summary>
    /// Measured height of one name line, 0 until FitName has measured it. It is measured once for
    /// the whole run.
    /// </summary>
    private static float _nameH;
    /// <summary>
    /// Time of the last portrait copy. It limits copies of the game's face to one every half second
    /// across all cards.
    /// </summary>
    private static float _portraitAt;

    /// <summary>
    /// Cards currently built into profile headers. Tick drops those whose panel is null, that is,
    /// cards detached from any panel.
    /// </summary>
    private static readonly List<VisualElement> Cards = new();

    /// Every journeybook card in FM right now.
    public static IEnumerable<VisualElement> AllCards => Cards;
    /// <summary>
    /// The header's own resolved height before the card grew it, keyed by header pointer. Fit never
    /// sets a height at or below this value.
    /// </summary>
    private static readonly Dictionary<nint, float> HeaderHeight = new();
    /// <summary>
    /// Per card: the banner text it was last filled for, when it was filled, and when that name was
    /// first seen on the card. Tick's refill schedule reads all three.
    /// </summary>
    private static readonly Dictionary<nint, (string Name, float At, float Started)> Filled = new();
    /// <summary>
    /// Data and keys of the last fill per card, returned by DataOf and replaced by Remember.
    /// </summary>
    private static readonly Dictionary<nint, (CardData Data, List<string> Keys)> LastData = new();

    /// A card's time line: anchored at the frame the page appears, reset whenever the
    /// member the card shows changes.
    private sealed class Progress
    {
        /// <summary>
        /// Time (unscaled) at which this member's timeline began. The other time fields are seconds
        /// after it.
        /// </summary>
        public float Start;
        /// <summary>
        /// When the data fingerprint last changed. Fill treats the data as settled 0.4 s after
        /// this.
        /// </summary>
        public float SigAt;
        /// <summary>
        /// Set once the settled data has been written to page memory and logged, so that happens
        /// once per member shown.
        /// </summary>
        public bool Confirmed;
        public string Who = "";
        /// <summary>
        /// -1 means "not reached yet". Secs prints these as a dash in the log lines.
        /// </summary>
        public float SeasonsAt = -1, StonesAt = -1, ReadyAt = -1;
        /// <summary>
        /// Starts at int.MinValue so the first real fingerprint counts as a change and starts the
        /// 0.4 s settling wait.
        /// </summary>
        public int Sig = int.MinValue;
        /// <summary>
        /// The last state Fill decided: "waiting", "done", "remembered card", "remembered career"
        /// or a "timeout (…)" text. Fill only reports to CardUpgrade once this is "done".
        /// </summary>
        public string State = "";
    }
    /// <summary>
    /// One Progress per card pointer. ProgressOf replaces it when the card starts showing another
    /// member.
    /// </summary>
    private static readonly Dictionary<nint, Progress> Builds = new();

    /// Content-bearing parts shown only once the card is ready.
    private static readonly string[] LateParts =
        ["jm-stats", "jm-coins", "jm-clubs", "jm-badges", "jm-tier", "jm-nick"];
    /// <summary>
    /// The key string Look last painted for, per card. An equal key skips the whole repaint.
    /// </summary>
    private static readonly Dictionary<nint, string> Looks = new();
    /// <summary>
    /// The key string Coins last built the coin row from. Look removes this entry so the coins are
    /// rebuilt with the new inks.
    /// </summary>
    private static readonly Dictionary<nint, string> CoinKeys = new();
    /// <summary>
    /// The key string Clubs last built the crest row from. The key includes whether a crest picture
    /// is known, so crests that arrive later cause a rebuild.
    /// </summary>
    private static readonly Dictionary<nint, string> ClubKeys = new();

    /// <summary>
    /// Beam elements that Animate slides across their cards. Shell registers each card's beam, and
    /// StopUnder and Tick drop them again.
    /// </summary>
    private static readonly List<VisualElement> Beams = new();

    /// Tier, tone and foils of every card filled this run, by the member's keys.
    private static readonly Dictionary<string, (int Tier, string Tone, List<string> Foils)> FieldLooks = new();

    /// Every card filled this run, keyed by its remember keys.
    private static readonly Dictionary<string, (CardData Data, bool Edited, int Tier, string Tone, List<string> Foils)> ProfileCards = new();

    /// What the last pop-up card was taken from.
    internal static string CardFrom = "";

    /// <summary>
    /// Index 0 is empty so a tier-0 card shows no tier word. Callers clamp tiers to 0..4 before
    /// indexing.
    /// </summary>
    private static readonly string[] TierDe = ["", "Bronze", "Silber", "Gold", "Elite"];
    private static readonly string[] TierEn = ["", "Bronze", "Silver", "Gold", "Elite"];

    /// <summary>
    /// The key string FormBadges last built the badge column from, per card.
    /// </summary>
    private static readonly Dictionary<nint, string> BadgeKeys = new();
    /// <summary>
    /// Badge sheens that pulse in Animate: the sheen cell, its front glyph image, a phase offset,
    /// and whether the glyph also gets the flickering flame tint.
    /// </summary>
    private static readonly List<(VisualElement Cell, VisualElement Icon, float Phase, bool Heat)> Glows = new();
    /// <summary>
    /// Badges earned per card before the member's hidden, added and limited choices are applied.
    /// FormOf reads these for pop-ups.
    /// </summary>
    private static readonly Dictionary<nint, List<(string Kind, string Glyph, string Medal, string Tip)>> EarnedForm = new();

    /// Glyph ink on a medal rim: the glyph itself and the wash behind it.
    private static readonly Dictionary<string, (Color Fore, Color Back)> MedalInk = new()
    {
        ["b"] = (CardParts.Col("#5e3313"), CardParts.Col("#f6cfa4")),
        ["s"] = (CardParts.Col("#4f5962"), CardParts.Col("#ffffff")),
        ["g"] = (CardParts.Col("#6e500c"), CardParts.Col("#fff2b8")),
        ["e"] = (CardParts.Col("#40247a"), CardParts.Col("#f4ecff"))
    };
    /// Every title coin logged this run, so each is logged once.
    private static readonly HashSet<string> TrophyLogged = new();

    /// <summary>
    /// Name, club and setting of the last ShowsCard decision. A new combination may be logged, a
    /// repeated one never is.
    /// </summary>
    private static string _showsFor = "";
    /// <summary>
    /// The last ShowsCard answer. It is reused while the club text can't be read, so the card does
    /// not flicker while the header rebinds.
    /// </summary>
    private static bool _shows = true;

    /// Positions last read for a member, for pages that don't show them.
    private static readonly Dictionary<string, List<string>> KnownPositions = new();

    /// Fetched face pictures, by player id.
    private static readonly Dictionary<string, Pic> Portraits = new();
    /// <summary>
    /// The last logged face source ("kept", "pack" or "fm" plus id). Portrait logs only when this
    /// changes.
    /// </summary>
    private static string _portraitLog = "";
    /// <summary>
    /// Person ids whose pack face has been logged. Logging stops after 100 ids.
    /// </summary>
    private static readonly HashSet<string> PackLogged = new();

    /// <summary>
    /// Used by ShortOfLong to turn a matched long position name into its code. Both wing-back
    /// spellings are listed because the position regex accepts a hyphen or a space.
    /// </summary>
    private static readonly (string Long, string Short)[] PosWords =
        [
            ("Goalkeeper", "GK"), ("Defensive Midfielder", "DM"), ("Attacking Midfielder", "AM"),
            ("Wing-Back", "WB"), ("Wing Back", "WB"), ("Defender", "D"), ("Midfielder", "M"),
            ("Striker", "ST")
        ];

    /// <summary>
    /// Matches an entry like "D/M (RLC)": group 1 holds slash-joined upper-case codes and group 2
    /// the optional bracketed upper-case sides. Text that fails, such as lower case or extra words,
    /// is kept whole by ExpandPositions.
    /// </summary>
    private static readonly Regex PosGroup = new("^([A-Z]+(?:/[A-Z]+)*)\\s*(\\([A-Z]+\\))?$");

    /// <summary>
    /// Nation id whose flag FullFlag last placed on each card. 0 means the card's own flag picture
    /// is shown.
    /// </summary>
    private static readonly Dictionary<nint, int> FlagIds = new();
    /// <summary>
    /// Flag texture names already logged by Flag, so each texture's size is logged once.
    /// </summary>
    private static readonly HashSet<string> FlagLogged = new();

    /// <summary>
    /// Returns the card's Progress. When the stored one belongs to someone else, a fresh one timed
    /// from now replaces it, so timings, fingerprint and ready state restart for every member the
    /// card shows.
    /// </summary>
    private static Progress ProgressOf(VisualElement card, string who)
    {
        if (!Builds.TryGetValue(card.Pointer, out var progress) || progress.Who != who)
        {
            progress = new Progress { Who = who, Start = Time.unscaledTime };
            Builds[card.Pointer] = progress;
        }

        return progress;
    }

    /// A hash over everything the card shows, to tell when the read data has settled.
    private static int Fingerprint(CardData d)
    {
        var h = d.Tier * 31 + d.Apps;
        h = h * 31 + d.Goals;
        h = h * 31 + d.Assists;
        h = h * 31 + d.Seasons;
        h = h * 31 + d.MineSeasons;
        h = h * 31 + (d.Avg ?? "").GetHashCode();
        foreach (var c in d.AllCoins ?? new List<CardCoin>())
        {
            h = h * 31 + (c.Key + c.Tier + "/" + c.Plaque).GetHashCode();
        }

        foreach (var f in d.Foils ?? new List<string>())
        {
            h = h * 31 + f.GetHashCode();
        }

        h = h * 31 + (d.Clubs?.Count ?? 0);
        return h;
    }

    /// <summary>
    /// For each late part present on the card, adds the late class and sets opacity 1 when shown or
    /// 0 when hidden. A part that already has that inline opacity within 0.01 is left alone, so
    /// repeated fills write no styles. Missing parts are skipped.
    /// </summary>
    private static void ShowLate(VisualElement card, bool show)
    {
        foreach (var part in LateParts)
        {
            var e = Tree.ByName(card, part);
            if (e == null)
            {
                continue;
            }

            e.AddToClassList("jm-card__late");
            var target = show ? 1f : 0f;
            if (e.style.opacity.keyword == StyleKeyword.Undefined && Math.Abs(e.style.opacity.value - target) <= 0.01f)
            {
                continue;
            }

            e.style.opacity = target;
        }
    }

    /// <summary>
    /// The club is the bound text stripped of markup and trimmed. When that is empty, profile cards
    /// fall back to the club in the profile band and pop-ups get "".
    /// </summary>
    private static string HisClub(string? bound, bool profile)
    {
        var club = (Bind.Plain(bound) ?? "").Trim();
        if (club.Length > 0)
        {
            return club;
        }

        return profile ? ProfileLayout.BandClub : "";
    }

    /// <summary>
    /// Returns a default tuple (null data and null keys) for a null card or a card never filled.
    /// </summary>
    public static (CardData Data, List<string> Keys) DataOf(VisualElement? card) =>
        card != null && LastData.TryGetValue(card.Pointer, out var d) ? d : default;

    /// Forget who filled every card, so the next tick fills them all again.
    public static void Refresh()
    {
        // Iterates over a copy of the keys because the loop writes back into the dictionary.
        foreach (var id in Filled.Keys.ToList())
        {
            // With both times set to -10 the name counts as long settled. The next Tick then
            // refills through the "older than 1.5 s" rule and keeps -10 as the start time, so the
            // 3 s, 10 s and 30 s windows do not reopen.
            Filled[id] = (Filled[id].Name, -10, -10); // old enough for either rule
        }
    }

    /// The profile card of any of a pop-up's candidate keys, the first match.
    internal static (CardData Data, bool Edited, int Tier, string Tone, List<string> Foils)? ProfileCardOf(
        IEnumerable<string>? keys)
    {
        if (keys != null)
        {
            foreach (var k in keys)
            {
                if (!string.IsNullOrEmpty(k) && ProfileCards.TryGetValue(k, out var card))
                {
                    return card;
                }
            }
        }

        return null;
    }

    /// The look recorded for any of the keys, else the page memory's.
    internal static (int Tier, string Tone, List<string> Foils)? FieldLookOf(IEnumerable<string>? keys)
    {
        if (keys == null)
        {
            return null;
        }

        foreach (var k in keys)
        {
            if (k != null && FieldLooks.TryGetValue(k, out var look))
            {
                return look;
            }
        }

        return PageMemory.LookOf(keys);
    }

    /// <summary>
    /// Ignores null and beams already registered, so Animate moves each beam once per frame.
    /// </summary>
    internal static void AddBeam(VisualElement beam)
    {
        if (beam == null || Beams.Contains(beam))
        {
            return;
        }

        Beams.Add(beam);
    }

    /// <summary>
    /// Stops foil motions, beams and glows inside root and returns how many were removed across all
    /// three.
    /// </summary>
    internal static int StopUnder(VisualElement root) =>
        FoilMotion.StopUnder(root)
        + Beams.RemoveAll(b => Tree.IsUnder(b, root))
        + Glows.RemoveAll(g => Tree.IsUnder(g.Cell, root));

    /// <summary>
    /// Runs on the plugin's tick. It cleans up detached cards and beams, caps the caches, then
    /// handles each profile header: removes, builds or refills its card, updates the face and
    /// position, and sizes the header.
    /// </summary>
    public static void Tick()
    {
        // A null panel means the element is no longer in any panel.
        Cards.RemoveAll(c => c.panel == null);
        Beams.RemoveAll(b => b.panel == null);
        // Above 200 remembered fills, the fill, progress, data and three key caches are cleared
        // together, so every card still on screen is fully refilled and repainted on this tick.
        if (Filled.Count > 200)
        {
            Filled.Clear();
            Builds.Clear();
            LastData.Clear();
            Looks.Clear();
            CoinKeys.Clear();
            ClubKeys.Clear();
        }

        ProfileLayout.Prune();
        // Nothing is built or filled until CardParts reports ready; detached cards and beams are
        // still dropped above.
        if (!CardParts.Ready)
        {
            return;
        }

        // Each full-size player header found in the open panels gets its own card in its picture
        // frame. A header without that frame is skipped.
        foreach (var header in Panels.FindAll("report-player-full-header-max"))
        {
            var frame = Tree.ByName(header, "PersonPictureFrame");
            if (frame == null)
            {
                continue;
            }

            // Sub-pages beside the profile get no card unless the setting asks for it.
            if (!Plugin.SubPagesBesideCard.Value && SubPage(header))
            {
                // A card left over on a sub-page is taken out, and its picture is put back by
                // Remove.
                if (Tree.ByName(frame, CardName) is { } spCard)
                {
                    Remove(spCard);
                }

                if (Plugin.ProfileTiles.Value)
                {
                    ProfileLayout.Track(header);
                }

                continue;
            }

            // When the "cards for" setting excludes this player, a card left over from an earlier
            // member is removed, and with profile tiles on all tiles are removed as well.
            if (!ShowsCard(header))
            {
                if (Tree.ByName(frame, CardName) is { } strayCard)
                {
                    Remove(strayCard);
                    if (Plugin.ProfileTiles.Value)
                    {
                        ProfileLayout.RemoveAll();
                    }
                }

                continue;
            }

            // Reuses the card already in the frame or builds one. Build returns null when the
            // game's picture or its parent is missing, and the header is then retried on the next
            // tick.
            var card = Tree.ByName(frame, CardName) ?? Build(frame);
            if (card == null)
            {
                continue;
            }

            // The banner's name text identifies whom the card shows. A different text counts as a
            // new member and forces a refill.
            var text = Tree.Text(Tree.ByName(VisibleBanner(header), "text")) ?? "";
            var now = Time.unscaledTime;
            var had = Filled.TryGetValue(card.Pointer, out var prior);
            // When this name was first seen on the card. It resets to now whenever the name
            // changes.
            var since = had && prior.Name == text ? prior.Started : now;
            // True while the card's Progress has not reached ready for the same name, so Fill runs
            // every tick until the card is shown.
            var waiting = Builds.TryGetValue(card.Pointer, out var progress) && progress.ReadyAt < 0
                          && prior.Name == text;
            // A rebind since the last Tick triggers a refill in the first 30 s of a name, at most
            // once every 0.05 s.
            var rebound = BindList.Calls != _calls && now - since < 30 && now - prior.At > 0.05f;
            // The refill schedule: every tick for the first 3 s of a name, then at most every 0.4
            // s until 10 s, then every 1.5 s. Example: name first seen at 100 s and last filled at
            // 104.5 s; a tick at 105 s refills (0.5 > 0.4), and a tick at 111.4 s after a fill at
            // 110.5 s does not (0.9 < 1.5).
            if (!had || prior.Name != text || now - since < 3 || waiting || rebound
                || (now - since < 10 && now - prior.At > 0.4f) || now - prior.At > 1.5f)
            {
                // A card switching to another member asks Career.Probes to start again before the
                // fill.
                if (had && prior.Name != text)
                {
                    Career.Probes(card, true);
                }

                Fill(card, header);
                // Records the name, the fill time and the start time the next Tick's schedule
                // compares against.
                Filled[card.Pointer] = (text, now, since);
            }

            // Face and position alignment run every tick, refill or not, because pictures and
            // layout change between fills.
            Portrait(card);
            AlignPos(card);
            // Sub-pages keep the header's own height; the profile page's header grows to the card.
            if (SubPage(header))
            {
                // Only a header with an inline height is reset, and its stored height is
                // forgotten, so a later visit as a profile page measures it again.
                if (header.style.height.keyword != StyleKeyword.Null)
                {
                    header.style.height = StyleKeyword.Null;
                    header.style.minHeight = StyleKeyword.Null;
                    HeaderHeight.Remove(header.Pointer);
                }
            }
            else
            {
                Fit(header, card);
            }

            // Profile tiles follow every header that keeps a card, when the setting is on.
            if (Plugin.ProfileTiles.Value)
            {
                ProfileLayout.Track(header);
            }
        }

        // Stored after all headers, so the next Tick's rebound test compares against this tick's
        // count.
        _calls = BindList.Calls;
    }

    /// Frame by frame: each foil's drift, the badges' glow, the flash's beam.
    public static void Animate()
    {
        // Runs every frame. Other animators go first, then the badge glows, then the beams.
        FoilMotion.Frame();
        CrestEmboss.Tick();
        CardAdvanced.Tick();
        if (Glows.Count > 0)
        {
            // Glows whose sheen left its panel are dropped before animating.
            Glows.RemoveAll(g => g.Cell.panel == null);
            var g = Time.unscaledTime;
            foreach (var (cell, icon, phase, heat) in Glows)
            {
                // Breathing, not blinking.
                var s = 0.5f + 0.5f * Mathf.Sin(g * 1.9f + phase * 6.283f);
                cell.style.opacity = 0.05f + 0.30f * s * s;
                // The heat's flame licks after the breath: a second, uneven beat.
                if (heat && icon is Image flame)
                {
                    // Two sines at 7.3 and 17.9 rad/s around 0.6, clamped to 0..1, blend the flame
                    // tint from orange towards yellow.
                    var lick = Mathf.Clamp01(0.6f + 0.25f * Mathf.Sin(g * 7.3f + phase) + 0.15f * Mathf.Sin(g * 17.9f));
                    flame.tintColor = Color.Lerp(new Color(0.94f, 0.42f, 0.16f), new Color(1f, 0.8f, 0.36f), lick);
                }
            }
        }

        if (Beams.Count == 0)
        {
            return;
        }

        // The flash's beam sweeps the card in a 4.5 s cycle, easing at both ends.
        var t = (Time.unscaledTime % 4.5f) / 4.5f;
        // t runs 0..1 over 4.5 s. The beam waits left for the first half, crosses during 0.5..0.8
        // (1.35 s), and waits right for the rest. Example: t = 0.65 gives road 0.5.
        var road = t < .5f ? 0f : t > .8f ? 1f : (t - .5f) / .3f;
        // Smoothstep easing: 3r² − 2r³, so 0.5 stays 0.5 while 0.1 becomes 0.028.
        road = road * road * (3 - 2 * road);
        // Maps 0..1 to −114..313 px. Example: road 0.5 gives −114 + 0.5·427 = 99.5 px.
        var move = Mathf.Lerp(-114f, 313f, road);
        foreach (var beam in Beams)
        {
            // Detached or hidden beams keep their last position.
            if (beam.panel == null || beam.resolvedStyle.display == DisplayStyle.None)
            {
                continue;
            }

            beam.style.translate = new Translate(move, 0f);
        }
    }

    /// <summary>
    /// Returns null when the frame has no game picture or the picture has no parent. The card then
    /// takes the picture's place in that parent, and the picture moves into the card's photo slot.
    /// </summary>
    private static VisualElement? Build(VisualElement frame)
    {
        var picture = Tree.ByName(frame, "PersonPicture");
        if (picture?.hierarchy.parent is not { } column)
        {
            return null;
        }

        // Built with clicks, so the coin row opens the milestones page.
        VisualElement card = Shell(CardName, true);
        var photo = Tree.ByName(card, "jm-photo")!;

        var career = Career.Build();
        if (career != null)
        {
            card.Add(career);
        }

        // The card is inserted at the picture's own index before the picture is moved, so it takes
        // the picture's place. Remove puts the picture back at the card's index.
        var at = column.hierarchy.IndexOf(picture);
        column.hierarchy.Insert(at, card);
        photo.Add(picture);
        picture.AddToClassList("jm-card__picture");
        if (career != null)
        {
            // The career box is bound and made click-through only after the card is in the
            // header's hierarchy.
            Bind.Now(career);
            Career.IgnoreClicks(career);
        }

        Cards.Add(card);
        Plugin.Logger.LogInfo("Journeybook card placed in the player profile.");
        return card;
    }

    /// <summary>
    /// A full-size, click-through overlay with 9 px rounded corners. It starts hidden until a style
    /// shows it.
    /// </summary>
    private static VisualElement Layer(string name) => new()
    {
        name = name,
        pickingMode = PickingMode.Ignore,
        style =
        {
            position = Position.Absolute,
            right = 0,
            bottom = 0,
            left = 0,
            top = 0,
            borderTopLeftRadius = 9,
            borderTopRightRadius = 9,
            borderBottomLeftRadius = 9,
            borderBottomRightRadius = 9,
            display = DisplayStyle.None
        }
    };

    /// The card's element tree; with clicks the coin row opens FM's milestones page.
    internal static VisualElement Shell(string name, bool clicks)
    {
        // Every element the painters look up by name is created here. Children added later draw
        // over earlier ones, so the order of Add calls is the stacking order.
        var root = El(name, CardName);

        // The frame over the stock background, with a soft shadow behind it.
        root.Add(Abs("jm-shadow", -40));
        // Abs negates its argument, so the shadow sits 40 px inside the card's edges and the frame
        // 1 px inside. Both come before the inner stack so they draw beneath it.
        root.Add(Abs("jm-frame", -1));

        // The inner stack from bottom to top: paper and shade layers, lace, pattern, effects,
        // corners, ornaments, then the content rows.
        var inner = El("jm-in", "jm-card__in");
        foreach (var name2 in new[] { "jm-paper2", "jm-shade" })
        {
            inner.Add(Layer(name2));
        }

        var guil = El("jm-guil", "jm-card__guil");
        inner.Add(guil);
        inner.Add(Layer("jm-pat"));
        inner.Add(El("jm-fx", "jm-card__fx"));
        foreach (var corner in new[] { "tl", "tr", "bl", "br" })
        {
            inner.Add(El($"jm-corner-{corner}", "jm-card__corner", $"jm-card__corner--{corner}"));
        }

        inner.Add(El("jm-orn-top", "jm-card__orn", "jm-card__orn--top"));
        inner.Add(El("jm-orn-bottom", "jm-card__orn", "jm-card__orn--bottom"));

        var head = El("jm-head", "jm-card__head");
        head.Add(Lbl("jm-pos", "jm-card__pos"));
        head.Add(Lbl("jm-tier", "jm-card__tier"));
        inner.Add(head);

        var origin = El(null, "jm-card__origin");
        origin.Add(Img("jm-flag", "jm-card__flag"));
        origin.Add(Lbl("jm-nation", "jm-card__nation"));
        inner.Add(origin);

        // The card's medal rings wrap the portrait.
        var ring3 = El("jm-ring3", "jm-card__ring3");
        var ring2 = El("jm-ring2", "jm-card__ring2");
        var ring1 = El("jm-ring1", "jm-card__ring1");
        var photo = El("jm-photo", "jm-card__photo");
        ring1.Add(photo);
        ring2.Add(ring1);
        ring3.Add(ring2);
        inner.Add(ring3);

        var band = El("jm-band", "jm-card__band");
        band.Add(Lbl("jm-name", "jm-card__name"));
        band.Add(Lbl("jm-nick", "jm-card__nick"));
        inner.Add(band);

        inner.Add(El("jm-clubs", "jm-card__clubs"));

        // Four boxes: apps, goals, assists, average.
        var stats = El("jm-stats", "jm-card__stats");
        // Each stat cell pairs a value label and a caption label. Both names end in the same key,
        // which Look and Fill rely on when they build the names from the list.
        foreach (var key in new[] { "apps", "goals", "assists", "avg" })
        {
            var item = El(null, "jm-card__stat");
            item.Add(Lbl($"jm-stat-{key}", "jm-card__stat-value"));
            item.Add(Lbl($"jm-label-{key}", "jm-card__stat-label"));
            stats.Add(item);
        }
        inner.Add(stats);

        var coins = El("jm-coins", "jm-card__coins");
        inner.Add(coins);
        // Without clicks the coin row keeps the click-through picking mode El set, so it neither
        // opens a page nor shows a tooltip.
        if (clicks)
        {
            // The coin row opens FM's own milestones page.
            coins.tooltip = Plugin.German
                ? "Klick: FMs Meilensteine (Titel, Auszeichnungen) – die Karte liest sie mit"
                : "Click: FM's milestones (titles, awards) – the card reads them";
            Hover.OnClick(coins, () => FmNav.Item(Plugin.German ? "Meilensteine" : "Milestones",
                ["Milestones", "Meilensteine", "Erfolge", "Honours"], FmNav.CareerTab));
        }

        root.Add(inner);

        // Crown and badge column sit outside the inner stack, so they are not clipped by its
        // rounded paper.
        root.Add(El("jm-crown", "jm-card__crown"));
        root.Add(El("jm-badges", "jm-card__badges"));

        // Over everything: the paper's gloss and the rim-fading edges, then the flash's beam.
        var over = Abs("jm-over", 0);
        over.AddToClassList("jm-card__over");
        over.Add(Abs("jm-gloss", 0));
        over.Add(Abs("jm-edge", 0));
        var beam = El("jm-beam", "jm-card__beam");
        over.Add(beam);
        root.Add(over);
        // The beam is registered straight away. Animate skips it while Look keeps it hidden.
        Beams.Add(beam);
        return root;
    }

    /// Applies the member's card preferences (coins, foils, labels, symbols) to the data;
    /// true when the card differs from what was earned.
    internal static bool ApplyPref(CardData? data, PageMemory.CardPref? pref)
    {
        // Keeps the foils as earned before any preference filters them, on every call, even
        // without a preference.
        if (data != null)
        {
            data.EarnedFoils = data.Foils.ToList();
        }

        if (data != null && pref != null)
        {
            // A saved coin list keeps only those coins, in the saved order, at most 5. Example:
            // saved [c, a] with earned [a, b, c] gives [c, a]. With no list but the manual coin
            // setting on, the row starts empty.
            if (pref.Coins != null)
            {
                data.Coins = data.AllCoins.Where(c => pref.Coins.Contains(c.Key))
                    .OrderBy(c => pref.Coins.IndexOf(c.Key)).Take(5).ToList();
            }
            else if (CardLimits.Coins.Manual?.Value ?? false)
            {
                data.Coins = new List<CardCoin>();
            }

            // Foils the member switched off are removed.
            data.Foils = data.Foils.Where(f => !(pref.FoilsOff?.Contains(f) ?? false)).ToList();
        }

        if (data != null && pref?.Labels != null)
        {
            // Custom labels replace a coin's label, trimmed. Blank labels are ignored.
            foreach (var coin in data.AllCoins)
            {
                if (pref.Labels.TryGetValue(coin.Key, out var label) && !string.IsNullOrWhiteSpace(label))
                {
                    coin.Label = label.Trim();
                }
            }
        }

        CardCheat.Apply(data, pref);
        if (data != null)
        {
            data.Foils = CardParts.ShownFoils(data.Foils, pref);
            // The coins to keep: when the cheat mode is on, the keys parsed from its entries;
            // otherwise the picked list, else the saved list.
            var picked = CardCheat.On(pref)
                ? pref!.CheatCoins?.Select(x => CardCheat.Parse(x).Item1).ToList()
                : pref?.CoinsPicked ?? pref?.Coins;
            // Trims the coins to the coin limit. The "forced" flag is true when a saved list or
            // cheat mode says exactly which coins to show, and coin tier ranks the rest.
            data.Coins = CardLimits.Apply(CardLimits.Coins, data.Coins, c => c.Key, picked,
                pref?.Coins != null || CardCheat.On(pref), c => c.Tier);
        }

        if (data != null)
        {
            var seals = CardSeal.Sealed(pref?.DesignSeal);
            // A chosen trophy symbol is kept only if CardParts.LookFor returns that same symbol
            // given the seals. Otherwise Trophy is null and the card's default symbol applies.
            foreach (var coin in data.AllCoins.Concat(data.Coins))
            {
                coin.Trophy = pref?.Symbols != null
                              && pref.Symbols.TryGetValue(CardCheat.SharedKey(coin.Key), out var symbol)
                              && symbol != null
                              && CardParts.LookFor(symbol, CardSeal.TrophySealed(seals, symbol)) == symbol
                    ? symbol
                    : null;
            }
        }

        // True when the preferences make the card differ from what was earned. Callers then show
        // the pencil mark.
        return CardCheat.Differs(data, pref);
    }

    /// <summary>
    /// Reads everything the profile header shows about the member, decides whether the data is
    /// ready, and repaints the card. The order matters: position before reading, state before any
    /// paint, look before labels, then clubs, coins and badges.
    /// </summary>
    private static void Fill(VisualElement card, VisualElement header)
    {
        var german = Plugin.German;
        // Without a banner nothing can be read, so the card keeps its last contents.
        var banner = VisibleBanner(header);
        if (banner == null)
        {
            return;
        }

        var career = Tree.ByName(card, "jm-career");
        Career.IgnoreClicks(career);
        // Bound values are gathered from the whole panel's visual tree, not only from the header.
        var texts = Shown.Texts(header.panel?.visualTree ?? header);
        var keys = PageMemory.KeysOf(Bind.Plain(Tree.Text(Tree.ByName(banner, "text"))));
        var positions = ExpandPositions(Shown.Value(texts, "person.PositionCombinedString"));
        // The last key stands for the member in every per-member store below.
        var who = keys.LastOrDefault() ?? "";
        // Positions read now are remembered for this member. Pages without the short string reuse
        // them, and if none are remembered, the long position string is turned into codes.
        if (positions.Count > 0)
        {
            KnownPositions[who] = positions;
        }
        else if (!KnownPositions.TryGetValue(who, out positions))
        {
            positions = ExpandPositions(ShortOfLong(Shown.Value(texts, "person.PositionCombinedStringLong")
                                                    ?? Bind.Plain(Tree.Text(Tree.ByName(banner, "PositionCombinedStringLong")))
                                                    ?? ""));
        }

        var pref = PageMemory.CardPrefOf(keys);
        // The preferred position counts only if the member still has it. Example: preferred "ST
        // (C)" with positions ["AM (C)", "ST (C)"] gives "ST (C)"; preferred "D (C)" gives the
        // first, "AM (C)".
        var position = pref?.Position != null && positions.Contains(pref.Position)
            ? pref.Position : positions.FirstOrDefault();
        var data = Career.Read(career, german, keys, position, texts);
        if (data != null)
        {
            data.Positions = positions;
            data.Position = position ?? "";
        }

        var now = Time.unscaledTime;
        var progress = ProgressOf(card, who);
        var source = Career.LastSource;
        // The first time the data comes from the game's list, the seconds taken are recorded for
        // the log.
        if (source == "list" && progress.SeasonsAt < 0)
        {
            progress.SeasonsAt = now - progress.Start;
        }

        if (progress.StonesAt < 0 && Career.MilestonesKnown(who, keys))
        {
            progress.StonesAt = now - progress.Start;
        }

        // FM's lists have settled when the card's data stays the same for a moment.
        var settled = false;
        if (data != null && Career.LastFresh)
        {
            var sig = Fingerprint(data);
            if (sig != progress.Sig)
            {
                progress.Sig = sig;
                progress.SigAt = now;
            }
            else
            {
                settled = now - progress.SigAt >= 0.4f;
            }
        }

        // A remembered snapshot is looked up only while the live data has not settled.
        var snap = settled ? null : PageMemory.SnapOf(keys, position ?? "");
        string state;
        // States by priority: settled live data, then a remembered snapshot, then remembered
        // career plus known milestones, then a timeout after WaitMax, else waiting.
        if (settled)
        {
            state = "done";
            if (!progress.Confirmed)
            {
                progress.Confirmed = true;
                // The stored snapshot is compared with the settled fingerprint before being
                // overwritten, which gives the log's "new", "as remembered" or "changed".
                var before = PageMemory.SnapOf(keys, position ?? "");
                var verdict = before == null ? "new" : Fingerprint(before) == progress.Sig ? "as remembered" : "changed";
                PageMemory.RememberSnap(keys, data, position ?? "");
                Plugin.Logger.LogInfo(
                    $"Card {who}: confirmed from FM's lists after {now - progress.Start:0.0} s (seasons {Secs(progress.SeasonsAt)}, milestones {Secs(progress.StonesAt)}) – {verdict}.");
            }
        }
        else if (snap != null)
        {
            // Until the lists settle, the remembered snapshot stands in for the live data, with
            // the positions read now.
            data = snap;
            data.Positions = positions;
            data.Position = position ?? "";
            state = "remembered card";
        }
        else if (data != null && source == "memory" && Career.MilestonesKnown(who, keys))
        {
            state = "remembered career";
        }
        else if (now - progress.Start > WaitMax)
        {
            state = "timeout (" + (source.Length > 0 ? source : "nothing") + ")";
        }
        else
        {
            state = "waiting";
        }

        // Every state except "waiting" shows the card. ReadyAt is set once per member, so the
        // "shown after" line is logged once.
        var ready = state != "waiting";
        if (ready && progress.ReadyAt < 0)
        {
            progress.ReadyAt = now - progress.Start;
            Plugin.Logger.LogInfo(
                $"Card {who}: shown after {progress.ReadyAt:0.0} s – {state} (seasons {Secs(progress.SeasonsAt)}, milestones {Secs(progress.StonesAt)}).");
        }

        progress.State = state;
        LastData[card.Pointer] = (data!, keys);
        var edited = ApplyPref(data, pref);
        var design = CardDesigns.Apply(pref, ProfileLayout.BandClub);
        (Color, Color)? clubColours = null;
        // Club colours are read only when the design uses club paper, a club ink or an advanced
        // part tied to the club.
        if (design?.Paper == "club" || (design?.Ink?.Contains("club") ?? false) || CardAdvanced.UsesClub(design))
        {
            clubColours = ClubColours.ProfilePair(header.panel?.visualTree ?? header);
            if (clubColours.HasValue)
            {
                var colours = new List<string>
                {
                    "#" + ColorUtility.ToHtmlStringRGB(clubColours.Value.Item1),
                    "#" + ColorUtility.ToHtmlStringRGB(clubColours.Value.Item2)
                };
                // The colours are saved into the member's preference, created if there is none,
                // and written again only when they changed.
                if (pref == null)
                {
                    pref = new PageMemory.CardPref();
                    PageMemory.SetCardPref(keys, pref);
                }

                if (pref.ClubColours == null || !pref.ClubColours.SequenceEqual(colours))
                {
                    pref.ClubColours = colours;
                    PageMemory.SetCardPref(keys, pref);
                }

                design!.ClubColours = colours;
            }
        }

        CardStyles.Choose(card, design, clubColours);
        // Clamped to 0..4 because it indexes the tier names and CardParts.Tiers.
        var tier = Math.Clamp(data?.Tier ?? 0, 0, 4);
        // Only "sand" or "slate" ever reach Look: the design's tone when it is one of them, else
        // the setting, else slate.
        var tone = design?.Tone is "sand" or "slate" ? design.Tone
            : Plugin.CardTone.Value == "sand" ? "sand" : "slate";
        if (data != null)
        {
            data.Tone = tone;
        }

        var foils = data?.Foils ?? new List<string>();
        // Only ready data is recorded, under every non-empty key. Copies of the foil list are
        // stored so later changes to the data's list do not alter what pop-ups read.
        if (data != null && ready)
        {
            foreach (var key in keys)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    FieldLooks[key] = (tier, tone, foils.ToList());
                    ProfileCards[key] = (data, edited, tier, tone, foils.ToList());
                }
            }

            var personId = CardPersonId(card);
            PitchFaces.NoteTier(personId, tier);
            // The look is also remembered under "id:" plus the person id when one is bound, so
            // lookups by id find it.
            PageMemory.RememberLook(personId.Length > 0 ? keys.Append("id:" + personId) : keys, tier, tone, foils);
            CardSeal.Note(keys, pref, personId);
        }

        // Before the card is ready it wears the remembered look, or plain tier 0 with no foils,
        // instead of half-read data.
        if (ready)
        {
            Look(card, tier, tone, foils, pref?.FoilColour);
        }
        else
        {
            (int Tier, string Tone, List<string> Foils)? remembered = PageMemory.LookOf(keys);
            Look(card, Math.Clamp(remembered?.Tier ?? 0, 0, 4), tone, remembered?.Foils ?? new List<string>(),
                pref?.FoilColour);
        }

        ShowLate(card, ready);
        Set(card, "jm-name", CardAdvanced.Name(card, Bind.Plain(Tree.Text(Tree.ByName(banner, "text")))));
        var mine = data?.MineSeasons ?? 0;
        // Seasons under you and his current club decide the ex-player line. The current club falls
        // back to the band's club when not bound.
        var exPlayer = Career.ExPlayer(mine, HisClub(ProfileLayout.ProbeFirst(["person.Club.Name"]), true));
        if (mine > 0)
        {
            // Any season under you records the member for the "mine and ex" card setting.
            MyPlayers.Add(keys);
        }

        Set(card, "jm-nick", !exPlayer ? ""
            : german ? $"EX-SPIELER · {mine} {(mine == 1 ? "SAISON" : "SAISONS")} UNTER DIR"
            : $"EX-PLAYER · {mine} {(mine == 1 ? "SEASON" : "SEASONS")} UNDER YOU");
        if (Tree.ByName(card, "jm-nick") is { } nick)
        {
            nick.style.display = exPlayer ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // Tier word in upper case, plus a pencil when edited. Example: tier 3 edited in English
        // gives "GOLD ✎"; tier 0 edited gives "✎".
        Set(card, "jm-tier",
            (tier > 0 ? (german ? TierDe : TierEn)[tier].ToUpperInvariant() : "")
            + (edited ? (tier > 0 ? " " : "") + "✎" : ""));
        Set(card, "jm-pos", position ?? "", true);
        var pos = Tree.ByName(card, "jm-pos");
        // Longer position texts get smaller type: "ST (C)" has 6 characters, so it is long but not
        // longer.
        pos?.EnableInClassList("jm-card__pos--long", (position ?? "").Length > 4);
        pos?.EnableInClassList("jm-card__pos--longer", (position ?? "").Length > 7);
        if (pos != null)
        {
            pos.tooltip = positions.Count > 1 ? (german ? "Positionen: " : "Positions: ") + string.Join(", ", positions) : "";
        }

        // The banner's flag picture goes in first. FullFlag then puts the game's own nation image
        // in its place when a nation id is bound.
        Flag(card, Shown.Picture(Tree.ByName(banner, "NationLink")));
        FullFlag(card);
        AlignPos(card);
        Set(card, "jm-nation", Bind.Plain(Tree.FirstText(Tree.ByClass(banner, "nation-cell-medium-override"))));
        var nation = Shown.Value(texts, "person.Nation.Name") ?? Shown.Value(texts, "person.NationName");
        Tree.ByName(card, "jm-flag")!.tooltip = nation ?? "";

        Set(card, "jm-stat-apps", (data?.Apps ?? 0).ToString(), true);
        // A dash means the total isn't kept for earlier seasons and nothing has been counted; a
        // known zero still shows "0".
        Set(card, "jm-stat-goals", data is { GoalsKnown: false, Goals: 0 } ? "–" : (data?.Goals ?? 0).ToString(), true);
        Set(card, "jm-stat-assists", data is { AssistsKnown: false, Assists: 0 } ? "–" : (data?.Assists ?? 0).ToString(), true);
        Set(card, "jm-stat-avg", data?.Avg ?? "–", true);
        Set(card, "jm-label-apps", german ? "SPIELE" : "APPS", true);
        // For keepers the goals box holds clean sheets, and its caption and tooltip say so.
        Set(card, "jm-label-goals", data is { Keeper: true } ? (german ? "ZU NULL" : "CLEAN SH.") : (german ? "TORE" : "GOALS"), true);
        Set(card, "jm-label-assists", german ? "VORL." : "AST.", true);
        Set(card, "jm-label-avg", german ? "Ø NOTE" : "AVG.", true);
        var keeper = data?.Keeper ?? false;
        TipOf(card, "jm-stat-apps", german ? "Spiele in der Karriere" : "Career appearances");
        var fm = german ? "\nFMs Datenbank führt das für frühere Saisons nicht – es zählt ab Spielstart."
            : "\nFM's database does not keep this for earlier seasons – it counts from the game's start.";
        TipOf(card, "jm-stat-goals",
            (keeper ? (german ? "Spiele zu null in der Karriere" : "Career clean sheets")
                : (german ? "Tore in der Karriere" : "Career goals")) + (data is { GoalsKnown: false } ? fm : ""));
        TipOf(card, "jm-stat-assists",
            (german ? "Vorlagen in der Karriere" : "Career assists") + (data is { AssistsKnown: false } ? fm : ""));
        TipOf(card, "jm-stat-avg", german ? "Durchschnittsnote in der Karriere" : "Career average rating");
        if (Tree.ByName(card, "jm-tier") is { } tierLabel)
        {
            tierLabel.tooltip = tier == 0 ? "" : german
                ? $"Kartenstufe {TierDe[tier]}: mindestens drei Abzeichen in {TierDe[tier]} oder besser"
                : $"Card tier {TierEn[tier]}: at least three badges at {TierEn[tier]} or better";
        }

        // Passing null lets Clubs fall back to the profile band's club when the data lists none.
        Clubs(card, data, null, true);
        Coins(card, data, tone, tier);
        // The profile card reads badges through ProfileLayout's probe (probe null) and from the
        // member's last five matches.
        FormBadges(card, LastFive.Of(who), data?.Keeper ?? false,
            CardCheat.On(pref) ? pref!.CheatBadges : null, pref?.BadgesOff, null, null, pref?.BadgesPicked);
        // Only a shown card goes to the showcase, and only settled data goes to CardUpgrade, which
        // also counts a tier override as an edit.
        if (ready)
        {
            Showcase.Note(card, Bind.Plain(Tree.Text(Tree.ByName(banner, "text"))), keys, positions, data, edited,
                tier, tone, foils);
        }

        if (progress.State == "done")
        {
            CardUpgrade.Note(card, Bind.Plain(Tree.Text(Tree.ByName(banner, "text"))), keys, positions, data,
                edited || (pref?.Tier.HasValue ?? false), tier, tone, foils,
                HisClub(ProfileLayout.ProbeFirst(["person.Club.Name"]), true));
        }
    }

    /// <summary>
    /// Negative times print as a dash. Example: 2.345 prints "2.3 s" with a dot in every culture.
    /// </summary>
    private static string Secs(float t) => t < 0 ? "–" : t.ToString("0.0", CultureInfo.InvariantCulture) + " s";

    /// Fills a pop-up card from the caller's probe (the row's own bindings), the profile card
    /// when one was filled this run, or the page memory.
    internal static void FillPopup(VisualElement card, string name, List<string> keys, List<string> positions,
        string? club, string? nationCode, Func<string[], string?> probe, Texture? photo,
        (CardData Data, bool Edited, int Tier, string Tone, List<string> Foils)? shown = null,
        List<(string Kind, string Glyph, string Medal, string Tip)>? form = null,
        PageMemory.CardPref? prefIfNone = null, Pic? still = null)
    {
        // Drops commas and dots, then takes the first run of digits. Example: "1,234" gives 1234,
        // "12 (3)" gives 12, and null or no digits give 0.
        int Num(string? v)
        {
            var m = Regex.Match((v ?? "").Replace(",", "").Replace(".", ""), @"\d+");
            return m.Success && int.TryParse(m.Value, out var n) ? n : 0;
        }

        // Asks the caller's probe for the first path that has a value, "" when none.
        string Read(params string[] paths) => probe(paths) ?? "";

        var german = Plugin.German;
        // The member's saved preference wins. The caller's preference applies only when none is
        // saved.
        var pref = PageMemory.CardPrefOf(keys) ?? prefIfNone;
        var position = pref?.Position != null && positions.Contains(pref.Position)
            ? pref.Position : positions.FirstOrDefault() ?? "";
        // Data source order: the card the caller passes, then a profile card filled this run for
        // any key. Only when neither exists is a card built from the probe and page memory.
        var shownCard = shown ?? ProfileCardOf(keys);
        var data = shownCard?.Data;
        var edited = shownCard?.Edited ?? false;
        int tier;
        string tone;
        List<string> foils;
        if (data != null)
        {
            // A profile card keeps the position it was filled with.
            position = data.Position is { Length: > 0 } own ? own : position;
            tier = shownCard.Value.Tier;
            tone = shownCard.Value.Tone;
            foils = shownCard.Value.Foils;
            CardFrom = "Profilkarte";
        }
        else
        {
            var milestones = PageMemory.MilestonesOf(keys);
            var fmSummary = Bind.Plain(Read("person.CareerMilestonesSummary.MostSignificantMilestoneString")) ?? "";
            // Without remembered milestones, the game's single most significant milestone stands
            // in as one entry.
            if ((milestones == null || milestones.Count == 0) && fmSummary.Trim().Length > 0)
            {
                milestones = [fmSummary.Trim() + "|"];
            }

            var fmPos = (Bind.Plain(Read("person.BestPositionShortString")) ?? "").Trim();
            // Appearances are the larger of club and league totals. With none, no totals card is
            // built.
            var apps = Math.Max(Num(Read("person.TotalCareerClubAppearances")), Num(Read("person.TotalCareerLeagueAppearances")));
            var fmCard = apps <= 0
                ? null
                : Career.Quick(apps,
                    Math.Max(Num(Read("person.TotalCareerClubGoals")), Num(Read("person.TotalCareerLeagueGoals"))),
                    Num(Read("person.TotalCareerLeagueCleanSheets")),
                    fmPos.ToUpperInvariant().StartsWith("GK") || fmPos.ToUpperInvariant().StartsWith("TW"),
                    Num(Read("person.TotalCareerLeagueAssists")),
                    Num(Read("person.TotalCareerLeaguePlayerOfTheMatchAwards")),
                    Num(Read("person.PlayerCareerClubCount")),
                    fmPos.Length > 0 ? fmPos : position, german, milestones, keys);

            // A remembered career wins when it has rows. If it has fewer appearances than the
            // game's totals, the totals replace tier, coins, foils and counts, while its seasons
            // and clubs stay. Example: rows with 120 appearances against totals of 180 use the
            // totals.
            var row = PageMemory.CareerOf(keys);
            if (row is { Rows.Count: > 0 })
            {
                data = Career.Full(row.Rows, row.Keeper, position, german, milestones, keys);
                CardFrom = "gemerkte Karriere";
                if (fmCard != null && data.Apps < fmCard.Apps)
                {
                    // The remembered career lags FM's own totals: the totals win.
                    data.Tier = fmCard.Tier;
                    data.Coins = fmCard.Coins;
                    data.AllCoins = fmCard.AllCoins;
                    data.Foils = fmCard.Foils;
                    data.EarnedFoils = fmCard.EarnedFoils;
                    data.Apps = fmCard.Apps;
                    data.Goals = fmCard.Goals;
                    data.Assists = fmCard.Assists;
                    data.GoalsKnown = data.AssistsKnown = true;
                    CardFrom = $"FMs Summen (gemerkte Karriere {data.Seasons} Saisons, zu wenige Spiele)";
                }
            }
            else if (fmCard != null)
            {
                data = fmCard;
                // A totals-only card has no clubs, so Clubs shows the caller's club instead.
                data.Clubs = [];
                CardFrom = "FMs Summen";
            }
            else
            {
                CardFrom = "nichts";
            }

            if (data != null)
            {
                data.Positions = positions;
                data.Position = position;
            }

            edited = ApplyPref(data, pref);
            (int Tier, string Tone, List<string> Foils)? look = PageMemory.LookOf(keys);
            // Tier comes from the data, else the remembered look, else 0, clamped to 0..4.
            tier = Math.Clamp(data?.Tier ?? look?.Tier ?? 0, 0, 4);
            var design = CardDesigns.Apply(pref, club);
            // Tone order: the design's own tone, then the setting when the design has its own
            // style, then the remembered look's tone, then the setting.
            tone = design?.Tone is "sand" or "slate" ? design.Tone
                : CardDesigns.HasOwn(design) ? Plugin.CardTone.Value == "sand" ? "sand" : "slate"
                : look?.Tone is "sand" or "slate" ? look.Value.Tone
                : Plugin.CardTone.Value == "sand" ? "sand" : "slate";
            if (data != null)
            {
                data.Tone = tone;
            }

            foils = data?.Foils ?? look?.Foils ?? new List<string>();
            // Unless the member edited the card, the remembered profile look sets tier and foils,
            // with the foils still filtered by the member's preferences.
            if (look != null && !edited)
            {
                // The remembered look wins over the path data.
                tier = Math.Clamp(look.Value.Tier, 0, 4);
                foils = CardParts.ShownFoils(look.Value.Foils, pref);
                if (data != null)
                {
                    data.Tier = tier;
                    data.Foils = foils;
                }

                CardFrom += " · Stufe und Foils wie die Profilkarte";
            }
        }

        // Pop-ups pick their style without club colours, and the design is built from the caller's
        // club.
        CardStyles.Choose(card, CardDesigns.Apply(pref, club), null);
        Look(card, tier, tone, foils, pref?.FoilColour);
        Set(card, "jm-name", CardAdvanced.Name(card, name));
        Set(card, "jm-tier",
            (tier > 0 ? (german ? TierDe : TierEn)[tier].ToUpperInvariant() : "")
            + (edited ? (tier > 0 ? " " : "") + "✎" : ""));
        Set(card, "jm-pos", position, true);
        var pp = Tree.ByName(card, "jm-pos");
        if (pp != null)
        {
            pp.EnableInClassList("jm-card__pos--long", position.Length > 4);
            pp.EnableInClassList("jm-card__pos--longer", position.Length > 7);
        }

        // The man's nationality (the caller's probe, like every value here).
        Set(card, "jm-nation", nationCode ?? "");
        // The nation id comes from the caller's probe, as every value here does.
        FullFlag(card, Read("person.Nation.UniqueId"));
        AlignPos(card);

        // Without data, keeper status follows the position prefix, GK or TW in either case.
        var keeper = data?.Keeper ?? (position.StartsWith("GK", StringComparison.OrdinalIgnoreCase)
                                      || position.StartsWith("TW", StringComparison.OrdinalIgnoreCase));
        // Without data, each stat is read straight from the probe, clean sheets in place of goals
        // for keepers.
        var apps2 = data?.Apps ?? Math.Max(Num(Read("person.TotalCareerClubAppearances")),
            Num(Read("person.TotalCareerLeagueAppearances")));
        var goals = data?.Goals ?? (keeper
            ? Num(Read("person.TotalCareerLeagueCleanSheets"))
            : Math.Max(Num(Read("person.TotalCareerClubGoals")), Num(Read("person.TotalCareerLeagueGoals"))));
        var assists = data?.Assists ?? Num(Read("person.TotalCareerLeagueAssists"));
        Set(card, "jm-stat-apps", apps2.ToString(), true);
        Set(card, "jm-stat-goals", data is { GoalsKnown: false, Goals: 0 } ? "–" : goals.ToString(), true);
        Set(card, "jm-stat-assists", data is { AssistsKnown: false, Assists: 0 } ? "–" : assists.ToString(), true);
        Set(card, "jm-stat-avg", data?.Avg ?? "–", true);
        Set(card, "jm-label-apps", german ? "SPIELE" : "APPS", true);
        Set(card, "jm-label-goals", keeper ? (german ? "ZU NULL" : "CLEAN SH.") : (german ? "TORE" : "GOALS"), true);
        Set(card, "jm-label-assists", german ? "VORL." : "AST.", true);
        Set(card, "jm-label-avg", german ? "Ø NOTE" : "AVG.", true);

        var mine = data?.MineSeasons ?? 0;
        // The ex-player line appears only when a profile card exists for him.
        var exPlayer = shownCard.HasValue && Career.ExPlayer(mine, HisClub(Read("person.Club.Name"), false));
        Set(card, "jm-nick", !exPlayer ? ""
            : german ? $"EX-SPIELER · {mine} {(mine == 1 ? "SAISON" : "SAISONS")} UNTER DIR"
            : $"EX-PLAYER · {mine} {(mine == 1 ? "SEASON" : "SEASONS")} UNDER YOU");
        if (Tree.ByName(card, "jm-nick") is { } nick)
        {
            nick.style.display = exPlayer ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // An empty string rather than null keeps the profile band's club out of a pop-up with no
        // club.
        Clubs(card, data, club ?? "", false);
        Coins(card, data, tone, tier);
        var who = keys.LastOrDefault() ?? "";
        // Badges passed by the caller win. The last five matches are used only when none are
        // given.
        FormBadges(card, form != null ? null : LastFive.Of(who), keeper,
            CardCheat.On(pref) ? pref!.CheatBadges : null, pref?.BadgesOff,
            Read, form, pref?.BadgesPicked);

        // The pop-up photo image is created once per slot and then reused.
        if (Tree.ByName(card, "jm-photo") is { } slot)
        {
            var image = Tree.ByName(slot, "jm-photo-popup")?.TryCast<Image>();
            if (image == null)
            {
                image = Img("jm-photo-popup", "jm-card__picture");
                image.scaleMode = ScaleMode.ScaleAndCrop;
                image.style.position = Position.Absolute;
                image.style.left = image.style.top = image.style.right = image.style.bottom = 0;
                slot.Add(image);
            }

            if (image.image != photo)
            {
                image.image = photo;
            }

            // Without a photo, the still stands in, inset and faded.
            var fallback = still != null && photo == null ? still : null;
            if (image.sprite != fallback?.Sprite)
            {
                image.sprite = fallback?.Sprite;
            }

            if (image.vectorImage != fallback?.Vector)
            {
                image.vectorImage = fallback?.Vector;
            }

            // A still that is a texture replaces the image set above.
            if (fallback != null && fallback.Texture != null && image.image != fallback.Texture)
            {
                image.image = fallback.Texture;
            }

            image.scaleMode = fallback != null ? ScaleMode.ScaleToFit : ScaleMode.ScaleAndCrop;
            // A still is inset 14 px at top and sides, touches the bottom, and is drawn at 55 %
            // opacity. The offsets are rewritten only when the top offset is off by more than 0.1
            // px.
            var inset = fallback != null ? 14f : 0f;
            if (Math.Abs(image.style.top.value.value - inset) > 0.1f)
            {
                image.style.top = image.style.left = image.style.right = inset;
                image.style.bottom = 0;
            }

            image.style.opacity = fallback != null ? 0.55f : 1f;
        }
    }

    /// <summary>
    /// Returns the stored list itself, or a new empty list for a null card or one without badges.
    /// </summary>
    internal static List<(string Kind, string Glyph, string Medal, string Tip)> FormOf(VisualElement? card) =>
        card != null && EarnedForm.TryGetValue(card.Pointer, out var form) ? form : new();

    /// The form badges beside the card: league and team honours, captaincy, and the last
    /// five matches' runs.
    private static void FormBadges(VisualElement card, LastFive.Data? lastFive, bool keeper,
        List<string>? cheat = null, List<string>? off = null, Func<string[], string>? probe = null,
        List<(string Kind, string Glyph, string Medal, string Tip)>? given = null, List<string>? picked = null)
    {
        // Without a probe, values come from ProfileLayout's probe of the profile page.
        string Read(params string[] paths) => probe == null ? ProfileLayout.ProbeFirst(paths) : probe(paths) ?? "";
        bool True(string v) => string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);

        var german = Plugin.German;
        var badges = new List<(string Kind, string Glyph, string Medal, string Tip)>();
        if (given != null)
        {
            badges.AddRange(given);
        }
        else
        {
            var me = Read("person.UniqueId");
            // Ids match only when both are non-empty, so a missing id never grants a badge.
            bool Same(string id) => me.Length > 0 && id.Length > 0 && id == me;

            var topStat = Read("person.Club.Division.PlayerTopStats.ShortString");
            // League top scorer when the division's leading player is him and its stat text is
            // empty or mentions goals ("goal" or "tor").
            if (Same(Read("person.Club.Division.PlayerTopStats.Player.UniqueId"))
                && (topStat.Length == 0 || topStat.IndexOf("goal", StringComparison.OrdinalIgnoreCase) >= 0
                                        || topStat.IndexOf("tor", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                badges.Add(("leaguescorer", "trophy", "e",
                    german ? "Torjäger der Liga: führt die Torschützenliste an" : "League top scorer: leads the scoring chart"));
            }

            // Captain and vice-captain exclude each other, and captain is checked first.
            if (True(Read("person.IsCaptain")) || Same(Read("person.Club.MainTeam.Captain.UniqueId")))
            {
                badges.Add(("captain", "armband", "g", german ? "Kapitän der Mannschaft" : "Club captain"));
            }
            else if (True(Read("person.IsViceCaptain")) || Same(Read("person.Club.MainTeam.ViceCaptain.UniqueId")))
            {
                badges.Add(("vice", "armband", "s", german ? "Vizekapitän der Mannschaft" : "Vice-captain"));
            }

            if (lastFive != null)
            {
                // Fire and assist need only 5 goals or assists in the matches read. Wall and star
                // also need at least 5 matches.
                var n = lastFive.Matches.Count;
                if (lastFive.GoalsKnown && lastFive.Goals >= 5)
                {
                    badges.Add(("fire", "bolt", "g", german
                        ? $"Heißer Lauf: {lastFive.Goals} Tore in den letzten {n} Spielen"
                        : $"On fire: {lastFive.Goals} goals in the last {n} matches"));
                }

                if (lastFive.AssistsKnown && lastFive.Assists >= 5)
                {
                    badges.Add(("assist", "bootpass", "g", german
                        ? $"Vorlagengeber: {lastFive.Assists} Vorlagen in den letzten {n} Spielen"
                        : $"Provider: {lastFive.Assists} assists in the last {n} matches"));
                }

                if (keeper && n >= 5 && lastFive.CleanKnown && lastFive.CleanSheets >= 5)
                {
                    badges.Add(("wall", "wall", "g", german
                        ? $"Die Mauer: {lastFive.CleanSheets} Spiele ohne Gegentor in Folge"
                        : $"Brick wall: {lastFive.CleanSheets} clean sheets in a row"));
                }

                if (n >= 5 && lastFive.Average >= 7.5)
                {
                    // Example: an average of 7.6 prints as "7.60" in every culture.
                    var average = lastFive.Average.ToString("0.00", CultureInfo.InvariantCulture);
                    badges.Add(("star", "star", "g", german
                        ? $"Glanzform: Ø {average} in den letzten {n} Spielen"
                        : $"Star form: average {average} in the last {n} matches"));
                }
            }

            var goals = Read("person.Club.MainTeam.TopGoalscorerPlayer.StatValue");
            // The team scorer badge is skipped when he already leads the league.
            if (Same(Read("person.Club.MainTeam.TopGoalscorerPlayer.Player.UniqueId"))
                && !badges.Any(b => b.Kind == "leaguescorer"))
            {
                badges.Add(("teamscorer", "ball", "s",
                    (german ? "Bester Torschütze des Teams" : "Team's top scorer") + (goals.Length > 0 ? " (" + goals + ")" : "")));
            }

            var assists = Read("person.Club.MainTeam.MostAssistsPlayer.StatValue");
            if (Same(Read("person.Club.MainTeam.MostAssistsPlayer.Player.UniqueId")))
            {
                badges.Add(("teamassists", "pass", "s",
                    (german ? "Bester Vorlagengeber des Teams" : "Team's top provider") + (assists.Length > 0 ? " (" + assists + ")" : "")));
            }

            var rating = Read("person.Club.MainTeam.HighestAverageRatingPlayer.StatValue");
            // A comma decimal is accepted and re-printed with two decimals. Example: "7,4" becomes
            // "7.40". Unparsable text is shown as read.
            if (double.TryParse(rating.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var r))
            {
                rating = r.ToString("0.00", CultureInfo.InvariantCulture);
            }

            if (Same(Read("person.Club.MainTeam.HighestAverageRatingPlayer.Player.UniqueId")))
            {
                badges.Add(("teamrating", "chart", "s", german
                    ? "Notenbester des Teams" + (rating.Length > 0 ? " (Ø " + rating + ")" : "")
                    : "Team's top rated" + (rating.Length > 0 ? " (avg " + rating + ")" : "")));
            }
        }

        // The earned list is stored before filtering. When the store passes 50 cards it is
        // emptied, including this card's entry.
        EarnedForm[card.Pointer] = badges.ToList();
        if (EarnedForm.Count > 50)
        {
            EarnedForm.Clear();
        }

        if (off != null && off.Count > 0)
        {
            // Badges the member switched off are removed.
            badges.RemoveAll(b => off.Contains(b.Kind));
        }

        var cheated = false;
        if (cheat != null && cheat.Count > 0)
        {
            var defs = CardStyles.FormBadges;
            int Rank(string kind)
            {
                // Position in the badge definitions. Kinds not defined rank 99, so they go last.
                var i = defs.ToList().FindIndex(x => x.Item1 == kind);
                return i >= 0 ? i : 99;
            }

            foreach (var kind in cheat)
            {
                // A badge already earned is not added twice.
                if (badges.Any(b => b.Kind == kind))
                {
                    continue;
                }

                var def = defs.FirstOrDefault(x => x.Item1 == kind);
                if (def.Item1 != null)
                {
                    // A cheat badge uses the definition's glyph and medal and its tip in the
                    // current language, marked with a pencil.
                    badges.Add((kind, def.Item4, def.Item5, (german ? def.Item2 : def.Item3) + " ✎"));
                    cheated = true;
                }
            }

            if (cheated)
            {
                badges = badges.OrderBy(b => Rank(b.Kind)).ToList();
            }
        }

        // Trims the list to the badge limit, keeping picked and cheat kinds first and ranking the
        // rest by medal tier.
        badges = CardLimits.Apply(CardLimits.Badges, badges, b => b.Kind,
            (picked ?? new List<string>()).Concat(cheat ?? new List<string>()), false,
            b => CardLimits.TierOf(b.Medal));
        // A cheat badge that survives the limit adds a pencil to the tier label when the label
        // lacks one.
        if (cheated && badges.Any(b => b.Tip.EndsWith("✎"))
                    && Tree.ByName(card, "jm-tier")?.TryCast<Label>() is { } tierLabel
                    && !tierLabel.text.Contains("✎"))
        {
            Set(card, "jm-tier", tierLabel.text + (tierLabel.text.Length > 0 ? " " : "") + "✎");
        }

        // Language, rim style, kinds and tips form the key. An unchanged key keeps the existing
        // column.
        var key = german + "|" + CardStyles.Of(card).Rim + "|" + string.Join("|", badges.Select(b => b.Kind + b.Tip));
        if (BadgeKeys.TryGetValue(card.Pointer, out var last) && last == key)
        {
            return;
        }

        BadgeKeys[card.Pointer] = key;
        var column = Tree.ByName(card, "jm-badges");
        if (column == null)
        {
            return;
        }

        // Glows under this column are dropped before it is cleared, so Animate never drives
        // removed sheens.
        Glows.RemoveAll(g => g.Cell.panel == null || IsIn(g.Cell, column));
        column.Clear();
        for (var i = 0; i < badges.Count; i++)
        {
            var (kind, glyph, medal, tip) = badges[i];
            var badge = El(null, "jm-fb", "jm-fb--" + kind);
            badge.pickingMode = PickingMode.Position;
            badge.tooltip = tip;
            var rim = El(null, "jm-fb__rim");
            var medalTex = CardParts.Tex("medal-" + medal);
            // The medal texture when there is one, else the rim texture for that medal from the
            // card's style.
            Background(rim, medalTex ?? CardStyles.RimTex(card, medal), 0);
            var icon = CardParts.Tex("icon-" + glyph) ?? CardParts.Tex("icon-star");
            // With a medal texture and ink, a wash copy of the glyph sits behind the front glyph
            // at 8 px from the left and 9 px from the top.
            if (medalTex != null && MedalInk.TryGetValue(medal, out var ink))
            {
                var back = Img(null, "jm-fb__icon");
                back.image = icon;
                back.tintColor = ink.Back;
                back.style.position = Position.Absolute;
                back.style.left = 8;
                back.style.top = 9;
                rim.Add(back);
            }

            var front = Img(null, "jm-fb__icon");
            front.image = icon;
            front.tintColor = medalTex != null && MedalInk.TryGetValue(medal, out var fore)
                ? fore.Fore
                : CardStyles.SymbolInk(CardStyles.Of(card).Rim, medal);
            rim.Add(front);
            var sheen = El(null, "jm-fb__sheen");
            rim.Add(sheen);
            badge.Add(rim);
            column.Add(badge);
            // Only form-run badges glow. Each is offset by 0.37 of a cycle from the one before,
            // and only fire gets the flame tint.
            if (kind is "fire" or "assist" or "wall" or "star")
            {
                Glows.Add((sheen, front, i * 0.37f, kind == "fire"));
            }
        }

        if (badges.Count > 0 && Plugin.Verbose)
        {
            Plugin.Logger.LogInfo("Card: badges " + string.Join(", ", badges.Select(b => b.Kind)));
        }
    }

    /// <summary>
    /// Walks up from e through its parents, comparing native pointers as the per-card stores do. e
    /// itself counts as inside.
    /// </summary>
    private static bool IsIn(VisualElement? e, VisualElement root)
    {
        for (var x = e; x != null; x = x.hierarchy.parent)
        {
            if (x.Pointer == root.Pointer)
            {
                return true;
            }
        }

        return false;
    }

    /// The card's look: frame, paper, foils, ornaments and inks for a tier and tone.
    private static void Look(VisualElement card, int tier, string tone, List<string> foils, string? strikeChoice = null)
    {
        var strike = CardFoils.StrikeColour(tier, strikeChoice);
        var key = tier + "|" + tone + "|" + string.Join(",", foils) + "|" + strike + "|" + CardStyles.KeyOf(card);
        if (Looks.TryGetValue(card.Pointer, out var last) && last == key)
        {
            return;
        }

        Looks[card.Pointer] = key;
        // Tier names the metal whose textures, colours and padding are used. Tier 0 uses the first
        // entry of CardParts.Tiers.
        var metalName = CardParts.Tiers[tier];
        var metal = CardParts.Metal(metalName);
        var paper = CardParts.Tone(tone);
        var pad = CardParts.Pad(metalName);
        card.style.paddingLeft = card.style.paddingRight = card.style.paddingTop = card.style.paddingBottom = pad;
        // A foil's frame or shadow replaces the metal's when CardFoils has one. The numbers are
        // nine-slice borders in texture pixels.
        Background(Tree.ByName(card, "jm-frame"), CardFoils.Frame(foils, strike) ?? CardParts.Tex("frame-" + metalName), 34);
        var shadow = Tree.ByName(card, "jm-shadow");
        Background(shadow, CardFoils.Shadow(foils, strike) ?? CardParts.Tex("shadow-" + metalName), 108);
        Background(Tree.ByName(card, "jm-in"), CardParts.Tex("stock-" + tone + "-" + metalName), 28);
        var guil = Tree.ByName(card, "jm-guil");
        // Lace appears from tier 2, and its height is half the texture's pixel height.
        var lace = tier >= 2 ? CardParts.Tex("guil-" + tone + "-" + metalName) : null;
        Background(guil, lace, 0);
        if (lace != null)
        {
            guil!.style.height = lace.height / 2f;
        }

        Show(guil, lace != null);
        CardFoils.Fill(Tree.ByName(card, "jm-fx"), Tree.ByName(card, "jm-over"), shadow, tone, foils, strike);
        // Gloss appears only with more than one foil.
        Background(Tree.ByName(card, "jm-gloss"), foils.Count > 1 ? CardParts.Tex("gloss") : null, 0);
        var edge = Tree.ByName(card, "jm-edge");
        Background(edge, foils.Contains("critical") ? CardParts.Tex("edge-critical") : null, 116);
        // The critical edge is also handed to FoilMotion to animate.
        if (foils.Contains("critical"))
        {
            FoilMotion.AddEdge(edge);
        }

        var beam = Tree.ByName(card, "jm-beam");
        Background(beam, foils.Contains("flash") ? CardParts.Tex("beam") : null, 0);
        Show(beam, foils.Contains("flash"));
        // From tier 3 the corner ornaments show and the head gets 10 px side padding instead of 6.
        var ornate = tier >= 3;
        foreach (var corner in new[] { "tl", "tr", "bl", "br" })
        {
            var e = Tree.ByName(card, "jm-corner-" + corner);
            Background(e, ornate ? CardParts.Tex("corner-" + metalName + "-" + corner) : null, 0);
            Show(e, ornate);
        }

        var crown = Tree.ByName(card, "jm-crown");
        // The crown shows only at tier 4.
        Background(crown, tier == 4 ? CardParts.Tex("crown") : null, 0);
        Show(crown, tier == 4);
        foreach (var orn in new[] { "jm-orn-top", "jm-orn-bottom" })
        {
            Tree.ByName(card, orn)!.style.backgroundColor = metal.Item1;
        }

        var head = Tree.ByName(card, "jm-head")!;
        head.style.paddingLeft = head.style.paddingRight = ornate ? 10 : 6;
        Tree.ByName(card, "jm-pos")!.style.color = paper.Item1;
        Tree.ByName(card, "jm-tier")!.style.backgroundColor = metal.Item2;
        Tree.ByName(card, "jm-nation")!.style.color = paper.Item2;
        Border(Tree.ByName(card, "jm-ring1"), metal.Item1);
        // The middle ring takes the paper's colour for this metal, or black when the paper has
        // none.
        Border(Tree.ByName(card, "jm-ring2"), paper.Item4.TryGetValue(metalName, out var ring) ? ring : Color.black);
        Border(Tree.ByName(card, "jm-ring3"), paper.Item3);
        Background(Tree.ByName(card, "jm-band"), CardParts.Tex("band-" + metalName), 0);
        var stats = Tree.ByName(card, "jm-stats")!;
        stats.style.borderTopColor = stats.style.borderBottomColor = paper.Item3;
        foreach (var stat in new[] { "apps", "goals", "assists", "avg" })
        {
            Tree.ByName(card, "jm-stat-" + stat)!.style.color = paper.Item1;
            Tree.ByName(card, "jm-label-" + stat)!.style.color = paper.Item2;
        }

        // The coin row's key is forgotten so the next Coins call rebuilds it with the new look.
        CoinKeys.Remove(card.Pointer);
        CardStyles.Apply(card, tier, tone, foils);
        // A foil band overrides the metal band and the name colour, after CardStyles.Apply.
        if (CardFoils.Band(foils) is { } band)
        {
            Background(Tree.ByName(card, "jm-band"), band.Item1, 0);
            Tree.ByName(card, "jm-name")!.style.color = band.Item2;
        }
    }

    /// The club crests in one row: the first club and the last six when there are more than seven.
    private static void Clubs(VisualElement card, CardData? data, string? present = null, bool clicks = true)
    {
        List<(string Name, int Id, bool Mine)> clubs = data?.Clubs ?? new List<(string, int, bool)>();
        present ??= ProfileLayout.BandClub;
        // No clubs in the data falls back to the present club alone, with its id from page memory.
        if (clubs.Count == 0 && present.Length > 0)
        {
            clubs = [(present, PageMemory.ClubIdOf(present), false)];
        }

        if (clubs.Count > 7)
        {
            // Example: 10 clubs keep the first and the last six, 7 in all.
            clubs = clubs.Take(1).Concat(clubs.Skip(clubs.Count - 6)).ToList();
        }

        (string Name, int Id, bool Mine) current = default;
        if (clubs.Count != 0)
        {
            var mine = clubs.FirstOrDefault(c => c.Mine);
            current = mine.Name != null ? mine : clubs[^1];
        }

        CardStyles.Late(card, current.Name, current.Id);
        // Each club's name, id, ownership and whether page memory has its crest form the key, so a
        // crest found later rebuilds the row.
        var key = string.Join("|", clubs.Select(c =>
            $"{c.Name},{c.Id},{c.Mine},{(PageMemory.CrestOf(c.Name) != null ? 1 : 0)}"));
        if (ClubKeys.TryGetValue(card.Pointer, out var last) && last == key)
        {
            return;
        }

        ClubKeys[card.Pointer] = key;
        var row = Tree.ByName(card, "jm-clubs");
        if (row == null)
        {
            return;
        }

        row.Clear();
        var german = Plugin.German;
        var measured = row.resolvedStyle.width;
        // A row not yet laid out, or narrower than 40 px, is taken as 184 px wide.
        var width = !float.IsNaN(measured) && measured > 40f ? measured : 184f;
        var withCrest = clubs.Count(c => PageMemory.CrestOf(c.Name) != null || c.Id > 0);
        // Crest size is the width shared among clubs with a crest, less 4 px, clamped to 14..26
        // px. Example: 184 px over 9 crests gives floor(20.4) − 4 = 16 px; 5 crests give 32,
        // clamped to 26.
        var size = withCrest == 0 ? 26f : Math.Clamp(MathF.Floor(width / withCrest) - 4f, 14f, 26f);
        foreach (var club in clubs)
        {
            VisualElement? crest = null;
            var pic = PageMemory.CrestOf(club.Name);
            // A crest picture from page memory wins over the game's image by club id. A club with
            // neither is left out of the row.
            if (pic != null)
            {
                var image = Img(null, "jm-card__club");
                pic.ShowIn(image);
                crest = image;
            }
            else if (club.Id > 0)
            {
                crest = FmImages.Club(club.Id, "jm-card__club");
            }

            if (crest == null)
            {
                continue;
            }

            var wrap = El(null, "jm-card__clubwrap");
            if (club.Mine)
            {
                wrap.AddToClassList("jm-card__clubwrap--mine");
            }

            // At full size the stylesheet sizes the crest. Only smaller sizes set width, height
            // and round corners inline, with the crest at least 10 px.
            if (size < 26f)
            {
                wrap.style.width = wrap.style.height = size;
                wrap.style.borderTopLeftRadius = wrap.style.borderTopRightRadius =
                    wrap.style.borderBottomLeftRadius = wrap.style.borderBottomRightRadius = size / 2f;
                crest.style.width = crest.style.height = Math.Max(10f, size - 4f);
            }

            wrap.Add(crest);
            wrap.tooltip = club.Mine ? club.Name + (german ? " · unter dir" : " · under you") : club.Name;
            if (clicks)
            {
                wrap.pickingMode = PickingMode.Position;
                var clubName = club.Name;
                // The link is looked up at click time, so it uses the career box as it is then. A
                // missing link is logged, and navigation is still attempted.
                Hover.OnClick(wrap, () =>
                {
                    var link = Career.ClubLink(Tree.ByName(card, "jm-career"), clubName);
                    if (link == null)
                    {
                        Plugin.Logger.LogInfo($"Navigation club {clubName}: no text with FM's link in the box.");
                    }

                    FmNav.OpenLink((german ? "Verein " : "Club ") + clubName, link, null, null, null);
                });
            }

            row.Add(wrap);
        }
    }

    /// The coin row: one coin per earned badge, with tier rim, symbol, count and label.
    private static void Coins(VisualElement card, CardData? data, string tone, int tier)
    {
        var coins = data?.Coins ?? new List<CardCoin>();
        var key = tone + tier + Plugin.German + "|"
                  + string.Join("|", coins.Select(c => $"{c.Icon},{c.Tier},{c.N},{c.Plaque},{c.Label},{c.Value},{c.CompId},{c.Cup},{c.Trophy}"))
                  + CardParts.TrophyLook + CardStyles.Of(card).Symbol + CardStyles.Of(card).Rim
                  + CardLicense.Paid + "|" + CardStyles.KeyOf(card);
        if (CoinKeys.TryGetValue(card.Pointer, out var last) && last == key)
        {
            return;
        }

        CoinKeys[card.Pointer] = key;
        var paper = CardParts.Tone(tone);
        var look = CardStyles.Of(card);
        var wordInk = CardStyles.CoinWordInk(look, CardParts.Tiers[Math.Clamp(tier, 0, 4)]);
        var partTone = CardAdvanced.PartTone(look, "coins");
        // An advanced style can give the coin row its own paper tone.
        if (partTone != null)
        {
            paper = CardParts.Tone(partTone);
        }

        // Style parts decide whether coin words and plaque numbers show.
        var words = CardStyles.PartOn(look.Parts, "coinwords");
        var numbers = CardStyles.PartOn(look.Parts, "coinnums");
        var row = Tree.ByName(card, "jm-coins")!;
        row.Clear();
        // Without coins the row shows a "no badges yet" text in the word ink.
        if (coins.Count == 0)
        {
            var none = Lbl(null, "jm-card__none");
            none.text = Plugin.German ? "noch keine Abzeichen" : "no badges yet";
            none.style.color = wordInk ?? paper.Item2;
            row.Add(none);
            return;
        }

        var plaqueInk = paper.Item4.TryGetValue(CardParts.Tiers[tier], out var ink) ? ink : Color.black;
        foreach (var coin in coins)
        {
            // Coin tiers are clamped to 1..4, so every coin has a rim.
            var coinTier = CardParts.CoinTiers[Math.Clamp(coin.Tier, 1, 4)];
            var cell = El(null, "jm-coin");
            var rim = El(null, "jm-coin__rim");
            Background(rim, CardStyles.RimTex(card, coinTier), 0);
            // A title coin has a key starting "t:" or a trophy icon with a competition id. It may
            // get a trophy picture for its competition and cup.
            var title = coin.Key.StartsWith("t:", StringComparison.Ordinal) || (coin.Icon == "trophy" && coin.CompId > 0);
            var symbol = coin.Trophy ?? CardStyles.Of(card).Symbol;
            var trophy = title ? CardParts.Trophy(coin.CompId, coin.Cup, symbol) : null;
            // Each title coin is logged once per key, competition and whether a trophy picture was
            // found.
            if (title && TrophyLogged.Add(coin.Key + coin.CompId + (trophy != null)))
            {
                Plugin.Logger.LogInfo($"Title coin {coin.Name}: tier {coin.Tier}, " + (coin.CompId > 0
                    ? $"competition {coin.CompId}, rank {(PageMemory.CompRanks.TryGetValue(coin.CompId, out var rank) ? rank : "unknown")}."
                    : "competition unknown – default cup " + coin.Cup + "."));
            }

            var icon = Img(null, trophy != null ? "jm-coin__trophy" : "jm-coin__icon");
            icon.image = trophy ?? CardParts.Tex("icon-" + coin.Icon) ?? CardParts.Tex("icon-star");
            icon.scaleMode = ScaleMode.ScaleToFit;
            // Trophy artwork that the symbol does not tint keeps its own colours under a white
            // tint.
            icon.tintColor = trophy != null && !CardParts.TintedFor(symbol)
                ? Color.white
                : CardStyles.SymbolInk(CardStyles.Of(card).Rim, coinTier);
            rim.Add(icon);
            cell.Add(rim);
            // A plaque count shows only when above 0 and the numbers part is on. Its border uses
            // the paper's ink for the card's tier.
            if (coin.Plaque > 0 && numbers)
            {
                var count = Lbl(null, "jm-coin__count");
                count.text = coin.Plaque.ToString();
                count.style.borderLeftColor = count.style.borderRightColor =
                    count.style.borderTopColor = count.style.borderBottomColor = plaqueInk;
                cell.Add(count);
            }

            var tierName = (Plugin.German ? TierDe : TierEn)[Math.Clamp(coin.Tier, 1, 4)];
            // Coins with a detail text show name, count, detail and tier. Others show value,
            // label, tier and the next threshold, or "top tier" when there is none.
            cell.tooltip = coin.Detail.Length > 0
                ? $"{coin.Name}{(coin.N > 1 ? $" ({coin.N}×)" : "")}\n{coin.Detail}\n" + (Plugin.German ? "Stufe " + tierName : tierName + " tier")
                : Plugin.German
                    ? $"{coin.Name}: {coin.Value}\nAbzeichen {coin.Label} · Stufe {tierName}"
                      + (coin.Next > 0 ? $"\nNächste Stufe ab {coin.Next}" : "\nHöchste Stufe erreicht")
                    : $"{coin.Name}: {coin.Value}\nBadge {coin.Label} · {tierName} tier"
                      + (coin.Next > 0 ? $"\nNext tier at {coin.Next}" : "\nTop tier reached");
            var label = Lbl(null, "jm-coin__label");
            label.text = coin.Label.ToUpperInvariant();
            // Labels longer than 6 characters get smaller type, longer than 7 smaller still.
            label.EnableInClassList("jm-coin__label--long", coin.Label.Length > 6);
            label.EnableInClassList("jm-coin__label--longer", coin.Label.Length > 7);
            label.style.color = wordInk ?? paper.Item2;
            // Hidden rather than removed, so coin cells keep the same height with words switched
            // off.
            if (!words)
            {
                label.style.visibility = Visibility.Hidden;
            }

            cell.Add(label);
            row.Add(cell);
        }
    }

    /// Grows the header to the card's height, never below its own.
    private static void Fit(VisualElement header, VisualElement card)
    {
        var height = card.layout.height + card.resolvedStyle.marginTop + card.resolvedStyle.marginBottom;
        if (height < 50f || float.IsNaN(height))
        {
            return;
        }

        if (!HeaderHeight.ContainsKey(header.Pointer))
        {
            // The header's own height is stored the first time, before this code changes it.
            HeaderHeight[header.Pointer] = header.resolvedStyle.height;
        }

        if (height > HeaderHeight[header.Pointer] && Math.Abs(header.resolvedStyle.height - height) > 1f)
        {
            header.style.height = height;
            header.style.minHeight = height;
        }
    }

    /// <summary>
    /// True when the header sits in a grid area, within 12 levels, that has grid content but no
    /// content container. A content container marks the profile page itself.
    /// </summary>
    private static bool SubPage(VisualElement header)
    {
        var area = Ancestor(header, "GridSafeArea");
        if (area == null)
        {
            return false;
        }

        if (area.Q("content-container", (string?)null) != null)
        {
            return false;
        }

        return area.Q("GridLayoutElementContent", (string?)null) != null;
    }

    /// Whether this profile gets a card under the "cards for" setting.
    private static bool ShowsCard(VisualElement header)
    {
        var setting = (Plugin.CardsFor?.Value ?? "all").Trim().ToLowerInvariant();
        if (setting != "mine" && setting != "mineex")
        {
            return true;
        }

        var name = Bind.Plain(Tree.Text(Tree.ByName(VisibleBanner(header), "text"))) ?? "";
        var single = Tree.ByName(header, "SingleClub");
        var team = single != null ? Tree.ByName(single, "PlayingTeam") ?? single : null;
        var club = (Bind.Plain(Tree.Text(team == null
            ? null
            : Tree.Find(team, x => Tree.TypeName(x) == "SIText" && (Bind.Plain(Tree.Text(x)) ?? "").Trim().Length > 0))) ?? "").Trim();
        if (club.Length == 0)
        {
            // When no club text can be read yet, the last answer stands.
            return _shows;
        }

        var yours = Career.IsYours(club);
        // An unknown answer from Career.IsYours counts as yours. With "mineex", members recorded
        // as having played under you also get a card.
        var shows = yours != false || (setting == "mineex" && MyPlayers.Has(PageMemory.KeysOf(name)));
        var key = name + "|" + club + "|" + setting;
        if (key != _showsFor)
        {
            _showsFor = key;
            // Logged when name, club or setting changes, and then only for the first decision or a
            // changed answer.
            if (!_toldShows || shows != _shows)
            {
                Plugin.Logger.LogInfo(
                    $"Card for {name} ({club}): {(shows ? "yes" : "no – FM's profile")} (setting {setting}{(!yours.HasValue ? ", your club not known yet" : "")}).");
            }

            _toldShows = true;
        }

        _shows = shows;
        return shows;
    }

    /// The header's banner that is laid out right now, else the first one found.
    private static VisualElement? VisibleBanner(VisualElement header)
    {
        VisualElement? first = null;
        foreach (var name in new[] { "report-player-banner-max", "report-player-banner-max-1", "report-player-banner-min-1" })
        {
            var banner = Tree.ByName(header, name);
            if (banner == null)
            {
                continue;
            }

            first ??= banner;
            if (banner.resolvedStyle.display != DisplayStyle.None && banner.layout.width > 0f)
            {
                return banner;
            }
        }

        return first;
    }

    public static void RemoveAll()
    {
        // Iterates over a copy because Remove takes each card out of Cards.
        foreach (var card in Cards.ToList())
        {
            Remove(card);
        }

        Cards.Clear();
        Beams.Clear();
        HeaderHeight.Clear();
        Filled.Clear();
        LastData.Clear();
        Looks.Clear();
        CoinKeys.Clear();
        ClubKeys.Clear();
    }

    /// Drops everything stored for a card that has gone; every per-pointer store goes with it.
    internal static void Forget(VisualElement? card)
    {
        if (card == null)
        {
            return;
        }

        var key = card.Pointer;
        Filled.Remove(key);
        Builds.Remove(key);
        LastData.Remove(key);
        Looks.Remove(key);
        CoinKeys.Remove(key);
        ClubKeys.Remove(key);
        BadgeKeys.Remove(key);
        EarnedForm.Remove(key);
        FlagIds.Remove(key);
    }

    /// <summary>
    /// Drops the card from the list and its fill and progress, then, if it is attached, puts the
    /// game's picture back at the card's index, releases the header height and detaches the card.
    /// </summary>
    private static void Remove(VisualElement card)
    {
        Cards.Remove(card);
        Filled.Remove(card.Pointer);
        Builds.Remove(card.Pointer);
        if (card.hierarchy.parent is not { } column)
        {
            return;
        }

        // Only FM's photo element goes back.
        if (Tree.ByName(card, "PersonPicture") is { } picture)
        {
            picture.RemoveFromClassList("jm-card__picture");
            column.hierarchy.Insert(column.hierarchy.IndexOf(card), picture);
        }

        if (Ancestor(column, "report-player-full-header-max") is { } header)
        {
            header.style.height = StyleKeyword.Null;
            header.style.minHeight = StyleKeyword.Null;
            HeaderHeight.Remove(header.Pointer);
        }

        card.RemoveFromHierarchy();
    }

    private static VisualElement? Ancestor(VisualElement? e, string name)
    {
        // Checks e itself and at most 11 parents, 12 elements in all.
        for (var i = 0; e != null && i < 12; i++, e = e.hierarchy.parent)
        {
            if (e.name == name)
            {
                return e;
            }
        }

        return null;
    }

    /// <summary>
    /// A null texture clears the background. A positive slice sets equal nine-slice borders at half
    /// scale, and 0 leaves slicing as it was.
    /// </summary>
    internal static void Background(VisualElement? e, Texture2D? tex, int slice = 0)
    {
        if (e == null)
        {
            return;
        }

        if (tex == null)
        {
            e.style.backgroundImage = StyleKeyword.None;
            return;
        }

        e.style.backgroundImage = new StyleBackground(tex);
        if (slice > 0)
        {
            e.style.unitySliceLeft = e.style.unitySliceRight = e.style.unitySliceTop = e.style.unitySliceBottom = slice;
            e.style.unitySliceScale = 0.5f;
        }
    }

    private static void Border(VisualElement? e, Color c)
    {
        if (e == null)
        {
            return;
        }

        e.style.borderLeftColor = e.style.borderRightColor = e.style.borderTopColor = e.style.borderBottomColor = c;
    }

    /// <summary>
    /// Writes only when the display differs or was set by keyword, so the element ends up with an
    /// explicit inline value.
    /// </summary>
    private static void Show(VisualElement? e, bool on)
    {
        if (e == null)
        {
            return;
        }

        var display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (e.style.display.value != display || e.style.display.keyword != StyleKeyword.Undefined)
        {
            e.style.display = display;
        }
    }

    /// <summary>
    /// Null text counts as "". An empty label is hidden unless keepShown. Text and display are
    /// written only when changed, and the name label is refitted after each set.
    /// </summary>
    private static void Set(VisualElement card, string name, string? text, bool keepShown = false)
    {
        var label = Tree.ByName(card, name)?.TryCast<Label>();
        if (label == null)
        {
            return;
        }

        text ??= "";
        if (label.text != text)
        {
            label.text = text;
        }

        var show = text.Length > 0 || keepShown ? DisplayStyle.Flex : DisplayStyle.None;
        if (label.style.display.value != show)
        {
            label.style.display = show;
        }

        if (name == "jm-name")
        {
            FitName(label);
        }
    }

    /// Fits the name to the band on one line of fixed height, shrinking the type only as
    /// far as it must.
    private static void FitName(Label label)
    {
        try
        {
            var text = label.text ?? "";
            // The design size may be changed by the card's advanced style.
            var size = CardAdvanced.NameSize(label, NameSize);
            var width = label.contentRect.width > 1f ? label.contentRect.width : NameWidth;
            var current = label.resolvedStyle.fontSize > 0 ? label.resolvedStyle.fontSize : size;
            // The line's height is measured once, from a fixed sample at the design size.
            if (_nameH <= 0 && size == NameSize && current >= size - 0.05f)
            {
                var probeH = label.MeasureTextSize("ÉQJ", 0, VisualElement.MeasureMode.Undefined, 0,
                    VisualElement.MeasureMode.Undefined).y;
                if (probeH > 4 && probeH < 60)
                {
                    _nameH = Mathf.Ceil(probeH);
                    Plugin.Logger.LogInfo($"Card: name line {_nameH} px high (fixed, also for long names).");
                }
            }

            var lineH = _nameH > 0 ? _nameH : Mathf.Ceil(23.4f);
            if (Math.Abs(label.style.height.value.value - lineH) > 0.5f || label.style.height.keyword != StyleKeyword.Undefined)
            {
                label.style.height = lineH;
            }

            var w = text.Length == 0 ? 0 : label.MeasureTextSize(text, 0, VisualElement.MeasureMode.Undefined, 0,
                VisualElement.MeasureMode.Undefined).x;
            // If measuring gives nothing, each character is estimated at 0.56 of the font size.
            if (w <= 0)
            {
                w = text.Length * current * 0.56f;
            }

            // A name within 98 % of the width at full size stays at full size. Otherwise the size
            // scales by width over text width with 3 % spare, is floored to 0.1 and is clamped to
            // 10..design size. Example: 18 px, 188 px width and 250 px text give floor(131.3)/10 =
            // 13.1 px.
            var fit = w <= width * 0.98f && current >= size
                ? size
                : Mathf.Clamp(Mathf.Floor(current * width / Math.Max(w, 1) * 0.97f * 10f) / 10f, NameMin, size);
            if (fit >= size - 0.05f)
            {
                if (label.style.fontSize.keyword != StyleKeyword.Null)
                {
                    // At full size the inline size is removed so the stylesheet's size applies.
                    label.style.fontSize = StyleKeyword.Null;
                }

                return;
            }

            if (Math.Abs(label.resolvedStyle.fontSize - fit) > 0.05f)
            {
                label.style.fontSize = fit;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A null texture hides the image. Texture and display are written only when changed.
    /// </summary>
    private static void SetImage(VisualElement card, string name, Texture? tex)
    {
        var image = Tree.ByName(card, name)?.TryCast<Image>();
        if (image == null)
        {
            return;
        }

        if (image.image != tex)
        {
            image.image = tex;
        }

        var display = tex == null ? DisplayStyle.None : DisplayStyle.Flex;
        if (image.style.display.value != display)
        {
            image.style.display = display;
        }
    }

    /// The man's stable id from the person bindings; empty when no binding carries one yet.
    internal static string CardPersonId(VisualElement card)
    {
        // Reads the person.UniqueId binding inside the career box and keeps its digits only.
        // Example: "p-0421" gives "0421", and no binding gives "".
        var el = Tree.ByName(card, "jm-career");
        var v = Bind.Value(el == null ? null : Tree.Find(el, x => string.Equals(Bind.PathOf(x), "person.UniqueId",
            StringComparison.OrdinalIgnoreCase))) ?? "";
        return Regex.Replace(v, @"\D", "");
    }

    /// The photo slot: the facepack's face first; else FM's own picture, of which a copy is kept per
    /// man, so that while FM's picture is blank (it rebinds) his last face stands in ("jm-photo-kept").
    private static void Portrait(VisualElement card)
    {
        var photo = Tree.ByName(card, "jm-photo");
        if (photo == null)
        {
            return;
        }

        var kept = Tree.ByName(photo, "jm-photo-kept")?.TryCast<Image>();
        var pack = PackFace(card, photo);
        var id = CardPersonId(card);
        var shown = pack ? null : ShownPicture(photo, kept, 0);
        // A new face of FM's is copied at most every half second.
        if (shown != null && id.Length > 0 && Time.unscaledTime - _portraitAt > 0.5f && Shown.Pic(shown) is { } pic
            && (!Portraits.TryGetValue(id, out var had) || had.Source != pic.SourceOf))
        {
            _portraitAt = Time.unscaledTime;
            Graveyard.Bury(had);
            Portraits[id] = pic.Copy(256);
        }

        // The kept face shows only while neither the pack nor FM shows one.
        var stand = !pack && shown == null && id.Length > 0 && Portraits.TryGetValue(id, out var keptPic) ? keptPic : null;
        if (stand != null && kept == null)
        {
            // Created on first need, full-size and click-through, then reused.
            kept = new Image
            {
                name = "jm-photo-kept", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleAndCrop,
                style = { position = Position.Absolute, right = 0, bottom = 0, left = 0, top = 0 }
            };
            photo.Add(kept);
        }

        if (kept == null)
        {
            return;
        }

        if (stand != null)
        {
            stand.ShowIn(kept);
        }

        var display = stand != null ? DisplayStyle.Flex : DisplayStyle.None;
        if (kept.style.display.value != display)
        {
            kept.style.display = display;
        }

        var log = stand != null ? "kept " + id : pack ? "pack " + id : "fm " + id;
        if (log != _portraitLog)
        {
            _portraitLog = log;
            Plugin.Logger.LogInfo($"Card: face {log}.");
        }
    }

    /// Face packs: shows the facepack's face for this person over FM's picture and hides
    /// FM's own; false (and FM's picture back) when the pack has no face for him.
    private static bool PackFace(VisualElement card, VisualElement photo)
    {
        // Asks GraphicsIndex to start building its index on each call. No face is looked up until
        // it reports ready.
        GraphicsIndex.StartBuilding();
        var el = Tree.ByName(card, "jm-career");
        // The person's id, digits only, as in CardPersonId.
        var key = Regex.Replace(Bind.Value(el == null ? null : Tree.Find(el, x => string.Equals(Bind.PathOf(x), "person.UniqueId",
            StringComparison.OrdinalIgnoreCase))) ?? "", @"\D", "");

        // Hides the game's own photo children with opacity 0, or restores them by clearing the
        // inline opacity. The pack and kept images are left alone. Writes happen only when the
        // state differs.
        void FmPhoto(bool seen)
        {
            for (var i = 0; i < photo.hierarchy.childCount; i++)
            {
                var child = photo.hierarchy[i];
                if (child.name is "jm-photo-pack" or "jm-photo-kept")
                {
                    continue;
                }

                var hidden = child.style.opacity.keyword == StyleKeyword.Undefined && child.style.opacity.value == 0f;
                if (seen)
                {
                    if (hidden)
                    {
                        child.style.opacity = StyleKeyword.Null;
                    }
                }
                else if (!hidden)
                {
                    child.style.opacity = 0f;
                }
            }
        }

        var face = key.Length > 0 && GraphicsIndex.Ready ? GraphicsIndex.Face(key) : null;
        var packImage = Tree.ByName(photo, "jm-photo-pack")?.TryCast<Image>();
        // Without a pack face, the pack image is hidden and the game's picture restored, and false
        // lets Portrait use the game's picture.
        if (face == null)
        {
            if (packImage != null && packImage.style.display.value != DisplayStyle.None)
            {
                packImage.style.display = DisplayStyle.None;
            }

            FmPhoto(true);
            return false;
        }

        FmPhoto(false);
        if (packImage == null)
        {
            packImage = new Image
            {
                name = "jm-photo-pack", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleAndCrop,
                style = { position = Position.Absolute, right = 0, bottom = 0, left = 0, top = 0 }
            };
            photo.Add(packImage);
        }

        if (packImage.image != face)
        {
            packImage.image = face;
        }

        if (packImage.style.display.value != DisplayStyle.Flex)
        {
            packImage.style.display = DisplayStyle.Flex;
        }

        // Last child: the face stands over FM's picture.
        if (packImage.hierarchy.parent != null
            && packImage.parent.IndexOf(packImage) != packImage.parent.childCount - 1)
        {
            packImage.BringToFront();
        }

        // Each id is logged once, up to 100 ids.
        if (PackLogged.Count < 100 && PackLogged.Add(key))
        {
            Plugin.Logger.LogInfo($"Card: face from the facepack ({key}).");
        }

        return true;
    }

    /// The first displayed image element under e that shows a picture and has a real size.
    private static VisualElement? ShownPicture(VisualElement? e, VisualElement? skip, int depth)
    {
        if (e == null || depth > 30 || (skip != null && e.Pointer == skip.Pointer))
        {
            return null;
        }

        if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden)
        {
            return null;
        }

        if (e.TryCast<Image>() is { } img && (img.image != null || img.sprite != null))
        {
            if (e.layout.width > 4 && e.layout.height > 4)
            {
                return e;
            }
        }

        for (var i = 0; i < e.hierarchy.childCount; i++)
        {
            if (ShownPicture(e.hierarchy[i], skip, depth + 1) is { } p)
            {
                return p;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns long position names into codes with initials of the sides. Example: "Defender (Right,
    /// Centre), Striker (Centre)" gives "D (RC), ST (C)", and text with no known name gives "".
    /// </summary>
    public static string ShortOfLong(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var shorts = new List<string>();
        // "Defensive Midfielder" and "Attacking Midfielder" come before "Defender" and
        // "Midfielder" in the pattern, so the longer names match first.
        foreach (Match m in Regex.Matches(text,
                     @"(Goalkeeper|Defensive Midfielder|Attacking Midfielder|Wing[- ]Back|Defender|Midfielder|Striker)\s*(\(([^)]*)\))?"))
        {
            var abbreviation = PosWords.First(w => string.Equals(w.Long, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Short;
            // First letters of the side words inside the brackets, in order. "Center" also gives
            // C.
            var sides = string.Concat(Regex.Matches(m.Groups[3].Value, "Right|Left|Centre|Center").Select(x => x.Value[0]));
            shorts.Add(sides.Length > 0 ? abbreviation + " (" + sides + ")" : abbreviation);
        }

        return string.Join(", ", shorts);
    }

    /// "D/M (RLC), ST (C)" expands to one entry per position: "D (RLC)", "M (RLC)", "ST (C)".
    /// Duplicates dropped, first wins.
    public static List<string> ExpandPositions(string? combined)
    {
        // Entries are split on commas and trimmed, and empty ones are dropped. An entry that isn't
        // a code group is kept as written.
        var result = new List<string>();
        foreach (var entry in (combined ?? "").Split(','))
        {
            var e = entry.Trim();
            if (e.Length == 0)
            {
                continue;
            }

            var group = PosGroup.Match(e);
            if (!group.Success)
            {
                result.Add(e);
                continue;
            }

            // The bracketed sides, if any, are copied onto each slash-separated code.
            var sides = group.Groups[2].Success ? " " + group.Groups[2].Value : "";
            foreach (var part in group.Groups[1].Value.Split('/'))
            {
                result.Add(part + sides);
            }
        }

        return result.Distinct().ToList();
    }

    /// Centres the position over the flag's column when it is not much wider.
    private static void AlignPos(VisualElement card)
    {
        var pos = Tree.ByName(card, "jm-pos");
        var origin = Tree.ByName(card, "jm-flag")?.hierarchy.parent;
        var head = pos?.hierarchy.parent;
        if (pos == null || origin == null || head == null)
        {
            return;
        }

        var p = pos.layout;
        var o = origin.layout;
        if (float.IsNaN(p.width) || p.width <= 0 || float.IsNaN(o.width) || o.width <= 0)
        {
            return;
        }

        var shift = 0f;
        if (p.width <= o.width + 14f)
        {
            shift = (float)Math.Round(Math.Max(head.WorldToLocal(origin.worldBound.center).x - (p.x + p.width / 2f), 2f - p.x));
        }

        if (Math.Abs(pos.style.translate.value.x.value - shift) > 0.5f)
        {
            pos.style.translate = new Translate(shift, 0f);
        }
    }

    /// <summary>
    /// Returns the id of the game flag placed on the card, or "" when the card shows its own flag
    /// picture.
    /// </summary>
    internal static string NationIdOf(VisualElement? card) =>
        card != null && FlagIds.TryGetValue(card.Pointer, out var id) && id > 0
            ? id.ToString(CultureInfo.InvariantCulture)
            : "";

    /// <summary>
    /// Stores nothing unless card, data and keys are all non-null.
    /// </summary>
    internal static void Remember(VisualElement? card, CardData? data, List<string>? keys)
    {
        if (card != null && data != null && keys != null)
        {
            LastData[card.Pointer] = (data, keys);
        }
    }

    /// FM's own nation flag for the nation id, in place of the flag picture.
    private static void FullFlag(VisualElement card, string? nationId = null)
    {
        var flag = Tree.ByName(card, "jm-flag");
        var origin = flag?.hierarchy.parent;
        if (origin == null)
        {
            return;
        }

        var digits = new string((nationId ?? ProfileLayout.ProbeFirst(["person.Nation.UniqueId"]) ?? "").Where(char.IsDigit).ToArray());
        var id = int.TryParse(digits, out var n) ? n : 0;
        if (FlagIds.TryGetValue(card.Pointer, out var last) && last == id)
        {
            if (Tree.ByName(origin, "jm-flag-fm") != null && flag!.style.display.value != DisplayStyle.None)
            {
                flag.style.display = DisplayStyle.None;
            }

            return;
        }

        FlagIds[card.Pointer] = id;
        Tree.ByName(origin, "jm-flag-fm")?.RemoveFromHierarchy();
        var fmFlag = id > 0 ? FmImages.Nation(id, "jm-card__flagfm") : null;
        flag!.style.display = fmFlag == null ? DisplayStyle.Flex : DisplayStyle.None;
        if (fmFlag == null)
        {
            return;
        }

        fmFlag.name = "jm-flag-fm";
        fmFlag.tooltip = flag.tooltip;
        origin.hierarchy.Insert(0, fmFlag);
    }

    /// The flag picture, sized into 22 px keeping its aspect.
    private static void Flag(VisualElement card, Texture? tex)
    {
        var image = Tree.ByName(card, "jm-flag")?.TryCast<Image>();
        if (image == null)
        {
            return;
        }

        SetImage(card, "jm-flag", tex);
        if (tex == null || tex.width <= 0 || tex.height <= 0)
        {
            return;
        }

        var w = Math.Min(22f, tex.width);
        var h = w * tex.height / tex.width;
        if (h > 22f)
        {
            h = 22f;
            w = h * tex.width / tex.height;
        }

        w = (float)Math.Round(w);
        h = (float)Math.Round(h);
        if (Math.Abs(image.style.width.value.value - w) > 0.5f)
        {
            image.style.width = w;
        }

        if (Math.Abs(image.style.height.value.value - h) > 0.5f)
        {
            image.style.height = h;
        }

        if (image.scaleMode != ScaleMode.ScaleToFit)
        {
            image.scaleMode = ScaleMode.ScaleToFit;
        }

        if (FlagLogged.Add(tex.name ?? ""))
        {
            Plugin.Logger.LogInfo($"Nation image {tex.name}: {tex.width}×{tex.height}, shown {w}×{h}.");
        }
    }

    /// <summary>
    /// The tooltip goes on the label's parent cell, written only when changed.
    /// </summary>
    private static void TipOf(VisualElement card, string name, string tip)
    {
        var cell = Tree.ByName(card, name)?.hierarchy.parent;
        if (cell != null && cell.tooltip != tip)
        {
            cell.tooltip = tip;
        }
    }

    /// <summary>
    /// A full-cover layer offset by the negated outset on every side. A positive value reaches past
    /// the parent, a negative one sits inside it.
    /// </summary>
    private static VisualElement Abs(string name, float outset)
    {
        var e = El(name, "jm-card__layer");
        e.style.left = e.style.top = e.style.right = e.style.bottom = -outset;
        return e;
    }

    /// <summary>
    /// Images are click-through and scale to fit unless the caller changes that.
    /// </summary>
    private static Image Img(string? name, string cls)
    {
        var image = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
        if (name != null)
        {
            image.name = name;
        }

        image.AddToClassList(cls);
        return image;
    }

    /// <summary>
    /// Every element starts click-through. Callers that need hover or clicks set Position picking
    /// themselves.
    /// </summary>
    private static VisualElement El(string? name, params string[] classes)
    {
        var e = new VisualElement();
        if (name != null)
        {
            e.name = name;
        }

        foreach (var cls in classes)
        {
            e.AddToClassList(cls);
        }

        e.pickingMode = PickingMode.Ignore;
        return e;
    }

    /// <summary>
    /// Labels are click-through like the other parts, so tooltips sit on their cells.
    /// </summary>
    private static Label Lbl(string? name, string cls)
    {
        var label = new Label();
        if (name != null)
        {
            label.name = name;
        }

        label.AddToClassList(cls);
        label.pickingMode = PickingMode.Ignore;
        return label;
    }
}
