using System.Collections.Generic;
using UnityEngine;

namespace QuasaVik.Client.CameraControl
{
    /// <summary>
    /// Owns the first-person view's renderer suppression: every renderer of one possessed body,
    /// held invisible while the camera is in first person, except those of the excluded view model.
    /// </summary>
    /// <remarks>
    /// Hides and restores through <see cref="Renderer.forceRenderingOff"/>, never by toggling
    /// <c>gameObject.SetActive</c> or <c>Renderer.enabled</c>: <c>SetActive(false)</c> would tear
    /// the whole body down rather than hide it. The override draws nothing yet keeps the
    /// renderer's bounds, material and shadow configuration intact, so restoring each renderer's
    /// prior override value is a complete and exact restore. A renderer that was already
    /// hidden before the claim stays hidden after the restore.
    /// </remarks>
    public sealed class FirstPersonHider
    {
        /// <summary>
        /// Parallel to m_States: index i holds a renderer and its override value before this hider
        /// claimed it.
        /// </summary>
        readonly List<Renderer> m_Renderers = new List<Renderer>();
        readonly List<bool> m_States = new List<bool>();
        /// <summary>
        /// Mirrors m_Renderers for quick membership tests, so a rescan never records a renderer
        /// twice.
        /// </summary>
        readonly HashSet<Renderer> m_Known = new HashSet<Renderer>();
        readonly List<Renderer> m_Scratch = new List<Renderer>();

        Transform m_Root;
        /// <summary>
        /// Minus one matches no real count, so the first Hide for a root always scans.
        /// </summary>
        int m_ScannedHierarchyCount = -1;
        bool m_Dirty;

        /// <summary>The possessed body currently under suppression, or null when none is.</summary>
        public Transform Root => m_Root;

        /// <summary>How many renderers this hider has claimed between restores.</summary>
        public int HiddenCount => m_Renderers.Count;

        /// <summary>Full hierarchy scans done since creation. Diagnostic only.</summary>
        public int ScanCount { get; private set; }

        /// <summary>
        /// Whether this hider is what holds the renderer off: it is claimed and was not already
        /// off before the claim.
        /// </summary>
        public bool Hides(Renderer renderer)
        {
            if (renderer == null || !m_Known.Contains(renderer))
                return false;

            int index = m_Renderers.IndexOf(renderer);
            // A renderer that was already off before the claim is held off by its own state, not
            // by this hider.
            return index >= 0 && !m_States[index];
        }

        /// <summary>
        /// Makes the next <see cref="Hide"/> re-read the root's hierarchy, for changes the
        /// hierarchy count cannot see.
        /// </summary>
        public void MarkDirty()
        {
            m_Dirty = true;
        }

        /// <summary>
        /// Holds every renderer under <paramref name="root"/> off except
        /// <paramref name="exclude"/>'s own, rescanning only when the root, its hierarchy count
        /// or the dirty mark changed. Returns whether the full pass ran this call; a steady
        /// re-drive is a no-op. A null root restores everything.
        /// </summary>
        public bool Hide(Transform root, FirstPersonViewModel exclude)
        {
            if (root == null)
            {
                Restore();
                return false;
            }

            // A new root releases the old body's renderers before claiming the new ones.
            if (root != m_Root)
            {
                Restore();
                m_Root = root;
            }
            else if (!m_Dirty && root.hierarchyCount == m_ScannedHierarchyCount)
            {
                return false;
            }

            Scan(exclude);
            return true;
        }

        /// <summary>Returns every claimed renderer to its pre-claim state and forgets the root, so
        /// the next <see cref="Hide"/> starts a fresh scan.</summary>
        public void Restore()
        {
            for (int i = 0; i < m_Renderers.Count; i++)
            {
                Renderer renderer = m_Renderers[i];
                if (renderer != null)
                    renderer.forceRenderingOff = m_States[i];
            }

            m_Renderers.Clear();
            m_States.Clear();
            m_Known.Clear();
            m_Scratch.Clear();
            m_Root = null;
            m_ScannedHierarchyCount = -1;
            m_Dirty = false;
        }

        void Scan(FirstPersonViewModel exclude)
        {
            ScanCount++;
            m_Dirty = false;
            m_ScannedHierarchyCount = m_Root.hierarchyCount;

            // A claimed renderer destroyed with its hierarchy gives up its claim.
            PruneDestroyed();

            m_Scratch.Clear();
            // True includes inactive children, so renderers on disabled parts are claimed before
            // they are shown.
            m_Root.GetComponentsInChildren(true, m_Scratch);
            for (int i = 0; i < m_Scratch.Count; i++)
            {
                Renderer renderer = m_Scratch[i];
                if (renderer == null || (exclude != null && exclude.Contains(renderer)))
                    continue;

                // The prior state is recorded only on first sight; a rescan would otherwise record
                // this hider's own true.
                if (m_Known.Add(renderer))
                {
                    m_Renderers.Add(renderer);
                    m_States.Add(renderer.forceRenderingOff);
                }

                // Written on every scan, even for known renderers, in case something else cleared
                // the override.
                renderer.forceRenderingOff = true;
            }

            m_Scratch.Clear();

            // A claimed renderer that left the root or joined the excluded view model is released.
            for (int i = m_Renderers.Count - 1; i >= 0; i--)
            {
                Renderer claimed = m_Renderers[i];
                if (claimed == null || (claimed.transform.IsChildOf(m_Root) && (exclude == null || !exclude.Contains(claimed))))
                    continue;

                claimed.forceRenderingOff = m_States[i];
                m_Known.Remove(claimed);
                m_Renderers.RemoveAt(i);
                m_States.RemoveAt(i);
            }
        }

        void PruneDestroyed()
        {
            // Walks backwards so RemoveAt does not shift the indices still to be visited.
            for (int i = m_Renderers.Count - 1; i >= 0; i--)
            {
                if (m_Renderers[i] == null)
                {
                    m_Known.Remove(m_Renderers[i]);
                    m_Renderers.RemoveAt(i);
                    m_States.RemoveAt(i);
                }
            }
        }
    }
}
