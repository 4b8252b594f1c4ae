/*
 * Keeps the 64 most recent accepted combat events (source, victim, position, server time) in a
 * static ring for server-side readers. Emit writes over the oldest entry once the ring is full,
 * and TryGetNewest reads entries back by age, with 0 the newest. ProjectileService emits here when
 * projectile damage lands. Reset clears the ring at subsystem registration.
 */
using System;
using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>Server-only bounded trace of accepted combat pressure for NPC reads.</summary>
    public readonly struct ServerCombatNoiseEvent
    {
        public ServerCombatNoiseEvent(PlayerAvatar source, PlayerAvatar victim, Vector3 position, double time)
        {
            Source = source;
            Victim = victim;
            Position = position;
            Time = time;
        }

        public PlayerAvatar Source { get; }
        public PlayerAvatar Victim { get; }
        public Vector3 Position { get; }
        public double Time { get; }
    }

    public static class ServerCombatNoise
    {
        public const int Capacity = 64;

        private static readonly ServerCombatNoiseEvent[] s_Events = new ServerCombatNoiseEvent[Capacity];
        private static int s_Count;
        private static int s_Next;

        public static int Count => s_Count;

        public static void Emit(PlayerAvatar source, PlayerAvatar victim, Vector3 position, double time)
        {
            // Events with a missing avatar or a non-finite time are dropped without being stored.
            if (source == null || victim == null || double.IsNaN(time) || double.IsInfinity(time)) return;
            s_Events[s_Next] = new ServerCombatNoiseEvent(source, victim, position, time);
            // s_Next is the slot for the next write; s_Count stops growing at Capacity.
            s_Next = (s_Next + 1) % Capacity;
            if (s_Count < Capacity) s_Count++;
        }

        /// <summary>Index 0 is the newest event retained in the fixed ring.</summary>
        public static bool TryGetNewest(int newestIndex, out ServerCombatNoiseEvent value)
        {
            if (newestIndex < 0 || newestIndex >= s_Count)
            {
                value = default(ServerCombatNoiseEvent);
                return false;
            }
            // Counts back from the last write, wrapping around. Example: s_Next 2 and index 3 give
            // -2, which becomes slot 62.
            int slot = s_Next - 1 - newestIndex;
            if (slot < 0) slot += Capacity;
            value = s_Events[slot];
            return true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Array.Clear(s_Events, 0, s_Events.Length);
            s_Count = 0;
            s_Next = 0;
        }
    }
}
