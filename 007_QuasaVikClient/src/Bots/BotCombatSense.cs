/*
 * Lets a bot judge and aim at other players from their locally shown positions. It filters visible
 * enemies and finds the nearest one by horizontal distance. It also gives the eye point, builds
 * the target's hit capsule and turns a direction into yaw and pitch. The held item's reach comes
 * from the selected hotbar slot.
 */
using System.Collections.Generic;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Items;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Client.Bots
{
    /// <summary>Visibility and aim the way a player would have them: planar distance, eye height, held reach.</summary>
    public static class BotCombatSense
    {
        const float DefaultCapsuleHeight = 1.8f; /* PlayerMotor defaults; used for remote avatars with no motor. */
        const float DefaultCapsuleRadius = 0.35f;

        public static bool IsVisibleEnemy(PlayerAvatar self, PlayerAvatar other) =>
            other != null && other != self && other.IsSpawned && other.IsAlive.Value
            && !other.IsRemoteHidden && !LocalTeam.IsTeammate(other.NetworkObjectId);

        public static PlayerAvatar Nearest(PlayerAvatar self, float maxDistance, out float distance)
        {
            distance = float.MaxValue;
            PlayerAvatar best = null;
            Vector3 origin = self.RenderPosition;
            IReadOnlyList<PlayerAvatar> all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar other = all[i];
                if (!IsVisibleEnemy(self, other)) continue;
                float planar = PlanarDistance(origin, other.RenderPosition);
                // The limit is inclusive; on a tie the earlier avatar in All is kept. With no
                // match the result is null and distance stays float.MaxValue.
                if (planar <= maxDistance && planar < distance) { best = other; distance = planar; }
            }
            return best;
        }

        /// <summary>Planar distance, matching the server (CombatMath: hypot(dx, dz)): no +1.6 origin inflation.</summary>
        public static float PlanarDistance(Vector3 a, Vector3 b)
        {
            float dx = b.x - a.x, dz = b.z - a.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public static Vector3 Eye(PlayerAvatar self, CombatSettings settings)
            => self.RenderPosition + Vector3.up * settings.eyeHeight;

        /// <summary>The target's authoritative body at its shown position -- the exact shape both sides hit-test.</summary>
        public static CombatCapsule Capsule(PlayerAvatar target, CombatSettings settings)
        {
            PlayerMotor motor = target.Motor;
            // With no motor, the remote avatar gets a 1.8 m tall, 0.35 m radius body.
            float height = motor != null ? motor.Settings.capsuleHeight : DefaultCapsuleHeight;
            float radius = motor != null ? motor.Settings.capsuleRadius : DefaultCapsuleRadius;
            return CombatCapsule.FromFeet(target.RenderPosition, height, radius, settings.hitboxInflate);
        }

        public static void Aim(Vector3 eye, Vector3 point, out float yaw, out float pitch)
        {
            Vector3 toward = point - eye;
            float planar = Mathf.Sqrt(toward.x * toward.x + toward.z * toward.z);
            // Yaw is measured from +z toward +x and wrapped to [0, 360): a direction of (1, 0, 1)
            // gives 45.
            yaw = planar > 0.0001f ? Mathf.Repeat(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, 360f) : 0f;
            // A point above the eye gives negative pitch: (0, 1, 1) gives -45. Straight up or down
            // clamps to -89 or 89, with yaw 0.
            pitch = Mathf.Clamp(-Mathf.Atan2(toward.y, Mathf.Max(planar, 0.0001f)) * Mathf.Rad2Deg, -89f, 89f);
        }

        public static ItemDefinition Held(PlayerInventory inventory)
        {
            // A missing, unspawned or catalogue-less inventory and an empty selected slot all
            // count as holding nothing.
            if (inventory == null || !inventory.IsSpawned || inventory.Catalog == null) return null;
            ItemStack stack = inventory.GetSlot(inventory.SelectedHotbar.Value);
            return stack.IsEmpty ? null : inventory.Catalog.Get(stack.itemId);
        }

        public static float Reach(PlayerInventory inventory, CombatSettings settings)
            => MeleeWeapon.For(Held(inventory), settings).Reach;
    }
}
