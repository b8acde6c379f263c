/*
 * Keeps a per-save collection of player cards the user has opened, stores it as JSON under the
 * BepInEx root, and rebuilds stored entries as card elements later. Note queues an opened card
 * under its last key, and Tick, which must run repeatedly, copies it once it has stayed open for
 * FaceDelay seconds. Tick then replaces any stored card that shares a key, trims the list to the
 * best MaxCards, hands the copy to CardArchive and writes the file at most every three seconds.
 * Read, Find and Last locate a save's file, Own picks the cards of the user's club, and Build
 * turns an Entry back into a VisualElement. Pending, Copied, _file and the Faces texture cache are
 * shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Sammelkarten: jede angeschaute Spielerkarte wird je Spielstand gespeichert
/// und kann später als dieselbe Karte wieder aufgebaut werden.
/// </summary>
internal static class Showcase
{
    /// <summary>
    /// Upper bound of cards per save; Tick and Read cut the list with Best, so the lowest-ranked
    /// entries are dropped first.
    /// </summary>
    private const int MaxCards = 40;

    /// <summary>Die Software braucht ein Weilchen, bis das Portrait auf der Karte steht.</summary>
    private const float FaceDelay = 2.5f;

    /// <summary>
    /// IncludeFields is needed because every DTO here uses public fields, not properties; without
    /// it the JSON would be written and read as empty objects.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        IncludeFields = true,
        WriteIndented = false,
    };

    public static string Folder
        => Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia", "showcase");

    /// <summary>
    /// The save name passes through SaveFiles.Stable and then SaveFiles.Safe; Tick compares saves
    /// with the same Stable call, so the in-memory file and the file on disk follow the same name.
    /// </summary>
    private static string FileOf(string save)
        => Path.Combine(Folder, SaveFiles.Safe(SaveFiles.Stable(save)) + ".json");

    /// <summary>
    /// Serialized copy of one form item; Icon holds the glyph and Coin the medal of the item
    /// returned by PlayerCard.FormOf.
    /// </summary>
    internal sealed class FormDto
    {
        public string Kind = "";
        public string Icon = "";
        public string Coin = "";
        public string Tip = "";
    }

    /// <summary>
    /// Build maps these DTOs back to tuples in the same field order (Kind, Icon, Coin, Tip).
    /// </summary>
    internal static List<FormDto> FormOf(VisualElement card)
    {
        return PlayerCard.FormOf(card)
                         .Select(f => new FormDto { Kind = f.Kind, Icon = f.Glyph, Coin = f.Medal, Tip = f.Tip })
                         .ToList();
    }

    /// <summary>
    /// Keeps only the digit characters, and null gives "", so for example "C-0123" becomes "0123".
    /// </summary>
    private static string Digits(string? s)
        => new string((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Mine marks a club the user managed; Own reads it from the last club when the archive has no
    /// own players.
    /// </summary>
    internal sealed class ClubDto
    {
        public string Name = "";
        public int Id;
        public bool Mine;
    }

    /// <summary>
    /// Field-by-field mirror of CardData for JSON, filled by ToDto and read back by FromDto.
    /// </summary>
    internal sealed class CardDto
    {
        public int Tier;
        public int Apps, Goals, Assists, Seasons, BestGoals, BestAssists;
        public int MineSeasons, MineApps, MineGoals;
        /// <summary>
        /// GoalsKnown and AssistsKnown default to true, so JSON that lacks these fields
        /// deserializes as known.
        /// </summary>
        public bool Keeper, GoalsKnown = true, AssistsKnown = true;
        /// <summary>
        /// A dash means no average, and FromDto also turns a null Avg into this dash.
        /// </summary>
        public string Avg = "–";
        public string Position = "", Tone = "";
        public List<string> Foils = new List<string>();
        public List<string> EarnedFoils = new List<string>();
        public List<string> Positions = new List<string>();
        public List<ClubDto> Clubs = new List<ClubDto>();
        public List<CardCoin> Coins = new List<CardCoin>();
        public List<CardCoin> AllCoins = new List<CardCoin>();
    }

    /// <summary>
    /// One stored card; stored cards count as the same player when their Keys lists overlap in any
    /// element.
    /// </summary>
    internal sealed class Entry
    {
        /// <summary>
        /// The last key names the card in Pending and Copied and is part of the texture cache key
        /// in Face.
        /// </summary>
        public List<string> Keys = new List<string>();
        public string Name = "";
        public List<string> Positions = new List<string>();
        public int Tier;
        public string Nation = "";
        public string Tone = "";
        public List<string> Foils = new List<string>();
        public bool Cheated;
        public CardDto Data = new CardDto();
        public string Face = "";
        public string Seen = "";
        public string NationId = "";
        /// <summary>
        /// Null means no form was recorded; Build passes null on in that case.
        /// </summary>
        public List<FormDto> Form = null;
        [JsonIgnore] public string From = "";  // aus welchem Stand der Eintrag stammt
    }

    /// <summary>
    /// The JSON document for one save, holding its club and its card list.
    /// </summary>
    internal sealed class ShowFile
    {
        public string Save = "";
        public string Club = "";
        public string ClubId = "";
        public string Updated = "";
        public List<Entry> Cards = new List<Entry>();
    }

    /// <summary>
    /// Content of last.json, used by Find as the final fallback.
    /// </summary>
    internal sealed class LastSave
    {
        public string Save = "";
        public string Club = "";
        public string ClubId = "";
    }

    // Wartende Blicke: Karte, Eintrag, Zeitpunkt des Aufdeckens.
    private static readonly Dictionary<string, (VisualElement card, Entry entry, float noted)> Pending
        = new Dictionary<string, (VisualElement, Entry, float)>();

    // Kurz zuvor Gesehenes nicht doppelt schreiben.
    private static readonly Dictionary<string, (float t, int tier)> Copied
        = new Dictionary<string, (float, int)>();

    /// <summary>
    /// The file currently in memory; Tick replaces it when the stable save name changes.
    /// </summary>
    private static ShowFile _file;
    /// <summary>
    /// Together with _writeAt this throttles writes: _dirty marks unsaved changes and _writeAt is
    /// the earliest unscaled time for the next write.
    /// </summary>
    private static bool _dirty;
    private static float _writeAt;
    /// <summary>
    /// Log counters: at most ten copy lines, three noted lines and three closed-again lines are
    /// logged.
    /// </summary>
    private static int _told, _toldNote, _toldGone;
    /// <summary>
    /// A skipped card is logged only once, and the message names the first failing check: a call
    /// without both card and data reports "no card".
    /// </summary>
    private static bool _toldSkip;

    /// <summary>
    /// Die Karte ist offen — kopiert wird erst einen Atemzug spaeter, wenn die
    /// Software ihr ein Gesicht gegeben hat.
    /// </summary>
    public static void Note(VisualElement? card, string? name, List<string>? keys,
                            List<string>? positions, CardData? jb, bool cheated, int tier,
                            string? tone, List<string>? foils)
    {
        if (card == null || jb == null || string.IsNullOrWhiteSpace(name) || keys == null || keys.Count == 0)
        {
            if (!_toldSkip)
            {
                _toldSkip = true;
                Plugin.Logger.LogInfo($"Card copy: card skipped ({(card == null ? "no card" : jb == null ? "no career data" : string.IsNullOrWhiteSpace(name) ? "no name" : "no player ID")}).");
            }
            return;
        }
        // The entry is built at note time, including the nation text read from the "jm-nation"
        // element; empty keys are filtered out.
        var entry = new Entry
        {
            Name = name.Trim(),
            Keys = keys.Where(k => !string.IsNullOrEmpty(k)).ToList(),
            Positions = positions?.ToList() ?? new List<string>(),
            Tier = tier,
            Tone = tone ?? "",
            Foils = foils?.ToList() ?? new List<string>(),
            Cheated = cheated,
            Data = ToDto(jb),
            Nation = Bind.Plain(Tree.Text(Tree.ByName(card, "jm-nation"))) ?? "",
        };

        // A card copied under the same key and the same tier less than 120 s ago is ignored; if it
        // was copied at t=100 with tier 2, a note at t=150 with tier 2 is dropped, while tier 3 is
        // queued.
        string key = entry.Keys.Last();

        // Dieselbe Karte in derselben Stufe ist gerade erst kopiert worden:
        if (Copied.TryGetValue(key, out var kept) && Time.unscaledTime - kept.t < 120f
            && kept.tier == tier) return;

        // When the same card element (same Pointer) is already waiting, its first timestamp is
        // kept, so repeated notes on an open card do not restart the wait; a new element restarts
        // it.
        float noted = Pending.TryGetValue(key, out var waiting) && waiting.card.Pointer == card.Pointer
            ? waiting.noted : Time.unscaledTime;
        // The counter only advances for keys not already pending, because the && stops before the
        // increment.
        if (!Pending.ContainsKey(key) && _toldNote++ < 3)
            Plugin.Logger.LogInfo($"Card copy: {entry.Name} noted, copy in {FaceDelay:0.#} s (save {(string.IsNullOrWhiteSpace(Career.SaveName) ? "not known yet" : Career.SaveName)}).");
        // The waiting slot is overwritten with the newest entry data but the kept timestamp.
        Pending[key] = (card, entry, noted);
    }

    /// <summary>Gibt die Karten zum erneuten Kopieren frei.</summary>
    public static void Again(List<string>? keys)
    {
        // Removing the keys lifts the 120 s block in Note; null keys do nothing.
        foreach (string key in keys ?? new List<string>())
            Copied.Remove(key);
    }

    /// <summary>Jeden Augenblick: aufgedeckte Blicke schreiben, Vereinsheft festhalten.</summary>
    public static void Tick()
    {
        // Without a known save nothing happens, and pending cards stay queued for a later tick.
        string save = Career.SaveName;
        if (string.IsNullOrWhiteSpace(save)) return;

        // Read may merge earlier files; a null result starts an empty file for this save.
        if (_file == null || SaveFiles.Stable(_file.Save) != SaveFiles.Stable(save))
            _file = Read(save) ?? new ShowFile { Save = save };

        // Verein des Managers nachziehen.
        string id = Digits(Career.ManagerClubId);
        // The club name must be non-empty to update, and the id is only replaced when it has
        // digits, so a missing id keeps the stored one.
        if (Career.ManagerClubName.Length > 0 &&
            (_file.Club != Career.ManagerClubName ||
             (id.Length > 0 && _file.ClubId != id)))
        {
            _file.Club = Career.ManagerClubName;
            if (id.Length > 0) _file.ClubId = id;
            _dirty = true;
        }

        float drin = Time.unscaledTime;
        // The loop works on a snapshot because it removes entries from Pending.
        foreach (var (key, item) in Pending.ToList())
        {
            var (card, entry, noted) = item;
            // A closed card is dropped without entering Copied, so opening it again notes it anew.
            if (card.panel == null)                      // Karte schon wieder zu
            {
                Pending.Remove(key);
                if (_toldGone++ < 3)
                    Plugin.Logger.LogInfo($"Card copy: {entry.Name} not copied – card closed again within {FaceDelay:0.#} s.");
                continue;
            }
            // Example: a card noted at 10.0 is copied by the first tick at or after 12.5.
            if (drin - noted < FaceDelay) continue;

            Pending.Remove(key);
            // Recorded before writing so Note ignores the same card and tier for the next 120 s.
            Copied[key] = (drin, entry.Tier);

            // An earlier card sharing any key is replaced, and its portrait is kept when the
            // 256-pixel PNG export of "jm-photo" returns null.
            var old = _file.Cards.FirstOrDefault(c => c.Keys.Intersect(entry.Keys).Any());
            entry.Face = CardExport.Png(Shown.Pic(Tree.ByName(card, "jm-photo"), 0), 256)
                ?? old?.Face ?? "";
            entry.Seen = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            entry.NationId = PlayerCard.NationIdOf(card);
            entry.Form = FormOf(card);
            // After the swap Best re-ranks and cuts to MaxCards, so a low-ranked new card can be
            // cut again at once.
            if (old != null) _file.Cards.Remove(old);
            _file.Cards.Add(entry);
            _file.Cards = Best(_file.Cards, MaxCards);
            _dirty = true;
            if (_told++ < 10)
                Plugin.Logger.LogInfo($"Card copy for start/load: {entry.Name} ({Tier(entry.Tier)}, {entry.Data.MineSeasons} seasons under you, face {(entry.Face.Length > 0 ? "yes" : "no")}) – {_file.Cards.Count} in the save.");

            // Auch ins Archiv des Standes:
            int.TryParse(PlayerCard.CardPersonId(card), out int pid);
            // The face string is captured in a local for the getter, and an empty face passes null
            // instead; pid is 0 when the person id is not numeric.
            string face = entry.Face;
            CardArchive.Keep(entry.Name, entry.Keys, pid, FromDto(entry.Data),
                             entry.Tier, entry.Tone, entry.Foils, entry.Cheated,
                             entry.Positions, entry.Nation,
                             ProfileLayout.ProbeFirst(new[] { "person.Club.Name" }),
                             false, face.Length > 0 ? () => face : null, card, "profil",
                             entry.NationId, entry.Form);
        }

        // The archive gets its tick on every call, with or without copied cards.
        CardArchive.Tick();
        // The first write happens as soon as the file is dirty and the time has passed; later
        // changes wait until three seconds after that write.
        if (_dirty && drin >= _writeAt) { _writeAt = drin + 3f; _dirty = false; Write(); }
    }

    /// <summary>
    /// Decoded portrait textures, keyed by the last key and the length of the base64 face text.
    /// </summary>
    private static readonly Dictionary<string, UnityEngine.Texture2D> Faces
        = new Dictionary<string, UnityEngine.Texture2D>();
    /// <summary>
    /// The last serialized last.json content, used to skip writing the same content again.
    /// </summary>
    private static string _lastWritten = "";

    /// <summary>
    /// Tier label for the log line; any value outside 1 to 4 reads "ohne Stufe".
    /// </summary>
    private static string Tier(int t) => t switch
    {
        1 => "Bronze",
        2 => "Silber",
        3 => "Gold",
        4 => "Elite",
        _ => "ohne Stufe",
    };

    /// <summary>Die feinste Karte zuerst, bei gleicher Stufe wer deinetwegen am meisten gespielt hat.</summary>
    public static List<Entry> Best(System.Collections.Generic.IEnumerable<Entry> cards, int n)
        => cards.OrderByDescending(c => c.Tier)
                .ThenByDescending(c => c.Data.MineSeasons)
                .ThenByDescending(c => c.Data.Apps)
                .Take(n).ToList();

    /// <summary>
    /// Die Karten dieses Standes, die zum eigenen Verein gehören: geprüft am Archiv
    /// des Standes, ergänzt um Archivspieler mit Portrait, die noch keine Karte haben.
    /// </summary>
    public static List<Entry> Own(ShowFile f, int n)
    {
        // A null file gives an empty list.
        if (f == null) return new List<Entry>();

        // Das Archiv des Standes, sonst das jüngste Archiv eines gleichnamigen Standes.
        CardArchive.ArchiveFile arc = null;
        // Looks for the save's own archive first, otherwise for the most recently written
        // archiv.json in a folder whose name matches by Same; any exception leaves arc as it was.
        try
        {
            arc = CardArchive.Read(f.Save);
            if (arc == null && Directory.Exists(CardArchive.Root))
            {
                var ordner = new DirectoryInfo(CardArchive.Root).GetDirectories()
                    .Where(d => Same(d.Name, f.Save)
                        && File.Exists(Path.Combine(d.FullName, "archiv.json")))
                    .OrderByDescending(d => File.GetLastWriteTimeUtc(
                        Path.Combine(d.FullName, "archiv.json")))
                    .FirstOrDefault();
                if (ordner != null) arc = CardArchive.Read(ordner.Name);
            }
        }
        catch (Exception) { /* fällt auf die übrigen Wege zurück */ }

        // Im Kader, oder ohne Abgang noch beim eigenen Verein.
        bool Dabei(CardArchive.Player p) => p.InSquad ||
            (p.Left.Length == 0 && p.Club.Length > 0 && f.Club.Length > 0
             && string.Equals(p.Club, f.Club,
                 System.StringComparison.OrdinalIgnoreCase));

        // Archive players who count as the user's own; empty when no archive was found.
        var spielpl = arc?.Players.Where(Dabei).ToList()
            ?? new List<CardArchive.Player>();

        var list = new List<Entry>();
        foreach (var e in f.Cards)
        {
            // From lets PrefOf look up display preferences under this save.
            e.From = f.Save;
            // A card the archive knows is decided by Dabei, and an unknown card counts only when
            // the archive lists no own players at all and the card's last club is marked Mine.
            var p = arc?.Players.FirstOrDefault(x => x.Keys.Intersect(e.Keys).Any());
            bool eig = p != null
                ? Dabei(p)
                : spielpl.Count == 0 && e.Data.Clubs.Count > 0 && e.Data.Clubs.Last().Mine;
            if (eig) list.Add(e);
        }

        // Spieler aus dem Archiv, die noch keine Karte haben.
        foreach (var p in spielpl)
            if (p.Face.Length > 0
                && !list.Any(c => c.Keys.Intersect(p.Keys).Any()))
            {
                // Archive players with a portrait but no card get an entry built from the archive.
                var e = CardArchive.EntryOf(arc, p);
                e.From = f.Save;
                list.Add(e);
            }

        // The merged list is ranked by tier, seasons under the user and appearances, then cut to
        // n.
        return Best(list, n);
    }

    /// <summary>
    /// Schreibt die Karten dieses Standes und merkt sich den zuletzt geschriebenen
    /// Stand samt Verein.
    /// </summary>
    private static void Write()
    {
        // Failures are only logged; Tick clears _dirty before this call, so another write comes
        // only after the next change.
        try
        {
            Directory.CreateDirectory(Folder);
            _file.Updated = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            File.WriteAllText(FileOf(_file.Save), JsonSerializer.Serialize(_file, Options));
            // last.json is rewritten only when its serialized text differs from the previous
            // write.
            string last = JsonSerializer.Serialize(new LastSave
                { Save = _file.Save, Club = _file.Club, ClubId = _file.ClubId }, Options);
            if (last != _lastWritten)
            {
                File.WriteAllText(Path.Combine(Folder, "last.json"), last);
                _lastWritten = last;
            }
        }
        catch (System.Exception e) { Plugin.Logger.LogWarning($"Card copies: not saved – {e.Message}"); }
    }

    /// <summary>
    /// Returns the save's file directly when it exists; otherwise merges earlier files; any error
    /// logs a warning and gives null.
    /// </summary>
    public static ShowFile Read(string save)
    {
        try
        {
            string file = FileOf(save);
            if (File.Exists(file))
                return JsonSerializer.Deserialize<ShowFile>(File.ReadAllText(file), Options);

            // Keine Datei unter diesem Namen: die Dateien früherer Nummern desselben
            // Standes zusammenführen.
            var frueher = SaveFiles.Earlier(Folder, save, ".json", false);
            // No earlier files means there is nothing to merge.
            if (frueher.Count == 0) return null;
            ShowFile f = null;
            foreach (string alt in frueher)
            {
                ShowFile part;
                // Unreadable earlier files are skipped.
                try { part = JsonSerializer.Deserialize<ShowFile>(File.ReadAllText(alt), Options); }
                catch (Exception) { continue; }
                if (part == null) continue;
                // The first readable file becomes the base with the stable save name; later files
                // add only cards with no overlapping key and fill an empty ClubId, and their club
                // name is not used.
                if (f == null) { f = part; f.Save = SaveFiles.Stable(save); continue; }
                foreach (var c in part.Cards)
                    if (!f.Cards.Any(m => m.Keys.Intersect(c.Keys).Any()))
                        f.Cards.Add(c);
                if (f.ClubId.Length == 0) f.ClubId = part.ClubId;
            }
            if (f == null) return null;

            // The merged list is cut and written under the current name, so the next Read finds
            // the file directly.
            f.Cards = Best(f.Cards, MaxCards);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(file, JsonSerializer.Serialize(f, Options));
            Plugin.Logger.LogInfo($"Card copies: {frueher.Count} file(s) of earlier saves taken over – {f.Cards.Count} cards.");
            return f;
        }
        catch (System.Exception e) { Plugin.Logger.LogWarning($"Card copies: not readable – {e.Message}"); return null; }
    }

    /// <summary>Der zuletzt geschriebene Stand samt Verein.</summary>
    public static LastSave Last()
    {
        // A missing or unreadable last.json gives null.
        try
        {
            string file = Path.Combine(Folder, "last.json");
            return File.Exists(file)
                ? JsonSerializer.Deserialize<LastSave>(File.ReadAllText(file), Options) : null;
        }
        catch (System.Exception) { return null; }
    }

    /// <summary>
    /// Die Schreibweisen eines Namens: ohne Anführungszeichen und Klammerzusätze,
    /// klein geschrieben, dazu jeder Teil zwischen Schrägstrichen.
    /// </summary>
    private static IEnumerable<string> Forms(string name)
    {
        // Example, for a name Bind.Plain leaves as it is: "FC Nord (Kopie)/Süd" gives "fc nord
        // /süd", then "fc nord" and "süd".
        string n = (Bind.Plain(name) ?? "")
            .Replace("\"", "").Replace("„", "").Replace("“", "");
        n = Regex.Replace(n, @"\([^)]*\)", "").Trim().ToLowerInvariant();
        // An empty name yields no forms, so Same with it is always false.
        if (n.Length == 0) yield break;
        yield return n;
        foreach (string part in n.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
            if (part.Trim().Length > 0) yield return part.Trim();
    }

    /// <summary>
    /// Two names match when any forms are equal, or when both forms are longer than three
    /// characters and one contains the other: "fc nord" and "nord" match, "süd" only matches
    /// exactly.
    /// </summary>
    public static bool Same(string a, string b)
    {
        var left = Forms(a).ToList();
        var right = Forms(b).ToList();
        return left.Any(x => right.Any(y => x == y ||
                                            (x.Length > 3 && y.Length > 3 && (x.Contains(y) || y.Contains(x)))));
    }

    /// <summary>
    /// Die Showcase zum Stand oder Verein: erst die Dateien der genannten Stände,
    /// dann alle Showcase-Dateien, deren Stand oder Verein passt, zuletzt der
    /// zuletzt geschriebene Stand, wenn sein Verein passt.
    /// </summary>
    public static ShowFile Find(System.Collections.Generic.IEnumerable<string> saves, string club)
    {
        // Save names shorter than three characters after cleaning are ignored.
        var wanted = (saves ?? System.Linq.Enumerable.Empty<string>())
            .Select(x => (Bind.Plain(x) ?? "").Trim()).Where(x => x.Length > 2).ToList();
        // The first listed save with a readable or mergeable file wins.
        foreach (string save in wanted)
        {
            var mit = Read(save);                 // evtl. gebündelt aus Vorgängern
            if (mit != null) return mit;
        }
        if (!Directory.Exists(Folder)) return null;

        ShowFile fremd = null, gleich = null;
        // A file matching by save name beats one matching by club; among matches the newest
        // Updated wins, as the "yyyy-MM-dd HH:mm" format sorts ordinally.
        foreach (string file in Directory.GetFiles(Folder, "*.json"))
        {
            if (Path.GetFileName(file) == "last.json") continue;
            try
            {
                var f = JsonSerializer.Deserialize<ShowFile>(File.ReadAllText(file), Options);
                if (f == null) continue;
                if (wanted.Any(n => Same(n, f.Save)))
                    { if (fremd == null || string.CompareOrdinal(f.Updated, fremd.Updated) > 0) fremd = f; }
                if (club.Length > 0 && Same(club, f.Club))
                    { if (gleich == null || string.CompareOrdinal(f.Updated, gleich.Updated) > 0) gleich = f; }
            }
            catch (System.Exception) { }
        }
        if (fremd != null) return fremd;
        if (gleich != null) return gleich;
        var l = Last();
        // The last written save is used only when no club is given or its club matches.
        if (l == null || (club.Length > 0 && !Same(club, l.Club))) return null;
        return Read(l.Save);
    }

    /// <summary>Die gemerkte Darstellung einer Sammlungskarte.</summary>
    internal static PageMemory.CardPref PrefOf(Entry e)
        => PageMemory.CardPrefOf(e.Keys) ?? PageStore.CardPrefAnywhere(e.From, e.Keys);

    /// <summary>Die Sammelkarte, aufgebaut aus den gespeicherten Kartendaten.</summary>
    public static VisualElement Build(Entry e, string name, string club = "")
    {
        // Shows the card with the data and tier stored in the entry.
        var d = FromDto(e.Data);
        return Build(e, name, club, (d, e.Cheated, e.Tier, e.Tone, e.Foils));
    }

    /// <summary>Die Sammelkarte mit den gewählten Kartendaten.</summary>
    public static VisualElement Build(Entry e, string name, string club,
        (CardData d, bool cheated, int tier, string tone, List<string> foils) shown)
    {
        // The shown tuple lets a caller display other data than the stored entry, while name,
        // keys, portrait and nation come from the entry.
        var card = PlayerCard.Shell(name, false);
        card.AddToClassList("jm-show-card");
        var d = shown.d;

        // Die Nation kommt aus der Aufnahme.
        string nation = e.NationId ?? "";
        var form = e.Form?.Select(
            f => (f.Kind, f.Icon, f.Coin, f.Tip)).ToList();
        // Without stored positions the single position from the data is used; the lookup answers
        // only "person.Nation.UniqueId", with the stored nation id when one exists.
        PlayerCard.FillPopup(card, e.Name, e.Keys,
            e.Positions.Count > 0 ? e.Positions : new List<string> { d.Position },
            club ?? "", e.Nation,
            paths => nation.Length > 0 && paths.Contains("person.Nation.UniqueId")
                ? nation : null,
            Face(e), shown, form, PrefOf(e), null);

        PlayerCard.Remember(card, d, e.Keys);
        Tree.ByName(card, "jm-nick").SetDisplay(false);
        return card;
    }

    private static UnityEngine.Texture2D Face(Entry e)
    {
        // No stored portrait gives null.
        if (string.IsNullOrEmpty(e.Face)) return null;
        string key = e.Keys.LastOrDefault() + "|" + e.Face.Length;
        if (Faces.TryGetValue(key, out var t) && t != null) return t;
        try
        {
            // Text up to the first comma, such as a data-URL prefix, is cut before base64
            // decoding.
            int comma = e.Face.IndexOf(',');
            byte[] bytes = System.Convert.FromBase64String(comma >= 0 ? e.Face.Substring(comma + 1) : e.Face);
            // HideAndDontSave keeps the cached texture out of the hierarchy and from being
            // unloaded as unused.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            // A failed decode is not cached, so the next call tries again.
            if (!ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(bytes))) return null;
            Faces[key] = tex;
            return tex;
        }
        catch (System.Exception) { return null; }
    }

    // ---------------------------------------------------------------- Ablage
    internal static CardDto ToDto(CardData d) => new CardDto
    {
        Tier = d.Tier, Apps = d.Apps, Goals = d.Goals, Assists = d.Assists, Seasons = d.Seasons,
        BestGoals = d.BestGoals, BestAssists = d.BestAssists,
        MineSeasons = d.MineSeasons, MineApps = d.MineApps, MineGoals = d.MineGoals,
        GoalsKnown = d.GoalsKnown, AssistsKnown = d.AssistsKnown,
        Keeper = d.Keeper, Avg = d.Avg,
        Position = d.Position ?? "", Tone = d.Tone ?? "",
        Foils = d.Foils?.ToList() ?? new List<string>(),
        EarnedFoils = d.EarnedFoils?.ToList() ?? new List<string>(),
        Positions = d.Positions?.ToList() ?? new List<string>(),
        Clubs = (d.Clubs ?? new List<(string Name, int Id, bool Mine)>())
                    .Select(c => new ClubDto { Name = c.Name ?? "", Id = c.Id, Mine = c.Mine })
                    .ToList(),
        Coins = d.Coins?.ToList() ?? new List<CardCoin>(),
        AllCoins = d.AllCoins?.ToList() ?? new List<CardCoin>(),
    };

    /// <summary>
    /// A null entry or null data gives a CardData built from default DTO values.
    /// </summary>
    public static CardData DataOf(Entry e) => FromDto(e?.Data ?? new CardDto());

    /// <summary>
    /// Null lists become empty and a null Avg becomes a dash; unlike ToDto, which copies each list
    /// with ToList, the lists are handed over as the same objects.
    /// </summary>
    internal static CardData FromDto(CardDto d) => new CardData
    {
        Tier = d.Tier, Apps = d.Apps, Goals = d.Goals, Assists = d.Assists, Seasons = d.Seasons,
        BestGoals = d.BestGoals, BestAssists = d.BestAssists,
        MineSeasons = d.MineSeasons, MineApps = d.MineApps, MineGoals = d.MineGoals,
        GoalsKnown = d.GoalsKnown, AssistsKnown = d.AssistsKnown,
        Keeper = d.Keeper, Avg = d.Avg ?? "–",
        Position = d.Position ?? "", Tone = d.Tone ?? "",
        Foils = d.Foils ?? new List<string>(),
        EarnedFoils = d.EarnedFoils ?? new List<string>(),
        Positions = d.Positions ?? new List<string>(),
        Clubs = (d.Clubs ?? new List<ClubDto>()).Select(c => (c.Name, c.Id, c.Mine)).ToList(),
        Coins = d.Coins ?? new List<CardCoin>(),
        AllCoins = d.AllCoins ?? new List<CardCoin>(),
    };
}
