using QuasaVik.Core.Combat;
using QuasaVik.Core.Security;
using QuasaVik.Networking.Security;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// The IntentGuard outcome policy for the combat RPCs. Gross aim /
    /// timing rejects are a fling heuristic — engines only report, harsh
    /// headroom, never a kick for combat. Buffer-hygiene rejects are packet
    /// corruption and are not reported.
    /// </summary>
    public static class CombatRpcGuard
    {
        /// <summary>The IntentGuard vocabulary bucket for a combat reject.</summary>
        public static ViolationKind KindOf(CombatRejectReason r) => r switch
        {
            CombatRejectReason.ImpossibleReach => ViolationKind.OutOfRange,
            CombatRejectReason.NoLineOfSight => ViolationKind.NoLineOfSight,
            CombatRejectReason.GrossAim or CombatRejectReason.RangedInvalid => ViolationKind.InvalidRequest,
            CombatRejectReason.ViewInFuture => ViolationKind.ClockFast,
            CombatRejectReason.ClickRegularity => ViolationKind.ClickRegularity,
            _ => ViolationKind.None
        };

        /// <summary>Fling weight: harsh headroom; buffer hygiene is
        /// weightless.</summary>
        public static float WeightOf(CombatRejectReason r) => r switch
        {
            // One reach outlier is laggy prediction + stale origins; reports
            // only — two unusually safe clean gestures forgive.
            CombatRejectReason.ImpossibleReach => 3f,
            // Trees, pillars, sockets and peer avatars can be guarded during
            // ordinary jump/strafe prediction before the shooter sees a hit.
            // Keep the anti-cheat counter, but do not spend two deliberate
            // attacks on those noisy cover reasons; two actual aim misses remain
            // the primary strafe-fling path.
            CombatRejectReason.NoLineOfSight or CombatRejectReason.RangedInvalid
                or CombatRejectReason.ClickRegularity => 0.5f,
            CombatRejectReason.GrossAim or CombatRejectReason.ViewInFuture => 1f,
            _ => 0f // None, NoTarget, Marginal, AimMiss, WrongPhase, FriendlyFire, InWindow, InInterval, Obstructed
        };

        /// <summary>Stable snake_case token for summaries/logs — reasons are
        /// code-defined, never free text.</summary>
        public static string ReasonText(CombatRejectReason r) => r switch
        {
            CombatRejectReason.None => "none",
            CombatRejectReason.NoTarget => "no_target",
            CombatRejectReason.Marginal => "marginal",
            CombatRejectReason.AimMiss => "aim_miss",
            CombatRejectReason.WrongPhase => "wrong_phase",
            CombatRejectReason.FriendlyFire => "friendly_fire",
            CombatRejectReason.InWindow => "in_window",
            CombatRejectReason.InInterval => "in_interval",
            CombatRejectReason.ImpossibleReach => "impossible_reach",
            CombatRejectReason.NoLineOfSight => "no_line_of_sight",
            CombatRejectReason.GrossAim => "gross_aim",
            CombatRejectReason.ViewInFuture => "view_in_future",
            CombatRejectReason.RangedInvalid => "ranged_invalid",
            CombatRejectReason.ClickRegularity => "click_regularity",
            CombatRejectReason.Obstructed => "obstructed",
            _ => "unknown"
        };

        /// <summary>Report a combat reject into the rolling ledger (no
        /// punishment logic of its own). Silent until a match exists.</summary>
        public static void Record(ulong sender, CombatRejectReason r, string context = null)
        {
            // Rejects that map to ViolationKind.None never reach the ledger, whatever weight they
            // carry, and nothing is reported while IntentGuard has no instance.
            var kind = KindOf(r);
            if (kind == ViolationKind.None || IntentGuard.Instance == null) return;
            // The stable reason token always comes first; any free-form context follows after one
            // space.
            var summary = string.IsNullOrEmpty(context) ? ReasonText(r) : ReasonText(r) + " " + context;
            // One reject counts as a single occurrence; its fling weight comes from WeightOf, so
            // ImpossibleReach weighs 3 and the cover-noise reasons 0.5.
            IntentGuard.ReportIfActive(sender, kind, 1, summary, WeightOf(r));
        }
    }
}
