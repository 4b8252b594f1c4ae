using QuasaVik.Core.Combat;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>The resolver's decision for one attempted hit: either a rejection reason, or the
    /// damage, impulse and flags to apply.</summary>
    public struct HitVerdict
    {
        public CombatRejectReason Reason;
        public HitFlags Flags;
        public float Damage;
        public Vector3 Impulse;
        public bool SprintHit;
        public bool DisableBlock;
        /// <summary>
        /// Filled once the aim test runs, so it is default for hits stopped at the harm gates.
        /// </summary>
        public MeleeHitResult Test;     // diagnostics
        public MeleeSightResult Sight;  // diagnostics

        /// <summary>
        /// Rejection reasons such as InWindow still set flags (Credit), so a verdict can carry
        /// flags while Applies is false.
        /// </summary>
        public bool Applies => Reason == CombatRejectReason.None;
    }
}
