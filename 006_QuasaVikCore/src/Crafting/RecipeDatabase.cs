/*
 * Ordered recipe list that gives each recipe a numeric network id equal to its list position plus
 * one, with 0 reserved for none. Lookups by string id or by definition go through two dictionaries
 * that EnsureLookup builds lazily and rebuilds when the addressable count changes. Invalidate
 * drops them and runs on enable and on every editor change. Validate reports structural problems
 * in the list, and OnValidate logs them as warnings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuasaVik.Core.Crafting
{
    /// <summary>
    /// Keep this ASSET identical in Client/Resources and Server/Data (it is
    /// what makes string recipe ids safe on the wire).
    /// </summary>
    [CreateAssetMenu(menuName = "QuasaVik/Recipe Database")]
    public sealed class RecipeDatabase : ScriptableObject
    {
        public List<RecipeDefinition> recipes = new List<RecipeDefinition>();

        [NonSerialized] private Dictionary<string, ushort> _byId;
        [NonSerialized] private Dictionary<RecipeDefinition, ushort> _byDefinition;
        /// <summary>
        /// -1 forces the first lookup to build; afterwards it records the count the dictionaries
        /// were built for.
        /// </summary>
        [NonSerialized] private int _lookupBuiltForCount = -1;

        /// <summary>
        /// Capped at ushort.MaxValue so every addressable entry has a ushort network id; entries
        /// past that cap are unreachable.
        /// </summary>
        public int Count => recipes == null ? 0 : Math.Min(recipes.Count, ushort.MaxValue);

        public RecipeDefinition Get(ushort networkId)
        {
            // Id 0 and ids beyond Count return null; a null list slot also comes back as null.
            if (networkId == 0 || networkId > Count)
                return null;

            return recipes[networkId - 1];
        }

        public bool TryGetById(string id, out RecipeDefinition recipe, out ushort networkId)
        {
            recipe = null;
            networkId = 0;
            if (string.IsNullOrEmpty(id))
                return false;

            EnsureLookup();
            if (!_byId.TryGetValue(id, out networkId))
                return false;

            // Ids stored in _byId are the list index plus one, so the list slot is networkId - 1.
            recipe = recipes[networkId - 1];
            return true;
        }

        public bool TryGetNetworkId(RecipeDefinition recipe, out ushort networkId)
        {
            networkId = 0;
            if (recipe == null)
                return false;

            EnsureLookup();
            return _byDefinition.TryGetValue(recipe, out networkId);
        }

        /// <summary>
        /// The rebuild check compares only the count, so replacing or reordering entries without
        /// changing the count needs this call before the next lookup.
        /// </summary>
        public void Invalidate()
        {
            _byId = null;
            _byDefinition = null;
            _lookupBuiltForCount = -1;
        }

        /// <summary>Structural problems: empty/duplicate ids, null outputs, no inputs.</summary>
        public bool Validate(List<string> errors)
        {
            if (errors == null)
                throw new ArgumentNullException(nameof(errors));

            // Only errors added by this call decide the result, so a caller may pass a list that
            // already holds messages. A null recipe list counts as valid.
            int before = errors.Count;
            if (recipes == null)
                return true;

            if (recipes.Count > ushort.MaxValue)
                errors.Add("Recipe database has " + recipes.Count + " recipes; at most " + ushort.MaxValue + " are addressable.");

            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < recipes.Count; i++)
            {
                RecipeDefinition recipe = recipes[i];
                if (recipe == null)
                {
                    errors.Add("Recipe database entry " + i + " is null.");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(recipe.id))
                    errors.Add("Recipe '" + recipe.name + "' (entry " + i + ") has an empty id.");
                else if (seen.TryGetValue(recipe.id, out int first))
                    errors.Add("Recipe id '" + recipe.id + "' is used by entries " + first + " and " + i + ".");
                else
                    seen.Add(recipe.id, i);

                if (recipe.output == null)
                    errors.Add("Recipe '" + recipe.name + "' (entry " + i + ") has no output item.");

                if (recipe.inputs == null || recipe.inputs.Count == 0)
                {
                    errors.Add("Recipe '" + recipe.name + "' (entry " + i + ") has no inputs.");
                }
                else
                {
                    for (int j = 0; j < recipe.inputs.Count; j++)
                    {
                        if (recipe.inputs[j] == null || recipe.inputs[j].item == null)
                            errors.Add("Recipe '" + recipe.name + "' (entry " + i + ") input " + j + " has no item.");
                    }
                }
            }

            return errors.Count == before;
        }

        private void EnsureLookup()
        {
            int count = Count;
            if (_byId != null && _lookupBuiltForCount == count)
                return;

            var byId = new Dictionary<string, ushort>(count, StringComparer.Ordinal);
            var byDefinition = new Dictionary<RecipeDefinition, ushort>(count);
            for (int i = 0; i < count; i++)
            {
                RecipeDefinition recipe = recipes[i];
                if (recipe == null)
                    continue;

                // Duplicates keep the first slot: a repeated id or a definition listed twice
                // resolves to its earliest index, and null or empty ids are not indexed.
                ushort networkId = (ushort)(i + 1);
                if (!byDefinition.ContainsKey(recipe))
                    byDefinition.Add(recipe, networkId);

                if (!string.IsNullOrEmpty(recipe.id) && !byId.ContainsKey(recipe.id))
                    byId.Add(recipe.id, networkId);
            }

            _byId = byId;
            _byDefinition = byDefinition;
            _lookupBuiltForCount = count;
        }

        /// <summary>
        /// The non-serialized caches are cleared whenever the asset is enabled, so they are rebuilt
        /// from the current list.
        /// </summary>
        private void OnEnable() => Invalidate();

        private void OnValidate()
        {
            Invalidate();

            var errors = new List<string>();
            if (Validate(errors))
                return;

            foreach (string error in errors)
                Debug.LogWarning("[QuasaVik][Crafting] " + error, this);
        }
    }
}
