// Stand-in for UnityEngine.UIElements' events (pointer, click, key, change, capture): plain objects dispatched by VisualElement.SendEvent.
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum MouseButton { LeftMouse, RightMouse }

    public abstract class EventBase
    {
        public VisualElement target { get; set; }
        public VisualElement currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        // Enter/leave events go to their target only; the others trickle down and bubble up.
        internal virtual bool Propagates => true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public int button { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition { get; internal set; }
        public Vector3 deltaPosition { get; internal set; }
        public bool shiftKey { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool altKey { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { internal override bool Propagates => false; }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { internal override bool Propagates => false; }
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { public int pointerId { get; internal set; } }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public bool shiftKey { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool altKey { get; internal set; }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement e) return false;
            e.RegisterCallback(callback);
            return true;
        }
    }

    public static class PointerCaptureHelper
    {
        static VisualElement _captured;
        /// <summary>
        /// The pointerId is ignored, so one element holds capture for every pointer. Taking capture
        /// also sends nothing to the element that held it before. Unity tracks capture per pointer
        /// and sends PointerCaptureOutEvent to the element that loses it.
        /// </summary>
        public static void CapturePointer(this VisualElement handler, int pointerId) => _captured = handler;
        public static void ReleasePointer(this VisualElement handler, int pointerId)
        {
            if (_captured != handler) return;
            _captured = null;
            handler.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }
    }
}
