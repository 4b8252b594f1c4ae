/*
 * Drives the local player's combat feedback on a presenting client. Each frame it binds to the
 * current input reader and refreshes the use state. Attack clicks pick a victim, play swing and
 * provisional-hit feedback and request an attack. Use press and release handle bow draw, eating
 * sounds and ranged fire. Server hit confirms and damage messages become damage numbers, sounds,
 * camera kicks and hit-reaction hints. Each sent request is remembered by its sequence byte in a
 * small ring, so a later confirm can recover the point the client aimed at.
 */
using System;
using QuasaVik.Client.Audio;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Controls;
using QuasaVik.Client.Presentation;
using QuasaVik.Client.Settings;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Items;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Client.Combat
{
    /// <summary>
    /// Presenting-client melee driver. Subscribes <c>PlayerInputReader.AttackPressed</c> (a
    /// click already stamped with the double it happened, so camera-settle latency cannot eat
    /// it), picks the victim by side-on-biased ranking, always refreshes the attack/cadence
    /// animation, and asks <c>PlayerCombat.RequestAttack</c> to send. There is no focused flag
    /// on this path — the click IS the intent. Subscribes the client events in OnEnable.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-90)]
    public sealed class CombatClient : MonoBehaviour
    {
        /// <summary>
        /// The single live instance; Awake destroys any second component and OnDestroy clears this
        /// only when it still points at itself.
        /// </summary>
        public static CombatClient Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs before any scene loads, so a stale Instance from a previous play session cannot
            // block EnsureForPresentingClient or Awake when the domain is not reloaded.
            Instance = null;
        }

        public static bool IsRequested
        {
            get { return ClientContext.ShouldPresent; }
        }

        public QuasaVik.Core.Combat.UseAction LocalUse { get; private set; }

        /// <summary>Local use progress in [0,1] while use is held: ranged draw charge or the
        /// eating cycle. -1 when nothing with progress is in use.</summary>
        public float UseProgress { get; private set; } = -1f;

        /// <summary>Last confirmed damage time, for low-health vignette. -inf pre-hit.</summary>
        public float LastDamagedAt { get; private set; } = float.NegativeInfinity;

        public int AttacksSent { get; private set; }
        public int ConfirmedHits { get; private set; }

        public DamageArc[] DamageArcs
        {
            get { return m_Arcs; }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureForPresentingClient()
        {
            // Creates the component only on a presenting client with none already present; Awake
            // then registers it and keeps it across scene loads.
            if (Instance != null || !IsRequested) return;
            var go = new GameObject("CombatClient");
            go.AddComponent<CombatClient>();
        }

        private void Awake()
        {
            // Removes just this component, not its GameObject, when another instance already
            // exists.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            if (!IsRequested) { enabled = false; return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);

            // Caches each handler delegate once so later unsubscribes remove the same delegate
            // instance that was added.
            m_OnAttack = OnAttackPressed;
            m_OnUsePressed = OnUsePressed;
            m_OnUseReleased = OnUseReleased;
            m_OnHit = OnHitConfirm;
            m_OnDamage = OnDamageTaken;
            // A Start of -1 marks a damage arc slot as never filled; OnDamageTaken later writes
            // real times into the slots.
            for (int i = 0; i < m_Arcs.Length; i++) m_Arcs[i].Start = -1f;
            GqLog.Info("Combat", "Combat client ready");
        }

        // Subscriptions live in OnEnable/OnDisable rather than startup.
        private void OnEnable()
        {
            // Skips when Awake bailed out (handlers still null) or this is not the registered
            // instance, and the flag stops a double subscription across repeated enables.
            if (Instance != this || m_EventsSubscribed || m_OnHit == null) return;
            m_EventsSubscribed = true;
            CombatClientEvents.HitConfirmReceived += m_OnHit;
            CombatClientEvents.DamageTakenReceived += m_OnDamage;
        }

        private void OnDisable()
        {
            if (m_EventsSubscribed)
            {
                m_EventsSubscribed = false;
                CombatClientEvents.HitConfirmReceived -= m_OnHit;
                CombatClientEvents.DamageTakenReceived -= m_OnDamage;
            }
            // Unbinding the reader here means a disabled client gets no input callbacks; Update
            // binds it again after re-enable.
            BindReader(null);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Called every frame so the handlers follow PlayerInputReader.Instance when it
            // appears, changes or goes away; BindReader does nothing when it is unchanged.
            BindReader(PlayerInputReader.Instance);
            UpdateLocalUse();
        }

        private void BindReader(PlayerInputReader reader)
        {
            // The early return keeps repeated calls with the same reader from stacking duplicate
            // subscriptions.
            if (reader == m_Reader) return;
            if (m_Reader != null)
            {
                m_Reader.AttackPressed -= m_OnAttack;
                m_Reader.UsePressed -= m_OnUsePressed;
                m_Reader.UseReleased -= m_OnUseReleased;
            }
            m_Reader = reader;
            if (reader != null)
            {
                reader.AttackPressed += m_OnAttack;
                reader.UsePressed += m_OnUsePressed;
                reader.UseReleased += m_OnUseReleased;
            }
        }

        // --------------------------------------------------------------- inputs

        private void OnAttackPressed(double clickTime)
        {
            // All inputs are ignored unless the local avatar is spawned and alive and the camera
            // rig is following it.
            if (!TryGetLocal(out var combat, out var avatar, out var rig)) return;
            var presentation = CombatPresentation.Active;

            // Always resets (never latches): trigger feedback for action games is per input press.
            DriverOf(avatar)?.TriggerAttack();

            // The melee reach and the swing sound both come from the held item, and the swing
            // sound is chosen by SwingSound's heavy-swing threshold.
            var settings = combat.Settings;
            var held = LocalHeld();
            var weapon = MeleeWeapon.For(held, settings);
            var audio = presentation != null ? presentation.Audio : null;
            audio?.Play2D(SwingSound(held, settings), 1f);

            // Aim from the control camera.
            float yaw = rig.Yaw, pitch = Mathf.Clamp(rig.Pitch, -89f, 89f);
            // Aim starts at eye height above the rendered avatar position, along the camera
            // direction; the pitch clamp keeps the aim from pointing straight up or down.
            var eye = avatar.RenderPosition + Vector3.up * settings.eyeHeight;
            var aim = CombatGeometry.AimDirection(yaw, pitch);

            // A pick shows provisional hit feedback at once, before any server confirm.
            bool picked = TryPickTarget(avatar, eye, aim, weapon.Reach, settings,
                out ulong targetId, out Vector3 point);
            if (picked && presentation != null)
            {
                presentation.Feedback.OnProvisionalHit(point);
                audio?.Play2D(CombatSound.ProvisionalTick, 0.55f);
            }

            // Without a picked victim the attack is sent with no target; the swing and cadence remain.
            if (combat.RequestAttack(picked ? targetId : 0ul, yaw, pitch, clickTime, out var seq))
            {
                // Counts only requests that RequestAttack accepted. The returned sequence is
                // stored with the victim id and point, and OnHitConfirm later matches it.
                AttacksSent++;
                Remember(seq, picked ? targetId : 0ul, point);
            }
        }

        private void OnUsePressed(double at)
        {
            if (!TryGetLocal(out var combat, out var avatar, out var rig)) return;
            // Only a Draw action plays the bow-draw sound here. Holding the use input is tracked
            // per frame in UpdateLocalUse.
            var action = UseRules.ActionFor(LocalHeld());
            if (action == QuasaVik.Core.Combat.UseAction.Draw)
                CombatPresentation.Active?.Audio.Play2D(CombatSound.BowDraw, 0.8f);
            // Delays the first eating sound by 0.15 s after the press; UpdateLocalUse then repeats
            // it every EatSoundInterval while eating continues.
            m_NextEatSound = Time.unscaledTime + 0.15f;
        }

        private void OnUseReleased(double heldSeconds)
        {
            if (!TryGetLocal(out var combat, out var avatar, out var rig)) return;
            var held = LocalHeld();
            // Releasing use only fires for a ranged weapon; releasing while eating or with
            // anything else does nothing here.
            if (held == null || held.category != ItemCategory.Weapon || !held.weapon.IsRanged) return;
            var action = UseRules.ActionFor(held);
            // Charge comes from how long use was held, measured against the weapon's draw time.
            float charge = UseRules.Charge((float)heldSeconds, held.weapon.drawSeconds);
            float now = Time.unscaledTime;
            // Firing needs enough charge, any matching ammo in storage, and at least
            // RangedSendInterval since the last accepted shot; for example, a release 0.2 s after
            // the last shot is dropped.
            if (!UseRules.CanFire(action, charge, combat.Settings)
                || !HasAmmo(PlayerInventory.Local, held) || now - m_LastRangedAt < RangedSendInterval) return;
            float pitch = Mathf.Clamp(rig.Pitch, -89f, 89f);
            if (combat.RequestRanged(rig.Yaw, pitch, out var seq))
            {
                m_LastRangedAt = now;
                // Ranged shots are remembered with victim 0. A confirm for them therefore needs a
                // visible victim avatar before any feedback is shown.
                Remember(seq, 0, Vector3.zero);
                CombatPresentation.Active?.Audio.Play2D(CombatSound.BowRelease, 1f);
            }
        }

        /// <summary>
        /// Minimum seconds between accepted ranged requests, measured on unscaled time.
        /// </summary>
        public const float RangedSendInterval = 0.3f;
        private const float EatSoundInterval = 0.45f;

        /// <summary>
        /// Recomputes each frame which use action is active and its progress. When use is not held,
        /// or the local player is not ready, both reset to None and -1.
        /// </summary>
        private void UpdateLocalUse()
        {
            var action = QuasaVik.Core.Combat.UseAction.None;
            float progress = -1f;
            var reader = m_Reader;
            PlayerAvatar driverAvatar = null;
            if (reader != null && reader.IsUseHeld && TryGetLocal(out _, out driverAvatar, out _))
            {
                var held = LocalHeld();
                action = UseRules.ActionFor(held);
                // Held time is the real-time clock minus the reader's hold start, so the progress
                // does not depend on frame rate.
                float seconds = (float)(Time.realtimeSinceStartupAsDouble - reader.UseHeldSince);
                progress = UseProgressFor(action, held, seconds);
                if (action == QuasaVik.Core.Combat.UseAction.Eat && Time.unscaledTime >= m_NextEatSound)
                {
                    m_NextEatSound = Time.unscaledTime + EatSoundInterval;
                    CombatPresentation.Active?.Audio.Play2D(CombatSound.Eat, 0.8f);
                }
            }
            LocalUse = action;
            UseProgress = progress;
            // Idempotent Set: correct even with nothing left pressed.
            DriverOf(driverAvatar != null ? driverAvatar : PlayerAvatar.Local)?.SetOwnerUse(action);
        }

        /// <summary>
        /// Draw returns the draw charge. Eat returns the position inside the repeating eat cycle.
        /// For example, with an effective period of 2 s and 3 s held, Repeat gives 1, so progress
        /// is 0.5. Any other action, a null item or NaN seconds returns -1.
        /// </summary>
        public static float UseProgressFor(QuasaVik.Core.Combat.UseAction action, ItemDefinition held, float seconds)
        {
            if (held == null || float.IsNaN(seconds)) return -1f;
            switch (action)
            {
                case QuasaVik.Core.Combat.UseAction.Draw:
                    return UseRules.Charge(seconds, held.weapon.drawSeconds);
                case QuasaVik.Core.Combat.UseAction.Eat:
                {
                    float period = UseState.EffectiveConsumeSeconds(held.food.consumeSeconds);
                    return Mathf.Clamp01(Mathf.Repeat(Mathf.Max(0f, seconds), period) / period);
                }
                default:
                    return -1f;
            }
        }

        // -------------------------------------------------------------- events

        private void OnHitConfirm(in HitConfirm message)
        {
            // The pending entry is taken before the Damaged check, so a confirmed miss still frees
            // its slot.
            bool pending = TakePending(message.Seq, out var attack);
            if ((message.Flags & HitFlags.Damaged) == 0) return; // a miss is decorated by its cooldown

            ConfirmedHits++;
            var self = PlayerAvatar.Local;
            var victim = FindAvatar(message.VictimId);
            if (victim != null && self != null && self.IsSpawned)
            {
                // Projectile hits record no direction; melee hits point from the victim toward the
                // local player.
                var toward = (message.Flags & HitFlags.Projectile) != 0 ? Vector3.zero
                    : self.RenderPosition - victim.RenderPosition;
                HitReactionHints.Record(victim.NetworkObjectId, toward,
                    ConfirmStrength(message.Flags, message.DamageX10), true, Time.unscaledTime);
            }
            // The effect point is just above the victim when it is known. Otherwise it is the
            // point remembered at click time, but only for a remembered attack that had a target.
            // With neither, the hit is not shown at all.
            Vector3 point = victim != null ? victim.RenderPosition + Vector3.up * 1.15f
                : pending && attack.Victim != 0 ? attack.Point : Vector3.zero;
            if (victim == null && !(pending && attack.Victim != 0)) return;

            // Sprint hits count as crits. Damage numbers are emphasized for crits and kills, while
            // only crits scale the kick and reach the feedback call.
            bool crit = (message.Flags & HitFlags.SprintHit) != 0;
            bool block = (message.Flags & HitFlags.Blocked) != 0;
            bool kill = (message.Flags & HitFlags.Killed) != 0;
            var presentation = CombatPresentation.Active;
            if (presentation != null)
            {
                var numberAt = victim != null ? victim.RenderPosition + Vector3.up * NumberHeight : point;
                presentation.DamageNumbers.Show(numberAt, message.DamageX10, crit || kill);
                presentation.Audio.Play2D(block ? CombatSound.ImpactBlock : CombatSound.ImpactFlesh, 1f);
                presentation.Feedback.OnConfirmedHit(self, victim, point, crit);
            }

            // Aggressor camera kick: the impact "sticks".
            var rig = ThirdPersonCameraRig.Active;
            // The kick scales with the player's setting and is 1.4 times larger on a crit. With
            // scale 1 and the fallback kick, the values become -1.54, ±0.7 and ±0.98. The last two
            // signs are chosen independently.
            float kick = ClientSettings.Current.CameraKickScale * (crit ? 1.4f : 1f);
            if (rig != null && kick > 0f)
            {
                var k = presentation != null && presentation.Config != null ? presentation.Config.hitKick
                    : new Vector3(-1.1f, 0.5f, 0.7f);
                rig.AddKick(k.x * kick, k.y * kick * RandomSign(), k.z * kick * RandomSign());
            }
        }

        /// <summary>
        /// Reacts to damage dealt to the local player. Nothing happens unless the local avatar is
        /// spawned.
        /// </summary>
        private void OnDamageTaken(in DamageTaken message)
        {
            var self = PlayerAvatar.Local;
            if (self == null || !self.IsSpawned) return;

            float now = Time.unscaledTime;
            var type = message.Type;
            var damageX10 = message.DamageX10;
            var networkFlags = message.Flags;
            // The hit strength uses the dequantized damage value, and the same value is passed to
            // the directional flinch below.
            var strength = HitReactionModel.StrengthFor(type, networkFlags, CombatWire.DequantizeDamage(damageX10));
            HitReactionHints.Record(self.NetworkObjectId, TowardSource(in message), strength,
                exact: true, now);
            LastDamagedAt = now;

            float fromYaw = 0f;
            if (message.HasDirection)
            {
                fromYaw = MotorQuantization.DequantizeYaw(message.FromYaw);
                // Directional hits are written into a four-slot ring of damage arcs, each with a
                // start time. A fifth arc overwrites the oldest one.
                m_Arcs[m_ArcNext] = new DamageArc { WorldYaw = fromYaw, Start = now };
                m_ArcNext = (m_ArcNext + 1) % m_Arcs.Length;
            }

            var presentation = CombatPresentation.Active;
            if (presentation != null)
            {
                presentation.Feedback.OnLocalDamaged(self);
                // Only melee and projectile damage plays an impact sound, and a blocked flag picks
                // the block sound instead of flesh.
                if (type == DamageType.Melee || type == DamageType.Projectile)
                    presentation.Audio.Play2D((networkFlags & HitFlags.Blocked) != 0 ? CombatSound.ImpactBlock : CombatSound.ImpactFlesh, 0.85f);
            }

            // Victim camera kick + shake, oriented toward the attacker when known.
            var rig = ThirdPersonCameraRig.Active;
            float shake = ClientSettings.Current.ScreenShakeScale;
            if (rig != null && shake > 0f)
            {
                var shakeBase = presentation != null && presentation.Config != null ? presentation.Config.damageShake
                    : new Vector3(1.2f, 0.9f, 1.4f);
                // A known attacker direction gives a flinch computed against the camera's current
                // yaw. Without a direction the base shake is applied with random signs.
                if (message.HasDirection)
                {
                    var flinch = HitReactionModel.OwnerDamageFlinch(fromYaw, rig.Yaw, type, networkFlags,
                        CombatWire.DequantizeDamage(damageX10), shakeBase, shake);
                    rig.AddKick(flinch.x, flinch.y, flinch.z);
                }
                else
                    rig.AddKick(shakeBase.x * shake * RandomSign(), shakeBase.y * shake * RandomSign(),
                        shakeBase.z * shake * RandomSign());
            }
        }

        /// <summary>
        /// Treats a confirm as projectile damage when the Projectile flag is set, and as melee
        /// damage otherwise.
        /// </summary>
        public static HitStrength ConfirmStrength(HitFlags flags, ushort damageX10)
        {
            var type = (flags & HitFlags.Projectile) != 0 ? DamageType.Projectile : DamageType.Melee;
            return HitReactionModel.StrengthFor(type, flags, CombatWire.DequantizeDamage(damageX10));
        }

        public static CombatSound SwingSound(ItemDefinition held, CombatSettings settings)
        {
            var weapon = MeleeWeapon.For(held, settings);
            // Interval here is the weapon's swing cadence; for example, 0.8 plays the heavy swing
            // and 0.5 the light one.
            return weapon.Interval >= HeavySwingInterval ? CombatSound.SwingHeavy : CombatSound.SwingLight;
        }

        /// <summary>
        /// Upper bound on avatars considered per target pick; this is also the size of the shared
        /// candidate buffer.
        /// </summary>
        public const int MaxCandidates = 32;
        public const int MaxDamageArcs = 4;
        public const float DamageArcSeconds = 4f;
        /// <summary>How long a DamageTaken owns the low-health pulse, capped at the vignette's ~2/s read.</summary>
        public const float DamagePulseSeconds = 0.45f;
        /// <summary>Swing cadence threshold separating heavy two-handed swings from light one-handed ones.</summary>
        public const float HeavySwingInterval = 0.6f;
        /// <summary>
        /// Height above the victim's feet where damage numbers appear, above the 1.15 m used for
        /// the hit effect point.
        /// </summary>
        private const float NumberHeight = 1.9f;

        /// <summary>
        /// Converts the quantized attacker yaw to a flat unit vector, reading yaw as degrees from
        /// +Z toward +X; for example, 90 gives (1, 0, 0). Without a direction it returns zero.
        /// </summary>
        public static Vector3 TowardSource(in DamageTaken message)
        {
            if (!message.HasDirection) return Vector3.zero;
            float yaw = MotorQuantization.DequantizeYaw(message.FromYaw) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        }

        /// <summary>
        /// World yaw of the damage source and the unscaled time it was recorded; a Start of -1
        /// marks an empty slot.
        /// </summary>
        public struct DamageArc { public float WorldYaw; public float Start; }

        // --------------------------------------------------------------- state

        private struct PendingAttack { public bool Valid; public byte Seq; public ulong Victim; public Vector3 Point; public float Time; }
        /// <summary>
        /// Pending attacks live in a 16-slot ring, and a confirm only matches an entry recorded
        /// within the last PendingSeconds.
        /// </summary>
        private const int MaxPending = 16;
        private const float PendingSeconds = 2f;

        private readonly PendingAttack[] m_Pending = new PendingAttack[MaxPending];
        /// <summary>
        /// Static scratch buffer reused by every target pick to avoid allocating per click; it is
        /// only valid during one TryPickTarget call.
        /// </summary>
        private static readonly CombatTargetPick.Candidate[] s_Candidates = new CombatTargetPick.Candidate[MaxCandidates];
        private readonly DamageArc[] m_Arcs = new DamageArc[MaxDamageArcs];
        private System.Action<double> m_OnAttack, m_OnUsePressed, m_OnUseReleased;
        private CombatClientEvents.HitConfirmHandler m_OnHit;
        private CombatClientEvents.DamageTakenHandler m_OnDamage;
        private PlayerInputReader m_Reader;
        private bool m_EventsSubscribed;
        private PlayerAvatar m_DriverAvatar;
        private PlayerAnimationDriver m_Driver;
        private int m_PendingNext, m_ArcNext;
        private float m_LastRangedAt = float.NegativeInfinity;
        private float m_NextEatSound;
        /// <summary>
        /// Xorshift state used by RandomSign; it must stay nonzero for the sequence to keep
        /// changing.
        /// </summary>
        private uint m_Random = 0x6D2B79F5u;

        // -------------------------------------------------------------- plumbing

        private static bool TryGetLocal(out PlayerCombat combat, out PlayerAvatar avatar, out ThirdPersonCameraRig rig)
        {
            combat = PlayerCombat.Local;
            avatar = combat != null ? combat.Avatar : null;
            rig = ThirdPersonCameraRig.Active;
            // Requires the camera rig to be in Follow mode on this exact avatar, so spectating or
            // other camera modes suppress combat input.
            return combat != null && avatar != null && avatar.IsSpawned && avatar.IsAlive.Value
                && rig != null && rig.Mode == CameraRigMode.Follow && rig.Target == avatar;
        }

        private PlayerAnimationDriver DriverOf(PlayerAvatar avatar)
        {
            if (avatar == null) return null;
            if (avatar != m_DriverAvatar)
            {
                m_DriverAvatar = avatar;
                m_Driver = avatar.GetComponent<PlayerAnimationDriver>();
                // Changing avatar wipes every remembered attack, so a confirm never matches a
                // victim chosen with a previous avatar.
                System.Array.Clear(m_Pending, 0, m_Pending.Length); // never match a victim across avatars
            }
            return m_Driver;
        }

        private static ItemDefinition LocalHeld()
        {
            var inventory = PlayerInventory.Local;
            if (inventory == null || inventory.Catalog == null) return null;
            var stack = inventory.GetSlot(inventory.SelectedHotbar.Value);
            // Returns the catalog definition of the selected hotbar stack, or null when there is
            // no inventory or catalog or the slot is empty.
            return stack.IsEmpty ? null : inventory.Catalog.Get(stack.itemId);
        }

        public static bool HasAmmo(PlayerInventory inventory, ItemDefinition weapon)
        {
            if (inventory == null || weapon == null || inventory.Catalog == null) return false;
            // Weapons that use no ammo always count as having ammo. Otherwise the ammo item id is
            // resolved to its catalog id and every storage slot is scanned for a non-empty stack
            // of it.
            if (!weapon.weapon.UsesAmmo) return true;
            if (!inventory.Catalog.TryGetById(weapon.weapon.ammoItemId, out _, out ushort ammoId)) return false;
            for (int i = 0; i < InventoryLayout.StorageSize; i++)
            {
                var stack = inventory.GetSlot(i);
                if (!stack.IsEmpty && stack.itemId == ammoId) return true;
            }
            return false;
        }

        private static bool TryPickTarget(PlayerAvatar self, Vector3 eye, Vector3 aim, float reach,
            CombatSettings settings, out ulong targetId, out Vector3 point)
        {
            targetId = 0;
            point = Vector3.zero;
            // The coarse search radius adds reach slack plus 2 m to the reach. For example, reach
            // 3 and slack 0.5 give 5.5. This is compared on the ground plane against the squared
            // distance, here 30.25.
            float window = reach + settings.reachSlack + 2f;
            int count = 0;

            var all = PlayerAvatar.All;
            // Stops collecting once the buffer is full, so with more than 32 nearby avatars the
            // later ones in All are never considered.
            for (int i = 0; i < all.Count && count < s_Candidates.Length; i++)
            {
                var avatar = all[i];
                if (avatar == null || avatar == self || !avatar.IsSpawned || !avatar.IsAlive.Value) continue;
                if (avatar.IsRemoteHidden) continue; // don't shoot a player the server can't see

                var position = avatar.RenderPosition;
                float dx = position.x - eye.x, dz = position.z - eye.z;
                if (dx * dx + dz * dz > window * window) continue; // cheap reject before registry work

                var motorSettings = avatar.Motor != null ? avatar.Motor.Settings : null;
                s_Candidates[count++] = new CombatTargetPick.Candidate
                {
                    Id = avatar.NetworkObjectId,
                    Capsule = CombatCapsule.FromFeet(position, motorSettings != null ? motorSettings.capsuleHeight : 1.8f,
                        motorSettings != null ? motorSettings.capsuleRadius : 0.35f, settings.hitboxInflate),
                    Teammate = LocalTeam.IsTeammate(avatar.NetworkObjectId),
                };
            }

            // Only the first `ranked` entries are used afterwards. The loop takes the first of
            // them that passes the line-of-sight check, which also supplies the hit point.
            int ranked = CombatTargetPick.Rank(s_Candidates, count, eye, aim, reach, settings);
            float selfStanding = self.Motor != null ? self.Motor.Settings.capsuleHeight : 0f;
            for (int i = 0; i < ranked; i++)
            {
                if (!CombatSightPhysics.CanSee(eye, self.RenderPosition, selfStanding,
                        s_Candidates[i].Point, ref s_Candidates[i].Capsule)) continue;
                targetId = s_Candidates[i].Id;
                point = s_Candidates[i].Point;
                return true;
            }
            return false;
        }

        private static PlayerAvatar FindAvatar(ulong networkObjectId)
        {
            // Id 0 is the no-target value used for attacks without a victim, so it never matches
            // an avatar.
            if (networkObjectId == 0) return null;
            var all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                var avatar = all[i];
                if (avatar != null && avatar.IsSpawned && avatar.NetworkObjectId == networkObjectId) return avatar;
            }
            return null;
        }

        private void Remember(byte seq, ulong victim, Vector3 point)
        {
            // Writes into the next ring slot, overwriting the 16th-oldest entry whether or not it
            // was ever confirmed.
            m_Pending[m_PendingNext] = new PendingAttack { Valid = true, Seq = seq, Victim = victim, Point = point, Time = Time.unscaledTime };
            m_PendingNext = (m_PendingNext + 1) % m_Pending.Length;
        }

        private bool TakePending(byte seq, out PendingAttack pending)
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < m_Pending.Length; i++)
            {
                // The first valid entry with the same sequence byte and age at most 2 s is
                // returned and cleared, so each remembered attack matches at most once.
                if (m_Pending[i].Valid && m_Pending[i].Seq == seq && now - m_Pending[i].Time <= PendingSeconds)
                {
                    pending = m_Pending[i];
                    m_Pending[i].Valid = false;
                    return true;
                }
            }
            pending = default;
            return false;
        }

        private float RandomSign()
        {
            uint random = m_Random;
            // One xorshift step with shifts 13, 17 and 5; its lowest bit picks the sign.
            random ^= random << 13; random ^= random >> 17; random ^= random << 5;
            m_Random = random;
            return (random & 1u) == 0 ? 1f : -1f;
        }
    }
}
