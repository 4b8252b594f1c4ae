/*
 * Places server-side loot drops in the world and keeps them bounded and expiring. SpawnDrop picks
 * a grounded spot just ahead of the origin and merges the stack into a nearby compatible item when
 * it can. Otherwise it spawns a new networked WorldItem and evicts an older one when
 * WorldItemRules says a cap is exceeded. Tick expires old items, and every stack that is lost,
 * evicted or expired is recorded in the director's ledger before it despawns. Both Tick and
 * eviction reuse the scratch lists, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Core;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Gameplay.Items;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Loot
{
    public sealed class WorldItemService
    {
        private const string LogCategory = "Loot";
        /// <summary>
        /// Default distance in metres ahead of the origin, before obstruction clamping.
        /// </summary>
        private const float ForwardOffset = 0.8f;

        /// <summary>
        /// Passed to the ground probe as its reach below the candidate drop point.
        /// </summary>
        private const float ProbeDrop = 5f;
        /// <summary>
        /// The obstruction check casts from knee and chest height above the origin so that low and
        /// high blockers both shorten the offset.
        /// </summary>
        private const float ObstructionKneeHeight = 0.35f;
        private const float ObstructionChestHeight = 1.1f;
        private const float ObstructionMargin = 0.35f;

        private readonly LootDirector m_Director;
        /// <summary>
        /// Seeded on the first spawn, not in the constructor, so it reads MatchSeed at that moment;
        /// the same seed yields the same sequence of facings.
        /// </summary>
        private System.Random m_Facing;

        /// <summary>
        /// Parallel to m_ItemScratch during eviction: index i in one list describes item i in the
        /// other.
        /// </summary>
        private readonly List<(ulong dropper, double spawnedAt)> m_EvictionScratch = new();
        private readonly List<WorldItem> m_ItemScratch = new();

        internal WorldItemService(LootDirector director)
        {
            if (director == null) throw new ArgumentNullException(nameof(director));
            m_Director = director;
        }

        /// <summary>Server only. Merge-or-spawn a loot drop beside a dying mob: 0.8 m along the
        /// killer facing clamped by the obstruction ray (kneel-and-chest), unreachable-drop
        /// policy, one <see cref="WorldItem"/> per dying mob per player (merge radius).</summary>
        public WorldItem SpawnDrop(ItemStack s, Vector3 origin, Vector3 forward, PlayerInventory dropper)
        {
            // Normalizing first means an empty stack returns here before any ledger entry or
            // spawn.
            ItemStack stack = s.Normalized;
            if (stack.IsEmpty) return null;
            LootConfig c = m_Director.Config;

            // Prefer the director's bound catalog so max-stack placement follows
            // the live game even when no inventory is at hand; the dropper's is the fallback.
            IItemCatalog catalog = m_Director.Catalog != null
                ? m_Director.Catalog
                : dropper != null && dropper.ServerModel != null ? dropper.ServerModel.Catalog : null;
            int maxStack = catalog != null ? catalog.MaxStack(stack.itemId) : 0;

            // A null config or a non-positive max stack (including no catalog at all) drops the
            // items and logs them as void loss.
            if (c == null || maxStack <= 0)
            {
                // Unplaceable config: the ledger sees the loss rather than a leak.
                m_Director.Ledger.Destroyed(stack.itemId, stack.count, LedgerSource.VoidLoss);
                return null;
            }

            Vector3 flat = new Vector3(forward.x, 0f, forward.z);
            // A facing shorter than 0.001 m (squared 1e-6) counts as no direction, so the offset
            // becomes 0 and the drop lands at the origin.
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.zero;
            Vector3 end = origin + flat * PlacementOffset(origin, flat);
            // If the probe misses ground, or lands within 1 m above the kill height, the spot
            // counts as unreachable.
            if (!InteractionValidator.TryProbeGround(end, ProbeDrop, out Vector3 grounded)
                || grounded.y <= LootMatchGate.KillHeight + 1f)
            {
                if (c.unreachableDropPolicy == UnreachableDropPolicy.PlaceAtOrigin)
                    grounded = origin;
                else
                {
                    m_Director.Ledger.Destroyed(stack.itemId, stack.count, LedgerSource.VoidLoss);
                    return null;
                }
            }

            double now = m_Director.ServerNow;
            float lockSeconds = m_Director.Interaction.dropperPickupDelaySeconds;
            ulong dropperId = DropperIdOf(dropper);
            WorldItem merge = FindMergeTarget(stack, dropperId, grounded,
                c.worldItemMergeRadius, maxStack);
            if (merge != null)
            {
                // The merged count is the sum of both stacks; eligibility under maxStack is left
                // to CanMergeDrop.
                merge.ServerSetStack(merge.ServerStack.WithCount(merge.ServerStack.count + stack.count));
                merge.ExpiresAt = now + c.worldItemLifetimeSeconds;
                // Max keeps a longer existing lock rather than shortening it.
                merge.DropperLockUntil = Math.Max(merge.DropperLockUntil, now + lockSeconds);
                return merge;
            }

            // The victim is chosen before spawning, so the new item is never among the candidates;
            // it is evicted only after the new item is fully set up.
            WorldItem evict = PickEvictionVictim(dropperId, c);
            m_Facing ??= new System.Random(unchecked(m_Director.MatchSeed * 31 + 24301));
            Quaternion rot = Quaternion.Euler(0f, (float)(m_Facing.NextDouble() * 360.0), 0f);
            NetworkObject no = m_Director.SpawnNetworked(m_Director.WorldItemPrefab, grounded, rot);
            WorldItem world = no.GetComponent<WorldItem>();
            if (world == null)
            {
                // The object is despawned before throwing so that it is not left in the world.
                no.Despawn();
                throw new InvalidOperationException(
                    $"World item prefab '{m_Director.WorldItemPrefab.name}' has no WorldItem component.");
            }
            world.Claimed = false;
            world.SpawnedAt = now;
            world.ExpiresAt = now + c.worldItemLifetimeSeconds;
            world.DropperClientId = dropperId;
            world.DropperLockUntil = now + lockSeconds;
            world.ServerSetStack(stack);
            world.ServerSyncRelevance();
            if (evict != null && evict != world) Evict(evict);
            return world;
        }

        /// <summary>Server Update: despawn items past their lifetime. Claimed or post-EndMatch
        /// items are left to their own path (claim immediately despawns).</summary>
        public void Tick(double now)
        {
            // After the match ends, nothing expires and no further destroys are logged.
            if (LootMatchGate.IsEnded) return; // claims refuse post-EndMatch; don't log destroys the recap ignores
            // Works on a copy so that despawns inside the loop do not change the live registry
            // view being walked.
            CopyItems();
            for (int i = 0; i < m_ItemScratch.Count; i++)
            {
                WorldItem w = m_ItemScratch[i];
                // An item expires once now reaches ExpiresAt (>=), not strictly after it.
                if (w == null || w.Claimed || !w.IsSpawned || now < w.ExpiresAt) continue;
                ItemStack lost = w.ServerStack;
                // The loss is recorded before the despawn, while the stack is still readable.
                m_Director.Ledger.Destroyed(lost.itemId, lost.count, LedgerSource.WorldItemExpired);
                w.ServerClaimAndDespawn();
            }
            m_ItemScratch.Clear();
        }

        /// <summary>Unclaimed world items a client still owns (probe/test surface).</summary>
        public int CountByDropper(ulong clientId)
        {
            IReadOnlyList<WorldItem> all = WorldItem.All;
            int n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                WorldItem w = all[i];
                // Spawned state is not checked here, unlike Tick and merging.
                if (w != null && !w.Claimed && w.DropperClientId == clientId) n++;
            }
            return n;
        }

        /// <summary>Unclaimed world items currently holding <paramref name="itemId"/> — backs
        /// <see cref="LootDirector.WorldItemCount"/>' count kind (items only, not pickups).</summary>
        internal int LiveCount(ushort itemId)
        {
            IReadOnlyList<WorldItem> all = WorldItem.All;
            int n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                WorldItem w = all[i];
                // Sums stack counts, not items: two unclaimed stacks of 3 and 5 give 8.
                if (w != null && !w.Claimed && w.ServerStack.itemId == itemId) n += w.ServerStack.count;
            }
            return n;
        }

        /// <summary>The merge/eviction key for a dropper avatar: its NGO client id, or
        /// <c>ulong.MaxValue</c> for the single-process offline host (no client id) and for an
        /// unresolved dropper. Matches the <see cref="CountByDropper"/> test contract.</summary>
        internal static ulong DropperIdOf(PlayerInventory dropper)
        {
            // A null dropper maps to ulong.MaxValue, so all such drops share one key for merging
            // and eviction.
            if (dropper == null) return ulong.MaxValue;
            return dropper.Avatar != null ? dropper.Avatar.PlayerClientId.Value : dropper.OwnerClientId;
        }

        private static float PlacementOffset(Vector3 origin, Vector3 flat)
        {
            if (flat == Vector3.zero) return 0f;
            // Probe radius 1.15 m is fixed here rather than taken from config.
            float probeRadius = 0.85f + 0.3f;
            // The nearer of the two clear distances wins, so whichever blocker is closest limits
            // the offset.
            float clear = Mathf.Min(
                InteractionValidator.ClearDistance(origin + Vector3.up * ObstructionKneeHeight, flat, probeRadius),
                InteractionValidator.ClearDistance(origin + Vector3.up * ObstructionChestHeight, flat, probeRadius));
            return WorldItemRules.DropOffset(clear, ForwardOffset, ObstructionMargin);
        }

        private static WorldItem FindMergeTarget(ItemStack stack, ulong dropperId, Vector3 position,
            float radius, int maxStack)
        {
            // The negated test also rejects NaN, not just zero or negative radii.
            if (!(radius > 0f)) return null;
            IReadOnlyList<WorldItem> all = WorldItem.All;
            WorldItem best = null;
            // Starting at radius² means only items within the radius qualify: for radius 1.5, only
            // squared distances up to 2.25 count.
            float bestSqr = radius * radius;
            for (int i = 0; i < all.Count; i++)
            {
                WorldItem w = all[i];
                if (w == null || w.Claimed || !w.IsSpawned
                    || !WorldItemRules.CanMergeDrop(w.ServerStack, w.DropperClientId,
                        stack, dropperId, maxStack))
                    continue;
                float d = (w.transform.position - position).sqrMagnitude;
                // Because the comparison is <=, a later item at an equal distance replaces an
                // earlier one.
                if (d <= bestSqr) { bestSqr = d; best = w; }
            }
            return best;
        }

        private WorldItem PickEvictionVictim(ulong dropperId, LootConfig config)
        {
            m_EvictionScratch.Clear();
            CopyItems();
            // Only live, unclaimed, spawned items are eviction candidates.
            for (int i = m_ItemScratch.Count - 1; i >= 0; i--)
            {
                WorldItem w = m_ItemScratch[i];
                if (w == null || w.Claimed || !w.IsSpawned)
                    m_ItemScratch.RemoveAt(i);
            }
            for (int i = 0; i < m_ItemScratch.Count; i++)
                m_EvictionScratch.Add((m_ItemScratch[i].DropperClientId, m_ItemScratch[i].SpawnedAt));
            int idx = WorldItemRules.PickEviction(m_EvictionScratch, dropperId,
                config.maxWorldItemsPerDropper, config.maxWorldItems);
            // A negative or out-of-range index from PickEviction means no eviction.
            WorldItem victim = idx >= 0 && idx < m_ItemScratch.Count ? m_ItemScratch[idx] : null;
            m_EvictionScratch.Clear();
            m_ItemScratch.Clear();
            return victim;
        }

        /// <summary>Idempotent. Logs the destroy BEFORE the despawn ends the object's life.</summary>
        private void Evict(WorldItem w)
        {
            // A claimed item has already been despawned or evicted, so a second call does nothing
            // and logs nothing.
            if (w == null || w.Claimed) return;
            ItemStack lost = w.ServerStack;
            m_Director.Ledger.Destroyed(lost.itemId, lost.count, LedgerSource.WorldItemEvicted);
            GqLog.Info(LogCategory, $"World item evicted item={lost.itemId} n={lost.count}");
            w.ServerClaimAndDespawn();
        }

        private void CopyItems()
        {
            m_ItemScratch.Clear();
            IReadOnlyList<WorldItem> all = WorldItem.All; // a live read-only view of the registry
            for (int i = 0; i < all.Count; i++) m_ItemScratch.Add(all[i]);
        }
    }
}
