/*
 * Turns FM's message pane into either a letter (one paper sheet with a rule under the title) or a
 * cardboard board with a card under each tile, by restyling FM's elements and adding its own
 * elements named "jm-…". Frame is the per-frame entry point. It looks for the largest pane twice a
 * second and runs Pass on a timer: the mail builders, the surface spread and the ink pass. It
 * redraws the letter or board ten times a second, advances the time-boxed Spread a few
 * milliseconds per frame, and swaps in sheets finished on worker threads. Every style write goes
 * through Get, which records the first original value in a Mine keyed by element pointer. GiveBack
 * restores a value only while it still holds what this class wrote, and RemoveAll must run
 * whenever the pane changes or leaves its panel.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia {
    internal static partial class MessagePaper {
        /// <summary>
        /// Padding written to the letter pane's top, left and right, and also the plaque minimum
        /// width; GiveBack recognises both by comparing the current value with this constant.
        /// </summary>
        private const float Margin = 24f;
        /// <summary>
        /// Vertical offset of the letter sheet inside the pane; Letter makes the sheet SheetTop
        /// plus 8 shorter than the pane.
        /// </summary>
        private const float SheetTop = 16f;
        /// <summary>
        /// Left and right inset of the paper on a clipboard card; the paper is ClipSide narrower on
        /// each side.
        /// </summary>
        internal const float ClipSide = 16f;
        /// <summary>
        /// Room above the clipboard paper for the clamp; also the height limit below which small
        /// boxes count as controls in CardSurfaces, Flat and Backdrops.
        /// </summary>
        internal const float ClipTop = 50f;
        /// <summary>
        /// Space left under the clipboard paper, so the paper height is the card height minus
        /// ClipTop and ClipBottom.
        /// </summary>
        internal const float ClipBottom = 14f;
        /// <summary>
        /// Rule position, measured down the sheet, used when FM shows no title or the title would
        /// put the rule outside the sheet.
        /// </summary>
        private const float Head = 66f;
        /// <summary>
        /// GiveBack restores a recorded top margin only while it still equals this gap.
        /// </summary>
        private const float BarGap = 10f;
        /// <summary>
        /// Minimum height for an element's left and right borders to be cleared on a board tile.
        /// </summary>
        private const float BodyLead = 80f;
        /// <summary>
        /// Main ink colour for texts and plaque numbers; GiveBack treats a text colour equal to it
        /// as written here.
        /// </summary>
        private static readonly Color Ink = new Color(0.129f, 0.114f, 0.094f);
        /// <summary>
        /// Lighter ink for pale grey secondary texts.
        /// </summary>
        private static readonly Color Ink3 = new Color(0.369f, 0.337f, 0.29f);
        /// <summary>
        /// Colour of the title rule on the letter and of a column's left border.
        /// </summary>
        private static readonly Color Rule = new Color(0.129f, 0.114f, 0.094f, 0.55f);
        /// <summary>
        /// Background written onto FM's pitch elements inside tiles; GiveBack restores only
        /// elements still holding exactly this value.
        /// </summary>
        private static readonly Color PitchBg = new Color(0.184f, 0.322f, 0.212f, 1f);
        private static readonly Color IconInk = new Color(0.25f, 0.23f, 0.2f, 1f);
        /// <summary>
        /// Tint for FM's injury figure; GiveBack restores a tint equal to this or IconInk.
        /// </summary>
        private static readonly Color BodyInk = new Color(0.36f, 0.33f, 0.29f, 0.6f);
        /// <summary>
        /// Fully transparent, so an element set to Clear looks cleared; because GiveBack compares
        /// against this exact colour, it serves as the marker that the value is still ours.
        /// </summary>
        private static readonly Color Clear = new Color(0.886f, 0.863f, 0.804f, 0f);
        /// <summary>
        /// Faint tint given to button backgrounds on cards instead of clearing them.
        /// </summary>
        private static readonly Color BtnTint = new Color(0.129f, 0.114f, 0.094f, 0.07f);
        /// <summary>
        /// Top-border colour that GiveBack looks for on elements flagged BarBorder.
        /// </summary>
        private static readonly Color BarRule = new Color(0.91f, 0.87f, 0.81f, 0.18f);
        /// <summary>
        /// Original styles per element pointer, filled by Get; GiveBack walks it and then clears
        /// it.
        /// </summary>
        private static readonly Dictionary<IntPtr, Mine> Changed = new Dictionary<IntPtr, Mine>();
        /// <summary>
        /// Keys of messages already logged, so each warning or note appears once; it is never
        /// cleared here.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Size key of the current letter sheet; an empty string forces Letter to rebuild it.
        /// </summary>
        private static string _size = "";
        /// <summary>
        /// Position key of the rule; emptied whenever the sheet is rebuilt, so the rule is placed
        /// again.
        /// </summary>
        private static string _head = "";
        private static string _bodySize = "";
        /// <summary>
        /// Time of the next pane search; Frame searches at most every half second.
        /// </summary>
        private static float _nextFind;
        private static VisualElement _root;
        private static VisualElement _sheet;
        private static VisualElement _paper;
        private static VisualElement _rule;
        private static VisualElement _bodySheet;
        private static int _slowLogs;
        private static VisualElement _tool;
        /// <summary>
        /// Time of the next Letter or Board layout step, one every 0.1 s.
        /// </summary>
        private static float _nextQuick;
        /// <summary>
        /// Paper and shadow of the current letter sheet, possibly placeholders still waiting for a
        /// worker.
        /// </summary>
        private static (Texture2D Paper, Texture2D Shadow) _letterTex;
        private static (Texture2D Paper, Texture2D Shadow) _bodyTex;
        private static Texture2D _clipTex;
        /// <summary>
        /// Sheets of at most this many pixels are drawn at once; for example 300×200 = 60000 is
        /// drawn inline, while 301×200 goes to a worker.
        /// </summary>
        private const long SyncPixels = 60000L;
        private static int _jobLogs;
        /// <summary>
        /// The board: the pane it was built on, the cardboard element, and the pane size key it was
        /// built for.
        /// </summary>
        private static (VisualElement, VisualElement, string) _board;
        /// <summary>
        /// Set on each pass from TrainingMail.IsTrainingMail; only then can a training mail tile
        /// count as a clipboard.
        /// </summary>
        private static bool _trainingMail;
        /// <summary>
        /// The card pass in progress, or null when none is running.
        /// </summary>
        private static Spread _spread;
        /// <summary>
        /// When the last card pass finished; a new one starts two seconds after it.
        /// </summary>
        private static float _spreadDone;
        internal static VisualElement Root {
            // Returns null once the pane has left its panel, so callers never work on a detached
            // pane.
            get { return _root == null || _root.panel == null ? null : _root; }
        }
        internal static bool StandsFinished {
            // True only 0.8 s after the pane was found, after at least three passes, with no sheet
            // job running and no element waiting for one.
            get { return Root != null && Time.unscaledTime - _openedAt >= 0.8f && _passes >= 3 && Jobs.Count == 0 && Waiting.Count == 0; }
        }
        private static bool Built {
            // Like StandsFinished but without the time limit and needing only two passes.
            get { return Root != null && _passes >= 2 && Jobs.Count == 0 && Waiting.Count == 0; }
        }
        private static float _openedAt;
        private static float _nextPass;
        private static int _passes;
        private static float _nextFullInk;
        /// <summary>
        /// Wire clips added to paper tiles, keyed by tile pointer with the card kind they were made
        /// for.
        /// </summary>
        private static readonly Dictionary<IntPtr, (VisualElement E, string Key)> Clips = new Dictionary<IntPtr, (VisualElement, string)>();
        /// <summary>
        /// The card laid under each tile, keyed by tile pointer; Key is width×height plus g, c or
        /// p, so a change of size or kind rebuilds the card.
        /// </summary>
        private static readonly Dictionary<IntPtr, (VisualElement E, string Key)> Cards = new Dictionary<IntPtr, (VisualElement, string)>();
        /// <summary>
        /// Pointers of elements whose surfaces have been handled; ForgetInks empties it.
        /// </summary>
        private static readonly HashSet<IntPtr> SurfSeen = new HashSet<IntPtr>();
        /// <summary>
        /// Texts already judged by InkPass; it is emptied at every full ink pass, so between full
        /// passes only new texts are looked at.
        /// </summary>
        private static readonly HashSet<IntPtr> InkSeen = new HashSet<IntPtr>();
        /// <summary>
        /// Panes whose ink count has been logged once.
        /// </summary>
        private static readonly HashSet<IntPtr> CardInked = new HashSet<IntPtr>();
        /// <summary>
        /// Backdrop list per pane with the time it was collected; InkPass rebuilds it on each full
        /// pass.
        /// </summary>
        private static readonly Dictionary<IntPtr, (List<(VisualElement E, Rect R)> List, float At)> Darks =
            new Dictionary<IntPtr, (List<(VisualElement, Rect)>, float)>();
        // Elements known to be our own: named "jm-…" or children of such.
        private static readonly HashSet<IntPtr> OwnPtr = new HashSet<IntPtr>();
        /// <summary>
        /// Colour of the clipboard card.
        /// </summary>
        internal static readonly Color Kraft = new Color(0.74f, 0.6f, 0.42f, 1f);
        private static readonly Dictionary<string, (Texture2D Paper, Texture2D Shadow)> SheetCache =
            new Dictionary<string, (Texture2D, Texture2D)>();
        // Sheets dropped from the cache may still be shown, so they are destroyed only in GiveBack.
        private static readonly List<Texture2D> Retired = new List<Texture2D>();
        /// <summary>
        /// Flat colour of the letter placeholder while its paper is still being drawn.
        /// </summary>
        private static readonly Color32 LetterPlain = new Color32(241, 237, 228, 255);
        /// <summary>
        /// Extra pixels around each sheet that the shadow may spread into; the shadow image is the
        /// sheet plus twice this, drawn at a quarter scale.
        /// </summary>
        private const int ShadowPad = 32;
        /// <summary>
        /// Flat colour of the cardboard placeholder.
        /// </summary>
        private static readonly Color32 CardPlain = new Color32(241, 231, 206, 255);
        /// <summary>
        /// Running sheet jobs, in the order they were started.
        /// </summary>
        private static readonly List<SheetJob> Jobs = new List<SheetJob>();
        /// <summary>
        /// Maps each placeholder texture pointer (paper and shadow) to its running job, so Picture
        /// can tell a placeholder from a finished texture.
        /// </summary>
        private static readonly Dictionary<IntPtr, SheetJob> Pending = new Dictionary<IntPtr, SheetJob>();
        /// <summary>
        /// Placeholder pointer to the placeholder itself, its finished texture and when it was
        /// finished; Final uses it to hand out the real texture, and PumpSheets destroys the
        /// placeholder after two minutes.
        /// </summary>
        private static readonly Dictionary<IntPtr, (Texture2D From, Texture2D To, float At)> Finished =
            new Dictionary<IntPtr, (Texture2D, Texture2D, float)>();
        /// <summary>
        /// Elements currently showing a placeholder, with the placeholder's pointer; PumpSheets
        /// puts the finished texture on each of them.
        /// </summary>
        private static readonly Dictionary<IntPtr, (VisualElement E, IntPtr From)> Waiting =
            new Dictionary<IntPtr, (VisualElement, IntPtr)>();
        /// <summary>
        /// Raw RGBA bytes of a sheet and its shadow, as made on a worker thread, with their sizes
        /// and the drawing time in milliseconds.
        /// </summary>
        private sealed class SheetData {
            public byte[] Paper;
            public byte[] Shadow;
            public int W, H, SW, SH;
            public long Ms;
        }
        /// <summary>
        /// A sheet being drawn on a worker: its cache key, size and kind, the placeholders shown
        /// meanwhile, and when it was asked for.
        /// </summary>
        private sealed class SheetJob {
            public string Key;
            public bool Cached;
            public bool Card;
            public int W, H;
            public Texture2D PaperPh, ShadowPh;
            public Task<SheetData> Work;
            public float Started;
        }
        /// <summary>
        /// Card pass state: Stage 0 walks the elements of each card a budget at a time (Card, Next,
        /// All), Stage 1 clears the board surfaces, and Stage 2 makes plaques one card per step.
        /// </summary>
        private sealed class Spread {
            public List<VisualElement> Cards;
            public int Card;
            public int Next;
            public int Stage;
            public Il2CppSystem.Collections.Generic.List<VisualElement> All;
        }
        /// <summary>
        /// What was changed on one FM element: each bool says a style was written, and the Old…
        /// field beside it holds the value to put back; InkColour and TextMinW are the values
        /// written, so GiveBack can tell whether they are still in place.
        /// </summary>
        private sealed class Mine {
            public VisualElement E;
            public StyleColor OldBg;
            public StyleColor OldColor;
            public StyleColor OldBorder;
            public StyleColor OldTopBorder;
            public StyleFloat OldOpacity;
            public StyleFloat OldBorderW;
            public StyleLength OldPadTop;
            public StyleLength OldPadL;
            public StyleLength OldPadR;
            public StyleLength OldMarginTop;
            public bool Bg;
            public bool Color;
            public bool Border;
            public bool Opacity;
            public bool Pad;
            public bool MarginTop;
            public bool BarBorder;
            public bool Ink;
            public bool TopBorder;
            public bool Plaque;
            public bool Tint;
            public bool BottomBorder;
            public bool LeftBorder;
            public bool RightBorder;
            public StyleColor OldBottomBorder;
            public StyleColor OldLeftBorder;
            public StyleColor OldRightBorder;
            public UnityEngine.Color InkColour;
            public StyleLength OldRadius;
            public StyleLength OldPlaquePadL;
            public StyleLength OldPlaquePadR;
            public StyleLength OldMinW;
            public StyleLength OldMaxW;
            public StyleLength OldMarginL;
            public bool Narrowed;
            public StyleEnum<TextAnchor> OldAlign;
            public StyleColor OldTint;
            public bool Overflowed;
            public bool TextWidened;
            public StyleEnum<Overflow> OldOverflow;
            public StyleLength OldTextMinW;
            public float TextMinW;
        }
        /// <summary>
        /// Tiles drawn as a green pitch; their icons are not tinted, their texts are not inked and
        /// they get no plaques.
        /// </summary>
        private static readonly HashSet<IntPtr> Greens = new HashSet<IntPtr>();
        private static readonly Color PitchPaper = new Color(0.2f, 0.45f, 0.25f, 1f);
        private static readonly Color Chalk = new Color(0.95f, 0.93f, 0.89f, 0.5f);
        /// <summary>
        /// Cached answer of Pitch per element pointer, cleared only in GiveBack.
        /// </summary>
        private static readonly Dictionary<IntPtr, bool> Pitches = new Dictionary<IntPtr, bool>();
        /// <summary>
        /// Plaque colour bands; PlaqueColour picks one by value, from 1–2 up to 19–20.
        /// </summary>
        private static readonly Color[] PlaqueColours = {
            new Color(0.541f, 0.514f, 0.471f),
            new Color(0.878f, 0.439f, 0.376f),
            new Color(0.91f, 0.604f, 0.361f),
            new Color(0.89f, 0.796f, 0.416f),
            new Color(0.592f, 0.816f, 0.498f),
            new Color(0.322f, 0.745f, 0.431f),
        };
        /// <summary>
        /// Ours when the element is already known, is named "jm-…", or its direct parent is known;
        /// a match is remembered, so deeper children are found once their parents have been seen.
        /// Own walks further up.
        /// </summary>
        private static bool OwnFast(VisualElement e) {
            IntPtr p = e.Pointer;
            if (OwnPtr.Contains(p)) return true;
            if ((e.name ?? "").StartsWith("jm-", StringComparison.Ordinal)) {
                OwnPtr.Add(p);
                return true;
            }
            var parent = e.hierarchy.parent;
            if (parent != null && OwnPtr.Contains(parent.Pointer)) {
                OwnPtr.Add(p);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Drops every cached judgement on elements, so the next ink pass is a full one.
        /// </summary>
        private static void ForgetInks() {
            OwnPtr.Clear();
            SurfSeen.Clear();
            InkSeen.Clear();
            CardInked.Clear();
            Darks.Clear();
            _nextFullInk = 0f;
        }
        private static readonly List<(string Name, long Ms)> _steps = new List<(string, long)>();
        private static readonly Stopwatch _stepWatch = new Stopwatch();
        /// <summary>
        /// Records the time since the last step under this name when it is at least 4 ms, then
        /// restarts the watch; Pass prints these for slow passes.
        /// </summary>
        private static void Step(string name) {
            long ms = _stepWatch.ElapsedMilliseconds;
            if (ms >= 4)
                _steps.Add((name, ms));
            _stepWatch.Restart();
        }
        /// <summary>
        /// The largest message pane among the shown message tools; the tool it sits in is kept in _tool.
        /// </summary>
        private static VisualElement Find() {
            // Only tools that are shown and not set to display none are searched; if areas are
            // equal, the first tool found is kept.
            VisualElement best = null;
            VisualElement bestTool = null;
            float bestArea = 0f;
            foreach (VisualElement tool in Panels.FindAll("PortalMessagesTool")) {
                if (!Panels.IsShown(tool) || tool.resolvedStyle.display == DisplayStyle.None) continue;
                var pane = FindIn(tool, out float area);
                if (pane != null && area > bestArea) {
                    bestArea = area;
                    best = pane;
                    bestTool = tool;
                }
            }
            // _tool is updated on every search, including to null when no pane is found.
            _tool = bestTool;
            return best;
        }
        /// <summary>
        /// Picks the largest PortalMessageBindingRoot in the tool of at least 400×300; area stays 0
        /// and the result null when none qualifies.
        /// </summary>
        private static VisualElement FindIn(VisualElement tool, out float area) {
            VisualElement best = null;
            area = 0f;
            if (tool == null || tool.panel == null || tool.resolvedStyle.display == DisplayStyle.None) return null;
            foreach (var e in UQueryExtensions.Query(tool, "PortalMessageBindingRoot", (string)null).Build().ToList()) {
                Rect b = e.worldBound;
                if (float.IsNaN(b.width) || b.width < 400f || b.height < 300f || e.resolvedStyle.display == DisplayStyle.None) continue;
                if (b.width * b.height > area) {
                    area = b.width * b.height;
                    best = e;
                }
            }
            return best;
        }
        internal static void Picture(VisualElement e, Texture2D tex, Texture2D fallback = null) {
            // A texture already swapped for its finished version is replaced by that version
            // before anything else.
            tex = Final(tex);
            Texture2D plain = tex;
            // Any earlier wait for this element is dropped, because the element now shows a new
            // texture.
            if (e != null)
                Waiting.Remove(e.Pointer);
            // When the texture is still a placeholder, the element is queued for PumpSheets; a
            // finished fallback is shown meanwhile, otherwise the placeholder is shown.
            if (e != null && (tex != null && Pending.ContainsKey(tex.Pointer))) {
                Waiting[e.Pointer] = (e, tex.Pointer);
                fallback = Final(fallback);
                if (fallback != null && !Pending.ContainsKey(fallback.Pointer))
                    plain = fallback;
            }
            e.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
            e.style.backgroundImage = new StyleBackground(plain);
            // The image is stretched to fill the element exactly, so sheet sizes match element
            // sizes in whole pixels.
            e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
        }
        /// <summary>
        /// Builds a clipping layer and a shadow image inside it. The image is the sheet plus
        /// ShadowPad on each side, moved 4 px down. An open top or bottom makes the layer stop at
        /// the sheet edge there, so no shadow shows on that side. Example with h 300 and both open
        /// false: the layer runs from −32 to 332, and the image starts at 0 − 32 + 32 + 4 = 4
        /// inside it.
        /// </summary>
        internal static VisualElement ShadowOf(Texture2D shadow, float w, float h, bool openTop, bool openBottom, float opacity, Texture2D fallback = null) {
            float top = openTop ? 0f : -ShadowPad;
            float bottom = openBottom ? h : h + ShadowPad;
            var layer = new VisualElement { name = "jm-msg-shadow", pickingMode = PickingMode.Ignore };
            Place(layer, -ShadowPad, top, w + 2 * ShadowPad, bottom - top);
            layer.style.overflow = Overflow.Hidden;
            var shden = new VisualElement { name = "jm-msg-shadow-img", pickingMode = PickingMode.Ignore };
            Place(shden, 0, -ShadowPad - top + 4, w + 2 * ShadowPad, h + 2 * ShadowPad);
            Picture(shden, shadow, fallback);
            shden.style.opacity = opacity;
            layer.Add(shden);
            return layer;
        }
        internal static (Texture2D Paper, Texture2D Shadow) Sheet(int w, int h, bool card, bool openTop, bool openBottom, bool cache = true) {
            // The key joins size, kind and open edges; for example 400×300 closed paper gives
            // "400x300l", and open-top cardboard gives "400x300ct".
            string key = w + "x" + h + (card ? "c" : "l") + (openTop ? "t" : "") + (openBottom ? "b" : "");
            // A cached pair is used only while both textures still exist.
            if (cache && SheetCache.TryGetValue(key, out var hit) &&
                hit.Paper != null && hit.Shadow != null) return hit;
            // Above 60 entries the whole cache is dropped. Textures still serving as placeholders
            // for a running job are left alive, because the job still swaps them out. The others
            // are destroyed once the window's additions are removed.
            if (cache && SheetCache.Count > 60) {
                // Placeholders of running jobs are skipped because PumpSheets still needs them;
                // the rest go to Retired.
                foreach (var stale in SheetCache.Values) {
                    if (stale.Paper == null || Pending.ContainsKey(stale.Paper.Pointer)) continue;
                    Retired.Add(stale.Paper);
                    Retired.Add(stale.Shadow);
                }
                SheetCache.Clear();
            }
            // A job already running for the same key hands out its placeholders, so a sheet is
            // never drawn twice at once; this also covers uncached requests.
            foreach (var j in Jobs)
                if (j.Key == key)
                    return (j.PaperPh, j.ShadowPh);
            // Small sheets are made at once; larger ones on a worker thread behind a plain placeholder.
            if ((long)w * h <= SyncPixels) {
                // Drawn inline and turned into textures at once, so the caller gets the real
                // sheet.
                var sync = Textures(
                    Make(w, h, card, openTop, openBottom));
                if (cache)
                    SheetCache[key] = sync;
                return sync;
            }
            // Larger sheet: a job is recorded with a start time for the log, and placeholders
            // stand in until it is done.
            var job = new SheetJob {
                Key = key, Cached = cache, W = w, H = h, Card = card,
                Started = Time.unscaledTime,
            };
            // Paper placeholder in the plain colour of its kind, and a fully transparent shadow,
            // so nothing wrong shows while drawing.
            job.PaperPh = Plain(card ? CardPlain : LetterPlain);
            job.ShadowPh = Plain(new Color32(0, 0, 0, 0));
            // Make touches only its own arrays and locals, so it can run on a worker; textures are
            // built later on the calling thread.
            job.Work = Task.Run(() => Make(w, h, card, openTop, openBottom));
            Jobs.Add(job);
            // Both placeholders point to the job, so Picture and PumpSheets can recognise either
            // one.
            Pending[job.PaperPh.Pointer] = job;
            Pending[job.ShadowPh.Pointer] = job;
            // The cache holds the placeholders until PumpSheets replaces the entry with the
            // finished textures.
            if (cache)
                SheetCache[key] = (job.PaperPh, job.ShadowPh);
            return (job.PaperPh, job.ShadowPh);
        }
        internal static Texture2D Final(Texture2D t) {
            // Returns the finished texture for a replaced placeholder, the texture itself
            // otherwise, and null for null.
            return t == null ? null : Finished.TryGetValue(t.Pointer, out var f) ? f.To : t;
        }
        /// <summary>
        /// A 4×4 texture in one colour; stretching it fills any element with that flat colour.
        /// </summary>
        private static Texture2D Plain(Color32 c) {
            var px = new byte[16 * 4];
            for (int i = 0; i < 16; i++) {
                px[i * 4] = c.r;
                px[i * 4 + 1] = c.g;
                px[i * 4 + 2] = c.b;
                px[i * 4 + 3] = c.a;
            }
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            t.LoadRawTextureData(px);
            t.Apply(false, true);
            return t;
        }
        /// <summary>
        /// Builds both textures from the byte arrays. Apply(false, true) uploads them without
        /// mipmaps and drops the CPU copy, so their pixels can't be read back here.
        /// </summary>
        private static (Texture2D Paper, Texture2D Shadow) Textures(SheetData d) {
            var paper = new Texture2D(d.W, d.H, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            paper.LoadRawTextureData(d.Paper);
            paper.Apply(false, true);
            var shadow = new Texture2D(d.SW, d.SH, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            shadow.LoadRawTextureData(d.Shadow);
            shadow.Apply(false, true);
            return (paper, shadow);
        }
        private static void PumpSheets() {
            // Called every frame from Frame while a pane is present.
            float now = Time.unscaledTime;
            // Placeholders replaced more than two minutes ago are destroyed once no job is running.
            if (Finished.Count > 0 && Jobs.Count == 0) {
                // Only placeholders replaced more than 120 s ago are destroyed, to give any
                // element still showing one time to switch.
                var stale = Finished.Where(f => now - f.Value.At > 120f).ToList();
                foreach (var f in stale) {
                    try { UnityEngine.Object.Destroy(f.Value.From); } catch (Exception) { }
                    Finished.Remove(f.Key);
                }
            }
            int ready = 0;
            for (int i = 0; i < Jobs.Count && ready < 2; i++) {   // at most 2 per call: the rest in the next ticks
                var j = Jobs[i];
                if (!j.Work.IsCompleted) continue;
                // The job leaves the list and the index steps back, so the next job is not
                // skipped.
                Jobs.RemoveAt(i--);
                ready++;
                Pending.Remove(j.PaperPh.Pointer);
                Pending.Remove(j.ShadowPh.Pointer);
                // A failed job or empty result leaves the placeholder showing; its waiting
                // elements are dropped so they are not retried.
                if (j.Work.IsFaulted || j.Work.Result == null) {
                    if (Logged.Add("job" + (j.Work.Exception?.InnerException?.Message)))
                        Plugin.Logger.LogWarning($"Message letter: paper {j.W}×{j.H} not made – " +
                            $"{j.Work.Exception?.InnerException?.Message}; the plain paper stays.");
                    foreach (var k in Waiting.Where(x => x.Value.From == j.PaperPh.Pointer ||
                            x.Value.From == j.ShadowPh.Pointer).ToList())
                        Waiting.Remove(k.Key);
                    continue;
                }
                // Finished textures are recorded against each placeholder, so later Final calls
                // hand them out.
                var (sc, sh) = Textures(j.Work.Result);
                Finished[j.PaperPh.Pointer] = (j.PaperPh, sc, now);
                Finished[j.ShadowPh.Pointer] = (j.ShadowPh, sh, now);
                // The cache entry is replaced only while it still holds this job's placeholder;
                // after a cache drop or a newer entry it is left alone.
                if (j.Cached && SheetCache.TryGetValue(j.Key, out var cached) &&
                    cached.Paper != null && cached.Paper.Pointer == j.PaperPh.Pointer)
                    SheetCache[j.Key] = (sc, sh);
                // Every element waiting on either placeholder gets the finished paper or shadow;
                // failures on an element that has gone are ignored.
                int styled = 0;
                foreach (var x in Waiting.ToList()) {
                    var (e, p) = x.Value;
                    bool paper = p == j.PaperPh.Pointer, shadowof = p == j.ShadowPh.Pointer;
                    if (!paper && !shadowof) continue;
                    Waiting.Remove(x.Key);
                    try { e.style.backgroundImage = new StyleBackground(paper ? sc : sh); styled++; }
                    catch (Exception) { }
                }
                // Only the first twelve finished jobs are logged.
                if (_jobLogs++ < 12)
                    Plugin.Logger.LogInfo($"Message letter: {(j.Card ? "cardboard" : "paper")} {j.W}×{j.H} made beside FM in " +
                        $"{j.Work.Result.Ms} ms, " +
                        $"shown {now - j.Started:0.00} s after it was asked for ({styled} elements).");
            }
        }
        /// <summary>
        /// Draws one sheet: a paper or cardboard face with ragged edges, shading and grain,
        /// and a blurred shadow at a quarter of the size.
        /// </summary>
        private static SheetData Make(int w, int h, bool card, bool openTop, bool openBottom) {
            // Clamps to the range 0..1.
            float C01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
            var watch = Stopwatch.StartNew();
            // Fixed seeds make the same size and kind always draw the same sheet, so a rebuilt
            // sheet looks identical.
            var rnd = new System.Random(card ? 11 : 5);
            // Inset of the ragged edge for each pixel along one side: two sine waves plus noise;
            // cardboard is deeper and has a slower third wave and nicks. An open side gets −2,
            // which keeps it fully covered.
            float[] Edge(int n, bool open) {
                var edge = new float[n];
                float phase = (float)rnd.NextDouble() * 10f;
                float depth = card ? 1.6f : 1f;
                for (int i = 0; i < n; i++)
                    edge[i] = open ? -2f : Math.Max(0.2f, depth * (0.8f + 0.45f * MathF.Sin(i * 0.05f + phase) +
                        0.25f * MathF.Sin(i * 0.31f + phase * 2f) + (float)rnd.NextDouble() * 0.45f) +
                        (card ? 0.9f * MathF.Sin(i * 0.013f + phase * 3f) + 0.9f : 0f));
                if (card && !open) {
                    // About one nick per 140 px of edge: a triangular dent up to 2.8 px deep and
                    // 3–9 px half-wide, clipped at the ends.
                    for (int nicks = n / 140; nicks > 0; nicks--) {
                        int at = rnd.Next(n);
                        int half = 3 + rnd.Next(7);
                        float dent = 1.2f + (float)rnd.NextDouble() * 1.6f;
                        for (int i = Math.Max(0, at - half); i < Math.Min(n, at + half); i++)
                            edge[i] += dent * (1f - (float)Math.Abs(i - at) / half);
                    }
                }
                return edge;
            }
            // Left and right are always ragged; top and bottom follow openTop and openBottom.
            float[] top = Edge(w, openTop);
            float[] bottom = Edge(w, openBottom);
            float[] left = Edge(h, false);
            float[] right = Edge(h, false);
            // A column shade from two slow sines: where the sum is positive the column is
            // lightened toward white by 5 % of it, elsewhere darkened toward black by 3 % of its
            // size.
            var shade = new float[w];
            var light = new bool[w];
            for (int x = 0; x < w; x++) {
                float s = MathF.Sin(x * 0.011f + 1.3f) * 0.5f + MathF.Sin(x * 0.037f) * 0.25f;
                light[x] = s > 0f;
                shade[x] = s > 0f ? 0.05f * s : -0.03f * s;
            }
            // RGBA bytes of the paper and the coverage of each pixel, which the shadow is later
            // made from.
            var pixels = new byte[w * h * 4];
            var cover = new float[w * h];
            var speck = new System.Random(card ? 31 : 23);
            float[] grain = card ? Grain(w, h) : null;
            for (int y = 0; y < h; y++) {
                float baseR, baseG, baseB;
                if (card) {
                    baseR = 0.947f;
                    baseG = 0.907f;
                    baseB = 0.808f;
                } else {
                    baseR = 0.945f;
                    baseG = 0.929f;
                    baseB = 0.894f;
                }
                // Rows are written bottom-up, because raw texture data starts at the lowest row.
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++) {
                    // Distance of the pixel centre inside each ragged edge; open sides count as
                    // far away.
                    float fromLeft = x + 0.5f - left[y];
                    float fromRight = w - x - 0.5f - right[y];
                    float fromTop = openTop ? 999f : y + 0.5f - top[x];
                    float fromBottom = openBottom ? 999f : h - y - 0.5f - bottom[x];
                    float dist = Math.Min(Math.Min(fromLeft, fromRight), Math.Min(fromTop, fromBottom));
                    // Soft edge: dist −0.5 gives alpha 0 and the pixel is skipped, while dist 0.5
                    // or more is fully opaque.
                    float a = C01(dist + 0.5f);
                    if (a <= 0f) continue;
                    float r = baseR, g = baseG, b = baseB;
                    if (light[x])
                        Mix(ref r, ref g, ref b, 1f, 1f, 1f, shade[x]);
                    else
                        Mix(ref r, ref g, ref b, 0f, 0f, 0f, shade[x]);
                    if (card) {
                        // A brown darkening near the edge, growing with the square of closeness:
                        // within 6 px on cardboard, within 22 px on paper.
                        if (dist < 6f) {
                            float k = 1f - dist / 6f;
                            Mix(ref r, ref g, ref b, 0.47f, 0.39f, 0.235f, 0.1f * k * k);
                        }
                    } else if (dist < 22f) {
                        float k = 1f - dist / 22f;
                        Mix(ref r, ref g, ref b, 0.47f, 0.39f, 0.235f, 0.08f * k * k);
                    }
                    if (card) {
                        // Cardboard is scaled by 1 plus its grain value; paper gets random specks
                        // instead.
                        float f = 1f + grain[y * w + x];
                        r *= f;
                        g *= f;
                        b *= f;
                    } else {
                        // About 32 % of paper pixels get a speck; rolls from 985 on are stronger
                        // (20–39 of 255), the others faint (5–17 of 255).
                        int roll = speck.Next(1000);
                        if (roll >= 680) {
                            float k = (roll < 985 ? 5 + speck.Next(13) : 20 + speck.Next(20)) / 255f;
                            Mix(ref r, ref g, ref b, 0.36078432f, 0.3137255f, 0.24313726f, k);
                        }
                    }
                    int at = (row + x) * 4;
                    pixels[at] = (byte)(C01(r) * 255f);
                    pixels[at + 1] = (byte)(C01(g) * 255f);
                    pixels[at + 2] = (byte)(C01(b) * 255f);
                    pixels[at + 3] = (byte)(a * 255f);
                    cover[y * w + x] = a;
                }
            }
            // Shadow size at quarter scale; for example a 400×300 sheet gives (400+64)/4 = 116 by
            // (300+64)/4 = 91.
            int sw = (w + 2 * ShadowPad) / 4;
            int sh = (h + 2 * ShadowPad) / 4;
            var blur = new float[sw * sh];
            for (int y = 0; y < sh; y++) {
                for (int x = 0; x < sw; x++) {
                    // Each shadow pixel samples the coverage near the centre of its 4×4 block,
                    // shifted back by the padding.
                    int px = x * 4 - ShadowPad + 2;
                    int py = y * 4 - ShadowPad + 2;
                    // Outside the sheet there is no shadow, except past an open top or bottom,
                    // where the edge row is repeated.
                    bool inside = px >= 0 && px < w && (py >= 0 || openTop) && (py < h || openBottom);
                    blur[y * sw + x] = inside ? cover[Math.Clamp(py, 0, h - 1) * w + px] : 0f;
                }
            }
            // Three radius-2 box blurs in a row give a soft, close to Gaussian falloff.
            for (int pass = 0; pass < 3; pass++)
                blur = BoxBlur(blur, sw, sh, 2);
            var shadow = new byte[sw * sh * 4];
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                    shadow[((sh - 1 - y) * sw + x) * 4 + 3] = (byte)(C01(blur[y * sw + x]) * 0.45f * 255f);
            return new SheetData { Paper = pixels, Shadow = shadow, W = w, H = h, SW = sw, SH = sh, Ms = watch.ElapsedMilliseconds };
        }
        /// <summary>
        /// Moves each channel toward the target by fraction k: 0 keeps the colour, 1 gives the
        /// target.
        /// </summary>
        private static void Mix(ref float r, ref float g, ref float b, float tr, float tg, float tb, float k) {
            r = r + (tr - r) * k;
            g = g + (tg - g) * k;
            b = b + (tb - b) * k;
        }
        /// <summary>
        /// Cardboard grain: smooth value noise in two layers (130 px cells at 0.026, 38 px cells at
        /// 0.013), fine noise, short fibres and small flecks, all added into one array of offsets.
        /// </summary>
        private static float[] Grain(int w, int h) {
            var grain = new float[w * h];
            var rnd = new System.Random(47);
            foreach (var (cell, amp) in new[] { (130, 0.026f), (38, 0.013f) }) {
                // Two extra lattice columns and rows keep ix+1 and iy+1 in range; for example w
                // 400 with cell 130 gives cols 5, and x 399 gives ix 3, so ix+1 is 4.
                int cols = w / cell + 2;
                var lattice = new float[cols * (h / cell + 2)];
                for (int i = 0; i < lattice.Length; i++)
                    lattice[i] = (float)rnd.NextDouble() * 2f - 1f;
                for (int y = 0; y < h; y++) {
                    float fy = (float)y / cell;
                    int iy = (int)fy;
                    float ty = fy - iy;
                    // Smoothstep on the fraction, so the noise has no creases at cell borders.
                    ty = ty * ty * (3f - 2f * ty);
                    for (int x = 0; x < w; x++) {
                        float fx = (float)x / cell;
                        int ix = (int)fx;
                        float tx = fx - ix;
                        tx = tx * tx * (3f - 2f * tx);
                        float upper = lattice[iy * cols + ix] + (lattice[iy * cols + ix + 1] - lattice[iy * cols + ix]) * tx;
                        float lower = lattice[(iy + 1) * cols + ix] + (lattice[(iy + 1) * cols + ix + 1] - lattice[(iy + 1) * cols + ix]) * tx;
                        grain[y * w + x] += (upper + (lower - upper) * ty) * amp;
                    }
                }
            }
            // Per-pixel noise of ±0.025.
            for (int i = 0; i < grain.Length; i++)
                grain[i] += ((float)rnd.NextDouble() - 0.5f) * 0.05f;
            // One fibre per 70 pixels: a 3–11 px streak with a slight slope, two thirds darker and
            // one third lighter, with half strength at both ends.
            int fibres = w * h / 70;
            for (int i = 0; i < fibres; i++) {
                int x = rnd.Next(w);
                int y = rnd.Next(h);
                int len = 3 + rnd.Next(9);
                float slope = ((float)rnd.NextDouble() - 0.5f) * 0.5f;
                float tone = (rnd.Next(3) > 0 ? -1f : 0.7f) * (0.03f + (float)rnd.NextDouble() * 0.06f);
                for (int s = 0; s < len; s++) {
                    int px = x + s;
                    int py = y + (int)MathF.Round(s * slope);
                    // A fibre stops at the right or at the top or bottom edge.
                    if (px >= w || py < 0 || py >= h) break;
                    grain[py * w + px] += tone * (s == 0 || s == len - 1 ? 0.5f : 1f);
                }
            }
            // One fleck per 1400 pixels, a quarter of them light, 1 or 2 px square, clipped at the
            // edges.
            int flecks = w * h / 1400;
            for (int i = 0; i < flecks; i++) {
                int x = rnd.Next(w);
                int y = rnd.Next(h);
                float tone = rnd.Next(4) == 0 ? 0.06f + (float)rnd.NextDouble() * 0.05f : -(0.1f + (float)rnd.NextDouble() * 0.12f);
                int size = rnd.Next(5) == 0 ? 2 : 1;
                for (int dy = 0; dy < size; dy++)
                    for (int dx = 0; dx < size; dx++)
                        if (x + dx < w && y + dy < h)
                            grain[(y + dy) * w + x + dx] += tone;
            }
            return grain;
        }
        /// <summary>
        /// Separable box blur of radius r: across rows, then down columns. Near edges only the
        /// in-range samples are averaged, so borders don't darken.
        /// </summary>
        private static float[] BoxBlur(float[] src, int w, int h, int r) {
            var across = new float[src.Length];
            var result = new float[src.Length];
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    float sum = 0f;
                    int n = 0;
                    for (int d = -r; d <= r; d++) {
                        int xx = x + d;
                        if (xx >= 0 && xx < w) {
                            sum += src[y * w + xx];
                            n++;
                        }
                    }
                    across[y * w + x] = sum / n;
                }
            }
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    float sum = 0f;
                    int n = 0;
                    for (int d = -r; d <= r; d++) {
                        int yy = y + d;
                        if (yy >= 0 && yy < h) {
                            sum += across[yy * w + x];
                            n++;
                        }
                    }
                    result[y * w + x] = sum / n;
                }
            }
            return result;
        }
        /// <summary>
        /// The wire clip image, 40×104, drawn once and kept in _clipTex for later calls.
        /// </summary>
        private static Texture2D ClipTexture() {
            // Distance from a point to the outline of a rounded rectangle: from the corner arc in
            // corner zones, from the nearest straight side elsewhere.
            float Ring(float px, float py, float x0, float y0, float x1, float y1, float rad) {
                float cx = Math.Clamp(px, x0 + rad, x1 - rad);
                float cy = Math.Clamp(py, y0 + rad, y1 - rad);
                float dx = px - cx;
                float dy = py - cy;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                if ((px < x0 + rad || px > x1 - rad) && (py < y0 + rad || py > y1 - rad))
                    return Math.Abs(dist - rad);
                return Math.Abs(Math.Min(Math.Min(px - x0, x1 - px), Math.Min(py - y0, y1 - py)));
            }
            if (_clipTex != null) return _clipTex;
            var px4 = new byte[40 * 104 * 4];
            for (int y = 0; y < 104; y++) {
                for (int x = 0; x < 40; x++) {
                    float fx = x + 0.5f;
                    float fy = y + 0.5f;
                    // Two nested rounded outlines form the wire loop; each pixel takes the nearer
                    // one.
                    float dist = Math.Min(Ring(fx, fy, 3f, 3f, 37f, 101f, 17f), Ring(fx, fy, 11f, 18f, 29f, 80f, 9f));
                    // A stroke about 2.6 px either side of the outline, fading over the last
                    // pixel.
                    float a = Math.Clamp(2.6f - dist, 0f, 1f);
                    if (a <= 0f) continue;
                    float shine = 0.62f + 0.22f * MathF.Cos(fx * 0.35f);
                    // Rows flipped as in Make; the red and green bytes share the shine, and blue
                    // is 0.04 higher.
                    int at = ((103 - y) * 40 + x) * 4;
                    px4[at] = px4[at + 1] = (byte)(shine * 255f);
                    px4[at + 2] = (byte)(Math.Min(1f, shine + 0.04f) * 255f);
                    px4[at + 3] = (byte)(a * 255f);
                }
            }
            _clipTex = new Texture2D(40, 104, TextureFormat.RGBA32, false) {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            _clipTex.LoadRawTextureData(px4);
            _clipTex.Apply(false, true);
            return _clipTex;
        }
        /// <summary>
        /// A tile belongs on the board when any of these mails claims it.
        /// </summary>
        internal static bool OnBoard(VisualElement tile) {
            return ScoutingMail.Is(tile) || FocusMail.Is(tile) || FitnessMail.Is(tile) || TrainingPins.Is(tile) ||
                SlipMail.Is(tile) || TeamReportMail.Is(tile);
        }
        /// <summary>
        /// A tile gets a clipboard for an injury mail, or for a training mail when the pane holds
        /// one; any error counts as no.
        /// </summary>
        private static bool Clipboard(VisualElement tile) {
            try {
                return InjuryMail.Is(tile) || _trainingMail && TrainingMail.Is(tile);
            } catch (Exception) {
                return false;
            }
        }
        private static bool GreenTile(VisualElement tile) {
            return (tile.name ?? "") == "SuggestedLineupCardPitch";
        }
        /// <summary>
        /// The pitch inside a tile, relative to the tile; a tactics panel counts four times its area.
        /// </summary>
        private static Rect PitchRect(VisualElement tile) {
            Rect tb = tile.worldBound;
            VisualElement best = null;
            float bestScore = 0f;
            var all = UQueryExtensions.Query(tile, (string)null, (string)null).Build().ToList();
            for (int i = 0; i < all.Count; i++) {
                var e = all[i];
                // Elements named "jm…" are skipped, so our own chalk lines are never taken for
                // FM's pitch.
                if ((e.name ?? "").StartsWith("jm", StringComparison.Ordinal)) continue;
                bool tactics = Tree.TypeName(e) == "FMTacticsPanel";
                if (!tactics && !(e.name ?? "").ToLowerInvariant().Contains("pitch") &&
                    !Tree.Classes(e).Exists(c => c.Contains("pitch"))) continue;
                Rect b = e.worldBound;
                if (float.IsNaN(b.width) || b.width < 120f || b.height < 120f || e.Pointer == tile.Pointer) continue;
                float score = b.width * b.height * (tactics ? 4f : 1f);
                if (score > bestScore) {
                    bestScore = score;
                    best = e;
                }
            }
            if (best == null) return default;
            Rect pb = best.worldBound;
            // Returned relative to the tile's top left; an empty Rect (width 0) when nothing fits.
            return new Rect(pb.x - tb.x, pb.y - tb.y, pb.width, pb.height);
        }
        /// <summary>
        /// Chalk markings drawn over the pitch rectangle, measured along its long side, so the same
        /// marks serve upright and lying pitches.
        /// </summary>
        private static void ChalkPitch(VisualElement card, Rect r) {
            bool tall = r.height >= r.width;
            float length = tall ? r.height : r.width;
            float breadth = tall ? r.width : r.height;
            Area(0f, 0f, length, breadth);
            var halfway = new VisualElement { pickingMode = PickingMode.Ignore };
            // The halfway line is 2 px thick and centred on half the length.
            if (tall)
                Place(halfway, r.x, Mathf.Round(r.y + length / 2f - 1f), breadth, 2f);
            else
                Place(halfway, Mathf.Round(r.x + length / 2f - 1f), r.y, 2f, breadth);
            halfway.style.backgroundColor = Chalk;
            card.Add(halfway);
            // Centre circle 27 % of the breadth; for example a breadth of 400 gives a 108 px
            // circle with radius 54.
            float circle = breadth * 0.27f;
            Area(length / 2f - circle / 2f, breadth / 2f - circle / 2f, circle, circle, circle / 2f);
            float boxAcross = breadth * 0.59f;
            float boxAlong = length * 0.157f;
            float sixAcross = breadth * 0.27f;
            float sixAlong = length * 0.052f;
            // Penalty areas (59 % wide, 15.7 % deep) and goal areas (27 % wide, 5.2 % deep) at
            // both ends.
            Area(0f, (breadth - boxAcross) / 2f, boxAlong, boxAcross);
            Area(length - boxAlong, (breadth - boxAcross) / 2f, boxAlong, boxAcross);
            Area(0f, (breadth - sixAcross) / 2f, sixAlong, sixAcross);
            Area(length - sixAlong, (breadth - sixAcross) / 2f, sixAlong, sixAcross);

            // A rectangle outlined in 2 px chalk; position and size are rounded to whole pixels.
            VisualElement Line(float x, float y, float w, float h, float radius = 0f) {
                var line = new VisualElement { pickingMode = PickingMode.Ignore };
                Place(line, Mathf.Round(x), Mathf.Round(y), Mathf.Round(w), Mathf.Round(h));
                line.style.borderTopWidth = 2f;
                line.style.borderBottomWidth = 2f;
                line.style.borderRightWidth = 2f;
                line.style.borderLeftWidth = 2f;
                line.style.borderTopColor = Chalk;
                line.style.borderBottomColor = Chalk;
                line.style.borderRightColor = Chalk;
                line.style.borderLeftColor = Chalk;
                if (radius > 0f) {
                    line.style.borderTopLeftRadius = radius;
                    line.style.borderTopRightRadius = radius;
                    line.style.borderBottomRightRadius = radius;
                    line.style.borderBottomLeftRadius = radius;
                }
                card.Add(line);
                return line;
            }
            // Turns along/across into x/y, swapping the axes for an upright pitch.
            void Area(float along, float across, float alongLen, float acrossLen, float radius = 0f) {
                if (tall)
                    Line(r.x + across, r.y + along, acrossLen, alongLen, radius);
                else
                    Line(r.x + along, r.y + across, alongLen, acrossLen, radius);
            }
        }
        /// <summary>
        /// Clip offset from the card's left edge: 16 on tiles narrower than 700, 4 on wider ones.
        /// </summary>
        internal static float ClipInset(float tileWidth) {
            return 16f - (tileWidth >= 700f ? 12f : 0f);
        }
        /// <summary>
        /// Paper inset on the clipboard; for example a 400×300 card gives a 368×236 sheet, and
        /// anything under 40 either way draws nothing.
        /// </summary>
        private static void ClipboardSheet(VisualElement card, float w, float h) {
            float sw = w - 2 * ClipSide;
            float sh = h - ClipTop - ClipBottom;
            if (sw < 40f || sh < 40f) return;
            var tex = Sheet((int)sw, (int)sh, false, false, false);
            var sheet = new VisualElement { name = "jm-msg-clipsheet", pickingMode = PickingMode.Ignore };
            Place(sheet, ClipSide, ClipTop, sw, sh);
            sheet.Add(ShadowOf(tex.Shadow, sw, sh, false, false, 0.7f));
            var paper = new VisualElement { pickingMode = PickingMode.Ignore };
            Place(paper, 0f, 0f, sw, sh);
            Picture(paper, tex.Paper);
            sheet.Add(paper);
            card.Add(sheet);
            // The clamp, its shadow, ring, slot and shine are plain elements; their look comes
            // from the classes they carry.
            float clampY = 32f;
            Part("jm-ij-clamp__shadow", (w - 210f) / 2f + 2f, clampY + 4f, 210f, 36f, card);
            Part("jm-ij-clamp__ring", w / 2f - 26f, clampY - 11f, 52f, 26f, card);
            var clamp = Part("jm-ij-clamp", (w - 210f) / 2f, clampY, 210f, 36f, card);
            Part("jm-ij-clamp__slot", 18f, 20f, 174f, 3f, clamp);
            Part("jm-ij-clamp__shine", 10f, 3f, 190f, 5f, clamp);

            VisualElement Part(string cls, float x, float y, float pw, float ph, VisualElement parent) {
                var part = new VisualElement { pickingMode = PickingMode.Ignore };
                part.AddToClassList(cls);
                Place(part, x, y, pw, ph);
                parent.Add(part);
                return part;
            }
        }
        /// <summary>
        /// Whole tile in one go: its own query and no time limit.
        /// </summary>
        private static int CardSurfaces(VisualElement tile) {
            return CardSurfaces(tile, null, 0, double.MaxValue, out _);
        }
        /// <summary>
        /// One time-boxed step of the card pass: the card surfaces first, then the board lines,
        /// then the number plaques one card at a time.
        /// </summary>
        private static int SpreadStep(Il2CppSystem.Collections.Generic.List<VisualElement> blocks, List<VisualElement> cards, double budgetMs, ref int plaques) {
            // Each call does one piece of work on one stage, so a pass spreads over several
            // frames.
            var s = _spread;
            var watch = Stopwatch.StartNew();
            int changed = 0;
            // Stage 0 keeps working through the cards, resuming where the budget ran out, until
            // the time is used.
            while (s.Stage == 0 && s.Card < s.Cards.Count && watch.Elapsed.TotalMilliseconds < budgetMs) {
                var card = s.Cards[s.Card];
                // A card no longer in a panel is skipped, and its element list and position are
                // reset.
                if (card.panel == null) {
                    s.Card++;
                    s.All = null;
                    s.Next = 0;
                    continue;
                }
                if (s.All == null)
                    s.All = UQueryExtensions.Query(card, (string)null, (string)null).Build().ToList();
                // The remaining budget is handed down; next shows where CardSurfaces stopped.
                changed += CardSurfaces(card, s.All, s.Next, budgetMs - watch.Elapsed.TotalMilliseconds, out int next);
                if (next >= s.All.Count) {
                    s.Card++;
                    s.All = null;
                    s.Next = 0;
                } else {
                    s.Next = next;
                }
            }
            // Once every card is done the stage moves on, but the board lines wait for the next
            // call.
            if (s.Stage == 0 && s.Card >= s.Cards.Count) {
                s.Stage = 1;
                return changed;
            }
            // Stage 1 runs in one go; an error is logged once and the pass still moves on to
            // plaques.
            if (s.Stage == 1) {
                try {
                    changed += BoardSurfaces(blocks, cards);
                } catch (Exception ex) {
                    if (Logged.Add("bs" + ex.Message))
                        Plugin.Logger.LogWarning("Message letter: cardboard lines – " + ex);
                }
                s.Stage = 2;
                s.Card = 0;
                return changed;
            }
            // Stage 2 makes plaques on at most one non-green card per call; green cards are
            // stepped over in the same call.
            if (s.Stage == 2) {
                while (s.Card < cards.Count) {
                    var card = cards[s.Card];
                    if (!Greens.Contains(card.Pointer)) {
                        plaques += Plaques(card);
                        s.Card++;
                        break;
                    }
                    s.Card++;
                }
                if (s.Card >= cards.Count) {
                    // Ending the pass clears _spread and records the time, so Pass starts the next
                    // one two seconds later.
                    _spread = null;
                    _spreadDone = Time.unscaledTime;
                }
            }
            return changed;
        }
        /// <summary>
        /// Walks a tile's elements from start, changing FM's surfaces to suit paper or cardboard.
        /// It returns the number of changes and, through next, where it stopped when the time ran
        /// out (all.Count when finished).
        /// </summary>
        private static int CardSurfaces(VisualElement tile, Il2CppSystem.Collections.Generic.List<VisualElement> all, int start, double budgetMs, out int next) {
            var watch = Stopwatch.StartNew();
            Rect tb = tile.worldBound;
            float tileArea = tb.width * tb.height;
            int changed = 0;
            bool board = false;
            try {
                // Board tiles (board mails and injury) get their borders and rules cleared as
                // well.
                board = InjuryMail.Is(tile) || OnBoard(tile);
            } catch (Exception) { }
            if (all == null)
                all = UQueryExtensions.Query(tile, (string)null, (string)null).Build().ToList();
            for (int i = start; i < all.Count; i++) {
                if (watch.Elapsed.TotalMilliseconds >= budgetMs) {
                    next = i;
                    return changed;
                }
                var e = all[i];
                // The tile itself, our own elements and detached elements are left alone.
                if (e.Pointer == tile.Pointer || OwnFast(e) || e.panel == null) continue;
                Rect b = e.worldBound;
                if (float.IsNaN(b.width) || b.width < 1f) continue;
                // A pitch element is given PitchBg and nothing else is done with it.
                if (Pitch(e, tile)) {
                    var p = Get(e);
                    if (!p.Bg) {
                        p.OldBg = e.style.backgroundColor;
                        p.Bg = true;
                    }
                    if (e.style.backgroundColor.value != PitchBg) {
                        e.style.backgroundColor = PitchBg;
                        changed++;
                    }
                    continue;
                }
                // Icons up to 44×44 may be tinted to ink, except on green tiles.
                if (b.width <= 44f && b.height <= 44f && !Greens.Contains(tile.Pointer))
                    Icon(e, tile);
                // FM's injury figure is tinted once, whatever its size.
                if (e.ClassListContains("special-icons-injury-special-injury-default")) {
                    var t = Get(e);
                    if (!t.Tint) {
                        t.OldTint = e.style.unityBackgroundImageTintColor;
                        t.Tint = true;
                        e.style.unityBackgroundImageTintColor = BodyInk;
                        if (Logged.Add("body" + tile.name))
                            Plugin.Logger.LogInfo($"Message letter: FM's injury figure on card #{tile.name} in ink ({(int)b.width}×{(int)b.height}).");
                    }
                }
                var r = e.resolvedStyle;
                string type = Tree.TypeName(e);
                // Large means at least 30 % of the tile's area.
                bool large = b.width * b.height >= tileArea * 0.3f;
                bool image = r.backgroundImage.texture != null || r.backgroundImage.sprite != null ||
                    r.backgroundImage.renderTexture != null || e.TryCast<Image>()?.image != null;
                // A large image or gradient without text is a decoration, and its opacity goes to
                // 0.
                if (large && (image || type.Contains("Gradient")) && !HasText(e)) {
                    Hide(e);
                    continue;
                }
                var m = Get(e);
                // Borders on board tiles are cleared, except on buttons and small boxes under 120
                // wide and under ClipTop high.
                if (board && !type.Contains("Button") && !(b.width < 120f && b.height < ClipTop))
                    changed += Edges(e, m, b.width >= 300f, b.height >= BodyLead);
                // Strips at least 60 % of the tile wide and under 60 high lose their visible top
                // and bottom borders; a rule of 3 px or less loses its fill.
                if (board && b.width >= tb.width * 0.6f && b.height < 60f) {
                    if (r.borderBottomWidth >= 1f && r.borderBottomColor.a > 0.03f && !m.BottomBorder) {
                        m.OldBottomBorder = e.style.borderBottomColor;
                        m.BottomBorder = true;
                        e.style.borderBottomColor = Clear;
                        changed++;
                    }
                    if (r.borderTopWidth >= 1f && r.borderTopColor.a > 0.03f && !m.TopBorder) {
                        m.OldTopBorder = e.style.borderTopColor;
                        m.TopBorder = true;
                        e.style.borderTopColor = Clear;
                        changed++;
                    }
                    if (b.height <= 3f && r.backgroundColor.a > 0.02f && !m.Bg) {
                        m.OldBg = e.style.backgroundColor;
                        m.Bg = true;
                        e.style.backgroundColor = Clear;
                        changed++;
                        if (Logged.Add("rule" + tile.name + (int)b.width))
                            Plugin.Logger.LogInfo($"Message letter: FM's rule #{e.name} {(int)b.width}×{b.height:0.#} on the cardboard hidden.");
                    }
                }
                // A top border with strong red and green and little blue is cleared on any tile;
                // this is not counted in changed.
                if (r.borderTopWidth >= 1f && !m.TopBorder) {
                    Color c = r.borderTopColor;
                    if (c.a > 0.2f && c.r > 0.75f && c.g > 0.55f && c.b < 0.4f) {
                        m.OldTopBorder = e.style.borderTopColor;
                        m.TopBorder = true;
                        e.style.borderTopColor = Clear;
                    }
                }
                // A solid enough background (on board tiles 0.02 alpha, elsewhere 0.25) is cleared
                // on big elements and faintly tinted on buttons; images keep theirs.
                if (!m.Bg && !(r.backgroundColor.a < (board ? 0.02f : 0.25f) || image)) {
                    bool button = type.Contains("Button");
                    bool big = b.height >= 40f || b.width >= tb.width * 0.5f;
                    if (button || big) {
                        m.OldBg = e.style.backgroundColor;
                        m.Bg = true;
                        e.style.backgroundColor = button ? BtnTint : Clear;
                        changed++;
                    }
                }
            }
            next = all.Count;
            return changed;
        }
        /// <summary>
        /// Clears the top and bottom borders (level) and left and right (upright) that are visible.
        /// The old value is recorded once, but Clear is written and counted on every call.
        /// </summary>
        private static int Edges(VisualElement e, Mine m, bool level, bool upright) {
            if (!level && !upright) return 0;
            var r = e.resolvedStyle;
            int changed = 0;
            if (level && r.borderTopWidth > 0.4f && r.borderTopColor.a > 0.03f) {
                if (!m.TopBorder) {
                    m.OldTopBorder = e.style.borderTopColor;
                    m.TopBorder = true;
                }
                e.style.borderTopColor = Clear;
                changed++;
            }
            if (level && r.borderBottomWidth > 0.4f && r.borderBottomColor.a > 0.03f) {
                if (!m.BottomBorder) {
                    m.OldBottomBorder = e.style.borderBottomColor;
                    m.BottomBorder = true;
                }
                e.style.borderBottomColor = Clear;
                changed++;
            }
            if (upright && r.borderLeftWidth > 0.4f && r.borderLeftColor.a > 0.03f) {
                if (!m.LeftBorder) {
                    m.OldLeftBorder = e.style.borderLeftColor;
                    m.LeftBorder = true;
                }
                e.style.borderLeftColor = Clear;
                changed++;
            }
            if (upright && r.borderRightWidth > 0.4f && r.borderRightColor.a > 0.03f) {
                if (!m.RightBorder) {
                    m.OldRightBorder = e.style.borderRightColor;
                    m.RightBorder = true;
                }
                e.style.borderRightColor = Clear;
                changed++;
            }
            return changed;
        }
        /// <summary>
        /// Clears a board element outside every card: its visible borders and its plain fill.
        /// Elements off the board, hidden, buttons or small boxes (except rules of 3 px or less)
        /// are skipped.
        /// </summary>
        private static int Flat(VisualElement e, Rect board) {
            Rect b = e.worldBound;
            if (float.IsNaN(b.width) || b.width < 1f || !b.Overlaps(board)) return 0;
            var r = e.resolvedStyle;
            if (r.display == DisplayStyle.None || r.visibility != Visibility.Visible) return 0;
            if (b.width < 120f && b.height < ClipTop && b.height > 3f) return 0;
            if (Tree.TypeName(e).Contains("Button")) return 0;
            bool lined = (r.borderTopWidth > 0.4f && r.borderTopColor.a > 0.03f) ||
                (r.borderBottomWidth > 0.4f && r.borderBottomColor.a > 0.03f) ||
                (r.borderLeftWidth > 0.4f && r.borderLeftColor.a > 0.03f) ||
                (r.borderRightWidth > 0.4f && r.borderRightColor.a > 0.03f);
            bool filled = !(r.backgroundImage.texture != null || r.backgroundImage.sprite != null ||
                r.backgroundImage.renderTexture != null || e.TryCast<Image>()?.image != null) && r.backgroundColor.a > 0.02f;
            if (!lined && !filled) return 0;
            var m = Get(e);
            int changed = Edges(e, m, true, true);
            if (filled && !m.Bg) {
                m.OldBg = e.style.backgroundColor;
                m.Bg = true;
                e.style.backgroundColor = Clear;
                changed++;
            }
            return changed;
        }
        /// <summary>
        /// Small numbers 1..20 on a card become coloured plaques, when there are at least eight of them.
        /// </summary>
        private static int Plaques(VisualElement tile) {
            // Collects text elements whose plain text is a number from 1 to 20, at most 90 wide
            // and 8–30 high.
            var found = new List<(TextElement T, int V)>();
            var all = UQueryExtensions.Query(tile, (string)null, (string)null).Build().ToList();
            for (int i = 0; i < all.Count; i++) {
                var t = all[i].TryCast<TextElement>();
                if (t == null || (t.name ?? "").StartsWith("jm-", StringComparison.Ordinal)) continue;
                // Rich-text tags are stripped before the text is read as a number.
                string s = System.Text.RegularExpressions.Regex.Replace(t.text ?? "", "<[^>]*>", "").Trim();
                if (s.Length == 0 || s.Length > 2 || !int.TryParse(s, out int v) || v < 1 || v > 20) continue;
                Rect b = t.worldBound;
                if (float.IsNaN(b.width) || b.width > 90f || b.height < 8f || b.height > 30f) continue;
                found.Add((t, v));
            }
            // Fewer than eight numbers are not treated as ratings, and nothing changes.
            if (found.Count < 8) return 0;
            foreach (var (t, v) in found) {
                var m = Get(t);
                if (!m.Plaque) {
                    m.Plaque = true;
                    if (!m.Bg) {
                        m.OldBg = t.style.backgroundColor;
                        m.Bg = true;
                    }
                    if (!m.Color) {
                        m.OldColor = t.style.color;
                        m.Color = true;
                    }
                    // The radius, padding, minimum width and alignment are recorded only the first
                    // time an element becomes a plaque, so later passes keep the original values.
                    m.OldRadius = t.style.borderTopLeftRadius;
                    m.OldPlaquePadL = t.style.paddingLeft;
                    m.OldPlaquePadR = t.style.paddingRight;
                    m.OldMinW = t.style.minWidth;
                    m.OldAlign = t.style.unityTextAlign;
                    t.style.borderTopLeftRadius = 3f;
                    t.style.borderTopRightRadius = 3f;
                    t.style.borderBottomRightRadius = 3f;
                    t.style.borderBottomLeftRadius = 3f;
                    t.style.paddingLeft = 3f;
                    t.style.paddingRight = 3f;
                    t.style.minWidth = Margin;
                    t.style.unityTextAlign = TextAnchor.MiddleCenter;
                    // A number wider than 40 is capped at 30 and pushed right by an auto left
                    // margin.
                    if (t.worldBound.width > 40f) {
                        m.Narrowed = true;
                        m.OldMaxW = t.style.maxWidth;
                        m.OldMarginL = t.style.marginLeft;
                        t.style.maxWidth = 30f;
                        t.style.marginLeft = new StyleLength(StyleKeyword.Auto);
                    }
                }
                // Colour and ink are written again on each call, but only when they differ.
                Color colour = PlaqueColour(v);
                if (t.style.backgroundColor.value != colour)
                    t.style.backgroundColor = colour;
                // InkColour records the ink written, so GiveBack can recognise it.
                m.InkColour = Ink;
                if (t.style.color.value != Ink)
                    t.style.color = Ink;
            }
            return found.Count;
        }
        private static Color PlaqueColour(int v) {
            // Bands by value: 7 gives index 2, and 19 or 20 give index 5.
            return PlaqueColours[v <= 2 ? 0 : v <= 5 ? 1 : v <= 9 ? 2 : v <= 14 ? 3 : v <= 18 ? 4 : 5];
        }
        private static bool IsPlaque(Color c) {
            foreach (var p in PlaqueColours)
                if (p == c) return true;
            return false;
        }
        /// <summary>
        /// True when the tile is one of the blocks, an ancestor of one, or lies inside one.
        /// </summary>
        private static bool HoldsBlock(VisualElement tile, Il2CppSystem.Collections.Generic.List<VisualElement> blocks) {
            for (int i = 0; i < blocks.Count; i++) {
                for (var a = blocks[i]; a != null; a = a.hierarchy.parent)
                    if (a.Pointer == tile.Pointer) return true;
                for (var a = tile; a != null; a = a.hierarchy.parent)
                    if (a.Pointer == blocks[i].Pointer) return true;
            }
            return false;
        }
        /// <summary>
        /// Clears a column's fill and borders but gives it a Rule line on its left; the top border
        /// colour stands in as the old colour of all four sides.
        /// </summary>
        private static void Column(VisualElement rc) {
            var m = Get(rc);
            if (!m.Bg) {
                m.OldBg = rc.style.backgroundColor;
                m.Bg = true;
            }
            rc.style.backgroundColor = Clear;
            if (!m.Border) {
                m.OldBorder = rc.style.borderTopColor;
                m.Border = true;
            }
            rc.style.borderTopColor = Clear;
            rc.style.borderRightColor = Clear;
            rc.style.borderBottomColor = Clear;
            rc.style.borderLeftColor = Rule;
        }
        private static void Hide(VisualElement e) {
            var m = Get(e);
            if (!m.Opacity) {
                m.OldOpacity = e.style.opacity;
                m.Opacity = true;
            }
            // Written only while the opacity is not already an explicit 0, so repeated passes
            // don't write again.
            if (e.style.opacity.value != 0f || e.style.opacity.keyword != StyleKeyword.Undefined)
                e.style.opacity = 0f;
        }
        /// <summary>
        /// Walks up from e: on paper when it reaches a papered element. It is not on paper when it
        /// reaches root first, or when an ancestor has a solid background (alpha 0.6 or more) or
        /// any image, which would hide the paper.
        /// </summary>
        private static bool OnPaper(VisualElement e, HashSet<IntPtr> papered, VisualElement root) {
            for (var a = e; a != null; a = a.hierarchy.parent) {
                if (papered.Contains(a.Pointer)) return true;
                if (a.Pointer == root.Pointer) return false;
                var r = a.resolvedStyle;
                if (r.backgroundColor.a >= 0.6f || r.backgroundImage.texture != null ||
                    r.backgroundImage.renderTexture != null || r.backgroundImage.sprite != null ||
                    a.TryCast<Image>()?.image != null) return false;
            }
            return false;
        }
        /// <summary>
        /// Same walk, but every element passed on the way is remembered in the memo.
        /// </summary>
        private static bool OnPaper(VisualElement e, HashSet<IntPtr> papered, VisualElement root, Dictionary<IntPtr, bool> memo) {
            // Every element walked is given the same answer, so sibling texts stop at the first
            // shared ancestor already judged.
            var chain = new List<IntPtr>();
            bool result = false;
            for (var a = e; a != null; a = a.hierarchy.parent) {
                var p = a.Pointer;
                if (memo.TryGetValue(p, out var known)) { result = known; break; }
                chain.Add(p);
                if (papered.Contains(p)) { result = true; break; }
                if (p == root.Pointer) { result = false; break; }
                var r = a.resolvedStyle;
                if (r.backgroundColor.a >= 0.6f || r.backgroundImage.texture != null ||
                    r.backgroundImage.renderTexture != null || r.backgroundImage.sprite != null ||
                    a.TryCast<Image>()?.image != null) { result = false; break; }
            }
            // Green tiles are preset to false in the memo, so every text inside them counts as off
            // the paper.
            foreach (var p in chain) memo[p] = result;
            return result;
        }
        /// <summary>
        /// The dark, gradient or image backdrops among the elements that are visible and not ours.
        /// </summary>
        private static List<(VisualElement E, Rect R)> Backdrops(List<VisualElement> all, VisualElement part) {
            // Collects FM's elements at least 60 wide and Margin high that could hide the paper:
            // gradients, images and dark solid fills.
            var list = new List<(VisualElement E, Rect R)>();
            for (int i = 0; i < all.Count; i++) {
                var e = all[i];
                Rect b = e.worldBound;
                // Our own elements, texts, and elements whose fill or opacity was already changed
                // here are skipped.
                if (float.IsNaN(b.width) || b.width < 60f || b.height < Margin || OwnPtr.Contains(e.Pointer)) continue;
                if ((e.name ?? "").StartsWith("jm-", StringComparison.Ordinal) || e.TryCast<TextElement>() != null) continue;
                if (Changed.TryGetValue(e.Pointer, out var m) && (m.Bg || m.Opacity)) continue;
                var r = e.resolvedStyle;
                if (r.opacity < 0.3f || r.display == DisplayStyle.None || r.visibility != Visibility.Visible) continue;
                string type = Tree.TypeName(e);
                string name = (e.name ?? "").ToLowerInvariant();
                // Pitches and tactics panels don't count as backdrops; their texts are left to the
                // pitch handling.
                if (type.Contains("Tactics") || type.Contains("Pitch") || name.Contains("pitch")) continue;
                bool gradient = type.Contains("Gradient");
                bool image = r.backgroundImage.texture != null || r.backgroundImage.sprite != null ||
                    r.backgroundImage.renderTexture != null || e.TryCast<Image>()?.image != null;
                // Dark means at least half opaque with luminance under 0.4.
                bool dark = r.backgroundColor.a >= 0.5f && Lum(r.backgroundColor) < 0.4f;
                // Images under 120 wide or under ClipTop high are icons, not backdrops.
                if (image && (b.width < 120f || b.height < ClipTop))
                    image = false;
                // A backdrop inside an element hidden here, or inside our own, does not count.
                if ((gradient || image || dark) && !HiddenAbove(e, part) && !Own(e, part))
                    list.Add((e, b));
            }
            return list;
        }
        /// <summary>
        /// True when an ancestor up to stop was hidden here, or is faint, not displayed or not
        /// visible; stop itself is checked before the walk ends.
        /// </summary>
        private static bool HiddenAbove(VisualElement e, VisualElement stop) {
            for (var a = e.hierarchy.parent; a != null; a = a.hierarchy.parent) {
                if (Changed.TryGetValue(a.Pointer, out var m) && m.Opacity) return true;
                var r = a.resolvedStyle;
                if (r.opacity < 0.3f || r.display == DisplayStyle.None || r.visibility != Visibility.Visible) return true;
                if (stop != null && a.Pointer == stop.Pointer) break;
            }
            return false;
        }
        private static string Cut(string s, int n) => s.Length <= n ? s : s.Substring(0, n) + "…";
        /// <summary>
        /// The dark backdrop under the centre of an element that is not one of its own ancestors, or null.
        /// </summary>
        private static VisualElement OnBackdrop(VisualElement t, List<(VisualElement E, Rect R)> dark) {
            // Backdrops are tested by the centre of the text; one that is an ancestor of the text
            // does not count, because the paper check already handled ancestors.
            if (dark.Count == 0) return null;
            var b = t.worldBound;
            if (float.IsNaN(b.width)) return null;
            var c = b.center;
            foreach (var (d, r) in dark) {
                if (!r.Contains(c)) continue;
                bool ours = false;
                for (var p = t.hierarchy.parent; p != null && !ours; p = p.hierarchy.parent)
                    ours = p.Pointer == d.Pointer;
                if (!ours) return d;
            }
            return null;
        }
        /// <summary>
        /// Widens a short text that FM cut to an ellipsis on one line, up to the width its plain
        /// text needs, at most 280.
        /// </summary>
        private static void Unclip(TextElement t, Mine m) {
            var r = t.resolvedStyle;
            if (r.textOverflow != TextOverflow.Ellipsis || r.whiteSpace != WhiteSpace.NoWrap) return;
            var l = t.layout;
            // Only layouts under 60 wide are widened, and only texts of two or more characters.
            if (float.IsNaN(l.width) || l.width >= 60f) return;
            var s = System.Text.RegularExpressions.Regex.Replace(t.text ?? "", "<[^>]*>", "").Trim();
            if (s.Length < 2) return;
            float needed;
            try {
                // Needed width is the measured text plus padding and 2 px; for example text
                // measuring 70 with 4 px padding each side needs 80.
                needed = t.MeasureTextSize(s, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x +
                    r.paddingLeft + r.paddingRight + 2f;
            } catch (System.Exception) { return; }
            // A text that already fits within 3 px is left as it is.
            if (float.IsNaN(needed) || needed <= l.width + 3f) return;
            needed = Math.Min(280f, needed);
            // Already widened to this width: the original minimum width stays the first one recorded.
            if (m.TextWidened && Math.Abs(m.TextMinW - needed) < 1f) return;
            if (!m.TextWidened) {
                m.OldTextMinW = t.style.minWidth;
                m.TextWidened = true;
            }
            m.TextMinW = needed;
            t.style.minWidth = needed;
            if (Logged.Add("unclip" + t.name))
                Plugin.Logger.LogInfo($"Message letter: FM's text #{t.name} was cut to '…' at {(int)l.width} px – " +
                    $"now {(int)needed} px wide ('{(s.Length > 40 ? s.Substring(0, 40) : s)}').");
        }
        /// <summary>
        /// The one place a Mine is created, so each element has exactly one record holding its
        /// first original values.
        /// </summary>
        private static Mine Get(VisualElement e) {
            if (!Changed.TryGetValue(e.Pointer, out var m)) {
                m = new Mine { E = e };
                Changed[e.Pointer] = m;
            }
            return m;
        }
        /// <summary>
        /// Absolute position and size in the parent's coordinates.
        /// </summary>
        internal static void Place(VisualElement e, float x, float y, float w, float h) {
            e.style.position = Position.Absolute;
            e.style.left = x;
            e.style.top = y;
            e.style.width = w;
            e.style.height = h;
        }
        private static float Lum(Color c) {
            // Weighted luminance with green counting most; for example white gives 1 and Ink about
            // 0.116.
            return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        }
        private static float Sat(Color c) {
            // Spread between the largest and smallest channel: 0 for greys.
            return Math.Max(c.r, Math.Max(c.g, c.b)) - Math.Min(c.r, Math.Min(c.g, c.b));
        }
        private static float ColorDiff(Color a, Color b) {
            // Sum of the channel differences, from 0 to 3.
            return Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b);
        }
        /// <summary>
        /// Removes everything added to the message window and puts back every style that still
        /// holds the value this class wrote.
        /// </summary>
        private static void GiveBack() {
            // The card pass and cached judgements are dropped first, so nothing resumes on
            // elements being restored.
            _spread = null;
            ForgetInks();
            // Each mail removes its own additions before the sheets and cards are taken out.
            InkText.Remove("msg");
            TrainingMail.RemoveAll();
            ScoutingMail.RemoveAll();
            FocusMail.RemoveAll();
            FitnessMail.RemoveAll();
            InjuryMail.RemoveAll();
            TotwMail.RemoveAll();
            PotwMail.RemoveAll();
            TrainingPins.RemoveAll();
            TeamReportMail.RemoveAll();
            SlipMail.RemoveAll();
            NotePaper.RemoveAll();
            MailPopups.RemoveAll();
            FindingNames.RemoveAll();
            MailsOn.Clear();
            try { _sheet?.RemoveFromHierarchy(); } catch (Exception) { }
            try { _bodySheet?.RemoveFromHierarchy(); } catch (Exception) { }
            foreach (var c in Clips.Values) {
                try { c.E?.RemoveFromHierarchy(); } catch (Exception) { }
            }
            Clips.Clear();
            foreach (var c in Cards.Values) {
                try { c.E?.RemoveFromHierarchy(); } catch (Exception) { }
            }
            Cards.Clear();
            Greens.Clear();
            try { _board.Item2?.RemoveFromHierarchy(); } catch (Exception) { }
            _board = default;
            Pitches.Clear();
            // Sheets dropped from the cache are destroyed only here, after every element that
            // could show them has been removed.
            foreach (var t in Retired) {
                try { if (t != null) UnityEngine.Object.Destroy(t); } catch (Exception) { }
            }
            Retired.Clear();
            try { _root?.RemoveFromClassList("jm-msg"); } catch (Exception) { }
            // Each value is restored only while it still holds what was written here; a value FM
            // has since changed is left as FM set it. Errors on a single element are ignored, so
            // the rest are still restored.
            foreach (var m in Changed.Values) {
                try {
                    var e = m.E;
                    Color bg = e.style.backgroundColor.value;
                    // A background is restored when it is still Clear, BtnTint, PitchBg or, on a
                    // plaque, a plaque colour.
                    if (m.Bg && (bg == Clear || bg == BtnTint || bg == PitchBg || m.Plaque && IsPlaque(bg)))
                        e.style.backgroundColor = m.OldBg;
                    if (m.Plaque) {
                        // The radius is restored only when the top-left corner still has the 3 px
                        // written by Plaques.
                        if (e.style.borderTopLeftRadius.value.value == 3f) {
                            e.style.borderTopLeftRadius = m.OldRadius;
                            e.style.borderTopRightRadius = m.OldRadius;
                            e.style.borderBottomRightRadius = m.OldRadius;
                            e.style.borderBottomLeftRadius = m.OldRadius;
                        }
                        if (e.style.paddingLeft.value.value == 3f)
                            e.style.paddingLeft = m.OldPlaquePadL;
                        if (e.style.paddingRight.value.value == 3f)
                            e.style.paddingRight = m.OldPlaquePadR;
                        if (e.style.minWidth.value.value == Margin)
                            e.style.minWidth = m.OldMinW;
                        if (e.style.unityTextAlign.value == TextAnchor.MiddleCenter)
                            e.style.unityTextAlign = m.OldAlign;
                        if (m.Narrowed && e.style.maxWidth.value.value == 30f) {
                            e.style.maxWidth = m.OldMaxW;
                            e.style.marginLeft = m.OldMarginL;
                        }
                    }
                    if (m.Tint) {
                        Color tint = e.style.unityBackgroundImageTintColor.value;
                        if (tint == IconInk || tint == BodyInk)
                            e.style.unityBackgroundImageTintColor = m.OldTint;
                    }
                    if (m.Border && e.style.borderTopColor.value == Clear) {
                        e.style.borderTopColor = m.OldBorder;
                        e.style.borderRightColor = m.OldBorder;
                        e.style.borderBottomColor = m.OldBorder;
                        e.style.borderLeftColor = m.OldBorder;
                    }
                    if (m.BarBorder && e.style.borderTopColor.value == BarRule) {
                        e.style.borderTopColor = m.OldBorder;
                        e.style.borderTopWidth = m.OldBorderW;
                    }
                    if (m.TopBorder && e.style.borderTopColor.value == Clear)
                        e.style.borderTopColor = m.OldTopBorder;
                    if (m.BottomBorder && e.style.borderBottomColor.value == Clear)
                        e.style.borderBottomColor = m.OldBottomBorder;
                    if (m.LeftBorder && e.style.borderLeftColor.value == Clear)
                        e.style.borderLeftColor = m.OldLeftBorder;
                    if (m.RightBorder && e.style.borderRightColor.value == Clear)
                        e.style.borderRightColor = m.OldRightBorder;
                    if (m.Opacity && e.style.opacity.value == 0f)
                        e.style.opacity = m.OldOpacity;
                    if (m.Overflowed && e.style.overflow.value == Overflow.Visible)
                        e.style.overflow = m.OldOverflow;
                    if (m.TextWidened && Math.Abs(e.style.minWidth.value.value - m.TextMinW) < 0.5f)
                        e.style.minWidth = m.OldTextMinW;
                    // The top padding is restored when it matches either value written here; left
                    // and right only when they equal Margin.
                    if (m.Pad) {
                        float padTop = e.style.paddingTop.value.value;
                        if (padTop == 82f || padTop == Margin)
                            e.style.paddingTop = m.OldPadTop;
                        if (e.style.paddingLeft.value.value == Margin)
                            e.style.paddingLeft = m.OldPadL;
                        if (e.style.paddingRight.value.value == Margin)
                            e.style.paddingRight = m.OldPadR;
                    }
                    if (m.MarginTop && e.style.marginTop.value.value == BarGap)
                        e.style.marginTop = m.OldMarginTop;
                    // A text colour is restored when it is Ink, Ink3 or the ink recorded for that
                    // element.
                    var t = e.TryCast<TextElement>();
                    if (t != null && m.Color) {
                        Color c = t.style.color.value;
                        if (c == Ink || c == Ink3 || c == m.InkColour)
                            t.style.color = m.OldColor;
                    }
                } catch (Exception) { }
            }
            // With the records gone, the next pane starts from FM's own styles again.
            Changed.Clear();
            _bodySheet = null;
            _rule = null;
            _paper = null;
            _sheet = null;
            // Empty keys make Letter rebuild its sheet and rule on the next call.
            _bodySize = "";
            _head = "";
            _size = "";
        }
        /// <summary>
        /// Every frame: finds FM's message pane (twice a second), lays the letter or the board under it,
        /// runs each mail's own pass and every frame's steps, and swaps finished sheets in.
        /// </summary>
        public static void Frame() {
            // Uses unscaled time, so the work is not slowed or stopped by the game's time scale.
            float now = Time.unscaledTime;
            // A pane that left its panel takes everything with it at once.
            if (_root != null && Root == null) RemoveAll();
            // The pane is searched for at most twice a second; a pane that has gone takes every
            // change with it.
            if (now >= _nextFind) {
                _nextFind = now + 0.5f;
                var pane = Find();
                if (pane == null) {
                    if (_root != null) RemoveAll();
                    return;
                }
                // A different pane: everything is undone first, then the timers restart so the
                // first passes come at once.
                if (_root == null || pane.Pointer != _root.Pointer) {
                    RemoveAll();
                    _root = pane;
                    _openedAt = now;
                    _passes = 0;
                    _nextPass = _nextQuick = 0f;
                    _root.AddToClassList("jm-msg");
                    Plugin.Logger.LogInfo($"Message letter: FM's message pane #{pane.name} {(int)pane.worldBound.width}×{(int)pane.worldBound.height} found.");
                }
            }
            // Nothing else runs without a pane that is still in its panel.
            if (Root == null) return;
            PumpSheets();
            // Pass keeps its own timer: 0.15 s for the first three passes, then 0.5 s.
            if (now >= _nextPass) Pass(now);
            // The paper follows FM's layout ten times a second.
            if (now >= _nextQuick) {
                // Which of Board and Letter runs depends on _onBoard from the last Pass.
                _nextQuick = now + 0.1f;
                if (_onBoard) Board(_tiles);
                else Letter();
            }
            // The card pass gets 4 ms per frame; the full element list is queried only on the
            // frame that clears the board surfaces.
            if (_spread != null) {
                int plaques = 0;
                var blocks = _spread.Stage == 1 ? UQueryExtensions.Query(_root, (string)null, (string)null).Build().ToList() : null;
                SpreadStep(blocks, _spread.Cards, 4.0, ref plaques);
            }
            // Every frame: the mails that follow FM's layout, the notes' paper, the names and the still.
            Run("freeze", () => MailFreeze.Frame(_tool, _root));
            // Each step runs through Run, so one failing mail logs once and the rest still run.
            Run("scouting", ScoutingMail.Frame);
            Run("training", TrainingMail.Frame);
            Run("injury", InjuryMail.Frame);
            Run("slips", SlipMail.Follow);
            Run("notes", NotePaper.Frame);
            Run("names", MailPopups.Frame);
        }
        /// <summary>
        /// Tiles found by the last Pass, also used by Letter and Board between passes.
        /// </summary>
        private static List<VisualElement> _tiles = new List<VisualElement>();
        /// <summary>
        /// Whether the last Pass found a board or clipboard mail among the tiles.
        /// </summary>
        private static bool _onBoard;
        /// <summary>
        /// Names of mails currently drawn, so each is logged when it appears and removed once when
        /// it goes.
        /// </summary>
        private static readonly HashSet<string> MailsOn = new HashSet<string>();
        /// <summary>
        /// FM's tiles of the open message (class si-tile), shown and laid out; a tile inside another
        /// counts as part of it.
        /// </summary>
        private static List<VisualElement> Tiles() {
            // Only si-tile elements at least 120×40 and displayed; one nested in another si-tile
            // below the pane is dropped, being part of its outer tile.
            var tiles = new List<VisualElement>();
            var all = UQueryExtensions.Query(_root, (string)null, "si-tile").Build().ToList();
            for (int i = 0; i < all.Count; i++) {
                var t = all[i];
                Rect b = t.worldBound;
                if (float.IsNaN(b.width) || b.width < 120f || b.height < 40f || t.resolvedStyle.display == DisplayStyle.None) continue;
                bool inner = false;
                for (var a = t.hierarchy.parent; a != null && !inner && a.Pointer != _root.Pointer; a = a.hierarchy.parent)
                    inner = a.ClassListContains("si-tile");
                if (!inner) tiles.Add(t);
            }
            return tiles;
        }
        /// <summary>
        /// One full pass: each mail drawn by its own builder, the surface pass started anew every two
        /// seconds, FM's texts on the paper inked; slow passes are logged with their steps.
        /// </summary>
        private static void Pass(float now) {
            // The first three passes come quickly, so the window settles soon after opening.
            _nextPass = now + (_passes < 3 ? 0.15f : 0.5f);
            // The pass counter feeds Built and StandsFinished.
            _passes++;
            _steps.Clear();
            _stepWatch.Restart();
            var total = Stopwatch.StartNew();
            // Checked before the tiles, because Clipboard relies on _trainingMail.
            _trainingMail = Safe(() => TrainingMail.IsTrainingMail(_root));
            // Tiles are gathered again on every pass, so a tile that appears or goes is picked up.
            _tiles = Tiles();
            // The board lies under the message as soon as one of its tiles is a board mail.
            _onBoard = _tiles.Exists(t => Safe(() => OnBoard(t) || Clipboard(t)));
            // These two builders are given a tile, or the whole pane, through Mail.
            Mail("scouting", ScoutingMail.Is, ScoutingMail.Draw, ScoutingMail.RemoveAll);
            Mail("team report", TeamReportMail.Is, TeamReportMail.Draw, TeamReportMail.RemoveAll);
            // The other mails find their own tile in the pane, on the same pass.
            Run("focus", FocusMail.Frame);
            // These mails find their own tiles; Run logs a failure once and goes on.
            Run("fitness", FitnessMail.Frame);
            Run("injury", InjuryMail.Attach);
            Run("player of the week", PotwMail.Frame);
            Run("team of the week", TotwMail.Frame);
            Run("slips", SlipMail.Frame);
            Step("mails");
            Run("findings", () => FindingNames.Frame(_root));
            Step("findings");
            // A new card pass starts two seconds after the last one ended. With a board it covers
            // every tile and the pane, without one only the pane.
            if (_spread == null && now - _spreadDone > 2f) {
                var parts = _board.Item2 != null ? new List<VisualElement>(_tiles) : new List<VisualElement>();
                parts.Add(_root);
                _spread = new Spread { Cards = parts };
            }
            // Ink comes last, after the mails have added their elements, so OwnFast can skip them.
            InkPass(now);
            Step("ink");
            // A pass of 30 ms or more is logged with its slow steps, at most ten times.
            if (total.ElapsedMilliseconds >= 30 && _slowLogs++ < 10)
                Plugin.Logger.LogInfo($"Message letter: slow pass {total.ElapsedMilliseconds} ms – {string.Join(", ", _steps.Select(x => x.Name + " " + x.Ms + " ms"))}.");
        }
        /// <summary>
        /// One mail's builder on the first tile that is that mail (or the whole pane); a mail no
        /// longer shown is taken down once.
        /// </summary>
        private static void Mail(string name, Func<VisualElement, bool> isMail, Action<VisualElement> draw, Action remove) {
            try {
                // The first tile that is the mail is used, or the pane when no tile matches and
                // the pane itself does.
                var tile = _tiles.FirstOrDefault(isMail) ?? (isMail(_root) ? _root : null);
                if (tile != null) {
                    if (MailsOn.Add(name)) Plugin.Logger.LogInfo($"Message letter: a {name} mail in #{tile.name}.");
                    // draw runs on every pass while the mail is shown.
                    draw(tile);
                } else if (MailsOn.Remove(name)) remove();
            } catch (Exception ex) {
                if (Logged.Add(name + ex.Message)) Plugin.Logger.LogWarning($"Message letter: {name} mail – {ex}");
            }
        }
        /// <summary>
        /// Runs a step and logs each distinct failure once by name and message.
        /// </summary>
        private static void Run(string name, Action step) {
            try { step(); } catch (Exception ex) {
                if (Logged.Add(name + ex.Message)) Plugin.Logger.LogWarning($"Message letter: {name} – {ex}");
            }
        }
        /// <summary>
        /// Any error counts as false.
        /// </summary>
        private static bool Safe(Func<bool> test) {
            try { return test(); } catch (Exception) { return false; }
        }
        /// <summary>
        /// The letter: one sheet of paper under FM's message, a rule under its title, and the pane's
        /// content kept a margin inside the paper.
        /// </summary>
        private static void Letter() {
            // Layout size is in the pane's own coordinates; a pane under 100×100 or not yet laid
            // out is skipped until later.
            Rect l = _root.layout;
            if (float.IsNaN(l.width) || l.width < 100f || l.height < 100f) return;
            // A board left from a board mail is removed before the letter is drawn.
            if (_board.Item2 != null) {
                try { _board.Item2.RemoveFromHierarchy(); } catch (Exception) { }
                _board = default;
            }
            // With Margin 24 the inset is 12 on each side: a 900×700 pane gives an 876×676 sheet.
            float w = Mathf.Round(l.width - 2f * (Margin - 12f)), h = Mathf.Round(l.height - SheetTop - 8f);
            string size = (int)w + "x" + (int)h;
            // The sheet is rebuilt only when it is missing, detached or its size has changed.
            if (_sheet == null || _sheet.panel == null || size != _size) {
                try { _sheet?.RemoveFromHierarchy(); } catch (Exception) { }
                _size = size;
                _head = "";
                _letterTex = Sheet((int)w, (int)h, false, false, false);
                _sheet = new VisualElement { name = "jm-msg-sheet", pickingMode = PickingMode.Ignore };
                Place(_sheet, Margin - 12f, SheetTop, w, h);
                _sheet.Add(ShadowOf(_letterTex.Shadow, w, h, false, false, 0.8f));
                _paper = new VisualElement { name = "jm-msg-paper", pickingMode = PickingMode.Ignore };
                Place(_paper, 0f, 0f, w, h);
                Picture(_paper, _letterTex.Paper);
                _sheet.Add(_paper);
                _rule = new VisualElement { name = "jm-msg-rule", pickingMode = PickingMode.Ignore };
                _rule.style.backgroundColor = Rule;
                _sheet.Add(_rule);
                // Inserted as the first child so it draws behind FM's content.
                _root.hierarchy.Insert(0, _sheet);
                if (Logged.Add("letter" + size))
                    Plugin.Logger.LogInfo($"Message letter: paper {size} under FM's message.");
            }
            // The rule sits under FM's title, or Head down the sheet without one.
            var title = Tree.ByName(_root, "MessageTitle");
            // The rule goes 8 px under FM's title, measured from the sheet's top.
            Rect tb = title != null ? title.worldBound : default;
            // For example a title ending at y 140 on a sheet starting at y 80 gives a rule at 68.
            float y = title != null && !float.IsNaN(tb.height) && tb.height > 0f ? Mathf.Round(tb.yMax - _sheet.worldBound.y + 8f) : Head;
            // A missing title, or a rule within 8 px of either sheet edge, falls back to Head.
            if (float.IsNaN(y) || y < 8f || y > h - 8f) y = Head;
            // The rule is placed again only when its height or the sheet width changes.
            string head = y + "|" + w;
            if (head != _head) {
                _head = head;
                Place(_rule, Margin - 12f, y, w - 2f * (Margin - 12f), 1f);
            }
            // The pane's original padding is recorded once, before the first write.
            var m = Get(_root);
            if (!m.Pad) {
                m.OldPadTop = _root.style.paddingTop;
                m.OldPadL = _root.style.paddingLeft;
                m.OldPadR = _root.style.paddingRight;
                m.Pad = true;
            }
            // Each side is written only when it differs, so the pane is not restyled ten times a
            // second.
            if (_root.style.paddingTop.value.value != Margin) _root.style.paddingTop = Margin;
            if (_root.style.paddingLeft.value.value != Margin) _root.style.paddingLeft = Margin;
            if (_root.style.paddingRight.value.value != Margin) _root.style.paddingRight = Margin;
        }
        /// <summary>
        /// The board: the pane as cardboard, each tile a card on it – paper with a clip, a green pitch,
        /// or a clipboard – each remade only when its size or kind changes.
        /// </summary>
        private static void Board(List<VisualElement> tiles) {
            // Same size check as Letter.
            Rect l = _root.layout;
            if (float.IsNaN(l.width) || l.width < 100f || l.height < 100f) return;
            string key = (int)l.width + "x" + (int)l.height;
            // The cardboard is rebuilt only when missing, detached or the pane size has changed.
            if (_board.Item2 == null || _board.Item2.panel == null || _board.Item3 != key) {
                try { _board.Item2?.RemoveFromHierarchy(); } catch (Exception) { }
                // The letter sheet is removed and its size key cleared, so Letter rebuilds it if
                // the pane turns back into a letter.
                try { _sheet?.RemoveFromHierarchy(); } catch (Exception) { }
                _sheet = null;
                _size = "";
                var tex = Sheet((int)l.width, (int)l.height, true, false, false);
                var board = new VisualElement { name = "jm-msg-board", pickingMode = PickingMode.Ignore };
                Place(board, 0f, 0f, l.width, l.height);
                Picture(board, tex.Paper);
                _root.hierarchy.Insert(0, board);
                _board = (_root, board, key);
                if (Logged.Add("board" + key))
                    Plugin.Logger.LogInfo($"Message letter: cardboard {key} under FM's message ({tiles.Count} tiles).");
            }
            // Tiles under 60×40 or not laid out get no card.
            foreach (var tile in tiles) {
                Rect t = tile.layout;
                if (float.IsNaN(t.width) || t.width < 60f || t.height < 40f) continue;
                // Kind: g for a green pitch tile, c for a clipboard, p for paper with a clip.
                bool green = GreenTile(tile), clip = !green && Clipboard(tile);
                string kind = (int)t.width + "x" + (int)t.height + (green ? "g" : clip ? "c" : "p");
                // An existing card of the same size and kind that is still attached is kept.
                if (Cards.TryGetValue(tile.Pointer, out var had) && had.E != null && had.E.panel != null && had.Key == kind) continue;
                try { had.E?.RemoveFromHierarchy(); } catch (Exception) { }
                // The old card and any old clip are removed before a new card is made.
                if (Clips.TryGetValue(tile.Pointer, out var oldClip)) try { oldClip.E?.RemoveFromHierarchy(); } catch (Exception) { }
                Clips.Remove(tile.Pointer);
                var card = new VisualElement { name = "jm-msg-card", pickingMode = PickingMode.Ignore };
                Place(card, 0f, 0f, t.width, t.height);
                if (green) {
                    // A green tile is recorded so its icons, texts and plaques are left alone.
                    Greens.Add(tile.Pointer);
                    card.style.backgroundColor = PitchPaper;
                    Rect pitch = PitchRect(tile);
                    // Chalk is drawn only when a pitch of at least 120 wide was found in the tile.
                    if (pitch.width >= 120f) ChalkPitch(card, pitch);
                } else if (clip) {
                    card.style.backgroundColor = Kraft;
                    card.style.borderTopLeftRadius = card.style.borderTopRightRadius =
                        card.style.borderBottomLeftRadius = card.style.borderBottomRightRadius = 10f;
                    // The clipboard is Kraft with rounded corners; its paper and clamp are added
                    // on top.
                    ClipboardSheet(card, t.width, t.height);
                } else {
                    var tex = Sheet((int)t.width, (int)t.height, false, false, false);
                    card.Add(ShadowOf(tex.Shadow, t.width, t.height, false, false, 0.7f));
                    var paper = new VisualElement { pickingMode = PickingMode.Ignore };
                    Place(paper, 0f, 0f, t.width, t.height);
                    Picture(paper, tex.Paper);
                    card.Add(paper);
                    // A wire clip holds each paper card to the board, near its top left corner.
                    var wire = new VisualElement { name = "jm-msg-clip", pickingMode = PickingMode.Ignore };
                    // The clip sits 10 px right of the inset and rises 20 px above the tile,
                    // turned 8 degrees anticlockwise.
                    Place(wire, ClipInset(t.width) + 10f, -20f, 20f, 52f);
                    Picture(wire, ClipTexture());
                    wire.style.rotate = new StyleRotate(new Rotate(new Angle(-8f)));
                    // The clip is added to the tile as its last child, so it draws above the
                    // tile's content, while the card goes under it.
                    tile.Add(wire);
                    Clips[tile.Pointer] = (wire, kind);
                }
                // The card is the tile's first child, so it draws behind FM's content in the tile.
                tile.hierarchy.Insert(0, card);
                Cards[tile.Pointer] = (card, kind);
            }
        }
        /// <summary>
        /// FM's texts on our paper become ink: texts with links or light colour tags get an ink copy
        /// (InkText, owner "msg"), other light texts are coloured in place; texts on a dark backdrop
        /// of FM's and on the green pitch cards stay as FM draws them. Every two seconds all texts
        /// are judged again, in between only new ones.
        /// </summary>
        private static void InkPass(float now) {
            // Every two seconds the ink judgements are cleared and every text is judged again.
            bool full = now >= _nextFullInk;
            if (full) {
                _nextFullInk = now + 2f;
                InkSeen.Clear();
            }
            var all = UQueryExtensions.Query(_root, (string)null, (string)null).Build().ToList();
            var list = new List<VisualElement>();
            for (int i = 0; i < all.Count; i++) list.Add(all[i]);
            // Backdrops are collected again on full passes, or when none are stored for this pane.
            if (full || !Darks.TryGetValue(_root.Pointer, out var dark)) {
                dark = (Backdrops(list, _root), now);
                Darks[_root.Pointer] = dark;
            }
            // Only the pane counts as paper; a text is inked when it reaches the pane before any
            // solid fill or image.
            var papered = new HashSet<IntPtr> { _root.Pointer };
            var memo = new Dictionary<IntPtr, bool>();
            foreach (var g in Greens) memo[g] = false;
            int inked = 0;
            foreach (var e in list) {
                var t = e.TryCast<TextElement>();
                // Texts already judged, our own, already copied by InkText, or empty are skipped.
                if (t == null || !InkSeen.Add(t.Pointer) || OwnFast(t) || InkText.Has(t) || string.IsNullOrEmpty(t.text)) continue;
                if (!OnPaper(t, papered, _root, memo) || OnBackdrop(t, dark.List) != null) continue;
                var m = Get(t);
                // A cut text is widened before its colour is judged.
                Unclip(t, m);
                Color c = t.resolvedStyle.color;
                // Texts with links or light colour tags get an ink copy through InkText instead of
                // a colour change, in ink when light and in their own colour otherwise.
                if (t.text.IndexOf("<link", StringComparison.OrdinalIgnoreCase) >= 0 || InkText.HasWhite(t.text)) {
                    InkText.Keep(t, Lum(c) > 0.6f ? Ink : c, "msg");
                    inked++;
                } else if (Lum(c) > 0.6f) {
                    if (!m.Color) {
                        m.OldColor = t.style.color;
                        m.Color = true;
                    }
                    // Pale grey texts are FM's secondary lines, and stay a lighter ink.
                    m.InkColour = Sat(c) < 0.08f && Lum(c) < 0.8f ? Ink3 : Ink;
                    // A light text (luminance over 0.6) is coloured in place; its original colour
                    // is recorded once.
                    t.style.color = m.InkColour;
                    inked++;
                }
            }
            // Logged once per pane, on the first pass that inks anything.
            if (inked > 0 && CardInked.Add(_root.Pointer))
                Plugin.Logger.LogInfo($"Message letter: {inked} of FM's texts in ink ({dark.List.Count} dark backdrops of FM's left as they are).");
        }
        /// <summary>
        /// A pitch of FM's in a tile: a tactics panel, or an element named or classed as a pitch, at
        /// least 120×120. The answer is kept per element.
        /// </summary>
        private static bool Pitch(VisualElement e, VisualElement tile) {
            // The answer depends only on the element's size and names, so it is cached and not
            // judged again.
            if (Pitches.TryGetValue(e.Pointer, out bool known)) return known;
            Rect b = e.worldBound;
            bool pitch = b.width >= 120f && b.height >= 120f && e.Pointer != tile.Pointer &&
                (Tree.TypeName(e) == "FMTacticsPanel" || (e.name ?? "").ToLowerInvariant().Contains("pitch") ||
                 Tree.Classes(e).Exists(c => c.Contains("pitch")));
            Pitches[e.Pointer] = pitch;
            return pitch;
        }
        /// <summary>
        /// FM's light icons (its icon classes, drawn for the dark theme) are tinted to ink; the first
        /// tint is recorded so GiveBack can put it back.
        /// </summary>
        private static void Icon(VisualElement e, VisualElement tile) {
            // Only elements with an image, carrying one of FM's icon classes, and a light tint
            // (luminance over 0.6) are tinted.
            var r = e.resolvedStyle;
            if (r.backgroundImage.texture == null && r.backgroundImage.sprite == null && r.backgroundImage.vectorImage == null) return;
            if (!Tree.Classes(e).Exists(c => c.StartsWith("ui-concepts-", StringComparison.Ordinal) || c.StartsWith("game-concepts-", StringComparison.Ordinal) ||
                    c.StartsWith("scaling-icons-", StringComparison.Ordinal))) return;
            if (Lum(r.unityBackgroundImageTintColor) <= 0.6f) return;
            var m = Get(e);
            // Tinted once; the first recorded tint is kept for GiveBack.
            if (m.Tint) return;
            m.OldTint = e.style.unityBackgroundImageTintColor;
            m.Tint = true;
            e.style.unityBackgroundImageTintColor = IconInk;
        }
        private static bool HasText(VisualElement e) {
            // True when any element in e's subtree, as Tree.Find walks it, has non-blank plain
            // text.
            return Tree.Find(e, x => !string.IsNullOrWhiteSpace(Bind.Plain(Tree.Text(x)))) != null;
        }
        /// <summary>
        /// The board between the cards: FM's fills and lines outside every card are cleared, so the
        /// cardboard shows. Without a board nothing is done.
        /// </summary>
        private static int BoardSurfaces(Il2CppSystem.Collections.Generic.List<VisualElement> blocks, List<VisualElement> cards) {
            // Nothing is done without a board or an element list.
            if (_board.Item2 == null || blocks == null) return 0;
            Rect board = _root.worldBound;
            var tiles = new HashSet<IntPtr>();
            // The pane is among the cards but is not a tile, so it is left out of the set.
            foreach (var c in cards)
                if (c.Pointer != _root.Pointer) tiles.Add(c.Pointer);
            int changed = 0;
            for (int i = 0; i < blocks.Count; i++) {
                var e = blocks[i];
                if (e.Pointer == _root.Pointer || e.panel == null || Own(e, _root)) continue;
                bool inCard = false;
                // An element counts as inside a card when any ancestor below the pane is a tile.
                for (var a = e; a != null && !inCard && a.Pointer != _root.Pointer; a = a.hierarchy.parent)
                    inCard = tiles.Contains(a.Pointer);
                if (!inCard) changed += Flat(e, board);
            }
            return changed;
        }
        /// <summary>
        /// Whether an element is ours: named "jm-…" itself, or inside such an element below part.
        /// </summary>
        private static bool Own(VisualElement e, VisualElement part) {
            // Walks up to part and, on a match, caches e itself so later OwnFast calls answer at
            // once.
            for (var a = e; a != null; a = a.hierarchy.parent) {
                if (OwnFast(a)) {
                    OwnPtr.Add(e.Pointer);
                    return true;
                }
                if (part != null && a.Pointer == part.Pointer) break;
            }
            return false;
        }
        /// <summary>
        /// Restores FM's styles, forgets the pane and leaves the freeze; Frame calls it whenever
        /// the pane goes or changes.
        /// </summary>
        public static void RemoveAll() {
            GiveBack();
            _root = null;
            MailFreeze.Leave();
        }
    }
}
