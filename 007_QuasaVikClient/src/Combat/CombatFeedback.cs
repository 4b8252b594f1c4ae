using System.Collections.Generic;
using QuasaVik.Client.Audio;
using QuasaVik.Client.Presentation;
using QuasaVik.Client.Settings;
using QuasaVik.Core.Combat;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Client.Combat
{
    /// <summary>
    /// Local-only combat presentation: short hit stops (Animator.speed hold per Animator), damage
    /// flashes (MaterialPropertyBlock _BaseColor over the body renderers), pooled impact and
    /// provisional sparks, plus sounds for OTHER players synchronized from replicated avatar state
    /// (hit count, action byte). Gated by the ClientSettings toggles; nothing here changes simulation.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class CombatFeedback : MonoBehaviour
    {
        /// <summary>
        /// Hit stops are fixed slots; once all eight hold an animator, a new stop on another
        /// animator is skipped rather than queued.
        /// </summary>
        private const int MaxStops = 8;
        private const int MaxFlashes = 12;
        /// <summary>
        /// At most this many other avatars are tracked for remote-state sounds; further avatars get
        /// no observer feedback until a slot frees up in PruneTracked.
        /// </summary>
        private const int MaxTracked = 64;
        /// <summary>
        /// Pools are round-robin, so a ninth burst within one burst's lifetime clears and restarts
        /// the oldest one.
        /// </summary>
        private const int BurstPool = 8;
        private const int SparkPool = 6;
        /// <summary>After a confirmed hit on an avatar, a change of its replicated hit count within this window plays no burst or sound.</summary>
        public const float ConfirmDedupeSeconds = 0.5f;
        /// <summary>Spark height above the avatar's feet (chest).</summary>
        public const float ChestHeight = 1.15f;
        /// <summary>Eat crunch repeat interval while eating is in progress.</summary>
        private const float EatSoundInterval = 0.45f;
        /// <summary>Observer audio only within this distance of the listener (the local listener when present).</summary>
        private const float ObserverSoundRange = 40f;
        private static readonly int s_BaseColor = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Components above 1 push the base color past white, which needs an HDR-capable pipeline
        /// to show as a glow.
        /// </summary>
        private static readonly Color s_FlashColor = new Color(2.4f, 2.1f, 2.0f, 1f); // HDR tint

        private readonly HitStop[] m_Stops = new HitStop[MaxStops];
        private readonly FlashEntry[] m_Flashes = new FlashEntry[MaxFlashes];
        private readonly Tracked[] m_Tracked = new Tracked[MaxTracked];
        private readonly Dictionary<PlayerAvatar, SkinnedMeshRenderer[]> m_Bodies = new Dictionary<PlayerAvatar, SkinnedMeshRenderer[]>();
        private readonly Dictionary<PlayerAvatar, PlayerAnimationDriver> m_Drivers = new Dictionary<PlayerAvatar, PlayerAnimationDriver>();
        private readonly List<PlayerAvatar> m_Stale = new List<PlayerAvatar>();
        private MaterialPropertyBlock m_Block;
        private CombatFeelConfig m_Config;
        private CombatAudio m_Audio;
        private ParticleSystem[] m_Bursts;
        private ParticleSystem[] m_Sparks;
        private int m_NextBurst;
        private int m_NextSpark;
        private int m_TrackedCount;

        private struct Tracked
        {
            public PlayerAvatar Avatar;
            public PlayerInventory Inventory;
            public PlayerCombat Combat;
            public bool Has;
            /// <summary>
            /// Copy of the avatar's VisibilityVersion; a mismatch means the avatar was hidden or
            /// revealed since the last baseline.
            /// </summary>
            public int Visibility;
            /// <summary>
            /// HitCount and Action are only meaningful when Has is true; they hold the previous
            /// frame's replicated values for delta detection.
            /// </summary>
            public byte HitCount;
            public byte Action;
            /// <summary>
            /// Unscaled time until which hit-count changes on this avatar skip the burst and sound
            /// but still flash.
            /// </summary>
            public float ConfirmedUntil;
            public float NextEat;
        }

        public void Initialize(CombatFeelConfig config, CombatAudio audio)
        {
            m_Config = config;
            m_Audio = audio;
            m_Block = new MaterialPropertyBlock();
            m_Bursts = CreatePool(config != null ? config.impactBurst : null, BurstPool, "ImpactBurst");
            m_Sparks = CreatePool(config != null ? config.provisionalSpark : null, SparkPool, "ProvisionalSpark");
        }

        /// <summary>A confirmed hit: hit stop on attacker and victim, impact burst at the point, and a dedupe window on the victim so its replicated hit count does not replay the effect.</summary>
        public void OnConfirmedHit(PlayerAvatar attacker, PlayerAvatar victim, Vector3 point, bool sprintHit)
        {
            // Example: a sprint hit with the default 0.06 s and a HitStopScale of 0.5 holds both
            // animators for 0.03 s; a scale of 0 disables hit stops.
            float seconds = (sprintHit ? Config.sprintHitStopSeconds : Config.hitStopSeconds) * ClientSettings.Current.HitStopScale;
            if (seconds > 0f)
            {
                StartHitStop(attacker, seconds);
                StartHitStop(victim, seconds);
            }

            if (ClientSettings.Current.ImpactParticles) Emit(m_Bursts, ref m_NextBurst, point);

            // Suppress a later remote-state burst on this victim (their hit count echoing the confirmation we just played).
            if (victim != null)
            {
                // Track can return -1 when the table is full, in which case no dedupe window is
                // recorded.
                int slot = Track(victim);
                if (slot >= 0) m_Tracked[slot].ConfirmedUntil = Time.unscaledTime + ConfirmDedupeSeconds;
            }
        }

        /// <summary>A provisional local predict (before the server confirms): spark at the contact point.</summary>
        public void OnProvisionalHit(Vector3 point)
        {
            if (ClientSettings.Current.ImpactParticles) Emit(m_Sparks, ref m_NextSpark, point);
        }

        /// <summary>A confirmed blow against the LOCAL player: damage flash.</summary>
        public void OnLocalDamaged(PlayerAvatar local)
        {
            StartFlash(local);
        }

        /// <summary>Cached animation driver of an avatar; null for a null avatar.</summary>
        public PlayerAnimationDriver DriverOf(PlayerAvatar avatar)
        {
            if (avatar == null) return null;
            if (!m_Drivers.TryGetValue(avatar, out var driver))
            {
                driver = avatar.GetComponent<PlayerAnimationDriver>();
                m_Drivers[avatar] = driver;
            }
            return driver;
        }

        /// <summary>
        /// Falls back to a fresh instance with the field defaults, so a missing asset still yields
        /// timings; the instance is cached in m_Config.
        /// </summary>
        private CombatFeelConfig Config => m_Config != null ? m_Config : (m_Config = ScriptableObject.CreateInstance<CombatFeelConfig>());

        private void OnDisable()
        {
            // Restore any animator this behaviour still holds.
            float now = float.PositiveInfinity;
            UpdateStops(now);
            UpdateFlashes(now);
            // Dropping the count forgets all baselines; on re-enable every avatar starts again
            // without a previous state and plays nothing for its first frame.
            m_TrackedCount = 0;
        }

        private void LateUpdate()
        {
            float now = Time.unscaledTime;
            UpdateStops(now);
            UpdateFlashes(now);
            ObserveAvatars(now);
        }

        private void StartHitStop(PlayerAvatar avatar, float seconds)
        {
            var driver = DriverOf(avatar);
            var animator = driver != null ? driver.Animator : null;
            // A disabled or missing animator would not be restored reliably, so no stop is
            // started.
            if (animator == null || !animator.isActiveAndEnabled) return;
            float until = Time.unscaledTime + seconds;
            int free = -1;
            for (int i = 0; i < MaxStops; i++)
            {
                if (m_Stops[i].Animator == animator)
                {
                    // A second hit on an already held animator only extends the hold; it never
                    // shortens it or takes a second slot.
                    m_Stops[i].Until = Mathf.Max(m_Stops[i].Until, until);
                    return;
                }
                if (free < 0 && m_Stops[i].Animator == null) free = i;
            }
            if (free < 0) return; // all slots busy: skip
            m_Stops[free] = new HitStop { Animator = animator, Until = until };
            // Speed is forced back to 1 on expiry, not to any earlier value, so an animator
            // running at another speed ends the stop at 1.
            animator.speed = 0f;
        }

        private void UpdateStops(float now)
        {
            for (int i = 0; i < MaxStops; i++)
            {
                var animator = m_Stops[i].Animator;
                // ReferenceEquals finds empty slots; the following Unity null check finds
                // animators destroyed while held.
                if (ReferenceEquals(animator, null)) continue;
                if (animator == null)
                {
                    m_Stops[i] = default; // object destroyed; nothing to restore
                }
                else if (now >= m_Stops[i].Until)
                {
                    animator.speed = 1f;
                    m_Stops[i] = default;
                }
            }
        }

        private void StartFlash(PlayerAvatar avatar)
        {
            if (avatar == null || !ClientSettings.Current.HitFlash || Config.hitFlashSeconds <= 0f) return;
            if (!m_Bodies.TryGetValue(avatar, out var bodies))
            {
                // Renderers are cached per avatar including inactive children; renderers added
                // later are not picked up.
                bodies = avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                m_Bodies[avatar] = bodies;
            }
            float now = Time.unscaledTime;
            int slot = -1;
            for (int i = 0; i < MaxFlashes; i++)
            {
                // Arrays are compared by reference, which works because the cached array is reused
                // for the same avatar; a repeat flash restarts its timing.
                if (m_Flashes[i].Renderers == bodies) { slot = i; break; }
                if (slot < 0 && m_Flashes[i].Renderers == null) slot = i;
            }
            if (slot < 0) return;
            m_Flashes[slot] = new FlashEntry { Renderers = bodies, Start = now, Until = now + Config.hitFlashSeconds };
        }

        private void UpdateFlashes(float now)
        {
            for (int i = 0; i < MaxFlashes; i++)
            {
                var renders = m_Flashes[i].Renderers;
                if (renders == null) continue;
                bool done = now >= m_Flashes[i].Until;
                // Floor guards the division when Start equals Until.
                float length = Mathf.Max(0.0001f, m_Flashes[i].Until - m_Flashes[i].Start);
                float strength = done ? 0f : 1f - Mathf.Clamp01((now - m_Flashes[i].Start) / length);
                // Example: halfway through, strength is 0.5, so the tint is a quarter of the way
                // from white toward the flash color.
                Color color = Color.Lerp(Color.white, s_FlashColor, strength * strength); // strong at start, quadratic fade
                for (int r = 0; r < renders.Length; r++)
                {
                    var renderer = renders[r];
                    if (renderer == null) continue;
                    if (done)
                    {
                        // Clearing the block removes every per-renderer override, not just
                        // _BaseColor.
                        renderer.SetPropertyBlock(null); // pristine body
                    }
                    else
                    {
                        m_Block.Clear();
                        m_Block.SetColor(s_BaseColor, color);
                        renderer.SetPropertyBlock(m_Block);
                    }
                }
                if (done) m_Flashes[i] = default;
            }
        }

        /// <summary>Remote-state synchronization of other players: hit-count delta → flash + burst + sound (deduped against a fresh confirm); action-byte delta → swing/draw/eat sounds. The local player is skipped.</summary>
        private void ObserveAvatars(float now)
        {
            var avatars = PlayerAvatar.All;
            var local = PlayerAvatar.Local;
            Vector3 listener = local != null ? local.RenderPosition : Vector3.zero;
            for (int i = 0; i < avatars.Count; i++)
            {
                var avatar = avatars[i];
                if (avatar == null || avatar == local || !avatar.IsSpawned || avatar.Motor == null) continue;
                int slot = Track(avatar);
                if (slot < 0) continue;
                ref var t = ref m_Tracked[slot];
                // Clearing Has makes the next visible frame set a baseline without playing, so
                // changes while hidden never replay on reveal.
                if (avatar.IsRemoteHidden || t.Visibility != avatar.VisibilityVersion)
                {
                    // A reveal or a hidden period means intervening state changes are stale
                    // context, not unseen-event history. Start a fresh visible baseline.
                    t.Has = false;
                    t.Visibility = avatar.VisibilityVersion;
                    if (avatar.IsRemoteHidden) continue;
                }
                var rs = avatar.Motor.RenderState;
                bool alive = avatar.IsAlive.Value;
                // A dead avatar only refreshes its baseline, so changes on the death frame play
                // nothing.
                if (t.Has && alive)
                {
                    // With no local player every remote avatar is audible; the listener then stays
                    // at the origin and is not used.
                    bool audible = local == null || (rs.Position - listener).sqrMagnitude <= ObserverSoundRange * ObserverSoundRange;
                    Vector3 at = rs.Position + Vector3.up * ChestHeight;
                    if (rs.HitCount != t.HitCount)
                    {
                        StartFlash(avatar);
                        // Dedupe: skip the burst/sound while a recent confirm for this avatar already played it.
                        if (now >= t.ConfirmedUntil)
                        {
                            if (ClientSettings.Current.ImpactParticles) Emit(m_Bursts, ref m_NextBurst, at);
                            if (audible && m_Audio != null) m_Audio.Play3D(CombatSound.ImpactFlesh, at, 0.8f);
                        }
                    }
                    // Action sounds are skipped for owned avatars.
                    if (audible && m_Audio != null && !avatar.IsOwner)
                    {
                        ObserveAction(t.Action, rs.Action, at, now, ref t);
                    }
                }
                t.HitCount = rs.HitCount;
                t.Action = rs.Action;
                t.Has = true;
            }
            PruneTracked();
        }

        private void ObserveAction(byte previous, byte current, Vector3 at, float now, ref Tracked t)
        {
            // Multiple swings compressed into one snapshot gap keep their full count (capped at two instances).
            int swings = Mathf.Min(2, CombatActionByte.SwingsBetween(previous, current));
            // RemoteSwingSound runs only when a swing will play, which avoids the catalogue lookup
            // on other frames.
            var sound = swings > 0 ? RemoteSwingSound(in t) : CombatSound.SwingLight;
            for (int i = 0; i < swings; i++) m_Audio.Play3D(sound, at, 0.7f);
            UseAction last = CombatActionByte.Use(previous), state = CombatActionByte.Use(current);
            // The draw sound plays once on entering Draw or Load, including a switch from one
            // to the other.
            if ((state is UseAction.Draw or UseAction.Load) && last != state)
                m_Audio.Play3D(CombatSound.BowDraw, at, 0.7f);
            // While eating continues the crunch repeats at most every EatSoundInterval seconds;
            // NextEat is not reset when eating stops.
            if (state is UseAction.Eat && now >= t.NextEat)
            {
                t.NextEat = now + EatSoundInterval;
                m_Audio.Play3D(CombatSound.Eat, at, 0.6f);
            }
        }

        private int Track(PlayerAvatar avatar)
        {
            // Reference comparison is used so a destroyed avatar still matches its own slot until
            // pruning.
            for (int i = 0; i < m_TrackedCount; i++) if (ReferenceEquals(m_Tracked[i].Avatar, avatar)) return i;
            if (m_TrackedCount >= MaxTracked) return -1;
            var combat = avatar.GetComponent<PlayerCombat>();
            // Reads the settings once without keeping the value.
            if (combat != null) _ = combat.Settings; // touch; nothing cached
            m_Tracked[m_TrackedCount] = new Tracked
            {
                Avatar = avatar,
                Inventory = avatar.GetComponent<PlayerInventory>(),
                Combat = combat,
                Visibility = avatar.VisibilityVersion
            };
            return m_TrackedCount++;
        }

        /// <summary>Swing-down sound of a remote player's held weapon (catalogue lookup).</summary>
        private static CombatSound RemoteSwingSound(in Tracked t)
        {
            if (t.Combat == null) return CombatSound.SwingLight;
            var inventory = t.Inventory;
            var held = inventory != null && inventory.Catalog != null ? inventory.Catalog.Get(inventory.ClientHeldItemId) : null;
            return CombatClient.SwingSound(held, t.Combat.Settings);
        }

        private void PruneTracked()
        {
            for (int i = m_TrackedCount - 1; i >= 0; i--)
            {
                var avatar = m_Tracked[i].Avatar;
                if (avatar == null || !avatar.IsSpawned)
                {
                    // Swap-remove from the back keeps the array dense; iterating downward ensures
                    // the moved entry was already checked.
                    m_Tracked[i] = m_Tracked[m_TrackedCount - 1];
                    m_Tracked[m_TrackedCount - 1] = default;
                    m_TrackedCount--;
                }
            }
            if (m_Bodies.Count == 0 && m_Drivers.Count == 0) return;
            m_Stale.Clear();
            // A destroyed key compares equal to null in Unity but still removes its own dictionary
            // entry, since the dictionary matches by reference.
            foreach (var kvp in m_Drivers) if (kvp.Key == null) m_Stale.Add(kvp.Key);
            foreach (var kvp in m_Bodies) if (kvp.Key == null && !m_Stale.Contains(kvp.Key)) m_Stale.Add(kvp.Key);
            for (int i = 0; i < m_Stale.Count; i++) { m_Drivers.Remove(m_Stale[i]); m_Bodies.Remove(m_Stale[i]); }
        }

        private ParticleSystem[] CreatePool(GameObject prefab, int size, string poolName)
        {
            if (prefab == null) return null;
            var pool = new ParticleSystem[size];
            for (int i = 0; i < size; i++)
            {
                var go = Instantiate(prefab, transform);
                go.name = poolName + i;
                // A prefab without a ParticleSystem leaves null entries, which Emit skips while
                // still advancing.
                pool[i] = go.GetComponent<ParticleSystem>();
            }
            return pool;
        }

        private static void Emit(ParticleSystem[] pool, ref int next, Vector3 position)
        {
            if (pool == null || pool.Length == 0) return;
            var system = pool[next];
            next = (next + 1) % pool.Length;
            if (system == null) return;
            system.transform.position = position;
            // Clear before Play restarts a reused system so leftover particles from its last use
            // do not linger.
            system.Clear(true);
            system.Play(true);
        }

        private struct FlashEntry
        {
            public SkinnedMeshRenderer[] Renderers;
            public float Start;
            public float Until;
        }

        private struct HitStop
        {
            public Animator Animator;
            public float Until;
        }
    }
}
