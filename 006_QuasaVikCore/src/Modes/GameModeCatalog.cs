/*
 * Holds a world's ordered list of mode definitions and finds one by exact, case-sensitive ordinal
 * id match, skipping null entries; the first match in array order wins, so a later entry with a
 * duplicate id is never returned.
 */
using System;
using UnityEngine;

namespace QuasaVik.Core.Modes
{
    /// <summary>The ordered set of game modes one world exposes.</summary>
    public sealed class GameModeCatalog : ScriptableObject
    {
        public string defaultModeId = "survival-games";

        public GameModeDefinition[] modes = Array.Empty<GameModeDefinition>();

        public bool TryGet(string modeId, out GameModeDefinition definition)
        {
            definition = null;
            // A null id or a null array reports not found, with definition left null.
            if (modeId == null || modes == null) return false;
            for (int i = 0; i < modes.Length; i++)
            {
                if (modes[i] == null) continue;
                if (string.Equals(modes[i].modeId, modeId, StringComparison.Ordinal))
                {
                    definition = modes[i];
                    return true;
                }
            }

            return false;
        }
    }
}
