/*
 * Makes the game's own player popups appear over the club page's cards, and works out each card's
 * look from the saved career. Hover hotspots are found in the game's lists and matched to a card
 * by name. OpenFor then shows that hotspot's tooltip and moves and scales its target onto the
 * card, and ClosePopup hides it and restores the target, either at once or through the Pending
 * queue. Per-card spots on _layer are bound to a person or squad row and given a nearly invisible
 * game cell, and PreviewTick keeps each spot over its card. Shared state runs through _open,
 * Pending, Previews, Grown, CareerJobs and FullLooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

internal static partial class ClubOverview
{
    // ----- grow FM's own lists -----

    private static bool GrowFmLists()
    {
        // Hotspots are searched under the parent of _layer; without a layer or parent nothing is
        // grown and false is returned.
        var parent = _layer?.hierarchy.parent;
        if (parent == null) return false;
        var any = false;
        // The query result is copied to a list before the loop, so changing styles inside it
        // cannot disturb the iteration.
        foreach (var hot in parent.Query(className: "object-preview-hover-hotspot").Build().ToList())
        {
            if (Inside(hot, _layer) || Inside(hot, _host)) continue; // our own rows
            VisualElement list = null;
            var cur = hot.hierarchy.parent;
            // Walks up at most 16 ancestors and stops at the first one that casts to
            // StreamedListView.
            for (var i = 0; i < 16 && cur != null && list == null; i++, cur = cur.hierarchy.parent)
                if (cur.TryCast<StreamedListView>() != null) list = cur;
            // A list already in Grown is skipped, so each list is grown only once until
            // GiveBackGrown clears the record.
            if (list == null || Grown.Any(g => ReferenceEquals(g.List, list))) continue;
            var count = -1;
            // ItemCount is only read for the log; if reading it throws, the count stays -1.
            try { count = list.TryCast<StreamedListView>().ItemCount; } catch (Exception) { }
            var height = list.layout.height;
            // The old min height is stored before it is overwritten, so GiveBackGrown can restore
            // it.
            Grown.Add((list, list.style.minHeight));
            list.style.minHeight = GrowTo;
            // The cached spot list is reset because a taller list can hold more hotspots.
            _fmSpots = null;
            any = true;
            Plugin.Logger.LogInfo($"Club page: FM list {list.name} ({count} entries, {height:0} px high) made {GrowTo:0} px high so that FM draws every row.");
        }
        return any;
    }

    private static void GiveBackGrown()
    {
        foreach (var g in Grown)
        {
            // Restores only lists still on a panel whose min height is still GrowTo; a list
            // restyled in the meantime keeps its new value, and errors are ignored.
            try { if (g.List.panel != null && g.List.style.minHeight.value.value == GrowTo) g.List.style.minHeight = g.Old; }
            catch (Exception) { }
        }
        // The record is cleared even for lists that could not be restored, so they are never
        // retried.
        Grown.Clear();
    }

    // ----- FM's row lookup (with player images) -----

    private static bool Inside(VisualElement e, VisualElement box)
    {
        if (box == null) return false;
        // Identity is checked through Pointer while walking parents; e itself counts as inside
        // when it is box.
        for (var cur = e; cur != null; cur = cur.hierarchy.parent)
            if (cur.Pointer == box.Pointer) return true;
        return false;
    }

    // FM and the saved pages name a man differently – "Lionel Messi" and
    // "L. Messi" are the same man; the case of the initial doesn't count.
    private static bool SameName(string full, string fm)
    {
        full = (full ?? "").Trim();
        fm = (fm ?? "").Trim();
        // An empty name on either side never matches.
        if (full.Length == 0 || fm.Length == 0) return false;
        if (string.Equals(full, fm, StringComparison.OrdinalIgnoreCase)) return true;
        // Only the form "X. Surname" is handled, with the dot at index 1; e.g. fm "A. Cd" gives
        // last "Cd", and full "Ab Cd" matches because both start with A and full ends with " Cd".
        if (fm.IndexOf(". ", StringComparison.Ordinal) == 1)
        {
            var last = fm[3..];
            return char.ToUpperInvariant(full[0]) == char.ToUpperInvariant(fm[0])
                && full.EndsWith(" " + last, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private static Tooltip TipOf(VisualElement hot)
    {
        var cur = hot;
        // Looks for a Tooltip in the subtree of the hotspot and then of up to three ancestors,
        // returning the nearest hit.
        for (var i = 0; i < 4 && cur != null; i++, cur = cur.hierarchy.parent)
        {
            var found = Tree.Find(cur, x => x.TryCast<Tooltip>() != null)?.TryCast<Tooltip>();
            if (found != null) return found;
        }
        return null;
    }

    // Hides FM's popup: invisible, transparent and shrunk to nothing.
    private static void HidePopup(VisualElement root)
    {
        if (root == null) return;
        root.style.visibility = Visibility.Hidden;
        root.style.opacity = 0f;
        root.style.scale = new StyleScale(new Scale(new Vector3(0.001f, 0.001f, 1f)));
    }

    private static VisualElement Floating()
    {
        // Any exception while reading the static floating element gives null, and callers treat
        // that as no popup.
        try { return SI.Bindable.Tooltip.Visuals.s_floatingElement?.m_root; }
        catch (Exception) { return null; }
    }

    // Opens FM's own popup from the spot whose name matches the card and
    // lays it over the card; a silent popup is opened invisibly.
    private static bool OpenFor(VisualElement card, string name, int id, bool silent)
    {
        // Takes the first hotspot whose name matches the card by SameName.
        var hit = FmSpots().FirstOrDefault(s => SameName(name, s.Name));
        if (hit.Spot == null)
        {
            if (!silent)
            {
                var grew = GrowFmLists(); // taller lists may bring more names
                Once("nofmspot" + name, "Club page: no popup from FM for " + name
                    + " on FM's page (names there e.g. "
                    + string.Join(", ", FmSpots().Take(6).Select(s => s.Name)) + ")"
                    + (grew ? " – FM's lists made taller so that FM draws every row, trying again" : "") + ".");
                // With no target set, _open holds only the card and a deadline 0.4 s ahead.
                _open = new Open { Card = card, Name = name, Until = Time.unscaledTime + 0.4f };
            }
            return false;
        }
        var tip = TipOf(hit.Spot);
        var tm = tip?.m_manipulator;
        if (tip == null || tm == null)
        {
            Once("notip", "Club page: FM's popup spot of " + name + " without tooltip.");
            if (!silent) _open = new Open { Card = card, Name = name };
            return false;
        }
        // Falls back to the hotspot itself when the tooltip has no target.
        var target = tip.Target ?? hit.Spot;
        // A spot still being put back – free it before FM measures again.
        var k = Pending.FindIndex(g => ReferenceEquals(g.Target, target));
        if (k >= 0)
        {
            var g = Pending[k];
            Pending.RemoveAt(k);
            PutBack(target, g.Old, g.OldScale, g.OldOrigin);
        }
        // A popup opened here carries a deadline 6 s ahead.
        var o = new Open
        {
            Card = card, Target = target, Tip = tip,
            Old = target.style.translate, OldScale = target.style.scale, OldOrigin = target.style.transformOrigin,
            Name = name, Silent = silent, Id = id, Until = Time.unscaledTime + 6f,
        };
        // FM places its popup by the target's bound – so pin the target's
        // origin at its top left and let AlignPopup move and scale it onto the card.
        target.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(new Length(0f), new Length(0f), 0f));
        if (!AlignPopup(o))
        {
            if (!silent) _open = new Open { Card = card, Name = name };
            return false;
        }
        _open = o;
        // silent: FM's floating popup is hidden, its opacity, visibility
        // and scale are kept to give back later
        var floating = silent ? Floating() : null;
        if (floating != null)
        {
            o.Fade = floating.style.opacity;
            o.Vis = floating.style.visibility;
            o.RootScale = floating.style.scale;
            HidePopup(floating);
        }
        Tooltip.TooltipManipulator.ShowTooltip(tm);
        if (silent)
        {
            // If the floating root only appears through ShowTooltip, its values are saved
            // afterwards; either way it is hidden again.
            var shown = Floating();
            if (shown != null && floating == null)
            {
                o.Fade = shown.style.opacity;
                o.Vis = shown.style.visibility;
                o.RootScale = shown.style.scale;
            }
            HidePopup(shown);
            Once("silent", "Club page: FM's popup opened invisibly so that FM draws the face (first: " + name + ").");
        }
        else Once("fmpopup", "Club page: FM's own popup opened over the card (first: " + name + " = FM's '" + hit.Name + "').");
        return true;
    }

    // Fits the target so that its bound coincides with the card.
    private static bool AlignPopup(Open o)
    {
        var target = o.Target;
        // Both target and card must be attached to a panel; otherwise the popup is not opened.
        if (target == null || target.panel == null || o.Card == null || o.Card.panel == null) return false;
        var tb = target.worldBound;
        var la = target.layout;
        var tw = la.width;
        var th = la.height;
        // Bounds or layout sizes under one pixel, or NaN, mean nothing is laid out yet.
        if (tb.width < 1f || tb.height < 1f || float.IsNaN(tw) || float.IsNaN(th) || tw < 1f || th < 1f) return false;
        var ts = target.resolvedStyle.scale.value;
        var sx = Math.Abs(ts.x) < 0.001f ? 1f : ts.x;
        var sy = Math.Abs(ts.y) < 0.001f ? 1f : ts.y;
        // World pixels per layout unit; e.g. world width 300, layout width 150 and scale 1 give 2,
        // so a card 100 px further right needs a shift of 50.
        var layoutUnits = tb.width / (tw * sx);
        if (layoutUnits <= 0f || float.IsNaN(layoutUnits)) return false;
        var cb = o.Card.worldBound;
        var shiftX = (cb.xMin - tb.xMin) / layoutUnits;
        var shiftY = (cb.yMin - tb.yMin) / layoutUnits;
        // Scale needed for the target's world width to equal the card's; e.g. card 200 px, layout
        // width 150 and 2 units give 0.667.
        var maxX = cb.width / (tw * layoutUnits);
        var maxY = cb.height / (th * layoutUnits);
        // Shifts under half a unit are skipped, so repeated calls do not rewrite the style;
        // otherwise the shift is added to any translate already set.
        if (Math.Abs(shiftX) >= 0.5f || Math.Abs(shiftY) >= 0.5f)
        {
            var tr = target.style.translate;
            var ox = tr.keyword == StyleKeyword.Undefined ? tr.value.x.value : 0f;
            var oy = tr.keyword == StyleKeyword.Undefined ? tr.value.y.value : 0f;
            target.style.translate = new Translate(new Length(ox + shiftX), new Length(oy + shiftY));
        }
        // Scale is written only when it differs from the current one by more than 0.01 on an axis.
        if (Math.Abs(maxX - sx) > 0.01f || Math.Abs(maxY - sy) > 0.01f)
            target.style.scale = new StyleScale(new Scale(new Vector3(maxX, maxY, 1f)));
        return true;
    }

    private static void PutBack(VisualElement t, StyleTranslate old, StyleScale oldScale, StyleTransformOrigin oldOrigin)
    {
        try
        {
            // A target no longer on a panel is left untouched; errors while restoring are ignored.
            if (t?.panel == null) return;
            t.style.translate = old;
            t.style.scale = oldScale;
            t.style.transformOrigin = oldOrigin;
        }
        catch (Exception) { }
    }

    private static void PendingBack(bool now)
    {
        // Runs backwards because entries are removed inside the loop.
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            var g = Pending[i];
            // Unless now is set, entries not yet due stay queued.
            if (!now && Time.unscaledTime < g.At) continue;
            Pending.RemoveAt(i);
            // A due entry whose target is open again is dropped without restoring, so the current
            // popup keeps its placement.
            if (!now && _open?.Target != null && ReferenceEquals(_open.Target, g.Target)) continue;
            PutBack(g.Target, g.Old, g.OldScale, g.OldOrigin);
        }
    }

    // ----- preview popups per person cell -----

    private static void ClosePopup()
    {
        var o = _open;
        if (o == null) return;
        _open = null;
        try
        {
            // The body is restored only if it was pinned and its translate still equals the one
            // set here.
            if (o.Body?.panel != null && o.Pinned
                && o.Body.style.translate.value.x.value == o.Ours.x.value
                && o.Body.style.translate.value.y.value == o.Ours.y.value)
                o.Body.style.translate = o.BodyOld;
        }
        catch (Exception) { }
        // Without a tooltip there is nothing of the game's to hide or put back.
        if (o.Tip == null) return;
        try
        {
            // FM's own close first, only then the spot goes back home.
            var tm = o.Tip.m_manipulator;
            // Runs inside try/finally, so the target and floating root are restored even if hiding
            // throws.
            if (tm != null) SI.Bindable.Tooltip.TooltipManipulator.HideTooltip(tm);
        }
        finally
        {
            if (o.Target?.panel != null)
                if (o.Silent) PutBack(o.Target, o.Old, o.OldScale, o.OldOrigin);
                else Pending.Add((o.Target, o.Old, o.OldScale, o.OldOrigin, Time.unscaledTime + SpotBackAfter));
            // give the floating popup back its opacity, visibility and scale
            if (o.Silent)
            {
                var floating = Floating();
                if (floating != null)
                {
                    floating.style.opacity = o.Fade;
                    floating.style.visibility = o.Vis;
                    floating.style.scale = o.RootScale;
                }
            }
        }
    }

    private static void PersonPreview(VisualElement el, string name, Func<TypedValue> person, int id = 0)
    {
        if (el == null || string.IsNullOrEmpty(name)) return;
        el.tooltip = ""; // no UI Toolkit note over the popup
        // Elevens records each person cell; its spot gets index -1, which marks a person-based
        // spot.
        Elevens.Add((el, name, id));
        AddSpot(el, name, id, -1, person);
    }

    private static void AddSpot(VisualElement card, string name, int id, int idx, Func<TypedValue> person)
    {
        // Without a squad row or a person there is nothing for FM to show.
        if (card == null || _layer == null || (idx < 0 && person == null)) return;
        // The spot is FM's scope for the row or person; PreviewTick keeps it on the card.
        var spot = Bind.Remap("jmnone", "game");
        // Positioned absolutely inside _layer, so PreviewTick can place it with left and top.
        spot.name = "jm-co-spot";
        spot.style.position = Position.Absolute;
        _layer.Add(spot);
        Bind.Now(spot);
        // Since timestamps the spot for the bind timeout in PreviewBind and the name log in
        // PreviewTick.
        Previews.Add(new PreviewSpot { Card = card, Spot = spot, Name = name ?? "", Id = id, Index = idx, Person = person, Since = Time.unscaledTime });
    }

    // FM's bound cell is scaled from its top left onto the spot and all but hidden, so FM's own
    // hover over it lies on the card while the card shows. Waits until both are laid out.
    private static void Lay(PreviewSpot v)
    {
        // A missing cell gives a default layout, and the panel check below then returns.
        var la = v.Tpl?.layout ?? default;
        var sl = v.Spot.layout;
        if (v.Tpl?.panel == null || float.IsNaN(la.width) || la.width < 1f || la.height < 1f
            || float.IsNaN(sl.width) || sl.width < 1f || sl.height < 1f) return;
        v.Tpl.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(new Length(0f), new Length(0f), 0f));
        // Scales the cell to the spot; e.g. a 200×60 cell over a 100×30 spot gets scale 0.5 on
        // both axes.
        v.Tpl.style.scale = new StyleScale(new Scale(new Vector3(sl.width / la.width, sl.height / la.height, 1f)));
        v.Tpl.style.opacity = 0.01f;
        v.Laid = true;
        Once("laid", "Club page: FM's cell laid over the card (first: " + v.Name + ").");
    }

    private static void PreviewBind(PreviewSpot v)
    {
        // Person spots use PersonCell; squad-row spots use the portrait-name cell.
        var prevTpl = v.Person != null ? PersonCell : "PlayerPortraitNameCell-no-border";
        // Bound stays false, so PreviewTick retries on its next call.
        if (!Templates.Complete(prevTpl))
        {
            Once("prevwait" + prevTpl, "Club page: FM's cell " + prevTpl + " not fully loaded yet – popup comes as soon as FM knows it.");
            return;
        }
        bool ok;
        if (v.Person != null)
        {
            TypedValue person = null;
            // If the person callback throws, null is bound in its place.
            try { person = v.Person(); } catch (Exception) { }
            ok = BindList.SetValue(_host, v.Spot, "person", person);
        }
        else
        {
            ok = BindList.SetItem(_host, v.Spot, "binding", Squad, v.Index);
            // The Person field is set only after the binding succeeded, and its own result is
            // ignored.
            if (ok) BindList.SetItem(_host, v.Spot, "Person", Squad, v.Index);
        }
        if (!ok)
        {
            // After 5 s of failed binding the spot is marked bound so PreviewTick stops retrying;
            // it then never gets a cell.
            if (Time.unscaledTime - v.Since > 5f)
            {
                v.Bound = true;
                Once("prevx" + v.Name, "Club page: popup field " + v.Name + " not bound.");
            }
            return;
        }
        v.Bound = true;
        var tpl = Templates.Instantiate(prevTpl);
        // Bound is already true, so a missing template is not retried; Lay returns early on every
        // later call.
        if (tpl == null)
        {
            Once("noprev" + prevTpl, "Club page: FM's template " + prevTpl + " missing – no popup.");
            return;
        }
        v.Tpl = tpl;
        v.Spot.Add(tpl);
        // The name probe lets PreviewTick report which name the spot is bound to.
        var name = Bind.Probe(v.Person != null ? "person.Name" : "binding.Name");
        v.Spot.Add(name);
        Bind.Now(tpl);
        Bind.Now(name);
        Lay(v);
    }

    private static void PreviewTick()
    {
        if (Previews.Count == 0 || _layer == null) return;
        var layerWorld = _layer.worldBound;
        for (var i = Previews.Count - 1; i >= 0; i--)
        {
            var v = Previews[i];
            var card = v.Card;
            var spot = v.Spot;
            // A spot whose card or itself left the panel is removed from the layer and from
            // Previews.
            if (card.panel == null || spot.panel == null)
            {
                try { spot.RemoveFromHierarchy(); } catch (Exception) { }
                Previews.RemoveAt(i);
                continue;
            }
            if (!v.Bound) PreviewBind(v);
            else if (!v.Laid) Lay(v);
            else if (Time.unscaledTime - v.Since > 3f && Time.unscaledTime - v.Since < 3.1f)
            {
                var f = Tree.Find(spot, x => Bind.PathOf(x) == "binding.Name" || Bind.PathOf(x) == "person.Name");
                Once("prevname" + v.Name, $"Club page: popup field {v.Name} bound to '{(f == null ? "?" : Bind.Plain(Bind.Value(f)))}'.");
            }
            // Keeps each spot the topmost child of the layer.
            if (_layer.IndexOf(spot) != _layer.childCount - 1) spot.BringToFront();
            var wb = card.worldBound;
            // The card's world bound is turned into coordinates relative to the layer.
            var left = wb.x - layerWorld.x;
            var top = wb.y - layerWorld.y;
            // Each style is written only when it differs by more than half a pixel.
            if (Math.Abs(spot.style.left.value.value - left) > 0.5f) spot.style.left = left;
            if (Math.Abs(spot.style.top.value.value - top) > 0.5f) spot.style.top = top;
            if (Math.Abs(spot.style.width.value.value - wb.width) > 0.5f) spot.style.width = wb.width;
            if (Math.Abs(spot.style.height.value.value - wb.height) > 0.5f) spot.style.height = wb.height;
        }
    }

    // ----- shrink again when leaving -----

    // A key without its last "|f…" part.
    private static string Strip(string key)
    {
        // Only the last "|f" counts; e.g. "a|fb|f2" gives "a|fb", and a key without "|f" is
        // returned unchanged.
        var i = key.LastIndexOf("|f", StringComparison.Ordinal);
        return i < 0 ? key : key[..i];
    }

    private static void DropPreviews()
    {
        Elevens.Clear();
        _fmSpots = null;
        StaffDrop();
        foreach (var v in Previews)
            try { v.Spot.RemoveFromHierarchy(); } catch (Exception) { }
        Previews.Clear();
    }

    private static List<string> StonesOf(List<string> keys, string top)
    {
        var ms = PageMemory.MilestonesOf(keys);
        // Saved milestones win; otherwise a non-blank top gives one entry, e.g. " Cup " becomes
        // "Cup|", else the list is empty.
        return ms?.Count > 0
            ? ms.ToList()
            : string.IsNullOrWhiteSpace(top) ? new List<string>() : [top.Trim() + "|"];
    }

    // Foil limits and a man's card preferences are part of his look, so
    // they belong to its signature.
    private static string PrefSig(List<string> keys)
    {
        var p = PageMemory.CardPrefOf(keys);
        // Missing limits leave empty parts, e.g. "/" when both are null.
        var lim = $"{CardLimits.Foils?.Max?.Value}/{CardLimits.Foils?.Manual?.Value}";
        return p == null ? lim
            : $"{lim}/{string.Join(",", p.FoilsOff ?? [])}/{string.Join(",", p.FoilsPicked ?? [])}/{p.Cheat}/{p.CheatTier}/{string.Join(",", p.CheatFoils ?? [])}";
    }

    // The man's look from his kept career; without one, or while his
    // milestones aren't known, his career is read in the background
    // (at most three at a time).
    private static (int Tier, List<string> Foils)? FullLook(Person p, List<string> keys)
    {
        // An edited position wins over the man's own.
        var f = PageMemory.CardPrefOf(keys)?.Position;
        // An empty edited position falls back to the man's own.
        var pos = f is { Length: > 0 } ? f : p.Pos;
        var done = KeptLook(p, keys, pos);
        // A career read starts when there is no kept look or the milestones are unknown, and fewer
        // than three jobs run, none runs for this name, and none has failed for it.
        if (done is null || (!Career.MilestonesKnown(p.Name, keys) && CareerJobs.Count < 3
            && !CareerJobs.ContainsKey(p.Name) && !CareerFailed.Contains(p.Name)))
        {
            if (CareerJobs.Count < 3 && !CareerJobs.ContainsKey(p.Name)
                && !CareerFailed.Contains(p.Name)) StartCareer(p, pos);
        }
        // The kept look is returned even while a read starts; null when there is none.
        return done;
    }

    // The look kept from a man's saved career, if there is one.
    private static (int Tier, List<string> Foils)? KeptLook(Person p, List<string> keys, string pos)
        => KeptLook(p, keys, pos, out _);

    // Same, also handing out his appearances.
    private static (int Tier, List<string> Foils)? KeptLook(Person p, List<string> keys, string pos, out int apps)
    {
        apps = 0;
        var c = PageMemory.CareerOf(keys);
        if (c?.Rows is { Count: > 0 } kept)
        {
            var stones = StonesOf(keys, p.Top);
            // Position, preferences, season count, the first three rows' cells, milestone count
            // and language form the signature; any change recomputes the look.
            var sig = $"{pos}|{PrefSig(keys)}|{kept.Count}|{string.Join("/", kept.Take(3).Select(r => string.Join(",", r.Cells)))}|{stones.Count}|{Plugin.German}";
            if (!FullLooks.TryGetValue(p.Name, out var done) || done.Sig != sig)
            {
                var full = Career.Full(kept, c.Keeper, pos, Plugin.German, stones, keys);
                PlayerCard.ApplyPref(full, PageMemory.CardPrefOf(keys));
                // Tier is clamped to 0..4, and the foils are copied into a new list.
                done = FullLooks[p.Name] = (sig, Math.Clamp(full.Tier, 0, 4), [.. full.Foils], full.Apps);
                Once("full" + p.Name + done.Tier, $"Club page: card {p.Name} as in the profile – {kept.Count} seasons, {stones.Count} milestones → tier {done.Tier}.");
            }
            apps = done.Apps;
            return (done.Tier, done.Foils);
        }
        // Default of the nullable tuple is null; apps stays 0.
        return default;
    }

    private static void StartCareer(Person p, string pos, bool quiet = false)
    {
        // The career host goes into the "jm-lists" element under _host; without it no read starts.
        var box = _host == null ? null : Tree.ByName(_host, "jm-lists");
        if (box == null) return;
        var binding = Squad.Prefix + p.Index;
        var host = Bind.Probe(binding + ".CareerStatsPerSeason");
        host.name = "jm-co-career";
        box.Add(host);
        Bind.Now(host);
        // Tags cycle through letters a to z; e.g. _jobTag 27 gives "qb" before it becomes 28.
        var ls = new Career.ListSet(binding, "q" + (char)('a' + _jobTag++ % 26)) { Honours = false };
        ls.YearFeed.ListVarAlways = true;
        var job = new CareerJob { Started = Time.unscaledTime, Pos = pos, Name = p.Name, Quiet = quiet };
        job.Ways.Add(new Way { Name = "Kaderliste", Host = host, Lists = ls, Outer = true });
        // Jobs are keyed by name, which lets FullLook see that a read for this man is already
        // running.
        CareerJobs[p.Name] = job;
        Once("cstart" + p.Name, $"Club page: career of {p.Name} being read (seasons and milestones via {binding}).");
    }

    private static void DropWay(Way w)
    {
        // Every list of the way is released before its host leaves the tree.
        foreach (var fd in w.Lists.All()) BindList.Release(fd);
        try { w.Host.RemoveFromHierarchy(); } catch (Exception) { }
    }
}
