/*
 * Builds the staff hover popup on the club page. StaffBoxOpen creates a remapper box with a
 * clickable head, and StaffBoxStep runs each tick to bind the staff entry, attach the game's
 * values block and then show either that block (once it has rows) or the own attribute columns.
 * StaffBoxPlace puts the box beside the row once layout has a real size. A hook on Unity's log
 * watches for remap and binding errors and switches the block, or the staff table, off at once; a
 * text file keeps the block off and StaffBlockUsable reads it. StaffDraw is a separate, simpler
 * card on the canvas that uses the same StaffHead layout with two fact columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace IxveVia;

internal static partial class ClubOverview // FM's staff list at the title, page "Club"
{
    /// <summary>
    /// Returns the first usable value among the bound paths of attribute ai, or "" when Attrs is
    /// null, the children run out or no path passes StaffUsable. Attrs children are laid out flat:
    /// each StaffAttrs entry owns Item4.Length consecutive children. So if entries 0 and 1 have 2
    /// and 3 paths, attribute 2 starts at child 5.
    /// </summary>
    private static string StaffAttr(StaffInfo info, int ai)
    {
        var attrs = info?.Attrs;
        if (attrs == null) return "";
        int index = 0;
        for (int i = 0; i < ai; i++) index += StaffAttrs[i].Item4.Length;
        for (int p = 0; p < StaffAttrs[ai].Item4.Length && index + p < attrs.childCount; p++)
        {
            string v = Bind.Value(attrs[index + p]).Trim();
            if (StaffUsable(v)) return v;
        }
        return "";
    }

    // FM values block on the staff popup, logged for the first few staff members
    private static void StaffCheck(StaffRow s, StaffInfo info, BindingRemapperBox box)
    {
        // Runs once per StaffInfo, and only after the values have been present for 2.5 s so late
        // bindings have had time to arrive. Checked is set before the log cap, so capped calls are
        // not repeated either.
        if (info?.Attrs == null || info.Checked || Time.unscaledTime - info.AttrsAt < 2.5f) return;
        info.Checked = true;
        // Post-increment: calls that find the counter at 0 to 3 log and later ones return, so four
        // staff members get logged.
        if (_staffDiagLogs++ >= 4) return;
        var sb = new System.Text.StringBuilder();
        int index = 0, got = 0;
        // Walks the same flat layout as StaffAttr and counts non-empty answers. index keeps
        // running past the attribute children.
        foreach (var a in StaffAttrs)
            foreach (var path in a.Item4)
            {
                string v = index < info.Attrs.childCount ? Bind.Value((VisualElement)info.Attrs[index]).Trim() : "";
                index++;
                if (v.Length == 0) continue;
                got++;
                sb.Append(path).Append('=').Append(v.Length > 30 ? v.Substring(0, 30) : v).Append(", ");
            }
        var diag = new System.Text.StringBuilder();
        // The diagnostic paths are bound after all attribute paths, so their children follow at
        // the index reached above; missing children are logged as empty quotes.
        foreach (string p in StaffDiag)
        {
            string v = index < info.Attrs.childCount ? Bind.Value((VisualElement)info.Attrs[index]).Trim() : "";
            index++;
            diag.Append(p).Append("='").Append(v.Length > 40 ? v.Substring(0, 40) : v).Append("' ");
        }
        Plugin.Logger.LogInfo($"Club page, staff values of {s.Name}: {got} answers {(got > 0 ? "(" + sb.ToString().TrimEnd(' ', ',') + ")" : "")}; " +
            $"FM paths: {diag.ToString().Trim()}; " +
            $"FM block {(box?.Block != null ? StaffBlockRows(box.Block) + " rows" : "missing")}.");
    }

    /// <summary>
    /// Counts rows as the sum of hierarchy children of every element named "View". StaffBoxStep
    /// takes a count above zero to mean the block is filled.
    /// </summary>
    private static int StaffBlockRows(VisualElement block)
    {
        if (block == null) return 0;
        int n = 0;
        foreach (var v in block.Query("View").Build().ToList()) n += v.hierarchy.childCount;
        return n;
    }

    // own draw: two columns, left Technical/Goalkeeping, right Mental/Physical;
    // each group with its own head and a colored rating per attribute
    private static void StaffOwnDraw(BindingRemapperBox box, StaffInfo info)
    {
        var holder = box.Holder;
        if (holder == null) return;
        // values arriving later must redraw the columns of an already loaded person too
        var vals = new string[StaffAttrs.Length];
        var snap = new System.Text.StringBuilder();
        for (int i = 0; i < StaffAttrs.Length; i++) { vals[i] = StaffAttr(info, i); snap.Append(vals[i]).Append('|'); }
        // Values older than 3 s switch the empty-state text from "loading" to "in the profile".
        bool preload = info != null && info.AttrsAt > 0 && Time.unscaledTime - info.AttrsAt > 3f;
        snap.Append(preload);
        if (box.Own?.panel != null && box.OwnKey == snap.ToString()) return;
        box.OwnKey = snap.ToString();
        // A missing or detached element is rebuilt and added to the holder again.
        if (box.Own == null || box.Own.panel == null)
        {
            box.Own = new VisualElement { name = "jm-co-staffown", pickingMode = PickingMode.Ignore };
            box.Own.style.position = Position.Relative;
            box.Own.style.flexShrink = 0;
            holder.Add(box.Own);
        }
        var own = box.Own;
        own.Clear();
        bool de = Plugin.German;
        // w is the box width minus its 12 px padding on each side. The two columns share what is
        // left after a 24 px gap.
        float w = StaffBoxW - 24, colW = (w - 24) / 2, rowH = 26, headH = 28;
        var accent = El(own, 0, 0, w, 1, null);
        accent.style.backgroundColor = new Color(Gold.r, Gold.g, Gold.b, 0.35f);
        int attrCount = 0;
        float y = 0;
        // Left column draws groups 0 then 3, right column groups 1 then 2.
        var pair = new[] { new[] { 0, 3 }, new[] { 1, 2 } };
        for (int side = 0; side < 2; side++)
        {
            // Each side keeps its own vertical cursor starting below the accent line; y keeps the
            // taller side for the final height.
            float x = side * (colW + 24), dy = 14;
            foreach (int g in pair[side])
            {
                var rows = new List<int>();
                for (int i = 0; i < StaffAttrs.Length; i++)
                    if (StaffAttrs[i].Item1 == g && vals[i].Length > 0)
                        rows.Add(i);
                // A group without any value gets neither a head nor rows.
                if (rows.Count == 0) continue;
                var head = El(own, x, dy, colW, headH, null);
                head.style.backgroundColor = new Color(0.2f, 0.188f, 0.17f, 1f);
                Round(head, 4);
                T(head, de ? StaffGroupDe[g] + "-Werte" : StaffGroupEn[g] + " Attributes", 10, 5, 13.5f, Gold, "sb", colW - 120, TextAnchor.UpperLeft);
                T(head, de ? "Wert" : "Ability", colW - 110, 5, 13.5f, Mu, "sb", 100, TextAnchor.UpperRight);
                dy += headH + 2f;
                for (int k = 0; k < rows.Count; k++)
                {
                    int i = rows[k];
                    attrCount++;
                    var r = El(own, x, dy, colW, rowH, null);
                    // Odd rows get a faint stripe.
                    if (k % 2 == 1) r.style.backgroundColor = new Color(1, 1, 1, 0.035f);
                    T(r, de ? StaffAttrs[i].Item2 : StaffAttrs[i].Item3, 10, 4, 14.5f, Tx, "r", colW - 70, TextAnchor.UpperLeft);
                    // Ratings of 16 and up are gold, 11 to 15 mid grey, 1 to 15 are banded by
                    // these thresholds, and 0 or below has no background. For example, "14" falls
                    // in the 11 to 15 band.
                    int num = Int(vals[i]);
                    var rate = El(r, colW - 46, 3, 36, 20, null);
                    Round(rate, 4);
                    Color bg2, br2;
                    if (num >= 16) { bg2 = Gold; br2 = new Color(0.12f, 0.1f, 0.06f, 1f); }
                    else if (num >= 11) { bg2 = new Color(0.3f, 0.282f, 0.255f, 1f); br2 = Tx; }
                    else if (num > 0) { bg2 = new Color(0.2f, 0.188f, 0.17f, 1f); br2 = Mu; }
                    else { bg2 = new Color(0, 0, 0, 0); br2 = Tx; }
                    rate.style.backgroundColor = bg2;
                    T(rate, vals[i], 0, 1, 14, br2, "sb", 36, TextAnchor.UpperCenter);
                    dy += rowH;
                }
                dy += 12;
            }
            y = Math.Max(y, dy);
        }
        // When nothing was drawn, everything but the accent line is dropped, a status text is
        // shown and the height is fixed at 34.
        if (attrCount == 0)
        {
            own.Clear();
            own.Add(accent);
            T(own, preload ? (de ? "Werte im Profil (Klick)" : "Attributes in the profile (click)")
                           : (de ? "Werte kommen …" : "Attributes loading …"), 0, 12, 13f, Mu, "r", w, TextAnchor.UpperLeft);
            y = 34;
        }
        own.style.height = y + 4;
    }

    /// <summary>
    /// Marker file whose presence keeps the values block off across sessions.
    /// </summary>
    private static string StaffOffFile => Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia", "staff-block-off.txt");

    // FM block in the staff popup, off at once
    // when FM complains about its own remap
    private static bool StaffBlockUsable()
    {
        // The file is checked only once, and the result is cached in the nullable. A failed check
        // counts as not off.
        if (_staffBlockOff is null)
        {
            try { _staffBlockOff = File.Exists(StaffOffFile); } catch { _staffBlockOff = false; }
            if (_staffBlockOff == true) Plugin.Logger.LogInfo("Club page: FM values block in the staff popup is off (staff-block-off.txt – delete it to try again).");
        }
        if (_staffBlockOff == true) return false;
        // Without the complete template the popup shows no values. The message is logged once per
        // key.
        if (!Templates.Complete(StaffBlockTpl))
        {
            Once("staffblockwait", "Club page: FM NonPlayerAttributesBlock_Tooltip not complete yet – staff popup without values until FM knows it.");
            return false;
        }
        // The log hook is installed only when the block is actually going to be used.
        HookLog();
        return true;
    }

    private static void HookLog()
    {
        // The flag is set before the attempt, so a failed hook is not retried. It leaves the block
        // off in memory only, without the file.
        if (_logHooked) return;
        _logHooked = true;
        try
        {
            Application.logMessageReceived +=
                DelegateSupport.ConvertDelegate<Application.LogCallback>((System.Action<string, string, LogType>)OnFmLog);
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning("Club page: FM log not readable (" + e.Message + ") – FM values block in the staff popup stays off.");
            _staffBlockOff = true;
        }
    }

    // immediate off: FM reports a failed remap or binding exception while our table or block is alive
    private static void OnFmLog(string text, string stack, LogType type)
    {
        try
        {
            if (text == null) return;
            // Only these three message patterns trigger a switch-off; all other log lines return
            // here.
            if (text.IndexOf("Failed to remap", System.StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("Unable to cast NullReference", System.StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("Exception fired while notifying bindings", System.StringComparison.OrdinalIgnoreCase) < 0) return;
            // An error within 8 s of the staff table being built is blamed on the table, which is
            // then removed and marked off instead of the block.
            if (_staffTable != null && Time.unscaledTime - _staffTableAt < 8f)
            {
                // the report belongs to the staff table, not the popup
                _staffTableOff = true;
                try { File.WriteAllText(StaffTableOffFile, System.DateTime.Now.ToString("s") + " " + text); } catch { }
                Plugin.Logger.LogWarning($"Club page: FM reported '{text}' for the staff table – table removed and switched off at once (staff-table-off.txt).");
                try { _staffTable.RemoveFromHierarchy(); } catch { }
                _staffTable = null;
                return;
            }
            // a report long after the block was opened, with the box closed, no longer blames the staff block
            if (_staffBlockOff == true || (Time.unscaledTime - _staffBlockAt > 4f && _staffBox == null)) return;
            _staffBlockOff = true;
            // The marker file holds a timestamp and the message, so the next session starts with
            // the block off.
            try { File.WriteAllText(StaffOffFile, System.DateTime.Now.ToString("s") + " " + text); }
            catch { }
            Plugin.Logger.LogWarning($"Club page: FM reported '{text}' for the values block in the staff popup – block removed and switched off at once (staff-block-off.txt).");
            try { _staffBox?.Holder?.RemoveFromHierarchy(); } catch { }
            // The holder is also taken out of the modal hover set, then the box state and key are
            // reset so nothing redraws it.
            if (_staffBox?.Holder != null) Hover.Modal.Remove(_staffBox.Holder);
            _staffBox = null;
            _staffKey = "";
        }
        catch { /* logging must not meddle with logging */ }
    }

    // staff box: FM remapper with the own head on top
    private static void StaffBoxOpen(StaffRow s, StaffInfo info)
    {
        // The box is a binding remapper, so the game's bindings can later resolve the staff item
        // set on it.
        var box = Bind.Remap("jmnone", "game");
        box.name = "jm-co-staffbox";
        box.pickingMode = PickingMode.Position;
        box.style.position = Position.Absolute;
        box.style.width = StaffBoxW;
        box.style.backgroundColor = new Color(0.118f, 0.110f, 0.102f, 0.985f);
        Round(box, 8);
        Border(box, 1, new Color(0.914f, 0.753f, 0.165f, 0.55f));
        box.style.paddingLeft = box.style.paddingRight = 12;
        box.style.paddingBottom = 12;
        box.style.overflow = Overflow.Hidden;
        box.style.flexDirection = FlexDirection.Column;
        // Starts far off screen; StaffBoxPlace moves it once layout has a size.
        box.style.left = -4000; box.style.top = 0; // placed after the first clean layout tick, no pop at 0,0
        _layer.Add(box);
        Bind.Now(box);
        Hover.Modal.Add(box);
        // Since starts the 3 s deadline that StaffBoxStep gives for setting the item.
        _staffBox = new BindingRemapperBox { Holder = box, Index = s.Index, Since = Time.unscaledTime };
        // Starting the blame window at open lets OnFmLog attribute early errors to this popup.
        _staffBlockAt = Time.unscaledTime;
        var head = new VisualElement { name = "jm-co-staffhead", pickingMode = PickingMode.Position };
        head.style.position = Position.Relative;
        head.style.flexShrink = 0;
        box.Add(head);
        _staffHead = head;
        StaffHeadRedraw(s, info);
        // Index and name are copied so the click handler uses the row as it was when the popup
        // opened.
        int idx = s.Index;
        string who = s.Name;
        Hover.OnClick(head, () => {
            // The link probe is looked up at click time; a null probe is logged and still passed
            // on.
            var probe = RowProbe(Staff, idx, "Name");
            Plugin.Logger.LogInfo($"Club page: click on the staff popup of {who}{(probe == null ? " – no link from FM" : "")}.");
            FmNav.OpenLink(who, probe);
        });
    }

    // staff box per tick: set the item, add FM's values block, then FM's rows or the own values
    private static void StaffBoxStep(StaffRow s)
    {
        var box = _staffBox;
        if (box?.Holder?.panel == null) return;
        // Setting the item is retried each tick. After 3 s without success the box gives up and
        // stays without the block.
        if (!box.Set)
        {
            if (Time.unscaledTime - box.Since > 3f)
            {
                Once("staffboxset", "Club page: FM staff entry could not be set on the popup – without values.");
                box.Set = true;
            }
            else if (BindList.SetItem(_host, box.Holder, "person", Staff, box.Index))
            {
                // The capitalised name is set as well; the result is ignored.
                BindList.SetItem(_host, box.Holder, "Person", Staff, box.Index); // harmless if absent
                box.Set = true;
                // The block template is created only after the item is set, so its bindings find
                // the person.
                var block = Templates.Instantiate(StaffBlockTpl);
                if (block == null) Once("staffblocknone", "Club page: FM NonPlayerAttributesBlock_Tooltip missing – staff popup without values.");
                else
                {
                    block.style.flexShrink = 0;
                    // hidden until FM fills its rows
                    block.style.display = DisplayStyle.None;
                    box.Holder.Add(block);
                    box.Block = block;
                    // The blame window restarts, because binding the block is where the game's
                    // errors are expected.
                    _staffBlockAt = Time.unscaledTime;
                    Bind.Now(block);
                    Once("staffblock", $"Club page: FM values block in the staff popup bound (first: {s.Name}).");
                }
            }
        }
        // A row without a StaffInfo entry passes null on; StaffOwnDraw and StaffCheck handle null.
        var inf = StaffInfos.TryGetValue(s.Index, out var info) ? info : null;
        StaffAttrLoad(inf, s.Index);
        StaffCheck(s, inf, box);
        // Once the block shows rows, Rows stays true for this box and the game's block replaces
        // the own columns.
        if (!box.Rows && box.Block != null && StaffBlockRows(box.Block) > 0)
        {
            box.Rows = true;
            Once("staffrows", $"Club page: FM values block in the staff popup shows rows (first: {s.Name}) – FM's block instead of the own values.");
        }
        if (box.Rows)
        {
            if (box.Block.style.display.value != DisplayStyle.Flex) box.Block.style.display = DisplayStyle.Flex;
            if (box.Own != null) { try { box.Own.RemoveFromHierarchy(); } catch { } box.Own = null; }
            // FM's rows may be rebuilt mid-life: recolor every few ticks
            if (Time.unscaledTime >= box.NextPaint)
            {
                // The block is repainted every 0.25 s, because its rows may be rebuilt with fresh
                // styles.
                box.NextPaint = Time.unscaledTime + 0.25f;
                FmRecolor.Paint(box.Block);
            }
        }
        else StaffOwnDraw(box, inf);
        // Placement runs every tick, so the box follows the row and its changing height.
        StaffBoxPlace(s);
    }

    // places the staff box beside the row, inside the layer
    private static void StaffBoxPlace(StaffRow s)
    {
        var box = _staffBox?.Holder;
        if (box == null || s.Row.panel == null) return;
        // NaN or tiny sizes mean layout has not run yet; the box stays off screen until a later
        // tick.
        float bw = box.layout.width, bh = box.layout.height;
        if (float.IsNaN(bw) || bw < 10 || float.IsNaN(bh) || bh < 10) return;    // layout not yet done: next tick
        var lay = _layer.layout;
        var rw = s.Row.worldBound;
        var tl = _layer.WorldToLocal(new Vector2(rw.xMin, rw.yMin));
        var br = _layer.WorldToLocal(new Vector2(rw.xMax, rw.yMax));
        // For example, with the row starting at x 300 and a box 500 wide, x would be -198, which
        // is below 4, so the box goes to the row's right edge minus 2.
        float x = tl.x - bw + 2;          // left of the row; no room there: right of the row
        if (x < 4) x = br.x - 2;
        float top = tl.y - 20;            // a little above the row
        // A box that would run past the layer's bottom is pulled up, but never above 4.
        if (!float.IsNaN(lay.height) && top + bh > lay.height - 4) top = Math.Max(4, lay.height - bh - 4);
        // Styles are written only on a change above half a pixel, to avoid a restyle every tick.
        if (Math.Abs(box.resolvedStyle.left - x) > 0.5f) box.style.left = x;
        if (Math.Abs(box.resolvedStyle.top - top) > 0.5f) box.style.top = top;
    }

    // staff head: face from the row, FM texts, facts
    private static void StaffHeadRedraw(StaffRow s, StaffInfo info)
    {
        var pop = _staffHead;
        if (pop == null) return;
        pop.Clear();
        // Three columns lay the facts beside the picture; the width leaves out the box padding.
        float ph = StaffHead(pop, s, info, StaffBoxW - 24, 3);
        pop.style.height = ph;
    }

    // own card draw: face from the row, FM texts, fact fields (measured fields only)
    private static float StaffHead(VisualElement pop, StaffRow s, StaffInfo info, float w, int cols)
    {
        bool de = Plugin.German;
        // The face sits at x 0 in the padded box and at x 14 in the stand-alone card.
        Round(pop, cols > 2 ? 0 : 14, 14, 64, Face(s.Id, s.Name));
        float tx = cols > 2 ? 78 : 90;
        T(pop, s.Name, tx, 14, 19, Tx, "sb", cols > 2 ? 300 : w - 104);
        T(pop, s.Job, tx, 39, 13.5f, Gold, "bc", cols > 2 ? 300 : w - 140);
        // A flag is drawn only for a nation id above 0 and when an image comes back.
        var flag = s.Nation > 0 ? FmImages.Nation(s.Nation, "jm-co__flag") : null;
        if (flag != null)
        {
            flag.style.position = Position.Absolute;
            flag.style.left = tx; flag.style.top = 60;
            flag.style.width = 24; flag.style.height = 16;
            flag.pickingMode = PickingMode.Ignore;
            pop.Add(flag);
        }
        var facts = new List<(string Label, string Value)>();
        for (int i = 0; i < StaffFacts.Length; i++)
        {
            string v = StaffFact(info, i);
            // Empty and "-" facts are hidden, and "0" too, except for the entry keyed "Age".
            if (v.Length == 0 || v == "-") continue;
            if (v == "0" && StaffFacts[i].Item1 != "Age") continue;
            facts.Add((de ? StaffFacts[i].Item2 : StaffFacts[i].Item3, v));
        }
        if (cols > 2)
        {
            // facts in three columns beside the picture
            float bx = 400, colW = (w - bx) / 3;
            // Facts start at x 400, to the right of name and job, in three equal columns.
            if (facts.Count == 0) T(pop, de ? "FM liefert die Daten noch …" : "FM is still sending the details …", bx, 18, 12f, Dim, "r", w - bx);
            for (int k = 0; k < facts.Count; k++)
            {
                // For example, fact 4 goes to column 1 of row 1: x is bx plus colW and y is 44.
                float x = bx + (k % 3) * colW, y = 12 + (k / 3) * 32;
                T(pop, facts[k].Label.ToUpperInvariant(), x, y, 10.5f, Mu, "bc", colW - 8);
                T(pop, facts[k].Value, x, y + 13, 13, Tx, "sb", colW - 8);
            }
            // The row count is rounded up. With 5 facts there are 2 rows, giving 84, and the 92
            // minimum wins.
            int rows = (facts.Count + 2) / 3;
            return Math.Max(92, 12 + rows * 32 + 8);
        }
        // In the two-column card the facts sit below the picture, starting at y 88, 34 px per row.
        float fy = 88;
        if (facts.Count == 0) T(pop, de ? "FM liefert die Daten noch …" : "FM is still sending the details …", 90, 64, 12f, Dim, "r", w - 104);
        for (int i = 0; i < facts.Count; i++)
        {
            float x = 14 + (i % 2) * ((w - 28) / 2), y = fy + (i / 2) * 34;
            T(pop, facts[i].Label.ToUpperInvariant(), x, y, 10.5f, Mu, "bc", (w - 40) / 2);
            T(pop, facts[i].Value, x, y + 13, 13, Tx, "sb", (w - 40) / 2);
        }
        // For example, 3 facts make 2 rows, so the height is 88 + 68 + 8 = 164.
        return fy + ((facts.Count + 1) / 2) * 34 + 8;
    }

    // own pop-up beside the row
    private static VisualElement StaffDraw(StaffRow s, StaffInfo info)
    {
        // A fixed 430 px card on the canvas, not in the layer that holds the staff box.
        var pop = El(_canvas, 0, 0, 430, 0, "jm-co__staffpop"); pop.style.backgroundColor = new Color(0.118f, 0.110f, 0.102f, 0.98f);
        Round(pop, 8);
        Border(pop, 1, new Color(0.914f, 0.753f, 0.165f, 0.55f));
        pop.style.overflow = Overflow.Hidden;
        // The card is at least 96 tall even when the head needs less.
        float ph = Math.Max(StaffHead(pop, s, info, 430, 2), 96);
        pop.style.height = ph;
        var rw = s.Row.worldBound;
        var tl = _canvas.WorldToLocal(new Vector2(rw.xMin, rw.yMin));
        var br = _canvas.WorldToLocal(new Vector2(rw.xMax, rw.yMax));
        float cw = _canvas.layout.width, ch = _canvas.layout.height;
        // Placed right of the row, and flipped to the left when it would pass the canvas width.
        float x = br.x - 2;
        if (!float.IsNaN(cw) && cw > 0 && x + 430 > cw) x = tl.x - 430 + 2;
        float top = tl.y - 8;
        // A card that would run off the bottom is moved up to end 4 px above it, but never above
        // 0.
        if (!float.IsNaN(ch) && ch > 0 && top + ph > ch) top = Math.Max(0, ch - ph - 4);
        pop.style.left = x; pop.style.top = top;
        int idx = s.Index; string who = s.Name;
        // Same click behaviour as the staff box head: it opens the person's link through the
        // game's navigation.
        Hover.OnClick(pop, () => { var probe = RowProbe(Staff, idx, "Name"); Plugin.Logger.LogInfo($"Club page: click on the staff popup of {who}{(probe == null ? " – no link from FM" : "")}."); FmNav.OpenLink(who, probe); });
        return pop;
    }
}
