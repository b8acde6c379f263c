// Stand-in for UnityEngine.UIElements' events: EventBase, EventBase<T>, the pointer events, ClickEvent and
// WheelEvent, and IVisualElementScheduledItem. Events are plain objects here (GetPooled makes a new one).
using System;

namespace UnityEngine.UIElements
{
    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;
        /// <summary>
        /// Does nothing here, whereas Unity's Dispose gives the event back to its pool; here the
        /// event is left to the garbage collector.
        /// </summary>
        public void Dispose() { }

        // The panel position a pointer or wheel event happens at (it goes to the element picked there).
        internal virtual Vector2? At => null;
        internal virtual void Reached(VisualElement e) { }
        internal abstract void Call(Delegate callback);
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
        internal override void Call(Delegate callback) => ((EventCallback<T>)callback)((T)this);
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; private set; }
        public Vector3 localPosition { get; private set; }
        public int button { get; private set; }

        /// <summary>
        /// Keeps only position and button, ignoring the event type, delta, click count, modifiers
        /// and display index.
        /// </summary>
        public static T GetPooled(EventType evtType, Vector3 mousePosition, Vector2 delta, int button, int clickCount, EventModifiers modifiers, int displayIndex = 0)
            => new T { position = mousePosition, localPosition = mousePosition, button = button };

        internal override Vector2? At => position;
        internal override void Reached(VisualElement e) => localPosition = e.WorldToLocal(position);
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; private set; }
        public Vector2 mousePosition { get; private set; }

        internal static WheelEvent Make(Vector2 at, Vector3 delta) => new() { mousePosition = at, delta = delta };
        internal override Vector2? At => mousePosition;
    }

    public interface IVisualElementScheduledItem
    {
        bool isActive { get; }
        void ExecuteLater(long delayMs);
    }
}
