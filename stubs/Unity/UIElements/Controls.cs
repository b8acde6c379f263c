// Stand-in for UnityEngine.UIElements' Image, Toggle, ScrollView, TemplateContainer, VisualTreeAsset and
// VectorImage, plus the (empty) UnityEngine.UIElements.Experimental namespace.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class Image : VisualElement
    {
        Texture _image;

        public Image() => AddToClassList("unity-image");

        public Texture image { get => _image; set { _image = value; Changed(); } }
        /// <summary>
        /// Unlike in Unity's Image, sprite and vectorImage are only stored here: setting them marks
        /// nothing changed, and the measured size comes from image alone.
        /// </summary>
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
        public Rect uv { get; set; } = new(0, 0, 1, 1);

        // Like Unity's Image, it asks for its picture's size.
        protected internal override Vector2 DoMeasure(float desiredWidth, MeasureMode widthMode, float desiredHeight, MeasureMode heightMode) =>
            _image is null ? Vector2.zero : new Vector2(_image.width, _image.height);

        protected internal override void CopyFrom(VisualElement from)
        {
            base.CopyFrom(from);
            if (from is not Image i) return;
            image = i.image; sprite = i.sprite; vectorImage = i.vectorImage; scaleMode = i.scaleMode;
            tintColor = i.tintColor; uv = i.uv;
        }
    }

    public class Toggle : VisualElement
    {
        public Toggle()
        {
            focusable = true;
            AddToClassList("unity-toggle");
            RegisterCallback<ClickEvent>(_ => value = !value);
        }

        /// <summary>
        /// This is a plain property: a change from code or from a click sends no
        /// ChangeEvent&lt;bool&gt; as Unity's Toggle does, and no label or checkmark child is
        /// built.
        /// </summary>
        public bool value { get; set; }

        protected internal override void CopyFrom(VisualElement from)
        {
            base.CopyFrom(from);
            if (from is Toggle t) value = t.value;
        }
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    // A viewport (grows to the view, clips) holding the content container; scrolling shifts the content.
    public class ScrollView : VisualElement
    {
        readonly VisualElement _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            contentViewport.style.flexGrow = 1f;
            contentViewport.style.overflow = Overflow.Hidden;
            _content = new VisualElement { name = "unity-content-container" };
            _content.AddToClassList("unity-scroll-view__content-container");
            _content.style.flexShrink = 0f;
            if (mode == ScrollViewMode.Horizontal) { _content.style.flexDirection = FlexDirection.Row; _content.style.alignSelf = Align.FlexStart; }
            contentViewport.hierarchy.Add(_content);
            hierarchy.Add(contentViewport);
            RegisterCallback<WheelEvent>(OnWheel);
        }

        public ScrollViewMode mode { get; }
        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => _content;
        /// <summary>
        /// This value is only stored: this ScrollView builds no scroller elements at all, while
        /// Unity's adds horizontal and vertical Scrollers whose visibility this governs.
        /// </summary>
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;

        // Kept within the content's overhang past the viewport.
        public Vector2 scrollOffset
        {
            get => -_content.ScrollShift;
            set
            {
                float rx = _content.layout.width - contentViewport.layout.width, ry = _content.layout.height - contentViewport.layout.height;
                _content.ScrollShift = -new Vector2(Math.Clamp(value.x, 0f, rx > 0f ? rx : 0f), Math.Clamp(value.y, 0f, ry > 0f ? ry : 0f));
            }
        }

        void OnWheel(WheelEvent e)
        {
            var was = scrollOffset;
            scrollOffset = was + new Vector2(0f, e.delta.y * mouseWheelScrollSize);
            if (scrollOffset != was) e.StopPropagation();
        }
    }

    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() : this(null) { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; private set; }

        protected internal override void CopyFrom(VisualElement from)
        {
            base.CopyFrom(from);
            if (from is TemplateContainer t) templateId = t.templateId;
        }
    }

    // One use of another template inside a template (an <Instance template="alias"/>).
    public class TemplateAsset : Il2CppSystem.Object
    {
        public string templateAlias { get; set; }
    }

    // Stand-in: a template is either a tree to copy (its root's children become the copy's top elements; a
    // TemplateContainer in it is a use of the template its templateId names as an alias, filled from the templates
    // registered under that alias) or code that fills the container. The host and the game stand-in make them by name.
    public class VisualTreeAsset : ScriptableObject
    {
        readonly VisualElement _source;
        readonly Action<VisualElement> _build;
        Dictionary<string, VisualTreeAsset> _usings = new();

        public VisualTreeAsset() { }
        public VisualTreeAsset(string name, VisualElement source) { this.name = name; _source = source; }
        public VisualTreeAsset(string name, Action<VisualElement> build) { this.name = name; _build = build; }

        public Il2CppSystem.Collections.Generic.List<TemplateAsset> templateAssets
        {
            get
            {
                var l = new Il2CppSystem.Collections.Generic.List<TemplateAsset>();
                if (_source != null)
                    foreach (var t in _source.Query<TemplateContainer>().Build().ToList())
                        if (t != _source && !string.IsNullOrEmpty(t.templateId)) l.Add(new TemplateAsset { templateAlias = t.templateId });
                return l;
            }
        }

        public VisualTreeAsset ResolveTemplate(string templateName) =>
            templateName != null && _usings.TryGetValue(templateName, out var a) ? a : null;

        // A new map each time, so a copy made by Object.Instantiate never shares later registrations.
        public void RegisterTemplate(string alias, VisualTreeAsset asset) => _usings = new(_usings) { [alias] = asset };

        public TemplateContainer Instantiate()
        {
            var c = new TemplateContainer(name);
            CloneTree(c);
            return c;
        }

        public void CloneTree(VisualElement target)
        {
            if (_source != null) foreach (var k in _source.Children()) target.Add(Copy(k));
            _build?.Invoke(target);
        }

        VisualElement Copy(VisualElement e)
        {
            var c = (VisualElement)Activator.CreateInstance(e.GetType());
            c.CopyFrom(e);
            if (e is TemplateContainer t) ResolveTemplate(t.templateId)?.CloneTree(c);
            foreach (var k in e.Children()) c.Add(Copy(k));
            return c;
        }
    }

    public class VectorImage : ScriptableObject { }
}

namespace UnityEngine.UIElements.Experimental
{
    /// <summary>
    /// Empty here, whereas Unity's Easing holds the easing functions such as Linear and InOutQuad.
    /// </summary>
    public static class Easing { }
}
