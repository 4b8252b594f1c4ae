/*
 * Stops all input to the UI Toolkit roots of a bot window that presents. A view asks ShouldGate
 * before calling Attach on each root it binds, and calls Detach whenever it unbinds. Attach
 * records the root in a set and registers ten capture-phase handlers on it, so a repeat Attach
 * does nothing, and Detach removes those same handlers only for roots the set holds. Each handler
 * stops its event, adds one to a counter for its kind (pointer, navigation or key) and logs that
 * kind's line the first time. All state is static and is cleared when subsystems register.
 */
using System.Collections.Generic;
using QuasaVik.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Keeps a bot window's document views from reacting to input. A capture-phase stopper on each
    /// view's panel root stops pointer, navigation and key events before anything else handles them,
    /// counts them, and logs the first of each kind once.
    /// </summary>
    public static class UiInputGate
    {
        /// <summary>Logged once, the first time the gate is attached.</summary>
        public const string OnLine = "Input gate on: a -bot window ignores pointer, navigation and key input";
        /// <summary>Logged once, for the first stopped pointer event.</summary>
        public const string DroppedPointerLine = "Input gate dropped kind=pointer";
        /// <summary>
        /// Like DroppedPointerLine, each of these is logged only for the first stopped event of its
        /// kind.
        /// </summary>
        public const string DroppedNavigationLine = "Input gate dropped kind=navigation";
        public const string DroppedKeyLine = "Input gate dropped kind=key";
        private const string LogCategory = "UI";

        /// <summary>
        /// Add and Remove report whether the set changed, which is what keeps Attach from
        /// registering twice and Detach from unregistering on a root it never gated.
        /// </summary>
        private static readonly HashSet<VisualElement> s_Roots = new HashSet<VisualElement>();
        /// <summary>
        /// Each handler is built once and shared by every root, so Attach and Detach pass the very
        /// same delegate instances.
        /// </summary>
        private static readonly EventCallback<PointerDownEvent> s_PointerDown = OnPointerDown;
        private static readonly EventCallback<PointerUpEvent> s_PointerUp = OnPointerUp;
        private static readonly EventCallback<MouseDownEvent> s_MouseDown = OnMouseDown;
        private static readonly EventCallback<MouseUpEvent> s_MouseUp = OnMouseUp;
        private static readonly EventCallback<ClickEvent> s_Click = OnClick;
        private static readonly EventCallback<WheelEvent> s_Wheel = OnWheel;
        private static readonly EventCallback<NavigationSubmitEvent> s_Submit = OnSubmit;
        private static readonly EventCallback<NavigationMoveEvent> s_Move = OnMove;
        private static readonly EventCallback<NavigationCancelEvent> s_Cancel = OnCancel;
        private static readonly EventCallback<KeyDownEvent> s_KeyDown = OnKeyDown;

        /// <summary>
        /// Each flag is set on first use and only cleared by ResetStatics, so a line is logged once
        /// per play session, not once per root.
        /// </summary>
        private static bool s_LoggedOn;
        private static bool s_LoggedPointer;
        private static bool s_LoggedNavigation;
        private static bool s_LoggedKey;

        /// <summary>Events the stopper swallowed, by kind.</summary>
        public static int PointerDrops { get; private set; }

        /// <summary>
        /// Pointer, mouse, click and wheel events all feed PointerDrops; submit, move and cancel
        /// feed NavigationDrops.
        /// </summary>
        public static int NavigationDrops { get; private set; }

        public static int KeyDrops { get; private set; }

        /// <summary>The single rule: only a presenting bot window gates.</summary>
        public static bool ShouldGate(bool isBot, bool presents)
        {
            // A bot process that doesn't present gets no gate; in UiDocumentView its views are
            // already disabled in Awake.
            return isBot && presents;
        }

        /// <summary>
        /// Registers the stopper once per root (Detach strips the same callbacks).
        /// TrickleDown so it runs before the target's own handlers.
        /// </summary>
        public static void Attach(VisualElement root)
        {
            // A null root, or one already in the set, returns here; attaching the same root twice
            // registers each callback once.
            if (root == null || !s_Roots.Add(root))
            {
                return;
            }

            // TrickleDown puts the handler in the phase that runs on the root on the way down,
            // before the target element's own handlers see the event.
            root.RegisterCallback(s_PointerDown, TrickleDown.TrickleDown);
            root.RegisterCallback(s_PointerUp, TrickleDown.TrickleDown);
            root.RegisterCallback(s_MouseDown, TrickleDown.TrickleDown);
            root.RegisterCallback(s_MouseUp, TrickleDown.TrickleDown);
            root.RegisterCallback(s_Click, TrickleDown.TrickleDown);
            root.RegisterCallback(s_Wheel, TrickleDown.TrickleDown);
            root.RegisterCallback(s_Submit, TrickleDown.TrickleDown);
            root.RegisterCallback(s_Move, TrickleDown.TrickleDown);
            root.RegisterCallback(s_Cancel, TrickleDown.TrickleDown);
            root.RegisterCallback(s_KeyDown, TrickleDown.TrickleDown);

            // This is one line for the whole session, written on the first Attach and not for each
            // root after it.
            if (!s_LoggedOn)
            {
                s_LoggedOn = true;
                GqLog.Info(LogCategory, OnLine);
            }
        }

        public static void Detach(VisualElement root)
        {
            // A root that was never attached, or is already detached, returns without touching its
            // callbacks, so UiDocumentView.Unbind can call Detach unconditionally.
            if (root == null || !s_Roots.Remove(root))
            {
                return;
            }

            // Each Unregister mirrors an Attach registration, with the same delegate and the same
            // TrickleDown phase.
            root.UnregisterCallback(s_PointerDown, TrickleDown.TrickleDown);
            root.UnregisterCallback(s_PointerUp, TrickleDown.TrickleDown);
            root.UnregisterCallback(s_MouseDown, TrickleDown.TrickleDown);
            root.UnregisterCallback(s_MouseUp, TrickleDown.TrickleDown);
            root.UnregisterCallback(s_Click, TrickleDown.TrickleDown);
            root.UnregisterCallback(s_Wheel, TrickleDown.TrickleDown);
            root.UnregisterCallback(s_Submit, TrickleDown.TrickleDown);
            root.UnregisterCallback(s_Move, TrickleDown.TrickleDown);
            root.UnregisterCallback(s_Cancel, TrickleDown.TrickleDown);
            root.UnregisterCallback(s_KeyDown, TrickleDown.TrickleDown);
        }

        public static bool IsAttached(VisualElement root)
        {
            // This reports only the set's membership, which Attach and Detach keep in step with
            // the registrations.
            return root != null && s_Roots.Contains(root);
        }

        // Play sessions may skip domain reload, so the roots, once-flags and counters are reset here.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_Roots.Clear();
            s_LoggedOn = false;
            s_LoggedPointer = false;
            s_LoggedNavigation = false;
            s_LoggedKey = false;
            PointerDrops = 0;
            NavigationDrops = 0;
            KeyDrops = 0;
        }

        private static void OnPointerDown(PointerDownEvent evt) => DropPointer(evt);
        private static void OnPointerUp(PointerUpEvent evt) => DropPointer(evt);
        private static void OnMouseDown(MouseDownEvent evt) => DropPointer(evt);
        private static void OnMouseUp(MouseUpEvent evt) => DropPointer(evt);
        private static void OnClick(ClickEvent evt) => DropPointer(evt);
        private static void OnWheel(WheelEvent evt) => DropPointer(evt);
        private static void OnSubmit(NavigationSubmitEvent evt) => DropNavigation(evt);
        private static void OnMove(NavigationMoveEvent evt) => DropNavigation(evt);
        private static void OnCancel(NavigationCancelEvent evt) => DropNavigation(evt);

        /// <summary>
        /// KeyDownEvent is the only key event registered, so this is the only handler that adds to
        /// KeyDrops.
        /// </summary>
        private static void OnKeyDown(KeyDownEvent evt)
        {
            // StopImmediatePropagation also skips any other callbacks on the root itself, not just
            // the elements further along the path.
            evt.StopImmediatePropagation();
            KeyDrops++;
            if (!s_LoggedKey)
            {
                s_LoggedKey = true;
                GqLog.Info(LogCategory, DroppedKeyLine);
            }
        }

        /// <summary>
        /// Only the type differs between the six pointer-kind callbacks, so they all funnel into
        /// this one body.
        /// </summary>
        private static void DropPointer(EventBase evt)
        {
            evt.StopImmediatePropagation();
            PointerDrops++;
            if (!s_LoggedPointer)
            {
                s_LoggedPointer = true;
                GqLog.Info(LogCategory, DroppedPointerLine);
            }
        }

        /// <summary>
        /// Submit, move and cancel navigation events land here, sharing one counter and one
        /// once-flag.
        /// </summary>
        private static void DropNavigation(EventBase evt)
        {
            evt.StopImmediatePropagation();
            NavigationDrops++;
            if (!s_LoggedNavigation)
            {
                s_LoggedNavigation = true;
                GqLog.Info(LogCategory, DroppedNavigationLine);
            }
        }
    }
}
