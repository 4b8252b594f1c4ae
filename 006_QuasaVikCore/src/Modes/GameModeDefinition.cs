using System;
using UnityEngine;

namespace QuasaVik.Core.Modes
{
    /// <summary>
    /// One rules module and the variants it supports. <see cref="gameModule"/>
    /// names a registered module instance at runtime, never a type name or
    /// concrete class.
    /// </summary>
    [CreateAssetMenu(menuName = "QuasaVik/Modes/Game Mode")]
    public sealed class GameModeDefinition : ScriptableObject
    {
        public string modeId;

        public string gameModule;

        public string displayName;

        public ModeState state;

        public string defaultVariantId;

        /// <summary>
        /// Order matters because lookup takes the first variant with a matching id.
        /// </summary>
        public GameModeVariant[] variants = Array.Empty<GameModeVariant>();

        public string[] statKeys = Array.Empty<string>();

        /// <summary>Declared mode-specific setting schema; null when the mode has none.</summary>
        public ModeSettingsConfig settings;

        /// <summary>
        /// Returns the first match with an exact ordinal id. Null rows and a null id yield false.
        /// </summary>
        public bool TryGetVariant(string variantId, out GameModeVariant variant)
        {
            variant = null;
            if (variantId == null || variants == null) return false;
            for (int i = 0; i < variants.Length; i++)
            {
                if (variants[i] == null) continue;
                if (string.Equals(variants[i].variantId, variantId, StringComparison.Ordinal))
                {
                    variant = variants[i];
                    return true;
                }
            }

            return false;
        }
    }
}
