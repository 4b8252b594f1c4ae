/*
 * Interaction and pickup tuning held in a Unity asset; Clamp repairs the values in place,
 * replacing non-finite entries with defaults, flooring negatives at zero and keeping the range,
 * radius and speed fields at least MinRange.
 */
using System;
using UnityEngine;

namespace QuasaVik.Core.Config
{
    [CreateAssetMenu(menuName = "QuasaVik/Config/Interaction", fileName = "InteractionConfig")]
    public sealed class InteractionConfig : ScriptableObject
    {
        public InteractionSettings settings = new InteractionSettings();
    }

    [Serializable]
    public sealed class InteractionSettings
    {
        /// <summary>
        /// Floor for the range, radius and speed fields so none of them can end up at exactly zero.
        /// </summary>
        public const float MinRange = 0.01f;

        public float interactRange = 2.5f;
        public float pickupRange = 2.5f;
        public float keepOpenRange = 4f;
        public float eyeHeight = 1.6f;
        public float baseSlack = 0.5f;
        public float inputBufferSeconds = 0.1f;
        public float maxLagWindowSeconds = 0.25f;
        public float maxPlanarSpeed = 7.5f;
        public float impossibleMargin = 4f;
        public float impossibleGraceAfterTeleportSeconds = 1.5f;
        public float notViewingGraceSeconds = 1.5f;
        public bool autoPickup = true;
        public float autoPickupRadius = 1f;
        public float dropperPickupDelaySeconds = 2f;

        /// <summary>
        /// Order matters: interactRange is clamped before keepOpenRange is floored against it, so
        /// keepOpenRange never ends below interactRange. Example: interactRange 3 and keepOpenRange
        /// 2 give keepOpenRange 3. autoPickup is a bool and is left as is.
        /// </summary>
        public void Clamp()
        {
            interactRange = Math.Max(MinRange, ConfigMath.NonNegative(interactRange, 2.5f));
            pickupRange = Math.Max(MinRange, ConfigMath.NonNegative(pickupRange, 2.5f));
            keepOpenRange = Math.Max(interactRange, ConfigMath.NonNegative(keepOpenRange, 4f));
            autoPickupRadius = Math.Max(MinRange, ConfigMath.NonNegative(autoPickupRadius, 1f));
            maxPlanarSpeed = Math.Max(MinRange, ConfigMath.NonNegative(maxPlanarSpeed, 7.5f));
            eyeHeight = ConfigMath.NonNegative(eyeHeight, 1.6f);
            baseSlack = ConfigMath.NonNegative(baseSlack, 0.5f);
            inputBufferSeconds = ConfigMath.NonNegative(inputBufferSeconds, 0.1f);
            maxLagWindowSeconds = ConfigMath.NonNegative(maxLagWindowSeconds, 0.25f);
            impossibleMargin = ConfigMath.NonNegative(impossibleMargin, 4f);
            impossibleGraceAfterTeleportSeconds = ConfigMath.NonNegative(impossibleGraceAfterTeleportSeconds, 1.5f);
            notViewingGraceSeconds = ConfigMath.NonNegative(notViewingGraceSeconds, 1.5f);
            dropperPickupDelaySeconds = ConfigMath.NonNegative(dropperPickupDelaySeconds, 2f);
        }
    }
}
