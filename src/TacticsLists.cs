/*
 * Builds a player's career card for the tactics screen. It uses career data already held in
 * PageMemory or in earlier results, or else binds hidden elements to the game's lists and waits
 * for them to fill. For returns a CardData when season rows are known and otherwise queues the
 * player, and Start turns a queued player into a Job with one or two hidden binding hosts. Tick
 * polls those hosts, and Finish removes them and stores any result in Read, which later For calls
 * use. A job starts only while fewer than three run, and all state lives in static collections
 * keyed by the player string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static class TacticsLists
{
    /// <summary>
    /// Returns null while nothing is known, and may queue or start a read job as a side effect, so
    /// callers must call it again on a later pass to get the card.
    /// </summary>
    internal static CardData For(VisualElement face, string who, string id, string position, bool german, string top = "")
    {
        if (string.IsNullOrWhiteSpace(who)) return null;
        List<string> keys = PageMemory.KeysOf(who);
        List<Career.Row> made = null;
        bool done = false;
        List<string> made_list = null;

        // A finished job's result takes precedence over page memory; k stays null when there is
        // none, which the re-read check below relies on.
        if (Read.TryGetValue(who, out TacticsLists.Known k))
        {
            made = k.Rows;
            done = k.Keeper;
            // A fallback read found no milestones, so milestones are rebuilt each call from page
            // memory or the top text rather than taken from the stored empty list.
            made_list = k.Fallback ? StonesLikeProfile(keys, top) : k.Stones;
        }
        else
        {
            PageMemory.CareerData page = PageMemory.CareerOf(keys);
            if (page != null) { made = page.Rows; done = page.Keeper; made_list = StonesLikeProfile(keys, top); }
        }
        // A fallback result is read again when milestones are found elsewhere. This happens at
        // most three times per player, and only after 4 s have passed since that player's last job
        // ended.
        if (k != null && k.Fallback && MilestoneContext.AnyFound && !Jobs.ContainsKey(who)
            && face?.panel != null && Again.GetValueOrDefault(who) < 3
            && Time.unscaledTime - LastEnd.GetValueOrDefault(who) > 4f)
        { Again[who] = Again.GetValueOrDefault(who) + 1; Waiting.Add(who); }
        if (Waiting.Contains(who) && made != null && Jobs.Count < 3)
            Start(face, who, id, position, top);
        if (made != null)
        {
            // The key changes when the position, row count, first three rows, milestone count or
            // language changes. For example, position "GK" with 5 rows and 2 milestones gives
            // "GK|5|<first three rows>|2|False" for german false.
            string key = $"{position}|{made.Count}|{string.Join("/", made.Take(3).Select(r => string.Join(",", r.Cells)))}|{made_list?.Count ?? 0}|{german}";
            if (Cache.TryGetValue(who, out var cached) && cached.Key == key) return cached.Card;
            CardData card = Career.Full(made, done, position, german, made_list, keys);
            Cache[who] = (key, card);
            return card;
        }
        // Players in Failed are not queued by this path, and neither are players with a running
        // job or a face off any panel.
        if (!Failed.Contains(who) && !Jobs.ContainsKey(who) && face?.panel != null) Waiting.Add(who);
        if (Waiting.Contains(who) && Jobs.Count < 3) Start(face, who, id, position, top);
        return null;
    }

    /// <summary>
    /// Prefers page milestones. Otherwise it gives one entry holding the trimmed top text plus "|",
    /// or an empty list, and never returns null.
    /// </summary>
    private static List<string> StonesLikeProfile(List<string> keys, string top)
    {
        List<string> stones = PageMemory.MilestonesOf(keys);
        if (stones != null && stones.Count > 0) return stones;
        if (!string.IsNullOrWhiteSpace(top)) return new List<string> { top.Trim() + "|" };
        return new List<string>();
    }

    /// <summary>
    /// The host is absolutely placed, has zero size, is hidden and ignores picking, so it binds
    /// data without changing the layout or catching input.
    /// </summary>
    private static VisualElement Host(VisualElement owner, string from, params string[] extraProbes)
    {
        VisualElement host = new() { name = HostName, pickingMode = PickingMode.Ignore };
        host.style.position = Position.Absolute;
        host.style.width = 0f;
        host.style.height = 0f;
        host.style.overflow = Overflow.Hidden;
        host.style.visibility = Visibility.Hidden;
        BindingRemapper remapper = BindList.Build(true, from, "player");
        // Each extra path becomes a probe, which State and Finish later find by path to report
        // values.
        foreach (string path in extraProbes) remapper.Add(Bind.Probe(path));
        host.Add(remapper);
        owner.Add(host);
        Bind.Now(host, 0);
        return host;
    }

    /// <summary>
    /// Removing the player from Waiting first keeps For from starting a second job for the same
    /// player.
    /// </summary>
    private static void Start(VisualElement face, string who, string id, string position, string top)
    {
        Waiting.Remove(who);
        Job job = new() { Face = face, Who = who, Id = id, Position = position, Top = top, Started = Time.unscaledTime };
        job.Ways.Add(new Way
        {
            Name = "tile-path",
            Owner = face,
            Host = Host(face, "position.Player",
                "position.Player.CareerStatsPerSeason",
                "position.Player.CareerMilestones.MilestoneYearList",
                MilestoneFilter,
                "position.Player.CareerMilestones.MilestoneTotalCount",
                "position.Player.CareerMilestones.MilestoneAwardCount",
                "position.Player.CareerMilestones.MilestoneHonoursCount",
                "position.Player.CareerMilestonesSummary.MilestoneTallyString"),
            Lists = new Career.ListSet("position.Player", "") { Honours = false },
        });
        // The table way is added only when the tactics page has a row for this id, so a job has
        // one or two ways.
        VisualElement row = TacticsPage.RowFace(id);
        if (row != null)
            job.Ways.Add(new Way { Name = "table", Owner = row, Host = Host(row, "Player"), Lists = new Career.ListSet("player", "") { Honours = false } });
        Jobs[who] = job;
    }

    /// <summary>
    /// At most one running job per player; Tick iterates over a copy because Finish removes
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, TacticsLists.Job> Jobs = new();
    /// <summary>
    /// Counts fallback re-reads per player, capped at 3 by For.
    /// </summary>
    private static readonly Dictionary<string, int> Again = new();
    /// <summary>
    /// When each player's last job ended; For waits 4 s after it before a re-read.
    /// </summary>
    private static readonly Dictionary<string, float> LastEnd = new();
    internal static string FeedInfo(BindList.Feed f) => $"callbacks {f.Calls}, entries {f.Count}, value {f.Latest?.GetIl2CppType().Name ?? "none"}";
    /// <summary>
    /// Results kept after a job ends; Clear does not empty it.
    /// </summary>
    private static readonly Dictionary<string, TacticsLists.Known> Read = new();
    private static readonly HashSet<string> Failed = new();
    private static readonly HashSet<string> Waiting = new();
    /// <summary>
    /// Last card per player with the key it was built from.
    /// </summary>
    private static readonly Dictionary<string, (string Key, CardData Card)> Cache = new();

    private sealed class Job
    {
        public VisualElement Face;
        public string Who;
        public string Id;
        public string Position;
        public string Top;
        public float Started;
        public readonly List<Way> Ways = new();
        /// <summary>
        /// Starts at -1 so the first count read always counts as a change and sets BoundAt.
        /// </summary>
        public int BoundCount = -1;
        public float BoundAt;
        /// <summary>
        /// Set once the slow-job log line has been written for this job.
        /// </summary>
        public bool Told;
        public bool Shown;
    }

    private sealed class Known
    {
        public List<Career.Row> Rows;
        public bool Keeper;
        public List<string> Stones;
        /// <summary>
        /// True when the read ended with no milestones.
        /// </summary>
        public bool Fallback;
    }

    private sealed class Way
    {
        public string Name;
        public VisualElement Owner;
        public VisualElement Host;
        public Career.ListSet Lists;
    }

    private const int MaxActive = 3;
    private const float Timeout = 25f;
    private const string HostName = "jm-tlists";
    private static readonly Dictionary<string, int> Restarts = new();

    /// <summary>
    /// Each slow pass, before the cards are filled: every running job reads its ways. The first way
    /// with seasons ends the job read once its milestone count has held for a second (none after
    /// 12 s reads like the profile card). A job whose face left ends, and its player starts again
    /// from For, up to 3 times; a job past the timeout ends for good.
    /// </summary>
    internal static void Tick()
    {
        foreach (Job job in Jobs.Values.ToList())
        {
            float age = Time.unscaledTime - job.Started;
            // Any host leaving its panel ends the job. The restart count here is separate from
            // Again, and after the fourth loss the player goes to Failed.
            if (job.Face.panel == null || job.Ways.Any(w => w.Host.panel == null))
            {
                Finish(job, null, null, false, "face gone");
                if ((Restarts[job.Who] = Restarts.GetValueOrDefault(job.Who) + 1) > 3) Failed.Add(job.Who);
                continue;
            }
            Known read = null;
            string way = null;
            try
            {
                foreach (Way w in job.Ways)
                {
                    List<Career.Row> rows = Career.SeasonRows(w.Host, job.Who, job.Position, out bool keeper, w.Lists);
                    List<string> stones = Career.BoundMilestones(w.Host, job.Who, w.Lists, out bool bound);
                    // Ways are tried in order, and only the first way with season rows is judged,
                    // even when it is not yet stable.
                    if (rows == null) continue;
                    job.Shown = true;
                    int n = stones?.Count ?? 0;
                    if (n != job.BoundCount) { job.BoundCount = n; job.BoundAt = Time.unscaledTime; }
                    // && binds tighter than ||, so either stable bound milestones or none after 12
                    // s ends the read. Fallback follows n == 0 in both cases.
                    if (bound && Time.unscaledTime - job.BoundAt > 1f || n == 0 && age > 12f)
                    { read = new Known { Rows = rows, Keeper = keeper, Stones = stones ?? new List<string>(), Fallback = n == 0 }; way = w.Name; }
                    break;
                }
            }
            catch (Exception e) { Finish(job, null, null, false, e.Message); Failed.Add(job.Who); continue; }
            if (read != null) { Finish(job, read, way, true, null); continue; }
            // A slow job tells its state once, at most 20 times in all.
            if (!job.Told && age > 10f && Told < 20)
            {
                job.Told = true;
                Told++;
                Plugin.Logger.LogInfo($"Tactics card {job.Who}: lists still reading after {age:0} s ({(job.Shown ? "seasons in" : "no seasons")}) – {State(job)}.");
            }
            // A timed-out player is added to Failed.
            if (age > Timeout) { Finish(job, null, null, false, "timeout"); Failed.Add(job.Who); }
        }
    }

    /// <summary>
    /// Builds a diagnostic line per way from feed counts, whether the remapper key is valid, and up
    /// to 40 characters of the season probe's text.
    /// </summary>
    private static string State(TacticsLists.Job job)
    {
        if (job.Ways.Count == 0) return "no ways";
        string one(TacticsLists.Way w)
        {
            BindingRemapper remapper = Tree.ByName(w.Host, "jm-lists")?.TryCast<BindingRemapper>();
            bool bound = false;
            try { bound = remapper != null && remapper.Key.IsValid(); } catch (Exception) { }
            VisualElement probe = Tree.Find(w.Host, x => x.name == "jm-probe" && (Bind.PathOf(x) ?? "").EndsWith("CareerStatsPerSeason", StringComparison.Ordinal), 0);
            string text = probe != null ? Bind.Value(probe) ?? "" : "-";
            if (text.Length > 40) text = text[..40];
            return $"{w.Name}: seasons {FeedInfo(w.Lists.SeasonFeed)}; years {FeedInfo(w.Lists.YearFeed)}; binding {(bound ? "present" : "missing")}; text '{text}'";
        }
        return string.Join(" | ", job.Ways.Select(one));
    }
    /// <summary>
    /// Releases the way's feeds before detaching the host, and ignores a host that cannot be
    /// removed.
    /// </summary>
    private static void Drop(Way w)
    {
        foreach (BindList.Feed feed in w.Lists.All()) BindList.Release(feed);
        try { w.Host.RemoveFromHierarchy(); } catch (Exception) { }
    }

    private static void Finish(Job job, Known read, string way, bool complete, string why)
    {
        // At most six fallback reads log the tile way's probe values.
        if (read != null && read.Fallback && _stoneInfo < 6)
        {
            var tile = job.Ways.FirstOrDefault(w => w.Name == "tile-path");
            string V(string path) => Bind.Plain(Bind.Value(Tree.Find(tile.Host, x => x.name == "jm-probe" && Bind.PathOf(x) == path, 0))) ?? "-";
            if (tile != null)
            {
                _stoneInfo++;
                Plugin.Logger.LogInfo($"Tactics card {job.Who}: milestones at FM without a page – filter '{V(MilestoneFilter)}', total '{V("position.Player.CareerMilestones.MilestoneTotalCount")}', " +
                                      $"Awards '{V("position.Player.CareerMilestones.MilestoneAwardCount")}', titles '{V("position.Player.CareerMilestones.MilestoneHonoursCount")}', " +
                                      $"Summary '{V("position.Player.CareerMilestonesSummary.MilestoneTallyString")}'; year list {State(job)}.");
            }
        }
        foreach (Way w in job.Ways)
        {
            Drop(w);
        }
        job.Ways.Clear();
        Jobs.Remove(job.Who);
        // Set on every end, including failures, because it starts For's 4 s wait before a re-read.
        LastEnd[job.Who] = Time.unscaledTime;
        if (read != null)
        {
            Read[job.Who] = read;
            Plugin.Logger.LogInfo($"Tactics card {job.Who}: career read via FM's lists ({way}) – {read.Rows.Count} seasons, {read.Stones?.Count ?? 0} milestones{(read.Fallback ? " (like the profile card without FM's list)" : "")} in {Time.unscaledTime - job.Started:0.0} s{(read.Stones != null && read.Stones.Count > 0 ? " – " + string.Join(" // ", read.Stones.Take(8)) : "")}.");
        }
        else if (why != null && Ended++ < 40)
            Plugin.Logger.LogInfo($"Tactics card {job.Who}: lists not fully read ({why}, after {Time.unscaledTime - job.Started:0.0} s).");
    }
    private static int Told;
    private static int Ended;
    /// <summary>
    /// Ends every running job silently and empties Waiting. Read, Cache, Failed and the counters
    /// stay as they are.
    /// </summary>
    internal static void Clear()
    {
        foreach (Job job in Jobs.Values.ToList()) Finish(job, null, null, false, null);
        Waiting.Clear();
    }

    // FM keeps the milestone choice in this page filter.
    private const string MilestoneFilter = "position.Player.CareerMilestones.MilestoneSelectedFilter";
    /// <summary>
    /// Counts fallback log lines written by Finish.
    /// </summary>
    private static int _stoneInfo;
}
