using System;
using QuasaVik.Core;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;

namespace QuasaVik.Client.Bots
{
    /// <summary>
    /// Deliberate-misbehaviour check bot. After it has spawned and the match is live it fires a
    /// burst of invalid open requests at its own body and stops, logging the start and the end
    /// of the burst.
    /// </summary>
    public sealed class BotMisbehavior
    {
        /// <summary>The only kind this bot supports. Listed so the CLI rejects anything else.</summary>
        public const string InvalidRequestKind = "invalid_request";

        /// <summary>How many open requests to fire in total.</summary>
        public const int Burst = 10;

        /// <summary>How fast to fire after the first request, which goes out immediately.</summary>
        public const float PerSecond = 4f;

        private enum Stage : byte
        {
            WaitingForUnfreeze,
            Sending,
            Done,
        }

        private const string CheatLogCategory = "Cheat";

        private Stage m_Stage;
        private float m_StartedAt;
        private int m_Sent;
        private ulong m_TargetId;

        public bool IsDone => m_Stage == Stage.Done;
        public int Sent => m_Sent;

        /// <summary>
        /// Whether a profile is the misbehaviour check bot. Development-gated alongside bot mode:
        /// there is no release path that should be able to be pressed into spamming the server.
        /// </summary>
        public static bool IsRequested(LaunchArguments args, bool developmentProcess)
        {
            // All four conditions must hold, so a null argument set or a release process never
            // runs the burst, whatever misbehaviours are listed.
            return developmentProcess && args != null && args.IsBot && IsListed(args.Misbehaviours);
        }

        /// <summary>
        /// Whether <see cref="InvalidRequestKind"/> is among the requested misbehaviours, compared
        /// case-insensitively.
        /// </summary>
        public static bool IsListed(System.Collections.Generic.IReadOnlyList<string> kinds)
        {
            // No list means nothing was requested; a null entry inside the list simply fails to
            // match.
            if (kinds == null)
            {
                return false;
            }

            for (int i = 0; i < kinds.Count; i++)
            {
                if (string.Equals(kinds[i], InvalidRequestKind, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// How many of the burst should have been sent by <paramref name="elapsed"/> seconds in:
        /// immediately, then one per <c>1 / PerSecond</c>. Pure so the schedule is testable without
        /// a match; negative time is nothing yet, and the count is clamped into the burst.
        /// </summary>
        public static int DueCount(float elapsed)
        {
            // NaN fails every comparison, so it is caught explicitly here; without it the cast
            // below would turn it into an arbitrary count.
            if (float.IsNaN(elapsed) || elapsed < 0f)
            {
                return 0;
            }

            // The +1 makes the first request due at zero seconds. Example: at 4 per second,
            // elapsed 0.6 s gives floor(2.4) + 1 = 3 due.
            double due = Math.Floor(elapsed * (double)PerSecond) + 1.0;
            // The clamp is taken in double before the cast, so a huge elapsed value never
            // overflows the int.
            return due >= Burst ? Burst : (int)due;
        }

        public void Update(float now)
        {
            // Once Done, the bot never sends again; nothing moves the stage back.
            if (m_Stage == Stage.Done)
            {
                return;
            }

            PlayerInventory inventory = PlayerInventory.Local;

            if (m_Stage == Stage.WaitingForUnfreeze)
            {
                PlayerAvatar avatar = PlayerAvatar.Local;
                MatchControllerBase match = MatchControllerBase.Active;
                // The burst waits until the local avatar is spawned and alive and a spawned match
                // is running with movement unfrozen. Until then it retries every frame without
                // changing state.
                if (inventory == null || avatar == null || !avatar.IsSpawned || !avatar.IsAlive.Value
                    || match == null || !match.IsSpawned || !match.IsMatchRunning || match.IsMovementFrozen)
                {
                    return;
                }

                m_Stage = Stage.Sending;
                m_StartedAt = now;
                m_Sent = 0;
                // The target is captured once, so every request in the burst goes at the same body
                // even if the local avatar changes later.
                m_TargetId = avatar.NetworkObjectId;
                // The start line is logged exactly once, on the transition into Sending.
                GqLog.Info(CheatLogCategory, "invalid_request start sent=0");
            }

            if (inventory == null)
            {
                // The inventory is gone — the round ended under us. Nothing left to send into.
                End();
                return;
            }

            // Time is measured from the unfreeze frame, so the first call after the transition
            // already owes one request.
            int due = DueCount(now - m_StartedAt);
            // A long frame sends every overdue request at once, so the total stays on schedule
            // rather than on frame rate.
            while (m_Sent < due)
            {
                inventory.RequestOpenRaw(m_TargetId);
                m_Sent++;
            }

            // End runs in the same frame as the last send, so the end line reports exactly Burst.
            if (m_Sent >= Burst)
            {
                End();
            }
        }

        /// <summary>
        /// Every path to Done goes through here, so the end line is always logged with the final
        /// count.
        /// </summary>
        private void End()
        {
            m_Stage = Stage.Done;
            GqLog.Info(
                CheatLogCategory,
                "invalid_request end sent=" + m_Sent.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
