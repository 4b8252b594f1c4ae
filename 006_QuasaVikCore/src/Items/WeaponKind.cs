using System;

namespace QuasaVik.Core.Items
{
    /// <summary>
    /// The shared combat math for a weapon. Item data and tuning live on
    /// <see cref="ItemDefinition"/>; this carries the numbers so a <see cref="WeaponCatalog"/>
    /// can produce one and so the server can validate against it without loading an asset.
    /// </summary>
    [Serializable]
    public struct WeaponStats
    {
        /// <summary>
        /// Only Bow, Crossbow and Throwable make IsRanged true; every other kind gets no
        /// moving-target slack.
        /// </summary>
        public WeaponKind kind;

        /// <summary>Damage per hit or per second (beams).</summary>
        public float damage;

        /// <summary>Minimum seconds between attacks.</summary>
        public float cooldown;

        /// <summary>Metres — swing reach, projectile lifetime extent, or beam length.</summary>
        public float range;

        /// <summary>
        /// No unit is stated here; the value is carried alongside the rest for server validation.
        /// </summary>
        public float knockback;

        /// <summary>m/s for projectiles and thrown items.</summary>
        public float projectileSpeed;

        /// <summary>Catalog id of the ammo item this consumes, or null for self-powered kinds.
        /// A string now; becomes an item id when the item database lands.</summary>
        public string ammoItemId;

        /// <summary>Extra seconds after firing before the next shot — draw + re-nock for bows,
        /// the reload for crossbows — so visuals have time to play. Rate still never beats
        /// <see cref="cooldown"/> (the limiter takes the longer of the two).</summary>
        public float drawSeconds;

        /// <summary>m/s² pulling thrown items down (navmesh terrain can't be raycasted, so
        /// thrown arcs are simulated, not probed). 0 = straight throws.</summary>
        public float projectileGravity;

        /// <summary>Radius of the hazard a thrown vial leaves behind; 0 =
        /// no area. The caster is never hit by their own brew.</summary>
        public float areaRadius;

        // Seconds the hazard lives, and its damage per second to everything else in it.
        public float areaSeconds;
        /// <summary>
        /// Has no effect unless LeavesArea is true, which needs both areaRadius and areaSeconds
        /// above zero.
        /// </summary>
        public float areaDamagePerSecond;

        /// <summary>
        /// Null and "" both mean no ammo, so an empty string never points at an item.
        /// </summary>
        public bool UsesAmmo => !string.IsNullOrEmpty(ammoItemId);

        /// <summary>Exact opposite of "the server ray-tests the held segment": bows, crossbows,
        /// and thrown items hit via a moving projectile whose client visual (or arc) is shown to
        /// everyone, remote ones at interpolation age (~100ms DelayBuffer — see the moving-target
        /// rule in AttackValidator). Melee swings and channeled beams are instant/held-segment,
        /// so no moving-target slack applies to them.</summary>
        public bool IsRanged => kind == WeaponKind.Bow
                             || kind == WeaponKind.Crossbow
                             || kind == WeaponKind.Throwable;

        /// <summary>True when this attack leaves a lingering hazard behind (a brewed vial's
        /// potent cloud) instead of ending at the hit. WeaponFireway
        /// resolves each enemy standing in it over time.</summary>
        public bool LeavesArea => areaRadius > 0f && areaSeconds > 0f;
    }
}
