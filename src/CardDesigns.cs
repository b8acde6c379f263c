using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace IxveVia;

/// <summary>
/// Shareable card looks, kept in one readable JSON file: favourite designs, starred and hidden
/// picker entries, and looks granted to all cards or to the manager's club only.
/// </summary>
internal static class CardDesigns
{
    // The styling kinds that exist: a preset sets them all.
    public static readonly string[] Kinds = ["style", "background", "paper", "metal", "ink", "rim",
        "symbol", "shape", "photo", "deco", "badges", "back", "band", "bandMetal", "font"];

    private static FileData _data;
    private static DateTime _stamp;
    private static float _nextCheck;
    private static bool _unreadable;

    // A canonical fingerprint of a parts dictionary (cleaned, sorted by key).
    public static string PartsKey(Dictionary<string, bool> parts) =>
        string.Join(",", (CardStyles.CleanParts(parts) ?? new()).OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + (x.Value ? "+" : "-")));

    // Every preset as a starter design: id "p:" + the preset's id, its name, and its look.
    public static IEnumerable<(string Id, string Name, Design Look)> Presets =>
        CardStyles.Presets.Select(p => ("p:" + p.Id, p.Name, new Design
        {
            Style = p.Look.GetValueOrDefault("style"),
            Background = p.Look.GetValueOrDefault("background"),
            Paper = p.Look.GetValueOrDefault("paper"),
            Rim = p.Look.GetValueOrDefault("rim"),
            Metal = p.Look.GetValueOrDefault("metal"),
            Ink = p.Look.GetValueOrDefault("ink"),
            Symbol = p.Look.GetValueOrDefault("symbol"),
            Shape = p.Look.GetValueOrDefault("shape"),
            Photo = p.Look.GetValueOrDefault("photo"),
            Deco = p.Look.GetValueOrDefault("deco"),
            Badges = p.Look.GetValueOrDefault("badges"),
            Back = p.Look.GetValueOrDefault("back"),
            Zones = p.Look.GetValueOrDefault("zones"),
            Band = p.Look.GetValueOrDefault("band"),
            BandMetal = p.Look.GetValueOrDefault("bandMetal"),
            Font = p.Look.GetValueOrDefault("font"),
            FontScope = p.Look.GetValueOrDefault("fontScope"),
            Case = p.Look.GetValueOrDefault("case"),
            Parts = CardStyles.CleanParts(p.Parts),
        }));

    public static string FilePath => Path.Combine(CardRules.Folder, "card-designs.json");
    /// <summary>
    /// Milliseconds since the Unix epoch. Grant times, OwnFirst and favourite ids all use this
    /// unit, and card LookAt values are compared against it.
    /// </summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static int Version { get; private set; }

    public static FileData Data
    {
        get
        {
            var now = Time.unscaledTime;
            // Data is checked against the file at most every 3 seconds of unscaled time, so edits
            // made outside the game are picked up while paused.
            if (_data == null || now >= _nextCheck) { _nextCheck = now + 3f; Load(); }
            return _data;
        }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                // OwnFirst is set in memory only. It reaches the file with the first save.
                _data ??= new FileData { OwnFirst = Now };
                _unreadable = false;
                return;
            }
            var stamp = File.GetLastWriteTimeUtc(FilePath);
            // The file is re-parsed only when its write time changes, so reading every few seconds
            // stays cheap.
            if (_data != null && stamp == _stamp) return;
            var data = JsonSerializer.Deserialize<FileData>(File.ReadAllText(FilePath), Options);
            // The stamp is recorded before the format check, so a file with a foreign format is
            // not re-parsed on every check. The last good data stays in use.
            _stamp = stamp;
            if (data?.Format != "syralin-card-designs") { _data ??= new FileData(); return; }
            data.Favorites ??= new();
            data.Starred ??= new();
            // Hidden is not normalised here and may be null, so every Hidden reader checks for
            // null.
            data.Teams ??= new();
            _data = data;
            _unreadable = false;
            // Version rises on every accepted read and every save, even a failed one, because the
            // in-memory data has changed either way.
            Version++;
            // Save updates _stamp, so this write does not trigger another read.
            if (data.OwnFirst <= 0) { data.OwnFirst = Now; Save(); }
            Plugin.Logger.LogInfo($"Card designs read: {_data.Favorites.Count} favourites, all cards {(_data.All != null ? "yes" : "no")}, {_data.Teams.Count} teams.");
        }
        catch (Exception e)
        {
            // With nothing read yet, the file on disk is kept as it is until it can be read.
            if (_data == null) { _data = new FileData(); _unreadable = true; }
            // The broken file's stamp is kept so it is not retried until it changes. The previous
            // data stays in use.
            _stamp = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : default;
            Plugin.Logger.LogWarning($"Card designs not readable ({FilePath}): {e.Message}");
        }
    }

    public static void Save()
    {
        // Write a temporary next to the file, then copy it into place - a crash mid-write
        // leaves the previous file intact.
        try
        {
            if (_unreadable) throw new IOException("the file on disk could not be read and is kept as it is");
            Directory.CreateDirectory(CardRules.Folder);
            // A failed write leaves the previous file and its timestamp untouched.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(_data ?? new FileData(), Options));
            File.Copy(FilePath + ".tmp", FilePath, true);
            File.Delete(FilePath + ".tmp");
            // The new stamp is taken so the next Load does not re-read this process's own write.
            _stamp = File.GetLastWriteTimeUtc(FilePath);
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Card designs not saved: {e.Message}"); }
        Version++;
    }

    // ---- what a card shows -------------------------------------------------

    public static bool HasOwn(PageMemory.CardPref p) => p != null && (p.Style != null || p.Background != null || p.Paper != null || p.Tone != null
        || p.Rim != null || p.Symbol != null || p.Metal != null || p.Ink != null || p.Zones != null || p.Band != null || p.BandMetal != null || p.Font != null || p.FontScope != null || p.Case != null
        || p.Shape != null || p.Photo != null || p.Deco != null || p.Badges != null || p.Back != null || CardStyles.CleanParts(p.Parts) != null);

    // The look to show for a card: the club's own setting wins; else the latest covering grant
    // (the manager-team one when `club` is the manager's club, else the blanket one). No
    // covering grant, null.
    public static Design Shown(PageMemory.CardPref pref, string club, out string from)
    {
        from = "own";
        var data = Data;
        // -1 = no own look: every grant counts
        var own = pref?.LookAt ?? (HasOwn(pref) ? 0 : -1);
        // A grant covers a card only when it was made after the card's own look and before
        // the file's own-first time.
        var since = data.OwnFirst > 0 ? data.OwnFirst : long.MaxValue;
        bool Covers(Given g) => g?.Look != null && (own < 0 || g.At > own && g.At < since);
        var all = Covers(data.All) ? data.All : null;
        Given team = null;
        var manager = Career.ManagerClubName;
        // The club name is trimmed and compared ignoring case, but Teams is looked up with the
        // manager name exactly as GiveTeam stored it.
        if (!string.IsNullOrEmpty(club) && manager.Length > 0 && string.Equals(club.Trim(), manager, StringComparison.OrdinalIgnoreCase)
            && data.Teams.TryGetValue(manager, out var t) && Covers(t)) team = t;
        // The team grant wins unless the blanket grant is newer and still before OwnFirst. With
        // OwnFirst 1000: team at 700 and all at 900 shows all; all at 1100 (only possible when own
        // < 0) shows team.
        if (team != null && (all == null || all.At <= team.At || all.At >= since)) { from = "team"; return team.Look; }
        if (all != null) { from = "all"; return all.Look; }
        return null;
    }

    // Where a shared look for the club comes from ("team" or "all"), or null when none.
    public static string SharedFrom(string club) { Shown(null, club, out var from); return from == "own" ? null : from; }

    // Drops the club's own design from the pref, symbol and look time included.
    public static void DropOwn(PageMemory.CardPref p)
    {
        Put(p, new Design());   // each looks-key dropped where a default folded to null
        p.Symbol = null;
        p.LookAt = null;
    }

    // The pref a card really shows: a copy with the shown look put onto it, or the pref as
    // given when there is no look to borrow.
    public static PageMemory.CardPref Apply(PageMemory.CardPref pref, string club)
    {
        var look = Shown(pref, club, out _);
        if (look == null) return pref;
        // Put writes onto a copy, so the stored pref is not changed. When a grant covers the card,
        // every looks field is replaced, not merged.
        var p = pref?.Shallow() ?? new PageMemory.CardPref();
        Put(p, look);
        return p;
    }

    // A look onto a pref: default values fold to null, the paper's tone is kept only when it
    // differs from the configured neutral tone.
    public static void Put(PageMemory.CardPref p, Design d)
    {
        p.Style = d.Style == null || d.Style == "classic" ? null : d.Style;
        p.Background = d.Background == null || d.Background == "guilloche" ? null : d.Background;
        if (d.Paper == null) { p.Paper = null; p.Tone = null; }
        else
        {
            p.Paper = d.Paper == "slate" || d.Paper == "sand" ? null : d.Paper;
            // Paper drops slate and sand, but the tone is kept unless it equals the neutral tone.
            // When CardTone is "sand", sand is the neutral; any other setting makes slate the
            // neutral.
            var tone = CardStyles.ToneOf(d.Paper);
            var neutral = Plugin.CardTone.Value == "sand" ? "sand" : "slate";
            p.Tone = tone == neutral ? null : tone;
        }
        p.Rim = d.Rim == null || d.Rim == "metal" ? null : d.Rim;
        p.Metal = d.Metal == null || d.Metal == "original" ? null : d.Metal;
        p.Ink = d.Ink == null || d.Ink == "auto" ? null : d.Ink;
        // Zones and Band have no default and are copied as given.
        p.Zones = d.Zones;
        p.Band = d.Band;
        p.BandMetal = d.BandMetal == "tier" ? null : d.BandMetal;
        p.Font = d.Font == "barlow" ? null : d.Font;
        p.FontScope = d.FontScope == "name" ? null : d.FontScope;
        p.Case = d.Case == "upper" ? null : d.Case;
        p.Symbol = d.Symbol;
        p.Shape = d.Shape == null || d.Shape == "card" ? null : d.Shape;
        p.Photo = d.Photo == null || d.Photo == "rect" ? null : d.Photo;
        p.Deco = d.Deco == null || d.Deco == "none" ? null : d.Deco;
        p.Badges = d.Badges == null || d.Badges == "right" ? null : d.Badges;
        p.Back = d.Back == null || d.Back == "classic" ? null : d.Back;
        p.Parts = CardStyles.CleanParts(d.Parts);
        // The seal is written even when null, replacing any earlier one.
        p.DesignSeal = d.Seal;
    }

    public static Design Of(PageMemory.CardPref p) => new()
    {
        Style = p?.Style,
        Background = p?.Background,
        Paper = p?.Paper ?? p?.Tone,
        Rim = p?.Rim,
        Metal = p?.Metal,
        Ink = p?.Ink,
        Zones = p?.Zones,
        Band = p?.Band,
        BandMetal = p?.BandMetal,
        Font = p?.Font,
        FontScope = p?.FontScope,
        Case = p?.Case,
        Symbol = p?.Symbol,
        Shape = p?.Shape,
        Photo = p?.Photo,
        Deco = p?.Deco,
        Badges = p?.Badges,
        Back = p?.Back,
        Parts = CardStyles.CleanParts(p?.Parts),
        Seal = p?.DesignSeal,
    };

    // ---- favourites and star markers --------------------------------------

    public static void AddFavorite(string name, Design look)
    {
        var data = Data;
        name = (name ?? "").Trim();
        // Blank names become "Design N", where N is the favourite count plus one.
        if (name.Length == 0) name = Loc.T("Design ", "Design ") + (data.Favorites.Count + 1);
        // A favourite of the same name gets the new look.
        var existing = data.Favorites.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        // The match ignores case and keeps the existing Id and Name. The look must not be null.
        if (existing != null) existing.Look = look.Copy();
        else data.Favorites.Add(new Favorite { Id = "d" + Now, Name = name, Look = look.Copy() });
        Save();
    }

    public static void RemoveFavorite(string id)
    {
        if (Data.Favorites.RemoveAll(f => f.Id == id) > 0) Save();
    }

    public static bool IsStarred(string kind, string id) =>
        Data.Starred.TryGetValue(kind, out var l) && l != null && l.Contains(id);

    public static void ToggleStar(string kind, string id)
    {
        var data = Data;
        if (!data.Starred.TryGetValue(kind, out var l) || l == null) data.Starred[kind] = l = new();
        // This toggles: an id already present is removed, otherwise it is added. Empty star lists
        // are kept.
        if (!l.Remove(id)) l.Add(id);
        Save();
    }

    // ---- hidden entries ----------------------------------------------------
    // Ids per kind that the picker hides.

    public static bool IsHidden(string kind, string id) =>
        Data.Hidden != null && Data.Hidden.TryGetValue(kind, out var l) && l != null && l.Contains(id);

    public static int HiddenCount =>
        Data.Hidden == null ? 0 : Data.Hidden.Values.Sum(l => l?.Count ?? 0);

    public static void ToggleHidden(string kind, string id)
    {
        var data = Data;
        data.Hidden ??= new();
        if (!data.Hidden.TryGetValue(kind, out var l) || l == null) data.Hidden[kind] = l = new();
        if (!l.Remove(id)) l.Add(id);
        // Empty hidden lists are removed, so HiddenCount and the file only hold kinds that have
        // ids.
        if (l.Count == 0) data.Hidden.Remove(kind);
        Save();
    }

    // ---- granting a look ---------------------------------------------------

    public static void GiveAll(Design look)
    {
        // This replaces any earlier blanket grant.
        Data.All = new Given { Look = look.Copy(), At = Now };
        Save();
        Plugin.Logger.LogInfo("Card design set for all cards.");
    }

    // Grants the look to the manager's club; false when no manager club is known.
    public static bool GiveTeam(Design look)
    {
        var club = Career.ManagerClubName;
        if (club.Length == 0) return false;
        // The key is the manager name exactly as returned, one grant per club, and it overwrites
        // the earlier one.
        Data.Teams[club] = new Given { Look = look.Copy(), At = Now };
        Save();
        Plugin.Logger.LogInfo($"Card design set for team {club}.");
        return true;
    }

    // ---- data model --------------------------------------------------------

    public sealed class Design
    {
        public string Style, Background, Paper, Rim, Symbol, Metal, Ink, Zones, Band, BandMetal, Font, FontScope, Case,
            Shape, Photo, Deco, Badges, Back;
        public Dictionary<string, bool> Parts;
        public string Seal;
        public Design Copy()
        {
            var c = (Design)MemberwiseClone();
            // Parts gets its own dictionary so edits to the copy do not reach a stored grant or
            // favourite.
            c.Parts = Parts != null ? new(Parts) : null;
            return c;
        }

        /// <summary>
        /// Seal is not compared. Parts compare by fingerprint, so null and an empty or fully
        /// cleaned dictionary count as equal.
        /// </summary>
        public bool Same(Design o) => o != null && Style == o.Style && Background == o.Background && Paper == o.Paper && Rim == o.Rim && Symbol == o.Symbol
                                      && Metal == o.Metal && Ink == o.Ink && Shape == o.Shape && Photo == o.Photo && Deco == o.Deco && Badges == o.Badges && Back == o.Back
                                      && PartsKey(Parts) == PartsKey(o.Parts)
                                      && Zones == o.Zones && Band == o.Band && BandMetal == o.BandMetal && Font == o.Font && FontScope == o.FontScope && Case == o.Case;
    }

    public sealed class Favorite
    {
        public string Id, Name;
        public Design Look;
    }

    public sealed class Given
    {
        public Design Look;
        public long At;
    }

    public sealed class FileData
    {
        public Given All;
        public long OwnFirst;
        /// <summary>
        /// New files carry the tag Load requires. Without it a file is ignored.
        /// </summary>
        public string Format = "syralin-card-designs";
        /// <summary>
        /// This is the file's own field, separate from the static Version counter.
        /// </summary>
        public int Version = 1;
        public List<Favorite> Favorites = new();
        public Dictionary<string, List<string>> Starred = new();
        // Ids per kind that the picker hides.
        public Dictionary<string, List<string>> Hidden = new();
        public Dictionary<string, Given> Teams = new();
    }
}
