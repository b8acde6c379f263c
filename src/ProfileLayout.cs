using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Lays the rendered card and its buttons out on FM's profile screen and fits
/// FM's own positions box and roles panel around it: the pitch is scaled with
/// the box, the roles columns are held at fixed widths, and the positions box
/// is clipped to a fixed width and a height that reaches down to the card.
/// </summary>
internal static partial class ProfileLayout
{
    internal const string LayerName = "jm-layer";

    private const float LeftWidth = 200f;
    private const float Gap = 8f;
    private const float BandH = 166f;
    private const float MidH = 344f;
    private const float AttrW = 660f;
    private const float ReportW = 360f;
    private const float ActionsSpace = 46f;
    private const float PosWidth = 290f;
    private static VisualElement _layer;
    private static int _ppErrors;
    private static bool _logged;
    private static float _readAt;
    private static float _whoAt;
    private static VisualElement _card;
    private static VisualElement _header;
    private static nint _cacheFor;
    private static int _hideFrames;
    private static bool _subPage;
    private static VisualElement _hidden;
    private static float _hiddenAt;
    private static VisualElement _fading;
    private static float _fadeStart;
    private const float FadeTime = 0.18f;
    private static string _exportFile, _exportShown;
    /// <summary>Last card the archive mark was read for, with the state and
    /// version it was read at.</summary>
    private static bool? _markShown;
    private static nint _markCard;
    private const float EditW = 30f;

    /// <summary>
    /// This is null once the layer is detached from its panel.
    /// </summary>
    internal static VisualElement LayerShown =>
        _layer != null && _layer.panel != null ? _layer : null;

    private static float _rolesAt, _posRight;
    private static nint _posRightOf;
    private static nint _subGrid;
    private static bool _subNarrow;
    private static int _subSettled;
    private static bool _roleMarksRead;
    private static int _leagueLogs;
    private static VisualElement _scrollFor;
    private static float _trainingAt;
    private static bool _trainingShown;
    private static float _wakeAt;
    private static int _wakeTries;
    private static nint _wakeFor;
    private static bool _wakeNudged;
    private const float AttrMinWidth = 520f;
    private static nint _pickScanFor;
    private static float _nextPickScan;
    private static int _cleanScans;

    /// <summary>Keeps the header watched and re-applies the layout on every
    /// call, because FM restyles the profile whenever its layout changes.</summary>
    public static void Track(VisualElement header)
    {
        // Only a different header starts a new hide; the same header just re-applies the layout.
        if (!Same(header, _header))
        {
            // The band's club belongs to the header it was read from.
            _header = header;
            _bandClub = "";
            // a new header: hide FM's area for a few frames while the card is built
            var hub = Ancestor(header, "GridSafeArea");
            if (hub != null && Plugin.HideWhileBuilding.Value)
            {
                // Order matters here. A running fade-in is finished at full opacity and any area
                // still hidden is shown at once, before _hidden is overwritten; otherwise the
                // older area would be left at opacity 0 with nothing holding it.
                EndFade();
                RestoreHidden();
                _hidden = hub;
                hub.style.opacity = 0f;
                // Later Track calls with the same header don't reset this count.
                _hideFrames = 4;
                _hiddenAt = Time.unscaledTime;
            }
        }
        Apply(header);
    }

    /// <summary>The per-frame clock: re-applies the layout for the watched
    /// header and drives the release and fade-in of the hidden area.</summary>
    public static void Frame()
    {
        // the release and fade below must run even when Apply returns early or throws
        try { if (_header != null) { if (_header.panel == null) _header = null; else Apply(_header); } }
        finally
        {
            // The counter only runs down while an area is hidden, and it is decremented before the
            // test. With the 4 set in Track, the first release check comes on the fourth Frame
            // call.
            if (_hidden != null && --_hideFrames <= 0)
            {
                // released once no sub-page is pending, or at the latest after ~0.6 s
                bool covered = !SubPages.Active || SubPages.Drawn
                    || Time.unscaledTime - _hiddenAt > 0.6f;
                if (covered) RestoreHidden(fade: true);
            }
            FadeStep();
        }
    }

    /// <summary>Switch the hidden area back on – at once, or faded in when
    /// <paramref name="fade"/> is set.</summary>
    private static void RestoreHidden(bool fade = false)
    {
        try
        {
            if (_hidden != null && _hidden.panel != null)
            {
                // The fade path leaves the opacity at 0 and hands the element to FadeStep, which
                // raises it from there.
                if (fade) { _fading = _hidden; _fadeStart = Time.unscaledTime; }
                else _hidden.style.opacity = StyleKeyword.Null;
            }
        }
        catch (Exception) { }
        // This is cleared even if the style write threw, so a detached element never blocks later
        // hides.
        _hidden = null;
    }

    /// <summary>Gives the fading area its opacity back before losing the hook,
    /// or its opacity stays 0.</summary>
    private static void EndFade()
    {
        try { if (_fading != null && _fading.panel != null) _fading.style.opacity = StyleKeyword.Null; }
        catch (Exception) { }
        _fading = null;
    }

    private static void FadeStep()
    {
        if (_fading == null) return;
        try
        {
            // While another area is hidden, the fade waits and keeps its element; the hook is
            // dropped only when its element has left the panel and no other hide is pending.
            if (_fading.panel == null || _hidden != null) { if (_hidden == null) _fading = null; return; }
            float p = (Time.unscaledTime - _fadeStart) / FadeTime;
            // At the end, the inline opacity is removed rather than set to 1, so the stylesheet
            // value applies again.
            if (p >= 1f) { _fading.style.opacity = StyleKeyword.Null; _fading = null; return; }
            // Smoothstep eases in and out: p = 0.25 gives 0.0625 × 2.5 ≈ 0.16, p = 0.5 gives 0.5,
            // and p = 1 gives 1.
            _fading.style.opacity = p * p * (3f - 2f * p);   // smoothstep
        }
        catch (Exception) { _fading = null; }
    }

    /// <summary>The found-it-once rule for FM's panels: a reference is obtained
    /// once and revalidated by its panel; a miss is retried at most every half
    /// second.</summary>
    private static VisualElement Get(string key, Func<VisualElement> find)
    {
        // Keys are shared in one cache, so each key must name exactly one element being sought.
        if (Found.TryGetValue(key, out var elem))
        {
            if (elem != null && elem.panel != null) return elem;
            Found.Remove(key);
        }
        // Example: a miss at 10.0 s returns null without searching again until 10.5 s.
        if (Missed.TryGetValue(key, out var at) && Time.unscaledTime - at < 0.5f) return null;
        elem = find();
        if (elem != null) { Found[key] = elem; Missed.Remove(key); }
        else Missed[key] = Time.unscaledTime;
        return elem;
    }

    /// <summary>A short hide of an FM area for at least the given number of frames.</summary>
    private static void HideBriefly(VisualElement area, int frames)
    {
        if (area == null) return;
        // While another area is already hidden, the new one stays visible; only the frame count is
        // extended.
        if (_hidden == null)
        {
            _hidden = area;
            area.style.opacity = 0f;
        }
        // Taking the maximum keeps a shorter request from cutting an existing hide short.
        _hideFrames = Math.Max(_hideFrames, frames);
    }

    /// <summary>The card layer – for the hover watch; nothing while a sub-page
    /// is shown.</summary>
    public static IEnumerable<VisualElement> HoverRoots()
    {
        // Yields nothing while a sub-page is shown, so the card layer is not hover-watched then.
        if (_layer != null && _layer.panel != null && !_subPage) yield return _layer;
    }

    /// <summary>Edit, mark, archive and export buttons one below another on the
    /// card's left edge.</summary>
    private static void EditButton(VisualElement layer, VisualElement card)
    {
        var edit = Child(layer, "jm-card-edit", "jm-card-edit");
        // No children means the button was just created. Icon, tooltip and click handler are added
        // only then, so repeated passes don't stack handlers.
        if (edit.childCount == 0)
        {
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("ui-concepts-edit_small");
            icon.AddToClassList("jm-card-edit__icon");
            icon.style.width = icon.style.height = 16f;
            edit.Add(icon);
            edit.tooltip = Plugin.German ? "Karte anpassen: Abzeichen und Foils" : "Customise the card: badges and foils";
            // The handler reads _card and _layer when clicked, not the card this pass was called
            // with.
            Hover.OnClick(edit, () => CardEditor.Toggle(_card, _layer));
        }

        var b = card.worldBound;
        // The button column sits EditW + 6 = 36 px left of the card, but never closer than 2 px
        // inside the layer's left edge.
        float x = Math.Max(layer.worldBound.xMin + 2f, b.xMin - EditW - 6f);
        Place(edit, layer, x, b.yMin + 4f, EditW, EditW);
        // The buttons step down by 36 px (EditW plus a 6 px gap): edit at 4, mark at 40, archive
        // at 76, export at 112.
        MarkButton(layer, card, x, b.yMin + 4f + EditW + 6f);     // second: mark

        var archive = Child(layer, "jm-card-archive", "jm-card-edit");
        if (archive.childCount == 0)
        {
            archive.Add(Icon("ui-concepts-folder_small"));
            archive.tooltip = Plugin.German ? "Kartenarchiv: alle Spieler, die für dich gespielt haben, und deine markierten" : "Card archive: every player who played for you, and the ones you marked";
            Hover.OnClick(archive, CardArchiveView.Toggle);
        }
        Place(archive, layer, x, b.yMin + 4f + 72f, EditW, EditW);  // third: archive
        ExportButton(layer, card, x, b.yMin + 4f + 108f);           // fourth: export
    }

    private static void ExportButton(VisualElement layer, VisualElement card, float x, float y)
    {
        var export = Child(layer, "jm-card-export", "jm-card-edit");
        if (export.childCount == 0)
        {
            export.Add(Icon("ui-concepts-download_small"));
            Hover.OnClick(export, () =>
            {
                // A null file name from Write counts as a failed export in the tick logic below.
                _exportFile = CardExport.Write(_card);
                _exportedAt = Time.unscaledTime;
            });
        }
        Place(export, layer, x, y, EditW, EditW);
        // a card without game data cannot be exported – the button is hidden
        // until the data has arrived
        var cardData = PlayerCard.DataOf(card);
        var exportable = cardData.Item2 != null && cardData.Item2.Count > 0;
        var exportDisplay = exportable ? DisplayStyle.Flex : DisplayStyle.None;
        if (export.style.display.value != exportDisplay) export.style.display = exportDisplay;
        // the confirmation is the button itself turning into a tick for a few
        // seconds (and the tooltip carrying the file name) – changed only when
        // it changes
        string show = Time.unscaledTime - _exportedAt >= 4f ? ""
            : _exportFile != null ? "ok" : "fail";
        // The show value is "" before any export and 4 s after one, "ok" when a file was written,
        // and "fail" otherwise. Icon and tooltip are rebuilt only when it changes.
        if (show == _exportShown) return;
        _exportShown = show;
        var ico = export.ElementAt(0);
        // Only "ok" shows the tick; both "" and "fail" put the download icon back.
        ico.RemoveFromClassList(show == "ok" ? "ui-concepts-download_small" : "ui-concepts-tick_small");
        ico.AddToClassList(show == "ok" ? "ui-concepts-tick_small" : "ui-concepts-download_small");
        var folder = Platform.Show(Loc.T("Dokumente\\Syralin\\Cards", "Documents\\Syralin\\Cards"));
        export.tooltip = show == "ok" ? Loc.T($"Gespeichert: {System.IO.Path.GetFileName(_exportFile)} in {folder} – für das Sammelkartenheft.",
                $"Saved: {System.IO.Path.GetFileName(_exportFile)} in {folder} – for the Trading Card Album.")
            : show == "fail" ? Loc.T("Export fehlgeschlagen – Einzelheiten im BepInEx-Protokoll.", "Export failed – details in the BepInEx log.")
            : Loc.T("Karte exportieren (.lcard) nach " + folder + " – für das Sammelkartenheft", "Export the card (.lcard) to " + folder + " – for the Trading Card Album");
    }

    private static VisualElement Icon(string cls)
    {
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList(cls);
        icon.AddToClassList("jm-card-edit__icon");
        icon.style.width = icon.style.height = 16f;
        return icon;
    }

    /// <summary>Star: marks the player so their card stays in the archive even
    /// without a game. Hidden until the game data has arrived.</summary>
    private static void MarkButton(VisualElement layer, VisualElement card, float x, float y)
    {
        var mark = Child(layer, "jm-card-mark", "jm-card-edit");
        if (mark.childCount == 0)
        {
            mark.Add(Icon("ui-concepts-star_outline_small"));
            Hover.OnClick(mark, () =>
            {
                var d = PlayerCard.DataOf(_card);
                // A click is ignored without game data, matching the hidden button.
                if (d.Item2 == null || d.Item2.Count == 0) return;
                // A person id that doesn't parse leaves pid at 0.
                int.TryParse(PlayerCard.CardPersonId(_card), out var pid);
                if (CardArchive.ToggleMark(pid, d.Item2)) Showcase.Again(d.Item2);
                // the star reads again on its next pass, against a record the
                // toggle may have just written
                _markShown = null;
            });
        }
        Place(mark, layer, x, y, EditW, EditW);
        var statData = PlayerCard.DataOf(card);
        if (statData.Item2 == null || statData.Item2.Count == 0)
        {
            mark.style.display = DisplayStyle.None;   // no card without game data
            return;
        }
        if (mark.style.display.value != DisplayStyle.Flex)
            mark.style.display = DisplayStyle.Flex;
        // read only when the card or the archive behind it changed (and every
        // 30 frames) – an unmarked card gets the empty star, a marked one the
        // filled star
        if (_markShown.HasValue && _markCard == card.Pointer
            && _markVersion == CardArchive.Version && Time.frameCount % 30 != 0)
            return;
        // Every 30th frame rereads the mark even when card and archive version are unchanged.
        int.TryParse(PlayerCard.CardPersonId(card), out var personId);
        bool marked = CardArchive.IsMarked(personId, statData.Item2);
        _markCard = card.Pointer;
        _markVersion = CardArchive.Version;
        // _markShown starts as null, so the first read always sets the icon classes and the
        // tooltip.
        if (_markShown == marked) return;
        _markShown = marked;
        var ico = mark.ElementAt(0);
        ico.RemoveFromClassList(marked ? "ui-concepts-star_outline_small" : "ui-concepts-star_small");
        ico.AddToClassList(marked ? "ui-concepts-star_small" : "ui-concepts-star_outline_small");
        mark.tooltip = marked
            ? Plugin.German ? "Markiert: seine Karte bleibt im Kartenarchiv. Klicken nimmt die Markierung weg."
              : "Marked: his card stays in the card archive. Click to remove the mark."
            : Plugin.German ? "Markieren: seine Karte kommt ins Kartenarchiv, auch ohne Spiel für dich."
              : "Mark: his card goes into the card archive, even without a game for you.";
    }

    /// <summary>
    /// An unknown path reads as "", the same as an empty probe, and is noted, so the next layout
    /// pass puts a probe on it.
    /// </summary>
    private static string Probe(string path) => _probes.TryGetValue(path, out var v) ? v : _probes[path] = "";

    internal static string ProbeFirst(params string[] paths)
    {
        foreach (var p in paths)
        {
            var v = Bind.Plain(Probe(p)) ?? "";
            // Paths are tried in the given order. The first one that yields text that is not
            // empty, not "-", and not starting with "SI." or "Il2Cpp" wins.
            if (v.Length > 0 && v != "-" && !v.StartsWith("SI.") && !v.StartsWith("Il2Cpp")) return v;
        }
        return "";
    }

    /// <summary>The plan's strings, merged piecewise: a non-blank live reading
    /// beats the seen one – the live one can go transiently blank.</summary>
    private static PageMemory.TrainingPlan Merge(PageMemory.TrainingPlan live, PageMemory.TrainingPlan seen)
    {
        static string Or(string a, string b) => !string.IsNullOrWhiteSpace(a) ? a : b;
        // If either plan is null the other is returned whole; if both are null, the result is
        // null.
        return live == null || seen == null ? live ?? seen : new PageMemory.TrainingPlan
        {
            Focus = Or(live.Focus, seen.Focus), Intensity = Or(live.Intensity, seen.Intensity),
            IpRole = Or(live.IpRole, seen.IpRole), OopRole = Or(live.OopRole, seen.OopRole),
            Workload = Or(live.Workload, seen.Workload) };
    }

    private static PageMemory.TrainingPlan PlanFromProbes()
    {
        var focus = ProbeFirst("person.PlayerTraining.AdditionalFocus.IndividualTrainingType.Name",
            "person.PlayerTraining.AdditionalFocus.IndividualTrainingTypeRow.DisplayValue",
            "person.PlayerTraining.AdditionalFocus.IndividualTrainingType.DisplayValue",
            "person.PlayerTraining.AdditionalFocus.DisplayValue");
        var wl = ProbeFirst("person.PlayerTraining.Workload");
        var intensity = ProbeFirst("person.PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensityRow.DisplayValue",
            "person.PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensity.DisplayValue",
            "person.PlayerTraining.TrainingIntensityOrRest.DisplayValue",
            "person.PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensity",
            "person.PlayerTraining.IntensityString",
            "person.PlayerTraining.Intensity");
        var ip = ProbeFirst("person.PlayerTraining.TrainingPosition.NewPositionAndRoleRow.DisplayValue",
            "person.PlayerTraining.TrainingPosition.NewPositionAndRoleRow.Name",
            "person.PlayerTraining.TrainingPosition.TargetRole.Name",
            "person.PlayerTraining.TrainingPosition.TargetRole.DisplayValue",
            "person.PlayerTraining.TrainingPosition.TargetRole");
        var oop = ProbeFirst("person.PlayerTraining.OOPTraining.IndividualOOPTrainingRoleRow.DisplayValue",
            "person.PlayerTraining.OOPTraining.IndividualOOPTrainingRole.Name",
            "person.PlayerTraining.OOPTraining.IndividualOOPTrainingRole.DisplayValue",
            "person.PlayerTraining.OOPTraining.IndividualOOPTrainingRole");
        // The OOP role alone doesn't count as a plan: with only that found, the result is null.
        if (focus.Length + wl.Length + intensity.Length + ip.Length == 0) return null;
        return new PageMemory.TrainingPlan
        {
            Focus = focus,
            Intensity = intensity.Any(char.IsLetter) ? intensity : "",   // numeric rows are the drag-ticker
            IpRole = ip,
            OopRole = oop,
            Workload = wl
        };
    }

    /// <summary>The pitch scales with the roles panel's width, from 100% up to
    /// 125%, about its top centre; the caption below the frame is hidden.</summary>
    private static void FitPitch(VisualElement posPart, VisualElement roles)
    {
        var pitch = Get("pos-pitch", () => Tree.ByName(posPart, "player-pos-selection-pitch-frame"));
        if (pitch == null || roles.layout.width <= 0 || float.IsNaN(roles.layout.width)) return;
        Save(pitch);
        // Example: a roles width of 224 gives (224 − 24) / 200 = 1.0, and 274 gives 1.25; anything
        // wider stays clamped at 1.25. Rounding to two places keeps sub-pixel width jitter from
        // rewriting the style.
        float sc = (float)Math.Round(Math.Clamp((roles.layout.width - 24f) / LeftWidth, 1f, 1.25f), 2);
        var cur = pitch.style.scale;
        // A keyword here means no inline length is set yet. Otherwise the scale is written only
        // when it is off by more than 0.005, so repeated passes leave the style untouched.
        if (cur.keyword != StyleKeyword.Undefined || Math.Abs(cur.value.value.x - sc) > 0.005f)
            pitch.style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
        var origin = pitch.style.transformOrigin;
        if (origin.keyword != StyleKeyword.Undefined
            || Math.Abs(origin.value.x.value - 50f) > 0.1f || origin.value.y.value != 0f)
            pitch.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50f), new Length(0f), 0f));
        // a visual scale does not grow the layout box – the margin below makes
        // room for the scaled frame
        float pull = (float)Math.Round(140f * (sc - 1f));
        // Example: a scale of 1.25 gives a 140 × 0.25 = 35 px bottom margin, and a scale of 1.0
        // gives none.
        if (Math.Abs(pitch.style.marginBottom.value.value - pull) > 0.5f)
            pitch.style.marginBottom = pull;
        // FM draws the caption below the frame (position:absolute), over its
        // lower rows – hidden
        var caption = Get("pos-caption", () => Tree.ByName(posPart, "selected-pos-text"));
        if (caption != null)
        {
            Save(caption);
            if (caption.style.display.value != DisplayStyle.None)
                caption.style.display = DisplayStyle.None;
        }
    }

    /// <summary>The roles panel's three columns (checkbox/current/role, at
    /// 24/60/rest) fitted to the measured viewport; the rating star gets a 0.8
    /// scale and the role text a 13 px font. Runs at most every 250 ms.</summary>
    private static void FitRoles(VisualElement roles)
    {
        // Example: a pass at 5.00 s blocks further passes until 5.25 s.
        if (Time.unscaledTime < _rolesAt) return;
        _rolesAt = Time.unscaledTime + 0.25f;
        var viewport = Tree.Find(roles, x => x.ClassListContains("virtualised-list__view"));
        void Width(VisualElement z, float to)
        {
            if (z == null) return;
            Save(z);
            // A keyword width such as auto also triggers the write, not only a different length.
            if (Math.Abs(z.style.width.value.value - to) > 0.5f || z.style.width.keyword != StyleKeyword.Undefined)
                z.style.width = to;               // an inline width overrides the flex-basis
            // FM's own min-widths would overrule the width
            if (z.style.minWidth.keyword != StyleKeyword.Undefined || z.style.minWidth.value.value != 0f)
                z.style.minWidth = 0f;
            // the column may not grow past its width
            if (Math.Abs(z.style.maxWidth.value.value - to) > 0.5f)
                z.style.maxWidth = to;
            // a fixed column neither grows nor shrinks
            if (z.style.flexShrink.keyword != StyleKeyword.Undefined || z.style.flexShrink.value != 0f)
                z.style.flexShrink = 0f;
        }
        // 278 is used while the viewport is missing or unmeasured, which gives a role column of
        // 278 − 84 = 194.
        var vw = viewport != null && viewport.layout.width > 0 ? viewport.layout.width : 278f;
        // 24/60/rest; the role column takes what is left
        float role = (float)Math.Floor(vw - 24f - 60f);
        var byWidth = new float[] { 24f, 60f, role };
        void Columns(List<VisualElement> cols)
        {
            // Rows with any cell count other than three are left as FM drew them.
            if (cols.Count != 3) return;
            Width(cols[0], 24f);
            // the checkbox control inside the first column
            Width(cols[0].hierarchy.childCount > 0 ? cols[0].hierarchy[0] : null, 24f);
            Width(cols[1], 60f);
            Width(cols[2], role);
        }
        // A viewport narrower than 144 px leaves the role column under 60, and then nothing is
        // fitted.
        if (role < 60f) return;
        // the three panes carry the column widths
        var panes = new List<VisualElement>();
        foreach (var pane in roles.Query(className: "pane").Build().ToList()) panes.Add(pane);
        if (panes.Count == 3) Columns(panes);
        // each pane's header gets its column's width
        foreach (var pane in panes)
        {
            var hd = Tree.Find(pane, x => x.ClassListContains("streamed-table__header"));
            if (hd != null) Width(hd, pane == panes[0] ? 24f : pane == panes[1] ? 60f : role);
        }
        // every row's cells get the same widths
        foreach (var row in roles.Query(className: "streamed-table__row").Build().ToList())
        {
            var cols = new List<VisualElement>();
            for (int i = 0; i < row.hierarchy.childCount; i++)
                if (row.hierarchy[i].ClassListContains("streamed-table__cell"))
                    cols.Add(row.hierarchy[i]);
            Columns(cols);
            if (cols.Count != 3) continue;
            // the middle column's control and its own first child
            var checkCtl = cols[1].hierarchy.childCount > 0 ? cols[1].hierarchy[0] : null;
            Width(checkCtl, 60f);
            Width(checkCtl != null && checkCtl.hierarchy.childCount > 0 ? checkCtl.hierarchy[0] : null, 60f);
            var star = Tree.Find(cols[1], x => Tree.TypeName(x) == "FMStarRatingTemp");
            if (star != null)
            {
                Save(star);
                if (Math.Abs(star.style.scale.value.value.x - 0.8f) > 0.01f)
                    star.style.scale = new Scale(new Vector3(0.8f, 0.8f, 1f));
                // The origin is the left edge at half height, so the star shrinks toward its left
                // side and stays centred vertically.
                if (star.style.transformOrigin.keyword != StyleKeyword.Undefined || star.style.transformOrigin.value.x.value != 0f)
                    star.style.transformOrigin = new TransformOrigin(new Length(), Length.Percent(50f), 0f);
            }
            var txt = Tree.Find(cols[2], x => Tree.TypeName(x) == "SIText");
            if (txt != null)
            {
                Save(txt);
                if (Math.Abs(txt.style.fontSize.value.value - 13f) > 0.1f)
                    txt.style.fontSize = 13f;
                // the text's parent and, below the cell, its grandparent
                var value = txt.hierarchy.parent;
                // With a 194 px role column, the text's parent gets 188 and its grandparent 192.
                if (value != null) Width(value, role - 6f);
                if (value?.hierarchy.parent != null && value.hierarchy.parent != cols[2])
                    Width(value.hierarchy.parent, role - 2f);
            }
        }
    }

    /// <summary>The positions panel: clipped, held at a fixed width, and its
    /// height reaching from its top down to <paramref name="bottom"/>.</summary>
    private static void FitPositions(VisualElement posPart, VisualElement card, float bottom)
    {
        if (posPart == null || posPart.worldBound.width <= 0 || card.worldBound.width <= 0) return;
        float touch = bottom;
        // Example: a part top at 300 and a bottom of 760 give h = 460. Below 200 (LeftWidth),
        // nothing is changed.
        float h = (float)Math.Round(touch - posPart.worldBound.yMin);
        if (h < LeftWidth) return;
        // the pitch caption is absolutely positioned below the frame – the
        // panel clips it instead of growing past the requested height
        if (posPart.style.overflow.value != Overflow.Hidden)
            posPart.style.overflow = Overflow.Hidden;
        if (Math.Abs(posPart.style.height.value.value - h) > 1f) posPart.style.height = h;
        if (Math.Abs(posPart.style.maxHeight.value.value - h) > 1f) posPart.style.maxHeight = h;
        // the box is held at a stable width – the pitch handles its own
        // growth with scale (FitPitch)
        float w = PosWidth;
        if (Math.Abs(posPart.style.width.value.value - w) > 0.5f) posPart.style.width = w;
        if (Math.Abs(posPart.style.maxWidth.value.value - w) > 0.5f) posPart.style.maxWidth = w;
        // logged once per distinct result, and only once the height has taken
        var fit = $"{(int)posPart.worldBound.xMin}-{(int)posPart.worldBound.xMax} / card {(int)card.worldBound.xMin}-{(int)card.worldBound.xMax}, bottom {(int)posPart.worldBound.yMax} / {(int)bottom}, FM draws up to {(int)PosRight(posPart)}";
        // Logging waits until the measured height is within 2 px of the requested one, so the log
        // reflects a layout that has caught up.
        if (fit != _fitLogged && Math.Abs(posPart.worldBound.height - h) < 2f)
        {
            _fitLogged = fit;
            Plugin.Logger.LogInfo("Positions part fitted: " + fit);
        }
    }

    /// <summary>Rightmost edge FM paints inside the part: the bounds of every
    /// visible descendant up to five levels deep (ignoring ones 900 px wide
    /// or more), cached per part for half a second.</summary>
    private static float PosRight(VisualElement posPart)
    {
        if (posPart == null || posPart.worldBound.width <= 0) return 0f;
        // The cache is keyed by the part's native pointer: a different part, or half a second
        // passing, forces a new walk.
        if (posPart.Pointer == _posRightOf && Time.unscaledTime - _posRightAt < 0.5f) return _posRight;
        _posRightOf = posPart.Pointer;
        _posRightAt = Time.unscaledTime;
        // The walk starts from the part's own right edge, so the result is never left of it.
        float right = posPart.worldBound.xMax;
        void Walk(VisualElement e, int depth)
        {
            // Depths 0 to 4 are walked, so descendants down to five levels below the part are
            // measured.
            if (depth > 4) return;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                // A hidden child is skipped together with its whole subtree, because the recursion
                // is never reached for it.
                if (c.resolvedStyle.display == DisplayStyle.None || c.resolvedStyle.visibility == Visibility.Hidden) continue;
                var b = c.worldBound;
                // Zero-sized elements and those 900 px wide or more don't move the edge.
                if (b.width > 0 && b.height > 0 && b.width < 900) right = Math.Max(right, b.xMax);
                Walk(c, depth + 1);
            }
        }
        Walk(posPart, 0);
        _posRight = (float)Math.Round(right);
        return _posRight;
    }

    /// <summary>The loose tiles (class si-tile) directly under the grid and
    /// the stage, in child order.</summary>
    private static List<VisualElement> Kept(VisualElement grid, VisualElement stage)
    {
        var keep = new List<VisualElement>();
        // Grid tiles come first, then stage tiles.
        foreach (var p in new[] { grid, stage })
            for (int i = 0; i < p.hierarchy.childCount; i++)
                if (p.hierarchy[i].ClassListContains("si-tile"))
                    keep.Add(p.hierarchy[i]);
        return keep;
    }

    /// <summary>The vertical scroll view filling a sub-page's box – found by
    /// name, created on first use.</summary>
    private static ScrollView SubScroll(VisualElement box)
    {
        // Found by name so the same scroll view is reused across passes. An element of that name
        // that is not a ScrollView leads to a new one being added.
        var found = Tree.ByName(box, "jm-sub-scroll")?.TryCast<ScrollView>();
        if (found != null) return found;
        var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "jm-sub-scroll" };
        scroll.AddToClassList("jm-sub__scroll");
        scroll.style.flexGrow = 1f;
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        box.Add(scroll);
        return scroll;
    }

    private static void SubPageLog(string what)
    {
        // A repeated message is dropped, so a per-frame call logs only when the text changes.
        if (what == _subLog) return;
        _subLog = what;
        Plugin.Logger.LogInfo("Sub-page with card: " + what);
    }
}
