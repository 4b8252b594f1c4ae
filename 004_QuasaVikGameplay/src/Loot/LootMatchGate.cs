using System;
using UnityEngine;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;

namespace QuasaVik.Gameplay.Loot
{
    // Loot code's read-only view of the match. MatchControllerBase owns the match flow; nothing
    // here caches state or writes anything.
    public static class LootMatchGate
    {
        static Action s_ChestRefillRequested;

        // Inventory screens and transfers are only open while the match runs.
        public static bool InventoryAllowed
        {
            get
            {
                MatchControllerBase match = ActiveController;
                return match != null && match.IsMatchRunning;
            }
        }

        // World interaction additionally requires that movement is not frozen.
        public static bool WorldInteractionAllowed
        {
            get
            {
                MatchControllerBase match = ActiveController;
                return match != null && match.IsMatchRunning && !match.IsMovementFrozen;
            }
        }
        public static bool IsEnded
        {
            get
            {
                MatchControllerBase match = ActiveController;
                // False without a spawned controller, so a torn-down match never reads as ended.
                return match != null && match.Stage.Value == MatchStage.Ended;
            }
        }

        public static float KillHeight
        {
            get
            {
                MatchControllerBase match = ActiveController;
                MatchLayout layout = match != null ? match.Layout : null;
                // With no active match or layout nothing is below the kill height, since negative
                // infinity is below every position.
                return layout != null ? layout.killHeight : float.NegativeInfinity;
            }
        }

        // Relays the match controller's chest refill request. Each listener runs on its own: an
        // exception in one is logged and does not stop the others.
        public static event Action ChestRefillRequested
        {
            add
            {
                // Null listeners are ignored so they cannot trigger a relay subscription.
                if (value == null) return;
                s_ChestRefillRequested += value;
                // Removing before adding keeps exactly one relay subscription no matter how many
                // listeners are added.
                MatchControllerBase.ServerChestRefillRequested -= OnServerChestRefillRequested;
                MatchControllerBase.ServerChestRefillRequested += OnServerChestRefillRequested;
            }
            remove
            {
                s_ChestRefillRequested -= value;
                // The relay unsubscribes once the last listener leaves, so the controller holds no
                // handler for an empty event.
                if (s_ChestRefillRequested == null)
                    MatchControllerBase.ServerChestRefillRequested -= OnServerChestRefillRequested;
            }
        }

        // The match's team rules; false once the match is gone.
        public static bool AreTeammates(PlayerAvatar a, PlayerAvatar b)
        {
            MatchControllerBase match = ActiveController;
            return match != null && a != null && b != null && match.ServerAreTeammates(a, b);
        }

        // A controller that is not spawned no longer owns the match.
        static MatchControllerBase ActiveController
        {
            get
            {
                MatchControllerBase match = MatchControllerBase.Active;
                return match != null && match.IsSpawned ? match : null;
            }
        }

        // Domain reload off: Unity does not restore static fields between play sessions.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            s_ChestRefillRequested = null;
        }

        static void OnServerChestRefillRequested(MatchControllerBase controller)
        {
            Action handler = s_ChestRefillRequested;
            if (handler == null) return;
            // Listeners are invoked one by one from a snapshot, so a throwing listener or one that
            // unsubscribes mid-call does not skip the rest.
            Delegate[] listeners = handler.GetInvocationList();
            for (int i = 0; i < listeners.Length; i++)
            {
                try { ((Action)listeners[i])(); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        }
    }
}
