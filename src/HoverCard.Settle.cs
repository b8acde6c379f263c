using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    /// <summary>
    /// FM's hover pop-up, shown by us: FM builds it unseen first, then its window is held hidden until it
    /// stands still, moved beside the hovered control so it never covers it, shown, and held there until
    /// it closes – after which the position is given back to FM.
    /// </summary>
    static partial class HoverCard
    {
        /// <summary>
        /// FM's floating layer after the unseen show, checked once: if it came out shrunk (scale near
        /// zero), its inline scale is cleared so the default look settles on its own.
        /// </summary>
        static void RootCheck()
        {
            var rc = _rootCheck;
            // Runs only once the unseen show is over, nothing is veiled and the scheduled moment
            // has come; otherwise the check stays pending for a later frame.
            if (rc == null || !(_pre == null && !_veiled && Time.unscaledTime >= rc.Value.at)) return;
            // Cleared before the checks below, so the layer is inspected at most once even if a
            // later step throws.
            _rootCheck = null;
            var root = rc.Value.root;
            if (root?.panel == null) return;
            var live = root.resolvedStyle;
            float realScale = live.scale.value.x;
            bool shrunk = realScale < 0.01f;
            // StyleKeyword.Null removes only the inline scale, so the stylesheet value applies
            // again.
            if (shrunk) root.style.scale = new StyleScale(StyleKeyword.Null);
            // The first six checks are logged, and a shrunk layer is always logged.
            if (RootLogged++ < 6 || shrunk)
                Plugin.Logger.LogInfo($"Popup preload: FM's floating layer after the unseen show – opacity {live.opacity:0.##}, {live.visibility}, scale {realScale:0.###} (saved keywords {rc.Value.who})"
                    + (shrunk ? " – STILL SHRUNK, reset" : "") + ".");
        }

        /// <summary>
        /// One of our own jobs per frame, each in its own try, so a broken job costs only its own
        /// moment and the others still run.
        /// </summary>
        static void PreloadStep()
        {
            // A job that throws loses its pending state, so it cannot throw again on every
            // following frame.
            try { RootCheck(); }
            catch (Exception) { _rootCheck = null; }
            try { GiveBackStep(); }
            catch (Exception) { _giveBack = null; }
            try { SettleStep(); }
            catch (Exception e) { if (Logged.Add("settle" + e.Message)) Plugin.Logger.LogWarning("Popup, calm show: " + e.Message); EndSettle("error"); }
            if (_reopen is { } ro && Time.unscaledTime >= ro.at)
            {
                // The reopen is one-shot: cleared before it is tried.
                _reopen = null;
                var hot = HotIn(ro.tpl);
                // The second show happens only while the hovered control is still on a panel,
                // pickable, and under the pointer; otherwise only the veil goes back.
                if (hot == null || hot.panel == null || hot.pickingMode != PickingMode.Position
                    || !MouseInput.InPanel(hot, out var resume) || !hot.worldBound.Contains(resume))
                { RestoreVeil(ro.veil); }
                else
                {
                    try { Tooltip.TooltipManipulator.ShowTooltip(ro.m); }
                    catch (Exception e) { Plugin.Logger.LogInfo("Popup: FM's ShowTooltip failed – " + e.Message); }
                    Hurry(ro.m, TipIn(ro.tpl), "the second show");
                    StartSettle(ro.tpl, ro.veil);
                }
            }
            // The veil is lifted once nothing needs it, and put back while an opening is held off
            // and no unseen show is running.
            if (_veiled && !VeilWanted) Unveil();
            else if (_veiled && _hold != null && _pre == null) Veil();

            var p = _pre;
            if (p == null) return;
            HideFloating(p);
            VisualElement czn = null;
            try { czn = p.Tip.Root; } catch (Exception) { }
            var czBlock = czn == null ? null : Tree.ByName(czn, "PlayerAttributesBlock");
            var czGrid = czBlock == null ? null : Grid(czBlock);
            var czd = czGrid == null ? null : Read(czGrid);
            // "Full" means FM sent a named player with at least 10 attributes.
            bool full = czd != null && czd.Name.Length > 0 && czd.Attributes >= 10;
            float waited = Time.unscaledTime - p.Since;
            // The moment FM opens its window, measured once: a short while after it, the unseen show is done.
            if (p.OpenSince == 0f && IsOpen(p.Tpl)) p.OpenSince = Time.unscaledTime;
            // OpenSince of zero means "not seen open yet"; the show counts as done 0.1 s after FM
            // opened it.
            bool opened = p.OpenSince > 0f && Time.unscaledTime - p.OpenSince >= 0.1f;
            // Waits until the player arrives, FM has shown it for 0.1 s, or p.Max seconds have
            // passed.
            if (!full && !opened && waited < p.Max) return;

            if (PreLogged++ < 16)
                Plugin.Logger.LogInfo(!full
                    ? $"Popup preload ({p.Who}): unseen first show {(opened ? $"done – FM showed it after {p.OpenSince - p.Since:0.00} s" : $"ended after {waited:0.0} s WITHOUT FM showing it")}, no player yet (name '{czd?.Name}', {czd?.Attributes ?? 0} attributes){(p.Open ? " – closed and shown again" : "")}."
                    : $"Popup preload ({p.Who}): FM sent {czd.Name} after {waited:0.0} s – unseen first show done{(p.Open ? ", shown as it is" : "")}.");
            EndPreload(full ? "done" : "timeout", full);
        }

        /// <summary>
        /// The unseen first show is over. If the pop-up is open and FM sent the player, it is settled and
        /// shown as it is; otherwise FM's pop-up is hidden and held off for a moment, and if it was open
        /// it is shown again shortly after, as an ordinary opening.
        /// </summary>
        public static void EndPreload(string why, bool full = false)
        {
            var p = _pre;
            // Cleared before anything else, so a second call returns at once.
            _pre = null;
            if (p == null) return;
            // Drops the inline opacity so FM's own style decides again.
            try { if (p.Tip?.Root != null) ((VisualElement)p.Tip.Root).style.opacity = StyleKeyword.Null; }
            catch (Exception) { }
            // A reopen needs the pop-up open, the player sent, and the pop-up not parked.
            bool reopen = p.Open && full && !p.Parked;   // closed while parked: FM's way is already right
            // Never opened and no player: its pointer is taken out of EverShown.
            if (p.OpenSince == 0f && !full) EverShown.Remove(p.Tip.Pointer);   // it was never shown
            if (!reopen)
            {
                // The pop-up has been made up: hide it again and hold off FM's opening for a moment.
                try { if (p.M != null) Tooltip.TooltipManipulator.HideTooltip(p.M); }
                catch (Exception e) { Plugin.Logger.LogInfo("Popup preload: FM's HideTooltip failed – " + e.Message); }
                float n = Time.unscaledTime;
                // Two moments are held, 0.15 s and 0.8 s ahead; at n = 10 they are 10.15 and 10.8.
                _hold = (p.Tpl, n + 0.15f, n + 0.8f);
            }
            if (p.Open)
            {
                if (reopen) StartSettle(p.Tpl, p);        // fresh, calm showing – ALIGN-THEN-REVEAL
                else if (p.M != null) _reopen = (p.M, p.Tpl, Time.unscaledTime + 0.05f, p);
                else RestoreVeil(p);
            }
            else RestoreVeil(p);
            // Runs last, once all state above is set; its exceptions are swallowed.
            try { p.Done?.Invoke(); } catch (Exception) { }
        }

        static void RestoreVeil(Pre p)
        {
            if (!VeilWanted) Unveil();
        }

        /// <summary>
        /// Keep FM's re-shown pop-up hidden and wait until its window stands still (SettleStep); only then
        /// is it moved beside the control and shown.
        /// </summary>
        static void StartSettle(VisualElement tpl, Pre veil)
        {
            // "new" ends any running settle without its log line but still gives back its veil and
            // translate.
            EndSettle("new");
            _hold = null;
            _veilFlat = false;   // if this one has to measure too, let it say so itself
            // Without a preload record, a fresh one serves only as the veil.
            if (veil == null) veil = new Pre { Tpl = tpl, Since = Time.unscaledTime };
            HideFloating(veil);   // right away – the next frame is already culled
            _settle = new Settle { Tpl = tpl, Since = Time.unscaledTime, Veil = veil };
        }

        static void EndSettle(string why)
        {
            var st = _settle;
            _settle = null;
            if (st == null) return;
            _veilFlat = false;
            if (!st.Visible && why != "new" && SettleLogged++ < 16)
                Plugin.Logger.LogInfo($"Popup: calm show ended unseen after {Time.unscaledTime - st.Since:0.00} s – {why} (FM showed it: {st.OpenAt > 0}, player frames {st.FullFrames}, still {st.Still}).");

            // FM's window was never shown by us: the veil is given back.
            if (!st.Visible) RestoreVeil(st.Veil);
            // Our correction translate goes back to FM: right away if the show never became visible,
            // else once FM's window is covered or after a few seconds (GiveBackStep).
            if (st.Body != null && st.Pinned)
            {
                // Any earlier pending give-back is carried out first, before this one takes its
                // slot.
                GiveBackPlace();
                _giveBack = (st.Body, st.Ours, st.BodyOld, Time.unscaledTime);
                // A show that never became visible gives its translate back at once.
                if (!st.Visible) GiveBackPlace();
            }
        }

        /// <summary>
        /// Hands our correction translate back to FM's window – only if the window still holds exactly
        /// what we set, so nothing from outside is undone.
        /// </summary>
        static void GiveBackPlace()
        {
            if (_giveBack is not { } gb) return;
            _giveBack = null;
            // The old value is restored only if the translate still equals ours, so a value set by
            // someone else stays.
            try { if (gb.body != null && gb.body.style.translate == new StyleTranslate(gb.ours)) gb.body.style.translate = gb.old; }
            catch (Exception) { }
        }

        static void GiveBackStep()
        {
            if (_giveBack is not { } gb) return;
            var body = gb.body;
            // Given back at the latest 3 s after the settle ended, or at once when the body is
            // gone from its panel.
            bool done = body == null || body.panel == null || Time.unscaledTime - gb.at > 3f;
            if (!done)
            {
                // Still ours while the whole chain is visible; given back once it is covered: display
                // none, not visible, or its opacity multiplied down to almost nothing.
                try
                {
                    float cov = 1f;
                    // Opacities multiply up the chain; for example 0.5 × 0.1 × 0.3 = 0.015, which
                    // counts as covered. The walk stops early once the product is at or below
                    // 0.02.
                    for (var v = body; v != null && cov > 0.02f; v = v.hierarchy.parent)
                    {
                        var s = v.resolvedStyle;
                        if (s.display == DisplayStyle.None || s.visibility != Visibility.Visible) { cov = 0f; break; }
                        cov *= s.opacity;
                    }
                    done = cov <= 0.02f;
                }
                catch (Exception) { done = true; }   // panel already dead – nothing left to give back
            }
            if (done) GiveBackPlace();
        }

        /// <summary>
        /// FM's own window for a hover pop-up: breadth first below the floating layer, down through the
        /// wrappers that cover (nearly) the whole layer, the first shown element of at least 100×80.
        /// </summary>
        static VisualElement PopupBody(VisualElement root)
        {
            if (root == null) return null;
            // Children larger than 80 % of this area count as full-screen wrappers; on a 1920×1080
            // root, anything above 1,658,880 px².
            float area = root.worldBound.width * root.worldBound.height;
            var q = new Queue<VisualElement>();
            q.Enqueue(root);
            int guard = 0;
            // Caps the search at 400 dequeued elements.
            while (q.Count > 0 && guard++ < 400)
            {
                var v = q.Dequeue();
                for (int i = 0; i < v.hierarchy.childCount; i++)
                {
                    var c = v.hierarchy[i];
                    if (c.resolvedStyle.display == DisplayStyle.None) continue;   // a culled branch
                    var wb = c.worldBound;
                    // Children that are neither wrappers nor at least 100×80 are skipped and not
                    // searched below.
                    if (wb.width * wb.height > area * 0.8f) q.Enqueue(c);   // the flat layout of the whole screen – down into it
                    else if (wb.width >= 100 && wb.height >= 80) return c;      // FM's body, one level down
                }
            }
            return null;
        }

        static void SettleStep()
        {
            var st = _settle;
            if (st == null) return;
            float now = Time.unscaledTime;
            bool open = IsOpen(st.Tpl);
            if (!st.Visible)
            {
                HideFloating(st.Veil);   // every settle frame – next frame's culling is enough when FM opens a frame late
                // Ends when FM closes the pop-up after opening it, or never opens it within 1.4 s.
                if (!open) { if (st.OpenAt > 0) EndSettle("FM closed it before it stood still"); else if (now - st.Since > 1.4f) EndSettle("FM did not show it within 1.4 s"); return; }
                if (st.OpenAt == 0f) st.OpenAt = now;
                var layer = FloatingBox();
                if (st.Body == null || st.Body.panel == null) st.Body = PopupBody(layer);   // a found body belongs to one build-over; a rebuild replaces it
                if (st.Body == null)   // not found in the floating layer: ask the Tooltip's own Root
                    try { st.Body = TipIn(st.Tpl)?.Root; } catch (Exception) { }
                VisualElement czGrid = null;
                try { var czBlock = Tree.ByName(TipIn(st.Tpl)?.Root, "PlayerAttributesBlock"); czGrid = czBlock == null ? null : Grid(czBlock); } catch (Exception) { }
                var czd = czGrid == null ? null : Read(czGrid);
                if (czd != null && czd.Name.Length > 0 && czd.Attributes >= 10) st.FullFrames++;
                if (st.Body != null)
                {
                    var o = st.Body.worldBound.position;
                    // Still is measured in movement, not by equality: FM's box may nudge by fractions
                    // of a pixel on frames that otherwise change nothing, so anything that no longer
                    // travels counts as standing still.
                    if ((o - st.Last).sqrMagnitude < 1f) st.Still++; else st.Still = 0;
                    st.Last = o;
                }
                bool noBox = Tree.ByClass(st.Tpl, "object-preview-hover-hotspot") == null;   // non-player readers have no box to draw
                bool boxDrawn = noBox || BoxDrawn(czGrid);
                if (!boxDrawn && czd != null && czd.Name.Length > 0 && czd.Attributes >= 10) { _nextScan = 0; _nextDraw = 0; }   // no wait for the next scan
                // Ready when the player was seen on two frames (or no box is needed), the window
                // stood still for two frames, and the box is drawn.
                bool held = (st.FullFrames >= 2 || noBox) && st.Still >= 2 && boxDrawn;
                // Otherwise the pop-up is shown anyway 0.3 s after FM's opening if the box is
                // drawn, else after 0.8 s.
                if (!held && now - st.OpenAt < (boxDrawn ? 0.3f : 0.8f)) return;

                // First one more hidden frame to measure, then moved beside the control (Beside), then shown.
                if (!st.Measured) { st.Measured = true; _veilFlat = true; HideFloating(st.Veil); return; }
                // Moved is set first, so Beside runs once. When it moved something, the reveal
                // waits a frame so the new spot is in place first.
                if (!st.Moved) { st.Moved = true; if (Beside(st)) return; }

                st.Visible = true;
                RestoreVeil(st.Veil);
                if (st.Body != null)
                {
                    st.Pinned = true;
                    // Without an aimed spot, the place at reveal becomes the pin.
                    if (!st.Aimed) st.Pin = st.Body.worldBound.position;
                    // FM's translate is kept only the first time, so our own value is never saved
                    // as FM's.
                    if (!st.HaveOld) st.BodyOld = st.Body.style.translate;
                    st.HaveOld = true;
                }
                if (SettleLogged++ < 12)
                    Plugin.Logger.LogInfo($"Popup: shown after {now - st.Since:0.00} s ({now - st.OpenAt:0.00} s after FM's show) – "
                        + (!held ? $"waited long enough (player frames {st.FullFrames}, still {st.Still}, window {(st.Body != null ? "found" : "MISSING")})" : "FM's window stood still with the player")
                        + ", held there.");
                return;
            }
            if (!open) { EndSettle("closed"); return; }
            if (!st.Pinned || st.Body == null || st.Body.panel == null) return;
            var now2 = st.Body.worldBound.position;
            var diff = st.Pin - now2;
            if (diff.sqrMagnitude < 1f) return;
            // World pixels per layout pixel. A 300 px wide box with a layout width of 200 gives s
            // = 1.5, so a 15 px drift becomes a 10 px translate change.
            float s = st.Body.layout.width > 1f ? st.Body.worldBound.width / st.Body.layout.width : 1f;
            if (s <= 0.01f) s = 1f;
            var cur = st.Body.style.translate.value;
            st.Ours = new Translate(new Length(cur.x.value + diff.x / s, LengthUnit.Pixel), new Length(cur.y.value + diff.y / s, LengthUnit.Pixel));
            st.Body.style.translate = st.Ours;
        }

        /// <summary>Is our box drawn, and done loading, beside FM's grid?</summary>
        static bool BoxDrawn(VisualElement grid)
        {
            var parent = grid?.hierarchy.parent;
            var bx = parent == null ? null : Tree.ByName(parent, BoxName);
            return bx != null && !bx.ClassListContains("jm-hp--loading");
        }

        /// <summary>
        /// Put FM's window beside the touched control (and the pointer), to the right if there is room,
        /// else to the left, else on the wider side, vertically centred on it and kept on the panel. The
        /// correction is a translate, never a width. Returns whether it moved something, so SettleStep's
        /// order is measure, then move, then reveal.
        /// </summary>
        static bool Beside(Settle st)
        {
            var body = st.Body;
            if (body == null || body.panel == null) return false;
            var mine = body.worldBound;
            // NaN or tiny bounds mean layout is not done; nothing is placed.
            if (float.IsNaN(mine.width) || mine.width < 20 || mine.height < 20) return false;
            Rect anchor = default;
            bool any = false;
            // The reading's own control first – FM's box must not cover it; the pointer widens the
            // anchor, or stands in for it when the control cannot be resolved.
            try
            {
                var hot = HotIn(st.Tpl);
                var wb = hot == null ? default : hot.worldBound;
                // A control with NaN or sub-pixel width, or lying more than 1000 px off to the
                // left, is not used as an anchor.
                if (hot != null && hot.panel != null && !float.IsNaN(wb.width) && wb.width >= 1 && wb.x > -1000f) { anchor = wb; any = true; }
            }
            catch (Exception) { }
            if (MouseInput.InPanel(body, out var at))
            {
                // The pointer counts as a 6×6 square around it.
                var ar = new Rect(at.x - 3, at.y - 3, 6, 6);
                anchor = any ? Rect.MinMaxRect(Math.Min(anchor.xMin, ar.xMin), Math.Min(anchor.yMin, ar.yMin), Math.Max(anchor.xMax, ar.xMax), Math.Max(anchor.yMax, ar.yMax)) : ar;
                any = true;
            }
            if (!any) return false;
            var panel = body.panel.visualTree.worldBound;
            if (float.IsNaN(panel.width) || panel.width < 100) return false;
            float gap = 14f;   // enough that no control of the opposite line sits under the box
            float right = anchor.xMax + gap, left = anchor.xMin - gap - mine.width;
            // Right if the box fits with a 4 px margin, else left, else against the edge on the
            // wider side. With anchor xMax 900, width 400 and panel xMax 1920: right = 914, and
            // 1314 ≤ 1916, so 914.
            float bx = right + mine.width <= panel.xMax - 4 ? right
                     : left >= panel.xMin + 4 ? left
                     : panel.xMax - anchor.xMax >= anchor.xMin - panel.xMin ? panel.xMax - 4 - mine.width : panel.xMin + 4;
            // When the box is taller than the panel, the upper bound is raised to the lower one,
            // so the top edge wins.
            float by = Math.Clamp(anchor.center.y - mine.height / 2, panel.yMin + 4, Math.Max(panel.yMin + 4, panel.yMax - 4 - mine.height));
            var d = new Vector2(bx, by) - mine.position;
            if (d.sqrMagnitude < 1f) return false;
            float s = body.layout.width > 1f ? body.worldBound.width / body.layout.width : 1f;   // px per pixel
            if (s <= 0.01f) s = 1f;
            if (!st.HaveOld) { st.BodyOld = body.style.translate; st.HaveOld = true; }   // FM's own translate, whatever it is – kept to give back
            // Only an inline translate value is built on; a keyword counts as zero.
            bool known = body.style.translate.keyword == StyleKeyword.Undefined;
            var cur = body.style.translate.value;
            float tx = known ? cur.x.value : 0f, ty = known ? cur.y.value : 0f;
            st.Ours = new Translate(new Length(tx + d.x / s, LengthUnit.Pixel), new Length(ty + d.y / s, LengthUnit.Pixel));
            body.style.translate = st.Ours;
            st.Pinned = true;
            st.Aimed = true;   // the spot is chosen here, not by the first corrections after the show
            st.Pin = new Vector2(bx, by);
            if (AvoidLogged++ < 12)
                Plugin.Logger.LogInfo($"Popup: FM's window {mine.width:0}×{mine.height:0} at {mine.x:0},{mine.y:0}, name at {anchor.x:0},{anchor.y:0} {anchor.width:0}×{anchor.height:0} – put {(bx > anchor.xMax ? "right" : "left")} of it at {bx:0},{by:0} before it is seen.");
            return true;
        }

        /// <summary>The Tooltip control behind one marked element – the same route FM's builders take.</summary>
        public static Tooltip TipIn(VisualElement tpl)
        {
            if (tpl == null) return null;
            try { return Tree.Find(tpl, x => Tree.TypeName(x) == "Tooltip", 0)?.TryCast<Tooltip>(); }
            catch (Exception) { return null; }
        }

        static Tooltip.TooltipManipulator Man(Tooltip tip)
        {
            try { return tip?.m_manipulator; }
            catch (Exception) { return null; }
        }

        /// <summary>Is this control the one whose unseen first taking is running right now?</summary>
        public static bool IsPreloading(VisualElement tpl)
        {
            if (_pre == null) return false;
            var tip = TipIn(tpl);
            // The same Tooltip is recognised by its native pointer, not by wrapper identity.
            return tip != null && _pre.Tip.Pointer == tip.Pointer;
        }

        /// <summary>
        /// Is FM's hover pop-up open for this control right now? Its root is shown and parented (within
        /// ten levels) under the floating-element-root layer.
        /// </summary>
        public static bool IsOpen(VisualElement tpl)
        {
            VisualElement root = null;
            try { root = TipIn(tpl)?.Root; } catch (Exception) { }
            if (root == null || root.panel == null || root.resolvedStyle.display == DisplayStyle.None) return false;
            int guard = 0;
            // Looks at most ten ancestors up.
            for (var v = root.hierarchy.parent; v != null && guard < 10; v = v.hierarchy.parent, guard++)
                if (v.name == "floating-element-root") return true;
            return false;
        }

        public static bool InPopup(VisualElement tpl, Vector2 at)
        {
            if (!IsOpen(tpl)) return false;
            // A root narrower than 2 px is not laid out yet and never contains the point.
            try { var wb = ((VisualElement)TipIn(tpl).Root).worldBound; return wb.width > 1 && wb.Contains(at); }
            catch (Exception) { return false; }
        }
    }
}
