using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;
using SI.Bindable;

namespace IxveVia;

// The hover card: the plugin's own popups reuse FM's tooltip popup.
internal static partial class HoverCard
{
    // The player attribute row behind the cell the cursor is on.
    static VisualElement FmAttributeRow(VisualElement grid, string attr)
    {
        // Without the attributes block the whole grid is searched.
        VisualElement scope = Part(grid, "PlayerAttributesBlock") ?? grid;
        foreach (string rowName in new[] { "attributes_row", "non-clickable-attributes_row",
                                           "clickable-attributes_row" })
            foreach (VisualElement row in scope.Query(rowName).Build().ToList())
            {
                VisualElement nm = Tree.Find(row, x => (Bind.PathOf(x) ?? "")
                    .EndsWith("AttributeTypeInfo.Name", StringComparison.OrdinalIgnoreCase));
                // Names must match exactly and case-sensitively after Bind.Plain and trimming; the
                // first match across the three row classes wins.
                if (nm != null && string.Equals((Bind.Plain(Tree.Text(nm)) ?? "").Trim(), attr,
                                                StringComparison.Ordinal))
                    return nm.hierarchy.parent ?? row;
            }
        return null;
    }

    // The value cell behind a caption.
    static VisualElement FactValue(VisualElement grid, string caption)
    {
        foreach (var (e, path, text) in Texts(grid))
        {
            // Only captions with margin-bottom-4 count; the value is the next sibling, and a
            // caption that is its parent's last child is skipped.
            if (text != caption || !e.ClassListContains("margin-bottom-4")) continue;
            var p = e.hierarchy.parent;
            int i = p?.hierarchy.IndexOf(e) ?? -1;
            if (i >= 0 && i + 1 < p.hierarchy.childCount) return p.hierarchy[i + 1];
        }
        return null;
    }

    // Role ability as icons: five FM stars, whole, half or empty.
    static VisualElement StarRow(float stars)
    {
        VisualElement row = Row("jm-hp__stars");
        for (int i = 0; i < 5; i++)
        {
            VisualElement s = new VisualElement { pickingMode = PickingMode.Ignore };
            // e.g. 3.5 stars gives three full stars, one half and one empty; 4.7 gives four full
            // stars and one half.
            float left = stars - i;
            s.AddToClassList(left >= 1f ? "ability-max-potential-level-fullfilled-youth-false"
                           : left >= .5f ? "ability-half-potential-level-none-youth-false"
                                         : "ability-minimum-potential-level-none-youth-false");
            s.AddToClassList("jm-hp__star");
            row.Add(s);
        }
        row.tooltip = Loc.T("Rolleneignung: ", "Role ability: ") + stars.ToString("0.#", CultureInfo.InvariantCulture) + " / 5";
        return row;
    }

    /// <summary>
    /// All digits are joined, so "12 of 3" gives 123; no digits or an int overflow gives 0.
    /// </summary>
    static int Count(string s) => int.TryParse(new string((s ?? "").Where(char.IsDigit).ToArray()), out var n) ? n : 0;

    // FM's popup reports a TrainingValueModifier rounded; positive values keep two decimals
    // here, with a decimal comma in German.
    static string TrainingText(string raw)
    {
        raw = (Bind.Plain(raw) ?? "").Trim();
        if (raw.Length == 0) return "";
        // Only a number counts: FM adds a header row reading just "Training" (VALUE_MODIFIERS.md).
        if (!float.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            || v <= 0f)
            return "";
        // e.g. 1.234 shows as "1,23" in German and "1.23" otherwise.
        return v.ToString("0.00", Plugin.German ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture);
    }

    // FM's tactics panel read into a small pitch: every visible position indicator becomes a
    // dot, known position names at fixed spots, dark indicators as small muted dots
    // (PITCH_SELECTOR.md).
    static (VisualElement, int) FmPitch(VisualElement grid)
    {
        VisualElement pitch = ProfileExtras.Pitch();
        pitch.AddToClassList("jm-hp__pitch");
        pitch.style.width = 140f; pitch.style.height = 88f;

        VisualElement block = Part(grid, "PlayerPositionalTooltip", "PlayerPositionalAbilityTooltipBlock");
        VisualElement panel = block == null ? null : Tree.Find(block, x => Tree.TypeName(x) == "FMTacticsPanel");
        if (panel == null) return (pitch, 0);
        Rect r = panel.worldBound;
        // A panel under 4 px is not laid out yet, and dividing by its size would scatter the dots.
        if (r.width < 4f || r.height < 4f) return (pitch, 0);

        // Each indicator: its box's midpoint relative to the panel.
        var read = new List<(string name, Color color, float x, float y)>();
        float? F(string cx, bool x)
        {
            foreach (var t in read) if (t.name == cx) return x ? t.x : t.y;
            return null;
        }
        foreach (VisualElement sh in panel.Query().Build().ToList())
        {
            if (Tree.TypeName(sh) != "FMPitchIndicator") continue;
            VisualElement bx = Tree.Find(sh, x => x.ClassListContains("position-attribute-indicator__smaller")
                                               || x.ClassListContains("position-attribute-indicator"));
            if (bx == null || !Shown.Visible(bx)) continue;
            Rect lr = bx.layout;
            if (lr.width < 2f) continue;
            Color fill = bx.resolvedStyle.backgroundColor;
            // A box drawn with an image and a clear background takes its colour from the image
            // tint.
            if (fill.a < .15f && bx.resolvedStyle.backgroundImage.texture != null)
                fill = bx.resolvedStyle.unityBackgroundImageTintColor;
            if (fill.a < .15f) continue;
            Rect wb = bx.worldBound;
            Vector2 ctr = wb.center;
            string nm = (sh.name ?? "").ToUpperInvariant();
            // The midpoint is stored as a fraction of the panel, e.g. x 70 in a panel starting at
            // 0 and 140 wide gives .5.
            read.Add((nm, fill, (ctr.x - r.x) / r.width, (ctr.y - r.y) / r.height));
        }
        // Spots from Place are mirrored when FM draws the keeper right of the striker. With GK or
        // ST absent there is no flip, and FM's own positions are never mirrored.
        bool flipX = F("GK", true) is float gkx && F("ST", true) is float stx && gkx > stx;
        // Left and right are swapped when FM draws DL below DR.
        bool flipY = F("DL", false) is float dlt && F("DR", false) is float drt && dlt > drt;
        int shown = 0, hisCount = 0;
        var hisList = new List<string>();
        foreach (var (name, col, bx0, by0) in read)
        {
            var fixedPos = Place(name);
            float bx = fixedPos?.x ?? Mathf.Clamp(bx0, 0f, 1f);
            float by = fixedPos?.y ?? Mathf.Clamp(by0, 0f, 1f);
            if (fixedPos != null) { if (flipX) bx = 1f - bx; if (flipY) by = 1f - by; }
            // An indicator with every channel under .25 becomes a 6 px muted dot with no colour of
            // its own and does not count as his.
            bool faint = col.r < .25f && col.g < .25f && col.b < .25f;
            float d = faint ? 6f : 10f;
            VisualElement dot = new VisualElement { pickingMode = PickingMode.Ignore };
            dot.AddToClassList("jm-hp__pdot"); if (faint) dot.AddToClassList("jm-hp__pdot--none");
            dot.style.position = Position.Absolute;
            // The dot centre stays 7 px inside the pitch, e.g. bx 0 gives a centre at 7 and, for a
            // 10 px dot, left 2.
            dot.style.left = Mathf.Clamp(bx * 140f, 7f, 133f) - d / 2f;
            dot.style.top = Mathf.Clamp(by * 88f, 7f, 81f) - d / 2f;
            // Alpha is forced to 1 so a translucent FM fill draws solid.
            if (!faint) dot.style.backgroundColor = new Color(col.r, col.g, col.b, 1f);
            pitch.Add(dot);
            shown++; if (!faint) hisCount++;
            hisList.Add($"{name} {ColorUtility.ToHtmlStringRGB(col)} {(fixedPos != null ? "fixed" : $"FM {bx0:0.00}/{by0:0.00}")}");
        }
        string logged = string.Join(", ", hisList);
        // At most 10 distinct layouts are logged; the count is checked first, so the set stops
        // growing.
        if (PitchLogged.Count < 10 && PitchLogged.Add(logged))
            Plugin.Logger.LogInfo($"Popup, positions from FM's pitch ({r.width:0}×{r.height:0}, goal {(flipX ? "right" : "left")}, left side {(flipY ? "bottom" : "top")}): {shown} dots, {hisCount} of them his – {logged}.");
        return (pitch, shown);
    }

    // Fixed spot of a position name on the small pitch: x towards goal, y from the left side.
    // Names not known here keep FM's own dot position.
    internal static (float x, float y)? Place(string name)
    {
        // The side comes from the last letter, e.g. "ML" gives .17 and "MR" .83.
        float y = name.EndsWith("L") ? .17f : name.EndsWith("R") ? .83f : .5f;
        float? x = name switch
        {
            "GK" => .07f,
            "DL" or "DC" or "DR" => .21f,
            "WBL" or "WBR" => .34f,
            "DM" or "DMC" => .39f,
            "ML" or "MC" or "MR" => .56f,
            "AML" or "AMC" or "AMR" => .73f,
            "FC" or "ST" or "STC" => .9f,
            _ => null
        };
        if (name == "GK" || name == "ST" || name == "STC" || name == "FC" || name == "DM") y = .5f;
        // Unknown names give null, so FmPitch keeps FM's own position.
        return x is float xx ? (xx, y) : null;
    }

    // FM's own tooltip component owns this template: the plugin's popups are registered with
    // their tooltip and hotspot, and entries whose elements are gone are dropped.
    public static void Own(VisualElement tpl)
    {
        // Entries whose tooltip or hotspot has left its panel are dropped first, so a detached
        // pair never counts as a duplicate or gets kicked.
        OwnTips.RemoveAll(t => t.tip == null || t.tip.panel == null || t.hotspot == null || t.hotspot.panel == null);
        Tooltip tip = Tree.Find(tpl, x => x.ClassListContains("appearAnimation"))?.TryCast<Tooltip>();
        VisualElement hot = HotIn(tpl);
        // A tooltip is registered once, compared by reference; a second call for the same template
        // adds nothing.
        if (tip != null && hot != null && !OwnTips.Any(t => ReferenceEquals(t.tip, tip)))
            OwnTips.Add((tip, hot));
        if (tip == null || hot == null)
            if (Logged.Add("notip"))
                Plugin.Logger.LogInfo($"Popup: FM's tooltip ({tip != null}) or hotspot ({hot != null}) missing in the plugin's template.");
    }

    // The element FM's tooltip hangs on in a template: the control whose hover opens FM's popup.
    static VisualElement HotIn(VisualElement tpl) => TipIn(tpl)?.hierarchy.parent;

    // A plugin popup still empty after a while: its hotspot is hidden so FM's popup closes
    // and opens again.
    static void Kick(VisualElement grid, float waited)
    {
        // Only one kick runs at a time, and a popup empty for under half a second is left alone.
        if (_kick != null || waited < .5f) return;
        // Its grid only, and at most twice per hotspot.
        foreach (var (tip, hot) in OwnTips)
        {
            if (tip == null || tip.panel == null || hot == null || hot.panel == null) continue;
            VisualElement root = null;
            try { root = tip.Root; } catch (Exception) { }
            if (root == null || !Within(grid, root)) continue;
            // A missing key leaves n at 0, so the first kick stores 1; a hotspot kicked twice ends
            // the search without trying other entries.
            if (Kicks.TryGetValue(hot.Pointer, out var n) && n >= 2) return;
            Kicks[hot.Pointer] = n + 1;
            // Hiding the hotspot makes FM close its popup; _kick keeps the hotspot, grid and start
            // time.
            hot.style.display = DisplayStyle.None;
            _kick = (hot, grid, Time.unscaledTime, false);
            if (KickLogged++ < 12)
                Plugin.Logger.LogInfo($"Popup: empty after {waited:0.0} s – FM's popup closed and opened again (try {n + 1}).");
            return;
        }
        if (Logged.Add("kicknone" + grid.Pointer) && Logged.Count < 80)
            Plugin.Logger.LogInfo($"Popup: empty after {waited:0.0} s and not one of the plugin's own popups – left as FM's.");
    }

    // After a closed unseen show, FM's layer is held until it has been given back.
    static bool HoldWanted()
    {
        if (_hold is not (VisualElement ui, float after, float until) h) return false;
        float now = Time.unscaledTime;
        // Before the after time the layer is held whatever FM's window does.
        if (now < h.after) return true;
        bool open = false;
        try { open = IsOpen(h.ui); } catch (Exception) { }
        // Once after has passed, the layer is held only while FM's window is open, and never past
        // until.
        if (open && now < h.until) return true;
        // Clearing the hold means it is logged and given back only once.
        _hold = null;
        if (HoldLogged++ < 6)
            Plugin.Logger.LogInfo($"Popup preload: FM's layer given back {now - h.after + .15f:0.00} s after the unseen show was closed (FM's window {(open ? "STILL there" : "gone")}).");
        return false;
    }

    public static bool Preloading => _pre != null;

    public static string PreloadWho => _pre?.Who ?? "";

    public static bool Busy => _pre != null || _settle != null || _reopen != null;

    // Opens FM's popup for a template unseen, behind the veil.
    public static bool Preload(VisualElement tpl, Action done, string who, float max = 1.5f, bool open = false)
    {
        if (_pre != null || tpl == null) return false;
        // Only one preload at a time; an unseen one also waits for a pending settle or reopen,
        // while an open preload may run alongside them.
        if (!open && (_settle != null || _reopen != null)) return false;
        Tooltip tip = TipIn(tpl);
        Tooltip.TooltipManipulator man = Man(tip);
        if (tip == null || man == null)
        {
            if (Logged.Add("prenotip"))
                Plugin.Logger.LogInfo($"Popup preload ({who}): FM's tooltip ({tip != null}) or its manipulator ({man != null}) missing.");
            return false;
        }
        Pre pre = new Pre { M = man, Tip = tip, Tpl = tpl, Since = Time.unscaledTime, Done = done, Who = who, Max = max, Open = open };
        _veilFlat = false;
        // Veiled before the show and again after it, so the window FM opens during ShowTooltip or
        // Hurry is covered as well.
        HideFloating(pre);
        try
        {
            if (tip.Root != null) tip.Root.style.opacity = 0f;
        }
        catch (Exception) { }
        // _pre is set before the show, so VeilWanted is already true while FM builds its window.
        _pre = pre;
        EverShown.Add(tip.Pointer);
        Tooltip.TooltipManipulator.ShowTooltip(man);
        Hurry(man, tip, who);
        HideFloating(pre);
        return true;
    }

    // FM's show delay skipped: its scheduled show runs now, or its window is shown directly.
    static void Hurry(Tooltip.TooltipManipulator man, Tooltip tip, string who)
    {
        // Once ShowInternal has thrown, Hurry does nothing for the rest of the session.
        if (_hurryOff || man == null || tip == null) return;
        string what = "";
        bool ran = false;
        try
        {
            IVisualElementScheduledItem item = man.m_scheduledMouseOver;
            if (item != null && item.isActive)
            {
                // A delay of 0 runs FM's pending show on the next scheduler pass instead of after
                // its hover delay.
                item.ExecuteLater(0L);
                what = "FM's scheduled show run now";
                ran = true;
            }
            else
                what = item == null ? "no scheduled show" : "scheduled show not active";
        }
        catch (Exception ex) { what = "scheduled show: " + ex.Message; }
        if (!ran)
        {
            try
            {
                Tooltip.Visuals vis = Tooltip.s_visuals;
                Tooltip active = vis?.ActiveTooltip;
                // The window is forced open only when it already serves this tooltip and is still
                // hidden; another tooltip's window is left untouched.
                if (vis != null && active != null && active.Pointer == tip.Pointer && !vis.IsVisible)
                {
                    vis.ShowInternal();
                    what += ", FM's ShowInternal";
                }
                else
                    what += $", window serves {(active == null ? "nothing" : active.Pointer == tip.Pointer ? "this tooltip" : "another tooltip")} (visible {vis?.IsVisible})";
            }
            catch (Exception ex)
            {
                what += ", ShowInternal failed: " + ex.Message;
                _hurryOff = true;
            }
        }
        if (_hurryLogs++ < 10)
            Plugin.Logger.LogInfo($"Popup: FM's show delay for {who} – {what}.");
    }

    static VisualElement FloatingBox()
    {
        try { return Tooltip.Visuals.s_floatingElement?.m_root; }
        catch (Exception) { return null; }
    }

    static void HideFloating(Pre p)
    {
        Veil();
    }

    // FM's floating layer out of sight: transparent, hidden and shrunk, its own values kept once for Unveil.
    // A flat veil keeps the layer's own scale, so FM's window can still be measured.
    static void Veil()
    {
        VisualElement root = FloatingBox();
        if (root == null) return;
        // A new layer gives the old one back before its own values are kept.
        if (!_veiled || _veilRoot?.Pointer != root.Pointer)
        {
            Unveil();
            _veilFade = root.style.opacity;
            _veilVis = root.style.visibility;
            _veilScale = root.style.scale;
            _veilRoot = root;
            _veiled = true;
        }
        root.style.opacity = 0f;
        root.style.visibility = Visibility.Hidden;
        root.style.scale = _veilFlat ? _veilScale : new StyleScale(new Scale(new Vector3(0.001f, 0.001f, 1f)));
    }

    // The veil lifted: the popup's own style values come back, unset ones as unset.
    static void Unveil()
    {
        if (!_veiled) return;
        // Cleared first, so a second call does nothing.
        _veiled = false;
        VisualElement root = _veilRoot;
        _veilRoot = null;
        if (root == null) return;
        try
        {
            // An Undefined or Null keyword means the popup had no inline value, so it is cleared
            // back to unset and the stylesheet applies again.
            if (_veilFade.keyword == StyleKeyword.Undefined || _veilFade.keyword == StyleKeyword.Null)
                root.style.opacity = StyleKeyword.Null;
            else
                root.style.opacity = _veilFade;
            if (_veilVis.keyword == StyleKeyword.Undefined || _veilVis.keyword == StyleKeyword.Null)
                root.style.visibility = StyleKeyword.Null;
            else
                root.style.visibility = _veilVis;
            if (_veilScale.keyword == StyleKeyword.Undefined || _veilScale.keyword == StyleKeyword.Null)
                root.style.scale = StyleKeyword.Null;
            else
                root.style.scale = _veilScale;
            // The root, a deadline 0.6 s ahead and the restored keywords are kept for _rootCheck.
            _rootCheck = (root, Time.unscaledTime + .6f, $"{_veilFade.keyword}/{_veilVis.keyword}/{_veilScale.keyword}");
        }
        catch (Exception) { }
    }

    static bool VeilWanted => _pre != null
        || (_settle != null && !_settle.Visible)
        || _reopen != null
        || HoldWanted();
}
