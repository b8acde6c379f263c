using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Player names in mails (issue #30):
/// every name in an Inbox mail is one of FM's link objects.  Hovering a name puts a small box with
/// FM's own binding over the name, so the popup FM shows is FM's own.  No clone, no data, no writes.
///
/// Hovering works like FM's message reports: the text's hover model (m_hoveredLinkID) names the
/// MARKED link, whose object is used.  Where Unity's text geometry matches FM's links, the box sits
/// on the letters of the hovered name; otherwise it follows the mouse in a box around it.
/// Club, team and nation links get a crest or flag in front of the name where the text has room.
/// </summary>
internal static partial class MailPopups
{
    // Unity's geometry of the texts: -1: not yet decided (trying), 0: geometry as is, 1: y turned
    // (other Unity line geometry), 2: no geometry (hover in a box around the mouse, no crests).
    private static int _geo = -1;
    private static bool Geo => _geo is 0 or 1;
    private static string _ccText = "";
    private static int _geoTries;
    private static int _geoHits;
    private static int _geoMiss;

    // Hovers where FM's marked link was found by the geometry as is (entry 0) or y turned (entry 1).
    private static int _entry0;
    private static int _entry1;
    private static string? _ccKey;
    private static bool _ccHit;
    private static bool _ccMiss;
    private static int _ccId;
    private static int _ccGot;
    internal static readonly List<(VisualElement box, SIText text, int link)> Targets = [];

    private const bool DecoOn = true;
    private const bool PreloadOn = true;
    private const string SpotName = "jm-mail-preview";

    private static readonly Dictionary<string, Spot> Spots = new();
    private static Spot? _spot;
    private static Spot? _pending;
    private static readonly List<Spot> Leaving = [];
    private static readonly HashSet<string> Logged = [];
    private static readonly HashSet<string> NotPlayers = [];
    private static int _logs;
    private static readonly HashSet<string> TypeNames = [];
    private static readonly HashSet<string> CalTried = [];
    private static readonly Dictionary<nint, Deco> Decos = new();
    private static readonly HashSet<string> NoRoom = [];
    private static readonly Dictionary<nint, (bool has, float at)> IconBefore = new();
    private static float _nextTidy;
    private static float _nextDeco;
    private static float _nextPre;

    /// <summary>Any markup tag in a message text.</summary>
    private static readonly Regex Tags = new("<[^>]*>");

    /// <summary>What the text SHOWS: the crest copy of an applied text, else the text itself.</summary>
    private static TextElement Shown(SIText t)
    { TextElement? te = InkText.CopyOf(t); return te ?? t; }

    /// <summary>The link under the mouse by Unity's text geometry (-1: off the text, -2: no geometry).</summary>
    private static int GeoLink(SIText t, Vector2 at)
    {
        // -2 (no geometry) is kept apart from -1 (off the text). Keep and Back fall back to the
        // box's own bounds only on -2.
        if (!Geo || t is null) return -2;
        var shown = Shown(t);
        if (shown is null || !shown.worldBound.Contains(at)) return -1;
        return LinkGeo.At(shown, at, _geo == 1);
    }

    private static bool OnLink(Spot s, Vector2 at, out int g)
    {
        g = GeoLink(s.Text, at);
        if (g < 0) return false;
        if (g == s.Link) return true;
        // A different link under the mouse still belongs to this spot when it maps to the same
        // object slot. The caller then writes that link back into s.Link.
        return Slot(s.Text, g, s.Count) == s.Slot;
    }

    /// <summary>Compares FM's marked link with the geometry's answer (decides the geometry while undecided).</summary>
    private static bool CrossCheck(SIText t, int id, Vector2 at)
    {
        var shown = Shown(t);
        // Texts with reserved crest room are never cross-checked and always keep the marked link.
        if (shown is null || InkText.IsSpaced(t)) return true;
        // While the geometry is undecided, each hover counts which reading finds the marked link.
        // Two agreeing hovers decide it, and a tie goes to "as is". For example, 2/2 gives mode 0
        // and 1/2 gives mode 1.
        if (_geo == -1)
        {
            if (LinkGeo.At(shown, at, false) == id) _entry0++;
            if (LinkGeo.At(shown, at, true) == id) _entry1++;
            if (_entry0 >= 2 && _entry0 >= _entry1) SetGeo(0, "from FM's hovered links");
            else if (_entry1 >= 2) SetGeo(1, "from FM's hovered links");
            return true;
        }
        if (!Geo) return true;
        string key = t.Pointer + ":" + id;
        // A new text or link closes the previous hover's check first, so each hover counts as one
        // hit or one miss, not once per frame.
        if (key != _ccKey)
        {
            EndCrossCheck();
            _ccKey = key;
            _ccText = t.name ?? "";
            _ccId = id;
            _ccHit = _ccMiss = false;
        }
        int got = LinkGeo.At(shown, at, _geo == 1);
        if (got == id)
        {
            if (!_ccHit) { _ccHit = true; _geoHits++; }
            return true;
        }
        _ccMiss = true;
        _ccGot = got;
        // Before this hover has had a hit, a disagreeing answer is tolerated. After a hit, only a
        // geometry answer of -1 vetoes the marked link.
        return !_ccHit || got != -1;
    }

    private static void EndCrossCheck()
    {
        if (_ccKey is null) return;
        // A hover counts as missed only when it never had a single hit.
        bool missed = _ccMiss && !_ccHit;
        _ccKey = null;
        if (!missed || !Geo) return;
        _geoMiss++;
        Once("geomiss" + _geoMiss, $"Mail names: FM marked link {_ccId} in #{_ccText}, the text's geometry never found it (said {_ccGot}) – {_geoMiss} missed hovers, {_geoHits} good ones.");
        // Geometry is dropped only after at least 3 missed hovers and more misses than hits. For
        // example, 3 misses against 5 hits keep it, and 4 against 3 drop it. Crests go with it,
        // since they are placed by the geometry.
        if (_geoMiss >= 3 && _geoMiss > _geoHits)
        {
            _geo = 2;
            Plugin.Logger.LogWarning("Mail names: the text's geometry does not match FM's links – hover in a box around the mouse again, no crests.");
            RemoveDecos();
        }
    }

    private static void SetGeo(int mode, string how)
    {
        _geo = mode;
        Plugin.Logger.LogInfo($"Mail names: hover on the names' letters (Unity's text geometry, {(mode == 1 ? "y turned" : "as is")}, {how}).");
    }

    /// <summary>Scans a text with links in both geometries; after five texts without any link found: no geometry.</summary>
    private static void Calibrate(TextElement te)
    {
        if (_geo != -1 || te is null) return;
        int want = LinkGeo.LinkTags(te.text);
        if (want <= 0) return;
        var asIs = LinkGeo.ScanOf(te, false, want);
        // A scan can take several frames. Until it is Done this returns without counting a try,
        // and the next call continues it.
        if (asIs is null || !asIs.Done) return;
        // "As is" is tried first and wins with a single found link. The turned reading is scanned
        // only when "as is" found none.
        if (asIs.First.Count > 0)
        {
            SetGeo(0, $"a scan of #{te.name} found {asIs.First.Count}/{want} links");
            return;
        }
        var turned = LinkGeo.ScanOf(te, true, want);
        if (turned is null || !turned.Done) return;
        if (turned.First.Count > 0)
        {
            SetGeo(1, $"a scan of #{te.name} found {turned.First.Count}/{want} links");
            return;
        }
        // Each text and scan is counted once towards the five tries, although DecoFrame calls this
        // every 0.2 s.
        if (!CalTried.Add(te.Pointer + ":" + asIs.Key)) return;
        if (++_geoTries >= 5)
        {
            _geo = 2;
            Plugin.Logger.LogWarning($"Mail names: Unity's text geometry found none of the links ({_geoTries} texts) – hover in a box around the mouse, no crests.");
        }
    }

    /// <summary>A link under the mouse by geometry alone (texts whose hover model names nothing).</summary>
    private static bool GeoHit(out SIText? hit, out int id, out Vector2 at)
    {
        hit = null;
        id = -1;
        at = default;
        if (!Geo) return false;
        foreach (var te in InkText.Texts("msg"))
        {
            var t = te.TryCast<SIText>();
            if (t is null) continue;
            var shown = Shown(t);
            if (shown is null || !MouseInput.InPanel(shown, out Vector2 p) || !shown.worldBound.Contains(p)) continue;
            var host = t.hierarchy.parent;
            var picked = shown.panel?.Pick(p);
            // When the topmost picked element is not inside the text's parent, something else lies
            // over the text and it is skipped.
            if (picked is not null && host is not null && !Inside(picked, host)) continue;   // something else lies over the text
            int g = LinkGeo.At(shown, p, _geo == 1);
            if (g < 0) continue;
            hit = t;
            id = g;
            at = p;
            return true;
        }
        return false;
    }

    private static bool Inside(VisualElement? e, VisualElement root)
    {
        // At most 60 ancestors are walked; anything nested deeper counts as not inside.
        for (int n = 0; e is not null && n < 60; n++, e = e.hierarchy.parent)
            if (e.Pointer == root.Pointer) return true;
        return false;
    }

    /// <summary>A click on a link of a text with crests: FM's own link run.</summary>
    private static void ClickThrough(SIText t, int id)
    {
        if (!InkText.IsSpaced(t) || !MouseInput.LeftPressed()) return;
        Plugin.Logger.LogInfo($"Mail names: click on link {id} in #{t.name} (text with crests) – FM's link run.");
        try { t.InvokeLink(id); }
        catch (Exception e) { Plugin.Logger.LogWarning("Mail names: FM's link not run – " + e.Message); }
    }

    internal static List<TypedValue> LinkValues(SIText t)
    {
        var values = new List<TypedValue>();
        var raw = new Il2CppSystem.Collections.Generic.List<TypedValue>();
        try { t.GetEmbeddedDataContextValues(raw); } catch (Exception) { }
        // every link KEEPS its own record: id i ↔ EmbeddedData[i] ↔ value.  Compacting a null record
        // would shift every value after it by one slot.
        Il2CppSystem.Collections.Generic.List<Record>? records = null;
        try { records = t.EmbeddedData; } catch (Exception) { }
        int count = records?.Count ?? 0;
        // When the game answers at least as many values as it has records, its list is used as is,
        // and its index is the link id.
        if (raw.Count >= count)
        {
            for (int i = 0; i < raw.Count; i++) values.Add(raw[i]);
            return values;
        }
        // fewer values than records: the RECORDS themselves are the source – each record holds the link as a typed value
        var names = new StringBuilder();
        for (int i = 0; i < count; i++)
        {
            TypedValue? found = null;
            var rec = records![i];
            if (rec is not null)
                foreach (var e in rec)
                {
                    string dataType = "";
                    try { dataType = e.Value is { IsNull: false } ev ? ev.DataType?.Name ?? "" : ""; } catch (Exception) { }
                    if (i < 3 && names.Length < 300) names.Append($" [{i}] {e.Key}={(dataType.Length > 0 ? dataType : "null")}");
                    if (found is null && dataType.EndsWith("Reference", StringComparison.Ordinal)) found = e.Value;
                }
            values.Add(found);
        }
        Once("recs" + t.name + count, $"Mail names: #{t.name} – FM answered {raw.Count} link objects, its {count} records carry:{names}.");
        return values;
    }

    // --- crests & club/nation flags (issue #30) ------------------------

    /// <summary>One preview/mail message that carries FM links with their objects: deco state.</summary>
    private sealed class Deco(SIText t, int hash, float now)
    {
        public SIText Text = t;
        public int Hash = hash;
        public int Count;                  // FM's link objects (records, not markup tags)
        public float Since = now;
        public float AppliedAt;            // space for the letters is reserved from here
        public int NoRoomCount;            // how often the copy had no room before its links
        public bool Done;                  // the link objects were asked (or there are none)
        public bool Applied;               // room for the letters was reserved (respaced markup)
        public bool Checked;               // wrap/overflow measured after the reservation
        public bool Grown;                 // min-height headroom for wrapped crests was set
        public bool GrowChecked;
        public float GrowH;
        public StyleLength OldMinH;
        public bool Widened;               // min-width headroom for one-line texts
        public bool WideChecked;
        public float WideW;
        public StyleLength OldMinW;
        public float Reapplied = -10f;     // last respace retry when the text had no room
        public readonly List<(int link, string kind, VisualElement box, VisualElement value)> Probes = [];
        public readonly Dictionary<int, (string kind, int id)> Ids = [];   // object slot -> (club|team|nation, id)
        public readonly List<int> Links = [];   // link indexes (markup order) that get a picture
        public readonly Dictionary<int, VisualElement> Pics = [];
        public readonly Dictionary<int, (string kind, int id)> LinkIds = [];
    }

    private sealed class Spot
    {
        public SIText Text = null!;
        public int Link;
        public int Slot;
        public int Hash;
        public int Count;
        public BindingRemapper Box = null!;
        public VisualElement Probe = null!;
        public VisualElement? Tpl;
        public VisualElement? Hot;
        public VisualElement? NameProbe;
        public VisualElement? IsPlayerProbe;
        public string? Key;
        public float Since;
        public float LeftAt;
        public bool Player;
        public bool Staff;
        public bool RevealDue;
        public Rect Line;
        public Rect LineText;
        public VisualElement? Target;
        public string Name = "";
        public int LineLink = -1;
    }

    /// <summary>Crests for every message text with FM links (5 Hz), pictures placed every frame.</summary>
    private static void DecoFrame(float now)
    {
        // Pictures are placed every frame so they follow the layout; everything else below runs at
        // most every 0.2 s.
        foreach (var d in Decos.Values)
            if (d.Applied) PlacePics(d, now);
        if (now < _nextDeco) return;
        _nextDeco = now + 0.2f;
        var texts = InkText.Texts("msg");
        var seen = new HashSet<nint>();
        foreach (var te in texts)
        {
            var t = te.TryCast<SIText>();
            // Table rows and texts with an icon just in front of them never get crests.
            if (t is null || InkText.InTableRow(t) || FmIconBefore(t)) continue;
            seen.Add(t.Pointer);
            string raw = "";
            try { raw = t.text ?? ""; } catch (Exception) { }
            bool links = raw.IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0;
            Decos.TryGetValue(t.Pointer, out var d);
            if (links && _geo == -1) Calibrate(Shown(t));
            int hash = links ? HashOf(raw) : 0;
            // A text that lost its links or changed its content drops its deco, which also
            // restores its spacing and minimum sizes.
            if (d is not null && (!links || d.Hash != hash))
            {
                DropDeco(d);
                Decos.Remove(t.Pointer);
                d = null;
            }
            if (!links) continue;
            if (d is null)
            {
                d = Start(t, hash, now);
                Decos[t.Pointer] = d;
            }
            if (!d.Done) Read(d, now);
            // Room is reserved only once the ids are read, at least one link gets a picture, the
            // geometry is usable, and this text and content are not marked as having no room.
            if (d.Done && !d.Applied && d.Links.Count > 0 && Geo && !NoRoom.Contains(t.Pointer + ":" + d.Hash))
            {
                if (!InkText.CanRoom(t))
                {
                    // Remembered under the content hash, so the same text is not tried again every
                    // tick.
                    NoRoom.Add(t.Pointer + ":" + d.Hash);
                    continue;
                }
                InkText.SetSpaced(t, d.Links);
                d.Applied = true;
                d.AppliedAt = now;
            }
            // The checks wait for the layout to react: lines at 0.4 s after the reservation, and
            // the grown or widened size at 1.2 s.
            if (d.Applied && !d.Checked && now - d.AppliedAt > 0.4f) CheckLines(d);
            if (d.Applied && d.Grown && !d.GrowChecked && now - d.AppliedAt > 1.2f) CheckGrown(d);
            if (d.Applied && d.Widened && !d.WideChecked && now - d.AppliedAt > 1.2f) CheckWide(d);
        }
        List<nint>? gone = null;
        // Decos whose text was not among this tick's message texts are dropped.
        foreach (var kv in Decos)
            if (!seen.Contains(kv.Key)) (gone ??= new List<nint>()).Add(kv.Key);
        if (gone is not null)
            foreach (var p in gone)
            {
                DropDeco(Decos[p]);
                Decos.Remove(p);
            }
        // NoRoom is cleared whole above 200 entries, so every text in it gets another try
        // afterwards.
        if (NoRoom.Count > 200) NoRoom.Clear();
    }

    private static bool FmIconBefore(VisualElement t)
    {
        float now = Time.unscaledTime;
        // The answer is cached per element for 2 s, and the cache is emptied above 400 entries.
        if (IconBefore.TryGetValue(t.Pointer, out var c) && now - c.at < 2f) return c.has;
        if (IconBefore.Count > 400) IconBefore.Clear();
        bool has = false;
        var r = t.worldBound;
        float fs = t.resolvedStyle.fontSize;
        // Only texts lower than 2.4 lines of max(12, font size) are checked. For example, a font
        // of 14 gives under 33.6 px.
        if (!float.IsNaN(r.width) && r.height < Math.Max(12f, fs) * 2.4f)
        {
            // single-line caption rows only
            var row = t.hierarchy.parent?.hierarchy.parent ?? t.hierarchy.parent;   // text parts wrap into spans, icons are row children
            if (row is not null)
                foreach (var qe in row.Query().Build().ToList())
                {
                    if (qe.Pointer == t.Pointer || (qe.name ?? "").StartsWith("jm-", StringComparison.Ordinal) || qe.TryCast<TextElement>() is not null) continue;
                    var ir = qe.worldBound;
                    // Only elements 8 to 44 px wide and high count as an icon.
                    if (float.IsNaN(ir.width) || ir.width < 8f || ir.width > 44f || ir.height < 8f || ir.height > 44f) continue;
                    // The icon's right edge must lie between 48 px before and 4 px past the text's
                    // left edge, and overlap the text vertically.
                    if (ir.xMax > r.x + 4f || ir.xMax < r.x - 48f || ir.yMax < r.y || ir.y > r.yMax) continue;   // just in front of the text
                    var is2 = qe.resolvedStyle;
                    if (is2.opacity < 0.2f || is2.display == DisplayStyle.None || is2.visibility != Visibility.Visible) continue;
                    var bg = is2.backgroundImage;
                    if (bg.texture is null && bg.sprite is null && bg.renderTexture is null && bg.vectorImage is null
                        && qe.TryCast<Image>()?.image is null) continue;   // no background, no image, no sprite: invisible decor
                    has = true;
                    break;   // an icon in front of the text: crest room would cover it
                }
        }
        IconBefore[t.Pointer] = (has, now);
        return has;
    }

    private static Deco Start(SIText t, int hash, float now)
    {
        var d = new Deco(t, hash, now);
        // Each club, team or nation object gets a hidden holder. It is parked at -5000, has zero
        // size and zero opacity, and ignores picking, so it neither shows nor takes the hover.
        var values = LinkValues(t);
        if (values.Count == 0) { d.Done = true; return d; }
        d.Count = values.Count;
        var host = t.hierarchy.parent;
        for (int link = 0; link < values.Count && host is not null; link++)
        {
            var v = values[link];
            if (v is null || v.IsNull) continue;
            string type = "";
            try { type = v.DataType?.Name ?? ""; } catch (Exception) { }
            if (TypeNames.Add(type) && TypeNames.Count < 30) Plugin.Logger.LogInfo($"Mail crests: FM's link object type '{type}'.");
            var kind = Kind(type);
            if (kind is null) continue;   // only clubs, teams and nations get a picture
            var host2 = Bind.Remap("jmnone", "game");   // invisible holder: FM's binding resolves the object's id
            host2.name = "jm-mail-deco";
            host2.pickingMode = PickingMode.Ignore;
            host2.style.position = Position.Absolute;
            host2.style.left = -5000;
            host2.style.width = 0;
            host2.style.height = 0;
            host2.style.opacity = 0f;
            host.Add(host2);
            Bind.Now(host2, 0);
            // When the object cannot be set, the holder is removed and this link gets no picture.
            if (!BindList.SetValue(t, host2, "binding", v))
            {
                try { host2.RemoveFromHierarchy(); } catch (Exception) { }
                continue;
            }
            // Team objects read their club's id, so a team shows its club's crest.
            var id = Bind.Probe(kind == "team" ? "binding.Club.UniqueId" : "binding.UniqueId");
            host2.Add(id);
            Bind.Now(id, 0);
            d.Probes.Add((link, kind, host2, id));
        }
        // With nothing to probe the deco is Done at once, and no room is reserved.
        if (d.Probes.Count == 0) d.Done = true;
        return d;
    }

    private static string? Kind(string type)
    {
        if (string.IsNullOrEmpty(type)) return null;
        // The order decides which kind wins: a type name containing both "Nation" and "Team"
        // counts as a nation.
        if (type.IndexOf("Nation", StringComparison.OrdinalIgnoreCase) >= 0) return "nation";
        if (type.IndexOf("Team", StringComparison.OrdinalIgnoreCase) >= 0) return "team";
        if (type.IndexOf("Club", StringComparison.OrdinalIgnoreCase) >= 0) return "club";
        return null;
    }

    /// <summary>Reads the ids from the probes (up to 3 s), then maps the text's link tags to them.</summary>
    private static void Read(Deco d, float now)
    {
        bool all = true;
        foreach (var (link, kind, _, value) in d.Probes)
        {
            if (d.Ids.ContainsKey(link)) continue;
            var digits = new StringBuilder();
            foreach (char ch in Bind.Value(value))
                if (char.IsDigit(ch)) digits.Append(ch);
            // The probe text is cut down to its digits and accepted as 1 to 10 digits parsing to a
            // positive int. For example, "12,345" gives 12345. Ten-digit values above the int
            // range fail the parse and count as unread.
            if (digits.Length > 0 && digits.Length < 11 && int.TryParse(digits.ToString(), out int id) && id > 0) d.Ids[link] = (kind, id);
            else all = false;
        }
        // Waits up to 3 s from Start for all ids; after that, the ids already read are used.
        if (!all && now - d.Since < 3f) return;
        d.Done = true;
        foreach (var p in d.Probes)
        {
            try { p.box.RemoveFromHierarchy(); } catch (Exception) { }
        }
        string raw = "";
        try { raw = d.Text.text ?? ""; } catch (Exception) { }
        var tags = LinkTag.Matches(raw);
        for (int n = 0; n < tags.Count; n++)
        {
            // n is the link index in markup order, which is what Links, LinkIds and the scan key
            // on. The number in the tag is the object slot when it is below Count. Otherwise a
            // text with one object maps every tag to slot 0, and any other text gives that link no
            // picture.
            int slot = int.TryParse(tags[n].Groups[1].Value, out int id) && id < d.Count ? id : d.Count == 1 ? 0 : -1;
            if (slot >= 0 && d.Ids.TryGetValue(slot, out var ident))
            {
                d.Links.Add(n);
                d.LinkIds[n] = ident;
            }
        }
        int crests = 0, flags = 0;
        foreach (var (kind, _) in d.LinkIds.Values)
            if (kind == "nation") flags++;
            else crests++;
        Once("decoread" + d.Text.Pointer + ":" + d.Hash, $"Mail crests: #{d.Text.name} – {crests} crests, {flags} flags ({d.Probes.Count} clubs/nations among {d.Count} link objects, {d.Probes.Count - d.Ids.Count} without id).");
    }

    /// <summary>After the reservation: a text that wraps because of the crests grows wider (one line) or taller, else no crests.</summary>
    private static void CheckLines(Deco d)
    {
        d.Checked = true;
        var copy = InkText.CopyOf(d.Text);
        if (copy is null) return;
        string raw = copy.text ?? "";
        float fs = copy.resolvedStyle.fontSize;
        if (float.IsNaN(fs) || fs < 6f) fs = 14f;
        float tall = LinkGeo.Height(copy, raw);
        float plain = LinkGeo.Height(copy, InkText.WithoutRoom(d.Text, raw));
        // Acts only when the crests add more than half a line. For example, with font 14 and plain
        // 20 px, only tall > 27 px counts.
        if (tall <= 0f || plain <= 0f || tall <= plain + fs * 0.5f) return;
        var lay = d.Text.layout;
        // One-line texts under 260 px are first widened. The width is the measured one-line width
        // plus padding plus 3, rounded up, and it must exceed the current width by less than 90
        // px. For example, 200 px becomes a minimum width of 250 px.
        if (plain <= fs * 1.7f && !float.IsNaN(lay.width) && lay.width < 260f)
        {
            float w = -1f;
            try { w = copy.MeasureTextSize(raw, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x; } catch (Exception) { }
            var rs = copy.resolvedStyle;
            w = Mathf.Ceil(w + rs.paddingLeft + rs.paddingRight + 3f);
            if (w > lay.width && w < lay.width + 90f)
            {
                // The old minimum is saved only the first time, so DropDeco can still restore the
                // original after repeated checks.
                if (!d.Widened)
                {
                    d.OldMinW = d.Text.style.minWidth;
                    d.Widened = true;
                }
                d.WideW = w;
                d.Text.style.minWidth = w;
                Plugin.Logger.LogInfo($"Mail crests: #{d.Text.name} needs {w:0} px for one line with crests (FM's text {lay.width:0} px) – FM's text grows wider.");
                return;
            }
        }
        var box = d.Text.layout;
        float h = Mathf.Ceil(tall + 2f);
        // Otherwise the minimum height becomes tall + 2 px, rounded up, if that stays under 4
        // lines above the current height.
        if (!float.IsNaN(box.height) && h > box.height && h < box.height + fs * 4f)
        {
            if (!d.Grown)
            {
                d.OldMinH = d.Text.style.minHeight;
                d.Grown = true;
            }
            d.GrowH = h;
            d.Text.style.minHeight = h;
            Plugin.Logger.LogInfo($"Mail crests: #{d.Text.name} needs {tall:0} px with crests instead of {plain:0} px – FM's text grows to {h:0} px.");
            return;
        }
        NoRoom.Add(d.Text.Pointer + ":" + d.Hash);
        Plugin.Logger.LogInfo($"Mail crests: #{d.Text.name} needs {tall:0} px with crests instead of {plain:0} px (FM's text {box.height:0} px) – no crests in this text.");
        // DropDeco removes the spacing only while Applied is set, so Applied is cleared after it.
        DropDeco(d);
        d.Applied = false;
    }

    private static void CheckGrown(Deco d)
    {
        d.GrowChecked = true;
        float h = d.Text.layout.height;
        // A 2 px tolerance applies; a NaN height counts as not grown.
        if (!float.IsNaN(h) && h >= d.GrowH - 2f) return;
        // FM's own layout ignored the headroom – no crests in this text
        Plugin.Logger.LogInfo($"Mail crests: FM's text #{d.Text.name} stayed {h:0} px instead of {d.GrowH:0} px – no crests in this text.");
        NoRoom.Add(d.Text.Pointer.ToString() + ":" + d.Hash);
        DropDeco(d);
        d.Applied = false;
    }

    /// <summary>
    /// One-line texts: widening the MIN width by the crest room shows whether FM's layout lets the
    /// text grow at all.
    /// </summary>
    private static void CheckWide(Deco d)
    {
        d.WideChecked = true;
        float w = d.Text.layout.width;
        if (!float.IsNaN(w) && w >= d.WideW - 2f) return;
        Plugin.Logger.LogInfo($"Mail crests: FM's text #{d.Text.name} stayed {w:0} px wide instead of {d.WideW:0} px – no crests in this text.");
        NoRoom.Add(d.Text.Pointer.ToString() + ":" + d.Hash);
        DropDeco(d);
        d.Applied = false;
    }

    /// <summary>Crests and flags in the room before each link (hidden while the copy has no room).</summary>
    private static void PlacePics(Deco d, float now)
    {
        var copy = InkText.CopyOf(d.Text);
        if (copy is null || copy.panel is null) return;
        float fs = copy.resolvedStyle.fontSize;
        if (float.IsNaN(fs) || fs < 6f) fs = 14f;
        string shown = "";
        try { shown = copy.text ?? ""; } catch (Exception) { }
        string given = InkText.Given(d.Text);
        // When the copy answers another text than it was given, the given text is used for the
        // room check and the scan.
        if (!string.IsNullOrEmpty(given) && given != shown)
        {
            if (Logged.Add("given" + d.Text.name) && Logged.Count < 400)
                Plugin.Logger.LogInfo($"Mail crests: the copy of #{d.Text.name} answers another text than it was given – given '{Cut(given, 160)}', answers '{Cut(shown, 160)}'.");
            shown = given;
        }
        // Without room the pictures are hidden and a respace is retried at most every 0.5 s. It is
        // logged the 1st, 2nd and 6th time.
        if (!InkText.RoomIn(d.Text, shown))
        {
            foreach (var pic in d.Pics.Values)
                if (pic.style.display.value != DisplayStyle.None) pic.style.display = DisplayStyle.None;
            if (now - d.Reapplied > 0.5f)
            {
                d.Reapplied = now;
                string how = InkText.CanRoom(d.Text) ? InkText.Respace(d.Text, d.Links, out _) : "no markup makes room";
                d.NoRoomCount++;
                if ((d.NoRoomCount <= 2 || d.NoRoomCount == 6) && Logged.Count < 400)
                    Plugin.Logger.LogInfo($"Mail crests: the copy of #{d.Text.name} had no room before its links ({d.NoRoomCount}×) – crests hidden; {how}.");
            }
            return;
        }
        var scan = LinkGeo.ScanOf(copy, _geo == 1, LinkGeo.LinkTags(shown));
        if (scan is null) return;
        foreach (int link in d.Links)
        {
            if (!d.LinkIds.TryGetValue(link, out var ident)) continue;
            d.Pics.TryGetValue(link, out var pic);
            if (!scan.First.TryGetValue(link, out Rect r))
            {
                // A link missing from the scan is hidden only once the scan is done; meanwhile the
                // picture keeps its last place.
                if (scan.Done && pic is not null) pic.style.display = DisplayStyle.None;
                continue;
            }
            if (pic is null || pic.panel is null)
            {
                pic = ident.kind == "nation" ? FmImages.Nation(ident.id, "jm-mail-flag") : FmImages.Club(ident.id, "jm-mail-crest");
                // A link whose picture cannot be made is dropped from LinkIds and is not tried
                // again.
                if (pic is null)
                {
                    d.LinkIds.Remove(link);
                    continue;
                }
                pic.name = "jm-mail-pic";
                pic.pickingMode = PickingMode.Ignore;
                pic.style.position = Position.Absolute;
                copy.Add(pic);
                d.Pics[link] = pic;
            }
            bool flag = ident.kind == "nation";
            // Flags are 1.05 × 0.7 font sizes; crests are square at one font size.
            float w = flag ? fs * 1.05f : fs * 1f;
            float h = flag ? fs * 0.7f : fs * 1f;
            float room = InkText.RoomWidth(d.Text);
            // The gap centres the picture in the reserved room, clamped to 0.12 to 0.4 font sizes.
            // For example, font 14, room 20 and a crest of 14 give (20 + 3.5 - 14) / 2 = 4.75 px.
            float gap = room > 0f ? Mathf.Clamp((room + fs * 0.25f - w) / 2f, fs * 0.12f, fs * 0.4f) : fs * 0.12f;
            float x = r.xMin - w - gap;
            float y = r.center.y - h / 2f;
            var st = pic.style;
            if (st.display.value != DisplayStyle.Flex || st.display.keyword != StyleKeyword.Undefined) st.display = DisplayStyle.Flex;
            // Styles are written only on changes above 0.3 px, so a steady frame writes nothing.
            if (Math.Abs(st.left.value.value - x) > 0.3f) st.left = x;
            if (Math.Abs(st.top.value.value - y) > 0.3f) st.top = y;
            if (Math.Abs(st.width.value.value - w) > 0.3f) st.width = w;
            if (Math.Abs(st.height.value.value - h) > 0.3f) st.height = h;
        }
        if (!scan.Done || d.Pics.Count == 0 || !Logged.Add("decoplaced" + d.Text.Pointer + ":" + d.Hash + ":" + scan.Key) || Logged.Count > 400) return;
        int onLetters = 0;
        foreach (var kv in d.Pics)
        {
            if (kv.Value.style.display.value == DisplayStyle.None || !scan.First.TryGetValue(kv.Key, out Rect r)) continue;
            // The check samples 0.62 font sizes left of the link: a link found there means a
            // picture landed on letters.
            var probe = copy.LocalToWorld(new Vector2(r.xMin - fs * 0.62f, r.center.y));
            if (LinkGeo.At(copy, probe, _geo == 1) >= 0) onLetters++;
        }
        Plugin.Logger.LogInfo($"Mail crests: {d.Pics.Count} pictures placed in #{d.Text.name} (font {fs:0.#} px; scan {scan.First.Count}/{scan.Want} links, {scan.Calls} calls at {LinkGeo.MicrosPerCall:0.0} µs, {Time.unscaledTime - scan.Started:0.00} s)" + (onLetters > 0 ? $" – {onLetters} of them lie on a link's letters!" : "."));
    }

    private static void DropDeco(Deco d)
    {
        foreach (var p in d.Probes)
        {
            try { p.box.RemoveFromHierarchy(); } catch (Exception) { }
        }
        foreach (var pic in d.Pics.Values)
        {
            try { pic.RemoveFromHierarchy(); } catch (Exception) { }
        }
        d.Pics.Clear();
        try { if (d.Applied) InkText.SetSpaced(d.Text, null); } catch (Exception) { }
        try
        {
            // The old minimum is restored only while the value is still the one set here, within
            // 0.5 px.
            if (d.Grown && d.Text.style.minHeight.keyword == StyleKeyword.Undefined && Math.Abs(d.Text.style.minHeight.value.value - d.GrowH) < 0.5f)
                d.Text.style.minHeight = d.OldMinH;
            if (d.Widened && d.Text.style.minWidth.keyword == StyleKeyword.Undefined && Math.Abs(d.Text.style.minWidth.value.value - d.WideW) < 0.5f)
                d.Text.style.minWidth = d.OldMinW;
        }
        catch (Exception) { }
        d.Grown = false;
        d.Widened = false;
    }

    private static void RemoveDecos()
    {
        foreach (var d in Decos.Values) DropDeco(d);
        Decos.Clear();
        LinkGeo.Clear();
    }

    private static bool MouseOnMail()
    {
        var root = MessagePaper.Root;
        return root is not null && MouseInput.InPanel(root, out Vector2 at) && root.worldBound.Contains(at);
    }

    /// <summary>A registered text part under the mouse.</summary>
    private static bool TargetHit(out SIText? hit, out int id, out Vector2 at, out VisualElement? target)
    {
        hit = null;
        id = -1;
        at = default;
        target = null;
        foreach (var (box, text, link) in Targets)
        {
            if (box is null || box.panel is null || text is null || text.panel is null || !MouseInput.InPanel(box, out Vector2 p) || !box.worldBound.Contains(p)) continue;
            hit = text;
            id = link;
            at = p;
            target = box;
            return true;
        }
        return false;
    }

    public static void Frame()
    {
        float now = Time.unscaledTime;
        // Order: tidy the leaving spots, keep or leave the active spot, then let a leaving spot
        // become active again. Only then do preload and a new hover lookup run.
        try { Tidy(now); }
        catch (Exception e) { Once("tidy" + e.Message, "Mail names, kept popups: " + e.Message); }
        if (_spot is not null && !Keep(_spot)) Leave();
        if (_spot is null) Back(now);
        bool onMail = MouseOnMail();
        // Leaving the mail or pressing the left button cancels the pending preload and any running
        // mail-name preload.
        if (!onMail || MouseInput.LeftPressed())
        {
            if (_pending is not null) DropPending();
            if (HoverCard.Preloading && HoverCard.PreloadWho.StartsWith("mail name", StringComparison.Ordinal))
            {
                HoverCard.EndPreload(onMail ? "click" : "mouse off the mail", false);
                Once("preoff" + onMail, "Mail names, preload: stopped – " + (onMail ? "a click" : "the mouse left the mail") + " (FM's next click stays FM's).");
            }
        }
        if (_spot is null && onMail)
        {
            try { PreloadStep(now); }
            catch (Exception e)
            {
                Once("pre" + e.Message, "Mail names, preload: " + e.Message);
                DropPending();
            }
        }
        try { DecoFrame(now); }
        catch (Exception e) { Once("deco" + e.Message, "Mail crests: " + e.Message); }
        // While a spot is active, no new hover is looked up.
        if (_spot is not null) return;
        (string, TextElement)? hot = TargetHit(out SIText? t, out int id, out Vector2 at, out VisualElement? target) ? null : InkText.Hot;
        bool vetoed = false;
        if (hot.HasValue && hot.Value.Item1 == "msg")
        {
            t = hot.Value.Item2.TryCast<SIText>();
            try { if (t is not null) id = t.m_hoveredLinkID; } catch (Exception) { id = -1; }
            // Without a marked link (-1), or with the mouse outside the text's panel, the lookup
            // falls to geometry alone.
            if (t is not null && id >= 0 && MouseInput.InPanel(t, out at))
            {
                if (!CrossCheck(t, id, at))
                {
                    t = null;
                    vetoed = true;
                }
            }
            else t = null;
        }
        // A vetoed hover keeps its cross check running. Only a hover with no marked link at all
        // closes it.
        if (t is null && !vetoed) EndCrossCheck();
        if (t is null && !GeoHit(out t, out id, out at)) return;
        if (t is null || id < 0) return;
        TypedValue? value = null;
        int count = 0, slot = -1;
        try
        {
            var values = LinkValues(t);
            count = values.Count;
            slot = Slot(t, id, count);
            if (slot >= 0 && slot < count) value = values[slot];
        }
        catch (Exception e)
        {
            Once("vals" + e.Message, "Mail names: FM's link objects not read – " + e.Message);
            return;
        }
        int hash = Hash(t);
        // The key is text, object slot, content hash and text part. The same object in the same
        // text reuses one spot, and a changed text gets a new key.
        string key = t.Pointer + ":" + slot + ":" + hash + (target is not null ? ":" + target.Pointer : "");
        // Known non-persons build nothing, but a click in a text with crests is still passed on to
        // the game's link.
        if (NotPlayers.Contains(key))
        {
            if (target is null) ClickThrough(t, id);
            return;
        }
        if (Spots.TryGetValue(key, out var kept))
        {
            if (Alive(kept))
            {
                Reuse(kept, id, at, now);
                return;
            }
            // A kept spot whose box or text left the panel is removed and built anew.
            Remove(kept);
        }
        if (value is null || value.IsNull)
        {
            NotPlayers.Add(key);
            if (target is null) ClickThrough(t, id);
            Once("noval" + t.name, $"Mail names: link {id} in #{t.name} has no object ({count} objects).");
            return;
        }
        if (!PersonLike(value, out string type))
        {
            NotPlayers.Add(key);
            if (target is null) ClickThrough(t, id);
            Once("nonperson" + type, "Mail names: FM's object " + type + " is no person – stays FM's link, no player popup.");
            return;
        }
        var s = Build(t, id, slot, hash, key, value, count, target);
        if (s is null) return;
        Place(s, at);
        _spot = s;
        string name = "?";
        try { name = value.DataType?.Name ?? "?"; } catch (Exception) { }
        if (_logs++ < 8)
            Plugin.Logger.LogInfo($"Mail names: mouse on link {id} in #{t.name} ('{Cut(Bind.Plain(t.text))}'), FM's object {name} – waiting whether it is a player.");
    }

    private static int Hash(SIText t)
    {
        try { return HashOf(t.text); }
        catch (Exception) { return 0; }
    }

    private static int HashOf(string? raw)
    {
        raw ??= "";
        int links = 0;
        for (int i = raw.IndexOf("<link", StringComparison.OrdinalIgnoreCase); i >= 0; i = raw.IndexOf("<link", i + 5, StringComparison.OrdinalIgnoreCase))
            links++;
        // The hash covers the text without tags plus the number of link tags, so markup-only
        // changes with the same visible text and link count keep it. String hashes differ between
        // runs, so these values only compare within one session.
        return Tags.Replace(raw, "").GetHashCode() * 31 + links;
    }

    private static bool Alive(Spot s)
        => s.Box is not null && s.Box.panel is not null && s.Text is not null && s.Text.panel is not null;

    /// <summary>FM's markup tags name their object: <c>&lt;link=N&gt;</c> is object <c>N</c> in FM's preview texts.</summary>
    private static readonly Regex LinkTag = new(@"<link\s*=\s*[""']?([^""'\s>]*)", RegexOptions.IgnoreCase);

    /// <summary>
    /// The link object of the <c>&lt;link=N&gt;</c> marker itself, not a running number: the position is the
    /// link INDEX, the number in the tag is FM's embedded-data slot.
    /// Returns the slot (or -1).
    /// </summary>
    private static int DataSlot(SIText t, int linkIndex, int count)
    {
        string? raw = null;
        try { raw = t.text; } catch (Exception) { }
        if (!string.IsNullOrEmpty(raw))
        {
            var tags = LinkTag.Matches(raw);
            if (linkIndex < tags.Count && int.TryParse(tags[linkIndex].Groups[1].Value, out int id))
            {
                if (id != linkIndex) Once("slot" + t.name + linkIndex, $"Mail names: link {linkIndex} in #{t.name} carries FM's id {id}.");
                return id;   // <link=N> IS the object id in the data texts
            }
            if (linkIndex < tags.Count) Once("slotraw" + t.name, $"Mail names: link tag '{tags[linkIndex].Value}' in #{t.name} has no number.");
        }
        // Fallback without a usable number: the link index if it lies below count, slot 0 when
        // there is one object, else -1.
        return linkIndex < count ? linkIndex : count == 1 ? 0 : -1;
    }

    private static int Slot(SIText t, int linkIndex, int count)
    {
        int s = DataSlot(t, linkIndex, count);
        if (s >= 0 && s < count) return s;
        // no usable <link=N> but more names than objects: the last object serves the names past it
        string rawD = ""; try { rawD = t.text ?? ""; } catch (Exception) { }
        Once("rawlinks" + t.name, $"Mail names: link {linkIndex} in #{t.name} -> slot {s}, FM has {count} objects; FM's text: " + (rawD.Length > 400 ? rawD.Substring(0, 400) + "…" : rawD).Replace('\n', ' '));
        if (count == 1) return 0;
        // Beyond the objects, the last object serves every further name. For example, count 3 and
        // link index 5 give slot 2.
        return count <= 0 ? -1 : Math.Min(linkIndex, count - 1);   // FM's order when the texts do not spell the numbers out
    }

    /// <summary>A person link object of a message text: its own small box with FM's binding (FM's hover detector shows the popup).</summary>
    private static Spot? Build(SIText t, int id, int slot, int hash, string key, TypedValue value, int count, VisualElement? target = null)
    {
        var host = target is not null ? target.hierarchy.parent! : t.hierarchy.parent;   // the text's own box – unless a text part stands in
        if (host is null) return null;
        var rm = Bind.Remap("jmnone", "game");
        rm.name = SpotName;
        rm.pickingMode = PickingMode.Ignore;
        rm.style.position = Position.Absolute;
        rm.style.left = -5000;
        rm.style.top = 0;
        rm.style.width = 84;
        rm.style.height = 18;   // one text line's height: tall parked boxes covered the mail's texts for FM's own detector (regression, 2026-03-07)
        rm.style.opacity = 0.01f; // FM's hover detector vetoes any opacity below 0.01: collapsed boxes could never fire at all
        rm.style.overflow = Overflow.Visible;
        host.Add(rm);
        Bind.Now(rm, 0);
        var s = new Spot { Text = t, Link = id, Slot = slot, Hash = hash, Key = key, Box = rm, Since = Time.unscaledTime, Count = count, Target = target };
        if (!BindList.SetValue(t, rm, "binding", value))
        {
            Once("noset", "Mail names: FM's link object could not be set on the plugin's remapper.");
            try { rm.RemoveFromHierarchy(); } catch (Exception) { }
            return null;
        }
        s.Probe = Bind.Probe("binding.IsGoalkeeper");   // a live value proves a player object
        rm.Add(s.Probe);
        Bind.Now(s.Probe, 0);
        s.IsPlayerProbe = Bind.Probe("binding.IsPlayer");   // 'False': a person but no player – FM's staff popup
        rm.Add(s.IsPlayerProbe);
        Bind.Now(s.IsPlayerProbe, 0);
        Spots[key] = s;
        return s;
    }

    /// <summary>The spot stays while the mouse is on its link (or text part); a click runs FM's link.</summary>
    private static bool Keep(Spot s)
    {
        if (!Alive(s) || !MouseInput.InPanel(s.Box, out Vector2 at)) return false;
        if (s.Target is not null)
        {
            // A text part keeps its spot within 2 px around the part.
            if (s.Target.panel is null || !Grow(s.Target.worldBound, 2f).Contains(at)) return false;
            Place(s, at);
        }
        else if (OnLink(s, at, out int g))
        {
            s.Link = g;
            Place(s, at);
        }
        else
        {
            // Geometry saying "off the text" ends the spot. Without geometry, the box's own bounds
            // decide.
            if (g != -2) return false;
            // A box not laid out yet is kept for up to 0.3 s.
            if (s.Box.worldBound.width < 1f) return Time.unscaledTime - s.Since < 0.3f;
            if (!s.Box.worldBound.Contains(at)) return false;
        }
        if (!s.Player)
        {
            if (!IsPlayer(s)) return false;
            // Still waiting for the bindings: the spot stays, with no popup yet.
            if (!s.Player) return true;
            Popup(s);
            // The reveal waits until the box is laid out and the mouse lies within 6 px of it.
            s.RevealDue = s.Tpl is not null;
        }
        if (s.RevealDue && s.Tpl is not null && s.Box.worldBound.width >= 1f && Grow(s.Box.worldBound, 6f).Contains(at))
        {
            s.RevealDue = false;
            HoverCard.Reveal(s.Tpl, "mail name");
        }
        // A click runs the game's link and ends the spot. For text parts the click is left to the
        // game.
        if (s.Target is null && MouseInput.LeftPressed())
        {
            Plugin.Logger.LogInfo($"Mail names: click on link {s.Link} in #{s.Text.name} – FM's link run.");
            try { s.Text.InvokeLink(s.Link); }
            catch (Exception e) { Plugin.Logger.LogWarning("Mail names: FM's link not run – " + e.Message); }
            return false;
        }
        if (s.Tpl is not null && Time.unscaledTime - s.Since > 1.6f && Logged.Add("check" + s.Key) && Logged.Count < 60)
        {
            var under = s.Box.panel.Pick(at);
            Plugin.Logger.LogInfo($"Mail names: 1.6 s on link {s.Link} ({s.Name}) – under the mouse {Chain(under)}; FM's player popup open: {HoverCard.IsOpen(s.Tpl)}.");
        }
        return true;
    }

    internal static bool PersonLike(TypedValue? v, out string type)
    {
        type = "";
        try { type = v?.DataType?.Name ?? ""; } catch (Exception) { }
        return type.IndexOf("Person", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// FM's player popup is for players and persons: 'False' in FM's 'IsPlayer' probe marks a person who is
    /// no player (staff), which gets FM's staff popup.
    /// </summary>
    private static bool IsPlayer(Spot s)
    {
        string ip = s.IsPlayerProbe is null ? "" : Bind.Value(s.IsPlayerProbe).Trim();
        // Staff also sets Player, because both go through the same popup path.
        if (ip.Equals("False", StringComparison.OrdinalIgnoreCase) || ip == "0")
        {
            s.Staff = true;
            s.Player = true;
            Once("staff" + s.Key, $"Mail names: link object {s.Slot} in #{s.Text.name} is a person but no player (staff) – FM's staff popup.");
            return true;
        }
        bool summed = ip.Equals("True", StringComparison.OrdinalIgnoreCase) || ip == "1";
        string probed = Bind.Value(s.Probe);
        // A probe value starting with "SI." is not taken as live.
        bool dynHit = probed.Length > 0 && !probed.StartsWith("SI."); // a LIVE value
        // The goalkeeper probe decides only when IsPlayer gave nothing, and only after 0.5 s.
        if (summed || (ip.Length == 0 && dynHit && Time.unscaledTime - s.Since > 0.5f))
        { s.Player = true; return true; }
        // No answer after 1 s: the key is marked as no player and the spot ends.
        if (Time.unscaledTime - s.Since > 1f)
        {
            NotPlayers.Add(s.Key!);
            Once("np" + s.Key, $"Mail names: link object {s.Slot} in #{s.Text.name} is no player – stays FM's link.");
            return false;
        }
        return true;   // bindings resolve asynchronously: ask again until a second
    }

    /// <summary>The kept spot serves its link again: popup kept, settings kept, mouse back.</summary>
    private static void Reuse(Spot s, int id, Vector2 at, float now)
    {
        Leaving.Remove(s);
        if (_pending == s) _pending = null;   // the preload pick learned its own link after all
        s.Link = id;
        s.Since = now;
        if (s.Name.Length == 0 && s.NameProbe is not null) s.Name = Bind.Plain(Bind.Value(s.NameProbe)) ?? "";
        Place(s, at);
        _spot = s;
        if (s.Hot is not null) s.Hot.pickingMode = PickingMode.Position;   // active: the box catches the hover again
        s.RevealDue = s.Tpl is not null;
        if (Logged.Add("reuse" + s.Key) && Logged.Count < 60) Plugin.Logger.LogInfo($"Mail names: kept popup of {s.Name} used again (link {id} in #{s.Text.name}).");
    }

    /// <summary>The mouse left the spot: keep it while its popup is open, park it otherwise.</summary>
    private static void Leave()
    {
        var s = _spot;
        _spot = null;
        if (s is null) return;
        // Spots without a player popup are removed. Those whose popup is open move to Leaving; the
        // rest are parked.
        if (!Alive(s) || !s.Player || s.Tpl is null) { Remove(s); return; }
        if (HoverCard.IsOpen(s.Tpl)) { s.LeftAt = Time.unscaledTime; if (!Leaving.Contains(s)) Leaving.Add(s); }   // tidied off when closed or back
        else Park(s);
    }

    /// <summary>FM's mouse is back on a kept spot: the mouse follows again.</summary>
    private static void Back(float now)
    {
        foreach (var s in Leaving.ToList())
        {
            if (!Alive(s)) continue;
            if (!MouseInput.InPanel(s.Box, out var bp)) continue;
            if (s.Target is not null)   // a text part's own box: the part keeps its place – contains = back
            {
                if (s.Target.panel is null || !s.Target.worldBound.Contains(bp)) continue;
                Place(s, bp);
            }
            else if (OnLink(s, bp, out int gb)) { s.Link = gb; Place(s, bp); }       // stays with the name
            else if (gb != -2 || !s.Box.worldBound.Contains(bp)) continue;        // without geometry: the box itself
            Leaving.Remove(s);
            s.Since = now;
            _spot = s;
            return;
        }
    }

    /// <summary>
    /// Tidy: leaving spots close their popup once the mouse is off it; spots whose text changed or left the
    /// tree are dropped.
    /// </summary>
    private static void Tidy(float now)
    {
        // Runs backwards because Remove and Park take entries out of Leaving.
        for (int k = Leaving.Count - 1; k >= 0; k--)
        {
            var s = Leaving[k];
            if (!Alive(s)) { Remove(s); continue; }
            if (MouseInput.InPanel(s.Box, out var bp) && HoverCard.InPopup(s.Tpl, bp)) { s.LeftAt = now; continue; }   // FM's popup belongs to the name (issue #30)
            if (!HoverCard.IsOpen(s.Tpl)) { Park(s); continue; }
            // The popup closes 0.35 s after the mouse left both the popup and the name.
            if (now - s.LeftAt > 0.35f) { HoverCard.Hide(s.Tpl); Park(s); }
        }
        if (now < _nextTidy) return;   // the rooms rescan at 4 Hz (spot lookups only)
        _nextTidy = now + 0.25f;
        foreach (var s in Spots.Values.ToList())
        {
            if (s == _spot) continue;
            // A spot whose text content changed is dropped, even if its popup is kept.
            if (!Alive(s) || Hash(s.Text) != s.Hash) { Remove(s); continue; }
            // a popup still open after the mouse left is closed (issue #10, 2026-01-19)
            if (s.Tpl is not null && !Leaving.Contains(s) && !HoverCard.IsPreloading(s.Tpl) && HoverCard.IsOpen(s.Tpl))
            { HoverCard.Hide(s.Tpl); Once("stuck" + s.Key, $"Mail names: popup of {s.Name} was still open after the mouse left – closed."); }
        }
        // Cleared whole above 400 keys; the non-person checks simply run again.
        if (NotPlayers.Count > 400) NotPlayers.Clear();
    }

    /// <summary>Mouse off the popup and off its link: the box is parked off-screen.</summary>
    private static void Park(Spot s)
    {
        Leaving.Remove(s);
        if (s.Box is null) return;
        s.Box.style.left = -5000;
        s.Box.style.top = 0;
        if (s.Hot is not null) s.Hot.pickingMode = PickingMode.Ignore;   // rest state: transparent to FM's message hover again (issue #30)
    }

    private static void Remove(Spot? s)
    {
        if (s is null) return;
        Leaving.Remove(s);
        if (_spot == s) _spot = null;
        if (_pending == s) _pending = null;
        if (s.Key is not null && Spots.TryGetValue(s.Key, out var cur) && cur == s) Spots.Remove(s.Key);
        try { if (s.Tpl is not null && HoverCard.IsOpen(s.Tpl)) HoverCard.Hide(s.Tpl); } catch (Exception) { }
        try { s.Box?.RemoveFromHierarchy(); } catch (Exception) { }
    }

    /// <summary>
    /// Place the spot over the hovered NAME ONLY: the letters' own line rect where the geometry knows it,
    /// else a box around the mouse.
    /// </summary>
    private static void Place(Spot s, Vector2 at)
    {
        if (s.Target is not null)   // a text part: the box sits exactly where the part is
        {
            var lt = s.Target.layout;
            if (float.IsNaN(lt.width)) return;   // not laid out yet: the spot keeps its old place
            if (Math.Abs(s.Box.style.left.value.value - lt.x) > .5f || s.Box.style.left.keyword != StyleKeyword.Undefined) s.Box.style.left = lt.x;
            if (Math.Abs(s.Box.style.top.value.value - lt.y) > .5f || s.Box.style.top.keyword != StyleKeyword.Undefined) s.Box.style.top = lt.y;
            if (Math.Abs(s.Box.style.width.value.value - lt.width) > .5f) s.Box.style.width = lt.width;
            if (Math.Abs(s.Box.style.height.value.value - lt.height) > .5f) s.Box.style.height = lt.height;
            return;
        }
        var box = s.Box.hierarchy.parent!;
        var b = box.worldBound;
        // scale converts world pixels to the parent's layout pixels. For example, a world width of
        // 1200 over a layout width of 800 gives 1.5, and the mouse 30 world px in gives a left of
        // 20 - 42 = -22.
        float scale = box.layout.width > 1f && b.width > 1f ? b.width / box.layout.width : 1f;
        float w = 84, h = Math.Max(18f, s.Text.resolvedStyle.fontSize * 1.5f);
        float x = (at.x - b.x) / scale - w / 2;
        float y = (at.y - b.y) / scale - h / 2;   // without geometry: a box around the mouse
        var ln = Geo ? LineOf(s, at) : null;   // with geometry: just the letters of the hovered line
        if (ln is { } l)
        {
            w = l.width / scale + 2;
            h = Math.Max(l.height / scale + 4, 12);
            x = (l.x - b.x) / scale - 1;
            y = (l.y - b.y) / scale - 2 - Math.Max(0f, (12f - l.height / scale - 4f) / 2);   // keep a minimum height, centred
        }
        if (Math.Abs(s.Box.style.left.value.value - x) > .5f || s.Box.style.left.keyword != StyleKeyword.Undefined) s.Box.style.left = x;
        if (Math.Abs(s.Box.style.top.value.value - y) > .5f || s.Box.style.top.keyword != StyleKeyword.Undefined) s.Box.style.top = y;
        if (Math.Abs(s.Box.style.width.value.value - w) > .5f) s.Box.style.width = w;
        if (Math.Abs(s.Box.style.height.value.value - h) > .5f) s.Box.style.height = h;
    }

    /// <summary>The rect of the spot's link on the line under the mouse (cached while the mouse stays on it).</summary>
    private static Rect? LineOf(Spot s, Vector2 at)
    {
        var shown = Shown(s.Text);
        if (shown is null) return null;
        var box = shown.worldBound;
        // The cache holds while the link, the text's bounds and the mouse (within 1 px of the
        // line) stay the same.
        if (s.LineLink == s.Link && s.LineText == box && Grow(s.Line, 1f).Contains(at)) return s.Line;
        var line = LinkGeo.LineAround(shown, s.Link, at, _geo == 1);
        if (!line.HasValue)
        {
            s.LineLink = -1;
            return null;
        }
        s.Line = line.Value;
        s.LineText = box;
        s.LineLink = s.Link;
        if (Logged.Add("line" + s.Key) && Logged.Count < 300)
            Plugin.Logger.LogInfo($"Mail names: hover box of link {s.Link} in #{s.Text.name} on its line {line.Value.width:0}×{line.Value.height:0} px at {line.Value.x:0},{line.Value.y:0} (mouse {at.x:0},{at.y:0}).");
        return line;
    }

    private static Rect Grow(Rect r, float d) => Rect.MinMaxRect(r.xMin - d, r.yMin - d, r.xMax + d, r.yMax + d);

    public static void RemoveAll()
    {
        RemoveDecos();
        DropPending();
        foreach (var s in Spots.Values.ToList()) Remove(s);
        Spots.Clear();
        Leaving.Clear();
        _spot = null;
        NotPlayers.Clear();
    }

    /// <summary>Builds FM's popup of the person link nearest to the mouse ahead of time, one at a time.</summary>
    private static void PreloadStep(float now)
    {
        var pending = _pending;
        if (pending is not null)
        {
            // A pending spot that died or turned out to be no person is removed.
            if (!Alive(pending) || !IsPlayer(pending))
            {
                Remove(pending);
                _pending = null;
                return;
            }
            if (!pending.Player || HoverCard.Busy) return;
            // Cleared before Popup, so each pick gets one attempt.
            _pending = null;
            if (pending.Tpl is not null) return;
            Popup(pending);
            if (pending.Tpl is not null && HoverCard.Preload(pending.Tpl, null, "mail name " + pending.Name, 1.5f, false))
            {
                Once("preok" + pending.Key, "Mail names: " + pending.Name + " shown once unseen (FM's own manipulator).");
                return;
            }
            Once("prefail" + pending.Key, $"Mail names: {pending.Name} not preloaded (FM's \"i\" {(pending.Tpl is not null ? "built" : "MISSING")}).");
            return;
        }
        if (HoverCard.Busy || now < _nextPre) return;
        // A new pick is chosen at most every 0.15 s.
        _nextPre = now + 0.15f;
        (SIText? text, int link, int slot, int hash, string key, TypedValue value, int count, VisualElement? target) best = default;
        float bestDist = float.MaxValue;
        foreach (var (box, text, link) in Targets)
        {
            if (box is null || box.panel is null || text is null || text.panel is null) continue;
            var values = LinkValues(text);
            int slot = Slot(text, link, values.Count);
            int hash = Hash(text);
            string key = text.Pointer + ":" + slot + ":" + hash + ":" + box.Pointer;
            if (Spots.ContainsKey(key) || NotPlayers.Contains(key)) continue;
            var value = slot >= 0 && slot < values.Count ? values[slot] : null;
            if (value is null || value.IsNull || !PersonLike(value, out _))
            {
                NotPlayers.Add(key);
                continue;
            }
            float dist = MouseDistance(box);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = (text, link, slot, hash, key, value, values.Count, box);
            }
        }
        var texts = InkText.Texts("msg");
        if (texts.Count == 0 && best.text is null)
        {
            Once("pre0", "Mail names, preload: no texts of the open mail known yet (InkText).");
            return;
        }
        foreach (var te in texts)
        {
            var t = te.TryCast<SIText>();
            if (t is null) continue;
            string raw = "";
            try { raw = t.text ?? ""; } catch (Exception) { }
            if (raw.IndexOf("<link", StringComparison.OrdinalIgnoreCase) < 0) continue;
            var values = LinkValues(t);
            int hash = HashOf(raw);
            Once("prescan" + t.Pointer + ":" + hash, $"Mail names, preload: #{t.name} has {values.Count} link objects.");
            float dist = -1f;
            // For plain texts, only the first unseen person object counts. Its slot doubles as the
            // link index, and the distance is to the whole text.
            for (int n = 0; n < values.Count; n++)
            {
                string key = t.Pointer + ":" + n + ":" + hash;
                if (Spots.ContainsKey(key) || NotPlayers.Contains(key)) continue;
                var value = values[n];
                if (value is null || value.IsNull || !PersonLike(value, out _))
                {
                    NotPlayers.Add(key);
                    continue;
                }
                if (dist < 0f) dist = MouseDistance(t);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = (t, n, n, hash, key, value, values.Count, null);
                }
                break;
            }
        }
        if (best.text is null) return;
        var s = Build(best.text, best.link, best.slot, best.hash, best.key, best.value, best.count, best.target);
        if (s is null)
        {
            NotPlayers.Add(best.key);
            return;
        }
        _pending = s;
    }

    /// <summary>
    /// FM's own name cell for the spot's person, built into its box: the cell's tooltip is FM's popup
    /// (staff get FM's person cell, players the portrait cell), its target the hot part of the box.
    /// </summary>
    private static void Popup(Spot s)
    {
        string cell = s.Staff ? "PersonNameCell14px" : "PlayerPortraitNameCell-no-border";
        // FM's template not loaded yet: the next hover or preload asks again.
        if (!Templates.Complete(cell)) { Once("tplwait" + cell, "Mail names: FM's cell " + cell + " not fully loaded yet – popup when FM knows it."); return; }
        var tpl = Templates.Instantiate(cell);
        if (tpl is null) { Once("notpl" + cell, "Mail names: FM's template " + cell + " missing – no popup."); return; }
        // FM's person cell reads "person", the portrait cell "binding": a remap hands the person cell
        // the link's object too.
        VisualElement holder = s.Staff ? Bind.Remap("person", "binding", 1145176065u) : tpl;
        if (s.Staff) holder.Add(tpl);
        foreach (var e in new[] { holder, tpl })
        {
            e.style.position = Position.Absolute;
            e.style.left = 0;
            e.style.top = 0;
            e.style.width = Length.Percent(100);
            e.style.height = Length.Percent(100);
        }
        s.Box.Add(holder);
        s.NameProbe = Bind.Probe("binding.Name");
        s.Box.Add(s.NameProbe);
        Bind.Now(holder);
        Bind.Now(s.NameProbe);
        s.Name = Bind.Plain(Bind.Value(s.NameProbe)) ?? "";
        s.Tpl = tpl;
        HoverCard.Own(tpl);   // FM's popup for it is kicked when FM leaves it empty
        // The element FM's tooltip hangs on takes the hover while the spot is active.
        s.Hot = HoverCard.TipIn(tpl)?.hierarchy.parent;
        if (s.Hot is not null) s.Hot.pickingMode = PickingMode.Position;
        Once("popup" + s.Key, $"Mail names: FM's {(s.Staff ? "staff" : "player")} popup built for {s.Name} (link {s.Link} in #{s.Text.name}{(s.Hot is null ? ", NO tooltip in FM's cell" : "")}).");
    }

    private static float MouseDistance(VisualElement e)
    {
        try
        {
            // Unmeasurable elements get 1e6, so they never win against a measured one.
            if (!MouseInput.InPanel(e, out Vector2 at)) return 1e6f;
            var r = e.worldBound;
            if (float.IsNaN(r.width)) return 1e6f;
            float dx = Math.Max(0f, Math.Max(r.xMin - at.x, at.x - r.xMax));
            float dy = Math.Max(0f, Math.Max(r.yMin - at.y, at.y - r.yMax));
            // Horizontal distance counts half. For example, 40 px to the side equals 20 px above.
            return dx * 0.5f + dy;
        }
        catch (Exception) { return 1e6f; }
    }

    private static void DropPending()
    {
        if (_pending is not null) Remove(_pending);
        _pending = null;
    }

    private static string Chain(VisualElement? e)
    {
        if (e is null) return "nothing";
        var parts = new List<string>();
        for (int n = 0; e is not null && n < 4; n++, e = e.hierarchy.parent)
            parts.Add(Tree.TypeName(e) + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name));
        return string.Join(" < ", parts);
    }

    private static string Cut(string? s)
    {
        if (s is null) return "";
        return s.Length <= 50 ? s : s.Substring(0, 50) + "…";
    }

    private static string Cut(string? s, int n)
    {
        if (s is null) return "";
        // Angle brackets are replaced, so logged texts carry no markup.
        return (s.Length > n ? s.Substring(0, n) + "…" : s).Replace("<", "‹").Replace(">", "›");
    }

    private static void Once(string key, string line)
    {
        // Logged is shared: other callers cap their entries by Logged.Count, so each key logs once
        // per session.
        if (Logged.Add(key)) Plugin.Logger.LogInfo(line);
    }
}
