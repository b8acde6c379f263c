using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using FM.Lattice;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

using SI;
using SI.Bindable;

internal static partial class HoverCard
{
    /// <summary>
    /// Ends a pending kick: while FM's popup still shows, the hotspot is held for 0.8 s; after that the hotspot's
    /// display goes back to FM.
    /// </summary>
    private static void KickStep()
    {
        // Deconstructs the pending kick; null means nothing to do.
        if (_kick is not var (hot, po, since, follow)) return; // no kick pending

        // True when the popup is gone or hidden – nothing to hold then.
        var ours = po is null || po.panel is null || !Shown.Visible(po);

        // The hold applies only while FM's popup is visible. A closed or hidden popup ends the
        // kick at once.
        if (!ours && Time.unscaledTime - since < 0.8f)
            return; // hold shortly – don't interrupt an opening

        // Expired: the hotspot's display back to FM.
        try
        {
            // StyleKeyword.Null drops our inline display, so the stylesheet and FM decide again.
            if (hot is not null && hot.panel is not null)
                hot.style.display = StyleKeyword.Null;
        }
        catch (Exception) { /* element is reloaded – nothing left to do */ }

        if (!ours && Logged.Add("kickopen") && Logged.Count < 80)
            Plugin.Logger.LogInfo("Popup: FM kept its popup open without the hotspot – hotspot back after 0.8 s.");
        // Cleared even if the restore threw, so a kick never runs twice.
        _kick = null;
    }

    // Mouse off the card: stops a preload, settling or waiting reopen for this tooltip and closes FM's tooltip.
    public static void Hide(VisualElement tpl)
    {
        // _pre before _reopen: a running preload for this tooltip stops first.
        var tip = TipIn(tpl);
        // Compared by native pointer because two managed wrappers can stand for one element.
        if (_pre is not null && tip is not null && _pre.Tip.Pointer == tip.Pointer)
        {
            _pre.Open = false;              // click, hole or settling may not pick it up anymore
            EndPreload("hide", false);
        }

        if (_settle is not null && _settle.Tpl == tpl)
            EndSettle("hide");
        var cancel = Man(tip);
        if (_reopen is var (rv, _, _, vp) && cancel is not null && rv.Pointer == cancel.Pointer)
        {
            _reopen = null;
            RestoreVeil(vp);
        }

        try
        {
            if (cancel is not null)
                Tooltip.TooltipManipulator.HideTooltip(cancel);
        }
        catch (Exception)
        {
            /* the tooltip was rebuilt – nothing to close */
        }
    }

    // Mouse on the card: joins a running preload, else opens FM's tooltip and starts settling.
    public static void Reveal(VisualElement tpl, string who)
    {
        var tip = TipIn(tpl);
        var man = Man(tip);
        if (tip is null || man is null) return;

        // Same tooltip still preloading: it opens when its order comes in.
        if (_pre is not null && _pre.Tip.Pointer == tip.Pointer)
        {
            // Open false means Hide closed it in between; coming back parks the preload.
            if (!_pre.Open)
            {
                // Reopen after a click release: the hold again.
                _pre.Parked = true;
            }
            _pre.Open = true;
            return;
        }

        // Already open, not veiled and nothing waiting: keep as it is.
        if (!_veiled && _reopen is null && IsOpen(tpl)
            && (_settle is null || (_settle.Tpl == tpl && _settle.Visible))) return;

        if (_pre is not null)
            EndPreload("mouse", false); // preloading for someone else: stop it
        if (_reopen is var (_, otpl, _, ovp) && otpl != tpl)
        {
            _reopen = null; // still waiting for someone else: wait over, other goes
            RestoreVeil(ovp);
        }

        if (_settle is not null && _settle.Tpl != tpl)
            EndSettle("another name");
        if (_reopen is var (_, curtpl, _, _) && curtpl == tpl)
            return; // waiting for it already: the next order catches it
        // A tooltip FM has never shown is preloaded silently for up to 1.5 s instead of opened
        // directly.
        if (!EverShown.Contains(tip.Pointer))
        {
            // Never shown yet: preload in silence first.
            Preload(tpl, null, who + " (mouse)", 1.5f, true);
            return;
        }

        if (_settle is not null && _settle.Tpl == tpl) return; // already in settling: deadline stands
        try
        {
            Tooltip.TooltipManipulator.ShowTooltip(man);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogInfo("Popup: FM's ShowTooltip failed – " + e.Message);
        }

        Hurry(man, tip, who);
        StartSettle(tpl, null);
    }

    // --- fantasy-draft grid ---

    /// <summary>The scalable grid element at or up to five levels above the given grid.</summary>
    private static VisualElement? Scalable(VisualElement grid)
    {
        var depth = 0;
        // Checks the grid itself and its four nearest ancestors, five elements in all.
        for (var cur = grid; cur is not null && depth < 5; cur = cur.hierarchy.parent, depth++)
        {
            if (Tree.TypeName(cur).IndexOf("ScalableBindableGridLayoutElement", StringComparison.Ordinal) >= 0)
                return cur;
        }

        return null;
    }

    /// <summary>The other grid in the same parent – FM's normal and fantasy-draft grids sit side by side.</summary>
    private static VisualElement? Sibling(VisualElement e)
    {
        var up = e.hierarchy.parent;
        for (var i = 0; up is not null && i < up.hierarchy.childCount; i++)
        {
            var s = up.hierarchy[i];
            if (s.Pointer != e.Pointer && Tree.TypeName(s).IndexOf("GridLayoutElement", StringComparison.Ordinal) >= 0)
                return s;
        }

        return null;
    }

    /// <summary>Takes out FM's fantasy-draft grid when it shows next to the normal grid.</summary>
    private static void NoFantasy(VisualElement grid)
    {
        var scalable = Scalable(grid);
        if (scalable is null || scalable.name == FantasyGrid) return;

        var other = Sibling(scalable);
        if (other is null || other.name != FantasyGrid) return;

        // Already taken out once: it is only hidden again if FM displayed it, and not added twice.
        if (NoFantasyGrids.Any(g => g.Pointer == other.Pointer))
        {
            if (other.resolvedStyle.display != DisplayStyle.None)
            {
                other.style.display = DisplayStyle.None;
                if (Logged.Add("fantasyagain") && Logged.Count < 80)
                    Plugin.Logger.LogInfo("Popup: FM showed its fantasy-draft grid again – taken out again.");
            }

            return;
        }

        // First hide only while the grid is displayed and its scalable partner is visible.
        if (other.resolvedStyle.display == DisplayStyle.None || !Shown.Visible(scalable)) return;

        other.style.display = DisplayStyle.None;
        NoFantasyGrids.Add(other);
        if (Logged.Add("fantasy") && Logged.Count < 80)
            Plugin.Logger.LogInfo("Popup: FM showed its normal and its fantasy-draft grid at once (switch without an answer) – fantasy grid taken out.");
    }

    /// <summary>Gives the hidden fantasy-draft grids back to FM (all, or those whose partner grid is no longer tracked).</summary>
    private static void GiveFantasyBack(bool all = false)
    {
        // Backwards because entries are removed while looping.
        for (var i = NoFantasyGrids.Count - 1; i >= 0; i--)
        {
            var grid = NoFantasyGrids[i];
            var gone = grid is null || grid.panel is null;
            if (!all && !gone)
            {
                var sib = Sibling(grid!);
                if (sib is not null && sib.panel is not null && Grids.Any(g => g.Pointer == sib.Pointer))
                    continue; // partner grid still tracked: stays hidden
            }

            try
            {
                // Reset only while the inline value is still the None we set. A display FM wrote
                // itself is left alone.
                if (!gone && grid!.style.display.keyword == StyleKeyword.Undefined
                          && grid.style.display.value == DisplayStyle.None)
                    grid.style.display = StyleKeyword.Null;
            }
            catch (Exception)
            {
            }

            // The entry goes even when the element is gone or the reset threw.
            NoFantasyGrids.RemoveAt(i);
        }
    }

    // --- loading ---

    /// <summary>
    /// FM has not sent the player yet: fades its popup and shows a loading box over it; after 10 s gives up and
    /// leaves FM's popup as it is.
    /// </summary>
    private static void Loading(VisualElement grid, VisualElement holder, VisualElement? box, Data d)
    {
        var now = Time.unscaledTime;
        // The 10 s count from the first time this grid was seen loading.
        if (!LoadingSince.TryGetValue(grid.Pointer, out var since))
            LoadingSince[grid.Pointer] = since = now;

        if (now - since > 10f)
        {
            // With no box there is nothing to undo, only the log.
            if (box is not null)
            {
                CloseHole();
                box.RemoveFromHierarchy();
                Popups.Remove(grid.Pointer);
                Unfade(grid);
                Keys.Remove(grid.Pointer);
            }

            // One log per grid, and none once 80 keys are recorded.
            if (Logged.Add("loadgiveup" + grid.Pointer) && Logged.Count < 80)
                Plugin.Logger.LogInfo($"Popup: FM sent no player after 10 s (name '{d.Name}', {d.Attributes} attributes) – FM's popup shown as it is.");
            return;
        }

        // One of the plugin's own popups that FM leaves empty is closed and opened again (see Own).
        Kick(grid, now - since);

        // A finished card in the way: out, the loading box takes its place.
        if (box is not null && !box.ClassListContains("jm-hp--loading"))
        {
            CloseHole();
            box.RemoveFromHierarchy();
            Popups.Remove(grid.Pointer);
            box = null;
        }

        Keys.Remove(grid.Pointer);
        Fade(grid);
        if (box is null)
        {
            box = new VisualElement { name = BoxName };
            box.AddToClassList("jm-hp");
            box.AddToClassList("jm-hp--loading");
            box.style.position = Position.Absolute;
            // Ignored picking lets the mouse reach FM's elements under the box.
            box.pickingMode = PickingMode.Ignore;
            var label = new Label(Loc.T("Spieler wird geladen …", "Loading player …"));
            label.AddToClassList("jm-hp__loading");
            box.Add(label);
            holder.hierarchy.Add(box);
        }

        Size(box, grid);
    }

    /// <summary>
    /// FM's own parts beside the grid that stick out of our box are faded with the grid (Unfade gives them back
    /// with it); looked at twice a second per grid.
    /// </summary>
    private static void LeftOvers(VisualElement grid, VisualElement box)
    {
        var now = Time.unscaledTime;
        if (LeftOverAt.TryGetValue(grid.Pointer, out var at) && now < at) return;
        LeftOverAt[grid.Pointer] = now + 0.5f;
        var screen = grid.hierarchy.parent;
        var r = box.worldBound;
        if (screen is null || float.IsNaN(r.width) || r.width < 1f) return;
        if (!FadedParts.TryGetValue(grid.Pointer, out var parts)) FadedParts[grid.Pointer] = parts = new List<VisualElement>();
        for (var i = 0; i < screen.hierarchy.childCount; i++)
        {
            var e = screen.hierarchy[i];
            // The grid, our own elements and parts already faded are passed over.
            if (e.Pointer == grid.Pointer || (e.name ?? "").StartsWith("jm-", StringComparison.Ordinal) || parts.Any(p => p.Pointer == e.Pointer)) continue;
            var w = e.worldBound;
            // Hidden parts and parts within the box (to a pixel) stick out nowhere.
            if (!Shown.Visible(e) || (w.xMin >= r.xMin - 1f && w.yMin >= r.yMin - 1f && w.xMax <= r.xMax + 1f && w.yMax <= r.yMax + 1f)) continue;
            Fade(e);
            parts.Add(e);
            if (Logged.Add("leftover" + e.name) && Logged.Count < 80)
                Plugin.Logger.LogInfo($"Popup: FM's #{e.name} ({Tree.TypeName(e)}) stuck out of the card – faded with FM's grid.");
        }
    }

    /// <summary>Lays the box exactly over the grid (only touches values that moved by more than half a pixel).</summary>
    private static void Size(VisualElement box, VisualElement grid)
    {
        var r = grid.layout;
        // NaN or under 1 px means the grid is not laid out yet, so the box keeps its last values.
        if (float.IsNaN(r.width) || r.width < 1f) return;

        if (Math.Abs(box.style.left.value.value - r.x) > 0.5f) box.style.left = r.x;
        if (Math.Abs(box.style.top.value.value - r.y) > 0.5f) box.style.top = r.y;
        if (Math.Abs(box.style.width.value.value - r.width) > 0.5f) box.style.width = r.width;
        if (Math.Abs(box.style.height.value.value - r.height) > 0.5f) box.style.height = r.height;
    }

    /// <summary>Makes FM's grid invisible, remembering its own opacity once.</summary>
    private static void Fade(VisualElement grid)
    {
        // Already faded: only re-zero the opacity. Recording again would save 0 and Unfade could
        // not bring the grid back.
        if (Faded.Any(f => f.el.Pointer == grid.Pointer))
        {
            if (grid.style.opacity.value != 0f) grid.style.opacity = 0f;
            return;
        }

        Faded.Add((grid, grid.style.opacity));
        grid.style.opacity = 0f;
        if (grid.style.visibility.keyword == StyleKeyword.Undefined && grid.style.visibility.value == Visibility.Hidden)
            grid.style.visibility = StyleKeyword.Null;
    }

    /// <summary>Gives FM's grid (and the parts faded with it) its own opacity back.</summary>
    private static void Unfade(VisualElement grid)
    {
        // Parts faded with this grid are unfaded first; the entry is removed before the recursion.
        if (FadedParts.TryGetValue(grid.Pointer, out var parts))
        {
            FadedParts.Remove(grid.Pointer);
            foreach (var part in parts)
                Unfade(part);
        }

        for (var i = Faded.Count - 1; i >= 0; i--)
        {
            if (Faded[i].el.Pointer == grid.Pointer)
            {
                grid.style.opacity = Faded[i].was;
                Faded.RemoveAt(i);
            }
        }
    }

    // --- hole ---

    private static void UpdateHole()
    {
        // First the popup under the mouse – then the card under the mouse inside it.
        Popup? under = null;
        Link? card = null;
        var sp = default(Vector2);
        foreach (var p in Popups.Values)
        {
            // Only a visible box in a panel counts. The first box containing the mouse wins, and
            // only its cards are searched.
            if (p.Box is not { } bx || bx.panel is null || !Shown.Visible(bx)) continue;
            if (!MouseInput.InPanel(bx, out sp) || !bx.worldBound.Contains(sp)) continue;

            under = p;
            card = p.Links.FirstOrDefault(l => l.Ours.panel is not null && l.Ours.worldBound.width > 0f
                                               && l.Ours.worldBound.Contains(sp));
            break;
        }

        // Compared by reference: a different card, or none, closes the current hole before any new
        // one opens. The return leaves Keep for the next pass.
        if (!ReferenceEquals(card, _hole))
        {
            CloseHole();
            if (card is not null) OpenHole(under!, card, sp);
            return;
        }

        // The hole is kept on the same link even when no FM element or tile was found, so OpenHole
        // is not retried every pass for that card.
        if (_hole is null || _holeFm is null || _holeFm.panel is null) return;
        Keep(sp);
    }

    /// <summary>Opens FM's tooltip on our card (once) and lifts its tile out of the floating area.</summary>
    private static void OpenHole(Popup popup, Link link, Vector2 mouse)
    {
        _holeIn = popup;
        _hole = link;
        _holeTries = 0;
        _holeSince = Time.unscaledTime;

        _holeFm = link.Fm();
        // Missing, detached or zero-width FM element: logged once per What. _hole stays set, so
        // UpdateHole does not reopen it while the mouse stays on this card.
        if (_holeFm is null || _holeFm.panel is null || _holeFm.worldBound.width <= 0f)
        {
            if (HoleLogged.Add("none" + link.What))
                Plugin.Logger.LogInfo("Popup: no FM element found for '" + link.What + "' – FM shows nothing there on hover.");
            _holeFm = null;
            return;
        }

        _holeTile = TileOf(_holeFm, popup.Grid, popup.Box);
        if (_holeTile is null)
        {
            _holeFm = null;
            return;
        }

        Align(mouse);
        // Step 1 is set only after the tile was found and aligned.
        _holeStep = 1;
    }

    /// <summary>
    /// Places FM's element inside our card, near the mouse. Example: card x 100–300, FM width 80,
    /// mouse x 290. Then 290 − 40 = 250, clamped to [100, 220], gives 220, so FM's element ends
    /// flush at 300. When FM's element is as wide as the card or wider, it starts at the card's
    /// left edge. When it is as tall or taller, it is centred vertically on the card.
    /// </summary>
    private static void Align(Vector2 mouse)
    {
        var ours = _hole!.Ours.worldBound;
        var fm = _holeFm!.worldBound;
        var w = fm.width;
        var h = fm.height;
        var cx = w >= ours.width - 1f ? ours.xMin : Math.Clamp(mouse.x - w / 2f, ours.xMin, Math.Max(ours.xMin, ours.xMax - w));
        var cy = h >= ours.height - 1f ? ours.center.y - h / 2f : Math.Clamp(mouse.y - h / 2f, ours.yMin, Math.Max(ours.yMin, ours.yMax - h));
        var dx = cx - fm.xMin;
        var dy = cy - fm.yMin;
        // Below half a pixel nothing is written, so the translate is not rewritten on every pass.
        if (Math.Abs(dx) < 0.5f && Math.Abs(dy) < 0.5f) return;

        // Translate works in the tile's own units, not world units. Example: world width 150 and
        // layout width 100 give sx 1.5, so a 30 px world offset becomes a 20 translate. A
        // near-zero or missing scale falls back to 1 rather than dividing by it.
        var sx = _holeTile!.layout.width > 0f ? _holeTile.worldBound.width / _holeTile.layout.width : 1f;
        if (sx <= 0.01f) sx = 1f;
        Shift(_holeTile!, dx / sx, dy / sx);
    }

    /// <summary>
    /// Keeps an open hole under the mouse. Its first pass lets the mouse through our box to FM's element (CloseHole
    /// turns picking back on) and counts FM's floating layer; then FM's element follows the mouse. FM's tooltip
    /// coming up (the layer gains a child) is logged once per part; an element that stays off the mouse for 10
    /// passes in a row is left where it is.
    /// </summary>
    private static void Keep(Vector2 mouse)
    {
        if (_holeStep == 1)
        {
            if (_holeIn?.Box is { } box) box.pickingMode = PickingMode.Ignore;
            _floatingBefore = Floating(_holeFm!)?.hierarchy.childCount ?? -1;
            _holeStep = 2;
        }

        if (_holeStep != 2) return;
        _holeTries = _holeFm!.worldBound.Contains(mouse) ? 0 : _holeTries + 1;
        if (_holeTries > 10)
        {
            _holeStep = 3;
            if (HoleLogged.Add("off" + _hole!.What))
                Plugin.Logger.LogInfo("Popup: FM's element for '" + _hole.What + "' does not come under the mouse – left where it is.");
            return;
        }

        Align(mouse);
        var layer = Floating(_holeFm);
        if (_floatingBefore >= 0 && layer is not null && layer.hierarchy.childCount > _floatingBefore && HoleLogged.Add("tip" + _hole!.What))
            Plugin.Logger.LogInfo($"Popup: FM's tooltip for '{_hole.What}' under the card after {Time.unscaledTime - _holeSince:0.0} s.");
    }

    /// <summary>Moves a tile by a panel offset (translate – additive on whatever FM has on it).</summary>
    private static void Shift(VisualElement tile, float dx, float dy)
    {
        // Only the first shift records the tile's translate. Later shifts must not overwrite it,
        // or CloseHole would restore a value we wrote ourselves.
        if (!Moved.Any(m => m.el.Pointer == tile.Pointer)) Moved.Add((tile, tile.style.translate));
        var t = tile.style.translate.value; // the field is a copy – write back
        var nx = t.x.value + dx;
        var ny = t.y.value + dy;
        tile.style.translate = new Translate(new Length(nx, LengthUnit.Pixel), new Length(ny, LengthUnit.Pixel));
    }

    private static void CloseHole()
    {
        // Every recorded tile gets its original translate back. Tiles no longer in a panel are
        // skipped, and a throwing element does not stop the rest.
        foreach (var (el, was) in Moved) // everything back – FM with us alone
        {
            try
            {
                if (el.panel is not null) el.style.translate = was;
            }
            catch (Exception)
            {
            }
        }

        Moved.Clear();

        // Picking back on for the box
        try
        {
            if (_holeIn?.Box?.panel is not null) _holeIn.Box.pickingMode = PickingMode.Position;
        }
        catch (Exception)
        {
        }

        _holeIn = null;
        _hole = null;
        _holeTile = null;
        _holeFm = null;
        _holeStep = 0;
        // -1 means nothing is recorded for the floating area.
        _floatingBefore = -1;
    }

    /// <summary>The first tile on the way from that element up to the grid (by structural identity, not world rect).</summary>
    private static VisualElement? TileOf(VisualElement e, VisualElement grid, VisualElement? box)
    {
        VisualElement? last = null;
        // Walks up from e. last keeps the innermost si-tile on the way, and null is returned when
        // the grid is not an ancestor.
        for (var cur = e; cur is not null; cur = cur.hierarchy.parent)
        {
            if (cur.Pointer == grid.Pointer)
            {
                // Our box sits inside this tile: moving the tile would move our own popup too
                if (last is not null && box is not null && Within(box, last))
                {
                    if (HoleLogged.Add("boxtile"))
                        Plugin.Logger.LogInfo("Popup: FM's tile #" + last.name + " contains the own box – not moved.");
                    return null;
                }

                return last;
            }

            if (last is null && cur.ClassListContains("si-tile")) last = cur;
        }

        return null;
    }

    private static bool Within(VisualElement e, VisualElement root)
    {
        if (e is null || root is null) return false;
        // Also true when e is root itself.
        for (var cur = e; cur is not null; cur = cur.hierarchy.parent)
            if (cur.Pointer == root.Pointer)
                return true;
        return false;
    }

    private static VisualElement? Floating(VisualElement e)
    {
        for (var cur = e; cur is not null; cur = cur.hierarchy.parent)
            if (cur.name == "floating-element-root")
                return cur;
        return null;
    }

    // --- HUD helpers ---

    private static VisualElement Row(string cls)
    {
        // HUD parts ignore picking, so they never take the mouse from the card beneath.
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.AddToClassList(cls);
        e.style.flexDirection = FlexDirection.Row;
        return e;
    }

    private static VisualElement Col(string cls)
    {
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.AddToClassList(cls);
        return e;
    }

    private static Label Lbl(string text, string cls)
    {
        var l = new Label(text) { pickingMode = PickingMode.Ignore };
        l.AddToClassList(cls);
        return l;
    }

    // --- state ---

    private static readonly HashSet<nint> Hosts = new HashSet<nint>();
    private static readonly List<VisualElement> Grids = new List<VisualElement>();
    private static readonly Dictionary<nint, string> Keys = new Dictionary<nint, string>();
    private static readonly List<(VisualElement el, StyleFloat was)> Faded = new List<(VisualElement el, StyleFloat was)>();
    private static readonly HashSet<string> Logged = new HashSet<string>();

    private static readonly string[] ProbePaths =
    {
        "person.UniqueId",
        "person.Nation.UniqueId",
        "person.Club.UniqueId",
        "person.BestRole.Name",
        "person.BestRole",
        "person.BestOOPRole.Name",
        "person.BestOOPRole",
        "person.Footedness.LeftFootedness",
        "person.Footedness.LeftFootednessString",
        "person.Footedness.RightFootedness",
        "person.Footedness.RightFootednessString",
        "person.TotalCareerClubAppearances",
        "person.TotalCareerLeagueAppearances",
        "person.TotalCareerClubGoals",
        "person.TotalCareerLeagueGoals",
        "person.TotalCareerLeagueAssists",
        "person.TotalCareerLeagueCleanSheets",
        "person.IsCaptain",
        "person.IsViceCaptain",
        "person.Club.MainTeam.Captain.UniqueId",
        "person.Club.MainTeam.ViceCaptain.UniqueId",
        "person.Club.Division.PlayerTopStats.ShortString",
        "person.Club.Division.PlayerTopStats.Player.UniqueId",
        "person.Club.MainTeam.TopGoalscorerPlayer.StatValue",
        "person.Club.MainTeam.TopGoalscorerPlayer.Player.UniqueId",
        "person.Club.MainTeam.MostAssistsPlayer.StatValue",
        "person.Club.MainTeam.MostAssistsPlayer.Player.UniqueId",
        "person.Club.MainTeam.HighestAverageRatingPlayer.StatValue",
        "person.Club.MainTeam.HighestAverageRatingPlayer.Player.UniqueId",
        "person.ConditionString",
        "person.SharpnessStatusDescription",
        "person.PlayerTraining.TrainingRating",
        "person.ActivePromisesCount",
        "person.HumanActivePromisesCount",
        "person.CareerMilestonesSummary.MostSignificantMilestoneString",
        "person.TotalCareerLeaguePlayerOfTheMatchAwards",
        "person.PlayerCareerClubCount",
        "person.BestPositionShortString",
        "game.GameName",
    };

    /// <summary>
    /// Keyed by the grid's native pointer.
    /// </summary>
    private static readonly Dictionary<nint, Popup> Popups = new Dictionary<nint, Popup>();
    private static readonly HashSet<string> StarLogged = new HashSet<string>();
    private static readonly HashSet<string> ListsDone = new HashSet<string>();
    private static readonly Dictionary<string, List<string>> TraitCache = new Dictionary<string, List<string>>();
    private static readonly Dictionary<string, string> LastTraining = new Dictionary<string, string>();
    private static readonly Dictionary<string, string> TrainingBefore = new Dictionary<string, string>();
    private static readonly HashSet<string> PitchLogged = new HashSet<string>();
    private static readonly List<VisualElement> NoFantasyGrids = new List<VisualElement>();
    private static readonly Dictionary<nint, float> LoadingSince = new Dictionary<nint, float>();
    private static readonly Dictionary<nint, float> NameAt = new Dictionary<nint, float>();
    private static readonly List<(Tooltip tip, VisualElement hotspot)> OwnTips = new List<(Tooltip, VisualElement)>();
    private static readonly Dictionary<nint, int> Kicks = new Dictionary<nint, int>();
    private static readonly HashSet<nint> EverShown = new HashSet<nint>();
    private static readonly Dictionary<nint, float> LeftOverAt = new Dictionary<nint, float>();
    private static readonly Dictionary<nint, List<VisualElement>> FadedParts = new Dictionary<nint, List<VisualElement>>();
    private static readonly List<(VisualElement el, StyleTranslate was)> Moved = new List<(VisualElement el, StyleTranslate was)>();
    private static int _floatingBefore = -1;
    private static readonly HashSet<string> HoleLogged = new HashSet<string>();

    /// <summary>One of our cards in the popup and the FM element that belongs to it.</summary>
    private sealed class Link
    {
        public VisualElement Ours = null!;
        /// <summary>
        /// Fm is looked up on each call, so a rebuilt FM element is found again.
        /// </summary>
        public Func<VisualElement> Fm = null!;
        public string What = null!;
    }

    /// <summary>An FM popup grid with our box over it.</summary>
    private sealed class Popup
    {
        public VisualElement Grid = null!;
        public VisualElement? Box;
        public List<Link> Links = new List<Link>();
    }

    private sealed partial class Data
    {
        public int Attributes;
    }
}
