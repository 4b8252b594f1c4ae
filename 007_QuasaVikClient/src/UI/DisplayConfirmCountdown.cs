using UnityEngine;

namespace QuasaVik.Client.UI
{
    /// <summary>The display-confirmation countdown: after a mode/resolution change is applied, the
    /// options UI counts down <see cref="ConfirmSeconds"/> and asks for a confirmation before keeping
    /// it; on expiry the caller reverts the change. A plain fixed timer: once begun, the deadline
    /// only moves on another <see cref="Begin"/>.</summary>
    public sealed class DisplayConfirmCountdown
    {
        /// <summary>The confirm window.</summary>
        public const float ConfirmSeconds = 10f;

        /// <summary>
        /// NaN marks "no window", so IsPending needs no separate flag.
        /// </summary>
        private float m_Deadline = float.NaN;

        /// <summary>True while counting down — the prompt (and its keep/revert buttons) is shown.</summary>
        public bool IsPending => !float.IsNaN(m_Deadline);

        /// <summary>Starts (or restarts) the window, ending at <c>now + ConfirmSeconds</c> on the
        /// caller's clock.</summary>
        public void Begin(float now) => m_Deadline = now + ConfirmSeconds;

        /// <summary>Ends the window (the change was confirmed or otherwise dismissed).</summary>
        public void Clear() => m_Deadline = float.NaN;

        /// <summary>Whole seconds left for the prompt text, ≥ 0; 0 when not pending.</summary>
        public int SecondsLeft(float now) => IsPending ? Mathf.Max(0, Mathf.CeilToInt(m_Deadline - now)) : 0;

        /// <summary>Whether the window has run out and the client should revert. False when not pending
        /// (nothing to revert), so callers can poll this from an unconditional update.</summary>
        public bool IsExpired(float now) => IsPending && now >= m_Deadline;
    }
}
