/*
 * Recipe asset holding ingredients, output item and count, required station and craft time;
 * OnValidate normalises edited values.
 */
using System.Collections.Generic;
using QuasaVik.Core.Items;
using UnityEngine;

namespace QuasaVik.Core.Crafting
{
    /// <summary>
    /// Pure data, no UI fields.
    /// </summary>
    [CreateAssetMenu(menuName = "QuasaVik/Recipe")]
    public sealed class RecipeDefinition : ScriptableObject
    {
        public string id;
        public List<RecipeIngredient> inputs = new List<RecipeIngredient>();
        public ItemDefinition output;
        public int outputCount = 1;
        public CraftingStationType station;
        public float craftSeconds = 1f;

        /// <summary>
        /// Editor-side normalisation: trims the id, raises outputCount and each ingredient count to
        /// at least 1 and floors craftSeconds at 0; null ingredients are skipped.
        /// </summary>
        private void OnValidate()
        {
            if (id != null)
                id = id.Trim();

            if (outputCount < 1)
                outputCount = 1;

            if (craftSeconds < 0f)
                craftSeconds = 0f;

            if (inputs == null)
                return;

            foreach (RecipeIngredient ingredient in inputs)
            {
                if (ingredient != null && ingredient.count < 1)
                    ingredient.count = 1;
            }
        }
    }

    [System.Serializable]
    public sealed class RecipeIngredient
    {
        public ItemDefinition item;
        /// <summary>
        /// The owning recipe's OnValidate raises values below 1 to 1, and CraftingRules treats them
        /// as 1.
        /// </summary>
        public int count = 1;
    }
}
