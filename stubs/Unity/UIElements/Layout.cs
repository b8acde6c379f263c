// Stand-in for UI Toolkit's layout engine (Yoga) and element transforms, kept plain: inline sizes, offsets,
// percentages, min/max, margins, padding and borders; children stacked in a column (or a row), stretched across,
// flex-grow sharing the room left, flex-shrink (1 unless set) taking back an overflow, justify/align placing them; absolute children by left/top/right/bottom;
// display None gives a zero rect. A tree not under a panel has not been laid out (NaN), as in Unity.
using System;

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        Rect _layout = new(float.NaN, float.NaN, float.NaN, float.NaN);
        int _laidOut = -1;
        internal Vector2 ScrollShift;   // a scroll view's content: minus its scroll offset
        internal bool Fill;             // a document's root: the whole of its parent, as Unity's root style gives it

        public Rect layout
        {
            get
            {
                var r = this;
                while (r.Up != null) r = r.Up;
                // Lays out the whole tree as soon as its version has moved on, so a read right
                // after a style change already gives the new rect, whereas Unity recomputes layout
                // only in the panel's update and returns the old rect until then.
                if (r._laidOut != Version)
                {
                    r._laidOut = Version;
                    if (r.OwnerPanel is { } p) r.Place(new Rect(0, 0, p.Size.x, p.Size.y));
                    else r.Place(new Rect(float.NaN, float.NaN, float.NaN, float.NaN));
                }
                return _layout;
            }
        }

        public Rect rect => new(0, 0, layout.width, layout.height);
        public Rect worldBound => World().Bound(rect);

        public Rect contentRect
        {
            get
            {
                var l = layout;
                var (a, t, r, b) = Inset(l.width);
                return new Rect(a, t, l.width - a - r, l.height - t - b);
            }
        }

        internal static float Px(StyleLength s, float whole, float unset = 0f) =>
            s.keyword == StyleKeyword.Undefined ? s.value.Of(whole) : unset;

        static float Num(StyleFloat s, float unset) => s.keyword == StyleKeyword.Undefined ? s.value : unset;

        bool Absolute => Fill || style.position.value == Position.Absolute;
        /// <summary>
        /// RowReverse and ColumnReverse only pick the axis here: children are never placed in
        /// reverse order, as Yoga places them.
        /// </summary>
        bool Row => style.flexDirection.value is FlexDirection.Row or FlexDirection.RowReverse;

        (float l, float t, float r, float b) Inset(float w) => (
            Px(style.paddingLeft, w) + Num(style.borderLeftWidth, 0f), Px(style.paddingTop, w) + Num(style.borderTopWidth, 0f),
            Px(style.paddingRight, w) + Num(style.borderRightWidth, 0f), Px(style.paddingBottom, w) + Num(style.borderBottomWidth, 0f));

        (float l, float t, float r, float b) Margins(float pw) =>
            (Px(style.marginLeft, pw), Px(style.marginTop, pw), Px(style.marginRight, pw), Px(style.marginBottom, pw));

        Align AlignIn(VisualElement parent)
        {
            var a = style.alignSelf;
            if (a.keyword == StyleKeyword.Undefined && a.value != Align.Auto) return a.value;
            var i = parent.style.alignItems;
            return i.keyword == StyleKeyword.Undefined && i.value != Align.Auto ? i.value : Align.Stretch;
        }

        // The size a leaf's own content needs (text, a picture); containers measure their children instead.
        protected internal virtual Vector2 DoMeasure(float desiredWidth, MeasureMode widthMode, float desiredHeight, MeasureMode heightMode) => Vector2.zero;

        // The border-box size the element takes by itself: inline (or flex-basis along axis 1 = row, 2 = column)
        // where given, else what its content needs; fixedW/fixedH (not NaN) are sizes its parent imposes.
        internal Vector2 Natural(float pw, float ph, float fixedW, float fixedH, int axis)
        {
            var ask = (Version, pw, ph, fixedW, fixedH, axis);
            if (_asked.Equals(ask)) return _natural;
            _asked = ask;
            return _natural = Measure(pw, ph, fixedW, fixedH, axis);
        }

        (int, float, float, float, float, int) _asked = (-1, 0f, 0f, 0f, 0f, 0);
        Vector2 _natural;

        Vector2 Measure(float pw, float ph, float fixedW, float fixedH, int axis)
        {
            bool basis = style.flexBasis.keyword == StyleKeyword.Undefined;
            float w = !float.IsNaN(fixedW) ? fixedW : axis == 1 && basis ? Px(style.flexBasis, pw, float.NaN) : Px(style.width, pw, float.NaN);
            float h = !float.IsNaN(fixedH) ? fixedH : axis == 2 && basis ? Px(style.flexBasis, ph, float.NaN) : Px(style.height, ph, float.NaN);
            if (float.IsNaN(w) || float.IsNaN(h))
            {
                var (l, t, r, b) = Inset(pw);
                var c = Content(float.IsNaN(w) ? float.NaN : w - l - r);
                if (float.IsNaN(w)) w = c.x + l + r;
                if (float.IsNaN(h)) h = c.y + t + b;
            }
            return new Vector2(
                Math.Max(Math.Min(w, Px(style.maxWidth, pw, float.PositiveInfinity)), Px(style.minWidth, pw)),
                Math.Max(Math.Min(h, Px(style.maxHeight, ph, float.PositiveInfinity)), Px(style.minHeight, ph)));
        }

        // What the content box needs at content width cw (NaN = free): the in-flow children stacked, or the leaf's measure.
        Vector2 Content(float cw)
        {
            var own = DoMeasure(cw, float.IsNaN(cw) ? MeasureMode.Undefined : MeasureMode.Exactly, float.NaN, MeasureMode.Undefined);
            bool row = Row;
            float main = 0f, cross = 0f;
            foreach (var k in Kids)
            {
                if (k.style.display.value == DisplayStyle.None || k.Absolute) continue;
                var (ml, mt, mr, mb) = k.Margins(cw);
                // unset widths of a column's children stretch across it
                bool stretch = !row && !float.IsNaN(cw) && k.AlignIn(this) == Align.Stretch && k.style.width.keyword != StyleKeyword.Undefined;
                var n = k.Natural(cw, float.NaN, stretch ? cw - ml - mr : float.NaN, float.NaN, row ? 1 : 2);
                if (row) { main += n.x + ml + mr; cross = Math.Max(cross, n.y + mt + mb); }
                else { main += n.y + mt + mb; cross = Math.Max(cross, n.x + ml + mr); }
            }
            var kids = row ? new Vector2(main, cross) : new Vector2(cross, main);
            return new Vector2(Math.Max(kids.x, own.x), Math.Max(kids.y, own.y));
        }

        // Sets this element's rect (relative to its parent) and lays out its children inside it.
        void Place(Rect r)
        {
            _layout = r;
            if (float.IsNaN(r.width))
            {
                foreach (var k in Kids) k.Place(r);
                return;
            }
            var (il, it, ir, ib) = Inset(r.width);
            var cb = new Rect(il, it, Math.Max(0f, r.width - il - ir), Math.Max(0f, r.height - it - ib));
            bool row = Row;
            var flow = new System.Collections.Generic.List<(VisualElement k, Vector2 size, float ml, float mt, float mr, float mb)>();
            float used = 0f, grow = 0f, shrink = 0f;
            // All in-flow children go on one line, because flexWrap is never read, so Wrap gives
            // no second line as it would in Yoga.
            foreach (var k in Kids)
            {
                if (k.style.display.value == DisplayStyle.None) { k.Place(new Rect(0, 0, 0, 0)); continue; }
                if (k.Absolute) continue;
                var (ml, mt, mr, mb) = k.Margins(cb.width);
                bool stretch = k.AlignIn(this) == Align.Stretch && (row ? k.style.height : k.style.width).keyword != StyleKeyword.Undefined;
                var n = k.Natural(cb.width, cb.height,
                    !row && stretch ? cb.width - ml - mr : float.NaN, row && stretch ? cb.height - mt - mb : float.NaN, row ? 1 : 2);
                flow.Add((k, n, ml, mt, mr, mb));
                used += row ? n.x + ml + mr : n.y + mt + mb;
                grow += Num(k.style.flexGrow, 0f);
                shrink += Num(k.style.flexShrink, 1f) * (row ? n.x : n.y);
            }
            float free = (row ? cb.width : cb.height) - used;
            float pos = 0f, gap = 0f;
            // Only Center, FlexEnd and SpaceBetween move children here; SpaceAround and any other
            // value pack them at the start, where Unity spreads the space around each child.
            if (free > 0f && grow <= 0f)
                switch (style.justifyContent.value)
                {
                    case Justify.Center: pos = free / 2f; break;
                    case Justify.FlexEnd: pos = free; break;
                    case Justify.SpaceBetween: gap = flow.Count > 1 ? free / (flow.Count - 1) : 0f; break;
                }
            foreach (var (k, n, ml, mt, mr, mb) in flow)
            {
                var size = n;
                if (free > 0f && grow > 0f)
                {
                    // A child capped by its max keeps only the capped share, and what it leaves is
                    // not passed on to the other growing children as Yoga does; shrinking held
                    // back by a min likewise leaves the rest of the overflow in place.
                    float add = free * Num(k.style.flexGrow, 0f) / grow;
                    if (row) size.x = Math.Min(size.x + add, Px(k.style.maxWidth, cb.width, float.PositiveInfinity));
                    else size.y = Math.Min(size.y + add, Px(k.style.maxHeight, cb.height, float.PositiveInfinity));
                }
                else if (free < 0f && shrink > 0f)
                {
                    float cut = free * Num(k.style.flexShrink, 1f) * (row ? n.x : n.y) / shrink;
                    if (row) size.x = Math.Max(size.x + cut, Px(k.style.minWidth, cb.width));
                    else size.y = Math.Max(size.y + cut, Px(k.style.minHeight, cb.height));
                }
                float crossRoom = row ? cb.height - mt - mb : cb.width - ml - mr, crossSize = row ? size.y : size.x;
                float across = k.AlignIn(this) switch
                {
                    Align.Center => (crossRoom - crossSize) / 2f,
                    Align.FlexEnd => crossRoom - crossSize,
                    _ => 0f
                };
                float x = row ? cb.x + pos + ml : cb.x + ml + across;
                float y = row ? cb.y + mt + across : cb.y + pos + mt;
                pos += (row ? size.x + ml + mr : size.y + mt + mb) + gap;
                x += k.style.left.keyword == StyleKeyword.Undefined ? Px(k.style.left, cb.width) : -Px(k.style.right, cb.width);
                y += k.style.top.keyword == StyleKeyword.Undefined ? Px(k.style.top, cb.height) : -Px(k.style.bottom, cb.height);
                k.Place(new Rect(x, y, size.x, size.y));
            }
            // Absolute children sit in the padding box.
            float bl = Num(style.borderLeftWidth, 0f), bt = Num(style.borderTopWidth, 0f);
            float pbw = r.width - bl - Num(style.borderRightWidth, 0f), pbh = r.height - bt - Num(style.borderBottomWidth, 0f);
            foreach (var k in Kids)
            {
                if (!k.Absolute || k.style.display.value == DisplayStyle.None) continue;
                if (k.Fill) { k.Place(new Rect(0, 0, r.width, r.height)); continue; }
                var (ml, mt, mr, mb) = k.Margins(pbw);
                float L = Px(k.style.left, pbw, float.NaN), R = Px(k.style.right, pbw, float.NaN);
                float T = Px(k.style.top, pbh, float.NaN), B = Px(k.style.bottom, pbh, float.NaN);
                float w = Px(k.style.width, pbw, float.NaN), h = Px(k.style.height, pbh, float.NaN);
                if (float.IsNaN(w) && !float.IsNaN(L) && !float.IsNaN(R)) w = pbw - L - R - ml - mr;
                if (float.IsNaN(h) && !float.IsNaN(T) && !float.IsNaN(B)) h = pbh - T - B - mt - mb;
                var n = k.Natural(pbw, pbh, w, h, 0);
                float x = !float.IsNaN(L) ? bl + L + ml : !float.IsNaN(R) ? bl + pbw - R - mr - n.x : cb.x + ml;
                float y = !float.IsNaN(T) ? bt + T + mt : !float.IsNaN(B) ? bt + pbh - B - mb - n.y : cb.y + mt;
                k.Place(new Rect(x, y, n.x, n.y));
            }
        }

        // translate (its percentages of the element's own size) plus any scroll shift
        internal Vector3 Shift()
        {
            var l = layout;
            var t = style.translate;
            return t.keyword == StyleKeyword.Undefined
                ? new Vector3(t.value.x.Of(l.width) + ScrollShift.x, t.value.y.Of(l.height) + ScrollShift.y, t.value.z)
                : new Vector3(ScrollShift.x, ScrollShift.y, 0f);
        }

        // From this element's own space to its parent's: move to the layout position and translate, then scale and
        // rotate about the transform origin (the centre unless set).
        internal Xf Local()
        {
            var l = layout;
            var t = Shift();
            var o = style.transformOrigin;
            float ox = o.keyword == StyleKeyword.Undefined ? o.value.x.Of(l.width) : l.width / 2f;
            float oy = o.keyword == StyleKeyword.Undefined ? o.value.y.Of(l.height) : l.height / 2f;
            var s = style.scale.keyword == StyleKeyword.Undefined ? style.scale.value.value : Vector3.one;
            float deg = style.rotate.keyword == StyleKeyword.Undefined ? style.rotate.value.angle.ToDegrees() : 0f;
            float c = MathF.Cos(deg * MathF.PI / 180f), n = MathF.Sin(deg * MathF.PI / 180f);
            var m = new Xf(c * s.x, n * s.x, -n * s.y, c * s.y, 0f, 0f);
            var shifted = m.Apply(new Vector2(-ox, -oy));
            return new Xf(m.A, m.B, m.C, m.D, l.x + t.x + ox + shifted.x, l.y + t.y + oy + shifted.y);
        }

        internal Xf World() => Up == null ? Local() : Up.World().Then(Local());
    }

    // A 2-D affine map: (x, y) -> (A x + C y + X, B x + D y + Y).
    internal readonly struct Xf
    {
        public readonly float A, B, C, D, X, Y;
        public Xf(float a, float b, float c, float d, float x, float y) { A = a; B = b; C = c; D = d; X = x; Y = y; }
        public Vector2 Apply(Vector2 p) => new(A * p.x + C * p.y + X, B * p.x + D * p.y + Y);
        public Xf Then(Xf i) => new(A * i.A + C * i.B, B * i.A + D * i.B, A * i.C + C * i.D, B * i.C + D * i.D, A * i.X + C * i.Y + X, B * i.X + D * i.Y + Y);

        public Xf Inverse()
        {
            float det = A * D - B * C;
            float a = D / det, b = -B / det, c = -C / det, d = A / det;
            return new Xf(a, b, c, d, -(a * X + c * Y), -(b * X + d * Y));
        }

        public Rect Bound(Rect r)
        {
            var p0 = Apply(new Vector2(r.xMin, r.yMin)); var p1 = Apply(new Vector2(r.xMax, r.yMin));
            var p2 = Apply(new Vector2(r.xMin, r.yMax)); var p3 = Apply(new Vector2(r.xMax, r.yMax));
            float x0 = Math.Min(Math.Min(p0.x, p1.x), Math.Min(p2.x, p3.x)), x1 = Math.Max(Math.Max(p0.x, p1.x), Math.Max(p2.x, p3.x));
            float y0 = Math.Min(Math.Min(p0.y, p1.y), Math.Min(p2.y, p3.y)), y1 = Math.Max(Math.Max(p0.y, p1.y), Math.Max(p2.y, p3.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }
    }
}
