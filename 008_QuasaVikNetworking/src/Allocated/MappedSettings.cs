/*
 * Plain data holder with public fields for core match settings, mode runtime settings, a string
 * list, player and team minimums, and a string map.
 */
using System.Collections.Generic;
using QuasaVik.Core.Config;
using QuasaVik.Core.Modes;

namespace QuasaVik.Networking.Allocated
{
    public sealed class MappedSettings
    {
        public MatchSettings Core;
        public IModeRuntimeSettings Mode;
        public IReadOnlyList<string> Ignored;
        public int MinPlayers;
        public int MinTeams;
        public IReadOnlyDictionary<string, string> Values;
    }
}
