/*
 * Runs a bot through a queue of abnormal attack patterns, all sent through the ordinary
 * PlayerCombat.RequestAttack path: a burst of spam clicks, a long run at a fixed interval, and
 * swings at enemies beyond any legal reach. Update must be called repeatedly. It starts the next
 * queued kind only when the local avatar and the match are spawned, the avatar is alive and PvP is
 * active. It ends the running kind early if that readiness lapses, then waits GapSeconds before
 * the next kind. Each kind logs its start and its final sent count under the cheat category.
 * Targeting and aim come from BotCombatSense.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Client.Bots
{
    /// <summary>Deliberate foul traffic for the anti-cheat smoke run. The server sees nothing but ordinary attack requests.</summary>
    public sealed class BotCombatMisbehavior
    {
        public const string AttackSpamKind = "attackSpam";
        public const string AttackRegularKind = "attackRegular";
        public const string AttackReachKind = "attackReach";
        public static readonly string[] Kinds = { AttackSpamKind, AttackRegularKind, AttackReachKind };

        public const float SpamCps = 40f;
        public const float SpamSeconds = 3f;
        public const int RegularClicks = 40;
        public const int RegularIntervalMs = 80;
        public const int ReachAttempts = 5;
        public const float ReachIntervalSeconds = 0.5f;
        public const float ReachMinDistance = 8f;
        public const float ReachMaxDistance = 12f;
        public const float ReachFallbackMargin = 0.75f;
        public const float GapSeconds = 2f;
        const string CheatLogCategory = "Cheat";

        /// <summary>
        /// Holds the requested kinds in Kinds order, whatever order the arguments list them in.
        /// </summary>
        readonly List<string> m_Queue = new List<string>(Kinds.Length);
        /// <summary>
        /// Index of the next kind to start; it advances as soon as a kind begins, so a kind cut
        /// short by lost readiness is not retried.
        /// </summary>
        int m_Index;
        string m_Active;
        double m_StartedAt;
        double m_NextAt;
        long m_RegularStartMs;
        int m_Sent;

        public BotCombatMisbehavior(LaunchArguments args)
        {
            // Each kind is checked once, so a kind repeated in the arguments is still queued once.
            foreach (string kind in Kinds)
                if (IsListed(args?.Misbehaviours, kind)) m_Queue.Add(kind);
        }

        /// <summary>
        /// Also true from the start when no kind was requested.
        /// </summary>
        public bool IsDone => m_Index >= m_Queue.Count && m_Active == null;

        public static bool IsRequested(LaunchArguments args, bool developmentProcess)
        {
            // Only a bot in a development process can enable misbehaviour.
            if (!developmentProcess || args == null || !args.IsBot) return false;
            foreach (string kind in Kinds)
                if (IsListed(args.Misbehaviours, kind)) return true;
            return false;
        }

        public static bool IsListed(IReadOnlyList<string> kinds, string kind)
        {
            if (kinds == null) return false;
            for (int i = 0; i < kinds.Count; i++)
                if (string.Equals(kinds[i], kind, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The Nth spam click lands at N/40 seconds; the count carries the truncated-frame debt exactly.</summary>
        public static int SpamDue(double elapsed)
        {
            if (double.IsNaN(elapsed) || elapsed < 0) return 0;
            // 40 clicks per second for 3 seconds gives a total of 120.
            int total = (int)Math.Round(SpamCps * SpamSeconds);
            // Click N is due once elapsed reaches (N-1)/40 s. At elapsed 0 one click is due; at
            // 0.5 s floor(20)+1 = 21 are due; from 2.975 s all 120 are due and the cap holds.
            double due = Math.Floor(elapsed * SpamCps) + 1d;
            return due >= total ? total : (int)due;
        }

        public static double RegularClickTime(long startMs, int index)
            => (startMs + index * (long)RegularIntervalMs) / 1000d;

        public void Update()
        {
            if (IsDone) return;
            double now = Time.realtimeSinceStartupAsDouble;
            PlayerCombat combat = PlayerCombat.Local;
            PlayerAvatar avatar = combat != null ? combat.Avatar : null;
            MatchControllerBase match = MatchControllerBase.Active;
            bool ready = combat != null && avatar != null && avatar.IsSpawned && avatar.IsAlive.Value
                && match != null && match.IsSpawned && match.IsPvpActive;

            if (m_Active == null)
            {
                if (!ready || now < m_NextAt) return;
                // Begin records the kind and its start time, so the switch below sends its first
                // step in this same frame.
                Begin(m_Queue[m_Index++], now);
            }

            // Readiness can drop on any later frame (death, despawn, PvP ending); the kind is then
            // closed with whatever count it reached.
            if (!ready)
            {
                End(now);
                return;
            }

            switch (m_Active)
            {
                case AttackSpamKind: StepSpam(combat, avatar, now); break;
                case AttackRegularKind: StepRegular(combat, avatar, now); break;
                case AttackReachKind: StepReach(combat, avatar, now); break;
            }
        }

        void Begin(string kind, double now)
        {
            m_Active = kind;
            m_StartedAt = now;
            // Setting m_NextAt to now lets the reach kind make its first attempt immediately.
            m_NextAt = now;
            m_Sent = 0;
            // Round up: a click that would land before the requested start would be throttled away server-side.
            m_RegularStartMs = (long)Math.Ceiling(now * 1000d);
            GqLog.Info(CheatLogCategory, kind + " start sent=0");
        }

        void End(double now)
        {
            GqLog.Info(CheatLogCategory, m_Active + " end sent=" + m_Sent.ToString(CultureInfo.InvariantCulture));
            m_Active = null;
            // m_NextAt doubles as the gap before the next kind while nothing is active.
            m_NextAt = now + GapSeconds;
        }

        void StepSpam(PlayerCombat combat, PlayerAvatar avatar, double now)
        {
            // A slow frame sends every overdue click at once, all stamped with the same current
            // time, which is what makes this a burst.
            int due = SpamDue(now - m_StartedAt);
            while (m_Sent < due)
            {
                SendAtNearest(combat, avatar, now);
                m_Sent++;
            }
            // SpamDue(double.MaxValue) is the capped total of 120.
            if (m_Sent >= SpamDue(double.MaxValue)) End(now);
        }

        void StepRegular(PlayerCombat combat, PlayerAvatar avatar, double now)
        {
            // Fire on the wire clock the request carries, so a scheduling hitch cannot compress the stretch.
            while (m_Sent < RegularClicks && RegularClickTime(m_RegularStartMs, m_Sent) <= now)
            {
                // Each click carries its scheduled time rather than now, so late frames still
                // yield requests spaced exactly 80 ms apart.
                SendAtNearest(combat, avatar, RegularClickTime(m_RegularStartMs, m_Sent));
                m_Sent++;
            }
            if (m_Sent >= RegularClicks) End(now);
        }

        void StepReach(PlayerCombat combat, PlayerAvatar avatar, double now)
        {
            // Attempts are spaced ReachIntervalSeconds apart.
            if (now < m_NextAt) return;
            CombatSettings settings = combat.Settings;
            avatar.TryGetComponent(out PlayerInventory inventory);
            // The threshold is the held item's reach plus both server allowances plus a further
            // 0.75, so a chosen target is beyond every legal distance.
            float impossible = BotCombatSense.Reach(inventory, settings) + settings.reachSlack
                + settings.marginalReach + ReachFallbackMargin;
            Vector3 eye = BotCombatSense.Eye(avatar, settings);
            if (!TryPickFarTarget(avatar, settings, eye, impossible, out PlayerAvatar target, out CombatCapsule capsule))
                return; // Nobody in the envelope right now; the next attempt may find someone.

            BotCombatSense.Aim(eye, capsule.Center, out float yaw, out float pitch);
            // Only accepted requests count toward ReachAttempts, so a refused request leads to
            // another attempt after the interval.
            if (combat.RequestAttack(target.NetworkObjectId, yaw, pitch, now, out _))
            {
                m_Sent++;
                GqLog.Info(CheatLogCategory, string.Format(CultureInfo.InvariantCulture,
                    "attackReach attempt={0} target={1} dist={2:0.0}", m_Sent, target.Name,
                    capsule.SurfaceDistance(eye)));
            }
            m_NextAt = now + ReachIntervalSeconds;
            if (m_Sent >= ReachAttempts) End(now);
        }

        static bool TryPickFarTarget(PlayerAvatar avatar, CombatSettings settings, Vector3 eye, float impossible,
            out PlayerAvatar target, out CombatCapsule capsule)
        {
            target = null;
            capsule = default;

            PlayerAvatar inBand = null;
            float inBandDelta = float.MaxValue;
            PlayerAvatar anywhere = null;
            // Starting at the impossible threshold means the fallback also only accepts enemies
            // beyond legal reach.
            float anywhereSurface = impossible;
            Vector3 origin = avatar.RenderPosition;
            IReadOnlyList<PlayerAvatar> all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar other = all[i];
                if (!BotCombatSense.IsVisibleEnemy(avatar, other)) continue;
                float planar = BotCombatSense.PlanarDistance(origin, other.RenderPosition);
                float surface = BotCombatSense.Capsule(other, settings).SurfaceDistance(eye);
                // Preferred band: 8 to 12 m planar and surface distance beyond the threshold.
                if (planar >= ReachMinDistance && planar <= ReachMaxDistance && surface > impossible)
                {
                    // The target closest to the band's 10 m middle wins: at 9.5 m the delta is
                    // 0.5, which beats 1.0 at 11 m.
                    float delta = Mathf.Abs(planar - (ReachMinDistance + ReachMaxDistance) / 2f);
                    if (delta < inBandDelta) { inBand = other; inBandDelta = delta; }
                }
                else if (surface > anywhereSurface)
                {
                    // Fallback: a map with nobody in just the right annulus right now. Distance IS the thing
                    // under test, so still prefer the farthest visible enemy -- the envelope check decides.
                    anywhere = other; anywhereSurface = surface;
                }
            }

            target = inBand != null ? inBand : anywhere;
            if (target == null) return false;
            capsule = BotCombatSense.Capsule(target, settings);
            return true;
        }

        static void SendAtNearest(PlayerCombat combat, PlayerAvatar avatar, double clickTime)
        {
            CombatSettings settings = combat.Settings;
            Vector3 eye = BotCombatSense.Eye(avatar, settings);
            // Looks for the closest visible enemy within 30 m planar.
            PlayerAvatar target = BotCombatSense.Nearest(avatar, 30f, out _);
            // Id 0 is sent when there is no target or it is out of reach; the click is still
            // spent.
            ulong targetId = 0;
            // With no enemy the bot swings along its current facing, level.
            float yaw = avatar.transform.eulerAngles.y;
            float pitch = 0f;
            if (target != null)
            {
                CombatCapsule capsule = BotCombatSense.Capsule(target, settings);
                BotCombatSense.Aim(eye, capsule.Center, out yaw, out pitch);
                avatar.TryGetComponent(out PlayerInventory inventory);
                // Names the target only when its body is within reach minus 0.15, so ordinary
                // clicks are not also flagged as reach violations.
                if (capsule.SurfaceDistance(eye) <= BotCombatSense.Reach(inventory, settings) - 0.15f)
                    targetId = target.NetworkObjectId;
            }
            combat.RequestAttack(targetId, yaw, pitch, clickTime, out _);
        }
    }
}
