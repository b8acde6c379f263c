using FM.UI;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// A mini portrait of every squad member on the tactics pitch. FM draws the players itself, so writing
/// onto them gets discarded at the next game update; our face sits over the shirt instead, next to the
/// number. Its picture comes from FM's image binding, with a pasted PNG shown instead where one exists.
// ReSharper disable once InconsistentNaming
internal static class PitchFaces
{
    /// The shirt meshes alive outside any panel, for FM's kit designer.
    internal static readonly List<VisualElement> MailShirts = new();

    private const string FaceName = "jm-face";

    private static readonly string[] Hosts = { "ShirtAndRoleMovements", "data_display-tactics-kit-squad-outfield--unpacked", "Shirt" };

    private static readonly List<VisualElement> Faces = new();

    /// Probed for every squad card, so any of them can be filled with one assignment later.
    private static readonly string[] CardProbes =
    {
        "position.Player.Nation.UniqueId", "position.Player.MoraleString", "position.Player.ConditionString", "position.Player.Name",
        "position.Player.Footedness.LeftFootedness", "position.Player.Footedness.LeftFootednessString", "position.Player.Footedness.RightFootedness", "position.Player.Footedness.RightFootednessString",
        "position.Player.TotalCareerLeagueAppearances", "position.Player.TotalCareerLeagueGoals", "position.Player.TotalCareerLeagueCleanSheets", "position.Player.TotalCareerLeagueAssists", "position.Player.TotalCareerLeaguePlayerOfTheMatchAwards", "position.Player.PlayerCareerClubCount",
        "position.Player.BestPositionShortString", "position.Player.UniqueId", "position.Player.TotalCareerClubAppearances", "position.Player.TotalCareerClubGoals", "position.Player.CareerMilestonesSummary.MostSignificantMilestoneString", "game.GameName",
        "position.Player.IsInjured", "position.Player.IsLightInjury", "position.Player.SharpnessStatusDescription", "position.Player.ConditionCommentTypeString", "position.Player.MatchLoadDescription", "position.Player.MinutesRecommendedForNextMatch",
        "position.Player.InjuryReturnMinutesRecommendedForNextMatch", "position.Player.currentinjury.MinutesRecommendedForNextMatch", "position.Player.Fatigue"
    };

    /// Every face's own little probe directory. FM probes grow on every screen the club opens, and sorting
    /// through all of them by string match grows with them until each refresh walks hundreds of lists.
    private static readonly Dictionary<IntPtr, Dictionary<string, VisualElement>> ProbeIdx = new();

    /// The match player behind a squad overview card, by the face instance; pruned in Tick.
    private static readonly Dictionary<IntPtr, string> MatchPlayer = new();
    private static readonly HashSet<string> MatchLogged = new();

    /// The career fields probed for a match player, read by QuickTier.
    private static readonly string[] QuickFields =
    {
        "TotalCareerClubAppearances", "TotalCareerLeagueAppearances", "TotalCareerClubGoals", "TotalCareerLeagueGoals",
        "TotalCareerLeagueCleanSheets", "TotalCareerLeagueAssists", "TotalCareerLeaguePlayerOfTheMatchAwards", "PlayerCareerClubCount",
        "BestPositionShortString", "CareerMilestonesSummary.MostSignificantMilestoneString"
    };

    /// Quick tiers already computed, by every number they were computed from.
    private static readonly Dictionary<string, int> QuickTiers = new();

    /// The wrappers opened for match faces, with their own overflow, so it can be given back.
    private static readonly Dictionary<IntPtr, (VisualElement element, StyleEnum<Overflow> overflow)> Opened = new();

    /// Quick quality for match cards: one frame colour per tier.
    // ReSharper disable once InconsistentNaming
    private static readonly Color[] TierRing =
    {
        new(0.549f, 0.518f, 0.463f),   // backup
        new(0.816f, 0.561f, 0.333f),   // solid
        new(0.812f, 0.839f, 0.863f),   // very good
        new(0.914f, 0.749f, 0.298f),   // excellent
        new(0.765f, 0.651f, 1.000f),   // outstanding
    };
    /// FM's own reading per player, from the paged list, remembered by player id (digits only, to match
    /// whatever form the panel probe gives): a card's frame follows that rating.
    internal static void NoteTier(string id, int tier)
    {
        // Reduced to digits, so "id:12345" and "12345" land on the same key. An input with no
        // digits is dropped.
        id = new string((id ?? "").Where(char.IsDigit).ToArray());
        if (id.Length == 0)
        {
            return;
        }
        // Cleared wholesale above 2000 entries. Cleared ids fall back to PageMemory or the quick
        // tier until FM reports them again.
        if (TierById.Count > 2000)
        {
            TierById.Clear();
        }
        // Clamped to 0..4 so it always indexes one of the five TierRing colours.
        TierById[id] = Math.Clamp(tier, 0, 4);
    }

    internal static int TierOf(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return -1;
        }
        // -1 means FM has no reading. MatchLook then asks QuickTier instead.
        return TierById.TryGetValue(id, out var v) ? v
            : PageMemory.LookOf(new[] { "id:" + id }) is { } m ? m.Item1 : -1;
    }

    private static readonly Dictionary<string, int> TierById = new();

    private static string _sig = "";

    private static Spot[] _sizes;

    /// The height each pitch face fits, logged once when the set of faces changes.
    private static readonly HashSet<string> SizeLogged = new();

    /// The shifts put into shirts this session, so every shift can be taken back however many faces there were.
    private static readonly Dictionary<IntPtr, (VisualElement shirt, StyleTranslate translate, StyleEnum<Overflow> overflow)> Shifted = new();

    /// Measures where Tick's time goes, for the support report. Changes only its own numbers: no scans, no work.
    internal static class Part
    {
        private static double _last;
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        private static readonly Dictionary<string, double> Sum = new();
        private static int _runs;
        /// <summary>
        /// The first report waits until 60 s of unscaled time, then one report per minute.
        /// </summary>
        private static float _at = 60f;

        public static void Start() => _last = Clock.Elapsed.TotalMilliseconds;

        public static void Mark(string name)
        {
            var now = Clock.Elapsed.TotalMilliseconds;
            // Each mark is charged the time since the previous mark, or since Start.
            Sum[name] = (Sum.TryGetValue(name, out var s) ? s : 0) + (now - _last);
            _last = now;
        }

        public static void Report()
        {
            _runs++;
            if (Time.unscaledTime < _at)
            {
                return;
            }
            _at = Time.unscaledTime + 60f;
            double total = 0;
            foreach (var v in Sum.Values)
            {
                total += v;
            }
            // Logged only when a run averages at least 4 ms. For example 900 ms over 200 runs is
            // 4.5 ms.
            if (total / Math.Max(1, _runs) >= 4)
            {
                Plugin.Logger.LogInfo("Tactics time per run: " + string.Join(", ", Sum.Select(kv => $"{kv.Key} {kv.Value / _runs:0.0} ms")));
            }
            // Reset after every window, whether logged or not, so each report covers one minute
            // only.
            Sum.Clear();
            _runs = 0;
        }
    }

    internal struct Spot { public float H, W, Top, Left; }

    public static void Tick()
    {
        Part.Start();
        Faces.RemoveAll(f => f.panel == null);

        // Pruned only above 300 entries, so a normal tick pays nothing. It runs after the dead
        // faces are dropped, because MatchPlayer is checked against the live list.
        if (Opened.Count > 300 || MatchPlayer.Count > 300)
        {
            var live = new HashSet<IntPtr>(Faces.Select(f => f.Pointer));
            foreach (var k in MatchPlayer.Keys.Where(k => !live.Contains(k)).ToList()) MatchPlayer.Remove(k);
            foreach (var k in Opened.Where(kv => kv.Value.element.panel == null).Select(kv => kv.Key).ToList()) Opened.Remove(k);
        }

        if (Shifted.Count > 300)
        {
            // A shirt node still alive can pass the panel check while no longer being the one shifted, and
            // unlike Opened there is no wrapped original to matter: this just lets them be shifted again.
            Shifted.Clear();
        }
        var wanted = new List<(VisualElement face, VisualElement shirt)>();
        var cards = new List<(VisualElement face, VisualElement shirt)>();
        var rows = new List<(VisualElement face, VisualElement shirt)>();
        foreach (var host in Hosts)
        {
            var onRows = host == "Shirt";    // the squad bar and the line-ups share this mesh; only the line-ups want faces
            foreach (var panel in Panels.FindAll(host))
            {
                // Under the shared "Shirt" mesh, only hosts that are an SIAspectRatioFitter count
                // as line-up rows.
                if (onRows && Tree.TypeName(panel) != "SIAspectRatioFitter")
                {
                    continue;
                }
                var shirt = Tree.Find(panel, x => Tree.TypeName(x) == "FMTacticsShirt");
                if (shirt == null || shirt.resolvedStyle.display == DisplayStyle.None)
                {
                    continue;
                }
                var card = !onRows && TacticsCards.TileOf(shirt) != null;
                // An existing face on the shirt is reused. Row faces bind to the player found by
                // RowPlayer.
                var face = Tree.ByName(shirt, FaceName) ?? Build(shirt, onRows ? RowPlayer(panel) : "position.Player");
                if (face == null)
                {
                    continue;
                }
                // MarkMatch runs once per face, because it tags the face with jm-face--known
                // first.
                if (onRows && !face.ClassListContains("jm-face--known")) MarkMatch(face, panel);
                (onRows ? rows : card ? cards : wanted).Add((face, shirt));
            }
        }
        MailShirts.RemoveAll(x => x == null || x.panel == null);
        foreach (var shirt in MailShirts)
        {
            // A mail shirt already collected through a panel is not placed twice.
            if (wanted.Any(p => p.shirt.Pointer == shirt.Pointer)) continue;
            var f = Tree.ByName(shirt, FaceName) ?? Build(shirt, "position.Player");
            if (f != null) wanted.Add((f, shirt));
        }

        // Every measurement first, then one pass of writes: interleaving the two made each shift disturb
        // the next shirt's measurement this round.
        var sig = new System.Text.StringBuilder();
        foreach (var (_, shirt) in wanted)
        {
            var r = shirt.worldBound;
            // Without the shirt's own translate, so a shifted shirt keeps its key.
            sig.Append((int)(r.x - shirt.style.translate.value.x.value)).Append(',').Append((int)r.y)
                .Append(',').Append((int)r.width).Append(',').Append((int)r.height).Append(';');
        }
        // Sizes are recomputed only when a rounded shirt rect changes or the face count does. The
        // length check also keeps sizes[i] in range in the loop below.
        if (sig.ToString() != _sig || _sizes == null || _sizes.Length != wanted.Count)
        {
            _sig = sig.ToString();
            _sizes = Sizes(wanted);
        }
        var sizes = _sizes;

        for (var i = 0; i < wanted.Count; i++)
        {
            Update(wanted[i].face, wanted[i].shirt, sizes[i], 0);
        }
        Part.Mark("search");
        foreach (var (face, shirt) in cards)
        {
            // Runs every tick, and Probe returns early for a path a face already has.
            foreach (var p in CardProbes) Probe(face, p);
            // While the save's name is not known, game.GameName gives it (the face cache keeps by save).
            if (Career.SaveName.Length == 0 && Bind.Value(ProbeIn(face, "game.GameName")) is { Length: > 0 } save)
            { Career.SaveName = save; Plugin.Logger.LogInfo("Tactics page: save '" + save + "' read."); }
            Update(face, shirt, TacticsCards.Spot(shirt), 1);
        }
        foreach (var (face, shirt) in rows)
        {
            // Only where a match was identified (MarkMatch): the probe there is the match player's.
            Update(face, shirt, face.ClassListContains("jm-face--match") ? MatchSpot(shirt, face.ClassListContains("jm-face--bar")) : RowSpot(shirt), 2);
        }
        Part.Mark("faces");
        TacticsPage.Tick();
        Part.Mark("page");
        TacticsCards.Layout(cards);
        Part.Mark("cards");
        Part.Report();
    }

    /// In the first candidate that has it already: asking FM to create it again on every refresh would
    /// overwrite what it already holds with the negative-cache default.
    private static void Probe(VisualElement face, string path)
    {
        if (ProbeIn(face, path) != null)
        {
            return;
        }
        var pr = Bind.Probe(path);
        face.Add(pr);
        // Bound at once, so the value is there within the same tick that the card reads it.
        Bind.Now(pr, 0);
        Index(face)[path] = pr;
    }

    private static Dictionary<string, VisualElement> Index(VisualElement face)
    {
        if (!ProbeIdx.TryGetValue(face.Pointer, out var m))
        {
            // Cleared wholesale above 400 faces. ProbeIn rebuilds entries through its tree search.
            if (ProbeIdx.Count > 400)
            {
                ProbeIdx.Clear();
            }
            ProbeIdx[face.Pointer] = m = new Dictionary<string, VisualElement>();
        }
        return m;
    }


    /// A face's probe for the path: from its index while still attached, else found in the tree
    /// (outside the plugin's lists) and indexed.
    internal static VisualElement ProbeIn(VisualElement face, string path)
    {
        if (face == null)
        {
            return null;
        }
        var m = Index(face);
        // A probe that has been detached from the tree no longer counts and is searched for again.
        if (m.TryGetValue(path, out var p) && p != null && p.hierarchy.parent != null)
        {
            return p;
        }
        p = Tree.FindOutside(face, x => x.name == "jm-probe" && Bind.PathOf(x) == path, "jm-tlists");
        if (p != null)
        {
            m[path] = p;
        }
        return p;
    }

    /// The player behind a squad bar shirt: the nearest card, up to four levels up, whose name probe is known.
    private static string RowPlayer(VisualElement host)
    {
        var up = 0;
        for (var n = host.hierarchy.parent; n != null && up < 4; n = n.hierarchy.parent, up++)
        {
            // The plugin's own jm- elements are skipped, so a face's own probe never names its
            // player.
            var probe = Tree.Find(n, x => !(x.name ?? "").StartsWith("jm-") && NamePrefix(Bind.PathOf(x)) != null);
            if (probe != null)
            {
                return NamePrefix(Bind.PathOf(probe));
            }
        }
        // With no card within four levels, it falls back to the plain "Player" path.
        return "Player";
    }

    private static string NamePrefix(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        foreach (var s in new[] { ".ShirtName", ".InitialSurname", ".Name" })
        {
            // Matched case-insensitively, and the prefix must be non-empty. For example
            // "squad.Player.ShirtName" gives "squad.Player".
            if (path.EndsWith(s, StringComparison.OrdinalIgnoreCase) && path.Length > s.Length)
            {
                return path[..^s.Length];
            }
        }
        return null;
    }

    private static void MarkMatch(VisualElement face, VisualElement host)
    {
        // Marked before the overview check, so a face outside the match overview is never
        // rechecked in later ticks.
        face.AddToClassList("jm-face--known");
        // Only inside the match overview; the squad bar there gets its own class.
        var match = false;
        var bar = false;
        // Walks all the way to the root. Any squad-overview-item ancestor met below
        // OverviewPrototype marks the bar.
        for (var n = host.hierarchy.parent; n != null; n = n.hierarchy.parent)
        {
            if (n.ClassListContains("squad-overview-item"))
            {
                bar = true;         // the squad bar: larger faces, bigger shirts inside (styled in CSS)
            }
            if (n.name == "OverviewPrototype")
            {
                match = true;
                break;
            }
        }
        if (!match)
        {
            return;
        }
        face.AddToClassList("jm-face--match");
        if (bar)
        {
            face.AddToClassList("jm-face--bar");
        }

        // The player behind the card: the face's own probe path; known fields are then requested for THAT player.
        var probePath = Bind.PathOf(Tree.Find(face, x => x.name == "jm-probe")) ?? "";
        // For example "team.Player3.UniqueId" gives "team.Player3". Any path not ending in
        // .UniqueId leaves the id empty and requests no fields.
        var id = probePath.EndsWith(".UniqueId") ? probePath[..^".UniqueId".Length] : "";
        if (id.Length > 0)
        {
            MatchPlayer[face.Pointer] = id;
            foreach (var q in QuickFields)
            {
                Probe(face, id + "." + q);
            }
        }
        // Opens overflow from the face's shirt up to the host's parent, inclusive.
        Open(face.hierarchy.parent, host.hierarchy.parent);
        if (MatchLogged.Add(bar ? "bar" : "tile"))
        {
            Plugin.Logger.LogInfo($"Match overview: faces {(bar ? "in the squad bar" : "in the line-ups")} square with tier frame (players via {probePath}).");
        }
    }

    /// FM's shirts are clipped to their widget; faces standing on the shirt edge need the wrapper opened.
    private static void Open(VisualElement from, VisualElement to)
    {
        for (var n = from; n != null; n = n.hierarchy.parent)
        {
            // The overflow is recorded only on the first visit, so a later pass cannot replace the
            // original with the Visible written below.
            if (!Opened.ContainsKey(n.Pointer))
            {
                Opened[n.Pointer] = (n, n.style.overflow);
            }
            if (n.style.overflow.value != Overflow.Visible || n.style.overflow.keyword != StyleKeyword.Undefined)
            {
                n.style.overflow = Overflow.Visible;
            }
            // With no target, only the first element is opened.
            if (to == null || n.Pointer == to.Pointer)
            {
                break;
            }
        }
    }

    /// A quick tier from FM's career numbers for the match player, -1 until they arrive.
    private static int QuickTier(VisualElement face, string id)
    {
        string player;
        // One player field from this face's probes, plain text, empty until it arrives.
        string V(string q) { var t = ProbeIn(face, player + "." + q); return t == null ? "" : Bind.Plain(Bind.Value(t)) ?? ""; }
        // Commas and dots are removed before the first digit run is read, so "1,234" and "1.234"
        // both give 1234. No digits gives 0.
        int I(string v) { var mm = System.Text.RegularExpressions.Regex.Match(V(v).Replace(",", "").Replace(".", ""), @"[0-9]+"); return mm.Success && int.TryParse(mm.Value, out var x) ? x : 0; }
        if (!MatchPlayer.TryGetValue(face.Pointer, out player))
        {
            return -1;
        }
        var apps = Math.Max(I("TotalCareerClubAppearances"), I("TotalCareerLeagueAppearances"));
        // Zero appearances means the probes have not delivered yet. -1 is returned uncached, so
        // the tier is computed once the numbers arrive.
        if (apps == 0)
        {
            return -1;
        }
        var posStr = V("BestPositionShortString");
        var topPos = posStr.Trim().ToUpperInvariant();
        var milestone = V("CareerMilestonesSummary.MostSignificantMilestoneString").Trim();
        // A best position starting with GK or TW counts as a keeper.
        var keeper = topPos.StartsWith("GK") || topPos.StartsWith("TW");
        // The larger of the club and the league goal counters.
        var goals = Math.Max(I("TotalCareerClubGoals"), I("TotalCareerLeagueGoals"));
        var cs = I("TotalCareerLeagueCleanSheets");
        var assists = I("TotalCareerLeagueAssists");
        var potm = I("TotalCareerLeaguePlayerOfTheMatchAwards");
        var clubs = I("PlayerCareerClubCount");
        // Memoised by every number read.
        var key = id + "|" + posStr + "|" + apps + "|" + goals + "|" + cs + "|" + assists + "|" + potm + "|" + clubs + "|" + milestone;
        if (QuickTiers.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // A milestone is passed as a one-item list with a trailing '|'. No milestone passes null.
        var sigs = milestone.Length > 0 ? new List<string> { milestone + "|" } : null;
        var t = Math.Clamp(Career.Quick(apps, goals, cs, keeper, assists, potm, clubs, posStr, Plugin.German, sigs).Tier, 0, 4);
        // Cleared wholesale above 600 entries, after which tiers are simply recomputed.
        if (QuickTiers.Count > 600)
        {
            QuickTiers.Clear();
        }
        QuickTiers[key] = t;
        // MatchLogged also holds the "bar"/"tile" keys. Together they cap these log lines at 60
        // entries.
        if (MatchLogged.Count < 60 && MatchLogged.Add("quick" + id))
        {
            Plugin.Logger.LogInfo($"Match overview: tier {t} for player {id} from FM's career numbers (apps {apps}, goals {goals}, assists {assists}, clubs {clubs}, '{milestone}').");
        }
        return t;
    }

    /// Nearly square, standing on the shirt's visible bottom (the squad bar: its own), centred horizontally.
    private static Spot MatchSpot(VisualElement shirt, bool bar)
    {
        var h0 = shirt.layout.height;
        var width = shirt.layout.width;
        if (float.IsNaN(h0) || h0 < 1)
        {
            // 32 px stands in until the shirt has a layout, and the face is corrected on a later
            // tick.
            h0 = width = 32;
        }
        // For a 32 px shirt, a tile face is 43 high and 39 wide, and a bar face is 61 high and 55
        // wide.
        var h = (float)Math.Round(h0 * (bar ? 1.9f : 1.35f));
        var w = (float)Math.Round(h * 0.9f);
        var fitter = shirt.hierarchy.parent;
        while (fitter != null && Tree.TypeName(fitter) != "SIAspectRatioFitter")
        {
            fitter = fitter.hierarchy.parent;
        }
        var napHeight = fitter?.hierarchy.parent?.layout.height;
        var shown = napHeight.GetValueOrDefault(h0);
        // The visible height comes from the fitter's parent, capped at the shirt height. It is
        // used only when it is at least 8 px, otherwise the full shirt height is used.
        var nap = !float.IsNaN(shown) && shown >= 8 ? Math.Min(h0, shown) : h0;
        return new Spot { H = h, W = w, Top = bar ? h0 - h + 2 : nap - h, Left = (width - w) / 2 };
    }

    // ReSharper disable once InconsistentNaming
    private static Spot[] Sizes(List<(VisualElement face, VisualElement shirt)> pairs)
    {
        var n = pairs.Count;
        var sizes = new Spot[n];
        // The face stands centred on its shirt's bottom edge; its width follows from its height.
        var shirt = new Rect[n];
        // The face is centred on the shirt and stands on its bottom edge. Its width is always h ×
        // Ratio, for example h 60 gives a width of 49.2.
        Rect Face(int k, float h) { var s = shirt[k]; var w = h * Ratio; return new Rect(s.center.x - w / 2, s.yMax - h, w, h); }

        var headroom = new Rect[n];
        var scale = new float[n];
        var drawn = new bool[n];
        for (var i = 0; i < n; i++)
        {
            var shirtEl = pairs[i].shirt;
            var w = shirtEl.worldBound;
            var lw = shirtEl.layout.width;
            if (!(!Ok(w) || lw < 1 || float.IsNaN(lw)))
            {
                drawn[i] = true;
                // World width over layout width, floored at 0.1 so a collapsed layout cannot
                // produce a zero scale.
                scale[i] = Math.Max(0.1f, w.width / lw);
                // The shirt's own translate is converted to world units and subtracted, so a
                // shifted shirt is measured at its unshifted place and a shift cannot feed back
                // into its own size.
                var rv = shirtEl.style.translate.value.x.value * scale[i];
                shirt[i] = new Rect(w.x - rv, w.y, w.width, w.height);
                headroom[i] = shirt[i];
                var up = 0;
                // Headroom grows by up to six ancestors. It stops at the first one that is invalid
                // or larger than 3.2× the shirt's height or 3.5× its width. For a 40×50 shirt,
                // that limit is 160 high or 140 wide.
                for (var anc = shirtEl.hierarchy.parent; anc != null && up < 6; anc = anc.hierarchy.parent, up++)
                {
                    var r = anc.worldBound;
                    if (!Ok(r) || r.height > w.height * 3.2f || r.width > w.width * 3.5f)
                    {
                        break;
                    }
                    headroom[i] = Union(headroom[i], new Rect(r.x - rv, r.y, r.width, r.height));
                }
            }
        }

        var cap = new Dictionary<IntPtr, float>();
        for (var i = 0; i < n; i++)
        {
            if (!drawn[i]) continue;
            var panel = pairs[i].shirt.panel;
            // The largest size still clear of every other shirt and of every other face.
            var best = MaxScale;
            // Steps down from 2.3 in 0.05 steps and stops at the first scale that fits. If none
            // fits, the loop ends at MinScale, so the chosen scale is never far below 1.4.
            for (; best > MinScale; best -= 0.05f)
            {
                var face = Face(i, shirt[i].height * best);
                var all = true;
                for (var j = 0; j < n && all; j++)
                {
                    if (j == i || !drawn[j] || pairs[j].shirt.panel != panel) continue;
                    var other = new Rect(headroom[j].x - Gap, headroom[j].y - Gap, headroom[j].width + 2 * Gap, headroom[j].height + 2 * Gap);
                    // A neighbour already overlapping this shirt is the formation's own cover, not crowding.
                    if (Hits(shirt[i], other)) continue;
                    // The face is checked against the neighbour's padded area and against the
                    // neighbour's own face at the same scale, since both faces will get the
                    // panel's one size.
                    if (Hits(face, other) || Hits(face, Face(j, shirt[j].height * best))) all = false;
                }
                if (all) break;
            }
            var key = panel == null ? IntPtr.Zero : pairs[i].shirt.panel.visualTree.Pointer;
            // The cap per panel is the smallest fit among its faces. Shirts with no panel share
            // the IntPtr.Zero key.
            cap[key] = cap.TryGetValue(key, out var c) ? Math.Min(c, best) : best;
        }

        for (var i = 0; i < n; i++)
        {
            var shirtEl = pairs[i].shirt;
            var layoutH = shirtEl.layout.height;
            var layoutW = shirtEl.layout.width;
            if (!drawn[i] || float.IsNaN(layoutH))
            {
                sizes[i] = new Spot { H = 30, Top = 0, Left = 0 };
                continue;
            }
            var k = shirtEl.panel == null ? IntPtr.Zero : shirtEl.panel.visualTree.Pointer;
            // One size per panel: the smallest fit among its faces, at the shirt's layout height.
            var h = (float)Math.Round(layoutH * (cap.TryGetValue(k, out var fit) ? fit : MinScale));
            sizes[i] = new Spot { H = h, W = (float)Math.Round(h * Ratio), Top = layoutH - h, Left = (layoutW - h * Ratio) / 2 };
        }
        if (n > 0 && SizeLogged.Count < 40 && SizeLogged.Add(n + ":" + string.Join(",", sizes.Select(x => x.H))))
        {
            Plugin.Logger.LogInfo($"Faces on the pitch: {n}, height {sizes.Min(x => x.H):0}–{sizes.Max(x => x.H):0} px (shirt {pairs[0].shirt.layout.height:0}).");
        }
        return sizes;
    }

    private static Rect Union(Rect a, Rect b) => Rect.MinMaxRect(Math.Min(a.xMin, b.xMin), Math.Min(a.yMin, b.yMin), Math.Max(a.xMax, b.xMax), Math.Max(a.yMax, b.yMax));
    private const float Ratio = 0.82f;       // their head share, width / height (portraits show chest up)
    private const float Gap = 3;
    private const float MinScale = 1.4f;
    private const float MaxScale = 2.3f;

    /// Intersection by more than a pixel, so a face standing exactly on a shirt's edge does not count as on it.
    private static bool Hits(Rect a, Rect b) => a.xMin < b.xMax - 0.5f && b.xMin < a.xMax - 0.5f && a.yMin < b.yMax - 0.5f && b.yMin < a.yMax - 0.5f;

    private static bool Ok(Rect r) => r.width > 0.5f && r.height > 0.5f && !float.IsNaN(r.width) && !float.IsNaN(r.height);

    // ReSharper disable once InconsistentNaming
    private static void MatchLook(VisualElement face, VisualElement shirt, Spot spot, string id)
    {
        // FM's own reading where it is known; a quick read of her stats until then.
        var tier = TierOf(id);
        if (tier < 0)
        {
            tier = QuickTier(face, id);
        }
        // An unknown tier (-1) falls back to the first, backup colour.
        var ring = TierRing[Math.Max(0, tier)];
        // All four sides are always written together, so the top colour stands for all of them.
        if (face.style.borderTopColor.value != ring)          // fixed sizes otherwise: no layout churn per match player
        {
            face.style.borderTopColor = ring;
            face.style.borderBottomColor = ring;
            face.style.borderLeftColor = ring;
            face.style.borderRightColor = ring;
        }

        var label = Tree.ByName(shirt, "jm-face-nr")?.TryCast<Label>();
        if (label == null)
        {
            return;
        }
        if (!label.ClassListContains("jm-face__nr--match"))
        {
            label.AddToClassList("jm-face__nr--match");
        }
        var jersey = Tree.ByName(shirt, "fm-tactics-shirt-number");
        var your = jersey == null ? new Color(0.914f, 0.753f, 0.165f) : jersey.resolvedStyle.color;
        // Forced opaque so a faded jersey colour still gives a solid badge.
        your.a = 1;
        if (label.style.backgroundColor.value != your)
        {
            label.style.backgroundColor = your;
        }
        // BT.601 luma weights. Above 0.55 the badge background counts as bright and gets
        // near-black text, otherwise off-white.
        var dark = 0.299f * your.r + 0.587f * your.g + 0.114f * your.b > 0.55f;
        var text = dark ? new Color(0.09f, 0.08f, 0.07f) : new Color(0.97f, 0.95f, 0.91f);
        if (label.style.color.value != text)
        {
            label.style.color = text;
        }
        // The number badge sits at the face's bottom-right corner, 12 px in from the right and 11
        // px up from the bottom.
        float x = spot.Left + spot.W - 12, y = spot.Top + spot.H - 11;
        if (Math.Abs(label.style.left.value.value - x) > 0.5f) label.style.left = x;
        if (Math.Abs(label.style.top.value.value - y) > 0.5f) label.style.top = y;
    }


    /// The squad bar's no-face shirt: FM's own number, sized to the shirt.
    private static Spot RowSpot(VisualElement shirt)
    {
        float h = shirt.layout.height, width = shirt.layout.width;
        if (float.IsNaN(h) || h < 1)
        {
            // For example, h 24 gives size 30 with Top and Left both −3.
            h = width = 24;
        }
        var size = (float)Math.Round(h * 1.25f);
        return new Spot { H = size, W = size, Top = (h - size) / 2, Left = (width - size) / 2 };
    }

    private static VisualElement Build(VisualElement shirt, string player)
    {
        // A missing template returns no face, and Tick tries again on its next pass.
        var pic = Templates.Instantiate("PersonPicture");
        if (pic == null)
        {
            return null;
        }
        var face = new VisualElement { name = FaceName, pickingMode = PickingMode.Ignore };
        face.AddToClassList(FaceName);

        // FM's own image pipeline does the work: the remapped picture loads and caches itself, exactly as
        // on the team panel, so faces arrive without any PNG files or image decoding of our own.
        var remap = Bind.Remap("person", player, 1145176065u);
        remap.AddToClassList("jm-face__remap");
        pic.AddToClassList("jm-face__picture");
        remap.Add(pic);

        // Pasted faces: a PNG shown instead of the remapped picture where one exists, read per refresh
        // from this face's own probe below.
        var file = new Image
        {
            name = "jm-face-file",
            pickingMode = PickingMode.Ignore,
            scaleMode = ScaleMode.ScaleAndCrop
        };
        file.AddToClassList("jm-face__picture");
        file.style.display = DisplayStyle.None;

        face.Add(remap);
        face.Add(file);
        // The probe has to exist from the first pass: everything behind it (the pasted face, the match
        // frame colours) reads the player id from it.
        face.Add(Bind.Probe(player + ".UniqueId"));
        // Starts invisible until its own first refresh has shown it the right face: the generic FM body
        // otherwise flashes in front of the real one.
        face.style.opacity = 0;
        shirt.hierarchy.Add(face);
        // Bound at once, so the first Update already sees the probe's value.
        Bind.Now(face, 0);
        // The face must not take clicks meant for the shirt beneath.
        IgnoreClicks(face);
        Faces.Add(face);
        if (!_logged)
        {
            _logged = true;
            Plugin.Logger.LogInfo("Faces placed on the tactics pitch.");
        }
        return face;
    }

    /// Places the face on its shirt at the spot, kind 0 for the pitch, 1 for squad cards, 2 for rows.
    // ReSharper disable once InconsistentNaming
    private static void Update(VisualElement face, VisualElement shirt, Spot spot, int kind)
    {
        // The face is kept the shirt's last child so it draws over FM's art. RowNumber later moves
        // its label above the face.
        if (shirt.hierarchy.IndexOf(face) != shirt.hierarchy.childCount - 1)
        {
            face.BringToFront();
        }
        IgnoreClicks(face);               // written every round: the game's own updates reset this flag

        // Width from the spot, else from the height.
        float h = spot.H, width = spot.W > 0 ? spot.W : (float)Math.Round(h * Ratio);
        face.EnableInClassList("jm-face--card", kind == 1);      // the squad page's taller composition
        face.EnableInClassList("jm-face--row", kind == 2);       // the squad bar / line-up composition
        // Written only when something moved by more than half a pixel, to avoid a layout pass
        // every tick.
        if (Math.Abs(face.resolvedStyle.height - h) > 0.5f || Math.Abs(face.resolvedStyle.width - width) > 0.5f || Math.Abs(face.resolvedStyle.top - spot.Top) > 0.5f || Math.Abs(face.resolvedStyle.left - spot.Left) > 0.5f)
        {
            face.style.width = width;
            face.style.height = h;
            face.style.left = spot.Left;
            face.style.top = spot.Top;
        }
        Shift(shirt, 0f);

        // FM's own shirt art hides behind a face showing a picture and comes back without one.
        Kit(shirt, face, !HasPicture(face));

        // Rows carry the shirt number on the face.
        if (kind == 2)
        {
            RowNumber(shirt, HasPicture(face));
        }
        GraphicsIndex.StartBuilding();
        var pasted = Tree.ByName(face, "jm-face-file")?.TryCast<Image>();
        var probe = Tree.ByName(face, "jm-probe");
        if (pasted != null && probe != null)
        {
            // Digits only, to match the keys that NoteTier stores.
            var idText = System.Text.RegularExpressions.Regex.Replace(Bind.Value(probe), @"\D", "");
            if (kind == 2 && face.ClassListContains("jm-face--match"))
            {
                MatchLook(face, shirt, spot, idText);
            }
            var image = idText.Length > 0 ? GraphicsIndex.Face(idText) : null;
            if (pasted.image != image)                              // a fresh texture on a new paint
            {
                pasted.image = image;
            }
            var show = image != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (pasted.style.display.value != show)
            {
                pasted.style.display = show;
            }
            // The generic picture is hidden while a pasted face shows.
            var remap = Tree.Find(face, x => x.ClassListContains("jm-face__remap"));
            // Hidden by opacity, not display. HasPicture checks display, so the remapped picture
            // still counts as the face's picture.
            var want = image != null ? 0f : 1f;
            if (remap != null && remap.style.opacity.value != want)
            {
                remap.style.opacity = want;
            }
            // jm-face--real (in CSS) unless a drawn face is pasted.
            var seen = image == null || !GraphicsIndex.IsDrawnFace(idText);
            if (face.ClassListContains("jm-face--real") != seen)
            {
                face.EnableInClassList("jm-face--real", seen);
            }
        }

        // Shown only once its own picture is on it: until then the picture is absent and the shirt shows.
        var show2 = HasPicture(face) ? 1f : 0f;
        if (face.style.opacity.value != show2)
        {
            face.style.opacity = show2;
        }
    }

    /// FM's own shirt art: hidden while a face with a picture stands on the shirt, given back otherwise.
    private static void Kit(VisualElement shirt, VisualElement face, bool seen)
    {
        for (var i = 0; i < shirt.hierarchy.childCount; i++)
        {
            var c = shirt.hierarchy[i];
            // Skips the face and the plugin's own jm- children, such as the number label.
            if (c.Pointer == face.Pointer || (c.name ?? "").StartsWith("jm-"))
            {
                continue;
            }
            // True when the child carries an inline opacity of 0, the value written below.
            var shown = c.style.opacity.keyword == StyleKeyword.Undefined && c.style.opacity.value == 0;
            if (seen)
            {
                // Back to whatever FM had: restoring other art simply clears our write.
                if (shown) c.style.opacity = StyleKeyword.Null;
            }
            else if (!shown)
            {
                c.style.opacity = 0;
            }
        }
        // A face standing over the shirt's edge must not be clipped.
        if (!seen && shirt.style.overflow.value != Overflow.Visible)
        {
            shirt.style.overflow = Overflow.Visible;
        }
    }

    /// A row child showing the player's own shirt number, hidden while no face is standing on the shirt.
    private static void RowNumber(VisualElement shirt, bool shown)
    {
        var rn = Tree.ByName(shirt, "jm-face-nr")?.TryCast<Label>();
        if (rn == null)
        {
            rn = new Label { name = "jm-face-nr", pickingMode = PickingMode.Ignore };
            rn.AddToClassList("jm-face__nr");
            shirt.hierarchy.Add(rn);
        }
        if (shirt.hierarchy.IndexOf(rn) != shirt.hierarchy.childCount - 1)
        {
            rn.BringToFront();
        }
        // With no picture the text is empty, and the label is then hidden below.
        var text = shown ? Bind.Plain(Tree.Text(Tree.ByName(shirt, "fm-tactics-shirt-number"))) ?? "" : "";
        if (rn.text != text)
        {
            rn.text = text;
        }
        var show = text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        if (rn.style.display.value != show) rn.style.display = show;
    }

    /// Shifts the whole shirt slot, remembering FM's own translate (it animates shirts around, e.g. when a
    /// role card is being chosen) so the offset can be taken back.
    private static void Shift(VisualElement shirt, float x)
    {
        if (!Shifted.ContainsKey(shirt.Pointer))
        {
            // Nothing is recorded while no offset is asked for, so RemoveAll has nothing to undo
            // for such shirts.
            if (Math.Abs(x) < 0.5f)
            {
                return;                                 // FM's own layout already works out here
            }
            // The original translate and overflow are kept for RemoveAll.
            Shifted[shirt.Pointer] = (shirt, shirt.style.translate, shirt.style.overflow);
            // The shifted slot sticks out of its place: no clipping on the shirt.
            shirt.style.overflow = Overflow.Visible;
        }
        if (Math.Abs(shirt.style.translate.value.x.value - x) > 0.5f)
        {
            shirt.style.translate = new Translate(x, 0);
        }
    }

    private static void IgnoreClicks(VisualElement e, int depth = 0)
    {
        // Depth is capped at 30 to bound the recursion.
        if (e == null || depth > 30)
        {
            return;
        }
        e.pickingMode = PickingMode.Ignore;
        for (var i = 0; i < e.hierarchy.childCount; i++)
        {
            IgnoreClicks(e.hierarchy[i], depth + 1);
        }
    }

    /// Any shown image with a texture or sprite counts, at any depth below a shown element.
    internal static bool HasPicture(VisualElement e, int depth = 0)
    {
        if (e == null || depth > 30)
        {
            return false;
        }
        var img = e.TryCast<Image>();
        if (img != null && (img.image != null || img.sprite != null) && img.resolvedStyle.display != DisplayStyle.None)
        {
            return true;
        }
        for (int n = e.hierarchy.childCount, i = 0; i < n; i++)
        {
            var c = e.hierarchy[i];
            // Hidden subtrees are skipped, so a picture inside one does not count.
            if (c.resolvedStyle.display != DisplayStyle.None && HasPicture(c, depth + 1))
            {
                return true;
            }
        }
        return false;
    }

    private static bool _logged;

    public static void RemoveAll()
    {
        foreach (var f in Faces)
        {
            try
            {
                // The art is restored while the face is still a child, since Kit needs the face to
                // skip it.
                var shirt = f.hierarchy.parent;
                if (shirt != null)
                {
                    Kit(shirt, f, true);          // hands FM's own shirt art back before the face goes
                }
            }
            catch (Exception)
            {
            }

            // A separate try, so a failure giving back the art still lets the number label go.
            try
            {
                var shirt = f.hierarchy.parent;
                if (shirt != null)
                {
                    Tree.ByName(shirt, "jm-face-nr")?.RemoveFromHierarchy();
                }
            }
            catch (Exception)
            {
            }

            f.RemoveFromHierarchy();
        }
        Faces.Clear();

        foreach (var v in Opened.Values)
        {
            try
            {
                // The stored inline value is written back, including an undefined one.
                v.element.style.overflow = v.overflow;
            }
            catch (Exception)
            {
            }
        }
        Opened.Clear();
        MatchPlayer.Clear();
        TacticsCards.RemoveAll();
        TacticsPage.RemoveAll();

        foreach (var v in Shifted.Values)
        {
            try
            {
                v.shirt.style.translate = v.translate;
                v.shirt.style.overflow = v.overflow;
            }
            catch (Exception)
            {
            }
        }
        Shifted.Clear();
    }
}
