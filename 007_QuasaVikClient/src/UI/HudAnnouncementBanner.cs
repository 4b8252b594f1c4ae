using System.Collections.Generic;
using QuasaVik.Client.Audio;
using QuasaVik.Gameplay.Match;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The match-announcement banner. It keeps one FIFO queue for the whole banner and shortens
    /// the display time while announcements are backlogged.
    /// </summary>
    public sealed class HudAnnouncementBanner
    {
        /// <summary>Seconds an announcement holds when nothing else is waiting.</summary>
        public const float HoldSeconds = 4f;

        /// <summary>Floor when announcements are piling up.</summary>
        public const float MinSecondsWhenQueued = 1.5f;

        /// <summary>Hard cap; an overflow drops the oldest queued banner, never the one on screen.</summary>
        public const int MaxQueued = 4;

        private const string HiddenClass = "hud-announcement--hidden";
        private const string GoldClass = "hud-announcement--gold";
        private const string DangerClass = "hud-announcement--danger";

        private readonly Queue<Announcement> m_Queue = new Queue<Announcement>();
        private Label m_Label;
        private bool m_Showing;
        private float m_ShownAt;
        private bool m_Preempt;
        private AnnouncementType m_CurrentType;

        /// <summary>Attaches to the banner label; null detaches.</summary>
        public void Bind(Label label)
        {
            m_Label = label;
            m_Showing = false;
            if (m_Label != null)
            {
                m_Label.pickingMode = PickingMode.Ignore;
                m_Label.AddToClassList(HiddenClass);
            }
        }

        /// <summary>
        /// Queues an announcement. A priority announcement drops every waiting non-priority one
        /// and cuts short a non-priority banner on screen.
        /// </summary>
        public void Enqueue(Announcement announcement)
        {
            if (IsPriority(announcement.type))
            {
                // Only the entries waiting at entry are cycled; each is dequeued once and
                // re-enqueued only if it is a priority one, so priority entries keep their order
                // and the rest are dropped.
                int waiting = m_Queue.Count;
                for (int i = 0; i < waiting; i++)
                {
                    Announcement queued = m_Queue.Dequeue();
                    if (IsPriority(queued.type))
                    {
                        m_Queue.Enqueue(queued);
                    }
                }

                // Only cuts short a non-priority banner; a priority banner on screen keeps its
                // normal hold even when another priority one arrives.
                m_Preempt = m_Showing && !IsPriority(m_CurrentType);
            }

            // Runs after the priority purge, so the purge can free room first. Makes room by
            // dropping the oldest waiting entry, which may itself be a priority one; the banner on
            // screen is not in the queue and is never dropped here.
            while (m_Queue.Count >= MaxQueued)
            {
                m_Queue.Dequeue();
            }

            m_Queue.Enqueue(announcement);
        }

        /// <summary>Drops every queued announcement and hides the banner.</summary>
        public void Clear()
        {
            m_Queue.Clear();
            Hide();
        }

        public void Tick(float now)
        {
            if (m_Label == null)
            {
                return;
            }

            if (m_Showing)
            {
                // Hold is re-evaluated every tick, so a banner already past 1.5 s leaves as soon
                // as something is queued behind it, e.g. one shown for 2 s goes at once when a new
                // entry arrives.
                float elapsed = now - m_ShownAt;
                // A preempted banner gets zero hold and is replaced on this same tick.
                float hold = m_Preempt
                    ? 0f
                    : m_Queue.Count > 0
                        ? MinSecondsWhenQueued
                        : HoldSeconds;
                if (elapsed < hold)
                {
                    return;
                }

                Hide();
            }

            // Runs straight after Hide, so the next banner shows on the same tick with no blank
            // frame between them.
            if (m_Queue.Count > 0)
            {
                Show(m_Queue.Dequeue(), now);
            }
        }

        private void Show(Announcement announcement, float now)
        {
            // Clearing the preempt flag here means it only ever applies to the banner that was on
            // screen when the priority entry arrived.
            m_Showing = true;
            m_Preempt = false;
            m_CurrentType = announcement.type;
            m_ShownAt = now;

            m_Label.text = announcement.text.ToString();
            m_Label.EnableInClassList(GoldClass, IsGold(announcement.type));
            m_Label.EnableInClassList(DangerClass, IsDanger(announcement.type));
            m_Label.RemoveFromClassList(HiddenClass);

            // Danger types play the warning sound; priority types play louder.
            // Elimination is both, so it plays the warning at the higher volume.
            GameAudio.Play(
                IsDanger(announcement.type) ? GameSound.Warning : GameSound.Announcement,
                IsPriority(announcement.type) ? 0.82f : 0.58f);
        }

        private void Hide()
        {
            m_Showing = false;
            m_Preempt = false;
            // Null-conditional because Clear can run before Bind or after a null Bind.
            m_Label?.AddToClassList(HiddenClass);
        }

        private static bool IsPriority(AnnouncementType type)
            => type == AnnouncementType.ChestRefill
               || type == AnnouncementType.PhaseChange
               || type == AnnouncementType.Deathmatch
               || type == AnnouncementType.Elimination
               || type == AnnouncementType.MatchEnd;

        private static bool IsGold(AnnouncementType type)
            => type == AnnouncementType.ChestRefill
               || type == AnnouncementType.PhaseChange
               || type == AnnouncementType.Deathmatch
               || type == AnnouncementType.MatchEnd;

        private static bool IsDanger(AnnouncementType type)
            => type == AnnouncementType.Elimination
               || type == AnnouncementType.ChestRefillWarning;
    }
}
