/*
 * Keeps the session's PageMemory collections in one JSON file per save under the BepInEx root's
 * IxveVia/memory folder, and reads them back. Tick is polled repeatedly. When the save name
 * changes, it flushes unwritten changes to the previous save's file and then loads the new save's
 * file. Otherwise it writes only once PageMemory.Version has differed from the last written
 * version for 4 seconds of unscaled time. Loading merges each file into PageMemory without
 * replacing keys already present. CardPrefIn and CardPrefAnywhere read card notes from any save's
 * files through their own cache, never touching PageMemory.
 */
using System.Text.Json;

namespace IxveVia;

/// <summary>
/// The session's pages, kept across restarts.
/// <para>
/// The notes are written down, into the memory folder, once the game has been quiet for a few
/// seconds - never per line read. Each save has its own file, apart from whatever the save holds.
/// </para>
/// </summary>
internal sealed class PageStore
{
    /// <summary>
    /// The one shared store; its fields below track only the currently opened save.
    /// </summary>
    public static readonly PageStore Instance = new();

    /// <summary>
    /// The same options are used for reading and writing, and IncludeFields lets public fields of
    /// the stored types round-trip as well as properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true, WriteIndented = false };

    /// <summary>What is written, when it was, for saves asked about that are not open.</summary>
    private static readonly Dictionary<string, (long, Dictionary<string, PageMemory.CardPref>)> OtherPrefs = new();

    /// <summary>
    /// Empty until the first save opens, so Tick's first switch has no previous file to flush to.
    /// </summary>
    private string _save = "";
    /// <summary>
    /// PageMemory.Version as of the last write or load; when the two are equal there is nothing to
    /// write.
    /// </summary>
    private int _written = -1;
    /// <summary>
    /// Unscaled time at which an unwritten change was first noticed; 0 means no timer is running.
    /// </summary>
    private float _dirtyAt;

    /// <summary>Called from the polling pass, never per line read.</summary>
    public void Tick()
    {
        // A blank name returns before any state is touched. A change still pending when the menu
        // is reached stays pending until a save opens again, and is flushed to the old file only
        // if that save differs.
        string save = Career.SaveName;
        if (string.IsNullOrWhiteSpace(save))
        {
            return; // menu - nothing of this runs there
        }

        if (save != _save)
        {
            // Changes still waiting for the quiet timer go to the previous save's file first.
            if (_save.Length > 0 && PageMemory.Version != _written)
            {
                // Goes to the old file because _save still holds the previous name at this point.
                Write();
            }

            _dirtyAt = 0;
            _save = save;
            Load();
            // Whatever Load left in memory, including entries merged from earlier files, counts as
            // already on disk, so it is not rewritten just for having been loaded.
            _written = PageMemory.Version;
            return;
        }

        if (PageMemory.Version == _written)
        {
            // Clears a running timer when the version returns to the written one.
            _dirtyAt = 0;
            return;
        }

        float now = UnityEngine.Time.unscaledTime;
        if (_dirtyAt == 0)
        {
            // The first tick that sees a change only starts the timer.
            _dirtyAt = now;
            return;
        }

        // Measured from the first unwritten change; later changes do not push it back. For
        // example, a change first seen at 10.0 s is held at ticks at 12.0 and 13.9 and written at
        // 14.0.
        if (now - _dirtyAt < 4f)
        {
            return; // still reading - held until the pages stop turning
        }

        // Write catches and logs its own errors, so the version is marked as written whether or
        // not the file was saved.
        Write();
        _written = PageMemory.Version;
        _dirtyAt = 0;
    }

    /// <summary>
    /// Creates the memory folder as a side effect, since it is used for loading and writing.
    /// </summary>
    private string File() => FileOf(_save, create: true);

    private static string FileOf(string save, bool create)
    {
        // Each character invalid in a file name becomes '_', then the result is trimmed. For
        // example, "a/b " gives "a_b". "a/b" and "a_b" therefore share one file.
        string safe = new string(save.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        string dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia", "memory");
        if (create)
        {
            System.IO.Directory.CreateDirectory(dir);
        }

        // A name that is empty after trimming falls back to "save.json".
        return System.IO.Path.Combine(dir, (safe.Length > 0 ? safe : "save") + ".json");
    }

    /// <summary>Reads one save's note on one card, as written - without taking over that save's notes.</summary>
    public static PageMemory.CardPref CardPrefIn(string save, IEnumerable<string> keys)
    {
        // A blank save or null keys gives null without touching the disk.
        if (string.IsNullOrWhiteSpace(save) || keys == null)
        {
            return null;
        }

        try
        {
            // Passes create: false, so a lookup never creates the folder.
            string path = FileOf(save, false);
            // With no file of its own, the save is read from the files SaveFiles.Earlier lists,
            // the same fallback Load uses.
            List<string> files = System.IO.File.Exists(path)
                ? [path]
                : SaveFiles.Earlier(System.IO.Path.GetDirectoryName(path), save, ".json", false);
            if (files.Count == 0)
            {
                return null;
            }

            // The stamp is the sum of the files' last-write ticks, so a rewrite of any of them
            // changes it and forces the cached map to be rebuilt.
            long stamp = files.Sum(f => System.IO.File.GetLastWriteTimeUtc(f).Ticks);
            // The cached map is reused only while the stamp matches.
            if (!OtherPrefs.TryGetValue(save, out (long Stamp, Dictionary<string, PageMemory.CardPref> Map) at) || at.Stamp != stamp)
            {
                var map = new Dictionary<string, PageMemory.CardPref>();
                foreach (string file in files)
                {
                    try
                    {
                        Dto dto = JsonSerializer.Deserialize<Dto>(System.IO.File.ReadAllText(file), Options);
                        if (dto?.CardPrefs == null)
                        {
                            continue;
                        }

                        foreach (KeyValuePair<string, PageMemory.CardPref> c in dto.CardPrefs)
                        {
                            // TryAdd keeps the first file's note for a key, matching the
                            // first-wins rule Merge applies in Load.
                            map.TryAdd(c.Key, c.Value);
                        }
                    }
                    catch (Exception)
                    {
                        // a file that does not read is skipped
                    }
                }

                at = (stamp, map);
                // An empty map is cached too, so a save with no notes is not reread until its
                // files change.
                OtherPrefs[save] = at;
            }

            // Keys are tried in order and the first hit wins. Each key is normalised with
            // PageMemory.Norm, so only entries stored under that normalised form are found, and
            // keys that normalise to empty are skipped.
            foreach (string key in keys)
            {
                string k = PageMemory.Norm(key);
                if (k.Length > 0 && at.Map.TryGetValue(k, out PageMemory.CardPref pref))
                {
                    return pref;
                }
            }
        }
        catch (Exception)
        {
            // a folder that will not be read is a blank hit, not a worry
        }

        return null;
    }

    /// <summary>
    /// The card note of the opened save or, when it has none that sets anything, of any other
    /// save's memory file, newest first.
    /// </summary>
    public static PageMemory.CardPref CardPrefAnywhere(string save, IEnumerable<string> keys)
    {
        // The opened save is tried first and its result is kept as the fallback.
        PageMemory.CardPref here = CardPrefIn(save, keys);
        // Reads as (here set and not empty) or keys null; with null keys, here is already null
        // from CardPrefIn.
        if (here != null && !Empty(here) || keys == null)
        {
            return here;
        }

        try
        {
            string dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia", "memory");
            if (!System.IO.Directory.Exists(dir))
            {
                return null;
            }

            // Newest write first, so the most recently saved non-empty note wins.
            foreach (System.IO.FileInfo file in new System.IO.DirectoryInfo(dir).GetFiles("*.json")
                         .OrderByDescending(f => f.LastWriteTimeUtc))
            {
                string name = System.IO.Path.GetFileNameWithoutExtension(file.Name);
                // Compared through FileOf so that any name mapping to the same file as the opened
                // save is skipped, not just an identical name.
                if (FileOf(name, false) == FileOf(save ?? "", false))
                {
                    continue; // the opened save's own file - already read above
                }

                // The file name is passed as a save name; FileOf maps it back to the same file,
                // and the cache keeps it under that name.
                PageMemory.CardPref pref = CardPrefIn(name, keys);
                if (pref != null && !Empty(pref))
                {
                    return pref;
                }
            }
        }
        catch (Exception)
        {
            // a folder that will not be read is a blank hit, not a worry
        }

        // When no file had a setting, this is the opened save's own result, which may be null or a
        // note with nothing set.
        return here;
    }

    /// <summary>A note with every setting off.</summary>
    private static bool Empty(PageMemory.CardPref p) =>
        p.Style == null && p.Background == null && p.Paper == null && p.Tone == null && p.Rim == null
        && p.Metal == null && p.Ink == null && p.Zones == null && p.Band == null && p.BandMetal == null
        && p.Font == null && p.FontScope == null && p.Case == null && p.NameText == null && p.FoilColour == null
        && p.Photo == null && p.Back == null && p.Deco == null && p.Shape == null
        && (p.Coins == null || p.Coins.Count == 0) && (p.FoilsOn == null || p.FoilsOn.Count == 0)
        && (p.FoilsOff == null || p.FoilsOff.Count == 0) && !p.Cheat;

    private void Load()
    {
        // File() creates the memory folder if it is missing.
        string path = File();
        if (System.IO.File.Exists(path))
        {
            LoadFrom(path);
            return;
        }

        // no file for this save yet - the files of earlier saves are folded in
        List<string> earlier = SaveFiles.Earlier(System.IO.Path.GetDirectoryName(path), _save, ".json", false);
        // No own file and no earlier files leaves memory as it is, with no write.
        if (earlier.Count == 0)
        {
            return;
        }

        foreach (string file in earlier)
        {
            // Files are merged in list order, so the first one listed wins for any key they share.
            LoadFrom(file);
        }

        // Writing under this save's name means later loads find its own file and skip the earlier
        // ones. Tick then sets _written, so this write is not repeated.
        Write(); // now written under this save's own name
        Plugin.Logger.LogInfo($"Page memory: took over {earlier.Count} file(s) of earlier saves → {System.IO.Path.GetFileName(path)}.");
    }

    /// <summary>
    /// Merges one file into PageMemory, never replacing a key already there. An exception logs a
    /// warning and stops partway, and anything merged before the failure stays.
    /// </summary>
    private void LoadFrom(string path)
    {
        try
        {
            Dto dto = JsonSerializer.Deserialize<Dto>(System.IO.File.ReadAllText(path), Options);
            if (dto == null)
            {
                return;
            }

            (Dictionary<string, List<PageMemory.Promise>> promises, Dictionary<string, List<PageMemory.ProCon>> proscons,
                Dictionary<string, PageMemory.TacticRole> tactics, Dictionary<string, PageMemory.CareerData> careers,
                Dictionary<string, PageMemory.Sharpness> sharp, Dictionary<string, PageMemory.Clause> clauses,
                Dictionary<string, PageMemory.Understanding> understood,
                Dictionary<string, PageMemory.TrainingPlan> plans, Dictionary<string, PageMemory.CardPref> prefs) = PageMemory.All;

            // Counts only the nine dictionaries from PageMemory.All, so the logged figure leaves
            // out the milestone, training and id maps.
            int before = promises.Count + proscons.Count + tactics.Count + careers.Count + sharp.Count + clauses.Count + understood.Count + plans.Count + prefs.Count;
            Merge(promises, dto.Promises);
            Merge(proscons, dto.ProsCons);
            Merge(tactics, dto.Tactics);
            Merge(sharp, dto.Sharp);
            Merge(clauses, dto.Clauses);
            Merge(understood, dto.Understood);
            Merge(plans, dto.Plans);
            Merge(prefs, dto.CardPrefs);
            if (dto.Milestones != null)
            {
                foreach ((string key, System.Collections.Generic.List<string> dates) in dto.Milestones)
                {
                    if (!PageMemory.Milestones.ContainsKey(key))
                    {
                        // Milestone lists pass through PageMemory.CleanMilestones before they are
                        // stored.
                        PageMemory.Milestones[key] = PageMemory.CleanMilestones(dates);
                    }
                }
            }

            if (dto.TrainingForm != null)
            {
                foreach ((string key, System.Collections.Generic.List<string> names) in dto.TrainingForm)
                {
                    if (!PageMemory.TrainingForm.ContainsKey(key))
                    {
                        PageMemory.TrainingForm[key] = names;
                    }
                }
            }

            // Pairs each of six list-valued file maps with its in-memory target so one loop merges
            // them all.
            foreach ((System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> src, System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> dst) in
                new[] { (dto.TrainingMood, PageMemory.TrainingMood), (dto.TrainingFeedback, PageMemory.TrainingFeedback), (dto.Happiness, PageMemory.Happiness), (dto.AttrHistory, PageMemory.AttrHistory), (dto.CardLooks, PageMemory.CardLooks), (dto.LongInjuries, PageMemory.LongInjuries) })
            {
                if (src != null)
                {
                    foreach ((string key, System.Collections.Generic.List<string> names) in src)
                    {
                        if (!dst.ContainsKey(key))
                        {
                            dst[key] = names;
                        }
                    }
                }
            }

            if (dto.CardSnaps != null)
            {
                foreach ((string key, PageMemory.CardSnap snap) in dto.CardSnaps)
                {
                    // Null snapshots in the file are skipped.
                    if (snap != null && !PageMemory.CardSnaps.ContainsKey(key))
                    {
                        PageMemory.CardSnaps[key] = snap;
                    }
                }
            }

            // never overwrite what this session has already learned
            if (dto.ClubIds != null)
            {
                foreach ((string key, int id) in dto.ClubIds)
                {
                    if (!PageMemory.ClubIds.ContainsKey(key))
                    {
                        PageMemory.ClubIds[key] = id;
                    }
                }
            }

            if (dto.CompIds != null)
            {
                foreach ((string key, int id) in dto.CompIds)
                {
                    if (!PageMemory.CompIds.ContainsKey(key))
                    {
                        PageMemory.CompIds[key] = id;
                    }
                }
            }

            if (dto.CompRanks != null)
            {
                foreach ((int id, string name) in dto.CompRanks)
                {
                    if (!PageMemory.CompRanks.ContainsKey(id))
                    {
                        PageMemory.CompRanks[id] = name;
                    }
                }
            }

            foreach (KeyValuePair<string, CareerDto> kv in dto.Careers)
            {
                if (!careers.ContainsKey(kv.Key))
                {
                    // Career rows are stored as plain cell lists; here they are rebuilt into
                    // Career.Row objects and passed through PageMemory.Clean.
                    careers[kv.Key] = new PageMemory.CareerData { Keeper = kv.Value.Keeper, Rows = PageMemory.Clean(kv.Value.Rows.Select(r => new Career.Row { Cells = r }).ToList()) };
                }
            }

            // The read flags are OR-ed, so once true in memory or in any loaded file they stay
            // true.
            PageMemory.PromisesRead |= dto.PromisesRead;
            PageMemory.TacticsRead |= dto.TacticsRead;
            PageMemory.SquadRead |= dto.SquadRead;
            PageMemory.UnderstandingRead |= dto.UnderstandingRead;
            // Runs after every merge of a file, before the count below.
            PageMemory.Changed();
            int now = promises.Count + proscons.Count + tactics.Count + careers.Count + sharp.Count + clauses.Count + understood.Count + plans.Count + prefs.Count;
            // Logs only the entries this file added, not the total.
            Plugin.Logger.LogInfo($"Page memory for '{_save}' loaded: {now - before} entries.");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning("Page memory load: " + ex.Message);
        }
    }

    private void Write()
    {
        try
        {
            (Dictionary<string, List<PageMemory.Promise>>, Dictionary<string, List<PageMemory.ProCon>>, Dictionary<string, PageMemory.TacticRole>, Dictionary<string, PageMemory.CareerData>, Dictionary<string, PageMemory.Sharpness>, Dictionary<string, PageMemory.Clause>, Dictionary<string, PageMemory.Understanding>, Dictionary<string, PageMemory.TrainingPlan>, Dictionary<string, PageMemory.CardPref>) p = PageMemory.All;
            // The All dictionaries are placed by reference, while the others are copied into new
            // dictionaries; those copies are shallow, so their lists are shared.
            var dto = new Dto
            {
                Promises = p.Item1,
                ProsCons = p.Item2,
                Tactics = p.Item3,
                Sharp = p.Item5,
                Clauses = p.Item6,
                Understood = p.Item7,
                Plans = p.Item8,
                CardPrefs = p.Item9,
                ClubIds = new Dictionary<string, int>(PageMemory.ClubIds),
                CompIds = new Dictionary<string, int>(PageMemory.CompIds),
                CompRanks = new Dictionary<int, string>(PageMemory.CompRanks),
                Milestones = new Dictionary<string, System.Collections.Generic.List<string>>(PageMemory.Milestones),
                LongInjuries = new Dictionary<string, System.Collections.Generic.List<string>>(PageMemory.LongInjuries),
                CardLooks = new Dictionary<string, System.Collections.Generic.List<string>>(PageMemory.CardLooks),
                CardSnaps = new Dictionary<string, PageMemory.CardSnap>(PageMemory.CardSnaps),
                TrainingForm = new Dictionary<string, System.Collections.Generic.List<string>>(PageMemory.TrainingForm),
                TrainingMood = new Dictionary<string, System.Collections.Generic.List<string>>(PageMemory.TrainingMood),
                TrainingFeedback = new Dictionary<string, System.Collections.Generic.List<string>>(PageMemory.TrainingFeedback),
                Happiness = new Dictionary<string, System.Collections.Generic.List<string>>(PageMemory.Happiness),
                AttrHistory = new Dictionary<string, System.Collections.Generic.List<string>>(PageMemory.AttrHistory),
                Careers = p.Item4.ToDictionary(k => k.Key, k => new CareerDto { Keeper = k.Value.Keeper, Rows = k.Value.Rows.Select(r => r.Cells).ToList() }),
                PromisesRead = PageMemory.PromisesRead,
                TacticsRead = PageMemory.TacticsRead,
                SquadRead = PageMemory.SquadRead,
                UnderstandingRead = PageMemory.UnderstandingRead,
            };
            string path = File();
            // Writes the full JSON to a .tmp file first, so a failed write leaves the previous
            // file in place.
            System.IO.File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(dto, Options));
            // Move with overwrite replaces the target with the finished file in one step.
            System.IO.File.Move(path + ".tmp", path, true);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning("Page memory save: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds only keys missing from into, so existing entries win. A null source, which a file
    /// holding an explicit null produces, is ignored.
    /// </summary>
    private static void Merge<T>(Dictionary<string, T> into, Dictionary<string, T> from)
    {
        if (from == null)
        {
            return;
        }

        foreach ((string key, T value) in from)
        {
            if (!into.ContainsKey(key))
            {
                into[key] = value;
            }
        }
    }

    /// <summary>
    /// Shape of a memory file. The empty defaults remain when a property is absent from the JSON,
    /// but an explicit null in the file still yields null, which is why the merge code checks for
    /// it.
    /// </summary>
    private sealed class Dto
    {
        public Dictionary<string, List<PageMemory.Promise>> Promises { get; set; } = [];
        public Dictionary<string, List<PageMemory.ProCon>> ProsCons { get; set; } = [];
        public Dictionary<string, PageMemory.TacticRole> Tactics { get; set; } = [];
        public Dictionary<string, CareerDto> Careers { get; set; } = [];
        public Dictionary<string, PageMemory.Sharpness> Sharp { get; set; } = [];
        public Dictionary<string, PageMemory.Clause> Clauses { get; set; } = [];
        public Dictionary<string, PageMemory.Understanding> Understood { get; set; } = [];
        public Dictionary<string, PageMemory.TrainingPlan> Plans { get; set; } = [];
        public Dictionary<string, PageMemory.CardPref> CardPrefs { get; set; } = [];
        public Dictionary<string, int> ClubIds { get; set; } = [];
        public Dictionary<string, int> CompIds { get; set; } = [];
        public Dictionary<int, string> CompRanks { get; set; } = [];
        public Dictionary<string, System.Collections.Generic.List<string>> Milestones { get; set; } = [];
        public Dictionary<string, System.Collections.Generic.List<string>> LongInjuries { get; set; } = [];
        public Dictionary<string, System.Collections.Generic.List<string>> CardLooks { get; set; } = [];
        public Dictionary<string, PageMemory.CardSnap> CardSnaps { get; set; } = [];
        public Dictionary<string, System.Collections.Generic.List<string>> TrainingForm { get; set; } = [];
        public Dictionary<string, System.Collections.Generic.List<string>> TrainingMood { get; set; } = [];
        public Dictionary<string, System.Collections.Generic.List<string>> TrainingFeedback { get; set; } = [];
        public Dictionary<string, System.Collections.Generic.List<string>> Happiness { get; set; } = [];
        public Dictionary<string, System.Collections.Generic.List<string>> AttrHistory { get; set; } = [];
        public bool PromisesRead { get; set; }
        public bool TacticsRead { get; set; }
        public bool SquadRead { get; set; }
        public bool UnderstandingRead { get; set; }
    }

    /// <summary>
    /// One career as stored: the keeper flag and each row's cells as a list of strings.
    /// </summary>
    private sealed class CareerDto
    {
        public bool Keeper { get; set; }
        public List<List<string>> Rows { get; set; } = [];
    }
}
