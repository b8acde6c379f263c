// Stand-in for UnityEngine.UIElements.IStyle (the inline style of an element) and IResolvedStyle (the values in
// effect: inline style, inherited text properties, Unity's initial values, and the layout's numbers).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Declares only part of Unity's IStyle. Properties such as cursor, the transition properties,
    /// textShadow and unityOverflowClipBox are absent, so code that sets them against the real
    /// interface does not compile against this one.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleFloat opacity { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleInt unitySliceLeft { get; set; }
        StyleInt unitySliceTop { get; set; }
        StyleInt unitySliceRight { get; set; }
        StyleInt unitySliceBottom { get; set; }
        StyleFloat unitySliceScale { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleRotate rotate { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleColor color { get; set; }
        StyleLength fontSize { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength wordSpacing { get; set; }
        StyleLength unityParagraphSpacing { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get; set; }
        StyleEnum<TextGeneratorType> unityTextGenerator { get; set; }
    }

    // An element's inline style: only set values are kept; an unset one reads as StyleKeyword.Null.
    internal sealed class InlineStyle : IStyle
    {
        internal readonly Dictionary<string, object> Values = new();

        T Get<T>([CallerMemberName] string n = null) where T : struct, IStyleValue
        {
            if (Values.TryGetValue(n, out var v)) return (T)v;
            IStyleValue none = default(T);
            none.keyword = StyleKeyword.Null;
            return (T)none;
        }

        // Properties that only paint or transform: setting them leaves the layout as it is.
        static readonly HashSet<string> Paint = new()
        {
            "opacity", "visibility", "overflow", "color", "backgroundColor", "backgroundImage", "backgroundSize", "backgroundPositionX",
            "backgroundPositionY", "unityBackgroundImageTintColor", "borderLeftColor", "borderTopColor", "borderRightColor",
            "borderBottomColor", "borderTopLeftRadius", "borderTopRightRadius", "borderBottomLeftRadius", "borderBottomRightRadius",
            "translate", "scale", "rotate", "transformOrigin", "textOverflow", "unityTextAlign", "unityTextOverflowPosition",
            "unitySliceLeft", "unitySliceTop", "unitySliceRight", "unitySliceBottom", "unitySliceScale"
        };

        void Set<T>(T v, [CallerMemberName] string n = null) where T : struct, IStyleValue
        {
            if (v.keyword == StyleKeyword.Null) Values.Remove(n); else Values[n] = v;
            if (!Paint.Contains(n)) VisualElement.Changed();
        }

        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Set(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
        public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(); set => Set(value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
        public StyleLength flexBasis { get => Get<StyleLength>(); set => Set(value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
        public StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength top { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength right { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength bottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength width { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength minWidth { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength minHeight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength maxWidth { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength maxHeight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Set(value); }
        public StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
        public StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>(); set => Set(value); }
        public StyleBackgroundPosition backgroundPositionX { get => Get<StyleBackgroundPosition>(); set => Set(value); }
        public StyleBackgroundPosition backgroundPositionY { get => Get<StyleBackgroundPosition>(); set => Set(value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleInt unitySliceLeft { get => Get<StyleInt>(); set => Set(value); }
        public StyleInt unitySliceTop { get => Get<StyleInt>(); set => Set(value); }
        public StyleInt unitySliceRight { get => Get<StyleInt>(); set => Set(value); }
        public StyleInt unitySliceBottom { get => Get<StyleInt>(); set => Set(value); }
        public StyleFloat unitySliceScale { get => Get<StyleFloat>(); set => Set(value); }
        public StyleTranslate translate { get => Get<StyleTranslate>(); set => Set(value); }
        public StyleScale scale { get => Get<StyleScale>(); set => Set(value); }
        public StyleRotate rotate { get => Get<StyleRotate>(); set => Set(value); }
        public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(); set => Set(value); }
        public StyleColor color { get => Get<StyleColor>(); set => Set(value); }
        public StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
        public StyleFont unityFont { get => Get<StyleFont>(); set => Set(value); }
        public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(); set => Set(value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Set(value); }
        public StyleLength letterSpacing { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength wordSpacing { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength unityParagraphSpacing { get => Get<StyleLength>(); set => Set(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Set(value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Set(value); }
        public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(); set => Set(value); }
        public StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get => Get<StyleEnum<TextOverflowPosition>>(); set => Set(value); }
        public StyleEnum<TextGeneratorType> unityTextGenerator { get => Get<StyleEnum<TextGeneratorType>>(); set => Set(value); }
    }

    /// <summary>
    /// Declares only part of Unity's IResolvedStyle, which also exposes right, bottom, minWidth,
    /// maxWidth, flexGrow, flexShrink, flexBasis, alignItems and justifyContent. Any of these read
    /// against this stub does not compile.
    /// </summary>
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        Position position { get; }
        FlexDirection flexDirection { get; }
        float marginLeft { get; }
        float marginTop { get; }
        float marginRight { get; }
        float marginBottom { get; }
        float paddingLeft { get; }
        float paddingTop { get; }
        float paddingRight { get; }
        float paddingBottom { get; }
        float borderLeftWidth { get; }
        float borderTopWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        Color borderLeftColor { get; }
        Color borderTopColor { get; }
        Color borderRightColor { get; }
        Color borderBottomColor { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        Color unityBackgroundImageTintColor { get; }
        Vector3 translate { get; }
        Scale scale { get; }
        Rotate rotate { get; }
        Color color { get; }
        float fontSize { get; }
        Font unityFont { get; }
        FontDefinition unityFontDefinition { get; }
        FontStyle unityFontStyleAndWeight { get; }
        float letterSpacing { get; }
        float wordSpacing { get; }
        float unityParagraphSpacing { get; }
        WhiteSpace whiteSpace { get; }
        TextAnchor unityTextAlign { get; }
        TextOverflow textOverflow { get; }
        TextOverflowPosition unityTextOverflowPosition { get; }
        TextGeneratorType unityTextGenerator { get; }
    }

    // The values in effect for one element: the inline value, else the nearest ancestor's for the inherited
    // (text) properties, else Unity's initial value; sizes and offsets come from the layout.
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        /// <summary>
        /// The values come only from the inline styles of this element and its ancestors, plus the
        /// layout. In Unity, rules from USS style sheets matched to the element also feed the
        /// resolved style, but here they never take part.
        /// </summary>
        readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) => this.e = e;
        IStyle s => e.style;
        float Parent => e.hierarchy.parent?.layout.width ?? 0f;

        // The nearest inline value up the ancestors, for properties that inherit.
        S Up<S>(Func<IStyle, S> get) where S : struct, IStyleValue
        {
            for (var x = e; x != null; x = x.hierarchy.parent)
            {
                var v = get(x.style);
                if (v.keyword == StyleKeyword.Undefined) return v;
            }
            return get(e.style);
        }

        static bool Set(IStyleValue v) => v.keyword == StyleKeyword.Undefined;

        public float width => e.layout.width;
        public float height => e.layout.height;
        public float left => e.layout.x;
        public float top => e.layout.y;
        public Position position => s.position.value;
        public FlexDirection flexDirection => s.flexDirection.value;
        public float marginLeft => VisualElement.Px(s.marginLeft, Parent);
        public float marginTop => VisualElement.Px(s.marginTop, Parent);
        public float marginRight => VisualElement.Px(s.marginRight, Parent);
        public float marginBottom => VisualElement.Px(s.marginBottom, Parent);
        public float paddingLeft => VisualElement.Px(s.paddingLeft, Parent);
        public float paddingTop => VisualElement.Px(s.paddingTop, Parent);
        public float paddingRight => VisualElement.Px(s.paddingRight, Parent);
        public float paddingBottom => VisualElement.Px(s.paddingBottom, Parent);
        public float borderLeftWidth => Set(s.borderLeftWidth) ? s.borderLeftWidth.value : 0f;
        public float borderTopWidth => Set(s.borderTopWidth) ? s.borderTopWidth.value : 0f;
        public float borderRightWidth => Set(s.borderRightWidth) ? s.borderRightWidth.value : 0f;
        public float borderBottomWidth => Set(s.borderBottomWidth) ? s.borderBottomWidth.value : 0f;
        public Color borderLeftColor => s.borderLeftColor.value;
        public Color borderTopColor => s.borderTopColor.value;
        public Color borderRightColor => s.borderRightColor.value;
        public Color borderBottomColor => s.borderBottomColor.value;
        public float borderTopLeftRadius => VisualElement.Px(s.borderTopLeftRadius, e.layout.width);
        public float borderTopRightRadius => VisualElement.Px(s.borderTopRightRadius, e.layout.width);
        public float borderBottomLeftRadius => VisualElement.Px(s.borderBottomLeftRadius, e.layout.width);
        public float borderBottomRightRadius => VisualElement.Px(s.borderBottomRightRadius, e.layout.width);
        public DisplayStyle display => s.display.value;
        public Visibility visibility => Up(x => x.visibility).value;
        public float opacity => Set(s.opacity) ? s.opacity.value : 1f;
        public Color backgroundColor => s.backgroundColor.value;
        public Background backgroundImage => s.backgroundImage.value;
        public Color unityBackgroundImageTintColor => Set(s.unityBackgroundImageTintColor) ? s.unityBackgroundImageTintColor.value : Color.white;
        public Vector3 translate => e.Shift();
        public Scale scale => Set(s.scale) ? s.scale.value : new Scale(Vector3.one);
        public Rotate rotate => s.rotate.value;
        public Color color => Up(x => x.color) is { keyword: StyleKeyword.Undefined } c ? c.value : Color.black;
        public float fontSize => Up(x => x.fontSize) is { keyword: StyleKeyword.Undefined } f ? VisualElement.Px(f, 12f) : 12f;
        public Font unityFont => Up(x => x.unityFont).value;
        public FontDefinition unityFontDefinition => Up(x => x.unityFontDefinition).value;
        public FontStyle unityFontStyleAndWeight => Up(x => x.unityFontStyleAndWeight).value;
        public float letterSpacing => VisualElement.Px(Up(x => x.letterSpacing), 0f);
        public float wordSpacing => VisualElement.Px(Up(x => x.wordSpacing), 0f);
        public float unityParagraphSpacing => VisualElement.Px(Up(x => x.unityParagraphSpacing), 0f);
        public WhiteSpace whiteSpace => Up(x => x.whiteSpace).value;
        public TextAnchor unityTextAlign => Up(x => x.unityTextAlign).value;
        public TextOverflow textOverflow => s.textOverflow.value;
        public TextOverflowPosition unityTextOverflowPosition => s.unityTextOverflowPosition.value;
        public TextGeneratorType unityTextGenerator => Up(x => x.unityTextGenerator).value;
    }
}
