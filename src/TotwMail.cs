/*
 * Draws two overlays on the award tile of an open mail: player cards over the pitch and a
 * paper-coloured table over the players' list, fading the originals underneath and restoring them
 * when the tile goes. Frame runs every pass, finds the tile and calls Draw, which builds the table
 * first and then the pitch. Each drawing keeps a key string, so it is rebuilt only when texts,
 * places or sizes change. ReadSpots finds the linked names on the pitch and reads bound values
 * through hidden probe boxes cached per element pointer. Click targets go into the shared
 * MailPopups.Targets, and RemoveAll undoes opacities, picking modes and targets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using FM.Lattice;
using FM.UI;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// The Team of the Week mail: a pitch card and a newspaper table of the players, drawn over the page FM shows and taken away again when it goes.
/// </summary>
internal static partial class TotwMail
{
    /// <summary>
    /// Size of a card at full scale; DrawPitch derives the drawn scale from these and the pitch
    /// size.
    /// </summary>
    private const float CardW = 210f;
    private const float CardH = 286f;
    private static VisualElement _pitch;
    /// <summary>
    /// Layer holding the cards inside the tile; null when no cards are drawn, and a layer that has
    /// lost its panel forces a redraw.
    /// </summary>
    private static VisualElement _layer;
    /// <summary>
    /// Time the award tile was first seen, or 0 while none is shown; DrawPitch measures its 3 s
    /// wait from it.
    /// </summary>
    private static float _since;
    /// <summary>
    /// Key of the last pitch drawing; an empty string never matches a built key, so the next pass
    /// draws.
    /// </summary>
    private static string _key = "";
    private static float _drawnAt;
    /// <summary>
    /// Pitch redraws counted within a 10 s window that starts at _drawsSince, only for a log line.
    /// </summary>
    private static int _draws;
    private static float _drawsSince;
    /// <summary>
    /// Layer holding the newspaper table inside the tile; null when no table is drawn.
    /// </summary>
    private static VisualElement _tLayer;
    private static VisualElement _tTable;
    private static ValueTuple<VisualElement, StyleFloat, bool> _tHidden;   // the page's own table, to put back when this page goes
    /// <summary>
    /// Textures built on first use and then reused by every rule and goal dot.
    /// </summary>
    private static Texture2D _white;
    private static Texture2D _disc;
    /// <summary>
    /// The first goal dot and the first thin rule of the latest table, whose resolved state
    /// CheckInk logs once.
    /// </summary>
    private static VisualElement _probeDot;
    private static VisualElement _probeRule;
    /// <summary>
    /// Time the table was last built; 0 until then, which keeps CheckInk quiet.
    /// </summary>
    private static float _drawnTableAt;
    /// <summary>
    /// Key of the last table drawing, cleared by RemoveTable so the next pass rebuilds.
    /// </summary>
    private static string _tKey = "";
    /// <summary>
    /// Dark ink for names and figures, a lighter ink for headings and clubs, and a translucent ink
    /// for row rules.
    /// </summary>
    private static readonly Color NInk = new(0.082f, 0.071f, 0.055f);
    private static readonly Color NInk2 = new(0.29f, 0.27f, 0.24f);
    private static readonly Color NRule = new(0.082f, 0.071f, 0.055f, 0.3f);

    /// <summary>
    /// Pitch elements faded by KeepHidden, each stored with the opacity it had before, so
    /// RemoveCards can put it back.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, StyleFloat>> Hidden = new System.Collections.Generic.List<System.ValueTuple<VisualElement, StyleFloat>>();
    /// <summary>
    /// Keys of messages already logged; Add returns false on a repeat, which keeps each message to
    /// one line.
    /// </summary>
    private static readonly HashSet<string> Logged = new HashSet<string>();
    /// <summary>
    /// Per pitch element pointer, the probe box added inside it; the list holds that one box.
    /// </summary>
    private static readonly Dictionary<nint, System.Collections.Generic.List<VisualElement>> Probes = new Dictionary<nint, System.Collections.Generic.List<VisualElement>>();
    /// <summary>
    /// Per pitch element pointer: the card's name band (or the card when it has none), the card,
    /// and the pitch element; Lists reads the first item.
    /// </summary>
    private static readonly Dictionary<nint, System.ValueTuple<VisualElement, VisualElement, VisualElement>> Parts = new Dictionary<nint, System.ValueTuple<VisualElement, VisualElement, VisualElement>>();
    /// <summary>
    /// Surname each probe box was made for; a different surname at the same element remakes the
    /// probes.
    /// </summary>
    private static readonly Dictionary<nint, string> ProbedFor = new Dictionary<nint, string>();
    /// <summary>
    /// Hover hotspots switched off with the picking mode they had, on the pitch and in the table,
    /// so they can be restored.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, PickingMode>> PitchHotspots = new System.Collections.Generic.List<System.ValueTuple<VisualElement, PickingMode>>();
    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, PickingMode>> Hotspots = new System.Collections.Generic.List<System.ValueTuple<VisualElement, PickingMode>>();

    public static bool Is(VisualElement tile)
    {
        // Only the names are checked here; whether a section is shown is checked later by
        // ReadSpots and ListTable.
        return tile != null && (Tree.ByName(tile, "ClubAward") != null || Tree.ByName(tile, "NationalTeamAward") != null);
    }

    /// <summary>
    /// The table is drawn in its own try, so a failure there is logged and the pitch is still
    /// drawn; an exception from the pitch goes on to the caller after the targets are registered.
    /// </summary>
    public static void Draw(VisualElement tile)
    {
        try
        {
            Table(tile);
        }
        catch (Exception e)
        {
            // Keyed by the message text, so the same error is written once however many frames
            // repeat it.
            if (Logged.Add("table" + e.Message)) Plugin.Logger.LogWarning("Team of the week: newspaper table – " + e);
        }
        try
        {
            DrawPitch(tile);
        }
        finally
        {
            // Anything added is remembered either way: whatever has been drawn can be taken away, and a half-drawn one can be taken away too.
            foreach (var t in CardTargets) if (!MailPopups.Targets.Contains(t)) MailPopups.Targets.Add(t);
            foreach (var t in TableTargets) if (!MailPopups.Targets.Contains(t)) MailPopups.Targets.Add(t);
        }
    }

    /// <summary>The pass from the message hub: draws over the award tile of the open message, or takes everything away when there is none.</summary>
    public static void Frame()
    {
        var tile = TrainingMail.Tiles().Find(Is);
        if (tile == null)
        {
            // Removal runs only when something is drawn, so frames without the tile cost nothing.
            if (_layer != null || _tLayer != null) RemoveAll();
            // Reset so that a tile shown later starts a fresh 3 s wait for its values.
            _since = 0f;
            return;
        }
        if (_since <= 0f) _since = Time.unscaledTime;
        Draw(tile);
    }

    /// <summary>
    /// FM's players on the pitch of the shown award: each linked name outside the table, climbed up to the
    /// element that holds only that one name, with its place on the pitch and FM's values probed inside it.
    /// </summary>
    private static System.Collections.Generic.List<Spot> ReadSpots(VisualElement tile, out VisualElement pitch)
    {
        pitch = null;
        var spots = new System.Collections.Generic.List<Spot>();
        // The first of the two award sections that is shown inside the tile; a hidden section is
        // passed over.
        var sec = new[] { "ClubAward", "NationalTeamAward" }.Select(n => Tree.ByName(tile, n)).FirstOrDefault(x => x != null && Shown(x, tile));
        if (sec == null) return spots;
        var players = Tree.ByName(sec, "Players");
        // A link is an SIText whose text holds a "<link" tag.
        bool IsLink(VisualElement x) => x.TryCast<SIText>() != null && (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0;
        // The predicate counts links and never matches, so the count covers every element Find
        // visits under e.
        int Links(VisualElement e) { int n = 0; Tree.Find(e, x => { if (IsLink(x)) n++; return false; }); return n; }
        foreach (var e in sec.Query().Build().ToList())
        {
            // Skipped: non-links, the names in the players' list, elements this class added (named
            // "jm…"), and names that are not shown.
            if (!IsLink(e) || players != null && Tree.IsUnder(e, players) || (e.name ?? "").StartsWith("jm", StringComparison.Ordinal) || !Shown(e, sec)) continue;
            var ind = e;
            while (ind.hierarchy.parent != null && ind.hierarchy.parent.Pointer != sec.Pointer && Links(ind.hierarchy.parent) == 1) ind = ind.hierarchy.parent;
            // The pitch is the parent of the first spot found; later spots are measured against
            // the same element.
            pitch ??= ind.hierarchy.parent;
            var sp = new Spot { Ind = ind, Surname = Bind.Plain(Tree.Text(e)) ?? "" };
            var pb = pitch.worldBound;
            // Spot centre relative to the pitch's top-left corner, both in world coordinates.
            sp.Center = ind.worldBound.center - new Vector2(pb.x, pb.y);
            // New probes are made when there are none, when the surname at this element changed,
            // or when any probe has left its panel.
            if (!ProbedFor.TryGetValue(ind.Pointer, out var was) || was != sp.Surname || Probes[ind.Pointer].Any(x => x.panel == null))
            {
                // Old boxes are taken out first; a failure there is ignored so the new box is
                // still added.
                if (Probes.TryGetValue(ind.Pointer, out var old)) foreach (var o in old) { try { o.RemoveFromHierarchy(); } catch (Exception) { } }
                var box = new VisualElement { name = "jm-totw-probes", pickingMode = PickingMode.Ignore };
                box.style.position = Position.Absolute;
                // Zero size and hidden overflow keep the probes from taking room or showing.
                box.style.width = 0f; box.style.height = 0f;
                box.style.overflow = Overflow.Hidden;
                foreach (var p in Paths) box.Add(Bind.Probe(p));
                ind.Add(box);
                Bind.Now(box, 0);
                Probes[ind.Pointer] = new System.Collections.Generic.List<VisualElement> { box };
                ProbedFor[ind.Pointer] = sp.Surname;
            }
            var probes = Probes[ind.Pointer][0];
            // Each probe's value is stored under its path; a probe without a path or value gives
            // an empty string.
            for (int i = 0; i < probes.childCount; i++) sp.V[Bind.PathOf(probes[i]) ?? ""] = Bind.Plain(Bind.Value(probes[i])) ?? "";
            // A spot without a surname is left out, though its probes stay in place.
            if (sp.Surname.Length > 0) spots.Add(sp);
        }
        return spots;
    }

    /// <summary>
    /// The pitch card: FM's players become mail cards where FM shows them, sized to the pitch, FM's own
    /// spots hidden under them. Drawn again only when a player or his place changes; the name band of a
    /// card opens the player and shows FM's popup. Careers of the players are read for the cards.
    /// </summary>
    private static void DrawPitch(VisualElement tile)
    {
        var spots = ReadSpots(tile, out var pitch);
        // FM's values may come a moment later; the cards wait up to 3 s for them.
        if (spots.Count == 0 || pitch == null || spots.Any(sp => sp.Get("player.UniqueId").Length == 0) && Time.unscaledTime - _since < 3f) return;
        // Fades FM's spots before the size check, so they stay hidden while the drawing waits.
        KeepHidden(spots);
        var names = TableNames(tile);
        Rect tb = tile.worldBound, pb = pitch.worldBound;
        // A pitch whose layout is not resolved yet (NaN) or is under 100 px wide is not drawn on.
        if (float.IsNaN(pb.width) || pb.width < 100f) return;
        // Each spot adds surname, player id and whole-pixel centre; with the pitch size, the table
        // names and the language, any change of these rebuilds the cards.
        var keys = spots.Select(sp => $"{sp.Surname}/{sp.Get("player.UniqueId")}@{(int)sp.Center.x},{(int)sp.Center.y}").ToList();
        var key = string.Join(";", keys) + $"|{(int)pb.width}x{(int)pb.height}|{string.Join(",", names)}|{Plugin.German}";
        // Unchanged and still on a panel: only the careers are updated.
        if (key == _key && _layer != null && _layer.panel != null)
        {
            Lists(spots, names);
            return;
        }
        var now = Time.unscaledTime;
        // After 10 s a new window starts; the sixth and later draws in one window log once for
        // that window.
        if (now - _drawsSince > 10f) { _drawsSince = now; _draws = 0; }
        if (++_draws > 5 && Logged.Add("often" + (int)_drawsSince))
            Plugin.Logger.LogInfo($"Team of the week: pitch drawn {_draws} times in 10 s – FM keeps moving its players.");
        _key = key;
        _drawnAt = now;
        _spotKeys = keys;
        // The old cards' click targets leave the shared list before their layer is removed.
        Drop(CardTargets);
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        _pitch = pitch;
        _layer = new VisualElement { name = "jm-totw", pickingMode = PickingMode.Ignore };
        // The layer takes the pitch's place, given as offsets from the tile's corner.
        MessagePaper.Place(_layer, pb.x - tb.x, pb.y - tb.y, pb.width, pb.height);
        _layer.style.overflow = Overflow.Visible;
        tile.Add(_layer);
        // Five cards across and four deep fit the pitch, at 0.22 to 0.45 of a card's size.
        var scale = Mathf.Clamp(Math.Min(pb.width / 5f / CardW, pb.height / 4f / CardH), 0.22f, 0.45f);
        // For a 600×500 pitch: 600/5/210 = 0.571 and 500/4/286 = 0.437, so the scale is 0.437 and
        // a card is about 92×125.
        float cw = CardW * scale, ch = CardH * scale;
        foreach (var sp in spots)
        {
            // The table's full name is used when it ends with the pitch's surname, else the pitch
            // text as it is.
            var who = names.FirstOrDefault(n => Same(n, sp.Surname)) ?? sp.Surname;
            // The card is centred on the spot and clamped inside the pitch: with a 92 px card, a
            // spot at x 10 gives x 0, not −36.
            var x = Mathf.Clamp(sp.Center.x - cw / 2f, 0f, pb.width - cw);
            var y = Mathf.Clamp(sp.Center.y - ch / 2f, 0f, pb.height - ch);
            var card = ClubOverview.MailCard(_layer, who, Int(sp.Get("player.UniqueId")), Int(sp.Get("player.Nation.UniqueId")),
                sp.Get("player.SquadNumberBlankIfInvalid"), sp.Get("player.BestPositionShortString"),
                Int(sp.Get("player.SeasonStatsCombinedRow.Appearances")), Dbl(sp.Get("player.SeasonStatsCombinedRow.AverageRating")),
                Int(sp.Get("player.SeasonStatsCombinedRow.Goals")), Int(sp.Get("player.SeasonStatsCombinedRow.CleanSheets")),
                Int(sp.Get("player.TotalCareerClubAppearances")), Int(sp.Get("player.TotalCareerClubGoals")),
                Int(sp.Get("player.TotalCareerLeagueCleanSheets")), Int(sp.Get("player.TotalCareerLeagueAssists")),
                Int(sp.Get("player.TotalCareerLeaguePlayerOfTheMatchAwards")), Int(sp.Get("player.PlayerCareerClubCount")),
                x, y, scale, out _, sp.Surname);
            // The whole card ignores the mouse; only the name band is made clickable again below.
            NoMouse(card);
            var band = Tree.ByName(card, "jm-band");
            var link = LinkOf(sp);
            if (band != null && link != null)
            {
                band.pickingMode = PickingMode.Position;
                Hover.OnClick(band, () => FmNav.OpenLink("team of the week " + who, link));
                CardTargets.Add((band, link, 0));
            }
            // Remembers which element Lists hands on as the name anchor for this spot.
            Parts[sp.Ind.Pointer] = (band ?? card, card, sp.Ind);
        }
        // Logged once for each count of cards.
        if (Logged.Add("pitch" + spots.Count))
            Plugin.Logger.LogInfo($"Team of the week: {spots.Count} cards at {scale:0.00} on FM's pitch {(int)pb.width}×{(int)pb.height}.");
        Lists(spots, names);
    }

    /// <summary>
    /// The newspaper table over FM's list of players: FM's headings and rows in ink on paper, the name
    /// in bold (it opens the player and shows FM's popup), goals as balls and ratings in their colour, a
    /// rule under the headings and between rows. FM's table stays laid out below, unseen and without its
    /// hover spots. Drawn again only when a text or a row's place changes.
    /// </summary>
    private static void Table(VisualElement tile)
    {
        // With no table shown, any drawn table is taken away.
        var table = ListTable(tile);
        if (table == null) { RemoveTable(); return; }
        Rect tb = tile.worldBound, lb = table.worldBound;
        var rows = table.Query().Class("streamed-table__row").Build().ToList();
        var heads = new System.Collections.Generic.List<(Rect, string)>();
        var lines = new System.Collections.Generic.List<Line>();
        // True when x sits inside a row, looking upwards no further than the table.
        bool InRow(VisualElement x) { for (var a = x; a != null && a.Pointer != table.Pointer; a = a.hierarchy.parent) if (a.ClassListContains("streamed-table__row")) return true; return false; }
        Cell CellOf(TextElement t) => new Cell { R = t.worldBound, Size = t.resolvedStyle.fontSize, Fm = t, Text = Bind.Plain(t.text) ?? "" };
        // Headings are the shown, non-blank texts of the table that lie outside every row.
        foreach (var e in table.Query().Build().ToList())
        {
            var t = e.TryCast<TextElement>();
            if (t != null && !InRow(e) && Shown(e, table) && (Bind.Plain(t.text) ?? "").Trim().Length > 0) heads.Add((t.worldBound, Bind.Plain(t.text).Trim()));
        }
        // Sorted left to right so ColOf's index names the column in reading order.
        heads.Sort((a, b) => a.Item1.x.CompareTo(b.Item1.x));
        foreach (var row in rows)
        {
            var rb = row.worldBound;
            // Rows with unresolved height, under 8 px high, or hidden are left out.
            if (float.IsNaN(rb.height) || rb.height < 8f || !Shown(row, table)) continue;
            var line = new Line { R = rb };
            int k = 0;
            foreach (var e in row.Query().Build().ToList())
            {
                var t = e.TryCast<TextElement>();
                if (t == null || (e.name ?? "").StartsWith("jm", StringComparison.Ordinal) || !Shown(e, row) || (Bind.Plain(t.text) ?? "").Trim().Length == 0) continue;
                // The first link in a row is the name and the second the club; later links and
                // other texts fill the five columns in order, and any beyond five are dropped.
                if ((t.text ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0 && (line.Name == null || line.Club == null))
                {
                    if (line.Name == null) line.Name = CellOf(t); else line.Club = CellOf(t);
                }
                else if (k < line.Col.Length) line.Col[k++] = CellOf(t);
            }
            // A row without a name link is not drawn.
            if (line.Name != null) lines.Add(line);
        }
        // The key holds the table's place and size, the headings, and each row's top, name, club
        // and columns; a change in any of them rebuilds the layer.
        var key = $"{(int)lb.x},{(int)lb.y},{(int)lb.width},{(int)lb.height}|" + string.Join(";", heads.Select(h => h.Item2)) + "|"
                  + string.Join(";", lines.Select(l => $"{(int)l.R.y}:{l.Name.Text}/{l.Club?.Text}/" + string.Join("/", l.Col.Select(c => c?.Text))));
        // Unchanged and still on a panel: only the one-off ink check runs.
        if (key == _tKey && _tLayer != null && _tLayer.panel != null) { CheckInk(); return; }
        _tKey = key;
        Drop(TableTargets);
        try { _tLayer?.RemoveFromHierarchy(); } catch (Exception) { }
        _tTable = table;
        // FM's table is faded once and its own opacity kept until ShowTable; rebuilding does not
        // overwrite it with the zero set here.
        if (_tHidden.Item1 == null) { _tHidden = (table, table.style.opacity, true); table.style.opacity = 0f; }
        // Hotspots already ignoring the mouse are passed over, so each is recorded once.
        foreach (var h in table.Query().Class("object-preview-hover-hotspot").Build().ToList())
            if (h.pickingMode != PickingMode.Ignore) { Hotspots.Add((h, h.pickingMode)); h.pickingMode = PickingMode.Ignore; }
        _tLayer = new VisualElement { name = "jm-totw-table", pickingMode = PickingMode.Ignore };
        MessagePaper.Place(_tLayer, lb.x - tb.x, lb.y - tb.y, lb.width, lb.height);
        _tLayer.style.backgroundColor = new Color(0.953f, 0.937f, 0.902f);
        tile.Add(_tLayer);
        // Cleared so the probes point at marks of this drawing; the first dot and thin rule drawn
        // set them.
        _probeDot = _probeRule = null;
        float headBottom = 0f;
        foreach (var (r, text) in heads)
        {
            // Headings go where FM put them, upper-cased in the current culture, 8 px wider to
            // leave room for the longer capitals.
            NewsArticle.T(_tLayer, text.ToUpper(CultureInfo.CurrentCulture), r.x - lb.x, r.y - lb.y, 11f, NInk2, "b", r.width + 8f);
            headBottom = Math.Max(headBottom, r.yMax - lb.y);
        }
        // A heavier rule 2 px under the lowest heading.
        if (heads.Count > 0) Rule(0f, headBottom + 2f, lb.width, 1.2f, NInk);
        foreach (var l in lines)
        {
            // Row middle relative to the layer; texts start about 10 px above it so a 12 to 15 px
            // line sits on it.
            float mid = l.R.center.y - lb.y;
            var name = NewsArticle.T(_tLayer, l.Name.Text, l.Name.R.x - lb.x, mid - 10f, Math.Max(12f, l.Name.Size), NInk, "b", 0f);
            var link = l.Name.Fm.TryCast<SIText>();
            if (link != null)
            {
                name.pickingMode = PickingMode.Position;
                var who = l.Name.Text;
                Hover.OnClick(name, () => FmNav.OpenLink("team of the week " + who, link));
                TableTargets.Add((name, link, 0));
            }
            if (l.Club != null) NewsArticle.T(_tLayer, l.Club.Text, l.Club.R.x - lb.x, mid - 9f, Math.Max(11f, l.Club.Size), NInk2, "", 0f);
            foreach (var c in l.Col)
            {
                if (c == null) continue;
                // Each cell takes the heading's column and width; a cell with no heading keeps its
                // own rect.
                var col = ColOf(c.R.center.x, heads);
                var head = col < 0 ? "" : heads[col].Item2.ToLowerInvariant();
                var r = col < 0 ? c.R : heads[col].Item1;
                // A heading containing "goal" or "tor" makes the cell a row of balls.
                if (head.Contains("goal") || head.Contains("tor")) Goals(c.Text, r, lb, mid);
                else if (Regex.IsMatch(c.Text, @"^\d+[.,]\d+$")) NewsArticle.T(_tLayer, c.Text, r.x - lb.x, mid - 10f, 15f, RatingInk(Dbl(c.Text)), "b", r.width).style.unityTextAlign = TextAnchor.UpperCenter;
                else NewsArticle.T(_tLayer, c.Text, r.x - lb.x, mid - 10f, 14f, NInk, "", r.width).style.unityTextAlign = TextAnchor.UpperCenter;
            }
            // A thin rule along the bottom of each row.
            Rule(0f, l.R.yMax - lb.y, lb.width, 0.8f, NRule);
        }
        _drawnTableAt = Time.unscaledTime;
        if (Logged.Add("table" + lines.Count)) Plugin.Logger.LogInfo($"Team of the week: newspaper table of {lines.Count} rows, {heads.Count} headings.");
    }

    public static void RemoveAll()
    {
        RemoveCards();
        RemoveTable();
    }

    /// <summary>
    /// Click targets of each drawing, kept apart so each can leave the shared MailPopups.Targets
    /// without touching other entries.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>> CardTargets = new System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>>();
    private static readonly System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>> TableTargets = new System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>>();
    private static readonly MailCareers Careers = new MailCareers("Team of the week");

    private static void Drop(System.Collections.Generic.List<System.ValueTuple<VisualElement, SIText, int>> list)
    {
        // Each of this drawing's targets leaves the shared list; the local list is then emptied.
        foreach (var t in list) MailPopups.Targets.Remove(t);
        list.Clear();
    }

    private static SIText LinkOf(Spot sp)
    {
        // The first link text inside the player's spot, or null when there is none.
        return Tree.Find(sp.Ind, x => x.TryCast<SIText>() != null && (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0)?.TryCast<SIText>();
    }

    private static void Lists(System.Collections.Generic.List<Spot> spots, System.Collections.Generic.List<string> names)
    {
        // Entries of full name, anchor element, position and link for players that have a table
        // name and a live anchor.
        var shown = new System.Collections.Generic.List<System.ValueTuple<string, VisualElement, string, SIText>>();
        foreach (var sp in spots)
        {
            var full = names.FirstOrDefault(n => Same(n, sp.Surname)) ?? "";
            var name = Parts.TryGetValue(sp.Ind.Pointer, out var part) && part.Item1 != null && part.Item1.panel != null ? part.Item1 : null;
            var link = Tree.Find(sp.Ind, x => x.TryCast<SIText>() != null && (Tree.Text(x) ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0)?.TryCast<SIText>();
            if (full.Length > 0 && name != null) shown.Add((full, name, sp.Get("player.BestPositionShortString"), link));
        }
        // Called on every pass, even when the cards are unchanged.
        Careers.Tick(shown);
    }

    private static void EndJobs() => Careers.EndAll();

    /// <summary>
    /// Walks the whole hierarchy below e, turning off picking and tooltips at every level.
    /// </summary>
    private static void NoMouse(VisualElement e)
    {
        if (e == null) return;
        e.pickingMode = PickingMode.Ignore;
        e.tooltip = "";
        for (var i = 0; i < e.hierarchy.childCount; i++) NoMouse(e.hierarchy[i]);
    }

    /// <summary>
    /// The first shown award section whose Players part holds a StreamedTable more than 200 px
    /// wide; null otherwise.
    /// </summary>
    private static VisualElement ListTable(VisualElement tile)
    {
        foreach (var name in new[] { "ClubAward", "NationalTeamAward" })
        {
            var sec = Tree.ByName(tile, name);
            if (sec == null || !Shown(sec, tile)) continue;
            var players = Tree.ByName(sec, "Players");
            var t = players == null ? null : Tree.Find(players, x => Tree.TypeName(x) == "StreamedTable");
            if (t != null && !float.IsNaN(t.worldBound.width) && t.worldBound.width > 200f) return t;
        }
        return null;
    }

    private static bool Shown(VisualElement e, VisualElement stop)
    {
        // Walks from e up to stop inclusive; hiding above stop does not count, and a null stop
        // walks to the root.
        for (var a = e; a != null; a = a.hierarchy.parent)
        {
            var r = a.resolvedStyle;
            if (r.display == DisplayStyle.None || r.visibility != Visibility.Visible) return false;
            if (stop != null && a.Pointer == stop.Pointer) break;
        }
        return true;
    }

    private static System.Collections.Generic.List<string> TableNames(VisualElement tile)
    {
        var names = new System.Collections.Generic.List<string>();
        // Takes the first link text of each row; names of one character and repeats are left out.
        foreach (var row in tile.Query().Class("streamed-table__row").Build().ToList())
        {
            var te = Tree.Find(row, x => { var t = x.TryCast<TextElement>(); return t != null && (t.text ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0; })?.TryCast<TextElement>();
            var name = Bind.Plain(te?.text) ?? "";
            if (name.Length > 1 && !names.Contains(name)) names.Add(name);
        }
        return names;
    }

    /// <summary>
    /// Case is ignored; a full name matches when equal to the surname or ending with a space and
    /// the surname, so a surname that is only the tail of the last word does not match.
    /// </summary>
    private static bool Same(string full, string surname)
    {
        if (string.IsNullOrEmpty(surname)) return false;
        full = full.Trim();
        surname = surname.Trim();
        return full.Equals(surname, StringComparison.OrdinalIgnoreCase) || full.EndsWith(" " + surname, StringComparison.OrdinalIgnoreCase);
    }

    private static void KeepHidden(System.Collections.Generic.List<Spot> spots)
    {
        foreach (var sp in spots)
        {
            foreach (var h in sp.Ind.Query().Class("object-preview-hover-hotspot").Build().ToList())
                if (h.pickingMode != PickingMode.Ignore) { PitchHotspots.Add((h, h.pickingMode)); h.pickingMode = PickingMode.Ignore; }
            // The original opacity is stored once per element, so later passes do not store the
            // zero set here.
            if (!Hidden.Any(h => h.Item1.Pointer == sp.Ind.Pointer)) Hidden.Add((sp.Ind, sp.Ind.style.opacity));
            // Opacity is set to 0 unless a plain value of about zero is already set there.
            if (!(sp.Ind.style.opacity.keyword == StyleKeyword.Undefined && !(sp.Ind.style.opacity.value > 0.001f))) sp.Ind.style.opacity = 0f;
        }
    }

    private static void RemoveCards()
    {
        Drop(CardTargets);
        // Only hotspots still ignoring the mouse are restored, so a mode changed since then is
        // kept.
        foreach (var h in PitchHotspots) { try { if (h.Item1.pickingMode == PickingMode.Ignore) h.Item1.pickingMode = h.Item2; } catch (Exception) { } }
        PitchHotspots.Clear();
        EndJobs();
        foreach (var h in Hidden)
        {
            // The stored opacity goes back only while the element still has the zero set by
            // KeepHidden.
            try { if (h.Item1.style.opacity.keyword == StyleKeyword.Undefined && h.Item1.style.opacity.value < 0.001f) h.Item1.style.opacity = h.Item2; } catch (Exception) { }
        }
        Hidden.Clear();
        try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
        _layer = null;
        _pitch = null;
        _key = "";
        _drawnAt = 0f;
        _spotKeys = new System.Collections.Generic.List<string>();
    }

    /// <summary>A column is found by where its heading is, and failing that by the nearest heading.</summary>
    private static int ColOf(float x, System.Collections.Generic.List<(Rect, string)> heads)
    {
        // With heads at 100–130 and 200–240, x 115 lies in the first; x 170 is 55 from 115 and 50
        // from 220, so it gets column 1; no heads gives −1.
        int col = -1; float best = float.MaxValue;
        for (int i = 0; i < heads.Count; i++)
        {
            var r = heads[i].Item1;
            if (x >= r.x - 2 && x <= r.xMax + 2) return i;
            var d = Math.Abs(x - r.center.x);
            if (d < best) { best = d; col = i; }
        }
        return col;
    }

    /// <summary>A goal cell: no goals shows a dash, up to five goals are that many balls, and more than five are one ball and a count.</summary>
    private static void Goals(string text, Rect col, Rect lb, float mid)
    {
        // Unparsable text counts as 0 and shows the dash.
        var n = Int(text);
        var cx = col.center.x - lb.x;
        if (n <= 0) { NewsArticle.T(_tLayer, "–", col.x - lb.x, mid - 10f, 15f, NInk2, "", col.width).style.unityTextAlign = TextAnchor.UpperCenter; return; }
        var show = Math.Min(n, 5);
        var cap = n > 5;
        if (cap) show = 1;
        // The circles run down the cell's middle line and the count reads on after them.
        const float d = 8f, gap = 4f;
        // Three goals are 3×8 + 2×4 = 32 px wide; seven goals are one ball plus 26 px for the
        // count, 34 px.
        var totalW = show * d + (show - 1) * gap + (cap ? 26f : 0f);
        var left = cx - totalW / 2f;
        for (int i = 0; i < show; i++)
        {
            var dot = new VisualElement() { name = "jm-totw-dot", pickingMode = PickingMode.Ignore };
            MessagePaper.Place(dot, left + i * (d + gap), mid - d / 2f, d, d);
            Ink(dot, Disc(), NInk);
            _tLayer.Add(dot);
            _probeDot ??= dot;
        }
        // The count starts 3 px after the single ball.
        if (cap) NewsArticle.T(_tLayer, "×" + n, left + d + 3f, mid - 9f, 14f, NInk, "b", 30f);
    }

    /// <summary>The colour a rating is written in.</summary>
    private static Color RatingInk(double r)
    {
        // Bands from the top: 9 and over, 8, 7.5, 7, then anything above 0; 0 or less, which
        // includes unparsed text, stays in plain ink.
        if (r >= 9) return new Color(0.12f, 0.42f, 0.23f);
        if (r >= 8) return new Color(0.20f, 0.47f, 0.25f);
        if (r >= 7.5) return new Color(0.42f, 0.43f, 0.10f);
        if (r >= 7) return new Color(0.60f, 0.42f, 0.10f);
        return r > 0 ? new Color(0.64f, 0.20f, 0.12f) : NInk;
    }

    /// <summary>A rule in the colour given, drawn into the table's layer.</summary>
    private static void Rule(float x, float y, float w, float h, Color c)
    {
        var r = new VisualElement() { name = "jm-totw-rule", pickingMode = PickingMode.Ignore };
        MessagePaper.Place(r, x, y, w, h);
        Ink(r, White(), c);
        _tLayer.Add(r);
        // Rules thinner than 1.5 px are row rules; the first of them becomes the one CheckInk
        // logs.
        if (h < 1.5f) _probeRule ??= r;
    }

    /// <summary>The mark's picture goes in the element's own background image, stretched over it and tinted with the colour given.</summary>
    private static void Ink(VisualElement e, Texture2D tex, Color c)
    {
        e.style.backgroundImage = new StyleBackground(tex);
        e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100f), Length.Percent(100f)));
        e.style.unityBackgroundImageTintColor = c;
    }

    private static Texture2D White()
    {
        // A 2×2 opaque white texture built once; HideAndDontSave keeps Unity from unloading it
        // with a scene or saving it.
        if (_white != null) return _white;
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.filterMode = FilterMode.Bilinear;
        _white = tex;
        var px = new Color32[4];
        for (int i = 0; i < 4; i++) px[i] = new Color32(255, 255, 255, 255);
        _white.SetPixels32(px);
        _white.Apply(false, false);
        return _white;
    }

    private static Texture2D Disc()
    {
        if (_disc != null) return _disc;
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        tex.filterMode = FilterMode.Bilinear;
        _disc = tex;
        var px = new Color32[32 * 32];
        // Centre 15.5 lies between the middle pixels; alpha is full up to 14.5 px from it and
        // fades to none at 15.5, which smooths the edge, and corners (about 21.9 px away) stay
        // clear.
        const float c = 15.5f, radius = 15f;
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                var dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                var a = (byte)(Mathf.Clamp01(radius - dist + 0.5f) * 255f);
                px[y * 32 + x] = new Color32(255, 255, 255, a);
            }
        }
        _disc.SetPixels32(px);
        _disc.Apply(false, false);
        return _disc;
    }

    private static void CheckInk()
    {
        // Describes an element's size, place, tint, background, effective opacity (the product
        // over all ancestors), display and picture.
        string State(VisualElement e)
        {
            if (e == null) return "none";
            if (e.panel == null) return "gone";
            var st = e.resolvedStyle; var r = e.worldBound; float op = 1;
            for (var a = e; a != null; a = a.hierarchy.parent) op *= a.resolvedStyle.opacity;
            return $"{(int)r.width}×{r.height:0.#} at {(int)r.x},{(int)r.y}, tint #{ColorUtility.ToHtmlStringRGBA(st.unityBackgroundImageTintColor)}, " +
                   $"bg #{ColorUtility.ToHtmlStringRGBA(st.backgroundColor)}, opacity {op:0.##}, {st.display}/{st.visibility}, picture {(st.backgroundImage.texture != null ? "yes" : "no")}";
        }
        // Logged once, and no sooner than 1.5 s after the table was built, so layout has settled.
        if (_drawnTableAt > 0 && Time.unscaledTime - _drawnTableAt >= 1.5f && Logged.Add("inkcheck"))
            Plugin.Logger.LogInfo($"Team of the week: newspaper table ink – rule {State(_probeRule)}; goal dot {State(_probeDot)}.");
    }

    private static void ShowTable()
    {
        // Hotspots are restored only while still ignoring the mouse, as on the pitch.
        foreach (var h in Hotspots) { try { if (h.Item1.pickingMode == PickingMode.Ignore) h.Item1.pickingMode = h.Item2; } catch (Exception) { } }
        Hotspots.Clear();
        var (table, o, hidden) = _tHidden;
        if (table != null && hidden)
        {
            // Opacity is restored only while it still holds the zero set by Table.
            try { if (table.style.opacity.keyword == StyleKeyword.Undefined && table.style.opacity.value < 0.001f) table.style.opacity = o; }
            catch (Exception) { }
        }
        // Cleared so the next table drawn fades FM's table again.
        _tHidden = default;
    }

    private static void RemoveTable()
    {
        // Targets go first, then FM's table returns, then the layer goes; the empty key makes the
        // next pass rebuild.
        Drop(TableTargets);
        ShowTable();
        try { _tLayer?.RemoveFromHierarchy(); } catch (Exception) { }
        _tLayer = null; _tTable = null; _tKey = "";
    }

    private static int Int(string v)
    {
        // Dots, commas and spaces are taken out before the first signed integer is read, so
        // "1,234" gives 1234; empty text or a number beyond int range gives 0.
        var m = Regex.Match((v ?? "").Replace(".", "").Replace(",", "").Replace(" ", ""), @"-?\d+");
        return m.Success && int.TryParse(m.Value, out var n) ? n : 0;
    }

    /// <summary>A rating or an average is a decimal, and some languages write it with a comma.</summary>
    private static double Dbl(string v)
    {
        // "7,35" becomes 7.35 and is parsed in the invariant culture; text without a number gives
        // 0.
        var m = Regex.Match((v ?? "").Replace(',', '.'), @"-?\d+(\.\d+)?");
        return m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>
    /// Bound value paths probed in every spot; values are looked up by path, so their order does
    /// not matter.
    /// </summary>
    private static readonly string[] Paths =
    {
        "player.UniqueId", "player.Nation.UniqueId", "player.SquadNumberBlankIfInvalid", "player.BestPositionShortString",
        "player.SeasonStatsCombinedRow.Appearances", "player.SeasonStatsCombinedRow.Goals",
        "player.SeasonStatsCombinedRow.AverageRating", "player.SeasonStatsCombinedRow.CleanSheets",
        "player.TotalCareerClubAppearances", "player.TotalCareerClubGoals", "player.TotalCareerLeagueCleanSheets",
        "player.TotalCareerLeagueAssists", "player.TotalCareerLeaguePlayerOfTheMatchAwards",
        "player.PlayerCareerClubCount", "game.GameName"
    };

    /// <summary>
    /// Per-spot parts of the last pitch key, emptied by RemoveCards.
    /// </summary>
    private static System.Collections.Generic.List<string> _spotKeys = new System.Collections.Generic.List<string>();

    /// <summary>
    /// A player's spot on the pitch with its centre, surname and probed values; Get gives an empty
    /// string for a path not read.
    /// </summary>
    private sealed class Spot { public VisualElement Ind; public Vector2 Center; public string Surname = ""; public readonly Dictionary<string, string> V = new(); public string Get(string p) => V.TryGetValue(p, out var s) ? s : ""; }

    /// <summary>
    /// A text of one table row, with its world rect, font size and FM's element, which is kept to
    /// open the player.
    /// </summary>
    private sealed class Cell
    {
        public Rect R;
        public float Size;
        public TextElement Fm;
        public string Text = "";
    }

    /// <summary>
    /// One table row: its rect, the name and club links, and up to five other cells in the order
    /// they appear.
    /// </summary>
    private sealed class Line
    {
        public Rect R;
        public Cell Name;
        public Cell Club;
        public readonly Cell[] Col = new Cell[5];
    }
}
