using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
 
namespace IxveVia;
  
// The stadium picture on the fixture card. The view binds the stadium name shown in the
// fixture info (a fixture.stadium or selectedStadium path); hidden SIText probes are hung
// beside it in the same binding tree to read the stadium's and the owning club's UniqueId.
internal static class Stadiums
{
    /// <summary>
    /// Hosts taller than this get the photo above the stadium name rather than a banner.
    /// </summary>
    private const float MaxBannerHeight = 320f;
    /// <summary>
    /// The window's share of the host width.
    /// </summary>
    private const float WindowShare = 0.47f;
 
    private sealed class Entry
    {
        public VisualElement Host;       // top block of the fixture card; the banner sits inside it
        public VisualElement Banner;
        public VisualElement Text;       // the fixture info row's label; the photo stacks inside its column
        public VisualElement Photo;
        public bool Window;
        public string Owner;             // the screen path binding the name: fixture / club.mainteam / match / selectedFixture
        public string StadiumPath;       // the bound stadium: owner + ".Stadium", or selectedStadium
        public string Shown;             // stadium|club id the current picture was chosen for
        public readonly Dictionary<string, SIText> Probes = new();
    }
 
    private static readonly Regex StadiumText = new(
        @"^(?:(?<owner>fixture|match|selectedfixture|club\.mainteam|team|teamcontainer\.mainteam)\.stadium|(?<sel>selectedstadium))\.(?:name|nameforcomp)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
     
    private static readonly Regex Digits = new(@"\D");
 
    private static readonly Dictionary<nint, Entry> Entries = new();
    private static readonly HashSet<nint> Checked = new();
    private static float _nextScan;
 
    private static bool _logged, _loggedDrawn;
 
    public static void Tick()
    {
        GraphicsIndex.StartBuilding();
        if (!GraphicsIndex.Ready || !StadiumTable.Ready) return; // the look-up data comes first
        // Checked only grows between scans, so it is emptied past 50,000 pointers; texts seen
        // again just re-match, and Attach returns early for hosts that already have an entry.
        if (Checked.Count > 50_000) Checked.Clear();
 
        // The fixture card is rebuilt when you open another fixture or move between Fixture, Match and
        // Team, so the banners are re-found every 1.6 seconds.
        bool rescan = Time.unscaledTime >= _nextScan;
        if (rescan) _nextScan = Time.unscaledTime + 1.6f;
        if (rescan)
            foreach (var screen in Panels.Roots())
            {
                var texts = screen.Query(null, "sitext").Build().ToList();
                for (int i = 0; i < texts.Count; i++)
                {
                    var text = texts[i];
                    if (!Checked.Add(text.Pointer)) continue;
                    var path = Bind.PathOf(text);
                    if (path == null) continue;
                    var m = StadiumText.Match(path);
                    if (!m.Success) continue;
                    // A failed attach (no host or row yet, e.g. before the card is laid out) takes
                    // the text back out of Checked, so the next scan tries it again; texts that
                    // are handled or not stadium names stay marked and are skipped.
                    if (!Attach(text, m)) Checked.Remove(text.Pointer);
                }
            }
 
        var dead = new List<nint>();
        foreach (var (key, e) in Entries)
        {
            if (e.Host.panel == null) dead.Add(key);
            else Update(e);
        }
        // Entries are removed after the loop, since the dictionary can't change while it is
        // enumerated.
        foreach (var key in dead) Entries.Remove(key);
    }
 
    private static bool Attach(VisualElement text, Match m)
    {
        // Stadium names inside the news card are left alone.
        if (NewsPaper.InNewsCard(text)) return true;
        var host = Host(text);
        var row = text.hierarchy.parent;
        if (host == null || row == null) return false;
        // One entry per host: a second stadium name inside the same card is ignored.
        if (Entries.ContainsKey(host.Pointer)) return true;
 
        var owner = m.Groups["owner"].Success ? m.Groups["owner"].Value : null;
        var e = new Entry { Host = host, Text = text, Owner = owner, StadiumPath = owner != null ? owner + ".Stadium" : m.Groups["sel"].Value };
        foreach (var path in ProbePaths(e))
        {
            var probe = Bind.Probe(path);
            row.Add(probe);
            Bind.Now(probe, 0);
            e.Probes[path] = probe;
        }
        var banner = new VisualElement { name = "jm-stadium", pickingMode = PickingMode.Ignore };
        banner.AddToClassList("jm-stadium");
        banner.style.display = DisplayStyle.None;
        // As first child the banner is drawn beneath the block's other children.
        host.hierarchy.Insert(0, banner);
        Diagnose.Stadium(row, e.StadiumPath);
        e.Banner = banner;
        Entries[host.Pointer] = e;
        return true;
    }
 
    private static IEnumerable<string> ProbePaths(Entry e)
    {
        yield return e.StadiumPath + ".UniqueId";
        var o = e.Owner?.ToLowerInvariant();
        if (o == null) yield break;
        if (o.EndsWith(".mainteam"))
            yield return e.Owner[..^".mainteam".Length] + ".UniqueId";
        else if (o == "team")
            yield return e.Owner + ".ClubForObjectLookupData.UniqueId";
        else
        {
            // the home club's stadium and id: the club counts only when its stadium is the bound one
            yield return e.Owner + ".HomeTeam.Stadium.UniqueId";
            yield return e.Owner + ".HomeTeam.ClubForObjectLookupData.UniqueId";
        }
    }
 
    private static void Update(Entry e)
    {
        // Keeps only the digits of a bound value, e.g. "12,345" gives "12345"; a path without a
        // probe gives "".
        string Id(string path) => e.Probes.TryGetValue(path, out var p) ? Digits.Replace(Bind.Value(p), "") : "";
        var stadium = Id(e.StadiumPath + ".UniqueId");
        var club = "";
        var o = e.Owner?.ToLowerInvariant();
        if (o != null)
        {
            if (o.EndsWith(".mainteam")) club = Id(e.Owner[..^".mainteam".Length] + ".UniqueId");
            else if (o == "team") club = Id(e.Owner + ".ClubForObjectLookupData.UniqueId");
            // the home club owns the stadium only when its own stadium is the bound one
            else if (stadium.Length > 0 && Id(e.Owner + ".HomeTeam.Stadium.UniqueId") == stadium)
                club = Id(e.Owner + ".HomeTeam.ClubForObjectLookupData.UniqueId");
        }
        // No stadium ID bound: take the club's home stadium from the database, or match the shown
        // stadium name, preferring the home club's own stadium.
        if (stadium.Length == 0 && StadiumTable.Ready)
        {
            if (club.Length > 0) stadium = StadiumTable.OfClub(club);
            else if (o == null || (!o.EndsWith(".mainteam") && o != "team"))
            {
                // With no owner (selectedStadium) no HomeTeam probe was added, so home is "" and
                // only a unique stadium name can match.
                var home = Id(e.Owner + ".HomeTeam.ClubForObjectLookupData.UniqueId");
                stadium = StadiumTable.Named(Bind.Plain(Bind.Value(e.Text)) ?? "", home);
                // The home club is taken as owner only when the matched stadium is that club's own
                // stadium.
                if (stadium.Length > 0 && stadium == StadiumTable.OfClub(home)) club = home;
            }
        }
 
        // The picture is chosen again only when the stadium|club pair or the host's shape (window
        // aspect, photo or banner) changes; otherwise only the window size and corners below are kept in step.
        var shape = WideMatchHead(e) ? $"{Math.Round(e.Host.layout.width * WindowShare / Math.Max(1f, e.Host.layout.height), 1)}"
            : e.Host.layout.height > MaxBannerHeight ? "photo" : "banner";
        var key = $"{stadium}|{club}|{shape}";
        if (key != e.Shown)
        {
            e.Shown = key;
            // candidate pictures: the stadium's own first, then the club's
            var cands = new List<string>();
            if (stadium.Length > 0)
                foreach (var kind in new[] { "stadium", "picture", "background" })
                    cands.Add($"stadium/{stadium}/{kind}");
            if (club.Length > 0)
                foreach (var kind in new[] { "club/{0}/stadium", "team/{0}/stadium", "club/{0}/background", "team/{0}/background" })
                    cands.Add(string.Format(kind, club));
            var texture = GraphicsIndex.Picture(cands);
            bool fallback = false;
            // With no stadium and no club there are no candidates, so no drawn stadium is shown
            // either.
            if (texture == null && cands.Count > 0)
            {
                // no picture for this stadium or club: the skin's drawn stadium
                texture = GraphicsIndex.Fallback();
                fallback = texture != null;
            }
            var placed = "no";
            e.Window = false;
            if (texture != null && WideMatchHead(e))
            {
                // in the match header the photo sits as a window over the club colour band
                var innerW = e.Host.layout.width * WindowShare;
                // Keeps the divisor at least 1; e.g. a host 1200 wide and 180 high gives innerW
                // 564 and scale about 3.13.
                var maxH = Math.Max(1f, e.Host.layout.height); // an unlaid host isn't a reason to skip
                var scale = innerW / maxH;
                var win = fallback ? GraphicsIndex.FallbackWindow(scale) : GraphicsIndex.Window(cands, scale);
                if (win != null)
                {
                    e.Window = true;
                    PlaceBanner(e, window: true);
                    e.Banner.style.backgroundImage = new StyleBackground(win);
                    e.Banner.style.opacity = 1f;
                    e.Banner.style.display = DisplayStyle.Flex;
                    placed = "window in the match header";
                }
                else e.Banner.style.display = DisplayStyle.None;
                SetPhoto(e, null);
            }
            else if (texture != null && e.Host.layout.height > MaxBannerHeight)
            {
                // a tall block gets no banner; the photo goes above the stadium name instead
                e.Banner.style.display = DisplayStyle.None;
                placed = SetPhoto(e, texture) ? "photo above the stadium name" : "no (no room)";
            }
            else if (texture != null)
            {
                // the banner behind the block, with its inline position and width reset
                PlaceBanner(e, window: false);
                e.Banner.style.backgroundImage = new StyleBackground(texture);
                // Clears the inline opacity, position and width a window may have set, so the
                // stylesheet's banner look applies again.
                e.Banner.style.opacity = new StyleFloat(StyleKeyword.Null);
                e.Banner.style.left = new StyleLength(StyleKeyword.Null);
                e.Banner.style.right = new StyleLength(StyleKeyword.Null);
                e.Banner.style.width = new StyleLength(StyleKeyword.Null);
                e.Banner.style.display = DisplayStyle.Flex;
                SetPhoto(e, null);
                placed = "dimmed behind the block";
            }
            else
            {
                e.Banner.style.display = DisplayStyle.None;
                SetPhoto(e, null);
            }
 
            if (texture != null && !_logged)
            {
                _logged = true;
                Plugin.Logger.LogInfo($"Stadium picture shown (stadium {stadium}, club {club}, {placed}).");
            }
            if (fallback && !_loggedDrawn)
            {
                _loggedDrawn = true;
                Plugin.Logger.LogInfo($"No stadium picture for stadium {stadium}, club {club} - skin's drawn stadium ({placed}).");
            }
 
            if (Plugin.Verbose) Plugin.Logger.LogInfo(
                $"Stadium: {e.StadiumPath} -> stadium {stadium}, club {club}, picture {placed}");
        }
        // The window's width and inset follow the host's laid-out width.
        if (e.Window)
        {
            var w = e.Host.layout.width;
            // E.g. w = 1000 gives want 470 and left 265, centring the window; the 0.5 tolerance
            // avoids rewriting the style every frame.
            var want = (float)Math.Round(w * WindowShare);
            var left = (float)Math.Round((w - want) / 2f);
            if (Math.Abs(e.Banner.style.width.value.value - want) > 0.5f)
                e.Banner.style.width = want;
            if (Math.Abs(e.Banner.style.left.value.value - left) > 0.5f)
                e.Banner.style.left = left;
            // Right is set to auto so that left and width alone place the window.
            if (e.Banner.style.right.keyword != StyleKeyword.Auto)
                e.Banner.style.right = new StyleLength(StyleKeyword.Auto);
        }
        // the banner follows the card corners
        var hostStyle = e.Host.resolvedStyle;
        // Only the top-left radius is compared; when it differs, all four corners are copied.
        if (Math.Abs(e.Banner.resolvedStyle.borderTopLeftRadius - hostStyle.borderTopLeftRadius) > 0.5f)
        {
            e.Banner.style.borderTopLeftRadius = hostStyle.borderTopLeftRadius;
            e.Banner.style.borderTopRightRadius = hostStyle.borderTopRightRadius;
            e.Banner.style.borderBottomLeftRadius = hostStyle.borderBottomLeftRadius;
            e.Banner.style.borderBottomRightRadius = hostStyle.borderBottomRightRadius;
        }
    }
 
    // Where the banner sits inside its host: by default the block's first child; as a window it goes
    // into the entity-background-header just after its last SIGradient, falling back to first child
    // where that block isn't present yet.
    private static void PlaceBanner(Entry e, bool window)
    {
        var parent = e.Host;
        int want = 0;
        if (window)
        {
            var header = e.Host.Q(null, "entity-background-header");
            int winIdx = -1;
            if (header != null)
                for (int i = 0; i < header.hierarchy.childCount; i++)
                    if (header.hierarchy[i].TryCast<SIGradient>() != null) winIdx = i;
            if (winIdx >= 0) { parent = header; want = winIdx + 1; }
        }
        var cur = e.Banner.hierarchy.parent;
        if (cur != null && cur.Pointer == parent.Pointer)
        {
            var at = parent.hierarchy.IndexOf(e.Banner);
            // An index within one of the target counts as in place, so the banner isn't removed
            // and reinserted on every call.
            if (at == want || at == want - 1) return;
        }
        e.Banner.RemoveFromHierarchy();
        // The index is clamped to the child count so Insert stays in range.
        parent.hierarchy.Insert(Math.Min(want, parent.hierarchy.childCount), e.Banner);
    }
 
    // the match view's wide header blocks, where the photo sits as a window over the colour band
    private static bool WideMatchHead(Entry e)
    {
        var o = e.Owner?.ToLowerInvariant();
        // Windows only in fixture or match headers at least 900 wide and more than 60 but at most
        // 220 high.
        return o is "fixture" or "match" or "selectedfixture"
            && e.Host.layout.width >= 900 && e.Host.layout.height > 60 && e.Host.layout.height <= 220;
    }
 
    // the fixture info column can hold a picture as a frame above the text; returns whether it fit
    private static bool SetPhoto(Entry e, Texture2D tex)
    {
        if (tex == null)
        {
            if (e.Photo != null) e.Photo.style.display = DisplayStyle.None;
            return false;
        }
        var itemRow = e.Text.hierarchy.parent;
        var column = itemRow?.hierarchy.parent;
        // Outside 160 to 460 wide the column is not used and the caller reports no room.
        if (column == null || column.layout.width < 160 || column.layout.width > 460) return false;
        // A photo whose column was rebuilt has no parent and is created again in the new column.
        if (e.Photo == null || e.Photo.hierarchy.parent == null)
        {
            e.Photo = new VisualElement { name = "jm-stadium-photo", pickingMode = PickingMode.Ignore };
            e.Photo.AddToClassList("jm-stadium-photo");
            column.Insert(column.IndexOf(itemRow!), e.Photo);
        }
        // the content width can still be NaN at the screen's first frames; the column's layout width
        // stands in then
        var photoW = column.contentRect.width;
        if (float.IsNaN(photoW) || photoW < 100) photoW = column.layout.width;
        e.Photo.style.alignSelf = Align.Stretch;
        if (Math.Abs(e.Photo.style.width.value.value - photoW) > 0.5f) e.Photo.style.width = photoW;
        e.Photo.style.flexShrink = 0f;
        // E.g. photoW 280 gives 158 and photoW 400 gives 226.
        e.Photo.style.height = (float)Math.Round(photoW * 158f / 280f); // landscape, 280 x 158
        e.Photo.style.backgroundImage = new StyleBackground(tex);
        e.Photo.style.display = DisplayStyle.Flex;
        return true;
    }
 
    // the card that wraps the fixture info: the first ancestor at least 200px wide that is a binding
    // root or component element, or carries a block padding/border class.
    private static VisualElement? Host(VisualElement text)
    {
        var p = text.hierarchy.parent;
        for (int i = 0; p != null && i < 16; i++, p = p.hierarchy.parent)
        {
            // Narrow ancestors are passed over; the search stops after 16 levels and returns null.
            if (p.layout.width < 200) continue;
            var tn = Tree.TypeName(p);
            if (tn == "BindingExpect" || tn == "ComponentElement" || tn == "BindingRoot"
                || p.ClassListContains("siblock-padding") || p.ClassListContains("siblock-border")
                || p.ClassListContains("calendar-fixture-card-border")) return p;
        }
        return null;
    }
 
    public static void RemoveAll()
    {
        foreach (var e in Entries.Values)
        {
            e.Banner?.RemoveFromHierarchy();
            e.Photo?.RemoveFromHierarchy();
            foreach (var p in e.Probes.Values) p.RemoveFromHierarchy();
        }
        Entries.Clear();
        Checked.Clear();
    }
}
 
// Club -> home stadium and stadium name -> ID, read from data/stadiums.txt beside the plugin.
internal static class StadiumTable
{
    private static readonly Dictionary<string, string> ClubStadium = new();
    // stadium display name -> IDs
    private static readonly Dictionary<string, List<string>> ByName = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> NameOf = new();
    private static Task? _loading;
    /// <summary>
    /// Volatile so the render thread sees the flag set by the loading task.
    /// </summary>
    private static volatile bool _ready;
 
    public static bool Ready
    {
        get
        {
            // The first read of Ready starts the load; later reads only report whether it has
            // finished.
            _loading ??= Task.Run(Load);
            return _ready;
        }
    }
 
    private static void Load()
    {
        // Parsed on a background task, never on the render thread.
        // Records: "c <club-id> <stadium-id>" and "s <stadium-id> <name>".
        try
        {
            var file = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "data",
                "stadiums.txt");
            if (!File.Exists(file))
            {
                Plugin.Logger.LogWarning("Stadiums: data/stadiums.txt missing - stadium pictures only via club packs.");
                return;
            }
            int clubs = 0, stadiums = 0;
            foreach (var line in File.ReadLines(file))
            {
                // Lines too short to hold a type letter, an ID and a value are skipped.
                if (line.Length < 4) continue;
                // The ID runs from index 2 to the next space; e.g. "s 42 Old Ground" gives ID "42"
                // and name "Old Ground".
                var sep = line.IndexOf(' ', 2);
                if (sep < 0) continue;
                var id = line.Substring(2, sep - 2);
                var name = line[(sep + 1)..].Trim();
                // A repeated club ID keeps the last stadium read.
                if (line[0] == 'c') { ClubStadium[id] = name; clubs++; }
                else if (line[0] == 's')
                {
                    NameOf[id] = name;
                    // Stadiums sharing a name collect all their IDs here, which makes that name
                    // ambiguous in Named.
                    if (!ByName.TryGetValue(name, out var ids)) ByName[name] = ids = new List<string>();
                    ids.Add(id);
                    stadiums++;
                }
            }
            Plugin.Logger.LogInfo($"Stadiums from FM's database: {clubs} clubs, {stadiums} stadium names.");
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Stadiums: list not readable - {e.Message}"); }
        finally { _ready = true; }
    }
 
    public static string NameOfStadium(string id) => !string.IsNullOrEmpty(id) && NameOf.TryGetValue(id, out var n) ? n : "";
 
    public static string OfClub(string club) =>
        club.Length > 0 && ClubStadium.TryGetValue(club, out var s) ? s : "";

    // The stadium for a displayed name: the home club's own stadium when it carries that name,
    // otherwise the only stadium of that name, or "" when the name is unknown or ambiguous.
    public static string Named(string name, string homeClub)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return "";
        var home = OfClub(homeClub ?? "");
        // The home club's own stadium wins even when other stadiums carry the same name.
        if (home.Length > 0 && NameOf.TryGetValue(home, out var ownName)
            && string.Equals(ownName, name, StringComparison.OrdinalIgnoreCase)) return home;
        return ByName.TryGetValue(name, out var ids) && ids.Count == 1 ? ids[0] : "";
    }
}
