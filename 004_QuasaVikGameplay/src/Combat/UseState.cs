using QuasaVik.Core.Combat;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>Client item-use hold and release tracking. No Unity or Netcode references.</summary>
    public struct UseState
    {
        public const float MinConsumeSeconds = 0.25f;

        public UseAction Action { get; private set; }
        public int Slot { get; private set; }
        public ushort ItemId { get; private set; }
        public float HeldSeconds { get; private set; }
        public bool IsBlocking => Action == UseAction.Block;

        private bool m_Held;
        private bool m_HoldShot;
        private bool m_HasRelease;
        private UseAction m_ReleaseAction;
        private int m_ReleaseSlot;
        private ushort m_ReleaseItemId;
        private float m_ReleaseSeconds;
        private double m_ReleaseTime;

        public UseEvent Step(bool useHeld, float dt, int slot, ushort itemId, UseAction action, float consumeSeconds, double now)
        {
            // Negative, NaN or infinite frame times add nothing to the hold.
            float step = dt > 0f && !float.IsInfinity(dt) ? dt : 0f;
            if (useHeld && action != UseAction.None)
            {
                // Changing slot, item or action while held restarts the hold from zero.
                if (!m_Held || slot != Slot || itemId != ItemId || action != Action)
                {
                    m_Held = true;
                    m_HoldShot = false;
                    Action = action;
                    Slot = slot;
                    ItemId = itemId;
                    HeldSeconds = 0f;
                }
                HeldSeconds += step;
                if (Action == UseAction.Eat && UseRules.EatComplete(HeldSeconds, EffectiveConsumeSeconds(consumeSeconds)))
                {
                    // The timer resets after each completed eat, so holding continuously eats
                    // again after another full duration.
                    HeldSeconds = 0f;
                    return UseEvent.EatComplete;
                }
                return UseEvent.None;
            }

            if (m_Held)
            {
                bool ranged = Action == UseAction.Draw || Action == UseAction.Load;
                // A release is recorded only for a draw or load (bow, throwable, crossbow) and only
                // when the same item is still selected; switching items cancels the shot.
                if (!useHeld && ranged && !m_HoldShot && slot == Slot && itemId == ItemId)
                {
                    m_HasRelease = true;
                    m_ReleaseAction = Action;
                    m_ReleaseSlot = Slot;
                    m_ReleaseItemId = ItemId;
                    m_ReleaseSeconds = HeldSeconds;
                    m_ReleaseTime = now;
                }
                EndHold();
            }
            return UseEvent.None;
        }

        /// <summary>
        /// Takes the shot of a draw on this slot and item: the stored release when it is no older
        /// than the window (it is cleared either way), else a ranged hold still running, which is
        /// shot once so its later release stores nothing.
        /// </summary>
        public bool TryTakeShot(int slot, ushort itemId, double now, double window, out UseAction action, out float heldSeconds)
        {
            if (m_HasRelease)
            {
                m_HasRelease = false;
                double age = now - m_ReleaseTime;
                if (m_ReleaseSlot == slot && m_ReleaseItemId == itemId && age >= 0.0 && age <= window)
                {
                    action = m_ReleaseAction;
                    heldSeconds = m_ReleaseSeconds;
                    return true;
                }
            }

            if (m_Held && !m_HoldShot && (Action == UseAction.Draw || Action == UseAction.Load)
                && slot == Slot && itemId == ItemId)
            {
                m_HoldShot = true;
                action = Action;
                heldSeconds = HeldSeconds;
                return true;
            }

            action = UseAction.None;
            heldSeconds = 0f;
            return false;
        }

        public void Reset()
        {
            EndHold();
            // Reset also drops a pending release, which EndHold alone keeps.
            m_HasRelease = false;
        }

        /// <summary>Falls back to the minimum when the value is invalid or too short.</summary>
        public static float EffectiveConsumeSeconds(float consumeSeconds)
        {
            return float.IsNaN(consumeSeconds) || consumeSeconds < MinConsumeSeconds
                ? MinConsumeSeconds
                : consumeSeconds;
        }

        private void EndHold()
        {
            m_Held = false;
            m_HoldShot = false;
            Action = UseAction.None;
            HeldSeconds = 0f;
        }
    }
}
