using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Combat;
using QuasaVik.Client.Audio;
using QuasaVik.Core.Loot;
using QuasaVik.Gameplay.Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// The client's world-space effects layer: death bursts, chest sparkles, item pops and movement dust, all
    /// client-only. Every effect belongs to a pool or a prebuilt system: nothing is instantiated at an event.
    /// </summary>
    [DefaultExecutionOrder(160)]
    public sealed class WorldVfx : MonoBehaviour
    {
        /// <summary>
        /// These are fixed pool sizes; a burst beyond them is handled by whatever VfxPool does when
        /// every slot is busy.
        /// </summary>
        public const int DeathPool = 4;
        public const int ChestPool = 4;
        public const int PopPool = 6;
        /// <summary>Chest opens, distance from the camera.</summary>
        public const float ChestRange = 45f;
        /// <summary>Item pops, distance from the camera.</summary>
        public const float PopRange = 30f;
        /// <summary>The pop is the collector's confirmation: it plays only when a drawn avatar is within this distance
        /// of the item.</summary>
        public const float CollectReach = 3.5f;
        /// <summary>
        /// This cap stops a mass despawn from flooding the screen with pops; pops over the cap in a
        /// frame are dropped, not queued.
        /// </summary>
        public const int MaxPopsPerFrame = 2;

        /// <summary>Height of the drawn body's centre above an avatar's position.</summary>
        public const float BodyCentreHeight = 0.9f;

        /// <summary>A chest's tier colours.</summary>
        private static readonly Color s_Tier1 = new(1f, 0.93f, 0.80f, 1f);
        private static readonly Color s_Tier2 = new(0.45f, 0.78f, 1f, 1f);
        private static readonly Color s_Tier3 = new(1f, 0.74f, 0.25f, 1f);

        private VfxPool m_Death, m_Chest, m_Pop;
        private ParticleSystem m_Dust;
        private int m_PopFrame = -1, m_PopsThisFrame;

        public static WorldVfx Active { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Active = null;
            // Clears the handler left from an earlier play session when the domain is not
            // reloaded.
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>Hooks scene loads and attaches to the current presentation bundle once the first scene has loaded.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Attach();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Every load re-runs Attach; it does nothing while the current instance is still under the live bundle.
            Attach();
        }

        /// <summary>Attaches to the current <see cref="CombatPresentation"/> bundle.  A new bundle (scene reload) gets a
        /// fresh instance; for the same bundle this does nothing, so the guard compares the parent rather than
        /// "already exists".</summary>
        public static void Attach()
        {
            var host = CombatPresentation.Active;
            if (!ClientContext.ShouldPresent || host == null)
            {
                return;
            }
            // Comparing parents means a reloaded scene's new bundle gets a fresh instance, while
            // the one under the old bundle goes away with it.
            if (Active != null && Active.transform.parent == host.transform)
            {
                return;   // the common steady-state call
            }
            var root = new GameObject("WorldVfx");
            root.transform.SetParent(host.transform, false);
            // The new instance is created disabled-safe: Active is set only at the end of
            // Initialize.
            root.AddComponent<WorldVfx>().Initialize(host.Config);
        }

        /// <summary>Pools and the dust system are built here, under this instance's own transform, so a fresh
        /// instance never shares the last one's pools.</summary>
        public void Initialize(CombatFeelConfig config)
        {
            // A null config passes a null prefab to each pool; emits then go through a pool built
            // without a prefab.
            m_Death = VfxPool.Create(config != null ? config.deathBurst : null, DeathPool, transform, "DeathBurst");
            m_Chest = VfxPool.Create(config != null ? config.chestSparkle : null, ChestPool, transform, "ChestSparkle");
            m_Pop = VfxPool.Create(config != null ? config.collectPop : null, PopPool, transform, "CollectPop");

            if (config != null && config.dustPuff != null)
            {
                var go = Instantiate(config.dustPuff, transform);
                go.name = "DustPuff";
                m_Dust = go.GetComponent<ParticleSystem>();
            }

            Deaths = gameObject.AddComponent<DeathPresenter>();
            Deaths.Initialize(this);
            gameObject.AddComponent<MovementDust>().Initialize(this);
            Active = this;
        }

        /// <summary>Restores the singleton when a re-enabled instance has already been initialised.</summary>
        private void OnEnable()
        {
            // Deaths is set only in Initialize, so it serves as the marker that initialisation has
            // run, and stops AddComponent's first OnEnable from publishing a half-built instance.
            if (Deaths != null)
            {
                Active = this;
            }
        }

        /// <summary>Clears the singleton so callers stop emitting through a disabled instance.</summary>
        private void OnDisable()
        {
            if (Active == this)
            {
                Active = null;
            }
        }

        public DeathPresenter Deaths { get; private set; }
        public bool HasDust => m_Dust != null;

        public static Color TierColor(ChestTier tier)
        {
            return tier switch
            {
                ChestTier.Tier2 => s_Tier2,
                ChestTier.Tier3 => s_Tier3,
                _ => s_Tier1,
            };
        }

        /// <summary>The squared-range checks are exposed so range rejection is testable without particle systems.</summary>
        public static bool WithinRange(Vector3 at, Vector3 camera, float range)
        {
            // Comparing squared distances avoids a square root; the edge of the range counts as
            // inside.
            return (at - camera).sqrMagnitude <= range * range;
        }

        /// <summary>Whether the pop plays: near the camera <i>and</i> within collect reach of the nearest drawn avatar.</summary>
        public static bool ShouldPop(Vector3 item, Vector3 camera, float nearestAvatarSqr)
            => WithinRange(item, camera, PopRange) && nearestAvatarSqr <= CollectReach * CollectReach;

        /// <summary>The position of the watching camera: the rig's camera, else the main camera; false when there is none.</summary>
        public static bool TryGetCameraPosition(out Vector3 position)
        {
            var rig = ThirdPersonCameraRig.Active;
            var camera = rig != null && rig.Camera != null ? rig.Camera : Camera.main;
            position = camera != null ? camera.transform.position : Vector3.zero;
            return camera != null;
        }

        /// <summary>No camera counts as near.</summary>
        public static bool NearCamera(Vector3 at, float range)
        {
            // With no camera, an effect always plays rather than being dropped.
            return !TryGetCameraPosition(out Vector3 camera) || WithinRange(at, camera, range);
        }

        public void EmitDeathBurst(Vector3 chest) => m_Death?.Emit(chest);

        public static void ChestOpened(Vector3 lidGap, ChestTier tier)
        {
            var vfx = Active;
            if (vfx != null && vfx.m_Chest != null && NearCamera(lidGap, ChestRange))
            {
                vfx.m_Chest.Emit(lidGap, TierColor(tier));
            }
        }

        public static void ItemDespawned(Vector3 at)
        {
            var vfx = Active;
            // isActiveAndEnabled is checked as well, because Active can still point at an instance
            // whose object is being torn down.
            if (vfx == null || !vfx.isActiveAndEnabled
                || !TryGetCameraPosition(out Vector3 camera))
                return;

            // Only a live listening session may animate.  Gated before any frame or budget state is touched, so
            // gated-off calls never burn the per-frame allowance.
            var network = ClientContext.Network;
            if (network == null || network.ShutdownInProgress || !network.IsListening)
            {
                return;
            }

            int frame = Time.frameCount;
            // The budget resets lazily on the first call of each new frame, so nothing needs to
            // run per frame.
            if (frame != vfx.m_PopFrame)
            {
                vfx.m_PopFrame = frame;
                vfx.m_PopsThisFrame = 0;
            }

            // Rejected calls are not counted, so only pops that actually play use up the budget.
            if (vfx.m_PopsThisFrame >= MaxPopsPerFrame || !WithinRange(at, camera, PopRange))
            {
                return;
            }

            PlayerAvatar nearest = NearestDrawnAvatar(at, out float nearestSqr);
            if (!ShouldPop(at, camera, nearestSqr))
            {
                return;
            }

            vfx.m_PopsThisFrame++;
            vfx.m_Pop?.Emit(at + Vector3.up * 0.2f);

            // The positional pickup cue plays unless the nearest avatar is the local one.
            if (nearest != PlayerAvatar.Local)
            {
                GameAudio.PlayAt(GameSound.Pickup, at, 0.6f);
            }
        }

        /// <summary>The spawned, visible, living avatar nearest <paramref name="at"/>, measured from its render position at
        /// body-centre height; null with infinite distance when there is none.</summary>
        private static PlayerAvatar NearestDrawnAvatar(Vector3 at, out float nearestSqr)
        {
            nearestSqr = float.PositiveInfinity;
            PlayerAvatar nearest = null;
            var all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                var avatar = all[i];
                // Hidden remote and dead avatars are skipped, so a pop never plays for an avatar
                // that is not drawn.
                if (avatar == null || !avatar.IsSpawned || avatar.IsRemoteHidden || !avatar.IsAlive.Value)
                {
                    continue;
                }
                float sqr = (avatar.RenderPosition + Vector3.up * BodyCentreHeight - at).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearestSqr = sqr;
                    nearest = avatar;
                }
            }
            return nearest;
        }

        /// <summary>Called by <see cref="MovementDust"/>; each puff is one emit in the same frame.</summary>
        public void EmitDust(Vector3 at, int count)
        {
            if (m_Dust == null || count <= 0)
            {
                return;
            }
            // applyShapeToPosition adds the system's shape offset, spreading the puff around the
            // given point.
            var burst = new ParticleSystem.EmitParams { position = at, applyShapeToPosition = true };
            m_Dust.Emit(burst, count);
        }
    }
}
