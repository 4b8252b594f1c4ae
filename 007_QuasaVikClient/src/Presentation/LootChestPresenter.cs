using System.Collections.Generic;
using UnityEngine;
using QuasaVik.Client.Audio;
using QuasaVik.Gameplay.Loot;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Drives <see cref="ChestVisual"/> from the replicated lid mirror. The first mirrored value
    /// after (re)enable snaps instantly — spawn / late join already reads as "open" or
    /// "closed" with no spectacle; only interactive flips animate.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LootChestPresenter : MonoBehaviour
    {
        /// <summary>Events landing within this window of enabling snap — late-join / spawn feel instant.</summary>
        public const float SpawnSnapSeconds = 1f;

        LootContainer m_Container;
        ChestVisual m_Visual;
        float m_EnabledAt;
        bool m_Subscribed;

        // One-shot lid-gap local (stored container-relative): derived once from the bounds of the
        // chest's enabled, active visual renderers, minus ParticleSystemRenderer.
        static readonly List<Renderer> s_Renderers = new List<Renderer>(8);
        bool m_HasLidGap;
        Vector3 m_LidGapLocal;

        void Awake()
        {
            if (!ClientContext.ShouldPresent) { enabled = false; return; }
            TryGetComponent(out m_Container);
            m_Visual = GetComponentInChildren<ChestVisual>(true);
        }

        void OnEnable()
        {
            if (!ClientContext.ShouldPresent || m_Container == null || m_Subscribed) return;
            m_Subscribed = true;
            // Timestamps the subscription so lid events within SpawnSnapSeconds snap without sound
            // or effects.
            m_EnabledAt = Time.time;
            m_Container.ClientLidChanged += OnLidChanged;
            Apply(instant: true);     // visibility can toggle without respawn — always converge
        }

        void OnDisable()
        {
            if (!m_Subscribed) return;
            m_Subscribed = false;
            m_Container.ClientLidChanged -= OnLidChanged;
        }

        void OnLidChanged(LootContainer container)
        {
            // Example: an event at 0.8 s after enable snaps silently, while one at 1.2 s animates
            // and plays sound.
            bool instant = Time.time - m_EnabledAt <= SpawnSnapSeconds;
            Apply(instant);
            if (!instant)
            {
                GameAudio.PlayAt(
                    m_Container.ClientLidOpen ? GameSound.ChestOpen : GameSound.ChestClose,
                    transform.position, 0.86f);
                // Effects play only on opening, and only for chests that have a tier.
                if (m_Container.ClientLidOpen && m_Container is LootChest chest)
                    WorldVfx.ChestOpened(LidGap(), chest.Tier);
            }
        }

        Vector3 LidGap()        // cold path: lid open only, a handful of times per round
        {
            if (!m_HasLidGap)
            {
                // The flag is set before measuring, so even a failed measurement is cached and
                // never retried.
                m_HasLidGap = true;
                var bounds = m_Visual != null ? m_Visual.transform : transform;
                s_Renderers.Clear();
                bounds.GetComponentsInChildren(true, s_Renderers);
                bool found = false;
                Bounds box = default;
                for (int i = 0; i < s_Renderers.Count; i++)
                {
                    var r = s_Renderers[i];
                    if (r == null || r is ParticleSystemRenderer || !r.enabled ||
                        !r.gameObject.activeInHierarchy)
                        continue;
                    if (found) box.Encapsulate(r.bounds);
                    else { box = r.bounds; found = true; }
                }
                s_Renderers.Clear();
                // The lid point sits 5 cm below the top of the combined renderer bounds, centred
                // in x and z.
                Vector3 gap = found    // without renderer bounds, fall back to half a metre above the pivot
                    ? new Vector3(box.center.x, box.max.y - 0.05f, box.center.z)
                    : transform.position + Vector3.up * 0.5f;
                // Stored in local space so a chest that moves later still returns the right world
                // point.
                m_LidGapLocal = transform.InverseTransformPoint(gap);
            }
            return transform.TransformPoint(m_LidGapLocal);
        }

        void Apply(bool instant)
        {
            if (m_Visual != null) m_Visual.SetOpen(m_Container.ClientLidOpen, instant);
        }
    }
}
