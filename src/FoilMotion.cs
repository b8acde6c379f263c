/*
 * Animates holographic card effects by keeping one static list of registered layers, each tagged
 * with a kind, and rewriting their opacity, translate or height from unscaled time. The Add
 * methods put elements on the list, and Frame must be called every frame. Each call first drops
 * layers whose element, or strike clip, has left its panel, then moves each visible layer by its
 * kind. Per-layer phase offsets keep identical cards out of step. A strike layer drives up to five
 * child elements from keyframe tables in a 5.1 s loop.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia
{
    // Motion for holographic card treatments.
    // Sweep widths are in layer px; aurora falls back to 245 px when the
    // layer width is not resolved yet.
    static class FoilMotion
    {
        /// <summary>
        /// One registered animated element; Kind picks its branch in Frame, and the child fields
        /// from Clip down are set only for strike layers.
        /// </summary>
        private sealed class Layer
        {
            public VisualElement El;
            public string Kind;    // aurora | frost | cosmos | confetti | ballon | blackgold |
                                   // critical | edge | tw1 | tw2 | sweep | strike
            public float Phase;
            public float Width;    // sweep travel width, layer px
            public VisualElement Clip;   // strike
            public VisualElement Bolt;
            public VisualElement Wash;
            public VisualElement Impact;
            public VisualElement Tint;
            public VisualElement Glow;
        }

        /// <summary>
        /// Shared by all the Add methods and Frame; entries leave only through Frame's pruning or
        /// StopUnder.
        /// </summary>
        private static readonly List<Layer> Layers = new List<Layer>();
        /// <summary>
        /// Every key table ends before 3.4 s, so each strike part rests at its last value for the
        /// remainder of the loop.
        /// </summary>
        private const float StrikeCycle = 5.1f;

        // Bolt reference keys, relative seconds t inside one 5.1 s loop
        // (interpolated between keys; bolt light is linear, the rest ease out).
        private static readonly (float t, float v)[] BoltLight = {
            (0.85f, 1f), (1.11f, 0.35f), (1.24f, 1f), (1.435f, 0.5f), (1.63f, 1f), (2.605f, 0f) };
        /// <summary>
        /// These tables start with (0, 0) so Keys yields 0 from the loop start until the first
        /// rise.
        /// </summary>
        private static readonly (float t, float v)[] ImpactKeys = {
            (0f, 0f), (0.85f, 0f), (0.915f, 1f), (1.305f, 0.7f), (1.435f, 1f), (2.345f, 0f) };
        private static readonly (float t, float v)[] WashKeys = {
            (0f, 0f), (0.885f, 0f), (1.045f, 1f), (1.11f, 0.7f), (1.24f, 1f), (1.825f, 1f), (3.385f, 0f) };
        private static readonly (float t, float v)[] TintKeys = {
            (0f, 0f), (0.885f, 0f), (1.015f, 1f), (1.565f, 0.8f), (2.995f, 0f) };
        private static readonly (float t, float v)[] GlowKeys = {
            (0f, 0f), (0.85f, 0f), (1.045f, 1f), (1.695f, 1f), (3.255f, 0f) };

        /// <summary>
        /// Only these seven foils animate; Add registers nothing for any other name.
        /// </summary>
        public static bool Moves(string foil) =>
            foil == "aurora" || foil == "cosmos" || foil == "ballon" || foil == "frost" ||
            foil == "confetti" || foil == "critical" || foil == "blackgold";

        public static void Add(VisualElement fx, string foil, string tone, Func<string, VisualElement> layer)
        {
            // A missing "fx2-tone-foil" texture also skips the layer silently.
            if (fx == null || !Moves(foil)) return;
            Texture2D tex = CardParts.Tex("fx2-" + tone + "-" + foil);
            if (tex == null) return;
            // The caller's factory builds the element; null is the only argument it receives here.
            VisualElement el = layer(null);
            PlayerCard.Background(el, tex);
            fx.Add(el);
            // Phase is a random fraction of one cycle, added to the time-over-period value in
            // Frame.
            var l = new Layer { El = el, Kind = foil, Phase = UnityEngine.Random.value };
            // The extra 10% on each side is room for the sway in Frame, which reaches 9% of the
            // unwidened width.
            if (foil == "aurora")   // 12 s breath, widened 10% on each side
            {
                el.style.left = new StyleLength(new Length(-10f, LengthUnit.Percent));
                el.style.right = new StyleLength(new Length(-10f, LengthUnit.Percent));
            }
            Layers.Add(l);
        }

        public static void AddSweep(VisualElement el, float width, float phase)
        {
            if (el == null) return;
            // Starts at -1.4 widths, the same value Sweep returns before 0.38, so the first
            // animated frame does not jump.
            el.style.translate = new StyleTranslate(new Translate(new Length(-1.4f * width), new Length(0f)));
            Layers.Add(new Layer { El = el, Kind = "sweep", Width = width, Phase = phase });
        }

        public static void AddStrike(VisualElement fx, VisualElement clip, VisualElement bolt,
            VisualElement wash, VisualElement impact, VisualElement tint, VisualElement glow)
        {
            // Only fx and clip are required because Frame reads Clip.panel; the other parts are
            // null-checked in StrikeFrame.
            if (fx == null || clip == null) return;
            Layers.Add(new Layer
            {
                El = fx, Kind = "strike", Phase = UnityEngine.Random.value,
                Clip = clip, Bolt = bolt, Wash = wash, Impact = impact, Tint = tint, Glow = glow
            });
        }

        public static void AddTwinkle(VisualElement el, int set, float phase)
        {
            if (el == null) return;
            // Any set other than 2 becomes tw1.
            Layers.Add(new Layer { El = el, Kind = set == 2 ? "tw2" : "tw1", Phase = phase });
        }

        public static void AddEdge(VisualElement edge)
        {
            // Edges are deduplicated by element identity; no other Add method checks for repeats.
            if (edge == null || Layers.Exists(l => ReferenceEquals(l.El, edge))) return;
            Layers.Add(new Layer { El = edge, Kind = "edge" });
        }

        /// Drop every motion layer inside a Tree root; returns the removed count.
        public static int StopUnder(VisualElement root) =>
            Layers.RemoveAll(l => Tree.IsUnder(l.El, root));

        public static void Frame()
        {
            if (Layers.Count == 0) return;
            // Detached layers are pruned before animating, so a removed card's styles are never
            // written again.
            Layers.RemoveAll(l => l.El.panel == null || (l.Kind == "strike" && l.Clip.panel == null));
            // Unscaled time keeps effects moving while the game's time scale is 0.
            float t = Time.unscaledTime;
            foreach (Layer l in Layers)
            {
                // Hidden layers stay registered; since time is absolute they resume at the right
                // point when shown.
                if (l.El.resolvedStyle.display == DisplayStyle.None) continue;   // invisible
                switch (l.Kind)
                {
                    case "aurora":
                    {
                        // Period 12 s; m runs -1..1.
                        float m = Mathf.Sin((t / 12f + l.Phase) * Mathf.PI * 2f);
                        float w = l.El.resolvedStyle.width;
                        // Divide by 1.2 to undo the 20% widening: a 300 px layer sways by 0.09 *
                        // 300 / 1.2 = 22.5 px; an unresolved width uses 245 px, giving 18.375 px.
                        l.El.style.translate = new StyleTranslate(new Translate(new Length(m * 0.09f * (float.IsNaN(w) ? 245f : w) / 1.2f), new Length(0f)));
                        l.El.style.opacity = 0.85f + 0.15f * m;   // 0.7..1.0
                        break;
                    }
                    case "frost":   l.El.style.opacity = Glint(t / 2.8f + l.Phase); break;
                    case "cosmos":  l.El.style.opacity = Glint(t / 3f + l.Phase); break;
                    case "confetti":l.El.style.opacity = Pulse(t / 2.4f + l.Phase); break;
                    case "ballon":
                    case "blackgold": l.El.style.opacity = Pulse(t / 2.6f + l.Phase); break;
                    // Critical and edge ignore Phase, so every such layer beats in step on a 1.6 s
                    // period.
                    case "critical":l.El.style.opacity = Heartbeat(t / 1.6f % 1f); break;
                    case "edge":    l.El.style.opacity = 0.75f * Heartbeat(t / 1.6f % 1f); break;
                    case "tw1":
                    case "tw2":
                    {
                        float m = Mathf.Cos((t / 3.4f + l.Phase) * Mathf.PI * 2f);
                        // The two sets run in antiphase: at m = 1, tw1 is 0.15 and tw2 is 1.0.
                        l.El.style.opacity = l.Kind == "tw1" ? 0.575f - 0.425f * m : 0.575f + 0.425f * m;
                        break;
                    }
                    case "sweep":
                        // A 6 s cycle: the streak waits off-left for 2.28 s, crosses over 3 s,
                        // then holds at 2.6 widths.
                        l.El.style.translate = new StyleTranslate(new Translate(new Length(Sweep((t / 6f + l.Phase) % 1f) * l.Width), new Length(0f)));
                        break;
                    case "strike":
                        // Phase is scaled to seconds; Phase 0.5 at t = 10 gives (10 + 2.55) % 5.1
                        // = 2.35 s.
                        StrikeFrame(l, (t + l.Phase * StrikeCycle) % StrikeCycle);
                        break;
                }
            }
        }

        private static void StrikeFrame(Layer l, float t)
        {
            // The bolt reveals downward: the clip grows in 50 ms steps from
            // 0.70 s to full height at 0.85 s and clears at 2.605 s.
            float clip = t < 0.70f ? 0f : t < 0.75f ? 0.28f : t < 0.80f ? 0.54f : t < 0.85f ? 0.78f : t < 2.605f ? 1f : 0f;
            // Before the first BoltLight key the growing clip shows at a fixed 0.6.
            float light = t < 0.85f ? 0.6f : Keys(BoltLight, t, false);
            l.Clip.style.height = new StyleLength(Length.Percent(clip * 100f));
            l.Clip.style.opacity = clip > 0f ? light : 0f;

            // Keep the bolt full-height as the card resizes.
            float h = l.El.resolvedStyle.height;
            // Writes height only when it differs by more than 0.5 px; the 10 px floor skips
            // unresolved or collapsed layout.
            if (!float.IsNaN(h) && h > 10f && l.Bolt != null && Mathf.Abs(l.Bolt.resolvedStyle.height - h) > 0.5f)
                l.Bolt.style.height = new StyleLength(h);

            if (l.Impact != null) l.Impact.style.opacity = Keys(ImpactKeys, t, true);
            if (l.Wash != null) l.Wash.style.opacity = Keys(WashKeys, t, true);
            if (l.Tint != null) l.Tint.style.opacity = Keys(TintKeys, t, true);
            if (l.Glow != null) l.Glow.style.opacity = Keys(GlowKeys, t, true);
        }

        /// <summary>
        /// Piecewise interpolation over time-sorted keys; before the first key it returns the first
        /// value, after the last the last. Example: WashKeys at 0.965 lies midway between 0.885 and
        /// 1.045, f = 0.5 eases to 0.75, so opacity 0.75.
        /// </summary>
        private static float Keys((float t, float v)[] keys, float t, bool easeOut)
        {
            if (t <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
            {
                if (t <= keys[i].t)
                {
                    // The 0.0001 floor guards against a divide by zero if two keys share a time.
                    float f = (t - keys[i - 1].t) / Mathf.Max(0.0001f, keys[i].t - keys[i - 1].t);
                    if (easeOut) f = 1f - (1f - f) * (1f - f);   // ease-out
                    return Mathf.Lerp(keys[i - 1].v, keys[i].v, f);
                }
            }
            return keys[keys.Length - 1].v;
        }

        /// Streak x in widths: -1.4 until 0.38, smoothstep to 2.6 by 0.88, then hold.
        private static float Sweep(float t)
        {
            if (t < 0.38f) return -1.4f;
            if (t > 0.88f) return 2.6f;
            // Example: t = 0.63 gives f = 0.5, smoothstep keeps 0.5, position 0.6 widths.
            float f = (t - 0.38f) / 0.5f;
            f = f * f * (3f - 2f * f);     // smoothstep
            return Mathf.Lerp(-1.4f, 2.6f, f);
        }

        /// Smooth pulse 0.15..1.0.
        private static float Pulse(float t) => 0.15f + 0.85f * (0.5f - 0.5f * Mathf.Cos((t % 1f) * Mathf.PI * 2f));
        /// Slower glint 0.20..1.0.
        private static float Glint(float t) => 0.20f + 0.80f * (0.5f - 0.5f * Mathf.Cos((t % 1f) * Mathf.PI * 2f));

        /// Bleeding pulse (heart monitor): 0.35, spike 1.0, dip 0.5, beat 0.9, rest.
        private static float Heartbeat(float t)
        {
            (float a, float b)[] keys = { (0f, 0.35f), (0.08f, 1f), (0.16f, 0.5f), (0.24f, 0.9f), (0.4f, 0.35f), (1f, 0.35f) };
            // t arrives in [0, 1); t = 0.04 gives f = 0.5 and 0.675 on the rise to the spike.
            for (int i = 1; i < keys.Length; i++)
            {
                if (t <= keys[i].a)
                {
                    float f = (t - keys[i - 1].a) / (keys[i].a - keys[i - 1].a);
                    f = f * f * (3f - 2f * f);
                    return Mathf.Lerp(keys[i - 1].b, keys[i].b, f);
                }
            }
            // Reached only if t exceeds 1.
            return 0.35f;
        }
    }
}
