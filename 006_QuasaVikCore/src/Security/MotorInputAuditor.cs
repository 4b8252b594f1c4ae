using System;
using System.Collections.Generic;
using QuasaVik.Core.Config;

namespace QuasaVik.Core.Security
{
    /// <summary>
    /// Windowed policy checks for client-authored movement commands.
    ///
    /// Budgets are counts per window at a 30 Hz reference rate, scaled by the observed
    /// server tick rate. No check is per packet.
    /// </summary>
    [Serializable]
    public sealed class MotorAuditThresholds
    {
        public const int ReferenceTickRate = 30;

        /// <summary>Commands dated past the clock ceiling, per 30-Hz window.</summary>
        public int tooFarAheadPerWindow = 8;
        /// <summary>
        /// Usable commands that missed their target tick, per window. Separate from the
        /// far-ahead budget on purpose.
        /// </summary>
        public int discardedPerWindow = 10;
        public int wrongEpochPerWindow = 15;
        public int burstTicksPerWindow = 3;
        public float starvedForcedFraction = 0.5f;
        public int starvedWindowsInRow = 3;
        public float epochGraceSeconds = 2f;

        public void Validate()
        {
            if (tooFarAheadPerWindow < 0) tooFarAheadPerWindow = 8;
            if (discardedPerWindow < 0) discardedPerWindow = 10;
            if (wrongEpochPerWindow < 0) wrongEpochPerWindow = 15;
            if (burstTicksPerWindow < 0) burstTicksPerWindow = 3;
            if (float.IsNaN(starvedForcedFraction) || starvedForcedFraction <= 0f) starvedForcedFraction = 0.5f;
            if (starvedForcedFraction > 1f) starvedForcedFraction = 1f;
            if (starvedWindowsInRow < 1) starvedWindowsInRow = 1;
            // A negative or non-finite grace falls back to the default.
            if (float.IsNaN(epochGraceSeconds) || float.IsInfinity(epochGraceSeconds) || epochGraceSeconds < 0f)
                epochGraceSeconds = 2f;
        }

        /// <summary>Grace window in ticks at the observed server rate.</summary>
        public int EpochGraceTicks(int tickRate)
        {
            // A grace of zero gives zero ticks without calling the conversion.
            return !(epochGraceSeconds > 0f) ? 0 : TickMath.Ticks(epochGraceSeconds, tickRate);
        }
    }

    public sealed class MotorInputAuditor
    {
        const string MalformedDetail = "channel=MotorInput reason=command";

        readonly MotorAuditThresholds _t;
        readonly int _tickRate;
        int _starvedStreak;

        public MotorInputAuditor(MotorAuditThresholds t, int tickRate = MotorAuditThresholds.ReferenceTickRate)
        {
            _t = t ?? new MotorAuditThresholds();
            // A tick rate of at least 1 keeps limits non-negative and non-degenerate.
            _tickRate = Math.Max(1, tickRate);
        }

        /// <summary>
        /// A per-window count at the 30-Hz reference rate, scaled to the observed rate.
        /// Integer floor.
        /// </summary>
        public int Limit(int perWindow)
        {
            // Example: 8 per window at 60 Hz gives 16; at 20 Hz, 5.33 floors to 5. The long
            // product avoids overflow.
            return (int)((long)perWindow * _tickRate / MotorAuditThresholds.ReferenceTickRate);
        }

        /// <summary>
        /// Appends violations for one window. Policy checks fire at most once each per
        /// window; malformed is evidence in any window.
        /// </summary>
        public int Evaluate(in MotorAuditWindow w, System.Collections.Generic.List<ViolationRecord> output)
        {
            if (output == null)
                throw new ArgumentNullException(nameof(output));

            int added = 0;
            var b = w.Buffer;

            if (b.Malformed > 0)
                added += Add(output, ViolationKind.Malformed, b.Malformed, MalformedDetail);

            if (w.ServerHitch)
            {
                // No fresh command had a chance to arrive this tick. Do not punish the
                // client for a server hitch, and do not let the streak carry across it.
                _starvedStreak = 0;
                return added;
            }

            // Each check compares with a strict greater-than, so a count equal to the scaled limit
            // passes.
            if (b.TooFarAhead > Limit(_t.tooFarAheadPerWindow))
                added += Add(output, ViolationKind.TickAhead, 1, $"tooFarAhead={b.TooFarAhead} ticks={w.ServerTicks}");

            if (b.Discarded > Limit(_t.discardedPerWindow))
                added += Add(output, ViolationKind.ClockFast, 1, $"discarded={b.Discarded} ticks={w.ServerTicks}");

            if (b.WrongEpochOutsideGrace > Limit(_t.wrongEpochPerWindow))
                added += Add(output, ViolationKind.EpochMismatch, 1, $"wrongEpoch={b.WrongEpochOutsideGrace} ticks={w.ServerTicks}");

            if (w.BurstTicks > Limit(_t.burstTicksPerWindow))
                added += Add(output, ViolationKind.InputBurst, 1, $"burstTicks={w.BurstTicks} ticks={w.ServerTicks}");

            // The buffer manufacturing commands is not by itself a violation. It has to
            // be SUSTAINED across several windows in a row to report.
            int passive = b.Forced + b.Filled;
            // A window with no accepted commands is not counted as starved and breaks the streak.
            bool starved = w.ServerTicks > 0 && b.Accepted > 0
                && passive >= _t.starvedForcedFraction * w.ServerTicks;
            _starvedStreak = starved ? _starvedStreak + 1 : 0;
            // The violation repeats every window while the streak lasts, not only once when it is
            // reached.
            if (_starvedStreak >= Math.Max(1, _t.starvedWindowsInRow))
                added += Add(output, ViolationKind.InputStarved, 1, $"forced={b.Forced} filled={b.Filled} ticks={w.ServerTicks} windows={_starvedStreak}");

            return added;
        }

        /// <summary>Clears the input-starved streak.</summary>
        public void Reset()
        {
            _starvedStreak = 0;
        }

        static int Add(List<ViolationRecord> output, ViolationKind kind, int count, string detail)
        {
            output.Add(new ViolationRecord { Kind = kind, Count = count, Detail = detail });
            return 1;
        }
    }
}
