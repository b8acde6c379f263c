/*
 * Works around see-through club page boxes that are drawn without their fill, and checks whether
 * the workaround worked. After each page draw, AfterDraw swaps plain inline background colours for
 * a shared white texture tinted with that colour, optionally stops card motion, and arms a check
 * 2.5 seconds ahead. Tick, given the layer, starts that check once it is due: it collects the
 * semi-transparent boxes, then a coroutine captures the screen at end of frame and compares each
 * box's measured brightness with what its fill should produce over the surrounding page. If any
 * box reads too bright, the next remedy is selected and Tick requests a page rebuild on its
 * following call. Once a check passes or the remedies run out, the choice is fixed and later
 * checks only log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using BepInEx.Unity.IL2CPP.Utils;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace IxveVia
{
    /// <summary>
    /// Club page see-through boxes. Each drawn page gets its plain fills redrawn as a tinted
    /// white picture. With the second remedy, the moving card parts are also stopped. A moment
    /// later one screenshot checks whether each see-through box shows its fill. While it does
    /// not, the next remedy is tried and the page is built anew.
    /// </summary>
    internal static class ClubRenderCheck
    {
        /// <summary>
        /// Tried in order; _remedy indexes this array, and Apply tells the second entry apart by
        /// its "still" suffix.
        /// </summary>
        private static readonly string[] Remedies = { "texfill", "texfill+still" };

        /// <summary>
        /// Index of the current remedy; it only increases, in Shot, and Active clamps it to the
        /// array.
        /// </summary>
        private static int _remedy;
        /// <summary>
        /// Set once a remedy is settled, by a passing check or by running out of remedies;
        /// afterwards checks only report.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Unscaled time at which the next check is due; -1 means none is pending.
        /// </summary>
        private static float _checkAt = -1f;
        /// <summary>
        /// True from the start of the capture coroutine until it resumes at end of frame, so Tick
        /// cannot start a second one meanwhile.
        /// </summary>
        private static bool _queued;
        /// <summary>
        /// Set by Shot when a new remedy is chosen and consumed by the next Tick, which rebuilds
        /// instead of checking.
        /// </summary>
        private static bool _rebuild;
        /// <summary>
        /// _checks counts started checks against MaxChecks, _rechecks counts those run after _done,
        /// and _applyLogs limits Apply's log line to six.
        /// </summary>
        private static int _checks;
        private static int _rechecks;
        private static int _applyLogs;

        private const int MaxChecks = 8;
        private const int MaxRechecks = 4;

        // Shared white texture that the tinted fills draw with.
        private static Texture2D _white;

        /// <summary>
        /// Created on first use and then reused; HideAndDontSave keeps it out of the hierarchy and
        /// from being unloaded as an unused asset.
        /// </summary>
        private static Texture2D White()
        {
            if (_white != null)
            {
                return _white;
            }

            _white = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // Point filtering and clamping keep every sampled texel pure white, so the tint alone
            // decides the drawn colour.
            _white.filterMode = FilterMode.Point;
            _white.wrapMode = TextureWrapMode.Clamp;
            _white.name = "jm-club-white";
            // Il2CppStructArray is the interop array SetPixels32 takes under IL2CPP; 16 entries
            // cover the 4×4 texture.
            var pixels = new Il2CppStructArray<Color32>(16);
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(255, 255, 255, 255);
            }

            _white.SetPixels32(pixels);
            // Uploads to the GPU without mipmaps and keeps the pixels readable on the CPU.
            _white.Apply(false, false);
            return _white;
        }

        /// <summary>
        /// After every page draw: applies the active remedy and, while checks remain,
        /// schedules one for 2.5 seconds later.
        /// </summary>
        public static void AfterDraw(UnityEngine.UIElements.VisualElement layer)
        {
            // Remedy errors are logged and swallowed, so a failure does not stop the check from
            // being scheduled.
            try
            {
                Apply(layer);
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning("Club page render check: remedy not applied – " + error.Message);
            }

            // No new check after MaxChecks (8) have started, or after a settled remedy has had
            // MaxRechecks (4) rechecks.
            if (_checks >= MaxChecks || (_done && _rechecks >= MaxRechecks))
            {
                return;
            }

            // Overwriting the due time postpones the check: draws at 10.0 s and 11.0 s yield one
            // check at 13.5 s.
            _checkAt = Time.unscaledTime + 2.5f;
        }

        public static void Tick(UnityEngine.UIElements.VisualElement layer)
        {
            // A rebuild requested by Shot uses up this whole call; no check runs in the same call.
            if (_rebuild)
            {
                _rebuild = false;
                ClubOverview.Rebuild();
                return;
            }

            // Waits until the layer is on a panel, no capture is in flight and the due time has
            // passed.
            if (layer == null || layer.panel == null || _queued || _checkAt < 0f || Time.unscaledTime < _checkAt)
            {
                return;
            }

            // The capture coroutine runs on Ticker.Instance; without it the check stays armed and
            // is retried on a later call.
            if (Ticker.Instance == null)
            {
                return;
            }

            // Disarmed before the scan, so a page with no eligible boxes is not rescanned until
            // the next draw arms it again.
            _checkAt = -1f;
            // Only direct children of the layer's first hierarchy child are scanned, the same root
            // Apply converts.
            var layerRoot = layer.hierarchy.childCount > 0 ? layer.hierarchy[0] : null;
            if (layerRoot == null)
            {
                return;
            }

            var boxes = new List<(string Title, Rect World, Color Fill)>();
            var others = new List<Rect>();
            for (var i = 0; i < layerRoot.hierarchy.childCount; i++)
            {
                var child = layerRoot.hierarchy[i];
                if (child.resolvedStyle.display == DisplayStyle.None)
                {
                    continue;
                }

                var world = child.worldBound;
                // Hidden, not yet laid out (NaN) and tiny children are ignored; every remaining
                // child, box or not, goes into others so paper probes avoid it.
                if (float.IsNaN(world.width) || world.width < 20f || world.height < 20f)
                {
                    continue;
                }

                others.Add(world);
                if (!child.ClassListContains("jm-co__box"))
                {
                    continue;
                }

                var fill = Fill(child);
                // A box is tested only when its fill is see-through (alpha between 0.02 and 0.95)
                // and at least 60 px each way, so probes 5 px inside its edges stay inside it.
                if (fill.a > 0.02f && fill.a < 0.95f && world.width >= 60f && world.height >= 60f)
                {
                    boxes.Add((Title(child), world, fill));
                }
            }

            if (boxes.Count == 0)
            {
                return;
            }

            // The visual tree's bound gives the panel coordinate space that Shot maps onto
            // screenshot pixels.
            var panel = layer.panel.visualTree.worldBound;
            if (panel.width < 100f || panel.height < 100f)
            {
                return;
            }

            _queued = true;
            _checks++;
            try
            {
                Ticker.Instance.StartCoroutine(Shot(boxes, others, panel, layer.worldBound).WrapToIl2Cpp());
            }
            catch (Exception error)
            {
                _queued = false;
                // If the coroutine cannot be started, _checks jumps to the cap so AfterDraw
                // schedules no further checks.
                _checks = MaxChecks;
                Plugin.Logger.LogWarning("Club page render check: no end-of-frame step – " + error.Message);
            }
        }

        private static IEnumerator Shot(List<(string Title, Rect World, Color Fill)> boxes, List<Rect> others, Rect panel, Rect layer)
        {
            // Capturing at end of frame puts the finished UI in the screenshot; the in-flight flag
            // is cleared only after resuming.
            yield return new WaitForEndOfFrame();
            _queued = false;
            Texture2D tex = null;
            try
            {
                tex = ScreenCapture.CaptureScreenshotAsTexture();
                if (tex == null)
                {
                    yield break;
                }

                // Scale from panel units to screenshot pixels, e.g. a 1280-wide panel on a
                // 2560-wide screenshot gives kx = 2.
                var kx = tex.width / panel.width;
                var ky = tex.height / panel.height;

                // Paper first: the layer surface outside every visible child.
                var paper = new List<float>();
                // A 31 by 19 grid at interior fractions j/32 and k/20 of the layer, at most 589
                // points, keeping those Free accepts.
                for (var k = 1; k < 20; k++)
                {
                    for (var j = 1; j < 32; j++)
                    {
                        var x = layer.x + layer.width * j / 32f;
                        var y = layer.y + layer.height * k / 20f;
                        if (!Free(x, y, layer, others))
                        {
                            continue;
                        }

                        paper.Add(Lum(x, y, tex, panel, kx, ky));
                    }
                }

                paper.Sort();
                // Upper median of the sorted readings; fewer than three points leave the paper
                // unknown (NaN).
                var paperMedian = paper.Count >= 3 ? paper[paper.Count / 2] : float.NaN;

                var missing = new List<string>();
                var fine = new List<string>();
                foreach (var (name, world, shown) in boxes)
                {
                    // Probes just inside the right, left and bottom edges; their median is compared
                    // with the expected blend of the fill over the paper.
                    var lums = new List<float>
                    {
                        Lum(world.xMax - 5f, world.yMin + 0.15f * world.height, tex, panel, kx, ky),
                        Lum(world.xMax - 5f, world.yMin + 0.35f * world.height, tex, panel, kx, ky),
                        Lum(world.xMax - 5f, world.yMin + 0.55f * world.height, tex, panel, kx, ky),
                        Lum(world.xMax - 5f, world.yMin + 0.75f * world.height, tex, panel, kx, ky),
                        Lum(world.xMin + 5f, world.yMin + 0.35f * world.height, tex, panel, kx, ky),
                        Lum(world.xMin + 5f, world.yMin + 0.75f * world.height, tex, panel, kx, ky),
                        Lum(world.center.x, world.yMax - 5f, tex, panel, kx, ky)
                    };
                    // The fourth of seven sorted readings is used, so up to three probes landing
                    // on text or borders do not sway the result.
                    lums.Sort();
                    var got = lums[lums.Count / 2];
                    // Rec. 601 luma of the fill colour, the same weights Lum applies to pixels.
                    var fillLum = 0.299f * shown.r + 0.587f * shown.g + 0.114f * shown.b;
                    // The fill alpha-blended over the paper, e.g. fill luma 0.2 at alpha 0.5 over
                    // paper 0.9 gives 0.55.
                    var expect = float.IsNaN(paperMedian)
                        ? fillLum
                        : shown.a * fillLum + (1f - shown.a) * paperMedian;
                    // The threshold sits halfway between that expectation and bare paper, 0.725 in
                    // the example; a reading above it counts the box as missing its fill, with a
                    // fixed 0.22 when the paper is unknown.
                    var limit = float.IsNaN(paperMedian) ? 0.22f : (expect + paperMedian) / 2f;
                    (got > limit ? missing : fine).Add($"{name} {got:0.00}");
                }

                var message = $"Club page render check (remedy '{Active}'): {missing.Count} of {boxes.Count} see-through boxes drawn without their fill";
                if (missing.Count > 0)
                {
                    message += " (" + string.Join(", ", missing) + ")";
                }

                var fillInfo = $" – paper {(float.IsNaN(paperMedian) ? "unknown" : paperMedian.ToString("0.00"))} from {paper.Count} points, intact: {(fine.Count == 0 ? "none" : string.Join(", ", fine))}.";
                if (_done)
                {
                    // After the remedy: a recurrence is just reported – no second rebuild, the
                    // chosen remedy stays.
                    _rechecks++;
                    if (missing.Count > 0)
                    {
                        Plugin.Logger.LogWarning(message + fillInfo + " Came back after the remedy was chosen.");
                    }
                    else if (_rechecks <= 2)
                    {
                        // Clean rechecks are logged only for the first two; recurrences are always
                        // warned about.
                        Plugin.Logger.LogInfo(message + fillInfo);
                    }

                    yield break;
                }

                // The first clean result settles the current remedy for the session.
                if (missing.Count == 0)
                {
                    _done = true;
                    Plugin.Logger.LogInfo(message + fillInfo + " Remedy '" + Active + "' stays for this session.");
                }
                else
                {
                    Plugin.Logger.LogWarning(message + fillInfo);
                    // With another remedy left it becomes active, and the rebuild is left to the
                    // next Tick.
                    if (_remedy + 1 < Remedies.Length)
                    {
                        _remedy++;
                        Plugin.Logger.LogInfo($"Club page render check: trying remedy '{Active}' (the cards of the page stand still as well), the page is built anew.");
                        _rebuild = true;
                    }
                    else
                    {
                        // When the last remedy also fails, the search ends and that remedy stays
                        // active.
                        _done = true;
                        Plugin.Logger.LogWarning("Club page render check: no remedy helped – the page keeps '" + Active + "'.");
                    }
                }
            }
            finally
            {
                if (tex != null)
                {
                    // The captured texture is destroyed on every exit, including the early yield
                    // breaks.
                    UnityEngine.Object.Destroy(tex);
                }
            }
        }

        /// <summary>
        /// Clamping lets an index past the array still name the last remedy.
        /// </summary>
        public static string Active => Remedies[Math.Min(_remedy, Remedies.Length - 1)];

        private static void Apply(UnityEngine.UIElements.VisualElement layer)
        {
            if (layer == null)
            {
                return;
            }

            var layerRoot = layer.hierarchy.childCount > 0 ? layer.hierarchy[0] : null;
            if (layerRoot == null)
            {
                return;
            }

            // Runs on every apply; already converted elements are skipped because their colour was
            // cleared.
            var filled = TexFill(layerRoot);
            // Card motion is stopped only under the second remedy; otherwise still stays 0.
            var still = Active.Contains("still") ? PlayerCard.StopUnder(layerRoot) : 0;
            // The post-increment lets only the first six applications log.
            if (_applyLogs++ < 6)
            {
                Plugin.Logger.LogInfo($"Club page render check: remedy '{Active}' – {filled} plain fills drawn as tinted pictures" + (Active.Contains("still") ? $", {still} moving card parts stopped." : "."));
            }
        }

        /// <summary>
        /// White content with the former fill as its tint; the fill itself is cleared.
        /// </summary>
        private static int TexFill(VisualElement root)
        {
            var texture = White();
            var filled = 0;
            // Depth-first walk over the hierarchy with an explicit stack.
            var stack = new Stack<VisualElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                // Elements with class jm-card are skipped with their whole subtree, since their
                // children are never pushed.
                if (current.ClassListContains("jm-card"))
                {
                    continue;
                }

                for (var i = 0; i < current.hierarchy.childCount; i++)
                {
                    stack.Push(current.hierarchy[i]);
                }

                var fill = current.style.backgroundColor;
                // Only an inline background colour (keyword Undefined means a value is set) that
                // is not nearly transparent is converted; converted elements have alpha 0 and drop
                // out here.
                if (fill.keyword != StyleKeyword.Undefined || fill.value.a <= 0.01f)
                {
                    continue;
                }

                var image = current.style.backgroundImage;
                // An element whose inline style already sets a background image is left alone.
                if (image.keyword == StyleKeyword.Undefined)
                {
                    continue;
                }

                var resolved = current.resolvedStyle.backgroundImage;
                // Also skipped when the resolved style shows an image from any source.
                if (resolved.texture != null || resolved.sprite != null || resolved.renderTexture != null || resolved.vectorImage != null)
                {
                    continue;
                }

                var tint = fill.value;
                // Stretched to 100% each way, the white texture covers the element and the tint
                // restores the former colour, alpha included.
                current.style.backgroundImage = new StyleBackground(texture);
                current.style.backgroundSize = new BackgroundSize(new Length(100f, LengthUnit.Percent), new Length(100f, LengthUnit.Percent));
                current.style.unityBackgroundImageTintColor = tint;
                // Clearing the colour avoids drawing it twice and marks the element as converted.
                current.style.backgroundColor = Color.clear;
                filled++;
            }

            return filled;
        }

        private static float Lum(float x, float y, Texture2D tex, Rect panel, float kx, float ky)
        {
            // Maps panel coordinates to pixels; y is flipped because texture rows start at the
            // bottom, and the one-pixel clamp keeps the 3×3 neighbourhood inside the texture.
            var px = Mathf.Clamp((int)((x - panel.x) * kx), 1, tex.width - 2);
            var py = Mathf.Clamp(tex.height - 1 - (int)((y - panel.y) * ky), 1, tex.height - 2);
            // Averages luma over nine pixels to soften single-pixel noise.
            var luminance = 0f;
            for (var dx = -1; dx <= 1; dx++)
            {
                for (var dy = -1; dy <= 1; dy++)
                {
                    var c = tex.GetPixel(px + dx, py + dy);
                    luminance += 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                }
            }

            return luminance / 9f;
        }

        private static bool Free(float x, float y, Rect layer, List<Rect> others)
        {
            // Only readings over the layer surface itself.
            if (!layer.Contains(new Vector2(x, y)))
            {
                return false;
            }

            foreach (var other in others)
            {
                // A point within 4 px of any visible child counts as covered, leaving a margin
                // around each child.
                if (x > other.xMin - 4f && x < other.xMax + 4f && y > other.yMin - 4f && y < other.yMax + 4f)
                {
                    return false;
                }
            }

            return true;
        }

        private static Color Fill(VisualElement element)
        {
            // An inline colour wins when it is set and visible.
            var background = element.style.backgroundColor;
            if (background.keyword == StyleKeyword.Undefined && background.value.a > 0.01f)
            {
                return background.value;
            }

            var tint = element.style.unityBackgroundImageTintColor;
            // Otherwise a converted element is recognised by an inline image plus an inline tint,
            // and the tint is its fill.
            if (element.style.backgroundImage.keyword == StyleKeyword.Undefined && tint.keyword == StyleKeyword.Undefined)
            {
                return tint.value;
            }

            // Anything else reads as clear, which the alpha test in Tick rejects.
            return Color.clear;
        }

        private static string Title(VisualElement box)
        {
            // The first direct child that casts to a Label with non-blank text names the box in
            // log lines; "?" when none does.
            for (var i = 0; i < box.childCount; i++)
            {
                var label = box[i].TryCast<Label>();
                if (label != null && !String.IsNullOrWhiteSpace(label.text))
                {
                    return label.text.Trim();
                }
            }

            return "?";
        }
    }
}
