/*
 * Gathering works in layers. Node rows are authored assets that name an output item, a tool gate,
 * a hit budget and timers. The database turns a compact ushort network id (list index + 1) or a
 * string id back into a row. GatherNodeState keeps one node's remaining hits, cooldown and respawn
 * times against a caller-supplied clock. It always calls Refresh and then the pure
 * GatheringRules.Evaluate before it spends a hit. Every attempt returns a GatherResult snapshot of
 * the verdict and the node's timers, whether it was accepted or not.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using QuasaVik.Core.Interaction;
using QuasaVik.Core.Items;

namespace QuasaVik.Core.Gathering
{
    /// <summary>
    /// The members are listed in the order GatheringRules.Evaluate checks them, so the first
    /// failing check decides the value. None means the attempt was accepted.
    /// </summary>
    public enum GatherReject : byte
    {
        None,
        InvalidNode,
        Depleted,
        Cooldown,
        WrongTool,
        ToolTooWeak,
    }

    /// <summary>
    /// A content row for a natural node stocked with an existing item. The checked-in
    /// database and its authority are the data and server rules; world placement is deliberately separate.
    /// </summary>
    [CreateAssetMenu(menuName = "QuasaVik/Gather Node")]
    public sealed class GatherNodeDefinition : ScriptableObject
    {
        /// <summary>Stable catalog id and save token — never derive this from an asset path.</summary>
        public string id;
        public string displayName;
        public ItemDefinition output;

        /// <summary>None means an empty hand can gather. Stone and Wood require their global tool kind.</summary>
        public ToolKind requiredTool = ToolKind.None;

        /// <summary>0 unlocks a bare handed gather. An active-tool node keeps this at least 1.</summary>
        public int minimumPower;

        /// <summary>Successful hits required before the node is removed.</summary>
        public int hitsToDeplete = 4;

        public int yieldPerHit = 1;

        /// <summary>Only applied when the same tool kind is held. Zero keeps tools as permission only.</summary>
        public int bonusYieldPerPower;

        /// <summary>Successful-hit pacing seconds.</summary>
        public float hitCooldownSeconds = 0.65f;

        /// <summary>0 leaves a depleted node non-respawning for its cluster lifetime.</summary>
        public float respawnSeconds = 90f;

        /// <summary>
        /// A blank or whitespace displayName falls back to the id.
        /// </summary>
        public string DisplayNameOrId => string.IsNullOrWhiteSpace(displayName) ? id : displayName;
        /// <summary>
        /// The Effective* values clamp when they are read, so a row that never went through
        /// OnValidate still behaves. For example, hitsToDeplete 0 gives one hit and a negative
        /// cooldown gives zero.
        /// </summary>
        public int EffectiveHits => Mathf.Max(1, hitsToDeplete);
        public int EffectiveYield => Mathf.Max(1, yieldPerHit);
        public float EffectiveCooldown => Mathf.Max(0f, hitCooldownSeconds);
        public float EffectiveRespawn => Mathf.Max(0f, respawnSeconds);

        /// <summary>
        /// Editor-time clamping of the serialized fields. It does not force minimumPower up to 1
        /// for tool nodes; Validate reports that case instead.
        /// </summary>
        private void OnValidate()
        {
            if (id != null) id = id.Trim();
            minimumPower = Mathf.Max(0, minimumPower);
            hitsToDeplete = Mathf.Max(1, hitsToDeplete);
            yieldPerHit = Mathf.Max(1, yieldPerHit);
            bonusYieldPerPower = Mathf.Max(0, bonusYieldPerPower);
            hitCooldownSeconds = Mathf.Max(0f, hitCooldownSeconds);
            respawnSeconds = Mathf.Max(0f, respawnSeconds);
        }
    }

    /// <summary>
    /// Authored node definitions; a node's stable network id is its index + 1. A node envelope stores only
    /// that compact id; the authority resolves it here before awarding an item.
    /// </summary>
    [CreateAssetMenu(menuName = "QuasaVik/Gather Node Database")]
    public sealed class GatherNodeDatabase : ScriptableObject
    {
        public List<GatherNodeDefinition> nodes = new List<GatherNodeDefinition>();

        /// <summary>
        /// These caches are rebuilt on demand by EnsureLookup. _lookupCount of -1 forces a rebuild
        /// on the next lookup.
        /// </summary>
        [System.NonSerialized] private Dictionary<string, ushort> _byId;
        [System.NonSerialized] private int _lookupCount = -1;

        /// <summary>
        /// Capped at ushort.MaxValue, so entries past 65535 can never be addressed by a network id.
        /// </summary>
        public int Count => nodes == null ? 0 : Mathf.Min(nodes.Count, ushort.MaxValue);

        public GatherNodeDefinition Get(ushort networkId)
        {
            // Id 0 always misses, and id 1 maps to nodes[0]. A null list entry comes back as null.
            return networkId > 0 && networkId <= Count ? nodes[networkId - 1] : null;
        }

        public bool TryGetById(string id, out GatherNodeDefinition definition, out ushort networkId)
        {
            definition = null;
            networkId = 0;
            // A null or empty id returns false without building the lookup.
            if (string.IsNullOrEmpty(id)) return false;
            EnsureLookup();
            if (!_byId.TryGetValue(id, out networkId)) return false;
            // networkId is at least 1 here because EnsureLookup stores i + 1.
            definition = nodes[networkId - 1];
            return true;
        }

        /// <summary>
        /// Clears the cache so the next lookup rebuilds it from the current list.
        /// </summary>
        public void Invalidate() { _byId = null; _lookupCount = -1; }

        /// <summary>
        /// Appends every problem it finds rather than stopping at the first one. It returns true
        /// only when this call added no messages, and a null list counts as valid.
        /// </summary>
        public bool Validate(List<string> errors)
        {
            if (errors == null) throw new System.ArgumentNullException(nameof(errors));
            int before = errors.Count;
            if (nodes == null) return true;
            if (nodes.Count > ushort.MaxValue)
                errors.Add($"Gather node database has {nodes.Count} entries; at most {ushort.MaxValue} are addressable.");

            // Uses ordinal comparison, the same as the runtime lookup, so a duplicate reported
            // here is the same one EnsureLookup collapses.
            var ids = new Dictionary<string, int>(System.StringComparer.Ordinal);
            for (int i = 0; i < nodes.Count; i++)
            {
                GatherNodeDefinition node = nodes[i];
                if (node == null) { errors.Add($"Gather node database entry {i} is null."); continue; }
                if (string.IsNullOrWhiteSpace(node.id))
                    errors.Add($"Gather node '{node.name}' (entry {i}) has an empty id.");
                else if (ids.TryGetValue(node.id, out int previous))
                    errors.Add($"Gather node id '{node.id}' is used by entries {previous} and {i}.");
                else ids.Add(node.id, i);

                if (node.output == null) errors.Add($"Gather node '{node.id}' has no output item.");
                // A tool-gated node with power 0 would let any tool of that kind gather, so this
                // is reported as an error.
                if (node.requiredTool != ToolKind.None && node.minimumPower < 1)
                    errors.Add($"Gather node '{node.id}' requires a tool but has minimum power below 1.");
            }
            return errors.Count == before;
        }

        /// <summary>
        /// Both Unity callbacks drop the cache, so edits and reloads rebuild it lazily.
        /// </summary>
        private void OnEnable() => Invalidate();
        private void OnValidate() => Invalidate();

        private void EnsureLookup()
        {
            int count = Count;
            // A rebuild happens only when the cache is cleared or the entry count changes. An id
            // edit that keeps the count the same needs Invalidate.
            if (_byId != null && _lookupCount == count) return;
            var byId = new Dictionary<string, ushort>(count, System.StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                GatherNodeDefinition node = nodes[i];
                // With duplicate ids the first entry keeps the id and later ones cannot be reached
                // by string id.
                if (node != null && !string.IsNullOrEmpty(node.id) && !byId.ContainsKey(node.id))
                    byId.Add(node.id, (ushort)(i + 1));
            }
            _byId = byId;
            _lookupCount = count;
        }
    }

    /// <summary>
    /// One loaded node's charge budget and refresh timer. Time is injected as a monotonic number so
    /// the same evaluation runs in tests, on the server, and for HUD prediction.
    /// </summary>
    public sealed class GatherNodeState
    {
        private readonly GatherNodeDefinition _definition;
        private int _remainingHits;
        /// <summary>
        /// NegativeInfinity means no cooldown is pending.
        /// </summary>
        private double _nextHitAt;
        /// <summary>
        /// PositiveInfinity means no respawn is scheduled.
        /// </summary>
        private double _respawnAt;

        public GatherNodeState(GatherNodeDefinition definition)
        {
            _definition = definition;
            Reset();
        }

        public GatherNodeDefinition Definition => _definition;
        public int RemainingHits => _remainingHits;
        public bool IsDepleted => _remainingHits <= 0;
        public double NextHitAt => _nextHitAt;
        public double RespawnAt => _respawnAt;

        public void Reset()
        {
            // A null definition starts at 0 hits, so the node is depleted from the start. It also
            // never respawns, because _respawnAt stays infinite.
            _remainingHits = _definition != null ? _definition.EffectiveHits : 0;
            _nextHitAt = double.NegativeInfinity;
            _respawnAt = double.PositiveInfinity;
        }

        public bool Refresh(double now)
        {
            // Resets only when the node is depleted, the clock is finite, a respawn was scheduled,
            // and now has reached it. Returns true when that reset happened.
            if (!IsDepleted || double.IsNaN(now) || double.IsInfinity(now) ||
                double.IsPositiveInfinity(_respawnAt) || now < _respawnAt) return false;
            Reset();
            return true;
        }

        public GatherResult Evaluate(double now, ItemDefinition heldItem)
        {
            // Predicts without spending anything. The only state it can change is the respawn
            // reset done by Refresh.
            Refresh(now);
            GatherReject reject = GatheringRules.Evaluate(_definition, _remainingHits, _nextHitAt, now,
                                                          heldItem, out int yield);
            return Snapshot(reject, reject == GatherReject.None ? yield : 0);
        }

        /// <summary>
        /// Spends one hit when valid. A rejected attempt leaves the node's charges and timers untouched.
        /// </summary>
        public GatherResult TryGather(double now, ItemDefinition heldItem)
        {
            Refresh(now);
            GatherReject reject = GatheringRules.Evaluate(_definition, _remainingHits, _nextHitAt, now,
                                                          heldItem, out int yield);
            // A rejected attempt returns before any field changes.
            if (reject != GatherReject.None) return Snapshot(reject, 0);

            _remainingHits--;
            // The cooldown is measured from this accepted hit. A later call at now == _nextHitAt
            // passes, because Evaluate rejects only when now is strictly earlier.
            _nextHitAt = AddFinite(now, _definition.EffectiveCooldown);
            if (_remainingHits <= 0)
            {
                float respawn = _definition.EffectiveRespawn;
                // respawnSeconds of 0 leaves the node depleted for good, because Refresh never
                // resets an infinite _respawnAt.
                _respawnAt = respawn > 0f ? AddFinite(now, respawn) : double.PositiveInfinity;
            }
            return Snapshot(GatherReject.None, yield);
        }

        private GatherResult Snapshot(GatherReject reject, int yield)
        {
            return new GatherResult(reject, yield, _remainingHits, IsDepleted, _nextHitAt, _respawnAt);
        }

        /// <summary>
        /// A negative delta counts as zero, and an overflow to infinity becomes double.MaxValue.
        /// This keeps finite timers finite, so the infinity sentinels keep their meaning.
        /// </summary>
        private static double AddFinite(double value, double delta)
        {
            double result = value + System.Math.Max(0d, delta);
            return double.IsInfinity(result) ? double.MaxValue : result;
        }
    }

    /// <summary>
    /// An immutable snapshot. Yield is 0 whenever Reject is not None.
    /// </summary>
    public readonly struct GatherResult
    {
        public readonly GatherReject Reject;
        public readonly int Yield;
        public readonly int RemainingHits;
        public readonly bool Depleted;
        public readonly double NextHitAt;
        public readonly double RespawnAt;
        public bool Accepted => Reject == GatherReject.None;

        public GatherResult(GatherReject reject, int yield, int remainingHits, bool depleted,
                            double nextHitAt, double respawnAt)
        {
            Reject = reject; Yield = yield; RemainingHits = remainingHits; Depleted = depleted;
            NextHitAt = nextHitAt; RespawnAt = respawnAt;
        }
    }

    /// <summary>Pure content/economy math; ownership of nodes, replication, and clocks stays in the manager.</summary>
    public static class GatheringRules
    {
        public static GatherReject Evaluate(GatherNodeDefinition definition, int remainingHits,
                                            double nextHitAt, double now,
                                            ItemDefinition heldItem, out int yield)
        {
            yield = 0;
            // Checked first, so a NaN or infinite clock is always reported as InvalidNode rather
            // than Cooldown.
            if (!IsValid(definition) || double.IsNaN(now) || double.IsInfinity(now))
                return GatherReject.InvalidNode;
            if (remainingHits <= 0) return GatherReject.Depleted;
            if (now < nextHitAt) return GatherReject.Cooldown;

            // Bare-handed nodes keep power at 0, so they never earn bonus yield whatever is held.
            int power = 0;
            if (definition.requiredTool != ToolKind.None)
            {
                // A null held item counts as an empty hand, which fails any tool requirement.
                if (heldItem == null || heldItem.tool.kind != definition.requiredTool)
                    return GatherReject.WrongTool;
                power = Mathf.Max(0, heldItem.tool.gatherPower);
                if (power < Mathf.Max(0, definition.minimumPower)) return GatherReject.ToolTooWeak;
            }

            // Worked example: yield 1, minimumPower 1, bonusYieldPerPower 2 and held power 3 give
            // 1 + (3 - 1) * 2 = 5. The sum is computed in long and then clamped to int.MaxValue.
            long computed = definition.EffectiveYield;
            if (definition.requiredTool != ToolKind.None && definition.bonusYieldPerPower > 0)
                computed += (long)Mathf.Max(0, power - Mathf.Max(0, definition.minimumPower)) * definition.bonusYieldPerPower;
            yield = (int)System.Math.Min(int.MaxValue, computed);
            return GatherReject.None;
        }

        public static bool IsValid(GatherNodeDefinition definition)
        {
            // Any node that fails this check is rejected as InvalidNode before its charges are
            // looked at.
            return definition != null && !string.IsNullOrWhiteSpace(definition.id) && definition.output != null
                && definition.EffectiveHits > 0 && definition.EffectiveYield > 0;
        }
    }
}
