// Stand-in for UnityEngine.UIElements' style value types: the style enums, Length, Translate, Scale, Rotate,
// TransformOrigin, Background and the Style* wrappers (a value plus a StyleKeyword; Undefined = the value counts).
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Overflow { Visible, Hidden }
    public enum Visibility { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum TextOverflowPosition { End, Start, Middle }
    public enum TextGeneratorType { Standard, Advanced }
    public enum PickingMode { Position, Ignore }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new(value);
        internal float Of(float whole) => unit == LengthUnit.Percent ? value * whole / 100f : value;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct Angle
    {
        public float value;
        public AngleUnit unit;
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public static implicit operator Angle(float value) => new(value);
        public float ToDegrees() => unit switch
        {
            AngleUnit.Gradian => value * 0.9f, AngleUnit.Radian => value * 180f / Mathf.PI, AngleUnit.Turn => value * 360f, _ => value
        };
    }

    public struct Translate
    {
        public Length x, y;
        public float z;
        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector2 scale) => value = new Vector3(scale.x, scale.y, 1f);
        public Scale(Vector3 scale) => value = scale;
    }

    public struct Rotate
    {
        public Angle angle;
        public Rotate(Angle angle) => this.angle = angle;
    }

    public struct TransformOrigin
    {
        public Length x, y;
        public float z;
        public TransformOrigin(Length x, Length y) : this(x, y, 0f) { }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Background
    {
        public Texture2D texture;
        public Sprite sprite;
        public RenderTexture renderTexture;
        public VectorImage vectorImage;
        public static Background FromTexture2D(Texture2D t) => new() { texture = t };
        public static Background FromSprite(Sprite s) => new() { sprite = s };
        public static Background FromRenderTexture(RenderTexture rt) => new() { renderTexture = rt };
        public static Background FromVectorImage(VectorImage v) => new() { vectorImage = v };
        public override string ToString() => ((Object)texture ?? (Object)sprite ?? (Object)renderTexture ?? vectorImage)?.ToString() ?? "none";
    }

    public struct BackgroundSize
    {
        public BackgroundSizeType sizeType;
        public Length x, y;
        public BackgroundSize(Length x, Length y) { sizeType = BackgroundSizeType.Length; this.x = x; this.y = y; }
        public BackgroundSize(BackgroundSizeType t) { sizeType = t; x = y = default; }
    }

    public struct BackgroundPosition
    {
        public BackgroundPositionKeyword keyword;
        public Length offset;
        public BackgroundPosition(BackgroundPositionKeyword keyword) : this(keyword, 0f) { }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
    }

    public struct FontDefinition
    {
        public Font font;
        public FontAsset fontAsset;
    }

    // What every Style* value shares; the inline style reads the keyword through it.
    internal interface IStyleValue { StyleKeyword keyword { get; set; } }

    /// <summary>
    /// Unity defines == and != (with IEquatable) on every Style* type. Here StyleLength,
    /// StyleFloat, StyleInt, StyleColor, StyleScale, StyleRotate, StyleTransformOrigin,
    /// StyleBackgroundSize, StyleBackgroundPosition, StyleFont and StyleFontDefinition define
    /// neither. So == on them does not compile, and Equals falls back to the field-by-field
    /// ValueType comparison.
    /// </summary>
    public struct StyleLength : IStyleValue
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new(v);
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(StyleKeyword k) => new(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IStyleValue
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(float v) => new(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleInt : IStyleValue
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(int v) => new(v);
        public static implicit operator StyleInt(StyleKeyword k) => new(k);
    }

    public struct StyleColor : IStyleValue
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new(v);
        public static implicit operator StyleColor(StyleKeyword k) => new(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> : IStyleValue where T : struct, System.IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> s && s == this;
        public override int GetHashCode() => System.HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleTranslate : IStyleValue
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new(k);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !(a == b);
        public override bool Equals(object o) => o is StyleTranslate s && s == this;
        public override int GetHashCode() => System.HashCode.Combine(value, keyword);
    }

    public struct StyleScale : IStyleValue
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new(v);
        public static implicit operator StyleScale(StyleKeyword k) => new(k);
    }

    public struct StyleRotate : IStyleValue
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(Rotate v) => new(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new(k);
    }

    public struct StyleTransformOrigin : IStyleValue
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new(k);
    }

    public struct StyleBackground : IStyleValue
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new(v);
        public static implicit operator StyleBackground(Texture2D v) => new(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new(k);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !(a == b);
        public override bool Equals(object o) => o is StyleBackground s && s == this;
        public override int GetHashCode() => System.HashCode.Combine(value, keyword);
    }

    public struct StyleBackgroundSize : IStyleValue
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new(k);
    }

    public struct StyleBackgroundPosition : IStyleValue
    {
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new(v);
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new(k);
    }

    public struct StyleFont : IStyleValue
    {
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleFont(Font v) => new(v);
        public static implicit operator StyleFont(StyleKeyword k) => new(k);
    }

    public struct StyleFontDefinition : IStyleValue
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new(k);
    }
}
