// Stand-in for UnityEngine.UIElements' TextElement, Label and TextField, and UnityEngine.TextCore.Text's TextHandle
// and FontAsset. No font is rasterised: text is laid out in fixed advances (half the font size per character,
// 1.2 font sizes per line) with rich-text tags left out, words wrapped at the width, lines aligned as
// unityTextAlign says; measuring and link hit tests use that layout.
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace UnityEngine.TextCore.Text
{
    public class FontAsset : ScriptableObject { }

    public class TextHandle
    {
        readonly TextElement _owner;
        internal TextHandle(TextElement owner) => _owner = owner;

        // The <link> run (its index among the text's links) under a point of the content box, or -1.
        public int FindIntersectingLink(Vector3 position, bool includeHitBox = true)
        {
            foreach (var g in Glyphs(_owner, _owner.text, _owner.contentRect.width, out _))
                if (g.Link >= 0 && position.x >= g.X && position.x < g.X + g.W && position.y >= g.Y && position.y < g.Y + g.H) return g.Link;
            return -1;
        }

        internal readonly record struct Glyph(char C, int Link, float X, float Y, float W, float H);

        // Lays text out for an element at width (NaN = no wrapping); size is the box the lines take.
        internal static List<Glyph> Glyphs(TextElement t, string text, float width, out Vector2 size)
        {
            var rs = t.resolvedStyle;
            float fs = rs.fontSize, adv = fs * 0.5f + rs.letterSpacing, space = adv + rs.wordSpacing, line = fs * 1.2f;
            bool wrap = !float.IsNaN(width) && rs.whiteSpace is WhiteSpace.Normal or WhiteSpace.PreWrap;
            var chars = new List<(char C, int Link)>();
            int links = -1, link = -1;
            text ??= "";
            for (int i = 0; i < text.Length; i++)
            {
                int end = text[i] == '<' && t.enableRichText ? text.IndexOf('>', i) : -1;
                if (end > i + 1 && (char.IsLetter(text[i + 1]) || text[i + 1] is '/' or '#'))
                {
                    var tag = text.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant();
                    if (tag.StartsWith("link")) link = ++links;
                    else if (tag == "/link") link = -1;
                    else if (tag == "br") chars.Add(('\n', -1));
                    i = end;
                    continue;
                }
                chars.Add((text[i], link));
            }
            var glyphs = new List<Glyph>();
            var starts = new List<int> { 0 };
            float x = 0f, y = 0f, widest = 0f;
            for (int i = 0; i < chars.Count; i++)
            {
                var (c, l) = chars[i];
                if (c == '\n') { widest = Math.Max(widest, x); x = 0f; y += line; starts.Add(glyphs.Count); continue; }
                if (c == ' ') { glyphs.Add(new Glyph(c, l, x, y, space, line)); x += space; continue; }
                int j = i;
                while (j < chars.Count && chars[j].C is not (' ' or '\n')) j++;
                if (wrap && x > 0f && x + (j - i) * adv > width + 0.01f)
                {
                    while (glyphs.Count > starts[^1] && glyphs[^1].C == ' ') { x -= glyphs[^1].W; glyphs.RemoveAt(glyphs.Count - 1); }
                    widest = Math.Max(widest, x); x = 0f; y += line; starts.Add(glyphs.Count);
                }
                for (; i < j; i++) { glyphs.Add(new Glyph(chars[i].C, chars[i].Link, x, y, adv, line)); x += adv; }
                i--;
            }
            widest = Math.Max(widest, x);
            size = new Vector2(widest, y + line);
            // centred and right-aligned lines move over within the width
            int col = (int)rs.unityTextAlign % 3;
            if (col > 0 && !float.IsNaN(width))
                for (int s = 0; s < starts.Count; s++)
                {
                    int from = starts[s], to = s + 1 < starts.Count ? starts[s + 1] : glyphs.Count;
                    if (to <= from) continue;
                    float shift = (width - (glyphs[to - 1].X + glyphs[to - 1].W)) * col / 2f;
                    for (int g = from; g < to; g++) glyphs[g] = glyphs[g] with { X = glyphs[g].X + shift };
                }
            return glyphs;
        }
    }
}

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        string _text = "";
        UnityEngine.TextCore.Text.TextHandle _handle;

        public TextElement() => AddToClassList("unity-text-element");

        public virtual string text
        {
            get => _text;
            set { value ??= ""; if (_text != value) { _text = value; Changed(); } }
        }

        public bool enableRichText { get; set; } = true;
        public UnityEngine.TextCore.Text.TextHandle uitkTextHandle => _handle ??= new(this);

        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            UnityEngine.TextCore.Text.TextHandle.Glyphs(this, textToMeasure, widthMode == MeasureMode.Undefined ? float.NaN : width, out var size);
            if (widthMode == MeasureMode.Exactly) size.x = width;
            else if (widthMode == MeasureMode.AtMost) size.x = Math.Min(size.x, width);
            if (heightMode == MeasureMode.Exactly) size.y = height;
            else if (heightMode == MeasureMode.AtMost) size.y = Math.Min(size.y, height);
            return size;
        }

        protected internal override Vector2 DoMeasure(float desiredWidth, MeasureMode widthMode, float desiredHeight, MeasureMode heightMode) =>
            string.IsNullOrEmpty(_text) ? Vector2.zero : MeasureTextSize(_text, desiredWidth, widthMode, desiredHeight, heightMode);

        protected internal override void CopyFrom(VisualElement from)
        {
            base.CopyFrom(from);
            if (from is TextElement t) { text = t.text; enableRichText = t.enableRichText; }
        }
    }

    public class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    }

    public class TextField : VisualElement
    {
        string _value = "";
        int _max = -1;

        /// <summary>
        /// The field gets no children here, while Unity's TextField builds a label and a text input
        /// element inside itself.
        /// </summary>
        public TextField() { focusable = true; AddToClassList("unity-text-field"); }

        public string value
        {
            get => _value;
            // Setting value only stores it, truncated to maxLength, and sends no ChangeEvent,
            // unlike Unity, which sends one when the field is in a panel and the value changes.
            set { _value = value ?? ""; if (_max >= 0 && _value.Length > _max) _value = _value.Substring(0, _max); }
        }

        public int maxLength { get => _max; set { _max = value; this.value = _value; } }

        protected internal override void CopyFrom(VisualElement from)
        {
            base.CopyFrom(from);
            if (from is TextField f) { maxLength = f.maxLength; value = f.value; }
        }
    }
}
