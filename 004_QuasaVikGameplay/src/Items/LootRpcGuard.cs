using QuasaVik.Core;
using QuasaVik.Core.Security;
using QuasaVik.Networking.Security;

namespace QuasaVik.Gameplay.Items
{
    /// <summary>
    /// Shared vocabulary through which looting requests report rejected arms. The violation kind, the weight and
    /// the audit-reason string are all derived from one <see cref="LootViolation"/> value.
    /// </summary>
    public static class LootRpcGuard
    {
        /// <summary>The violation kind; <see cref="ViolationKind.None"/> records nothing.</summary>
        public static ViolationKind KindOf(LootViolation v) => v switch
        {
            LootViolation.ForeignSender or LootViolation.WrongTarget => ViolationKind.ForeignSender,
            LootViolation.Malformed => ViolationKind.Malformed,
            LootViolation.ImpossibleReach or LootViolation.OutOfRange => ViolationKind.OutOfRange,
            LootViolation.NoLineOfSight => ViolationKind.NoLineOfSight,
            LootViolation.NotViewing or LootViolation.FutureGeneration => ViolationKind.InvalidRequest,
            LootViolation.PhaseLocked => ViolationKind.WrongPhase,
            _ => ViolationKind.None,
        };

        /// <summary>The severity within the kind. Distinct reasons that share a kind carry different weights.</summary>
        public static float WeightOf(LootViolation v) => v switch
        {
            LootViolation.ImpossibleReach => 3f,
            LootViolation.OutOfRange => 0f,
            LootViolation.NoLineOfSight => 0.5f,
            LootViolation.NotViewing => 1f,
            LootViolation.FutureGeneration => 2f,
            // Refused like OutOfRange, but carries no severity.
            LootViolation.PhaseLocked => 0f,
            _ => float.NaN,
        };

        /// <summary>
        /// Audit strings are fixed tokens; changing one changes what reports record.
        /// </summary>
        public static string ReasonOf(LootViolation v) => v switch
        {
            LootViolation.ForeignSender => "foreign_sender",
            LootViolation.WrongTarget => "wrong_target",
            LootViolation.Malformed => "malformed",
            LootViolation.ImpossibleReach => "impossible_reach",
            LootViolation.OutOfRange => "out_of_range",
            LootViolation.NoLineOfSight => "no_line_of_sight",
            LootViolation.NotViewing => "not_viewing",
            LootViolation.FutureGeneration => "future_generation",
            LootViolation.PhaseLocked => "phase_locked",
            _ => "unknown",
        };

        /// <summary>
        /// Reports <paramref name="v"/> for <paramref name="sender"/> to the active intent guard, with the reason
        /// string optionally extended by <paramref name="context"/>. Does nothing for violations without a kind or
        /// when no guard is running.
        /// </summary>
        public static void Record(ulong sender, LootViolation v, string context = null)
        {
            ViolationKind kind = KindOf(v);
            // The kind check comes first, so a violation that maps to None never reaches the guard
            // and builds no string.
            if (kind == ViolationKind.None) return;
            if (IntentGuard.Instance == null) return;
            string reason = string.IsNullOrEmpty(context) ? ReasonOf(v) : $"{ReasonOf(v)} {context}";
            // Reports a count of one per call; the weight comes from WeightOf and may be 0 or NaN.
            IntentGuard.ReportIfActive(sender, kind, 1, reason, WeightOf(v));
        }
    }
}
