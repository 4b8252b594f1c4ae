using QuasaVik.Core.Config;
using QuasaVik.Core.Interaction;
using QuasaVik.Gameplay.Player;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Loot
{
    /// Server-side physical checks for loot interactions.
    /// Single site for the eye position, the distance between eye and target,
    /// the occlusion ray, the ground probes and the round-trip tolerance.
    /// The round-trip time comes from the transport of the connection.
    public static class InteractionValidator
    {
        const float BlockTolerance = 0.05f;

        /// <summary>
        /// Shared buffer for all ray queries; these methods do no locking, so callers must not
        /// query from several threads at once.
        /// </summary>
        static readonly RaycastHit[] s_Hits = new RaycastHit[16];
        static readonly InteractionSettings s_Defaults = new InteractionSettings();

        /// Interaction eye of the avatar: feet position plus the configured offset.
        public static Vector3 EyeOf(PlayerAvatar a, InteractionSettings s)
        {
            if (a == null) return Vector3.zero;
            return a.transform.position + Vector3.up * (s ?? s_Defaults).eyeHeight;
        }

        /// <summary>Compensation tolerance for delay and lost inputs.
        /// Derived from the round-trip time of the avatar owner's connection, the avatar's
        /// sprint speed and the configuration: if the RTT is unknown, it counts as zero.</summary>
        public static float LagSlack(PlayerAvatar a, InteractionSettings s)
        {
            s = s ?? s_Defaults;
            if (a == null) return LagSlack(s.maxPlanarSpeed, 0f, s);
            var motor = a.Motor;
            return LagSlack(
                motor != null ? motor.Settings.sprintSpeed : s.maxPlanarSpeed,
                CurrentRttMs(a),
                s);
        }

        /// The formula alone, with every input explicit.
        public static float LagSlack(float sprintSpeed, float rttMs, InteractionSettings s)
        {
            s = s ?? s_Defaults;
            // NaN or negative speeds and RTTs count as zero, so the result is never NaN from these
            // inputs.
            var speed = float.IsNaN(sprintSpeed) || sprintSpeed < 0f ? 0f : sprintSpeed;
            var rtt = float.IsNaN(rttMs) || rttMs < 0f ? 0f : rttMs;
            // 0.0005 converts milliseconds to seconds and halves them; for example 200 ms RTT with
            // a 0.1 s buffer gives a 0.2 s window.
            var window = rtt * 0.0005f + s.inputBufferSeconds; // ½ RTT + buffer
            // The window is capped at the configured maximum, and a negative maximum counts as
            // zero.
            window = Mathf.Clamp(window, 0f, Mathf.Max(0f, s.maxLagWindowSeconds));
            // Slack is base slack plus the distance covered at sprint speed in the window; for
            // example 0.5 + 6 × 0.2 = 1.7 m.
            return Mathf.Max(0f, s.baseSlack) + speed * window;
        }

        /// Eye↔target distance and verdict for the reach invariant.
        /// suppressImpossible is passed on to the reach check.
        public static ReachVerdict CheckReach(PlayerAvatar a, Vector3 target, float range,
                                              InteractionSettings s, bool suppressImpossible,
                                              out float distance)
        {
            s = s ?? s_Defaults;
            // A missing avatar yields NaN distance and OutOfRange, never a measured reach.
            if (a == null) { distance = float.NaN; return ReachVerdict.OutOfRange; }
            distance = Vector3.Distance(EyeOf(a, s), target);
            return ReachCheck.Evaluate(distance, range, LagSlack(a, s), s.impossibleMargin, suppressImpossible);
        }

        // --- ray checks: occlusion (tolerance 5 cm) and ground -----

        /// Line-of-sight test: player avatars, the target itself and triggers do not occlude.
        /// Tolerance of 5 cm so as not to punish legitimate touch at the corners of a chest.
        public static bool HasLineOfSight(Vector3 eye, Vector3 target, Transform targetRoot)
        {
            var to = target - eye;
            var dist = to.magnitude;
            // A target within 5 cm counts as visible; a NaN distance counts as not visible.
            if (float.IsNaN(dist) || dist <= BlockTolerance) return !float.IsNaN(dist);
            // Only 16 hits fit the shared buffer; hits beyond it are not examined.
            var n = Physics.RaycastNonAlloc(eye, to / dist, s_Hits, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            var limit = dist - BlockTolerance;
            for (var i = 0; i < n; i++)
            {
                var hit = s_Hits[i];
                // Hits within 5 cm of the target are ignored, so surfaces touching the target do
                // not block it.
                if (hit.distance >= limit) continue;
                if (IsIgnored(hit.collider, targetRoot)) continue;
                return false;
            }

            return true;
        }

        /// Free distance along a ray, up to maxDistance; 0 for invalid input.
        public static float ClearDistance(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var directionLength = direction.magnitude;
            if (float.IsNaN(maxDistance) || maxDistance <= 0f || float.IsNaN(directionLength)
                || directionLength < 1e-6f || float.IsNaN(origin.x) || float.IsNaN(origin.y) || float.IsNaN(origin.z))
                return 0f;
            var n = Physics.RaycastNonAlloc(origin, direction / directionLength, s_Hits, maxDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            var free = maxDistance;
            for (var i = 0; i < n; i++)
            {
                var hit = s_Hits[i];
                // Keeps the nearest blocking hit, because RaycastNonAlloc returns hits in no
                // guaranteed order.
                if (hit.distance >= free) continue;
                if (IsIgnored(hit.collider, null)) continue;
                free = hit.distance;
            }

            return free;
        }

        /// Solid ground point below the origin, searched from one meter above it down to
        /// maxDrop below it. On impact, returns the nearest surface point.
        public static bool TryProbeGround(Vector3 origin, float maxDrop, out Vector3 point)
        {
            point = origin;
            if (float.IsNaN(maxDrop) || maxDrop < 0f || float.IsNaN(origin.x) || float.IsNaN(origin.y) || float.IsNaN(origin.z))
                return false;
            // Starts one meter above the origin so ground slightly above the origin, like a step,
            // is still found.
            var n = Physics.RaycastNonAlloc(origin + Vector3.up, Vector3.down, s_Hits, maxDrop + 1f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            var best = float.PositiveInfinity;
            for (var i = 0; i < n; i++)
            {
                var hit = s_Hits[i];
                if (hit.distance >= best) continue;
                if (IsIgnored(hit.collider, null)) continue;
                best = hit.distance;
                point = hit.point;
            }

            return !float.IsPositiveInfinity(best);
        }

        static bool IsIgnored(Collider c, Transform targetRoot)
        {
            if (c == null) return true;
            var t = c.transform;
            if (targetRoot != null && t.IsChildOf(targetRoot)) return true;
            // Any collider belonging to a player avatar, including nested parts, never blocks.
            return c.GetComponentInParent<PlayerAvatar>() != null;
        }

        /// Current round-trip time of the connection between the client and the server.
        static float CurrentRttMs(PlayerAvatar a)
        {
            var nm = a.NetworkManager;
            var id = a.OwnerClientId;
            // Client id 0 and non-server contexts report zero RTT.
            if (nm == null || !nm.IsServer || id == 0) return 0f;
            var config = nm.NetworkConfig;
            if (config == null || config.NetworkTransport == null) return 0f;
            if (!nm.ConnectedClients.ContainsKey(id)) return 0f;
            try
            {
                // Transport errors fall back to zero RTT, which only shrinks the slack.
                return (float)config.NetworkTransport.GetCurrentRtt(id);
            }
            catch (System.Exception)
            {
                return 0f;
            }
        }
    }
}
