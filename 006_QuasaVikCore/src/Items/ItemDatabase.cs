using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuasaVik.Core.Items
{
    /// <summary>
    /// The only concrete <see cref="IItemCatalog"/>. Network ids are
    /// 1-based list positions: 0 stays the inventory's "empty" sentinel and a list longer than
    /// <see cref="ushort.MaxValue"/> only exposes its first 65 535 entries.
    /// </summary>
    /// <remarks>
    /// Reordering, inserting or removing entries PERMANENTLY re-keys every saved inventory — new items
    /// belong at the end of the list. The lookup maps behind <see cref="IItemCatalog.TryGetById"/> are
    /// built lazily and rebuilt whenever the inspector edits the asset or the entry count changes; a
    /// same-size rename/swap of entries should still call <see cref="Invalidate"/> before relying on
    /// id lookup.
    /// </remarks>
    [CreateAssetMenu(menuName = "QuasaVik/Item Database")]
    public sealed class ItemDatabase : ScriptableObject, IItemCatalog
    {
        /// <summary>Item assets in load order; list position + 1 is the network id, so this order is a
        /// DATA CONTRACT — events and recipes reference ids, never positions.</summary>
        public List<ItemDefinition> items = new List<ItemDefinition>();

        /// <summary>
        /// Fallback material for generated item visuals;
        /// <see cref="Validate"/> does not check it.
        /// </summary>
        public Material fallbackMaterial;

        [NonSerialized] private Dictionary<string, ushort> _byId;
        [NonSerialized] private Dictionary<ItemDefinition, ushort> _byDefinition;
        /// <summary>
        /// -1 can never equal a real Count, so the first lookup always builds the maps.
        /// </summary>
        [NonSerialized] private int _lookupBuiltForCount = -1;

        /// <inheritdoc />
        public int Count => items == null ? 0 : Math.Min(items.Count, ushort.MaxValue);

        /// <inheritdoc />
        public ItemDefinition Get(ushort networkId)
        {
            // Ids past Count return null, which also hides entries beyond 65 535.
            return networkId == 0 || networkId > Count ? null : items[networkId - 1];
        }

        /// <inheritdoc />
        public bool TryGetById(string id, out ItemDefinition def, out ushort networkId)
        {
            def = null;
            networkId = 0;
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            EnsureLookup();
            if (!_byId.TryGetValue(id, out networkId))
            {
                return false;
            }

            // The id came from the map built over the first Count entries, so networkId - 1
            // indexes a non-null definition.
            def = items[networkId - 1];
            return true;
        }

        /// <inheritdoc />
        public bool TryGetNetworkId(ItemDefinition def, out ushort networkId)
        {
            networkId = 0;
            if (def == null)
            {
                return false;
            }

            EnsureLookup();
            return _byDefinition.TryGetValue(def, out networkId);
        }

        /// <inheritdoc />
        public int MaxStack(ushort networkId)
        {
            ItemDefinition def = Get(networkId);
            return def == null ? 0 : def.EffectiveMaxStack;
        }

        /// <summary>
        /// Clears the lazy caches; the next lookup rebuilds them. Called automatically on enable and
        /// on inspector edits; call manually after a same-size rename, remove-and-insert, or swap of
        /// entries.
        /// </summary>
        public void Invalidate()
        {
            _byId = null;
            _byDefinition = null;
            _lookupBuiltForCount = -1;
        }

        /// <summary>
        /// Structural health of the list for import reporting: false with one message per problem,
        /// naming each item by its asset name. Checked: more items than the 65 535 addressable ones,
        /// null entries, empty/whitespace ids, duplicate ids, and armour entries with
        /// no wearable slot (unequippable). Material and prefab references are intentionally NOT
        /// validated here.
        /// </summary>
        public bool Validate(List<string> errors)
        {
            if (errors == null)
            {
                throw new ArgumentNullException(nameof(errors));
            }

            int errorsBefore = errors.Count;
            if (items == null)
            {
                // An absent list counts as healthy: there is nothing to check.
                return true;
            }

            if (items.Count > ushort.MaxValue)
            {
                errors.Add(
                    $"Item database has {items.Count} items; at most {ushort.MaxValue} are addressable.");
            }

            // Ordinal comparison matches the lookup map, so "Copper" and "copper" count as
            // different ids in both.
            var seenIds = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < items.Count; index++)
            {
                ItemDefinition def = items[index];
                if (def == null)
                {
                    errors.Add($"Item database entry {index} is null.");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(def.id))
                {
                    errors.Add($"Item '{def.name}' (entry {index}) has an empty id.");
                    // An empty id skips the duplicate and armour checks for that entry, giving one
                    // message per bad entry.
                    continue;
                }

                if (seenIds.TryGetValue(def.id, out int firstIndex))
                {
                    errors.Add($"Item id '{def.id}' is used by entries {firstIndex} and {index}.");
                }
                else
                {
                    seenIds.Add(def.id, index);
                }

                if (def.category == ItemCategory.Armor && def.armor.slot == ArmorSlot.None)
                {
                    errors.Add($"Armor item '{def.id}' has no armor slot.");
                }
            }

            return errors.Count == errorsBefore;
        }

        private void EnsureLookup()
        {
            int count = Count;
            // Only a change in count triggers a rebuild; same-size edits need Invalidate.
            if (_byId != null && _lookupBuiltForCount == count)
            {
                return;
            }

            // Ordinal, matching Validate's duplicate check, so a lookup never resolves an id that
            // Validate would treat as distinct.
            var byId = new Dictionary<string, ushort>(count, StringComparer.Ordinal);
            var byDefinition = new Dictionary<ItemDefinition, ushort>(count);
            for (int index = 0; index < count; index++)
            {
                ItemDefinition def = items[index];
                if (def == null)
                {
                    continue;
                }

                // A null entry keeps its position, so later items keep their ids: removing the
                // null would re-key everything after it.
                var networkId = (ushort)(index + 1);
                // A definition listed twice keeps its first, lowest id.
                if (!byDefinition.ContainsKey(def))
                {
                    byDefinition.Add(def, networkId);
                }

                // First occurrence keeps the id, so inspector duplicates resolve stably to the
                // lowest id instead of silently swapping under hot-reload.
                if (!string.IsNullOrEmpty(def.id) && !byId.ContainsKey(def.id))
                {
                    byId.Add(def.id, networkId);
                }
            }

            _byId = byId;
            _byDefinition = byDefinition;
            _lookupBuiltForCount = count;
        }

        private void OnEnable()
        {
            Invalidate();
        }

        private void OnValidate()
        {
            // The caches are cleared before validating, so any lookup afterwards reflects the
            // edited list.
            Invalidate();
            var problems = new List<string>();
            if (Validate(problems))
            {
                return;
            }

            foreach (string problem in problems)
            {
                Debug.LogWarning($"[QuasaVik][Items] {problem}", this);
            }
        }
    }
}
