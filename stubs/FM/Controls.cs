// Stand-in for the game's controls (SI.Bindable, SI.UI): buttons and dropdowns that log what is pressed, the
// gradient, the tooltip with its manipulator and floating layer, the flip view, component elements and the
// image that loads a picture by its address.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime;

namespace SI.Bindable
{
    public class SIButton : VisualElement
    {
        public SIButton()
        {
            AddToClassList("sibutton");
            RegisterCallback<ClickEvent>(_ => Pressed());
        }

        void Pressed() => Console.WriteLine($"FM button pressed: {name}");

        public void SimulateButtonClick(bool playSound = true) => Pressed();
    }

    public class SIDropdown : VisualElement
    {
        // The choices the list shows when opened (the host fills them).
        public readonly List<string> Choices = new();
        public BindingPath SelectionValueBinding;
        VisualElement _list;

        public SIDropdown() { RegisterCallback<ClickEvent>(_ => ShowDropdown()); }

        public int ChoicesCount => Choices.Count;
        public bool ChoicesPending => false;
        public bool IsOpen => _list?.panel != null;

        // Opens the list in the floating layer, one label per choice.
        public void ShowDropdown()
        {
            if (IsOpen || panel == null) return;
            _list = new VisualElement { name = "DropdownList" };
            foreach (var c in Choices) _list.Add(new Label(c));
            Tooltip.Visuals.Layer(this).Add(_list);
            Console.WriteLine($"FM dropdown opened: {name}");
        }

        public void HideDropdown()
        {
            _list?.RemoveFromHierarchy();
            _list = null;
        }
    }

    public class SIGradient : VisualElement
    {
        public Color m_startColour, m_endColour;

        public SIGradient() { AddToClassList("sigradient"); }

        public void ApplyColours(Color start, Color end) { m_startColour = start; m_endColour = end; }
    }

    // A hover popup: its Root (the popup's content) is shown in the panel's floating layer by its manipulator,
    // which FM attaches to the target (the parent) when the screen is bound: the pointer on the target shows it.
    public class Tooltip : VisualElement, IBinds
    {
        public static Visuals s_visuals;
        public TooltipManipulator m_manipulator;
        VisualElement _root;

        public Tooltip() { m_manipulator = new TooltipManipulator(this); }

        // The content: the host sets it, or it is the tooltip's first child as first seen.
        public VisualElement Root
        {
            get => _root ??= hierarchy.childCount > 0 ? hierarchy[0] : null;
            set => _root = value;
        }

        public VisualElement Target => hierarchy.parent;

        public void BindToData() => Target?.RegisterCallback<PointerMoveEvent>(m_manipulator.Hover);

        protected override Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase CastTo(Type type) =>
            type == typeof(IBindableComponent) ? new IBindableComponent(this) : null;

        public class TooltipManipulator : Il2CppSystem.Object
        {
            internal readonly Tooltip m_tooltip;
            public IVisualElementScheduledItem m_scheduledMouseOver;

            internal TooltipManipulator(Tooltip tip) { m_tooltip = tip; }

            internal void Hover(PointerMoveEvent e)
            {
                if (s_visuals?.ActiveTooltip != m_tooltip || !s_visuals.IsVisible) ShowTooltip(this);
            }

            // One popup at a time: shown ones close, except those holding this tooltip (it opens over them).
            public static void ShowTooltip(TooltipManipulator m)
            {
                var tip = m.m_tooltip;
                if (tip.Root == null || tip.panel == null) return;
                s_visuals ??= new Visuals();
                foreach (var was in s_visuals.Open.ToArray())
                    if (was != tip && was.Root?.Contains(tip) != true) { was.Root?.RemoveFromHierarchy(); s_visuals.Open.Remove(was); }
                s_visuals.ActiveTooltip = tip;
                s_visuals.ShowInternal();
            }

            public static void HideTooltip(TooltipManipulator m)
            {
                if (s_visuals?.ActiveTooltip != m.m_tooltip) return;
                m.m_tooltip.Root?.RemoveFromHierarchy();
                s_visuals.Open.Remove(m.m_tooltip);
                s_visuals.ActiveTooltip = null;
            }
        }

        public class Visuals : Il2CppSystem.Object
        {
            public static FloatingElement s_floatingElement;
            public Tooltip ActiveTooltip;
            internal readonly List<Tooltip> Open = new();

            public bool IsVisible => ActiveTooltip?.Root?.panel != null;

            public void ShowInternal()
            {
                if (ActiveTooltip?.Root == null || ActiveTooltip.panel == null) return;
                Layer(ActiveTooltip).Add(ActiveTooltip.Root);
                if (!Open.Contains(ActiveTooltip)) Open.Add(ActiveTooltip);
            }

            // The panel's "floating-element-root" layer, made on first use.
            internal static VisualElement Layer(VisualElement on)
            {
                var top = on.panel.visualTree;
                if (s_floatingElement?.m_root?.panel != on.panel)
                {
                    var root = new VisualElement { name = "floating-element-root", pickingMode = PickingMode.Ignore };
                    root.style.position = Position.Absolute;
                    top.Add(root);
                    s_floatingElement = new FloatingElement { m_root = root };
                }
                return s_floatingElement.m_root;
            }
        }
    }

    public class FloatingElement : Il2CppSystem.Object
    {
        public VisualElement m_root;
    }
}

namespace SI.UI
{
    public class UIComponent : Il2CppSystem.Object { }

    public class ComponentElement : VisualElement
    {
        public Il2CppSystem.Collections.Generic.List<UIComponent> m_components = new();
        public int ComponentCount => m_components.Count;

        internal Il2CppSystem.Collections.Generic.List<SI.Bindable.RemapInfo> RemapperMappings
        {
            get
            {
                for (int i = 0; i < m_components.Count; i++)
                    if (m_components[i] is SI.Bindable.BindingRemapperComponent r) return r.Mappings;
                return null;
            }
        }
    }

    public class FlipView : VisualElement
    {
        public class Page : Il2CppSystem.Object { }
        public enum PageChangeKind { navigate, arc }

        public Il2CppSystem.Action<int, Page, PageChangeKind> OnPageChange;

        // Host: turns to page index and tells the listeners.
        public void ChangePage(int index, PageChangeKind kind) => OnPageChange?.Invoke(index, new Page(), kind);
    }

    // Loads a picture by its address: a Texture2D of that name that the host has made.
    public class Image : UnityEngine.UIElements.Image
    {
        public void SetImage(string address, Il2CppSystem.Action<bool> onDone)
        {
            Texture2D found = null;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Texture2D>()))
                if (o.name == address) found = o.TryCast<Texture2D>();
            image = found;
            onDone?.Invoke(found != null);
        }
    }
}
