using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Settings;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Player;
using UnityEngine;


#nullable enable

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Movement dust for spawned avatars near the camera, evaluated once per frame in
    /// <c>LateUpdate</c>. Each tracked avatar keeps its own <see cref="DustState"/>;
    /// <see cref="DustRules"/> decides what kind of dust to emit and <see cref="WorldVfx"/>
    /// emits it.
    ///
    /// Avatars that are remote-hidden, dead or out of range never emit, and their state is
    /// reset so nothing latched while hidden fires once they reappear.
    /// </summary>
    [DefaultExecutionOrder(160)]
    public sealed class MovementDust : MonoBehaviour
    {
        /// <summary>Distance from the camera beyond which avatars emit no dust.</summary>
        public const float Range = 25f;

        /// <summary>Maximum number of avatars tracked at once.</summary>
        private const int MaxTracked = 64;

        /// <summary>Avatar key with its own DustState and last seen visibility version.</summary>
        private struct Tracked
        {
            public PlayerAvatar Avatar;
            public PlayerAnimationDriver? Driver;
            public int Visibility;
            public DustState State;
        }

        /// <summary>
        /// Fixed capacity: once 64 avatars are tracked, further avatars get no slot and emit
        /// nothing until Prune frees one.
        /// </summary>
        private readonly Tracked[] m_Tracked = new Tracked[MaxTracked];
        private int m_Count;
        private WorldVfx? m_Vfx;

        /// <summary>Binds the effect host that emits the dust.</summary>
        public void Initialize(WorldVfx vfx)
        {
            m_Vfx = vfx;
        }

        private void OnDisable()
        {
            // Drop every tracked avatar so a later session starts from fresh state.
            for (var i = 0; i < m_Count; i++)
            {
                // Clearing the slots releases avatar and driver references, not only the count.
                m_Tracked[i] = default;
            }
            m_Count = 0;
        }

        private void LateUpdate()
        {
            // With no effect host, no dust asset, particles turned off in settings or no camera,
            // nothing is evaluated and tracked state stays as it was.
            if (m_Vfx == null || !m_Vfx.HasDust || !ClientSettings.Current.ImpactParticles
                || !WorldVfx.TryGetCameraPosition(out var cam))
            {
                return;
            }
            // Frame number used to match a footfall the driver stamped in this same frame; an
            // older stamp is ignored.
            var tick = Time.frameCount;
            var avatars = PlayerAvatar.All;
            for (var a = 0; a < avatars.Count; a++)
            {
                var avatar = avatars[a];
                if (avatar == null || !avatar.IsSpawned || avatar.Motor == null)
                {
                    continue;
                }
                var idx = Track(avatar);
                if (idx < 0)
                {
                    continue;
                }
                ref var t = ref m_Tracked[idx];
                var render = avatar.Motor.RenderState;
                // Hidden covers remote-hidden, dead or farther than Range from the camera; the
                // range test uses the render position.
                var hidden = avatar.IsRemoteHidden || !avatar.IsAlive.Value
                    || !WorldVfx.WithinRange(render.Position, cam, Range);
                // A changed visibility version resets state even when the avatar is visible, so
                // dust latched before the change cannot fire after it.
                if (hidden || t.Visibility != avatar.VisibilityVersion)
                {
                    // Gate closed (hidden/dead/far) or the visibility version changed since
                    // the last evaluation: forget the previous state.
                    t.State.Has = false;
                    t.Visibility = avatar.VisibilityVersion;
                    if (hidden)
                    {
                        continue;
                    }
                }
                var driver = t.Driver;
                // Only a footfall stamped by the driver in this very frame counts.
                var footfall = driver != null && driver.LastFootfallFrame == tick
                    ? driver.LastFootfall
                    : Footfall.None;
                // Step advances the per-avatar state every visible frame, including frames with no
                // footfall.
                var kind = DustRules.Step(ref t.State, render.Grounded, render.Sprinting,
                    render.PlanarSpeed, render.VerticalSpeed, footfall, out var priority);
                // Footfall dust is placed under the foot; other kinds use the generic point from
                // position and yaw.
                if (kind == DustKind.Footfall)
                {
                    m_Vfx.EmitDust(FootfallPointOf(driver, render, footfall == Footfall.Left),
                        priority);
                    continue;
                }
                if (kind == DustKind.None)
                {
                    continue;
                }
                m_Vfx.EmitDust(DustRules.Point(kind, render.Position, render.Yaw, false), priority);
            }
            // Pruning runs after the loop, so a despawned avatar keeps its slot for at most the
            // rest of this frame.
            Prune();
        }

        private int Track(PlayerAvatar avatar)
        {
            for (var i = 0; i < m_Count; i++)
            {
                if (ReferenceEquals(m_Tracked[i].Avatar, avatar))
                {
                    return i;
                }
            }
            if (m_Count >= MaxTracked)
            {
                return -1;
            }
            // The driver is looked up once, when the avatar is first tracked, and cached in the
            // slot.
            m_Tracked[m_Count] = new Tracked
            {
                Avatar = avatar,
                Driver = avatar.GetComponent<PlayerAnimationDriver>(),
                Visibility = avatar.VisibilityVersion
            };
            // Returns the new slot's index, then grows the count.
            return m_Count++;
        }

        /// <summary>World point under the named foot when its bone pose is current, else an
        /// estimate from the render position and yaw.</summary>
        private static Vector3 FootfallPointOf(PlayerAnimationDriver? driver,
            MotorRenderState render, bool left)
        {
            var grounding = driver != null ? driver.FootGrounding : null;
            var leg = grounding != null ? (left ? grounding.Left : grounding.Right) : null;
            var foot = leg != null ? leg.foot : null;
            // Bone positions are used only when the foot exists and the grounding reports its
            // bones as current for this frame.
            var bonesCurrent = foot != null && grounding!.BonesCurrent;
            return DustRules.FootfallPoint(render.Position, render.Yaw, left, bonesCurrent,
                bonesCurrent ? foot!.position : Vector3.zero);
        }

        private void Prune()
        {
            // Walks backwards because removal swaps the last slot into i; that slot has already
            // been checked.
            for (var i = m_Count - 1; i >= 0; i--)
            {
                var avatar = m_Tracked[i].Avatar;
                if (avatar != null && avatar.IsSpawned)
                {
                    continue;
                }
                // Swap-remove: order is not kept, only the first m_Count slots stay packed.
                m_Tracked[i] = m_Tracked[m_Count - 1];
                m_Tracked[m_Count - 1] = default;
                m_Count--;
            }
        }
    }
}
