using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Drag-and-drop item moves across the player's inventory panel and an open storage
    /// container panel, all on one UI Toolkit tree. Every slot element in the tree is a drag
    /// source; three gestures are handled here and nowhere else:
    /// <list type="bullet">
    ///   <item>Plain drag — press, move more than <see cref="StartThresholdPixels"/>, release.
    ///         <see cref="Dropped"/> fires with the source and the target slot; the owner
    ///         decides what the move means and whether it is valid.</item>
    ///   <item>Shift-click — <see cref="ShiftClicked"/>.</item>
    ///   <item>Right click — <see cref="RightClicked"/>.</item>
    /// </list>
    /// </summary>
    /// <remarks>
    /// Deliberately NOT built on an element-level drag manipulator: a slot cannot be moved. The
    /// controller pairs pointer capture (<c>CapturePointer</c> on press → every move/up arrives on
    /// the root regardless of what is under the cursor) with <c>panel.Pick</c> for the
    /// drop-target hit test and a shared ghost element for feedback.
    /// One instance serves both panels: the controller keeps nothing per slot, so nothing here
    /// can go stale when the container opens or closes.
    /// </remarks>
    public sealed class InventoryDragController
    {
        /// <summary>How far the pointer must travel before a pressed slot becomes a drag.</summary>
        public const float StartThresholdPixels = 4f;

        public const string GhostLetterUssClassName = "drag-ghost__letter";

        private int m_PointerId = -1;
        private VisualElement m_Root;
        private VisualElement m_Ghost;
        private Label m_GhostLetter;
        private VisualElement m_InventoryPanel;
        private VisualElement m_ContainerPanel;
        private InventorySlotElement m_Pressed;
        private InventorySlotElement m_Hovered;
        private Vector2 m_PressPosition;

        public bool IsDragging { get; private set; }

        /// <summary>The slot the drag started on; null while not dragging.</summary>
        public InventorySlotElement Source => IsDragging ? m_Pressed : null;

        /// <summary>
        /// Which slots may start a drag; when unset every slot can.
        /// </summary>
        public System.Func<InventorySlotElement, bool> CanDrag { get; set; }

        /// <summary>
        /// Which hovered slots get the drop-target highlight for the dragged source; when unset
        /// none do. The owner also receives the source, so it can decide per item.
        /// </summary>
        public System.Func<InventorySlotElement, InventorySlotElement, bool> IsDropTarget { get; set; }

        /// <summary>
        /// A completed plain drag: the source, the slot released over (null when that is the
        /// source itself or no slot), whether the release was outside both panels, and whether
        /// Ctrl (Cmd on macOS) was held at release.
        /// </summary>
        public event System.Action<InventorySlotElement, InventorySlotElement, bool /*outside*/, bool /*ctrl*/> Dropped;

        /// <summary>
        /// A shift left-click on a slot.
        /// </summary>
        public event System.Action<InventorySlotElement> ShiftClicked;

        /// <summary>
        /// A right click on a slot, reported at press.
        /// </summary>
        public event System.Action<InventorySlotElement> RightClicked;

        /// <summary>
        /// Wires the controller to <paramref name="root"/> (the panel's UI root). Call once when
        /// the UI is built.
        /// </summary>
        public void Attach(VisualElement root)
        {
            // Dropping any previous root first means a second Attach never leaves handlers
            // registered twice or on an old tree.
            Detach();
            if (root == null) return;
            m_Root = root;
            m_Ghost = root.Q<VisualElement>("drag-ghost");
            m_GhostLetter = m_Ghost?.Q<Label>(null, GhostLetterUssClassName);
            m_InventoryPanel = root.Q<VisualElement>("inventory-panel");
            m_ContainerPanel = root.Q<VisualElement>("container-panel");
            if (m_Ghost != null)
            {
                // The ghost sits on top of the panels; it must never swallow the drop.
                m_Ghost.pickingMode = PickingMode.Ignore;
                m_Ghost.Query<VisualElement>().ForEach(ve => ve.pickingMode = PickingMode.Ignore);
                UiElements.SetVisible(m_Ghost, false);
            }
            root.RegisterCallback<PointerDownEvent>(OnPointerDown);
            root.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            root.RegisterCallback<PointerUpEvent>(OnPointerUp);
            root.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        /// <summary>Unwires from the root; safe to call repeatedly.</summary>
        public void Detach()
        {
            Cancel();
            if (m_Root == null) return;
            m_Root.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            m_Root.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
            m_Root.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            m_Root.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            m_Root = null;
            m_Ghost = null;
            m_GhostLetter = null;
            m_InventoryPanel = null;
            m_ContainerPanel = null;
        }

        /// <summary>
        /// Abandons any press or drag in progress without firing events: hides the ghost, clears
        /// the hover highlight, releases the pointer.
        /// </summary>
        public void Cancel()
        {
            // The id is read before it is reset so the capture can still be released after the
            // state says no gesture is active.
            var pointerId = m_PointerId;
            m_PointerId = -1;
            m_Pressed = null;
            SetHovered(null);
            IsDragging = false;
            UiElements.SetVisible(m_Ghost, false);
            // Capture may already be gone (for example after a capture-out), so release only what
            // the root still holds.
            if (pointerId >= 0 && m_Root != null && m_Root.HasPointerCapture(pointerId))
                m_Root.ReleasePointer(pointerId);
        }

        /// <summary>Walks up from an element to its enclosing <see cref="InventorySlotElement"/>.</summary>
        public static InventorySlotElement SlotOf(VisualElement element)
        {
            for (var ve = element; ve != null; ve = ve.parent)
                if (ve is InventorySlotElement slot) return slot;
            return null;
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            // A second pointer pressing during a gesture is ignored; m_PointerId stays -1 whenever
            // no press is being tracked.
            if (m_PointerId >= 0) return; // One gesture at a time.
            var slot = SlotOf(evt.target as VisualElement);
            if (slot == null) return;
            // Right click is reported at press and never starts a press state, so no pointer-up
            // handling follows it.
            if (evt.button == (int)MouseButton.RightMouse)
            {
                RightClicked?.Invoke(slot);
                evt.StopPropagation();
                return;
            }
            if (evt.button != (int)MouseButton.LeftMouse) return;
            // Left presses on a slot stop here, even when CanDrag refuses them below, so nothing
            // beneath reacts to the press.
            evt.StopPropagation();
            if (evt.shiftKey)
            {
                ShiftClicked?.Invoke(slot);
                return;
            }
            // A refused slot leaves no press state behind, so the later move and up events are
            // ignored.
            if (CanDrag != null && !CanDrag(slot)) return;
            m_Pressed = slot;
            m_PressPosition = evt.position;
            m_PointerId = evt.pointerId;
            // Capturing on the root routes every later move and up for this pointer to the root,
            // even when the cursor leaves the slot.
            m_Root.CapturePointer(evt.pointerId);
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            // Moves without a press, or from another pointer, are ignored; this also covers plain
            // hovering.
            if (m_Pressed == null || evt.pointerId != m_PointerId) return;
            var cursorPanelPos = (Vector2)evt.position;
            if (!IsDragging)
            {
                // Squared lengths avoid a square root: with a threshold of 4 the press becomes a
                // drag once the squared distance reaches 16, so a 3 by 3 move (18) starts it but 2
                // by 3 (13) does not.
                if ((cursorPanelPos - m_PressPosition).sqrMagnitude
                    < StartThresholdPixels * StartThresholdPixels)
                    return;
                BeginDrag();
            }
            MoveGhost(cursorPanelPos);
            // Pick skips the ghost because it ignores picking, so the slot under the cursor is
            // found, not the ghost.
            var hovered = SlotOf(m_Root.panel?.Pick(cursorPanelPos));
            // The source never highlights itself, and with no IsDropTarget set no slot is
            // highlighted.
            SetHovered(hovered != null && hovered != m_Pressed && IsDropTarget != null && IsDropTarget(m_Pressed, hovered)
                ? hovered
                : null);
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (m_Pressed == null || evt.pointerId != m_PointerId) return;
            // Only the left button ends a press, so releasing another button mid-drag keeps the
            // drag alive.
            if (evt.button != (int)MouseButton.LeftMouse) return;
            // Everything needed for the event is copied out before Cancel wipes the press state.
            var source = m_Pressed;
            var wasDragging = IsDragging;
            var drop = wasDragging ? m_Root.panel?.Pick((Vector2)evt.position) : null;
            var ctrl = evt.ctrlKey || evt.commandKey;
            // State is cleared before Dropped fires, so a handler can start a new gesture or call
            // Cancel without meeting stale state.
            Cancel();
            // A press that never passed the threshold ends quietly, without firing any event.
            if (wasDragging)
            {
                var target = SlotOf(drop);
                // Releasing on the source reports a null target, as does a release over no slot;
                // outside is true when neither panel contains the drop point.
                Dropped?.Invoke(source, target != source ? target : null, !IsInsidePanels(drop), ctrl);
            }
            evt.StopPropagation();
        }

        private void OnCaptureOut(PointerCaptureOutEvent evt)
        {
            // Losing capture (for example when another element takes it) abandons the gesture
            // without a drop.
            if (m_PointerId >= 0) Cancel();
        }

        private void BeginDrag()
        {
            IsDragging = true;
            if (m_Ghost != null)
            {
                m_Pressed.CopyIconTo(m_Ghost, m_GhostLetter);
                UiElements.SetVisible(m_Ghost, true);
                // Bringing it to front keeps the ghost drawn above both panels for the whole drag.
                m_Ghost.BringToFront();
            }
        }

        private void MoveGhost(Vector2 panelPosition)
        {
            if (m_Ghost == null) return;
            var parent = m_Ghost.hierarchy.parent;
            // Pointer positions are in panel space; style left and top are relative to the ghost's
            // parent, so the position is converted first.
            var local = parent != null ? parent.WorldToLocal(panelPosition) : panelPosition;
            var size = m_Ghost.layout.size;
            // Layout size is NaN before the first layout pass; the ghost is then placed by its
            // corner instead of centred. A 40 by 40 ghost at cursor (100, 60) gets left 80, top
            // 40.
            var half = new Vector2(float.IsNaN(size.x) ? 0f : size.x * 0.5f,
                                   float.IsNaN(size.y) ? 0f : size.y * 0.5f);
            m_Ghost.style.left = local.x - half.x;
            m_Ghost.style.top = local.y - half.y;
        }

        private void SetHovered(InventorySlotElement slot)
        {
            // Only the slot whose state changes is touched, so repeated moves over one slot cost
            // nothing.
            if (slot == m_Hovered) return;
            m_Hovered?.SetDropTarget(false);
            m_Hovered = slot;
            m_Hovered?.SetDropTarget(true);
        }

        /// <summary>
        /// Is the element (or an ancestor) the inventory panel or the container panel while it is
        /// displayed?
        /// </summary>
        private bool IsInsidePanels(VisualElement element)
        {
            for (var ve = element; ve != null; ve = ve.parent)
            {
                // A hidden container panel does not count, so a release where it would be is
                // reported as outside.
                if (ve == m_InventoryPanel
                    || (ve == m_ContainerPanel && ve.resolvedStyle.display != DisplayStyle.None))
                    return true;
            }
            return false;
        }
    }
}
