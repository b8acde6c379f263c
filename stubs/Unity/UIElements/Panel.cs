// Stand-in for UnityEngine.UIElements' IPanel, FocusController, UIDocument and PanelSettings, and for Unity's
// runtime panel. RuntimePanel's statics are the host's entry point (stand-in only): Create makes a panel of a
// given size with its PanelSettings and a UIDocument on a GameObject; Pointer/Click/Wheel dispatch at a panel
// position (y down, top left 0,0) to the topmost panel with a pickable element there; Type types into the
// focused TextField.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public class FocusController
    {
        public Focusable focusedElement { get; internal set; }
    }

    public class PanelSettings : ScriptableObject
    {
        RuntimePanel _panel;
        internal RuntimePanel Panel => _panel ??= new RuntimePanel(this);

        public float sortingOrder { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        PanelSettings _settings;

        public VisualElement rootVisualElement { get; private set; }

        // Setting the panel settings puts the document's root into that panel, named after the GameObject as in Unity.
        public PanelSettings panelSettings
        {
            get => _settings;
            set
            {
                _settings = value;
                rootVisualElement ??= new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore, Fill = true };
                rootVisualElement.AddToClassList("unity-ui-document__root");
                if (value != null) value.Panel.visualTree.Add(rootVisualElement);
                else rootVisualElement.RemoveFromHierarchy();
            }
        }
    }

    public sealed class RuntimePanel : IPanel
    {
        static readonly List<RuntimePanel> All = new();
        readonly PanelSettings _settings;
        VisualElement _down;

        internal RuntimePanel(PanelSettings settings)
        {
            _settings = settings;
            visualTree = new VisualElement { name = settings.name, pickingMode = PickingMode.Ignore, OwnerPanel = this };
            All.Add(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new();
        public Vector2 Size { get; private set; }

        public void Resize(float width, float height) { Size = new Vector2(width, height); VisualElement.Changed(); }

        public static UIDocument Create(string name, float width, float height, float sortingOrder = 0f)
        {
            var settings = new PanelSettings { name = name, sortingOrder = sortingOrder };
            settings.Panel.Resize(width, height);
            var doc = new GameObject(name).AddComponent<UIDocument>();
            doc.panelSettings = settings;
            return doc;
        }

        // The topmost visible element at a point that takes the pointer; children before their parent, later
        // siblings before earlier ones; an element that clips keeps the pointer away from what it clips.
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.style.display.value == DisplayStyle.None) return null;
            var local = e.WorldToLocal(point);
            bool inside = e.rect.Contains(local);
            if (!inside && e.style.overflow.value == Overflow.Hidden) return null;
            for (int i = e.Kids.Count - 1; i >= 0; i--)
                if (Pick(e.Kids[i], point) is { } hit) return hit;
            return inside && e.pickingMode == PickingMode.Position && e.visible ? e : null;
        }

        // After a dispatch: a press focuses (or blurs) and remembers its element; a release over that element clicks it.
        internal void Dispatched(EventBase e, VisualElement target)
        {
            if (e is PointerDownEvent)
            {
                _down = target;
                var f = target;
                while (f != null && !(f.focusable && f.enabledInHierarchy)) f = f.parent;
                focusController.focusedElement = f;
            }
            else if (e is PointerUpEvent up && _down != null)
            {
                var down = _down;
                _down = null;
                if (!down.Contains(target) || down.panel != this) return;
                var click = ClickEvent.GetPooled(EventType.MouseUp, up.position, Vector2.zero, up.button, 1, 0);
                click.target = down;
                visualTree.SendEvent(click);
            }
        }

        static RuntimePanel Under(Vector2 at) =>
            All.OrderByDescending(p => p._settings.sortingOrder).FirstOrDefault(p => p.Pick(at) != null);

        public static bool Pointer(EventType type, Vector2 at, int button = 0)
        {
            var p = Under(at);
            if (p == null) return false;
            var pos = new Vector3(at.x, at.y, 0f);
            EventBase e = type switch
            {
                EventType.MouseDown => PointerDownEvent.GetPooled(type, pos, Vector2.zero, button, 1, 0),
                EventType.MouseUp => PointerUpEvent.GetPooled(type, pos, Vector2.zero, button, 1, 0),
                _ => PointerMoveEvent.GetPooled(type, pos, Vector2.zero, -1, 0, 0)
            };
            p.visualTree.SendEvent(e);
            return true;
        }

        public static bool Click(Vector2 at, int button = 0) =>
            Pointer(EventType.MouseMove, at) & Pointer(EventType.MouseDown, at, button) & Pointer(EventType.MouseUp, at, button);

        public static bool Wheel(Vector2 at, float deltaY)
        {
            var p = Under(at);
            p?.visualTree.SendEvent(WheelEvent.Make(at, new Vector3(0f, deltaY, 0f)));
            return p != null;
        }

        public static bool Type(string text)
        {
            foreach (var p in All)
                if (p.focusController.focusedElement is TextField f && f.panel == p) { f.value += text; return true; }
            return false;
        }
    }
}
