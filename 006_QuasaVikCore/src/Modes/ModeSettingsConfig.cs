using System.Collections.Generic;
using UnityEngine;
using QuasaVik.Core.Config;

namespace QuasaVik.Core.Modes
{
    /// <summary>
    /// Marker base for a mode's immutable setting schema asset. It exposes the
    /// declared keys and a typed runtime factory; concrete rules create their
    /// own runtime view and read only that view.
    /// </summary>
    public abstract class ModeSettingsConfig : ScriptableObject
    {
        public abstract IReadOnlyList<SettingKey> Keys { get; }

        /// <summary>
        /// Built per match from the core settings plus string overrides; source records where the
        /// overrides came from.
        /// </summary>
        public abstract IModeRuntimeSettings CreateRuntime(
            MatchSettings core,
            IReadOnlyDictionary<string, string> overrides,
            SettingSource source);
    }
}
