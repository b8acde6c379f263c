/*
 * Replaces FM's news item card with a hand-built newspaper page in UI Toolkit and keeps that page
 * in step with the card, frame by frame. Frame hands each frame to Step, a small state machine: it
 * finds FM's text elements, hides their content, and builds the sheet. It waits until text
 * measuring works, then splits the body into word tokens and plans them into three columns over up
 * to six pages. Later it re-checks label heights, the report key, the photo and the hovered link.
 * All state is static and belongs to one card at a time; Remove resets it, and Fail hands the card
 * back to FM until its headline changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;
using FM.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    /// <summary>
    /// Shows FM's news item card as a newspaper page: masthead, headline, subline, photo,
    /// the body text in three columns with a drop cap, a quote from the article, the sources
    /// and, where there is room, the next match. Long texts run over several pages.
    /// </summary>
    internal static class NewsArticle
    {
        /// <summary>
        /// Line height in px that Text writes into every column text; Plan also uses it as the
        /// smallest space still worth filling in a column.
        /// </summary>
        private const float Line = 23f;
        private const float Body = 16f;
        /// <summary>
        /// Left and right margin of the sheet, and the full headline width is the sheet width less
        /// twice this.
        /// </summary>
        private const float PadX = 40f;
        private const float Gap = 26f;
        /// <summary>
        /// Width kept free at the left of the first column piece for the drop cap letter.
        /// </summary>
        private const float CapW = 50f;
        private const int Cols = 3;
        /// <summary>
        /// Shared by the shadow element in Skeleton and the shadow texture in SheetTextures, so
        /// both frame the sheet by the same margin.
        /// </summary>
        internal const int ShadowMargin = 26;

        private static readonly Color Ink = new Color(0.122f, 0.110f, 0.094f);
        private static readonly Color Ink2 = new Color(0.294f, 0.275f, 0.243f);
        private static readonly Color Ink3 = new Color(0.431f, 0.404f, 0.361f);
        private static readonly Color RuleC = new Color(0.122f, 0.110f, 0.094f, 0.5f);
        private static readonly Color RuleSoft = new Color(0.122f, 0.110f, 0.094f, 0.32f);

        /// <summary>
        /// Paragraphs of the current body text as token lists, filled by Read and indexed by
        /// Piece.P.
        /// </summary>
        private static readonly List<Para> Paras = new List<Para>();
        /// <summary>
        /// Planned pages from Paginate; _page indexes into this list.
        /// </summary>
        private static readonly List<Page> Pages = new List<Page>();
        /// <summary>
        /// Labels whose text holds link tags, with the data HoverLinks and Click need.
        /// </summary>
        private static readonly List<Linked> Links = new List<Linked>();
        /// <summary>
        /// FM's source buttons with their plain names, used for the source line and its click.
        /// </summary>
        private static readonly List<(VisualElement, string)> Sources = new List<(VisualElement, string)>();
        /// <summary>
        /// Keys of log lines already written, so each failure reason and each photo choice is
        /// logged once.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Paper and shadow textures per sheet size, kept across cards so a page of the same size
        /// is not drawn again.
        /// </summary>
        private static readonly Dictionary<string, (Texture2D, Texture2D)> SheetCache = new Dictionary<string, (Texture2D, Texture2D)>();

        private static VisualElement _card, _content, _layer, _group, _sheet, _cols, _photo, _probes;
        private static SIText _headline, _sub, _body, _age;
        private static Label _hl, _quoteL, _captionL, _measure, _footRight;
        private static StyleFloat _oldOpacity;
        private static bool _faded, _failed;
        /// <summary>
        /// _stage is Step's state (0 find, 1 wait for text, 2 wait for measuring, 3 running);
        /// _waitFrames counts frames inside a stage and is -1 once the height check has run.
        /// </summary>
        private static int _stage, _waitFrames, _page;
        private static float _since, _nextCheck;
        /// <summary>
        /// Sheet size, column top, column height and width, the height kept for the photo, and the
        /// quote's height in the middle column.
        /// </summary>
        private static float _sw, _sh, _colTop, _colH, _colW, _photoH, _quoteH;
        /// <summary>
        /// _key is the report fingerprint from Key; _failHead and _relayoutHead hold the plain
        /// headline at the last failure and the last re-layout.
        /// </summary>
        private static string _key = "", _quote = "", _cap = "", _photoKey = "", _failHead = "", _relayoutHead = "";

        /// <summary>
        /// One word or one whole link span: Rich keeps the markup, Plain the text, Space whether
        /// whitespace came before it, Link the link id if any.
        /// </summary>
        private sealed class Tok
        {
            public string Rich = "", Plain = "";
            public bool Space;
            public string Link;
        }

        private sealed class Para
        {
            public List<Tok> T = new List<Tok>();
        }

        /// <summary>
        /// A run of tokens A up to (not including) B of paragraph P placed in one column at height
        /// Y, with its measured height H and width W.
        /// </summary>
        private sealed class Piece
        {
            public int P, A, B;
            /// <summary>
            /// Flush marks a piece cut off mid-paragraph, Indent a paragraph start after the first
            /// paragraph, Cap the piece beside the drop cap.
            /// </summary>
            public bool Flush, Indent, Cap;
            public float Y, W, H;
        }

        /// <summary>
        /// One planned page: whether it holds the photo and the quote, the pieces per column and
        /// the y where each column's text ends.
        /// </summary>
        private sealed class Page
        {
            public bool Photo, Quote;
            public List<Piece>[] Cols = { new List<Piece>(), new List<Piece>(), new List<Piece>() };
            public float[] End = new float[3];
        }

        /// <summary>
        /// A label with links, FM's text element that the clicks go to, the rich text and the link
        /// ids in the order they appear.
        /// </summary>
        private sealed class Linked
        {
            public Label L;
            public SIText Fm;
            public string Rich;
            public List<string> Ids = new List<string>();
            public string Hovered;
        }

        /// <summary>
        /// Each column label with the height Plan measured for it, compared with its real height a
        /// few frames after rendering.
        /// </summary>
        private static readonly List<(Label, float)> Planned = new List<(Label, float)>();
        private static int _retryLogs, _relayouts;

        /// <summary>
        /// Maps a label's native pointer to its Piece, so HoverLinks can rebuild column texts
        /// through Text; headline and subline map to null.
        /// </summary>
        private static readonly Dictionary<nint, Piece> Pieces = new Dictionary<nint, Piece>();

        /// <summary>
        /// Binding paths tried in this order for the club whose stadium becomes the photo.
        /// </summary>
        private static readonly string[] ProbePaths =
        {
            "newsitem.BackgroundImageData.Club.UniqueId",
            "newsitem.MediaNewsData.PrimaryClub.UniqueId"
        };

        /// <summary>
        /// Advances the state machine by one frame and returns whether our page keeps the card;
        /// false means FM's card is left as it is.
        /// </summary>
        private static bool Step()
        {
            float now = Time.unscaledTime;

            // Stage 0: find FM's text elements; without body, headline or content this card type
            // is not taken, first quietly, after 1.5 s through Fail.
            if (_stage == 0)
            {
                _body = Tree.ByName(_card, "BodyText")?.TryCast<SIText>();
                _headline = Tree.ByName(_card, "newsHeadlineText")?.TryCast<SIText>();
                _sub = Tree.ByName(_card, "SIText_headlinesubtitle")?.TryCast<SIText>();
                _age = Tree.ByName(_card, "SIText_newsitemagestring")?.TryCast<SIText>();
                _content = Tree.ByName(_card, "CardContent");
                if (_body == null || _headline == null || _content == null)
                {
                    if (now - _since > 1.5f) Fail("kein Nachrichtentext in FMs Karte (anderer Kartentyp)");
                    return false;
                }

                // The content is faded out now, so FM's card does not flash while the text is
                // being filled.
                Fade(true);
                _stage = 1;
            }

            if (_stage == 1)
            {
                // FM fills the texts a little later than it shows the card; until then the card is
                // held (true) with its content hidden.
                if (string.IsNullOrEmpty(_body.text) || string.IsNullOrEmpty(_headline.text))
                {
                    if (now - _since > 3f) Fail("FM hat den Text nach 3 s nicht gefüllt");
                    return true;
                }

                string why = Unfit();
                if (why != null) { Fail(why); return false; }

                // Skeleton builds the sheet and reads the text; the layout itself waits for stage
                // 2.
                Skeleton();
                _stage = 2;
                _waitFrames = 0;
                return true;
            }

            if (_stage == 2)
            {
                // At least three frames pass before the first measuring attempt, because fresh
                // labels may not measure yet.
                if (++_waitFrames < 3) return true;
                if (!MeasureReady())
                {
                    // text measuring still gives no height: wait up to 90 frames, then lay out anyway
                    if (_waitFrames < 90) return true;
                    Plugin.Logger.LogWarning("Newspaper article: text measuring still gives no height after 90 frames – laid out anyway.");
                }
                // Layout paginates and renders the first page; stage 3 starts counting frames for
                // the height check from zero.
                Layout();
                _stage = 3;
                _waitFrames = 0;
                return true;
            }

            // Stage 3: a few frames after the layout, check once whether column texts came out
            // taller than measured; if so, lay out again (at most twice for the same headline).
            if (_waitFrames >= 0)
            {
                if (++_waitFrames >= 4)
                {
                    _waitFrames = -1;
                    // A label counts as over when it is still on a panel and its real height
                    // exceeds the planned height by more than 13.8 px.
                    int over = Planned.Count(pl => pl.Item1.panel != null && pl.Item1.layout.height > pl.Item2 + 13.8f);
                    string head = HeadPlain();
                    if (over > 0)
                    {
                        // A new headline always gets a re-layout and restarts the count; the same
                        // headline gets at most two, e.g. count 0 to 1, 1 to 2, then at 2 it is
                        // left as it is.
                        bool again = _relayoutHead != head || _relayouts < 2;
                        if (_relayoutHead != head) { _relayoutHead = head; _relayouts = 0; }
                        Plugin.Logger.LogWarning(
                            $"Newspaper article: {over} of {Planned.Count} column texts are taller than measured – " +
                            (again ? "laid out again." : "left as it is."));
                        if (again)
                        {
                            _relayouts++;
                            // Remove clears all state and sets _stage to 0 while _card is kept, so
                            // the next frame builds the whole page anew on the same card.
                            var card = _card; Remove(); _card = card;
                            _since = now;
                            return true;
                        }
                    }
                }
            }

            // Twice a second: check whether FM now shows a different report in the same card, and
            // refresh the photo.
            if (now >= _nextCheck)
            {
                _nextCheck = now + 0.5f;
                if (Key() != _key)
                {
                    Plugin.Logger.LogInfo("Newspaper article: FM shows a different report – set anew.");
                    var card = _card; Remove(); _card = card;
                    _since = now;
                    _stage = 0;
                    return true;
                }

                Photo(); // once FM has filled the portrait we take it over as well
            }

            // Runs every frame once the page stands, so the underline follows the pointer.
            HoverLinks();
            return true;
        }

        /// <summary>
        /// Every frame from the newspaper with FM's news card (null when there is none). A new card
        /// starts the page from scratch; a card found unfit stays FM's until FM shows another report
        /// there. Returns whether our page has the card.
        /// </summary>
        internal static bool Frame(VisualElement card)
        {
            // A missing or detached card ends our page and gives nothing back to show.
            if (card == null || card.panel == null)
            {
                if (_card != null) Remove();
                return false;
            }
            float now = Time.unscaledTime;
            // Cards are compared by native pointer, because two managed wrappers can stand for the
            // same element; another card starts from scratch.
            if (_card == null || _card.Pointer != card.Pointer)
            {
                Remove();
                _card = card;
                _since = now;
            }
            if (_failed)
            {
                // Looked at again once a second, and tried anew only for another headline.
                if (now < _nextCheck || HeadPlain() == _failHead) return false;
                Remove();
                _card = card;
                _since = now;
            }
            // Step may call Fail during this frame, so _failed is read after it.
            return Step() && !_failed;
        }

        private static string Cut(string t) => t.Length <= 40 ? t : t.Substring(0, 40) + "…";

        /// <summary>FM's headline as plain text.</summary>
        private static string HeadPlain() => Bind.Plain(Tree.ByName(_card, "newsHeadlineText")?.TryCast<SIText>()?.text ?? "") ?? "";

        /// <summary>Whether text measuring already gives real heights for body text and headline.</summary>
        private static bool MeasureReady()
        {
            if (_measure == null || _hl == null) return false;
            float line = Measure("Xg", 300f);
            float head = _hl.MeasureTextSize("Xg", 300f, VisualElement.MeasureMode.Exactly,
                0f, VisualElement.MeasureMode.Undefined).y;
            return line >= 13.8f && head >= 24f;
        }

        /// <summary>Leaves FM's own card as it is: our layer is removed and FM's content shown again.</summary>
        private static void Fail(string why)
        {
            _failHead = HeadPlain();
            if (Logged.Add("fail" + why))
                Plugin.Logger.LogInfo($"Newspaper article: FM's window stays ({why}).");
            var card = _card;
            Remove();
            _card = card;
            _failed = true;
            _nextCheck = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Returns why the card is unfit for the newspaper, or null if it fits; the reasons are log
        /// text.
        /// </summary>
        private static string Unfit()
        {
            var grid = Tree.ByName(_card, "GridLayoutElementContent");
            if (grid == null) return "kein Kachelraster";
            // Only children that are displayed and more than 2 px wide and high count as tiles;
            // exactly one tile is required.
            int tiles = 0;
            for (int i = 0; i < grid.hierarchy.childCount; i++)
            {
                var ch = grid.hierarchy[i];
                if (ch.resolvedStyle.display == DisplayStyle.None) continue;
                var wb = ch.worldBound;
                if (wb.width > 2f && wb.height > 2f) tiles++;
            }

            if (tiles != 1) return tiles + " Kacheln";
            var reaction = Tree.ByName(_card, "HasSocialReaction");
            if (reaction != null && reaction.worldBound.width > 2f) return "Reaktionen der Fans";
            var close = Tree.ByName(_card, "close-button");
            var footer = Tree.ByName(_card, "NewsStoryBlockLinksBar");
            // Any visible button outside the close button and the source bar means the card has
            // its own actions, which our page would hide.
            foreach (var b in _card.Query(null, "sibutton").Build().ToList())
            {
                var wb = b.worldBound;
                if (wb.width < 2f || wb.height < 2f || b.resolvedStyle.display == DisplayStyle.None) continue;
                if (Inside(b, close) || Inside(b, footer)) continue;
                return "eigene Knöpfe (" + b.name + ")";
            }

            return null;
        }

        /// <summary>
        /// Whether anc is e itself or one of its parents, compared by native pointer; a null anc
        /// gives false.
        /// </summary>
        private static bool Inside(VisualElement e, VisualElement anc)
        {
            if (anc == null) return false;
            for (var x = e; x != null; x = x.hierarchy.parent)
                if (x.Pointer == anc.Pointer) return true;
            return false;
        }

        /// <summary>
        /// A different headline, body length or subtitle gives a different key; Step compares it to
        /// notice that FM swapped the report.
        /// </summary>
        private static string Key() => _headline?.text + "|" + (_body?.text?.Length ?? 0) + "|" + _sub?.text;

        /// <summary>The game's current date, long or short, in German or English.</summary>
        internal static string Today(bool de, bool full)
        {
            // No game date gives an empty string, which Ear treats as nothing to show.
            var d = PortalPage.GameToday();
            if (d == null) return "";
            return d.Value.ToString(full
                    ? de ? "dddd, d. MMMM yyyy" : "dddd, d MMMM yyyy"
                    : de ? "dddd, d. MMMM" : "dddd, d MMMM",
                CultureInfo.GetCultureInfo(de ? "de-DE" : "en-GB"));
        }

        // ---- Hiding and layout ----------------------------------------------------------

        private static void Fade(bool hide)
        {
            // Hiding keeps the old inline opacity; showing restores it only while the opacity is
            // still our 0, so a value FM has set meanwhile stays.
            if (_content == null) return;
            if (hide && !_faded) { _oldOpacity = _content.style.opacity; _content.style.opacity = 0f; _faded = true; }
            else if (!hide && _faded)
            {
                if (_content.style.opacity.value == 0f) _content.style.opacity = _oldOpacity;
                _faded = false;
            }
        }

        /// <summary>
        /// Builds the layer, the centred sheet group with shadow, under-sheets and sheet, and the
        /// hidden labels used for measuring; Layout fills it later.
        /// </summary>
        private static void Skeleton()
        {
            // The sheet is at most 1120 × 792 and leaves 150 px across and 56 px down; e.g. a 1200
            // × 800 card gives 1050 × 744, placed at 75, 28.
            var card = Tree.ByName(_card, "CardContainer") ?? _content.hierarchy.parent;
            var bounds = card.worldBound;
            _sw = Mathf.Round(Mathf.Min(1120f, bounds.width - 150f));
            _sh = Mathf.Round(Mathf.Min(792f, bounds.height - 56f));

            // The layer ignores the pointer, so FM's card below still receives events outside our
            // sheet.
            _layer = new VisualElement { name = "jm-na", pickingMode = PickingMode.Ignore };
            Abs(_layer, 0, 0, bounds.width, bounds.height);
            card.Add(_layer);

            _group = new VisualElement { name = "jm-na-group", pickingMode = PickingMode.Ignore };
            Abs(_group, Mathf.Round((bounds.width - _sw) / 2f), Mathf.Round((bounds.height - _sh) / 2f), _sw, _sh);
            _layer.Add(_group);

            var tex = SheetTextures((int)_sw, (int)_sh);
            var shadow = new VisualElement { name = "jm-na-shadow", pickingMode = PickingMode.Ignore };
            // The shadow is wider and taller than the sheet by ShadowMargin on each side but moved
            // up only half that, so it falls further below than above.
            Abs(shadow, -ShadowMargin, -ShadowMargin / 2f, _sw + ShadowMargin * 2f, _sh + ShadowMargin * 2f);
            shadow.style.backgroundImage = new StyleBackground(tex.Item2);
            Stretch(shadow);
            _group.Add(shadow);

            // Added after the shadow and before the sheet, so the extra papers lie between them.
            Stack(_group, tex.Item1, 0, 0, _sw, _sh);
            // Only the sheet takes pointer events, so clicks on the page do not reach FM's hidden
            // content.
            _sheet = new VisualElement { name = "jm-na-sheet", pickingMode = PickingMode.Position };
            Abs(_sheet, 0, 0, _sw, _sh);
            _sheet.style.backgroundImage = new StyleBackground(tex.Item1);
            Stretch(_sheet);
            _group.Add(_sheet);

            // measuring box, hidden out of sight
            _measure = T(_sheet, "", -4000, 0, Body, Ink, "", 300);
            _measure.style.visibility = Visibility.Hidden;
            // Read runs here, after the measuring label exists and before Layout uses Paras, _cap
            // and _quote.
            Read();
            _hl = T(_sheet, "", PadX, 0, PadX, new Color(0.078f, 0.067f, 0.051f), "b", _sw - PadX * 2f);
            _hl.style.whiteSpace = WhiteSpace.Normal;
            _hl.style.visibility = Visibility.Hidden;
            // Hidden quote label with the quote's font size and style; Layout measures the quote
            // with it and Render copies its text.
            _quoteL = T(_sheet, "", -4000, 0, 19, new Color(0.078f, 0.067f, 0.051f), "bi", 300);
            _quoteL.style.whiteSpace = WhiteSpace.Normal;
            _quoteL.style.unityTextAlign = TextAnchor.UpperCenter;
            _quoteL.style.visibility = Visibility.Hidden;
            Probes();
        }

        private static void Read()
        {
            Paras.Clear();
            _key = Key();
            // Splits on written-out "\n" as well as real line breaks; lines that give no tokens
            // are dropped, so empty lines never make empty paragraphs.
            foreach (var raw in (_body.text ?? "").Replace("\\n", "\n").Replace("\r", "").Split('\n'))
            {
                var pa = Tokens(Clean(raw));
                if (pa.T.Count > 0) Paras.Add(pa);
            }

            _cap = "";
            // A drop cap needs a first paragraph of at least two tokens whose first word starts
            // with a letter and is longer than one character.
            if (Paras.Count > 0 && Paras[0].T.Count > 1)
            {
                var t0 = Paras[0].T[0];
                string p = t0.Plain;
                if (p.Length > 1 && char.IsLetter(p[0]))
                {
                    _cap = p.Substring(0, 1);
                    // The letter is removed from the rich text at its first visible position; e.g.
                    // "<link=5>Hans</link>" becomes "<link=5>ans</link>", with plain text "ans"
                    // and cap "H".
                    int vis = Visible(t0.Rich, 0);
                    if (vis >= 0) t0.Rich = t0.Rich.Remove(vis, 1);
                    t0.Plain = p.Substring(1);
                }
            }

            // Quote needs _cap already set, because it puts the letter back in front of the first
            // paragraph.
            _quote = Quote();
            Sources.Clear();
            var bar = Tree.ByName(_card, "NewsStoryBlockLinksBar");
            if (bar != null)
                foreach (var s in bar.Query(null, "sibutton").Build().ToList())
                {
                    string nm = Bind.Plain(Tree.FirstText(s) ?? "");
                    if (nm.Length > 0 && s.worldBound.width > 2f) Sources.Add((s, nm));
                }
        }

        /// <summary>
        /// Index of the first character at or after from that lies outside any &lt;...&gt; tag, or
        /// -1 if there is none.
        /// </summary>
        private static int Visible(string rich, int from)
        {
            bool intag = false;
            for (int i = from; i < rich.Length; i++)
            {
                char c = rich[i];
                if (c == '<') { intag = true; continue; }
                if (c == '>') { intag = false; continue; }
                if (!intag) return i;
            }

            return -1;
        }

        /// <summary>Formatting tags from FM are dropped; link tags stay.</summary>
        private static string Clean(string s)
        {
            // Only the listed formatting tags go; link, bold, italic and other tags stay in the
            // text.
            s = Regex.Replace(s ?? "", @"</?(color|style|font|size|alpha|mark|sprite|voffset|cspace|mspace|noparse)[^>]*>", "",
                RegexOptions.IgnoreCase);
            return s.Trim();
        }

        /// <summary>
        /// Splits a paragraph into words at whitespace; a whole link span is one token even with
        /// spaces inside, and a tag inside a word is skipped as a unit.
        /// </summary>
        private static Para Tokens(string s)
        {
            var pa = new Para();
            int i = 0;
            bool space = false;
            while (i < s.Length)
            {
                if (char.IsWhiteSpace(s[i])) { space = true; i++; continue; }
                // The first token never carries a space; e.g. "Fine <link=12>A B</link>." gives
                // "Fine", the link token with Space and Link "12", and "." without Space.
                var t = new Tok { Space = space && pa.T.Count > 0 };
                space = false;
                if (string.Compare(s, i, "<link", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    int end = s.IndexOf("</link>", i, StringComparison.OrdinalIgnoreCase);
                    // An unclosed link runs to the end of the paragraph.
                    int stop = end < 0 ? s.Length : end + 7;
                    t.Rich = s.Substring(i, stop - i);
                    var m = Regex.Match(t.Rich, "<link\\s*=\\s*\"?([^\">]+)\"?\\s*>", RegexOptions.IgnoreCase);
                    t.Link = m.Success ? m.Groups[1].Value : null;
                    i = stop;
                }
                else
                {
                    int j = i;
                    // A word also ends where a link starts, so text stuck to a link becomes its
                    // own token.
                    while (j < s.Length && !char.IsWhiteSpace(s[j]) &&
                           string.Compare(s, j, "<link", 0, 5, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        if (s[j] == '<')
                        {
                            int e = s.IndexOf('>', j);
                            j = e < 0 ? s.Length : e + 1;
                        }
                        else j++;
                    }

                    t.Rich = s.Substring(i, j - i);
                    i = j;
                }

                t.Plain = Bind.Plain(t.Rich) ?? "";
                pa.T.Add(t);
            }

            return pa;
        }

        /// <summary>The shortest sentence of 40 to 110 characters from the first two
        /// paragraphs, set apart as a quote.</summary>
        private static string Quote()
        {
            // Sentences are cut after ., ! or ? followed by whitespace; of those with 40 to 110
            // characters the shortest wins, and on equal length the earlier one.
            string best = "";
            for (int pi = 0; pi < Paras.Count && pi < 2; pi++)
            {
                string p = string.Join(" ", Paras[pi].T.Select(t => t.Plain));
                if (pi == 0 && _cap.Length > 0) p = _cap + p;
                foreach (string part in Regex.Split(p, @"(?<=[.!?])\s+"))
                {
                    string clean = part.Trim();
                    if (clean.Length >= 40 && clean.Length <= 110 && (best.Length == 0 || clean.Length < best.Length))
                        best = clean;
                }
            }

            // Texts with fewer than three paragraphs get no quote, even when a sentence qualifies;
            // trailing full stops are trimmed.
            if (Paras.Count < 3 || best.Length == 0) return ""; // short text: nothing to set apart
            return best.TrimEnd('.');
        }

        // ---- Club probes for the stadium photo ------------------------------------------

        private static void Probes()
        {
            // The probes sit in the headline's parent inside FM's card, clipped to zero size, so
            // nothing of them is visible.
            var parent = _headline.hierarchy.parent;
            if (parent == null) return;
            _probes = new VisualElement { name = "jm-na-probes", pickingMode = PickingMode.Ignore };
            _probes.style.position = Position.Absolute;
            _probes.style.width = 0;
            _probes.style.height = 0;
            _probes.style.overflow = Overflow.Hidden;
            // One probe per binding path, in the order of ProbePaths, so ProbeValue(i) reads path
            // i.
            foreach (string path in ProbePaths) _probes.Add(Bind.Probe(path));
            parent.Add(_probes);
            // Bind.Now is called once all probes are attached.
            Bind.Now(_probes);
        }

        private static string ProbeValue(int i)
        {
            // Returns the probed value only if it is all digits and not "0", else an empty string,
            // which Photo treats as no club.
            if (_probes == null || i >= _probes.hierarchy.childCount) return "";
            string v = Bind.Value(_probes.hierarchy[i]).Trim();
            return v.Length > 0 && v.All(char.IsDigit) && v != "0" ? v : "";
        }

        // ---- The layout -------------------------------------------------------------------

        private static void Layout()
        {
            bool de = Plugin.German;
            float headW = _sw - PadX * 2f;

            // the two ears: next match on the left, edition on the right
            float earW = 160f;
            float earL = PadX;
            float earR = _sw - PadX - earW;
            // Ear gives null for an empty text, so without a next match the left ear shows today's
            // date.
            if (Ear(earL, 22f, de ? "NÄCHSTES SPIEL" : "NEXT MATCH", NextLine(de)) == null)
                Ear(earL, 22f, de ? "HEUTE" : "TODAY", Today(de, false));

            string mgr = Career.ManagerClubName ?? "";
            var d0 = PortalPage.GameToday();
            // The edition number is the game date's day of the year, or 1 without a date.
            Ear(earR, 22f, de ? "AUSGABE" : "EDITION",
                (mgr.Length > 0 ? mgr + "\n" : "") + $"Nº {(d0 == null ? 1 : d0.Value.DayOfYear)} · €2,50", true);

            // masthead
            var mast = T(_sheet, de ? "FUSSBALL-ZEITUNG" : "FOOTBALL DAILY", 210f, Body, 58f,
                new Color(0.067f, 0.059f, 0.047f), "b", headW - 340f);
            mast.style.unityTextAlign = TextAnchor.UpperCenter;
            mast.style.letterSpacing = 3f;
            Rule(PadX, 87f, headW, 4f, Ink);
            T(_sheet, Today(de, true), 42f, 93f, 12.5f, Ink2, "i", 300f);
            var est = T(_sheet, de ? "GEGRÜNDET 1997" : "EST. 1997", PadX, 94f, 11.5f, Ink2, "", headW);
            est.style.unityTextAlign = TextAnchor.UpperCenter;
            est.style.letterSpacing = 1.2f;
            // Render writes the page number into the label named jm-na-pageno, found by that name.
            _footRight = null; // the page number follows, filled in by Render
            var pageNo = T(_sheet, "", PadX, 93f, 12.5f, Ink2, "i", headW - 2f);
            pageNo.name = "jm-na-pageno";
            pageNo.style.unityTextAlign = TextAnchor.UpperRight;

            Rule(PadX, 111f, headW, 1f, Ink);

            T(_sheet, de ? "TOP-MELDUNG" : "TOP NEWS", 41f, 115f, 17f, new Color(0.067f, 0.059f, 0.047f), "b", 300f)
                .style.letterSpacing = 0.5f;
            if (_age != null)
                T(_sheet, Bind.Plain(_age.text) ?? "", PadX, 118f, 12.5f, Ink2, "i", headW - 2f)
                    .style.unityTextAlign = TextAnchor.UpperRight;
            Rule(PadX, 138f, headW, 1f, RuleC);

            // headline, at most 92 px high
            string hlSrc = "<line-height=45px>" + Link(Clean(_headline.text), null, out var hlIds);
            // The headline is measured at full width and clipped at 92 px; e.g. a 120 px two-line
            // headline is shown at 92 px with overflow hidden.
            float hlH = Mathf.Min(_hl.MeasureTextSize(hlSrc, headW, VisualElement.MeasureMode.Exactly,
                0f, VisualElement.MeasureMode.Undefined).y, 92f);
            _hl.text = hlSrc;
            _hl.style.top = 146f;
            _hl.style.height = hlH;
            _hl.style.overflow = Overflow.Hidden;
            _hl.style.visibility = Visibility.Visible;
            // The headline keeps FM's link tags, so its links can be hovered and clicked like the
            // body's.
            AddLinked(_hl, _headline, hlSrc, hlIds);

            // Everything below follows the headline's real height; the subline sits 5 px under the
            // rule at hlEnd.
            float hlEnd = 146f + hlH + 10f;
            Rule(PadX, hlEnd, headW, 1f, RuleSoft);

            var sl = T(_sheet, "", PadX, hlEnd + 5f, 12.5f, Ink2, "", headW);
            string subRich = _sub != null ? Link(Clean(_sub.text), null, out var subIds) : "";
            string subSrc = "<smallcaps>" + (de ? "Von unserem Korrespondenten" : "From our correspondent") +
                            (subRich.Length > 0 ? " · " : "") + "</smallcaps>" + subRich;
            sl.text = subSrc;
            sl.style.letterSpacing = 0.6f;
            if (_sub != null) AddLinked(sl, _sub, subSrc, Ids(subRich));

            // ---- the columns
            _colTop = hlEnd + 32f;
            float colBottom = _sh - 46f;
            _colH = colBottom - 12f - _colTop;
            // E.g. headW 1040 gives floor((1040 − 52) / 3) = 329 px per column.
            _colW = Mathf.Floor((headW - Gap * (Cols - 1)) / Cols);
            _cols = new VisualElement { name = "jm-na-cols", pickingMode = PickingMode.Ignore };
            Abs(_cols, PadX, _colTop, headW, _colH);
            _sheet.Add(_cols);
            // Column rules sit in the middle of each gap.
            for (int c = 1; c < Cols; c++) Rule(PadX + c * (_colW + Gap) - Gap / 2f, _colTop, 1f, _colH, RuleC);

            // Kept free at the top of the first column on the first page: 176 px photo, caption,
            // credit and the rule at 200 px.
            _photoH = 202f;
            if (_quote.Length > 0)
            {
                string qstr = de ? "„" + _quote + "“" : "“" + _quote + "”";
                _quoteL.text = qstr;
                // The quote's height includes 22 + 14 px for its rules and spacing; Next starts
                // the middle column below it.
                _quoteH = _quoteL.MeasureTextSize(qstr, _colW, VisualElement.MeasureMode.Exactly,
                              0f, VisualElement.MeasureMode.Undefined).y + 22f + 14f;
            }
            else _quoteH = 0f;

            // Needs _colH, _colW, _photoH and _quoteH set above.
            Paginate();

            // ---- source line
            Rule(PadX, colBottom, headW, 1f, Ink);
            if (Sources.Count > 0)
            {
                var src = T(_sheet, (de ? "Quelle: " : "Source: ") + string.Join(" · ", Sources.Select(s => s.Item2)),
                        42f, colBottom + 6f, 12.5f, Ink2, "", headW * 0.6f);
                src.style.letterSpacing = 0.4f;
                // The whole source line clicks FM's first source button.
                var fmSrc = Sources[0].Item1;
                Hover.OnClick(src, delegate
                {
                    Plugin.Logger.LogInfo("Newspaper article: source – FM's button pressed.");
                    fmSrc?.TryCast<SIButton>()?.SimulateButtonClick(false);
                });
            }

            _footRight = T(_sheet, "", PadX, colBottom + 6f, 12.5f, Ink2, "i", headW - 2f);
            _footRight.style.unityTextAlign = TextAnchor.UpperRight;
            // With several pages each click on the footer moves on one page and wraps round; e.g.
            // with 3 pages 0 → 1 → 2 → 0.
            Hover.OnClick(_footRight, delegate
            {
                if (Pages.Count > 1) { _page = (_page + 1) % Pages.Count; Render(); }
            });

            // Our × clicks FM's own close button, so closing goes through FM.
            Hover.OnClick(T(_sheet, "×", _sw - 34f, 6f, 24f, Ink3, "", 24f),
                delegate { Tree.ByClass(Tree.ByName(_card, "close-button"), "sibutton")?.TryCast<SIButton>()?.SimulateButtonClick(false); });

            // ---- render, starting at the first page
            _page = 0;
            Render();
            Plugin.Logger.LogInfo($"Newspaper article: '{Bind.Plain(_headline.text)}' – {Paras.Count} paragraphs, " +
                                  $"{Pages.Count} page(s), columns {_colW:0} px × {_colH:0}, quote {(_quote.Length > 0 ? "yes" : "no")}, " +
                                  $"sources {Sources.Count}, sheet {_sw}×{_sh}.");
        }

        /// <summary>The next match: opponent, when and competition – null if there is none.</summary>
        private static string NextLine(bool de)
        {
            // Null without an opponent; a negative day count leaves out the time, and the
            // competition follows on its own line.
            if (string.IsNullOrEmpty(PortalPage.NextOpp)) return null;
            int days = PortalPage.NextDays;
            string when = days == 0 ? (de ? "heute" : "today")
                : days == 1 ? (de ? "morgen" : "tomorrow")
                : days > 1 ? (de ? $"in {PortalPage.NextDays} Tagen" : $"in {PortalPage.NextDays} days")
                : "";
            return PortalPage.NextOpp + (when.Length > 0 ? ", " + when : "") +
                   (PortalPage.NextComp.Length > 0 ? "\n" + PortalPage.NextComp : "");
        }

        /// <summary>Puts a text into an "ear" – next match or edition – top left or right in
        /// the masthead.</summary>
        private static VisualElement Ear(float x, float y, string head, string text, bool right = false)
        {
            // Empty or null text places nothing and returns null, which Layout uses to fall back
            // to today's date.
            if (string.IsNullOrEmpty(text)) return null;
            var ear = new VisualElement { pickingMode = PickingMode.Ignore };
            Abs(ear, x, y, 160f, 54f);
            _sheet.Add(ear);
            var hl = T(ear, head, 2, 4, 11.5f, Ink, "b", 156f);
            hl.style.letterSpacing = 0.8f;
            var body = T(ear, text, 2, 19, 11.5f, Ink2, "", 156f);
            body.style.whiteSpace = WhiteSpace.Normal;
            // The text is held to 32 px and clipped, so a long opponent or competition name cannot
            // run into the masthead.
            body.style.height = 32f;
            body.style.overflow = Overflow.Hidden;
            if (right)
            {
                hl.style.unityTextAlign = TextAnchor.UpperRight;
                body.style.unityTextAlign = TextAnchor.UpperRight;
            }

            return ear;
        }

        // ---- Pagination: the text runs through the columns --------------------------------

        private static float Measure(string rich, float w) =>
            _measure.MeasureTextSize(rich, w, VisualElement.MeasureMode.Exactly,
                0f, VisualElement.MeasureMode.Undefined).y;

        private static string Text(Piece pc, string hover = null) =>
            Text(pc.P, pc.A, pc.B, pc.Flush, pc.Indent, hover);

        /// <summary>
        /// Rich text for tokens a up to b of paragraph p, joined by one space where the source had
        /// whitespace; tokens are taken as they are, other than the hovered link.
        /// </summary>
        private static string Text(int p, int a, int b, bool flush, bool indent, string hover = null)
        {
            var sb = new StringBuilder();
            sb.Append("<line-height=").Append(Line.ToString(CultureInfo.InvariantCulture)).Append("px>");
            // Flush also justifies the last line, for a piece that breaks mid-paragraph and goes
            // on in the next column; justified leaves a paragraph's true last line ragged.
            sb.Append(flush ? "<align=flush>" : "<align=justified>");
            if (indent) sb.Append("<line-indent=18px>"); // first line only
            var T = Paras[p].T;
            for (int i = a; i < b; i++)
            {
                if (i > a && T[i].Space) sb.Append(' ');
                // the hovered link is underlined
                sb.Append(T[i].Link != null && T[i].Link == hover ? Underline(T[i].Rich) : T[i].Rich);
            }

            return sb.ToString();
        }

        /// <summary>Underlines one link reference including its inside.</summary>
        private static string Underline(string rich)
        {
            // Wraps the text between the opening link tag and its closing tag in <u>; without both
            // tags in order the text comes back unchanged.
            int open = rich.IndexOf('>'), close = rich.LastIndexOf("</link>", StringComparison.OrdinalIgnoreCase);
            if (open < 0 || close < open) return rich;
            return rich.Substring(0, open + 1) + "<u>" + rich.Substring(open + 1, close - open - 1) + "</u>" + rich.Substring(close);
        }

        /// <summary>
        /// Plans page by page from paragraph and token position, at most six pages; text left after
        /// the sixth page is not shown.
        /// </summary>
        private static void Paginate()
        {
            Pages.Clear();
            int p = 0, t = 0;
            bool first = true;
            while (p < Paras.Count && Pages.Count < 6)
            {
                var total = Plan(p, t, _colH, first, out var endP, out var endT);
                // the last page: find by bisection the smallest column height that still takes
                // the rest of the text, so the columns end evenly
                if (endP >= Paras.Count)
                {
                    // Seven halvings between 69 px and the full height bring the final column
                    // height to within about (454 − 69) / 128 ≈ 3 px; a candidate replaces the
                    // plan only when it still takes all text.
                    float lo = 69f, hi = _colH;
                    for (int i = 0; i < 7; i++)
                    {
                        float mid = (lo + hi) / 2f;
                        var cand = Plan(p, t, mid, first, out var cp, out _);
                        if (cp >= Paras.Count) { hi = mid; total = cand; } else lo = mid;
                    }
                }

                Pages.Add(total);
                // A page that placed nothing ends pagination, so a word too large for an empty
                // column cannot loop.
                if (endP == p && endT == t) break;
                p = endP;
                t = endT;
                first = false;
            }
        }

        /// <summary>
        /// Fills the three columns of one page from position p, t down to the budget and returns
        /// where it stopped through endP and endT.
        /// </summary>
        private static Page Plan(int p, int t, float cap, bool first, out int endP, out int endT)
        {
            // Only the first page has the photo and, when there is one, the quote.
            var page = new Page { Photo = first, Quote = first && _quoteH > 0f };
            float budget = Mathf.Min(cap, _colH);
            int c = 0;
            float y = page.Photo ? _photoH : 0f;
            while (p < Paras.Count)
            {
                var T = Paras[p].T;
                float remaining = budget - y;
                // Less than one line (22.5 px) left: go to the next column, or stop when the third
                // is full.
                if (remaining < Line - 0.5f)
                {
                    if (Next(page, ref c, ref y, budget)) continue;
                    break;
                }

                // The drop cap belongs only to the very start of the text on the first page; its
                // piece is narrower and limited to 69 px, three lines of Line.
                bool cap1 = first && p == 0 && t == 0 && _cap.Length > 0;
                bool indent = t == 0 && p > 0;
                float w = cap1 ? _colW - CapW : _colW;
                float limit = cap1 ? Mathf.Min(remaining, 69f) : remaining;
                // First try the whole rest of the paragraph; if it fits, it goes in as one piece
                // and the next paragraph starts.
                float full = Measure(Text(p, t, T.Count, false, indent), w);
                if (full <= limit + 0.5f)
                {
                    page.Cols[c].Add(new Piece { P = p, A = t, B = T.Count, Indent = indent, Cap = cap1, Y = y, W = w, H = full });
                    // Beside the drop cap at least 69 px are taken, so the cap letter never runs
                    // into the following text.
                    y += cap1 ? Mathf.Max(full, 69f) : full;
                    p++;
                    t = 0;
                    continue;
                }

                // the amount that still fits – binary search over the words
                int lo = t, hi = T.Count - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (Measure(Text(p, t, mid + 1, true, indent), w) <= limit + 0.5f) lo = mid; else hi = mid - 1;
                }

                int e = lo + 1;
                // lo can be t without a fit, so the result is checked again; e equal to t means
                // not even one word fits.
                if (Measure(Text(p, t, e, true, indent), w) > limit + 0.5f) e = t;
                if (e > t)
                {
                    float h = Measure(Text(p, t, e, true, indent), w);
                    page.Cols[c].Add(new Piece { P = p, A = t, B = e, Flush = true, Indent = indent, Cap = cap1, Y = y, W = w, H = h });
                    t = e;
                    // After a split drop-cap piece the rest continues in the same column at full
                    // width, 69 px lower.
                    if (cap1) { y += 69f; continue; }
                }

                if (!Next(page, ref c, ref y, budget)) break;
            }

            page.End[c] = y;
            endP = p;
            endT = t;
            return page;
        }

        /// <summary>
        /// Closes column c at y and opens the next one; false after the third column, and column c
        /// stays as it was.
        /// </summary>
        private static bool Next(Page page, ref int c, ref float y, float limit)
        {
            page.End[c] = y;
            if (c + 1 >= Cols) return false;
            c++;
            y = c == 1 && page.Quote ? _quoteH : 0f; // the quote sits above the middle column
            return true;
        }

        // ---- Rendering --------------------------------------------------------------------

        private static void Render()
        {
            // Only link entries of column labels are dropped; headline and subline links stay,
            // since their labels are not rebuilt.
            foreach (var lk in Links.Where(l => l.L.parent != null && Inside(l.L, _cols)).ToList()) Links.Remove(lk);
            _cols.Clear();
            Planned.Clear();
            // Without pages an empty page with only the photo is shown.
            var pg = Pages.Count > 0 ? Pages[Math.Min(_page, Pages.Count - 1)] : new Page { Photo = true };
            bool de = Plugin.German;

            for (int c = 0; c < Cols; c++)
            {
                float cx = c * (_colW + Gap);
                foreach (var pc in pg.Cols[c])
                {
                    float tx = cx + (pc.Cap ? CapW : 0f);
                    var l = T(_cols, "", tx, pc.Y, Body, Ink, "", pc.W);
                    l.style.whiteSpace = WhiteSpace.Normal;
                    string src = Text(pc);
                    l.text = src;
                    // The planned height stays with each label, so Step's stage 3 can spot labels
                    // that came out taller.
                    Planned.Add((l, pc.H));
                    var ids = Paras[pc.P].T.Skip(pc.A).Take(pc.B - pc.A).Where(tk => tk.Link != null)
                        .Select(tk => tk.Link).ToList();
                    if (ids.Count > 0) AddLinked(l, _body, src, ids, pc);
                    // The cap letter is drawn only beside the piece that starts the first
                    // paragraph, 6 px higher to line up with the text.
                    if (pc.Cap && pc.A == 0)
                        T(_cols, _cap, cx, pc.Y - 6f, 66f, new Color(0.078f, 0.067f, 0.051f), "b", CapW)
                            .style.unityTextAlign = TextAnchor.UpperLeft;
                }
            }

            if (pg.Photo) PhotoBox();

            if (pg.Quote)
            {
                // The quote stands at the top of the middle column, in the height Next leaves free
                // there.
                float qx = 1 * (_colW + Gap);
                Rule(qx, 0, _colW, 2f, Ink, _cols);
                var q = T(_cols, _quoteL.text, qx, 11f, 19f, new Color(0.078f, 0.067f, 0.051f), "bi", _colW);
                q.style.whiteSpace = WhiteSpace.Normal;
                q.style.unityTextAlign = TextAnchor.UpperCenter;
                Rule(qx, _quoteH - 15f, _colW, 1f, Ink, _cols);
            }

            // next-match box where the text of the third column ends
            string nx = NextLine(de);
            float end = pg.End[2];
            // Only on the last page, with a next match and at least 118 px below the third
            // column's text; e.g. text ending at 300 in a 454 px column leaves 154, so the box is
            // drawn at 316.
            if (_page == Pages.Count - 1 && nx != null && _colH - end >= 118f)
            {
                float nx0 = 2 * (_colW + Gap), ny = end + Body;
                var box = new VisualElement { pickingMode = PickingMode.Ignore };
                Abs(box, nx0, ny, _colW, 100f);
                box.style.borderTopWidth = box.style.borderBottomWidth = box.style.borderLeftWidth = box.style.borderRightWidth = 1f;
                box.style.borderTopColor = box.style.borderBottomColor = box.style.borderLeftColor = box.style.borderRightColor = Ink;
                box.style.backgroundColor = new Color(0.122f, 0.110f, 0.094f, 0.04f);
                _cols.Add(box);
                T(box, de ? "ZUM SPIEL" : "THE MATCH", 10f, 7f, 11f, Ink, "bcs", _colW - 20f)
                    .style.letterSpacing = 1.6f;
                Rule(10f, 24f, _colW - 20f, 1f, RuleC, box);
                string club = Career.ManagerClubName ?? "";
                T(box, (club.Length > 0 ? club + " – " : "") + PortalPage.NextOpp, 10f, 31f, 17f, new Color(0.078f, 0.067f, 0.051f), "b", _colW - 20f)
                    .style.unityTextAlign = TextAnchor.UpperCenter;
                // Strips the opponent from NextLine and joins the rest on one line; e.g. "X, in 3
                // days\nCup" becomes "in 3 days · Cup".
                var when = T(box, nx.Substring(PortalPage.NextOpp.Length).TrimStart(',', ' ').Replace("\n", " · "), 10f, 58f, 12.5f, Ink2, "", _colW - 20f);
                when.style.unityTextAlign = TextAnchor.UpperCenter;
                when.style.whiteSpace = WhiteSpace.Normal;
            }

            var pn = Tree.ByName(_sheet, "jm-na-pageno")?.TryCast<Label>();
            if (pn != null)
                pn.text = Pages.Count > 1
                    ? (de ? $"Seite {_page + 1} von {Pages.Count}" : $"Page {_page + 1} of {Pages.Count}")
                    : (de ? "Seite 1" : "Page 1");
            if (_footRight != null)
                _footRight.text = Pages.Count <= 1 ? ""
                    : (_page < Pages.Count - 1
                        ? (de ? $"Fortsetzung auf Seite {_page + 2} →" : $"Continued on page {_page + 2} →")
                        : (de ? "← Zurück zu Seite 1" : "← Back to page 1"));

            // Render rebuilds _photo on the first page, so the stored key is cleared to force
            // Photo to dress the new box.
            _photoKey = ""; // new page: the photo is set anew
            Photo();
        }

        // ---- The photo column -----------------------------------------------------------

        private static void PhotoBox()
        {
            // Grey placeholder 176 px high at the top of the first column; Photo later sets the
            // picture.
            _photo = new VisualElement { name = "jm-na-photo", pickingMode = PickingMode.Ignore };
            Abs(_photo, 0, 0, _colW, 176f);
            _photo.style.backgroundColor = new Color(0.55f, 0.53f, 0.49f); // until our own picture is there
            _photo.style.overflow = Overflow.Hidden;
            _cols.Add(_photo);
            // dot pattern over the photo
            var dots = new VisualElement { pickingMode = PickingMode.Ignore };
            Abs(dots, 0, 0, _colW, 176f);
            dots.style.backgroundImage = new StyleBackground(PortalPage.Dots());
            dots.style.opacity = 0.7f;
            dots.name = "jm-na-dots";
            _photo.Add(dots);

            // Caption on the left, leaving 90 px at the right for the credit.
            _captionL = T(_cols, "", 0, 180f, 12f, Ink2, "i", _colW - 90f);
            var credit = T(_cols, Plugin.German ? "FOTO: ARCHIV" : "PHOTO: ARCHIVE", 0, 182f, 10f, Ink3, "bcs", _colW);
            credit.style.unityTextAlign = TextAnchor.UpperRight;
            credit.style.letterSpacing = 1f;
            Rule(0, 200f, _colW, 1f, RuleSoft, _cols);
        }

        /// <summary>The stadium of the club in the report (else the own ground) as photo,
        /// with FM's portrait of the person in the report when FM shows one.</summary>
        private static void Photo()
        {
            // Does nothing without a photo box on screen, e.g. on later pages.
            if (_photo == null || _photo.panel == null) return;
            string pit = ProbeValue(0);
            if (pit.Length == 0) pit = ProbeValue(1);
            // FM's portrait is used only while its person area is visible, more than 2 px wide.
            var img = Tree.ByName(_card, "SIVisible_PrimaryPerson")?.worldBound.width > 2f
                ? Tree.ByName(Tree.ByName(_card, "SIVisible_PrimaryPerson"), "PersonImage")?.TryCast<Image>()?.image
                : null;
            // The key covers club, stadium table readiness and portrait; unchanged it returns at
            // once, so the twice-a-second call from Step is cheap.
            string key = $"{pit}|{StadiumTable.Ready}|{(img != null ? img.GetInstanceID().ToString() : "-")}";
            if (key == _photoKey) return;
            _photoKey = key;

            Texture2D wn = null;
            string cap = "";
            // With a club id and a ready stadium table the club's stadium is the picture; an
            // unknown stadium id gives 0.
            if (pit.Length > 0 && int.TryParse(pit, out int club) && StadiumTable.Ready)
            {
                int si = int.TryParse(StadiumTable.OfClub(pit), out int s) ? s : 0;
                wn = ClubOverview.StadiumPicture(si, club);
                cap = StadiumTable.NameOfStadium(si.ToString(CultureInfo.InvariantCulture));
            }

            // Without a club picture the own ground is used, and the caption names the own club's
            // stadium if it is known.
            if (wn == null)
            {
                wn = PortalPage.OwnGround();
                int own = int.TryParse(Career.ManagerClubId, out int o) ? o : 0;
                cap = own > 0 && StadiumTable.Ready
                    ? StadiumTable.NameOfStadium(StadiumTable.OfClub(own.ToString(CultureInfo.InvariantCulture)))
                    : "";
            }

            if (wn != null)
            {
                _photo.style.backgroundImage = new StyleBackground(wn);
                _photo.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }

            if (_captionL != null) _captionL.text = cap;

            // The old portrait frame is always removed first, so the photo never shows two faces.
            var old = Tree.ByName(_photo, "jm-na-face");
            old?.RemoveFromHierarchy();
            if (img != null)
            {
                var face = new VisualElement { name = "jm-na-face", pickingMode = PickingMode.Ignore };
                Abs(face, 8, 90, 70, 78);
                face.style.backgroundColor = new Color(0.89f, 0.871f, 0.82f);
                _photo.Add(face);
                var hs = new VisualElement { pickingMode = PickingMode.Ignore };
                Abs(hs, 3, 3, 64, 72);
                // FM's portrait may be a Texture2D or a RenderTexture; either becomes the
                // background.
                var tex = img.TryCast<Texture2D>();
                if (tex != null) hs.style.backgroundImage = new StyleBackground(tex);
                else
                {
                    var rt = img.TryCast<RenderTexture>();
                    if (rt != null) hs.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
                }

                hs.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
                hs.style.backgroundColor = new Color(0.62f, 0.6f, 0.56f);
                face.Add(hs);
            }

            // Logged once per key, so repeated checks with the same result stay quiet.
            if (Logged.Add("photo" + key))
                Plugin.Logger.LogInfo($"Newspaper article: photo {(pit.Length > 0 ? "stadium of club " + pit : "your stadium")} '{cap}'" +
                                      $"{(img != null ? ", with FM's portrait" : "")}.");
        }

        // ---- Links: hovered links are underlined, clicks go to FM's text --------------------

        private static string Link(string rich, string hover, out List<string> ids)
        {
            ids = Ids(rich);
            if (hover == null) return rich;
            return string.Concat(Tokens(rich).T.Select((t, i) =>
                (i > 0 && t.Space ? " " : "") + (t.Link == hover ? Underline(t.Rich) : t.Rich)));
        }

        /// <summary>
        /// Link ids in the order they appear; LinkAt relies on that order matching the link index
        /// of the text handle.
        /// </summary>
        private static List<string> Ids(string rich)
        {
            var ids = new List<string>();
            foreach (Match m in Regex.Matches(rich ?? "", "<link\\s*=\\s*\"?([^\">]+)\"?\\s*>", RegexOptions.IgnoreCase))
                ids.Add(m.Groups[1].Value);
            return ids;
        }

        /// <summary>
        /// Without link ids or an FM text the label stays plain and gets no click.
        /// </summary>
        private static void AddLinked(Label l, SIText fm, string rich, List<string> ids, Piece piece = null)
        {
            if (ids.Count == 0 || fm == null) return;
            var lk = new Linked { L = l, Fm = fm, Rich = rich, Ids = ids };
            Links.Add(lk);
            Hover.OnClick(l, delegate { Click(lk); });
            // A label starts without the jm-click class; HoverLinks adds it only while a link is
            // under the pointer.
            l.RemoveFromClassList("jm-click");
            Pieces[l.Pointer] = piece;
        }

        /// <summary>The link under the mouse pointer, or null.</summary>
        private static string LinkAt(Linked lk)
        {
            // Pointer position relative to the label's content box, the space in which the text
            // handle places its links.
            if (!MouseInput.InPanel(lk.L, out Vector2 pos) || !lk.L.worldBound.Contains(pos)) return null;
            Vector2 local = lk.L.WorldToLocal(pos) - lk.L.contentRect.min;
            var handle = lk.L.uitkTextHandle;
            if (handle == null) return null;
            int i = handle.FindIntersectingLink(new Vector3(local.x, local.y, 0f), true);
            // The link index found in the text selects the id at the same position.
            if (i < 0 || i >= lk.Ids.Count) return null;
            return lk.Ids[i];
        }

        private static void Click(Linked lk)
        {
            string id = LinkAt(lk);
            if (id == null) return;
            // FM's link call takes a number, so a non-numeric id is only logged.
            if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                Plugin.Logger.LogInfo($"Newspaper article: link '{id}' is not a number – not opened.");
                return;
            }

            Plugin.Logger.LogInfo($"Newspaper article: link {n} → FM's text #{lk.Fm.name} (InvokeLink).");
            lk.Fm.InvokeLink(n);
        }

        private static void HoverLinks()
        {
            foreach (var lk in Links)
            {
                if (lk.L.panel == null) continue;
                string id = LinkAt(lk);
                // The text is rebuilt only when the hovered link changes, not every frame.
                if (id == lk.Hovered) continue;
                lk.Hovered = id;
                Pieces.TryGetValue(lk.L.Pointer, out var piece);
                // Column labels are rebuilt from their piece so alignment and indent stay;
                // headline and subline from their stored rich text.
                lk.L.text = piece != null ? Text(piece, id) : Link(lk.Rich, id, out _);
                if (id != null) lk.L.AddToClassList("jm-click");
                else lk.L.RemoveFromClassList("jm-click");
            }
        }

        // ---- Paper texture --------------------------------------------------------------

        /// <summary>A sheet of paper with uneven edges, a light top, a fold in the middle, grain
        /// and specks, optionally with a dog-ear at the bottom right – and its blurred shadow.
        /// Cached per size.</summary>
        internal static (Texture2D, Texture2D) SheetTextures(int w, int h, bool ear = false)
        {
            // C01 clamps to 0..1 and Lerp mixes linearly between a and b.
            float C01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
            float Lerp(float a, float b, float k) => a + (b - a) * k;

            string key = w + "x" + h + (ear ? "e" : "");
            // Destroyed textures compare equal to null in Unity, so a cache entry with one of them
            // is drawn anew.
            if (SheetCache.TryGetValue(key, out var cached) && cached.Item1 != null && cached.Item2 != null) return cached;

            // A fixed seed gives every sheet of the same size the same edges.
            var rnd = new System.Random(7);
            // Edge inset in px along one side: two sines plus noise, now and then a bump of 8 to
            // 13 pixels, never less than 0.2 px.
            float[] Edge(int n)
            {
                var edge = new float[n];
                float phase = (float)rnd.NextDouble() * 10f;
                int tear = 0;
                float tearDepth = 0f;
                for (int i = 0; i < n; i++)
                {
                    float v = 0.9f + 0.55f * MathF.Sin(i * 0.045f + phase) + 0.3f * MathF.Sin(i * 0.27f + phase * 2f) +
                              (float)rnd.NextDouble() * 0.5f;
                    if (tear == 0 && rnd.NextDouble() < 0.0016)
                    {
                        tear = 8 + rnd.Next(6);
                        tearDepth = 1.2f + (float)rnd.NextDouble() * 1f;
                    }

                    if (tear > 0)
                    {
                        v += tearDepth * MathF.Sin(MathF.PI * tear / 14f);
                        tear--;
                    }

                    edge[i] = Math.Max(0.2f, v);
                }

                return edge;
            }

            float[] top = Edge(w), bottom = Edge(w), left = Edge(h), right = Edge(h);
            float earSize = ear ? 34f : 0f;
            // px is RGBA32 pixel data; alpha keeps each pixel's coverage for the shadow.
            var px = new byte[w * h * 4];
            var alpha = new float[w * h];
            var grain = new System.Random(27);

            for (int y = 0; y < h; y++)
            {
                // t runs from 0 at the top to 1 at the bottom; the colour darkens slowly over the
                // top 70 % and faster below.
                float t = (float)y / (h - 1);
                float r0, g0, b0;
                if (t < 0.7f)
                {
                    float k = t / 0.7f;
                    r0 = Lerp(0.89f, 0.851f, k);
                    g0 = Lerp(0.871f, 0.827f, k);
                    b0 = Lerp(0.82f, 0.765f, k);
                }
                else
                {
                    float k = (t - 0.7f) / 0.3f;
                    r0 = Lerp(0.851f, 0.824f, k);
                    g0 = Lerp(0.827f, 0.796f, k);
                    b0 = Lerp(0.765f, 0.722f, k);
                }

                // Extra white over the top 64 %, 0.28 at the top edge fading to 0.
                float light = t < 0.64f ? 0.28f * (1f - t / 0.64f) : 0f;
                // Rows are written bottom-up because Unity's raw texture data starts at the bottom
                // row, while y here counts from the top.
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    float dl = x + 0.5f - left[y];
                    float dr = w - x - 0.5f - right[y];
                    float dt = y + 0.5f - top[x];
                    float db = h - y - 0.5f - bottom[x];
                    // Distance in px to the nearest uneven edge; alpha rises from 0 to 1 over one
                    // pixel around the edge, which smooths the border.
                    float dist = Math.Min(Math.Min(dl, dr), Math.Min(dt, db));
                    float a = C01(dist + 0.5f);
                    float corner = w - 1 - x + (h - 1 - y);
                    // With a dog-ear the triangle whose x and y distances from the bottom right
                    // add up to less than 34 px is cut away.
                    if (ear && corner < earSize) a = Math.Min(a, C01(corner - earSize + 1f));
                    int o = (row + x) * 4;
                    // Fully transparent pixels are skipped and stay zero; they also draw no number
                    // from the grain generator.
                    if (a <= 0f) continue;

                    float r = r0, g = g0, b = b0;
                    Blend(ref r, ref g, ref b, 1f, 1f, 1f, light);
                    // fold in the middle: shade on the left, highlight on the right
                    float fold = (x - w * 0.5f) / 14f + 0.5f;
                    if (fold > 0f && fold < 1f)
                    {
                        if (fold < 0.5f) Blend(ref r, ref g, ref b, 0f, 0f, 0f, 0.07f * MathF.Sin(MathF.PI * fold));
                        else Blend(ref r, ref g, ref b, 1f, 1f, 1f, 0.224f * MathF.Sin(MathF.PI * (fold - 0.5f) * 2f));
                    }

                    // A slow diagonal wave lightens and darkens the paper a little.
                    float wave = MathF.Sin((x * 0.9f + y * 0.35f) / w * 7.5f);
                    if (wave > 0f) Blend(ref r, ref g, ref b, 1f, 1f, 1f, 0.05f * wave);
                    else Blend(ref r, ref g, ref b, 0f, 0f, 0f, -0.025f * wave);

                    // yellowed edges
                    if (dist < 30f)
                    {
                        float e = 1f - dist / 30f;
                        Blend(ref r, ref g, ref b, 0.47f, 0.39f, 0.235f, 0.1f * e * e);
                    }

                    // specks
                    int speck = grain.Next(1000);
                    if (speck >= 700)
                    {
                        float amount = (speck < 985 ? 6 + grain.Next(14) : 22 + grain.Next(22)) / 255f;
                        Blend(ref r, ref g, ref b, 92f / 255f, 80f / 255f, 62f / 255f, amount);
                    }

                    // the folded-over corner
                    float ex = w - 1 - x;
                    float ey = h - 1 - y;
                    // The flap of the dog-ear, between the cut line and 34 px from both edges,
                    // gets its own gradient, a dark crease and dark outer edges.
                    if (ear && ex < earSize && ey < earSize && corner >= earSize)
                    {
                        float k = (corner - earSize) / earSize;
                        r = Lerp(0.902f, 0.812f, k);
                        g = Lerp(0.878f, 0.784f, k);
                        b = Lerp(0.824f, 0.710f, k);
                        if (corner < earSize + 1.6f) Blend(ref r, ref g, ref b, 0f, 0f, 0f, 0.18f);
                        if (ex > earSize - 1.5f || ey > earSize - 1.5f) Blend(ref r, ref g, ref b, 0f, 0f, 0f, 0.22f);
                    }

                    px[o] = (byte)(C01(r) * 255f);
                    px[o + 1] = (byte)(C01(g) * 255f);
                    px[o + 2] = (byte)(C01(b) * 255f);
                    px[o + 3] = (byte)(a * 255f);
                    alpha[y * w + x] = a;
                }
            }

            var paper = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            paper.wrapMode = TextureWrapMode.Clamp;
            paper.filterMode = FilterMode.Bilinear;
            paper.LoadRawTextureData(px);
            // Apply with makeNoLongerReadable drops the CPU copy; the pixels are not read back.
            paper.Apply(false, true);

            // shadow: the sheet's alpha at a quarter of the size, with a margin, blurred
            int shW = (w + ShadowMargin * 2) / 4, shH = (h + ShadowMargin * 2) / 4;
            var shade = new float[shW * shH];
            for (int y = 0; y < shH; y++)
            {
                for (int x = 0; x < shW; x++)
                {
                    int sx = x * 4 - ShadowMargin + 2;
                    int sy = y * 4 - ShadowMargin + 2;
                    shade[y * shW + x] = sx >= 0 && sx < w && sy >= 0 && sy < h ? alpha[sy * w + sx] : 0f;
                }
            }

            // Three passes of a radius-2 box blur soften the edge into a shadow.
            for (int i = 0; i < 3; i++) shade = Blur(shade, shW, shH, 2);
            var spx = new byte[shW * shH * 4];
            for (int y = 0; y < shH; y++)
                for (int x = 0; x < shW; x++)
                    spx[((shH - 1 - y) * shW + x) * 4 + 3] = (byte)(C01(shade[y * shW + x]) * 0.62f * 255f);

            var shadow = new Texture2D(shW, shH, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            shadow.wrapMode = TextureWrapMode.Clamp;
            shadow.filterMode = FilterMode.Bilinear;
            shadow.LoadRawTextureData(spx);
            shadow.Apply(false, true);

            // Both textures are cached under the size key and kept for the rest of the session.
            SheetCache[key] = (paper, shadow);
            return (paper, shadow);
        }

        /// <summary>Moves a colour toward a target colour by the share k.</summary>
        internal static void Blend(ref float r, ref float g, ref float b, float tr, float tg, float tb, float k)
        {
            r += (tr - r) * k;
            g += (tg - g) * k;
            b += (tb - b) * k;
        }

        // ---- Layout building blocks -------------------------------------------------------

        private static void Abs(VisualElement e, float x, float y, float w, float h)
        {
            e.style.position = Position.Absolute;
            e.style.left = x;
            e.style.top = y;
            e.style.width = w;
                e.style.height = h;
        }

        /// <summary>
        /// Stretches the background to the whole element, so a texture of another size, such as the
        /// quarter-size shadow, fills it.
        /// </summary>
        private static void Stretch(VisualElement e) =>
            e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(
                Length.Percent(100f), Length.Percent(100f)));

        /// <summary>Several newspapers on top of each other, rotated toward both sides, to show.</summary>
        internal static void Stack(VisualElement parent, Texture2D paper, float x, float y, float w, float h)
        {
            // Two papers, each offset a few px, turned a little and darkened by the tint (0.84 and
            // 0.92); being added first, they lie below what follows.
            foreach ((float dx, float dy, float deg, float keep) in new[] { (-5f, 13f, -0.55f, 0.84f), (7f, 8f, 0.40f, 0.92f) })
            {
                var under = new VisualElement { name = "jm-na-under", pickingMode = PickingMode.Ignore };
                Abs(under, x + dx, y + dy, w, h);
                under.style.backgroundImage = new StyleBackground(paper);
                under.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(
                        Length.Percent(100f), Length.Percent(100f)));
                under.style.unityBackgroundImageTintColor = new Color(keep, keep, keep, 1f);
                under.style.rotate = new StyleRotate(new Rotate(new Angle(deg, AngleUnit.Degree)));
                parent.Add(under);
            }
        }

        /// <summary>
        /// Absolute, pointer-ignoring rich-text label; font letters become a class such as
        /// "jm-na--b", w of 0 or less leaves the width free, and a null parent leaves it detached.
        /// </summary>
        internal static Label T(VisualElement parent, string text, float x, float y, float size, Color colour, string font, float w)
        {
            var l = new Label
            {
                text = text ?? "",
                pickingMode = PickingMode.Ignore,
                enableRichText = true
            };
            l.AddToClassList("jm-na__t");
            if (font.Length > 0) l.AddToClassList("jm-na--" + font);
            l.style.position = Position.Absolute;
            l.style.left = x;
            l.style.top = y;
            l.style.fontSize = size;
            l.style.color = colour;
            if (w > 0f) l.style.width = w;
            parent?.Add(l);
            return l;
        }

        /// <summary>
        /// A filled bar used as rule or line; without a parent it goes on the sheet.
        /// </summary>
        private static void Rule(float x, float y, float w, float h, Color c, VisualElement parent = null)
        {
            var r = new VisualElement { pickingMode = PickingMode.Ignore };
            Abs(r, x, y, w, h);
            r.style.backgroundColor = c;
            (parent ?? _sheet).Add(r);
        }

        /// <summary>Box blur, horizontal, then vertical.</summary>
        private static float[] Blur(float[] a, int w, int h, int r)
        {
            float[] M = new float[a.Length], N = new float[a.Length];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float s = 0; int n = 0;
                    for (int dx = -r; dx <= r; dx++)
                    {
                        int xi = x + dx;
                        if (xi >= 0 && xi < w) { s += a[y * w + xi]; n++; }
                    }

                    M[y * w + x] = s / n;
                }
            }

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float s = 0; int n = 0;
                    for (int dy = -r; dy <= r; dy++)
                    {
                        int yi = y + dy;
                        if (yi >= 0 && yi < h) { s += M[yi * w + x]; n++; }
                    }

                    N[y * w + x] = s / n;
                }
            }

            return N;
        }

        /// <summary>Takes our newspaper away and shows FM's card content again.</summary>
        public static void Remove()
        {
            // Removal is wrapped, so a broken or already destroyed element cannot stop the reset.
            try { _layer?.RemoveFromHierarchy(); } catch (Exception) { }
            try { _probes?.RemoveFromHierarchy(); } catch (Exception) { }
            // Fade must run before _content is cleared, or FM's content would stay hidden.
            Fade(false);
            _measure = null;
            _footRight = null;
            _content = null;
            _probes = null;
            _photo = null;
            _cols = null;
            _sheet = null;
            _group = null;
            _layer = null;
            _age = null;
            _body = null;
            _sub = null;
            _headline = null;
            _captionL = null;
            _quoteL = null;
            _hl = null;
            // Failure headline, re-layout count, _nextCheck, the log set and the texture cache
            // stay; callers that keep the card save and restore _card around this call.
            Links.Clear();
            Pieces.Clear();
            Pages.Clear();
            Paras.Clear();
            Sources.Clear();
            Planned.Clear();
            _card = null;
            _failed = false;
            _stage = 0;
            _photoKey = "";
        }
    }
}
