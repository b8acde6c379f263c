using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    /// <summary>
    /// A copy of a text FM drew itself, in colours that are right on this theme, by a label WE put where
    /// they had theirs; theirs goes on doing everything else, only ink-transparent. Layout, the rest,
    /// is untouched, so what is meant to be underlined is wherever their text is. Only what FM sets.
    /// </summary>
    internal static class InkText
    {
        private const string InkHex = "#211D18";
        private static float _next;
        private static int _ticks;
        /// <summary>
        /// Matches #FFF, #FFFFFF and #FFFFFFFF only. The \b rules out a longer run such as
        /// #FFFFFFFE.
        /// </summary>
        private static readonly Regex White = new Regex("(color\\s*=\\s*\"?)#(?:FFFFFF|FFFFFFFF|FFF)\\b(\"?)", RegexOptions.IgnoreCase);
        private static readonly Dictionary<IntPtr, M> All = new Dictionary<IntPtr, M>();
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static readonly Regex StyleOpen = new Regex("<style\\s*=\\s*\"?[^\">]*\"?\\s*>", RegexOptions.IgnoreCase);
        private static readonly Regex StyleClose = new Regex("</style\\s*>", RegexOptions.IgnoreCase);
        private static readonly Regex AnyColour = new Regex("(<color\\s*=\\s*\"?)#([0-9A-Fa-f]{3,8})(\"?\\s*>)", RegexOptions.IgnoreCase);
        private static readonly Regex LinkOpen = new Regex("<link\\b", RegexOptions.IgnoreCase);
        private static readonly Regex TagBefore = new Regex("<[^<>]*>$");

        /// <summary>
        /// One per text of theirs, keyed in All by theirs' native pointer.
        /// </summary>
        private sealed class M
        {
            public TextElement Fm;
            public Label L;                 // our copy, where theirs is
            public string Owner, Src;
            public StyleFloat OldOpacity;
            public Rect At;
            public Color Colour;
            public int Reset;
            public string Sig;
            public bool Hot;
            public List<int> Spaced;        // the links that get a room before them
            public PickingMode OldPick;
            public bool Picked;
            public string Room;             // the invisible run put before those links
            public string RoomSig;          //   the font signature it was found for
            public float RoomWidth;         //   and the width it made
            public float Font = -1f;
            public string TextRoom = "";
            public string Given = "";
        }

        private static string WithRoom(string text, List<int> links, string room)
        {
            if (links == null || links.Count == 0 || string.IsNullOrEmpty(room))
                return text;
            MatchCollection ms = LinkOpen.Matches(text);
            System.Text.StringBuilder b = new System.Text.StringBuilder(text);
            // Inserting from the last link back to the first keeps the found indexes of earlier
            // links valid, since text is only ever added after them.
            for (int i = ms.Count - 1; i >= 0; i--)                 // end to start, so earlier places stay where they are
            {
                // Links are counted by their "<link" tags in order of appearance, from 0, so links
                // {1} means the second link in the text.
                if (!links.Contains(i)) continue;
                int at = ms[i].Index;
                // Walks back over opening tags directly before the link, like <b> or <color>. It
                // stops at a closing tag or <br>, which belong to the text before.
                while (at > 0)       // before the opening tags that lead the link, so the room goes
                {                    //   outside them
                    Match t = TagBefore.Match(text.Substring(0, at));
                    if (!t.Success || t.Value.StartsWith("</") || t.Value.StartsWith("<br", StringComparison.OrdinalIgnoreCase)) break;
                    at = t.Index;
                }
                b.Insert(at, room);
            }
            return b.ToString();
        }
        // their light colours are put to ink; darker ones stay as they are
        private static string Inked(string text)
        {
            text = AnyColour.Replace(text, m => Light(m.Groups[2].Value) ? m.Groups[1].Value + InkHex + m.Groups[3].Value : m.Value);
            // styled words are drawn underlined
            text = StyleOpen.Replace(text, "<u>");
            return StyleClose.Replace(text, "</u>");
        }
        private static bool Light(string hex)
        {
            // A 3 or 4 digit colour is widened from its first three digits, so "FFF" becomes
            // "FFFFFF". Any alpha digits are never read.
            if (hex.Length == 3 || hex.Length == 4) hex = "" + hex[0] + hex[0] + hex[1] + hex[1] + hex[2] + hex[2];
            if (hex.Length < 6) return false;
            float r = Convert.ToInt32(hex.Substring(0, 2), 16) / 255f, g = Convert.ToInt32(hex.Substring(2, 2), 16) / 255f, b = Convert.ToInt32(hex.Substring(4, 2), 16) / 255f;
            // The weights sum to 1. #FFFFFF gives 1.0 and is inked, while #808080 gives about 0.50
            // and stays.
            return 0.2126f * r + 0.7152f * g + 0.0722f * b > 0.6f;      // its luminance — white is 1
        }
        public static bool HasWhite(string text)
        {
            // The plain search for "color" spares the regex on texts that have no colour tag at
            // all.
            return !string.IsNullOrEmpty(text) && text.IndexOf("color", StringComparison.OrdinalIgnoreCase) >= 0 && White.IsMatch(text);
        }

        public static Label CopyOf(VisualElement e)
        {
            M m;
            return e != null && All.TryGetValue(e.Pointer, out m) ? m.L : null;
        }
        public static bool Has(VisualElement e) { return e != null && All.ContainsKey(e.Pointer); }

        public static void Keep(TextElement t, Color colour, string owner)
        {
            M m;
            // A copy still on a panel is kept as it is. Only its colour follows the owner.
            if (All.TryGetValue(t.Pointer, out m) && m.L != null && m.L.panel != null)
            {
                m.Colour = colour;          // the owner may brighten its own part on hover
                return;
            }
            // The old copy's label is taken down here, and its entry is overwritten just below.
            if (m != null) Drop(m);         // theirs replaced theirs — an old copy is nothing
            VisualElement parent = t.hierarchy.parent;
            if (parent == null) return;
            // Their opacity is saved before it is set to 0, so Drop can give it back.
            m = new M { Fm = t, Colour = colour, Owner = owner, OldOpacity = t.style.opacity, L = new Label { name = "jm-ink", pickingMode = PickingMode.Ignore } };
            m.L.enableRichText = true;
            // Absolute and without margins, so their layout x and y can be used as they are.
            m.L.style.position = Position.Absolute;
            m.L.style.marginLeft = m.L.style.marginRight = m.L.style.marginTop = m.L.style.marginBottom = 0;
            // Placed right after theirs, so ours is drawn on top of it.
            parent.hierarchy.Insert(parent.hierarchy.IndexOf(t) + 1, m.L);
            All[t.Pointer] = m;
            // Synced before theirs goes transparent, so the copy has text and place as theirs
            // disappears.
            Sync(m);
            t.style.opacity = 0f;
            if (Logged.Add(owner + t.name) && Logged.Count < 40) Plugin.Logger.LogInfo($"Ink ({owner}): FM's text #{t.name} made transparent, own ink copy on top.");
        }

        // a sibling of ours with the name theirs had and no copy yet — the text that replaced theirs
        private static TextElement Successor(M m)
        {
            VisualElement p = m.L?.hierarchy.parent;
            string n = m.Fm?.name;
            if (p == null || p.panel == null || string.IsNullOrEmpty(n)) return null;
            for (int i = 0; i < p.hierarchy.childCount; i++)
            {
                VisualElement c = p.hierarchy[i];
                // Theirs itself and texts that already have a copy are skipped.
                if (c.name != n || c.Pointer == m.Fm.Pointer) continue;
                TextElement t = c.TryCast<TextElement>();
                if (t != null && !All.ContainsKey(t.Pointer)) return t;
            }
            return null;
        }

        // the tables (guru ranking, membership log) that cut every text to the column it is in
        public static bool InTableRow(VisualElement t) { return TableCell(t, true) != null; }
        private static VisualElement TableCell(VisualElement t, bool rowToo)
        {
            // At most 12 levels up. A text deeper in a cell than that counts as outside a table.
            for (int n = 0; t?.hierarchy.parent != null && n < 12; n++)        // up to the table's own column, or its row
            {
                VisualElement p = t.hierarchy.parent;
                if (p.ClassListContains("streamed-table__cell")) return p;
                if (rowToo) { if (p.ClassListContains("streamed-table__row") || p.ClassListContains("virtualised-list__item")) return p; }
                t = p;
            }
            return null;
        }

        private static void Sync(M m)
        {
            TextElement t = m.Fm;
            string src = t.text ?? "";
            // The text is unchanged, but a room found since must still be put in. Clearing Src
            // forces the remake below.
            if (src == m.Src && m.Spaced != null)
            {
                string probe = RoomFor(m) ?? "";    // a room found anew since remakes the text
                if (probe != m.TextRoom) m.Src = null;
            }
            if (src != m.Src)
            {
                m.Src = src;
                string room = m.Spaced == null ? null : RoomFor(m);
                m.TextRoom = room ?? "";
                m.Given = Inked(WithRoom(src, m.Spaced, room));
                m.L.text = m.Given;
                // Every run between tags becomes "…", so the log shows the tag structure without
                // the words.
                string shape = Regex.Replace(src, "(?<=>)[^<]+", "…");
                if (Logged.Add("shape" + m.Fm.name + shape) && Logged.Count < 80) Plugin.Logger.LogInfo($"Ink ({m.Owner}): FM's text #{m.Fm.name} now {(shape.Length > 220 ? shape.Substring(0, 220) + "…" : shape)}");
            }
            IResolvedStyle rs = t.resolvedStyle;
            DisplayStyle show = (rs.display == DisplayStyle.None || rs.visibility == Visibility.Hidden) ? DisplayStyle.None : DisplayStyle.Flex;
            // Set when the value differs, or while the display still comes from a keyword rather
            // than an explicit value.
            if (m.L.style.display.value != show || m.L.style.display.keyword != StyleKeyword.Undefined) m.L.style.display = show;
            Rect lay = t.layout;
            // NaN width means theirs has not been laid out yet. Nothing is moved until it has.
            if (!float.IsNaN(lay.width) && lay != m.At)
            {
                m.At = lay;
                m.L.style.left = lay.x; m.L.style.top = lay.y;
                m.L.style.width = lay.width; m.L.style.height = lay.height;
                // a cut text in a table (the guru ranking, the membership log) was cut off at their
                // column, which ends with the text rather than pulling the next one to it — widen ours to
                // run up to theirs, that cell's right edge, so the link under it is the whole name
                if (t.resolvedStyle.textOverflow == TextOverflow.Ellipsis && t.resolvedStyle.whiteSpace == WhiteSpace.NoWrap)
                {
                    VisualElement cell = TableCell(t, false);
                    // The cell's right edge, less 4 px, measured from where their text starts. A
                    // width found less than 2 px beyond theirs is left alone.
                    float room = cell == null ? 0f : cell.worldBound.xMax - 4f - t.worldBound.x;
                    if (room > lay.width + 2f && !float.IsNaN(room))
                    {
                        m.L.style.width = room;
                        if (Logged.Add("widen" + m.Owner)) Plugin.Logger.LogInfo($"Ink ({m.Owner}): a cut text in FM's table cell gets the cell's width ({(int)lay.width} → {(int)room} px).");
                    }
                }
                // Font is -1 until read. It is read on the first sync and after every layout
                // change, so FontSig does not run every frame.
                m.Font = -1f;   // the font is read again after a layout change
            }
            string sig = m.Font == -1f ? FontSig(rs) : null;
            if (sig != null) m.Font = rs.fontSize;
            if (sig != null && sig != m.Sig)
            {
                m.Sig = sig;
                IStyle st = m.L.style;
                st.fontSize = rs.fontSize;
                st.unityFontDefinition = rs.unityFontDefinition;
                st.unityFont = rs.unityFont;
                st.unityFontStyleAndWeight = rs.unityFontStyleAndWeight;
                st.letterSpacing = rs.letterSpacing;
                st.wordSpacing = rs.wordSpacing;
                st.unityParagraphSpacing = rs.unityParagraphSpacing;
                st.whiteSpace = rs.whiteSpace;
                st.unityTextAlign = rs.unityTextAlign;
                st.textOverflow = rs.textOverflow;
                st.unityTextOverflowPosition = rs.unityTextOverflowPosition;
                st.unityTextGenerator = rs.unityTextGenerator;      // their text is measured by it — match or the cut and the room come out different
                // Ours clips only where theirs ends in an ellipsis. Otherwise it may overflow like
                // theirs.
                st.overflow = rs.textOverflow == TextOverflow.Ellipsis ? Overflow.Hidden : Overflow.Visible;
                st.paddingLeft = rs.paddingLeft; st.paddingRight = rs.paddingRight; st.paddingTop = rs.paddingTop; st.paddingBottom = rs.paddingBottom;
                st.borderLeftWidth = rs.borderLeftWidth; st.borderRightWidth = rs.borderRightWidth; st.borderTopWidth = rs.borderTopWidth; st.borderBottomWidth = rs.borderBottomWidth;
                // Border widths are copied so the content box matches theirs. The borders
                // themselves are not drawn.
                st.borderTopColor = st.borderRightColor = st.borderBottomColor = st.borderLeftColor = new Color(0, 0, 0, 0);
            }
            if (m.L.style.color.value != m.Colour) m.L.style.color = m.Colour;     // bright on hover, then back
            float opacity = t.style.opacity.value;
            // their text is put back to transparent whenever something else made it show
            if (!m.Hot && (t.style.opacity.keyword != StyleKeyword.Undefined || (opacity != 0f && opacity > HotOpacity + 0.001f))) t.style.opacity = 0f;
        }

        // the measured width of a string in this text's style
        private static float Wide(TextElement t, string s)
        {
            try { return t.MeasureTextSize(s, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x; }
            catch (Exception) { return -1f; }               // not measurable at this moment — try again next time
        }

        private static string RoomFor(M m)
        {
            // only re-found when the look of their text changes, not once a frame
            string sig = m.Sig ?? "";
            // Cached per font signature. A failed search is cached as null too, until the
            // signature changes.
            if (m.RoomSig == sig) return m.Room;
            m.RoomSig = sig;
            m.Room = null; m.RoomWidth = 0f;
            Label l = m.L;
            float font = l.resolvedStyle.fontSize;
            // Anything under 6 px is taken as 14, so the wanted room is 17.5 px.
            if (float.IsNaN(font) || font < 6f) font = 14f;     // an inherited size can look empty at the moment it is asked
            // A room about 1.25 font sizes wide. At 14 px that is 17.5 px.
            float want = font * 1.25f;
            // Runs are measured between two x's and "xx" is subtracted, so the x's and any edge
            // spacing cancel out.
            float basic = Wide(l, "xx");
            if (basic <= 0f) { m.RoomSig = null; return null; }  // not drawn yet, or not right now — try again next time
            List<string> log = new List<string>();
            List<string> candidates = new List<string>();
            // invisible runs of zeros, then of M's, about the wanted width
            float zero, bold;
            // Width of one character: four of them are between the x's, hence the division by 4.
            zero = (Wide(l, "x0000x") - basic) / 4f;
            // At least one character. With zeros 8 px wide and 17.5 px wanted, round(2.19) gives 2
            // zeros.
            if (zero > 0.5f) candidates.Add("<color=#00000000>" + new string('0', Math.Max(1, (int)Math.Round(want / zero))) + "</color>");
            bold = (Wide(l, "xMMMMx") - basic) / 4f;
            if (bold > 0.5f) candidates.Add("<color=#00000000>" + new string('M', Math.Max(1, (int)Math.Round(want / bold))) + "</color>");
            foreach (string room in candidates)
            {
                float n = Wide(l, "x" + room + "x") - basic;
                log.Add($"{room.Replace("<", "‹").Replace(">", "›").Replace("\u00A0", "·")} {n:0.#} px");
                // Taken once it reaches 70% of the wanted width, for example 12.25 px of 17.5.
                if (!(n < want * 0.7f)) { m.Room = room; m.RoomWidth = n; break; }   // the first wide enough is taken
            }
            if (Logged.Add("room" + sig) && Logged.Count < 120) Plugin.Logger.LogInfo($"Ink ({m.Owner}): room before crests in #{m.Fm?.name} (font {font:0.#} px, want {want:0.#} px, generator {l.resolvedStyle.unityTextGenerator}) – {string.Join(", ", log)}" + (m.Room == null ? " – NOTHING makes room, no crests there." : " – taken the last one."));
            return m.Room;
        }

        // the width the room took, 0 where there is none
        public static float RoomWidth(VisualElement e)
        {
            M m;
            return e != null && All.TryGetValue(e.Pointer, out m) && m.Room != null ? m.RoomWidth : 0f;
        }
        // whether a room can be made in their text's style
        public static bool CanRoom(VisualElement e)
        {
            M m;
            return e != null && All.TryGetValue(e.Pointer, out m) && m.L != null && RoomFor(m) != null;
        }
        public static bool RoomIn(VisualElement e, string text)
        {
            M m;
            return e != null && All.TryGetValue(e.Pointer, out m) && m.Spaced != null && m.TextRoom.Length > 0 && m.Given.Contains(m.TextRoom);
        }

        // their text as it was handed to our label, room if any
        public static string Given(VisualElement e)
        {
            M m;
            return e != null && All.TryGetValue(e.Pointer, out m) ? m.Given : null;
        }
        public static string RoomState(VisualElement e, string text)
        {
            M m;
            return e != null && All.TryGetValue(e.Pointer, out m)
                ? $"spaced {(m.Spaced == null ? "none" : m.Spaced.Count.ToString())}, room '{(m.Room ?? "-").Replace("<", "‹").Replace(">", "›")}', in text '{m.TextRoom.Replace("<", "‹").Replace(">", "›")}', text has a see-through room {(text ?? "").Contains("<color=#00000000>")}, sig {m.Sig == m.RoomSig}"
                : "no copy";
        }
        // the text with our room taken out of it again
        public static string WithoutRoom(VisualElement e, string text)
        {
            M m;
            // Every occurrence of the room string is taken out, not only the first.
            return e == null || text == null || !All.TryGetValue(e.Pointer, out m) || string.IsNullOrEmpty(m.TextRoom) ? text : text.Replace(m.TextRoom, "");
        }

        public static List<TextElement> Texts(string owner)
        {
            List<TextElement> r = new List<TextElement>();
            foreach (M m in All.Values) if (m.Owner == owner && m.Fm != null && m.Fm.panel != null) r.Add(m.Fm);
            return r;
        }
        /// <summary>
        /// Null when the hovered text is no longer on a panel.
        /// </summary>
        public static (string, TextElement)? Hot { get { return _hot?.Fm?.panel != null ? ((string, TextElement)?)(_hot.Owner, _hot.Fm) : null; } }

        // the text with a link under the mouse: FM's own text is given a barely visible opacity while
        // it is hovered, and is checked once after a while
        private static M _hot;
        private static float _hotSince;
        private static bool _hotChecked;
        private static int _hotLogs;
        private const float HotOpacity = 0.01f;
        private static readonly HashSet<IntPtr> Quieted = new HashSet<IntPtr>();     // texts left out of hovering
        public static void Quiet(VisualElement e, bool on) { if (e != null) { if (on) Quieted.Add(e.Pointer); else Quieted.Remove(e.Pointer); } }
        public static bool IsHot(VisualElement e) { return _hot != null && e != null && _hot.Fm != null && _hot.Fm.Pointer == e.Pointer; }
        // finds the text with a link that the mouse is over, where FM's text is the topmost
        private static void HoverLinks()
        {
            // The first text that qualifies wins; the loop stops there.
            M best = null;
            foreach (M m in All.Values)
            {
                TextElement f = m.Fm;
                if (f?.panel == null) continue;
                if (Quieted.Contains(f.Pointer)) continue;
                if ((m.Src ?? "").IndexOf("<link", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!MouseInput.InPanel(f, out Vector2 m2)) continue;
                if (!f.worldBound.Contains(m2)) continue;
                // Our label ignores the pointer, so Pick finds theirs below it. Anything else on
                // top, such as a popup, rules this text out.
                VisualElement over = f.panel.Pick(m2);      // FM's own text or nothing there
                if (over == null || over.Pointer != f.Pointer) continue;
                best = m;
                break;
            }
            if (best != _hot)
            {
                // Theirs may already be gone from its panel. A failure here is swallowed so the
                // hover can move on.
                if (_hot != null) { _hot.Hot = false; try { if (_hot.Fm?.panel != null && !Quieted.Contains(_hot.Fm.Pointer)) _hot.Fm.style.opacity = 0f; } catch (Exception) { } }
                _hot = best; _hotSince = Time.unscaledTime; _hotChecked = false;
                if (best != null) { best.Hot = true; best.Fm.style.opacity = HotOpacity; }
            }
            if (_hot == null) return;
            // keep the hover opacity while this is the text being pointed at
        if (Math.Abs(_hot.Fm.style.opacity.value - HotOpacity) > 0.001f) _hot.Fm.style.opacity = HotOpacity;
            // Logged once per hovered text, after it has stayed under the mouse for 1.2 s.
            if (!_hotChecked && Time.unscaledTime - _hotSince > 1.2f)
            {
                _hotChecked = true;
                if (_hotLogs++ < 12)
                {
                    VisualElement popup = Tree.ByName(_hot.Fm.panel.visualTree, "PlayerReportHeaderTooltip");    // FM's own — the popup over the list
                    Plugin.Logger.LogInfo($"Ink ({_hot.Owner}): mouse 1.2 s on FM's link in #{_hot.Fm.name} ('{Cut(Bind.Plain(_hot.Src))}'), FM's text drawn – FM's player popup open: {popup != null && Shown.Visible(popup)}.");
                }
            }
        }
        private static string Cut(string s) { return s == null ? "" : s.Length > 60 ? s.Substring(0, 60) + "…" : s; }

        private static string FontSig(IResolvedStyle r)
        {
            // all that decides how their text is laid out and cut — a change restyles our copy and finds
            // the room anew
            return string.Join("|", r.fontSize, r.unityFontDefinition.fontAsset?.GetInstanceID() ?? 0,
                r.unityFontDefinition.font?.GetInstanceID() ?? 0, r.unityFont?.GetInstanceID() ?? 0, r.unityFontStyleAndWeight,
                r.letterSpacing, r.wordSpacing, r.unityParagraphSpacing, r.whiteSpace, r.unityTextAlign, r.textOverflow,
                r.unityTextOverflowPosition, r.unityTextGenerator,
                r.paddingLeft, r.paddingRight, r.paddingTop, r.paddingBottom, r.borderLeftWidth, r.borderRightWidth, r.borderTopWidth, r.borderBottomWidth);
        }

        // Puts a room before the given links in our copy, or takes it away; while spaced, their text lets
        // the pointer through and is left out of hovering. Returns whether anything changed.
        public static bool SetSpaced(TextElement t, List<int> links)
        {
            M m;
            if (t == null || !All.TryGetValue(t.Pointer, out m)) return false;
            // Copied, so later changes to the caller's list do not reach this text.
            links = links == null || links.Count == 0 ? null : new List<int>(links);
            // The same links in any order count as no change, and nothing is remade.
            if ((m.Spaced == null && links == null) || (m.Spaced != null && links != null && m.Spaced.Count == links.Count && !m.Spaced.Exists(x => !links.Contains(x)))) return false;
            m.Spaced = links;
            m.Src = null;           // remade on the sync below
            if (links != null)
            {
                // The picking mode is saved only on the first spacing, so a later call does not
                // save Ignore as the old mode.
                if (!m.Picked) { m.OldPick = t.pickingMode; m.Picked = true; }
                t.pickingMode = PickingMode.Ignore;
                Quiet(t, true);
                // no longer the hovered text
                if (m == _hot) { _hot = null; m.Hot = false; }
                t.style.opacity = 0f;
            }
            else
            {
                // no room any more — their text takes the pointer again
                Unspace(m);
            }
            // A failing sync is logged. The change is still reported as made.
            try { Sync(m); }
            catch (Exception e)
            {
                if (Logged.Add("spsync" + e.Message) && Logged.Count < 120) Plugin.Logger.LogWarning($"Ink ({m.Owner}): text of #{m.Fm?.name} not set with room – {e.GetType().Name}: {e.Message}");
            }
            return true;
        }

        // sets the links to space anew, whether or not they changed, and reports the state before and after
        public static string Respace(TextElement t, List<int> links, out bool ok)
        {
            ok = false;
            M m;
            if (t == null || !All.TryGetValue(t.Pointer, out m)) return "no copy";
            string before = $"before: spaced {(m.Spaced == null ? "none" : string.Join(",", m.Spaced))}, room in text '{Show(m.TextRoom)}', given '{Show(Short(m.Given))}'";
            m.Spaced = links == null || links.Count == 0 ? null : new List<int>(links);
            m.Src = null;       // remade on the sync below
            if (m.Spaced != null)
            {
                if (!m.Picked) { m.OldPick = t.pickingMode; m.Picked = true; }
                t.pickingMode = PickingMode.Ignore;
                Quiet(t, true);
                t.style.opacity = 0f;
            }
            else Unspace(m);
            string fatal = "";
            try { Sync(m); } catch (Exception e) { fatal = " – Sync failed: " + e.GetType().Name + ": " + e.Message; }
            ok = RoomIn(t, m.Given);
            string theirs = ""; try { theirs = t.text ?? ""; } catch (Exception) { }
            return before + $"; after: room '{Show(m.Room ?? "-")}', in text '{Show(m.TextRoom)}', given '{Show(Short(m.Given))}', FM's text {theirs.Length} chars, links in it {LinkOpen.Matches(theirs).Count}, room in now {ok}" + fatal;
        }
        static string Show(string s) { return (s ?? "").Replace("<", "‹").Replace(">", "›"); }
        static string Short(string s) { return s == null ? "" : s.Length > 140 ? s.Substring(0, 140) + "…" : s; }
        public static bool IsSpaced(VisualElement e)
        {
            M m;
            return e != null && All.TryGetValue(e.Pointer, out m) && m.Spaced != null;
        }

        // their text back exactly as it is — hands it the pick of the words again, and their own hover
        private static void Unspace(M m)
        {
            // Only a text spaced before has a picking mode to give back.
            if (!m.Picked) return;
            m.Picked = false;
            try { if (m.Fm != null) { m.Fm.pickingMode = m.OldPick; Quiet(m.Fm, false); } } catch (Exception) { }
        }

        // takes our copy down and gives their text back its picking and, where still transparent, its opacity
        private static void Drop(M m)
        {
            Unspace(m);
            bool wasHot = m == _hot;
            if (wasHot) { _hot = null; m.Hot = false; }
            try { m.L?.RemoveFromHierarchy(); } catch (Exception) { }
            // Given back only while still 0 or hovered, so an opacity set on theirs since is kept.
            try { if (m.Fm != null && (wasHot || m.Fm.style.opacity.value == 0)) m.Fm.style.opacity = m.OldOpacity; } catch (Exception) { }
        }

        // every frame: copies follow their text; a text gone from its panel takes its copy with it, or
        // hands it on to the text that replaced it; the hover on links runs on what is left
        public static void Tick()
        {
            if (All.Count == 0) return;
            _ticks++;
            // the dead are looked for at 4 Hz, the living synced every frame
            bool sweep = Time.unscaledTime >= _next;
            if (sweep) _next = Time.unscaledTime + 0.25f;
            foreach (KeyValuePair<IntPtr, M> kv in new List<KeyValuePair<IntPtr, M>>(All))
            {
                M m = kv.Value;
                if (m.Fm?.panel != null && m.L?.panel != null)
                {
                    try { Sync(m); }
                    catch (Exception e) { if (Logged.Add("sync" + e.Message) && Logged.Count < 120) Plugin.Logger.LogWarning($"Ink ({m.Owner}): #{m.Fm.name} not synced – {e.Message}"); }
                    continue;
                }
                if (!sweep) continue;
                // Looked for before the drop, while our copy still sits where theirs was.
                TextElement next = Successor(m);
                Drop(m);
                All.Remove(kv.Key);
                if (next != null) Keep(next, m.Colour, m.Owner);
            }
            HoverLinks();
            if (_ticks == 1 || sweep && _ticks % 400 == 0) Plugin.Logger.LogInfo($"Ink: {All.Count} copies kept in step with FM's texts.");
        }

        // drops every copy this owner made
        public static void Remove(string owner)
        {
            // Keys are collected first, because All cannot be changed while it is being
            // enumerated.
            List<IntPtr> done = new List<IntPtr>();
            foreach (KeyValuePair<IntPtr, M> kv in All) if (kv.Value.Owner == owner)
                {
                    Drop(kv.Value);
                    done.Add(kv.Key);
                }
            foreach (IntPtr p in done) All.Remove(p);
        }
    }
}
