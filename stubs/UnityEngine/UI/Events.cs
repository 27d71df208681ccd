// Stand-in for Unity's UI Toolkit events (UnityEngine.UIElements): EventBase, ClickEvent, ChangeEvent<T>.
// GetPooled hands out a fresh event (no pool); VisualElement.SendEvent dispatches it.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum MouseButton { LeftMouse }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    /// <summary>A click; <c>button</c> is the mouse button (0 left, 1 right, 2 middle).</summary>
    public sealed class ClickEvent : EventBase<ClickEvent>
    {
        public int button { get; private set; }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            ChangeEvent<T> e = GetPooled();
            e.newValue = newValue;
            return e;
        }
    }
}
