using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static class CardArchive
{
    internal sealed class Player
    {
        public int Id;                              // Identifier — overview rows; 0 where unknown (profile only)
        public string Name = "";
        public List<string> Keys = [];              // all spellings we already know this man by
        public List<string> Positions = [];
        public string Nation = "";
        public string NationId = "";                // man-id of the nation – nationality can change with a passport
        public List<Showcase.FormDto> Form;         // the season forms – what "show me all games for this season" draws from
        public string Club = "";
        public int Tier;                            // card grade 0–4
        public string Tone = "";                    // colour of the card: slate / sand
        public List<string> Foils = [];             // colours alongside the tier – cause in Data, list on its own
        public bool Cheated;
        public bool InSquad;                        // still in your squad – else "left"
        public string Left = "";                    // day from which it was no longer there
        public Showcase.CardDto Data = new();       // everything the card draws from – no network, no game
        public string Face = "";                    // face image next to the archive — path inside the save folder
        public string FaceFrom = "";                // from where the face we keep comes — only a later profile viewing replaces it
        public string Source = "";                  // from where the card data came (e.g. "profil" / "gedaechtnis")
        public string Card = "";                    // file name of the rendered card in the save's card folder
        public int CardApps = -1;                   // at which stat it was rendered – only then again
        public int CardTier = -1;                   // at which grade
        public string First = "";                   // first day you saw it
        public string Last = "";                    // day you last saw it
        public string Updated = "";
    }
    internal sealed class ArchiveFile
    {
        // Own squad list – membership does not expire. Marked spellings of the players you marked.
        public string Save = "";
        public string Club = "";        // under which club we are written down
        public int Since; //             first day of this stint
        public string Updated = "";
        public List<string> Mine = [];
        public List<string> Marked = [];
        public List<Player> Players = [];
    }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, IncludeFields = true };
    private static ArchiveFile _file;
    private static bool _dirty;
    private static float _writeAt;
    private static float _nextSweep;
    private static int _told;
    private static int _toldCards;
    private static readonly HashSet<string> Logged = [];
    private static readonly Dictionary<string, string> FaceUris = [];
    private static readonly Dictionary<string, string> Swept = [];

    public static string Root => Path.Combine(Platform.Syralin, "Kartenarchiv");
    private static string Safe(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid characters become '_', and trailing dots and spaces are dropped. Example:
        // "Career:1." → "Career_1". An empty result falls back to "save".
        var b = new string((s ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return b.Length > 0 ? b : "save";
    }
    /// <summary>
    /// Keyed by the stable save name, so saves that differ only in the unstable part of their name
    /// share one folder.
    /// </summary>
    public static string FolderOf(string save) => Path.Combine(Root, Safe(SaveFiles.Stable(save)));
    private static string CardFolder(string save) => Path.Combine(CardExport.Folder, Safe(save));

    /// <summary>Where this save's cards are stored – for those who collect themselves from it.</summary>
    internal static string CardFolderOf(string save) => CardFolder(save ?? "");

    internal static Showcase.Entry EntryOf(ArchiveFile f, Player p) => new()
    {
        Name = p.Name,
        Nation = p.Nation,
        NationId = p.NationId ?? "",
        Form = p.Form,
        Tone = p.Tone,
        Face = FaceUri(f, p),
        Keys = p.Keys.ToList(),
        Positions = p.Positions.ToList(),
        Foils = p.Foils.ToList(),
        Tier = Math.Clamp(p.Tier, 0, 4),
        Cheated = p.Cheated,
        Data = p.Data ?? new Showcase.CardDto(),
        From = f.Save,
    };

    // === Wall ============================================================
    /// The card as the archive keeps it – built live, exactly as it was when it was remembered.
    internal static VisualElement Build(Showcase.Entry e, string name, string club)
        => Build(e, name, club, out _);

    internal static VisualElement Build(Showcase.Entry e, string name, string club, out CardData data)
    {
        data = Showcase.FromDto(e.Data);
        // Foils are opened ONLY on this card — what came forward on OTHER cards says nothing about this one.
        if (e.Data.EarnedFoils is { Count: > 0 }) data.Foils = e.Data.EarnedFoils.ToList();
        var pref = Showcase.PrefOf(e);
        var ownPref = PlayerCard.ApplyPref(data, pref);
        var look = PageMemory.LookOf(e.Keys);
        var tier = Math.Clamp(data.Tier, 0, 4);
        var foils = data.Foils;
        var design = CardDesigns.Apply(pref, club);
        // Tone: the design's own tone first; a design of its own without one takes the default;
        // otherwise the remembered look, then the tone the card carries, then the default.
        var defaultTone = Plugin.CardTone.Value == "sand" ? "sand" : "slate";
        var tone = design?.Tone is "sand" or "slate" ? design.Tone : CardDesigns.HasOwn(design) ? defaultTone : look?.Tone is "sand" or "slate" ? look.Value.Tone : e.Tone is "sand" or "slate" ? e.Tone : defaultTone;
        // A remembered look overrides grade and foils unless the player's own preference applies.
        if (look != null && !ownPref)
        {
            tier = Math.Clamp(look.Value.Tier, 0, 4);
            foils = look.Value.Foils;
            data.Tier = tier;
            data.Foils = foils;
        }
        data.Tone = tone;
        return Showcase.Build(e, name, club, (data, ownPref, tier, tone, foils));
    }

    private static string FaceUri(ArchiveFile f, Player p)
    {
        if (string.IsNullOrEmpty(p.Face)) return "";
        var path = Path.Combine(FolderOf(f.Save), p.Face);
        try
        {
            // The key carries the file's write time, so a rewritten face gets a new cache entry
            // instead of the stale one.
            var key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            if (FaceUris.TryGetValue(key, out var uri)) return uri;
            // A missing file is not cached, so a face saved later is picked up.
            if (!File.Exists(path)) return "";
            uri = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(path));
            FaceUris[key] = uri;
            return uri;
        }
        catch (Exception) { return ""; }
    }

    private static ArchiveFile Open()
    {
        var save = Career.SaveName;
        if (string.IsNullOrWhiteSpace(save)) return null;
        // Same save: the loaded archive is reused. Another save: pending changes of the previous
        // one are written first, so switching loses nothing.
        if (_file is not null && SaveFiles.Stable(_file.Save) == SaveFiles.Stable(save)) return _file;
        if (_file is not null && _dirty) Write();
        var f = Read(save) ?? new ArchiveFile { Save = save };
        _file = f;
        _dirty = false;
        // Club affiliation survives a restart – what the game itself does not keep, the archive restores;
        // a club known before the save is kept from now on.
        if (_file.Club.Length > 0 && Career.YourClub.Length == 0)
            Career.RestoreUnder(_file.Club, _file.Since, _file.Mine);
        else if (_file.Club.Length == 0 && Career.ManagerClubName.Length > 0) NoteUnder(Career.ManagerClubName, 0, null);
        Plugin.Logger.LogInfo($"Card archive {save}: {_file.Players.Count} players loaded ({FolderOf(save)}).");
        return _file;
    }

    public static ArchiveFile Read(string save)
    {
        try
        {
            var path = Path.Combine(FolderOf(save), "archiv.json");
            // No file for this save: the result of the takeover, or null when there are no earlier
            // folders.
            if (!File.Exists(path)) return TakeOver(save, path);
            return JsonSerializer.Deserialize<ArchiveFile>(File.ReadAllText(path), Options);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Card archive: not readable – " + e.Message);
            // On a read error Open starts an empty archive for this save.
            return null;
        }
    }

    /// <summary>No archive under this save's folder yet: what is there under earlier folders of the same save (<c>SaveFiles.Earlier</c>) is taken over once: faces and files merge, the new save's name is set, then it is carried on as if it had always been that way.</summary>
    private static ArchiveFile TakeOver(string save, string path)
    {
        var older = SaveFiles.Earlier(Root, save, "", true).Where(d => File.Exists(Path.Combine(d, "archiv.json"))).ToList();
        if (older.Count == 0) return null;
        var dir = Path.GetDirectoryName(path);
        Directory.CreateDirectory(dir);
        // Faces first.
        foreach (var d in older.AsEnumerable().Reverse()) // oldest first, so a newer face overwrites
        {
            var src = Path.Combine(d, "gesichter");
            if (!Directory.Exists(src)) continue;
            var dst = Path.Combine(dir, "gesichter");
            Directory.CreateDirectory(dst);
            foreach (var file in Directory.GetFiles(src)) File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
        }
        ArchiveFile merged = null;
        // The newest readable archive becomes the base. Older players are added only when Find
        // matches nobody, and a club is taken from an older file only if the newer ones had none.
        foreach (var d in older) // newest first – local progress beats older copies
        {
            ArchiveFile f;
            try { f = JsonSerializer.Deserialize<ArchiveFile>(File.ReadAllText(Path.Combine(d, "archiv.json")), Options); }
            catch (Exception) { continue; }
            if (f is null) continue;
            if (merged is null)
            {
                merged = f;
                merged.Save = SaveFiles.Stable(save);
                continue;
            }
            foreach (var p in f.Players)
                if (Find(merged, p.Id, p.Keys) is null) merged.Players.Add(p);
            merged.Mine = merged.Mine.Union(f.Mine).OrderBy(x => x).ToList();
            merged.Marked = merged.Marked.Union(f.Marked).ToList();
            if (merged.Club.Length == 0) { merged.Club = f.Club; merged.Since = f.Since; }
        }
        if (merged is null) return null;
        // Written straight away, so archiv.json exists next time and the takeover runs only once.
        File.WriteAllText(path, JsonSerializer.Serialize(merged, Options));
        Plugin.Logger.LogInfo($"Card archive: {older.Count} folders of earlier saves taken over – {merged.Players.Count} players.");
        return merged;
    }

    /// <summary>Which club we play under, since when, and who is in our own squad.</summary>
    public static void NoteUnder(string club, int since, IEnumerable<string> mine)
    {
        var f = Open();
        if (f is null || string.IsNullOrWhiteSpace(club)) return;
        // Mine only ever grows by union. Since nothing is removed, a changed count is enough to
        // detect new members.
        var list = f.Mine.Union(mine ?? []).OrderBy(x => x).ToList();
        if (f.Club == club && f.Since == since && list.Count == f.Mine.Count) return;
        f.Club = club;
        f.Since = since;
        f.Mine = list;
        _dirty = true;
    }

    /// A card fits when the IDENTIFIER matches and when one of the spellings we know is a FULL NAME. Where the identifier is missing (profile only), the full name already known from a card decides.
    private static Player Find(ArchiveFile f, int id, List<string> keys)
    {
        // An identifier match always wins. Name matching below applies only when one side has no
        // identifier, so two cards with different positive identifiers are never merged by name.
        if (id > 0)
        {
            var byId = f.Players.FirstOrDefault(p => p.Id == id);
            if (byId is not null) return byId;
        }
        // A shared full name is tried first, so a bare short spelling shared by two men does not
        // decide while a full name is known. Only then does any shared spelling count.
        return f.Players.FirstOrDefault(p => (id <= 0 || p.Id <= 0)
            && p.Keys.Intersect(keys).Any(k => k.Contains(' ') && !IsShort(k)))
            ?? f.Players.FirstOrDefault(p => (id <= 0 || p.Id <= 0) && p.Keys.Intersect(keys).Any());
    }

    /// <summary>
    /// True for spellings like "J. Smith": k[1] is '.' and k[2] is ' '. Such names count as short,
    /// never as full names.
    /// </summary>
    private static bool IsShort(string k) => k.Length > 2 && k[1] == '.' && k[2] == ' ';

    /// Does this man belong in the archive: games under us, marked, or already kept.
    public static bool Wanted(CardData jb, List<string> keys, int id, bool inSquad)
    {
        if (jb is null || keys is null || keys.Count == 0) return false;
        var f = Open();
        if (f is null) return false;
        return jb.MineApps > 0 || IsMarked(f, id, keys) || Find(f, id, keys) is not null;
    }

    /// Is it shown on the pinboard: games under us or marked.
    public static bool Shown(ArchiveFile f, Player p) => p.Data.MineApps > 0 || IsMarked(f, p.Id, p.Keys);

    /// Which spelling a mark anchors to — first identifier, otherwise the longest known full name.
    private static string MarkOf(int id, List<string> keys)
        => id > 0 ? $"id:{id}" : keys.Where(k => k.Contains(' ') && !IsShort(k)).OrderByDescending(k => k.Length).FirstOrDefault() ?? keys.LastOrDefault() ?? "";

    /// Already marked – identifier or any known spelling.
    private static bool IsMarked(ArchiveFile f, int id, List<string> keys)
        => f.Marked.Count > 0 && ((id > 0 && f.Marked.Contains($"id:{id.ToString(CultureInfo.InvariantCulture)}")) || keys.Any(f.Marked.Contains));

    public static bool IsMarked(int id, List<string> keys) => Open() is { } f && keys is not null && IsMarked(f, id, keys);

    /// "This is one of mine" — from now on also under their certain identifier. Back again removes it (even if the anchor spelling used to be a short name).
    public static bool ToggleMark(int id, List<string> keys)
    {
        var f = Open();
        if (f is null || keys is null || keys.Count == 0) return false;
        var on = !IsMarked(f, id, keys);
        if (on) f.Marked.Add(MarkOf(id, keys));
        else f.Marked.RemoveAll(m => m == $"id:{id.ToString(CultureInfo.InvariantCulture)}" || keys.Contains(m));
        _dirty = true;
        _writeAt = 0f; // marks are written at once – no waiting
        Version++;
        Plugin.Logger.LogInfo($"Card archive: {keys.LastOrDefault()} {(on ? "marked" : "mark removed")}.");
        return on;
    }

    /// The archive of the current save.
    public static ArchiveFile Current => Open();
    /// Steps up by one on every archive change (kept, observed, fixed) – what the page watches to know whether a flash belongs.
    public static int Version { get; private set; }

    /// Remembers a card for the current save – adds the man or updates what is known of him.
    public static void Keep(string name, List<string> keys, int id, CardData jb, int tier, string tone, List<string> foils, bool cheated, List<string> positions, string nation, string club, bool inSquad, Func<string> face, VisualElement live, string source, string nationId = null, List<Showcase.FormDto> form = null)
    {
        try
        {
            var f = Open();
            if (f is null || jb is null || string.IsNullOrWhiteSpace(name) || keys is null) return;
            // Empty and duplicate spellings are dropped before matching, so a blank key cannot
            // link two men.
            keys = keys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
            if (keys.Count == 0 || !Wanted(jb, keys, id, inSquad)) return;
            var p = Find(f, id, keys);
            var added = p is null;
            if (added) { p = new Player { First = PageMemory.Today }; f.Players.Add(p); }
            // If Plain returns null, the kept name stays.
            p.Name = Bind.Plain(name)?.Trim() ?? p.Name;
            if (id > 0) p.Id = id;
            p.Keys = p.Keys.Union(keys).ToList();
            // An empty Today leaves the last-seen day unchanged.
            p.Last = PageMemory.Today.Length > 0 ? PageMemory.Today : p.Last;
            if (!string.IsNullOrWhiteSpace(club)) p.Club = Bind.Plain(club).Trim();
            if (inSquad) { p.InSquad = true; p.Left = ""; }
            if (!string.IsNullOrWhiteSpace(nation)) p.Nation = nation.Trim();
            // Counts as a change even when nothing else moved, so the page rebuilds.
            if (!string.IsNullOrWhiteSpace(nationId) && p.NationId != nationId) { p.NationId = nationId; _dirty = true; Version++; } // nationality can change with a passport
            // The season forms ONLY from a profile: only there is the complete table.
            if (form is not null && source == "profil") { p.Form = form; _dirty = true; }

            var data = Showcase.ToDto(jb);
            var keptSeasons = p.Data?.MineSeasons ?? 0;
            var keptApps = p.Data?.MineApps ?? 0;
            var keptGoals = p.Data?.MineGoals ?? 0;
            // Newer data replaces the kept card: more games, or as many games with at least as many coins or from a profile.
            var upgrade = added || data.Apps > p.Data.Apps || (data.Apps == p.Data.Apps
                && (data.AllCoins.Count >= p.Data.AllCoins.Count || source == "profil"));
            var stats = false;
            if (upgrade)
            {
                // The games under us never go back down.
                data.MineSeasons = Math.Max(data.MineSeasons, keptSeasons);
                data.MineApps = Math.Max(data.MineApps, keptApps);
                data.MineGoals = Math.Max(data.MineGoals, keptGoals);
                stats = added || p.Tier != tier || p.Data.Apps != data.Apps || p.Data.AllCoins.Count != data.AllCoins.Count || p.Tone != (tone ?? "");
                p.Data = data;
                p.Tier = tier;
                p.Tone = tone ?? "";
                p.Foils = foils?.ToList() ?? [];
                p.Cheated = cheated;
                if (positions is { Count: > 0 }) p.Positions = positions.ToList();
                p.Source = source;
            }
            else if (data.MineSeasons > keptSeasons || data.MineApps > keptApps)
            {
                // Only the games under us have risen — take them over.
                p.Data.MineSeasons = Math.Max(data.MineSeasons, keptSeasons);
                p.Data.MineApps = Math.Max(data.MineApps, keptApps);
                p.Data.MineGoals = Math.Max(data.MineGoals, keptGoals);
                stats = true;
            }
            // A face is fetched only when none is kept, or when a profile face replaces one from
            // elsewhere. face() is not invoked otherwise, so its cost is skipped.
            if (face is not null && (p.Face.Length == 0 || (source == "profil" && p.FaceFrom != "profil")))
            {
                string png = null;
                try { png = face(); } catch (Exception) { }
                if (!string.IsNullOrEmpty(png) && SaveFace(f, p, png)) { p.FaceFrom = source; stats = true; }
            }
            // Render the card again when none exists yet, or its games, grade or stats changed.
            if (live is { panel: not null } && (p.Card.Length == 0 || p.CardApps != p.Data.Apps || p.CardTier != p.Tier || stats))
            {
                var png = CardExport.Write(live, CardFolder(f.Save), p.Name, true);
                if (png is not null)
                {
                    p.Card = Path.GetFileName(png); p.CardApps = p.Data.Apps; p.CardTier = p.Tier;
                    if (_toldCards++ < 5) Plugin.Logger.LogInfo($"Card archive: card file {png}.");
                }
            }
            p.Updated = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            if (added || stats) Version++; // card view must rebuild
            // Otherwise only a new day marks the archive for saving.
            if (added || stats || upgrade) _dirty = true;
            else _dirty |= p.Last != PageMemory.Today;
            if (added && _told++ < 30) Plugin.Logger.LogInfo($"Card archive: {p.Name} added ({source}, tier {tier}, {p.Data.MineSeasons} seasons / {p.Data.MineApps} games under you{(inSquad ? ", in the squad" : "")}, face {(p.Face.Length > 0 ? "yes" : "not yet")}) – {f.Players.Count} in the archive.");
        }
        catch (Exception e)
        {
            // Each distinct error message is logged only once, via Logged.
            if (Logged.Add("keep" + e.Message)) Plugin.Logger.LogWarning($"Card archive: {name} not remembered – {e.Message}");
        }
    }

    public static void SquadNow(string club, IEnumerable<int> ids, IEnumerable<string> names)
    {
        var f = Open();
        if (f is null) return;
        var now = new HashSet<int>(ids.Where(i => i > 0));
        var byName = new HashSet<string>(names.Select(n => (Bind.Plain(n) ?? "").Trim()));
        foreach (var p in f.Players)
        {
            // Players with an identifier are matched by it. Others are matched by plain, trimmed
            // name against the squad list.
            var here = p.Id > 0 ? now.Contains(p.Id) : byName.Contains(p.Name);
            if (here && !p.InSquad) { p.InSquad = true; p.Left = ""; _dirty = true; }
            else if (p.InSquad && !here) { p.InSquad = false; p.Left = PageMemory.Today; _dirty = true; Plugin.Logger.LogInfo($"Card archive: {p.Name} no longer in the squad of {club} – card stays in the archive."); }
        }
    }

    private static bool SaveFace(ArchiveFile f, Player p, string dataUri)
    {
        try
        {
            // Everything up to the comma (the "data:image/png;base64," header) is cut off. Without
            // a comma the whole string is read as base64.
            var at = dataUri.IndexOf(',');
            var bytes = Convert.FromBase64String(at >= 0 ? dataUri[(at + 1)..] : dataUri);
            // Fewer than 100 bytes is treated as no image. False leaves Face and FaceFrom
            // untouched.
            if (bytes.Length < 100) return false;
            var dir = Path.Combine(FolderOf(f.Save), "gesichter");
            Directory.CreateDirectory(dir);
            // Named by identifier. Without one, by the sanitised name, so two men with the same
            // name and no identifier share a file.
            var file = (p.Id > 0 ? p.Id.ToString(CultureInfo.InvariantCulture) : Safe(p.Name)) + ".png";
            File.WriteAllBytes(Path.Combine(dir, file), bytes);
            p.Face = "gesichter/" + file;
            return true;
        }
        catch (Exception e)
        {
            if (Logged.Add("face" + e.Message)) Plugin.Logger.LogWarning("Card archive: face not saved – " + e.Message);
            return false;
        }
    }

    /// PNG at 256 px, so that the archive remains small even with many cards.
    public static string Png(Texture t)
        => t == null ? null : CardExport.Png(new Pic { Texture = t }, 256);

    /// Called once per frame: every 20 seconds a sweep over the archive and our own players, then the archive is written when something changed.
    public static void Tick()
    {
        var f = Open();
        if (f is null) return;
        var now = UnityEngine.Time.unscaledTime;
        if (now >= _nextSweep)
        {
            _nextSweep = now + 20f;
            var budget = 12;
            // ToList takes a snapshot because Sweep calls Keep, which may add to f.Players, and
            // changing a list while iterating it throws.
            foreach (var p in f.Players.ToList()) // at most a dozen per sweep
            {
                if (budget <= 0) break;
                // The budget drops only when Sweep did real work. Players whose fingerprint is
                // unchanged cost nothing, so up to 12 changed ones are handled per sweep.
                if (Sweep(p.Name, p.Keys, p.Id, p.Data?.Position, p.Positions, p.Nation, p.Club)) budget--;
            }
            foreach (var keys in MyPlayers.All())
            {
                if (budget <= 0) break;
                // With identifier 0, Find matches on any shared spelling, even against a player
                // kept with an identifier.
                if (Find(f, 0, keys) is not null) continue; // already in the archive (possibly via an identifier)
                var pos = PageMemory.CardPrefOf(keys)?.Position is { Length: > 0 } p ? p : PageMemory.SnapPositionOf(keys);
                if (string.IsNullOrEmpty(pos)) continue;
                if (Sweep(keys.Where(k => !IsShort(k)).Where(k => k.Contains(' ')).OrderByDescending(k => k.Length).FirstOrDefault() ?? keys.Last(), keys, 0, pos, null, "", "")) budget--;
            }
        }
        // Writes are at least 3 seconds apart. Setting _writeAt to 0 forces the next Tick to
        // write.
        if (_dirty && now >= _writeAt) { _writeAt = now + 3f; _dirty = false; Write(); }
    }

    /// One rediscovery from our own table. False when it simply has nothing to say.
    private static bool Sweep(string name, List<string> keys, int id, string position, List<string> positions, string nation, string club)
    {
        var maybe = PageMemory.CareerOf(keys);
        if (maybe?.Rows is null or { Count: 0 } || string.IsNullOrEmpty(position)) return false;
        var career = maybe!;
        var marks = PageMemory.MilestonesOf(keys)?.ToList() ?? [];
        var pref = PageMemory.CardPrefOf(keys)?.Position is { Length: > 0 } pp ? pp : position;
        Texture face = id > 0 ? GraphicsIndex.Face(id.ToString(CultureInfo.InvariantCulture)) : null;
        face ??= FaceCache.Find(id > 0 ? id.ToString(CultureInfo.InvariantCulture) : null, name);
        // Fingerprint: position, career rows, milestones, face, club and card rules – unchanged means nothing to do.
        var sig = $"{pref}|{career.Rows.Count}|{string.Join("/", career.Rows.Take(2).Select(r => string.Join(",", r.Cells)))}|{marks.Count}|{face != null}|{Career.UnderKey}|{CardRules.Signature()}";
        var memKey = id > 0 ? id.ToString(CultureInfo.InvariantCulture) : name;
        // Swept lives only in memory, so after a restart every player is swept once more.
        if (Swept.TryGetValue(memKey, out var done) && done == sig) return false;
        Swept[memKey] = sig;
        var data = Career.Full(career.Rows, career.Keeper, pref, Plugin.German, marks, keys);
        var pref2 = PageMemory.CardPrefOf(keys);
        var own = PlayerCard.ApplyPref(data, pref2);
        var look = PageMemory.LookOf(keys);
        // Tone: his own choice, then the remembered look, then what the card carries.
        var tone = pref2?.Tone is { Length: > 0 } t ? t : look?.Tone is { } lt ? lt : data.Tone;
        // A sweep passes inSquad false, no live element and source "gedaechtnis". It never sets
        // squad membership, never renders a card, never replaces forms, and never replaces a face
        // taken from a profile.
        Keep(name, keys, id, data, Math.Clamp(data.Tier, 0, 4), tone, data.Foils,
            own, positions ?? data.Positions, nation, club,
            false, face == null ? null : () => Png(face), null, "gedaechtnis");
        return true;
    }

    private static void Write()
    {
        var f = _file;
        if (f is null) return;
        try
        {
            var dir = FolderOf(f.Save);
            Directory.CreateDirectory(dir);
            f.Updated = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            var path = Path.Combine(dir, "archiv.json");
            // Written to a temporary file first, so a failed write leaves archiv.json untouched.
            var tmp = path + ".neu";
            File.WriteAllText(tmp, JsonSerializer.Serialize(f, Options));
            // The previous archive is kept as archiv.json.alt.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".alt"); // Replace swaps atomically — archiv.json is never missing
            else File.Move(tmp, path);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Card archive: not saved – " + e.Message);
        }
    }
}
