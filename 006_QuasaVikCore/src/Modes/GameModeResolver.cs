using System;
using UnityEngine;

namespace QuasaVik.Core.Modes
{
    /// <summary>
    /// Turns a requested (mode, variant) pair into an
    /// <see cref="ActiveGameMode"/>, applying defaults and rejecting anything
    /// unknown, disabled, mismatched, or spatially incomplete explicitly
    /// rather than guessing a game type. Pure: catalog in, mode out (or a
    /// stable error token), no Unity scene or network access.
    /// </summary>
    public static class GameModeResolver
    {
        public const string InvalidId = "invalid_id";

        public const string UnknownMode = "unknown_mode";

        public const string ModeNotEnabled = "mode_not_enabled";

        public const string UnknownVariant = "unknown_variant";

        public const string VariantDisabled = "variant_disabled";

        public const string ModuleMismatch = "module_mismatch";

        public const string NoMatchScene = "no_match_scene";

        public const string TeamsUnavailable = "teams_unavailable";

        /// <summary>
        /// Resolve a requested pair. Empty-or-null ids default (catalog
        /// defaultModeId/defaultVariantId); <paramref name="expectedModule"/>
        /// is the loaded rules-module instance's category ("SurvivalGames",
        /// "CaptureTheFlag") so a world only hosts the module it built for;
        /// null skips that check. Never guesses: returns false with an error
        /// token and <paramref name="mode"/> set to
        /// <see cref="ActiveGameMode.Fallback"/>, or resolves with a null
        /// error. Null catalog degrades to
        /// <see cref="ActiveGameMode.Fallback"/> for standalone dev startup.
        /// </summary>
        public static bool TryResolve(GameModeCatalog catalog, string modeId, string variantId, string expectedModule, out ActiveGameMode mode, out string error)
        {
            // The fallback is set first so every failure returns a defined mode.
            mode = ActiveGameMode.Fallback;

            bool modeIdBlank = string.IsNullOrEmpty(modeId);
            bool variantIdBlank = string.IsNullOrEmpty(variantId);
            // Blank ids skip grammar validation because they mean "use the default".
            if ((!modeIdBlank && !ModeIds.IsValid(modeId)) || (!variantIdBlank && !ModeIds.IsValid(variantId)))
            {
                error = InvalidId;
                return false;
            }

            if (catalog == null)
            {
                // Blank ids are passed as null, so the fallback comparison treats them as
                // accepted.
                return ResolveWithoutCatalog(modeIdBlank ? null : modeId, variantIdBlank ? null : variantId, expectedModule, out error);
            }

            string requestedModeId = modeIdBlank ? catalog.defaultModeId : modeId;
            if (!catalog.TryGet(requestedModeId, out GameModeDefinition definition))
            {
                error = UnknownMode;
                return false;
            }

            // Only the Enabled state resolves; every other state is rejected.
            if (definition.state != ModeState.Enabled)
            {
                error = ModeNotEnabled;
                return false;
            }

            string requestedVariantId = variantIdBlank ? definition.defaultVariantId : variantId;
            if (!definition.TryGetVariant(requestedVariantId, out GameModeVariant variant))
            {
                error = UnknownVariant;
                return false;
            }

            if (!variant.enabled)
            {
                error = VariantDisabled;
                return false;
            }

            // Checked after the variant so unknown or disabled errors take precedence over a
            // module mismatch.
            if (expectedModule != null && !string.Equals(definition.gameModule, expectedModule, StringComparison.Ordinal))
            {
                error = ModuleMismatch;
                return false;
            }

            // A variant that names no match scene cannot host a match, so it fails here rather
            // than at scene load.
            if (string.IsNullOrEmpty(variant.matchScene))
            {
                error = NoMatchScene;
                return false;
            }

            mode = new ActiveGameMode(definition, variant);
            error = null;
            return true;
        }

        /// <summary>
        /// Lightweight, Unity-free description of a request for logs and
        /// diagnostics: <c>"survival-games/solo"</c> with blank or null ids
        /// defaulting to the catalog defaults (two well-known fallback ids
        /// when no catalog is loaded) and unknown segments shown verbatim
        /// ("default" when still blank). Not a resolution result.
        /// </summary>
        public static string DescribeRequest(GameModeCatalog catalog, string modeId, string variantId)
        {
            string describedMode = !string.IsNullOrEmpty(modeId)
                ? modeId
                : catalog != null
                    ? catalog.defaultModeId
                    : ActiveGameMode.Fallback.ModeId;

            string describedVariant = variantId;
            if (string.IsNullOrEmpty(describedVariant))
            {
                if (catalog != null)
                {
                    // An unknown mode id gives no default variant, so the output shows "default".
                    describedVariant = catalog.TryGet(describedMode, out GameModeDefinition definition) ? definition.defaultVariantId : null;
                }
                else if (string.Equals(describedMode, ActiveGameMode.Fallback.ModeId, StringComparison.Ordinal))
                {
                    describedVariant = ActiveGameMode.Fallback.VariantId;
                }
            }

            return (string.IsNullOrEmpty(describedMode) ? "default" : describedMode)
                + "/" + (string.IsNullOrEmpty(describedVariant) ? "default" : describedVariant);
        }

        private static bool ResolveWithoutCatalog(string modeId, string variantId, string expectedModule, out string error)
        {
            ActiveGameMode fallback = ActiveGameMode.Fallback;
            if (modeId != null && !string.Equals(modeId, fallback.ModeId, StringComparison.Ordinal))
            {
                error = UnknownMode;
                return false;
            }

            if (variantId != null && !string.Equals(variantId, fallback.VariantId, StringComparison.Ordinal))
            {
                error = UnknownVariant;
                return false;
            }

            if (expectedModule != null && !string.Equals(fallback.GameModule, expectedModule, StringComparison.Ordinal))
            {
                error = ModuleMismatch;
                return false;
            }

            error = null;
            return true;
        }
    }
}
