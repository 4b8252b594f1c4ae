/*
 * Receives the server's combat feedback messages on a client and turns them into typed events.
 * EnsureRegistered binds one named-message handler per channel to the client's
 * CustomMessagingManager, once per manager instance. Each handler runs Admit, decodes its struct
 * with ReadNetworkSerializable, checks IsWellFormed, and only then raises its event. A failure at
 * any of those three steps adds one to Dropped and ends the message there. DispatchForTest sends a
 * reader through the same handlers, and ResetStatics clears the registration, the counter and the
 * subscribers at startup.
 */
using QuasaVik.Core;
using UnityEngine;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>Client-side named-message receive path for combat feedback.
    /// Subscribers only see messages that come from the server, have the exact
    /// wire size, decode cleanly and are well formed.</summary>
    public static class CombatClientEvents
    {
        /// <summary>
        /// Handlers receive the decoded struct by readonly reference, so a subscriber cannot
        /// reassign the message it is given.
        /// </summary>
        public delegate void HitConfirmHandler(in HitConfirm message);
        public delegate void DamageTakenHandler(in DamageTaken message);
        public delegate void ProjectileSpawnHandler(in ProjectileSpawn message);
        public delegate void ProjectileEndHandler(in ProjectileEnd message);

        public static event HitConfirmHandler HitConfirmReceived;
        public static event DamageTakenHandler DamageTakenReceived;
        public static event ProjectileSpawnHandler ProjectileSpawnReceived;
        public static event ProjectileEndHandler ProjectileEndReceived;

        /// <summary>
        /// Counts messages rejected by Admit, by a decode exception or by IsWellFormed. A message
        /// with no subscriber, or one whose subscriber throws, is not counted.
        /// </summary>
        public static int Dropped { get; private set; }
        /// <summary>
        /// The manager the handlers were last registered on; EnsureRegistered compares against it
        /// to skip repeat registration.
        /// </summary>
        private static CustomMessagingManager s_Messaging;

        // Reuse one delegate per channel: a fresh method-group delegate would not
        // equal the registered instance on removal.
        private static readonly CustomMessagingManager.HandleNamedMessageDelegate s_OnHit
            = OnHitConfirm;
        private static readonly CustomMessagingManager.HandleNamedMessageDelegate s_OnDamage
            = OnDamageTaken;
        private static readonly CustomMessagingManager.HandleNamedMessageDelegate s_OnSpawn
            = OnProjectileSpawn;
        private static readonly CustomMessagingManager.HandleNamedMessageDelegate s_OnEnd
            = OnProjectileEnd;

        /// <summary>
        /// Does nothing when nm is null, is not a client, or exposes the manager already
        /// registered, so repeated calls add no duplicate handlers. A different manager instance is
        /// registered afresh.
        /// </summary>
        internal static void EnsureRegistered(NetworkManager nm)
        {
            var messaging = nm != null && nm.IsClient ? nm.CustomMessagingManager : null;
            if (messaging == null || messaging == s_Messaging) { return; }

            s_Messaging = messaging;
            messaging.RegisterNamedMessageHandler("gq.s.hit", s_OnHit);
            messaging.RegisterNamedMessageHandler("gq.s.dmg", s_OnDamage);
            messaging.RegisterNamedMessageHandler("gq.s.proj",
                s_OnSpawn);
            messaging.RegisterNamedMessageHandler("gq.s.projend", s_OnEnd);
        }

        /// <summary>TEST/harness seam: decode a captured raw message through the
        /// same validating path a live delivery uses, without a live transport.</summary>
        internal static void DispatchForTest(string message, ulong sender,
            FastBufferReader reader)
        {
            // An unknown message name matches no case, so it is neither handled nor counted in
            // Dropped.
            switch (message)
            {
                case "gq.s.hit":
                    OnHitConfirm(sender, reader);
                    break;
                case "gq.s.dmg":
                    OnDamageTaken(sender, reader);
                    break;
                case "gq.s.proj":
                    OnProjectileSpawn(sender, reader);
                    break;
                case "gq.s.projend":
                    OnProjectileEnd(sender, reader);
                    break;
            }
        }

        /// <summary>
        /// Runs before the first scene loads. Clearing s_Messaging makes the next EnsureRegistered
        /// register again, and subscribers or counts from an earlier session do not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_Messaging = null;
            Dropped = 0;
            HitConfirmReceived = null;
            DamageTakenReceived = null;
            ProjectileSpawnReceived = null;
            ProjectileEndReceived = null;
        }

        private static void OnHitConfirm(ulong sender, FastBufferReader reader)
        {
            // Requires exactly 12 unread bytes from the server. Admit counts the rejection itself,
            // so this branch only returns.
            if (!Admit(sender, reader, 12))
            {
                return;
            }
            HitConfirm message;
            try { reader.ReadNetworkSerializable(out message); }
            catch (System.Exception) { Dropped++; return; }
            if (!message.IsWellFormed) { Dropped++; return; }

            // The event is read into a local before the null check, so a subscriber removed in
            // between cannot leave a null to invoke.
            var handler = HitConfirmReceived;
            if (handler == null) { return; }
            // A throwing subscriber is logged and not counted as a drop. The multicast delegate is
            // invoked as a single call, so subscribers after the one that threw do not see this
            // message.
            try { handler(message); } catch (System.Exception e) { Debug.LogException(e); }
        }

        private static void OnDamageTaken(ulong sender, FastBufferReader reader)
        {
            // Same pipeline as OnHitConfirm, with an expected size of 6 bytes.
            if (!Admit(sender, reader, 6))
            {
                return;
            }
            DamageTaken message;
            try { reader.ReadNetworkSerializable(out message); }
            catch (System.Exception) { Dropped++; return; }
            if (!message.IsWellFormed) { Dropped++; return; }

            var handler = DamageTakenReceived;
            if (handler == null) { return; }
            try { handler(message); } catch (System.Exception e) { Debug.LogException(e); }
        }

        private static void OnProjectileSpawn(ulong sender, FastBufferReader reader)
        {
            // Same pipeline with a 50-byte size; OnProjectileEnd below uses 25.
            if (!Admit(sender, reader, 50))
            {
                return;
            }
            ProjectileSpawn message;
            try { reader.ReadNetworkSerializable(out message); }
            catch (System.Exception) { Dropped++; return; }
            if (!message.IsWellFormed) { Dropped++; return; }

            var handler = ProjectileSpawnReceived;
            if (handler == null) { return; }
            try { handler(message); } catch (System.Exception e) { Debug.LogException(e); }
        }

        private static void OnProjectileEnd(ulong sender, FastBufferReader reader)
        {
            if (!Admit(sender, reader, 25))
            {
                return;
            }
            ProjectileEnd message;
            try { reader.ReadNetworkSerializable(out message); }
            catch (System.Exception) { Dropped++; return; }
            if (!message.IsWellFormed) { Dropped++; return; }

            var handler = ProjectileEndReceived;
            if (handler == null) { return; }
            try { handler(message); } catch (System.Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Accepts only messages whose sender is NetworkManager.ServerClientId and whose unread
        /// length equals wireSize exactly. For OnDamageTaken, 7 bytes left is rejected just as 5
        /// is. An uninitialized reader counts as 0 bytes, so it never matches a positive size.
        /// </summary>
        private static bool Admit(ulong sender, FastBufferReader reader, int wireSize)
        {
            var remaining = reader.IsInitialized ? reader.Length - reader.Position : 0;
            if (sender != NetworkManager.ServerClientId || remaining != wireSize)
            {
                Dropped++;
                return false;
            }
            return true;
        }
    }
}
