using UnityEngine;

namespace QuasaVik.Core.Security
{
    // Pure tier decision with hysteresis.
    public static class RelevanceRules
    {
        public static RelevanceTier Classify(float sqrDistance, RelevanceTier previous, RelevanceSettings s)
        {
            // With no settings or relevance off, everything is Near.
            if (s == null || !s.enabled)
                return RelevanceTier.Near;      // disabled: everyone is near
            if (float.IsNaN(sqrDistance))
                return RelevanceTier.Hidden;    // non-finite distance is fail-closed, never a crash

            float h = s.hysteresis > 0f ? s.hysteresis : 0f;
            // The hysteresis widens only the outer bounds; entering still needs the plain radius.
            float nearOut = s.nearRadius + h, farOut = s.farRadius + h;

            // Sticky: stay in the outward annulus until the inward bound is crossed by the margin.
            if (previous == RelevanceTier.Near && sqrDistance <= nearOut * nearOut)
                return RelevanceTier.Near;
            // Strictly inside the near radius is Near from any previous tier.
            if (sqrDistance < s.nearRadius * s.nearRadius)
                return RelevanceTier.Near;
            // A Hidden target must come inside the plain far radius to become Far; only Near or
            // Far may stay Far in the margin.
            if (previous != RelevanceTier.Hidden && sqrDistance <= farOut * farOut)
                return RelevanceTier.Far;
            if (sqrDistance < s.farRadius * s.farRadius)
                return RelevanceTier.Far;
            return RelevanceTier.Hidden;
        }
    }
}
