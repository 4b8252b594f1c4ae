using QuasaVik.Contracts.Api;

namespace QuasaVik.Online
{
    /// <summary>
    /// The match-end "Play Again" escape hatch, made into a pure value so the rule the whole feature balances on — it never posts a
    /// destination that is not the match you just played — and the one re-post it permits are both provable without a socket, a
    /// scene or an `await`. The owner holds what MUST survive a finish/hub round-trip — this armed request and the one-shot
    /// failure string — and ticks the plan, which may POST it once, then Idle.
    /// </summary>
    public sealed class PlayAgainPlan
    {
        /// <summary>How long the offer stays armed before it lapses on its own.</summary>
        public const float TimeoutSeconds = 30f;
        /// <summary>
        /// Back-off after the one `member_not_ready`/`in_match` answer, which resolves as soon as the finished match concludes, so one
        /// bounded re-post after this delay rides that out; any other outcome lapses.
        /// </summary>
        public const float InMatchRetrySeconds = 3f;
        /// <summary>The most the plan ever POSTs: the offer, and its single in-match retry.</summary>
        public const int MaxPosts = 2;

        /// <summary>
        /// `leaderOrSolo` is the prediction only — the server's queue gate decides: a follower never offers. The last queue request's
        /// `"{mode}/{variant}"` must match the id of the match just played, so the offer never points anywhere else.
        /// </summary>
        public static bool CanOffer(QueueRequest last, string lastMatchQueueId, bool leaderOrSolo)
        {
            if (!leaderOrSolo || last == null || string.IsNullOrEmpty(lastMatchQueueId))
            {
                return false;
            }

            string mode = last.Mode;
            string variant = last.Variant;
            // `"{mode}/{variant}"` built in place — a string.Concat here would allocate per poll while the hub idles.
            return !string.IsNullOrEmpty(mode)
                && !string.IsNullOrEmpty(variant)
                && lastMatchQueueId.Length == mode.Length + 1 + variant.Length
                && string.CompareOrdinal(lastMatchQueueId, 0, mode, 0, mode.Length) == 0
                && lastMatchQueueId[mode.Length] == '/'
                && string.CompareOrdinal(lastMatchQueueId, mode.Length + 1, variant, 0, variant.Length) == 0;
        }

        bool m_Armed;
        QueueRequest m_Request;
        string m_FailureCode;
        float m_ArmedAt;
        float m_NextPostAt;
        int m_Posts;
        bool m_AwaitingAnswer;

        public bool IsArmed => m_Armed;
        /// <summary>
        /// A disarmed plan always exposes null, because Finish drops the copy.
        /// </summary>
        public QueueRequest Request => m_Armed ? m_Request : null;
        public string FailureCode => m_FailureCode;

        /// <summary>Arm at a match's end, or re-arm as a repeat click converts a "Retry" notice into "Play Again" on the same match.</summary>
        public bool Arm(QueueRequest last, float now)
        {
            if (last == null)
            {
                return false;
            }
            // A copy, not the caller's object: holding the reference would silently repoint the offer at a different match the
            // minute the player queued elsewhere.
            m_Request = new QueueRequest
            {
                Mode = last.Mode,
                Variant = last.Variant,
                Region = last.Region,
                BotCount = last.BotCount,
                BotDifficulty = last.BotDifficulty
            };
            m_Armed = true;
            // A re-arm clears the previous failure, so a stale "Retry" notice does not survive a
            // fresh offer.
            m_FailureCode = null;
            m_ArmedAt = now;
            // Setting the next post time to now lets the first Tick in the hub post at once. Only
            // the in-match retry pushes it back.
            m_NextPostAt = now;
            m_Posts = 0;
            m_AwaitingAnswer = false;
            return true;
        }

        /// <summary>
        /// At most one POST a tick while armed, or report the offer Expired at its 30 s timeout. Idle while the request is in flight, or while awaiting the
        /// caller's outcome of a posted request.
        /// </summary>
        public PlayAgainStep Tick(float now, bool inHub, bool idle, bool inFlight)
        {
            if (!m_Armed || inFlight || m_AwaitingAnswer)
            {
                return PlayAgainStep.None;
            }
            // The timeout is checked before the hub and idle gates, so an armed offer lapses even
            // while the player is away from the hub. It is not checked while a post is in flight
            // or awaiting its answer.
            if (now - m_ArmedAt >= TimeoutSeconds)
            {
                Finish();
                return PlayAgainStep.Expired;
            }
            if (!inHub || !idle || now < m_NextPostAt || m_Posts >= MaxPosts)
            {
                return PlayAgainStep.None;
            }
            // The counter rises when the Queue step is issued, not when it succeeds. The retry
            // after the second post is therefore refused in OnAnswer.
            m_Posts++;
            // The caller MUST answer every Queue with OnAnswer — its flag is what stops the next tick from posting again, and a higher frame rate must not
            // buy a third POST.
            m_AwaitingAnswer = true;
            return PlayAgainStep.Queue;
        }

        /// <summary>The caller's outcome of the request this plan asked for; a late duplicate after Done/Failed is ignored.</summary>
        public PlayAgainStep OnAnswer(bool ok, string code, string reason, float now)
        {
            // A second answer, or one after Cancel or Finish, is ignored here.
            if (!m_Armed || !m_AwaitingAnswer)
            {
                return PlayAgainStep.None;
            }
            m_AwaitingAnswer = false;
            if (ok)
            {
                Finish();
                return PlayAgainStep.Done;
            }
            // The retry is allowed only while the post count is below MaxPosts. An in_match answer
            // to the second post falls through to Failed.
            if (code == "member_not_ready" && reason == "in_match" && m_Posts < MaxPosts)
            {
                // The match has not yet declared an outcome — it concludes moments from now.
                m_NextPostAt = now + InMatchRetrySeconds;
                return PlayAgainStep.None;
            }
            Finish();
            // This is set after Finish, which leaves the failure code alone. Only Arm and Cancel
            // clear it, so it stays readable until then.
            m_FailureCode = string.IsNullOrEmpty(code) ? "unknown" : code;
            return PlayAgainStep.Failed;
        }

        /// <summary>Drop the offer without reporting an outcome — the player left the hub, or disconnected.</summary>
        public void Cancel()
        {
            Finish();
            m_FailureCode = null;
        }

        void Finish()
        {
            m_Armed = false;
            m_Request = null;
            m_AwaitingAnswer = false;
        }
    }
}
