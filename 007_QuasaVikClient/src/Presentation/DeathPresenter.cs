/*
 * Plays the fall of an eliminated avatar through a pooled proxy. Each elimination event plays a
 * death sound. An avatar that is shown and near the camera also gets a burst and a proxy from a
 * ring of four, which copies up to ten of its renderers in their current pose. LateUpdate then
 * drives every active proxy from its age through DeathFall, emits landing dust and releases the
 * proxy once the pose reports it invisible. Initialize must run first, because until then every
 * slot is null and Present returns false. The baked meshes are owned here and destroyed in
 * OnDestroy.
 */
using System.Collections.Generic;
using QuasaVik.Client.Audio;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Settings;
using QuasaVik.Gameplay.Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Presents an eliminated avatar's fall with a pooled proxy that copies
    /// the avatar's meshes at the moment of death, so the fall plays out
    /// independently of the avatar itself.
    /// </summary>
    [DefaultExecutionOrder(160)]
    public sealed class DeathPresenter : MonoBehaviour
    {
        /// <summary>
        /// Size of the proxy ring. A new fall reuses the slot used four presentations earlier, even
        /// if that fall is still playing.
        /// </summary>
        public const int ProxyPool = 4;
        /// <summary>
        /// Renderers beyond this count are dropped, in GetComponentsInChildren order.
        /// </summary>
        public const int MaxParts = 10;
        /// <summary>
        /// Passed with the feet position to WorldVfx.NearCamera; an avatar that fails that test
        /// still plays its death sound but gets no burst or proxy.
        /// </summary>
        public const float PresentRange = 90f;
        /// <summary>
        /// Offset along the fall direction from the feet, where the landing dust is emitted.
        /// </summary>
        public const float HeadLandDistance = 1.5f;
        public const int LandingDust = 10;

        /// <summary>
        /// Filled by Initialize; a null slot makes Present return false.
        /// </summary>
        private readonly Proxy[] m_Proxies = new Proxy[ProxyPool];

        private WorldVfx m_Vfx;
        /// <summary>
        /// Round-robin index of the slot the next Present takes.
        /// </summary>
        private int m_Next;
        /// <summary>
        /// Keeps the static event from being subscribed twice or unsubscribed when it never was.
        /// </summary>
        private bool m_Subscribed;
        /// <summary>
        /// Scratch lists reused on every death to avoid allocating; Present clears both after
        /// copying so they hold no references.
        /// </summary>
        private readonly List<Renderer> m_Renderers = new(16);
        private readonly List<Material> m_Materials = new(4);

        public int ActiveCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < m_Proxies.Length; i++)
                    if (m_Proxies[i] != null && m_Proxies[i].Active) n++;
                return n;
            }
        }

        /// <summary>
        /// Fills only empty slots, so a second call keeps existing proxies and their baked meshes.
        /// </summary>
        public void Initialize(WorldVfx vfx)
        {
            m_Vfx = vfx;
            for (int i = 0; i < m_Proxies.Length; i++)
                if (m_Proxies[i] == null) m_Proxies[i] = CreateProxy(i);
        }

        private void OnEnable()
        {
            // ShouldPresent is read only here, so a process that cannot present never receives the
            // event.
            if (!m_Subscribed && ClientContext.ShouldPresent)
            {
                m_Subscribed = true;
                PlayerAvatar.Eliminated += OnEliminated;
            }
        }

        private void OnDisable()
        {
            if (m_Subscribed)
            {
                m_Subscribed = false;
                PlayerAvatar.Eliminated -= OnEliminated;
            }
            // Ends every fall so none resumes mid-pose when the component is enabled again.
            for (int i = 0; i < m_Proxies.Length; i++)
                if (m_Proxies[i] != null) Release(m_Proxies[i]);
        }

        private void OnDestroy()
        {
            for (int p = 0; p < m_Proxies.Length; p++)
            {
                Proxy px = m_Proxies[p];
                if (px == null) continue;
                // Only the baked meshes are destroyed here; the proxy GameObjects are children of
                // this transform.
                for (int i = 0; i < px.Parts.Length; i++)
                {
                    Mesh mesh = px.Parts[i].Baked;
                    px.Parts[i].Baked = null;
                    if (mesh == null) continue;
                    // Destroy is not allowed outside play mode, hence DestroyImmediate there.
                    if (Application.isPlaying) Destroy(mesh);
                    else DestroyImmediate(mesh);
                }
            }
        }

        private void OnEliminated(PlayerAvatar avatar)
        {
            // The event is static, so it still arrives while this component is disabled.
            if (!isActiveAndEnabled || avatar == null) return;

            bool local = avatar.IsLocal;
            Vector3 feet = avatar.RenderPosition;
            // The sound and the burst start from this point 1.15 above the feet.
            Vector3 chest = feet + Vector3.up * 1.15f;
            // The local avatar always plays its death sound; a remote avatar
            // that is hidden on this client stays silent.
            if (local || !avatar.IsRemoteHidden)
                GameAudio.PlayDeath(chest, local);
            // A hidden remote avatar gets no effects at all; a shown but distant one gets only the
            // sound.
            if (avatar.IsRemoteHidden || !WorldVfx.NearCamera(feet, PresentRange)) return;

            if (m_Vfx != null) m_Vfx.EmitDeathBurst(chest);

            float yaw = avatar.Motor != null ? avatar.Motor.RenderState.Yaw : avatar.transform.eulerAngles.y;
            Present(avatar, feet, DeathFall.FallDirection(yaw, avatar.NetworkObjectId));
        }

        /// <summary>Finds the avatar's visual and presents its fall.</summary>
        public bool Present(PlayerAvatar avatar, Vector3 feet, Vector3 direction)
        {
            // Falls back to a child named "Visual" when the motor has none.
            Transform visual = avatar.Motor != null && avatar.Motor.Visual != null
                ? avatar.Motor.Visual : avatar.transform.Find("Visual");
            return visual != null && Present(visual, feet, direction);
        }

        public bool Present(Transform visual, Vector3 feet, Vector3 direction)
        {
            // The slot is taken and released before any renderer is checked, so even a call that
            // copies nothing ends the fall that was playing in it.
            Proxy px = m_Proxies[m_Next];
            if (px == null) return false;
            m_Next = (m_Next + 1) % m_Proxies.Length;
            Release(px);

            // The root is reset before the copy, so every part keeps its world pose, and rotating
            // the root later tilts the whole body about the feet.
            px.Root.SetPositionAndRotation(feet, Quaternion.identity);
            px.Root.localScale = Vector3.one;

            m_Renderers.Clear();
            visual.GetComponentsInChildren(true, m_Renderers);
            int n = 0;
            // n grows only on a successful copy, so the parts are packed from index zero and the
            // rest stay inactive from Release.
            for (int i = 0; i < m_Renderers.Count && n < MaxParts; i++)
                if (CopyPart(m_Renderers[i], ref px.Parts[n])) n++;
            m_Renderers.Clear();
            m_Materials.Clear();
            px.PartCount = n;
            // With nothing copied, the proxy stays released and the death is shown without a fall.
            if (n == 0) return false;

            float now = Time.time;
            px.Active = true;
            px.Start = now;
            // Last holds the age sampled on the previous frame; starting at zero lets the first
            // LateUpdate compare against the start.
            px.Last = 0f;
            px.Feet = feet;
            px.Direction = direction;
            px.Axis = DeathFall.FallAxis(direction);
            px.Root.gameObject.SetActive(true);
            return true;
        }

        private static bool IsProximityHidden(Renderer source)
        {
            ThirdPersonCameraRig rig = ThirdPersonCameraRig.Active;
            return rig != null && rig.IsProximityHidden(source);
        }

        /// <summary>
        /// Copies one renderer into a proxy part. A renderer that is switched
        /// off only because the camera hides it up close is still copied.
        /// </summary>
        private bool CopyPart(Renderer source, ref Part part)
        {
            // Renderers that are inactive, or switched off for any other reason, are skipped.
            if (source == null || !source.gameObject.activeInHierarchy ||
                (source.forceRenderingOff && !IsProximityHidden(source)))
                return false;

            Transform sourceTransform = source.transform;
            if (source is SkinnedMeshRenderer smr)
            {
                if (smr.sharedMesh == null) return false;
                // Each part allocates its baked mesh once and rebakes into it on every reuse.
                if (part.Baked == null)
                {
                    part.Baked = new Mesh { name = "DeathProxyBaked" };
                    part.Baked.MarkDynamic();
                }
                // Baking with scale folds the renderer's scale into the vertices, so the part's
                // own scale stays one.
                smr.BakeMesh(part.Baked, true);
                part.Filter.sharedMesh = part.Baked;
                part.Transform.SetPositionAndRotation(sourceTransform.position, sourceTransform.rotation);
                part.Transform.localScale = Vector3.one;
            }
            else if (source is MeshRenderer && source.TryGetComponent(out MeshFilter meshFilter) && meshFilter.sharedMesh != null)
            {
                // The source mesh asset is shared rather than copied, so its world scale is
                // applied to the transform instead.
                part.Filter.sharedMesh = meshFilter.sharedMesh;
                part.Transform.SetPositionAndRotation(sourceTransform.position, sourceTransform.rotation);
                part.Transform.localScale = sourceTransform.lossyScale;
            }
            else
            {
                return false;
            }

            // Materials are shared, not instanced.
            source.GetSharedMaterials(m_Materials);
            part.Renderer.SetSharedMaterials(m_Materials);
            part.Renderer.shadowCastingMode = source.shadowCastingMode;
            part.Renderer.renderingLayerMask = source.renderingLayerMask;
            // The layer and rendering layer mask are copied, so camera culling and lighting treat
            // the proxy like the source.
            part.Go.layer = source.gameObject.layer;
            part.Go.SetActive(true);
            return true;
        }

        private void LateUpdate()
        {
            float now = Time.time;
            for (int i = 0; i < m_Proxies.Length; i++)
            {
                Proxy px = m_Proxies[i];
                if (px == null || !px.Active) continue;
                // Age uses scaled Time.time, so a slowed time scale slows the fall.
                float age = now - px.Start;
                DeathFall.Pose pose = DeathFall.Sample(age);
                if (!pose.Visible) { Release(px); continue; }
                // HitsGround gets both the previous and the current age to judge the interval
                // between the two samples. Dust also needs the ImpactParticles setting.
                if (DeathFall.HitsGround(px.Last, age) && m_Vfx != null && ClientSettings.Current.ImpactParticles)
                    m_Vfx.EmitDust(px.Feet + px.Direction * HeadLandDistance, LandingDust);
                px.Last = age;
                // The root sinks by pose.Sink and turns pose.Angle degrees about the axis,
                // pivoting at the feet.
                px.Root.SetPositionAndRotation(px.Feet - Vector3.up * pose.Sink,
                    Quaternion.AngleAxis(pose.Angle, px.Axis));
                px.Root.localScale = new Vector3(pose.Scale, pose.Scale, pose.Scale);
            }
        }

        private Proxy CreateProxy(int index)
        {
            // Each proxy is an inactive root under this transform with MaxParts inactive children,
            // each holding a MeshFilter and a MeshRenderer.
            GameObject root = new GameObject("DeathProxy" + index);
            root.transform.SetParent(transform, false);
            root.SetActive(false);
            Proxy px = new Proxy { Root = root.transform };
            for (int i = 0; i < px.Parts.Length; i++)
            {
                var go = new GameObject("Part" + i);
                go.transform.SetParent(root.transform, false);
                go.SetActive(false);
                px.Parts[i] = new Part
                {
                    Go = go,
                    Transform = go.transform,
                    Filter = go.AddComponent<MeshFilter>(),
                    Renderer = go.AddComponent<MeshRenderer>()
                };
            }
            return px;
        }

        /// <summary>
        /// Keeps the baked meshes so the next Present can reuse them.
        /// </summary>
        private static void Release(Proxy proxy)
        {
            proxy.Active = false;
            for (int i = 0; i < proxy.Parts.Length; i++)
                if (proxy.Parts[i].Go != null) proxy.Parts[i].Go.SetActive(false);
            proxy.PartCount = 0;
            if (proxy.Root != null) proxy.Root.gameObject.SetActive(false);
        }

        private sealed class Proxy
        {
            public Transform Root;
            public int PartCount;
            public bool Active;
            public float Start;
            public float Last;
            public Vector3 Feet;
            public Vector3 Direction;
            public Vector3 Axis;
            public readonly Part[] Parts = new Part[MaxParts];
        }

        /// <summary>
        /// A struct kept inside the Parts array, so CopyPart takes it by ref to store the baked
        /// mesh back into the array.
        /// </summary>
        private struct Part
        {
            public GameObject Go;
            public Transform Transform;
            public MeshFilter Filter;
            public MeshRenderer Renderer;
            public Mesh Baked;
        }
    }
}
