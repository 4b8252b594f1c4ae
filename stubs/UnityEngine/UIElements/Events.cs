// Stand-in for UI Toolkit's events (UnityEngine.UIElements): the event classes the game handles, callbacks with
// TrickleDown, and dispatch from the panel root down to the target (trickle-down) and back up (bubble-up), with
// StopPropagation / StopImmediatePropagation; pointer capture.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown
    {
        NoTrickleDown = 0,
        TrickleDown = 1,
    }

    public enum MouseButton
    {
        LeftMouse = 0,
        RightMouse = 1,
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        struct Entry
        {
            public Type EventType;
            public Delegate Callback;
            public bool Trickle;
        }

        List<Entry> m_Callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase
        {
            if (callback == null) return;
            m_Callbacks ??= new List<Entry>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (Entry e in m_Callbacks)
            {
                if (e.EventType == typeof(TEventType) && e.Trickle == trickle && e.Callback.Equals(callback)) return;
            }
            m_Callbacks.Add(new Entry { EventType = typeof(TEventType), Callback = callback, Trickle = trickle });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase
        {
            if (callback == null || m_Callbacks == null) return;
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            m_Callbacks.RemoveAll(e => e.EventType == typeof(TEventType) && e.Trickle == trickle && e.Callback.Equals(callback));
        }

        internal bool HasCallbacks(Type eventType)
        {
            if (m_Callbacks == null) return false;
            foreach (Entry e in m_Callbacks)
            {
                if (e.EventType == eventType) return true;
            }
            return false;
        }

        // Calls this handler's callbacks of one phase for the event (a copy, so callbacks may unregister).
        internal void Invoke(EventBase evt, bool trickle)
        {
            if (m_Callbacks == null) return;
            Type type = evt.GetType();
            foreach (Entry e in m_Callbacks.ToArray())
            {
                if (e.EventType != type || e.Trickle != trickle) continue;
                try
                {
                    e.Callback.DynamicInvoke(evt);
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException ?? ex);
                }
                if (evt.m_ImmediateStopped) return;
            }
        }
    }

    public abstract class EventBase : IDisposable
    {
        internal bool m_Stopped;
        internal bool m_ImmediateStopped;

        public IEventHandler target { get; internal set; }

        internal virtual bool bubbles => true;
        internal virtual bool tricklesDown => true;

        public void StopPropagation() => m_Stopped = true;

        public void StopImmediatePropagation()
        {
            m_Stopped = true;
            m_ImmediateStopped = true;
        }

        /// <summary>
        /// Dispose does nothing here, while Unity's returns a pooled event to its pool.
        /// </summary>
        public void Dispose()
        {
        }

        // Sends the event to target: trickle-down callbacks from the root to the target, then the target's own
        // callbacks, then bubble-up callbacks from the parent to the root.
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            if (target == null) return;
            evt.target = target;
            var path = new List<VisualElement>();
            for (VisualElement e = target.hierarchy.parent; e != null; e = e.hierarchy.parent) path.Add(e);
            if (evt.tricklesDown)
            {
                for (int i = path.Count - 1; i >= 0 && !evt.m_Stopped; i--) path[i].Invoke(evt, true);
            }
            if (evt.m_Stopped) return;
            target.Invoke(evt, true);
            if (!evt.m_ImmediateStopped) target.Invoke(evt, false);
            if (!evt.bubbles) return;
            for (int i = 0; i < path.Count && !evt.m_Stopped; i++) path[i].Invoke(evt, false);
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public int button { get; internal set; }
        public Vector3 position { get; internal set; }
        public bool shiftKey { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool commandKey { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }

    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent>
    {
    }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool bubbles => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool bubbles => false;
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent>
    {
    }

    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent>
    {
    }

    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent>
    {
    }

    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
    {
    }

    public sealed class NavigationCancelEvent : EventBase<NavigationCancelEvent>
    {
    }

    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    // Which element holds each pointer; releasing (or capturing elsewhere) sends PointerCaptureOutEvent to the old holder.
    public static class PointerCaptureHelper
    {
        static readonly Dictionary<int, IEventHandler> s_Captures = new Dictionary<int, IEventHandler>();

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler != null && s_Captures.TryGetValue(pointerId, out IEventHandler holder) && holder == handler;

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler == null || HasPointerCapture(handler, pointerId)) return;
            if (s_Captures.TryGetValue(pointerId, out IEventHandler old))
            {
                s_Captures.Remove(pointerId);
                SendCaptureOut(old);
            }
            // The new holder gets no PointerCaptureEvent here, unlike Unity, which sends one when
            // an element takes the capture.
            s_Captures[pointerId] = handler;
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (!HasPointerCapture(handler, pointerId)) return;
            s_Captures.Remove(pointerId);
            SendCaptureOut(handler);
        }

        internal static VisualElement CapturingElement(int pointerId) =>
            s_Captures.TryGetValue(pointerId, out IEventHandler holder) ? holder as VisualElement : null;

        static void SendCaptureOut(IEventHandler handler)
        {
            if (handler is VisualElement element) EventBase.Dispatch(new PointerCaptureOutEvent(), element);
        }
    }
}
