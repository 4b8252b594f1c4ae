/*
 * Places chosen prefabs in three rows in front of the local avatar and equips held items in both
 * hands, for visual comparison. Start disables the component unless this is a debug build, the
 * launch key is present and the client presents. Update then waits for a local avatar, places
 * everything once, and OnDestroy destroys the placed instances.
 */
using System.Collections.Generic;
using QuasaVik.Core;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Development-only visual check. Launched with `-devArtPreview` in a
    /// debug build, it places the chosen prefabs in rows in front of the local
    /// avatar and equips the chosen held items, so they can be compared in a
    /// screenshot. The rows are client-only.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DevArtPreview : MonoBehaviour
    {
        public const string ArgKey = "devArtPreview";

        [SerializeField] private GameObject[] pickups = new GameObject[0];
        [SerializeField] private GameObject[] chests = new GameObject[0];
        [SerializeField] private GameObject[] stations = new GameObject[0];
        [SerializeField] private GameObject heldRight;
        [SerializeField] private GameObject heldLeft;
        /// <summary>
        /// Distance ahead of the avatar to the pickup row; spacing is the pickup step, while chests
        /// and stations use fixed steps of 2.1 and 2.4.
        /// </summary>
        [SerializeField] private float distance = 3f;
        [SerializeField] private float spacing = 0.9f;

        private readonly List<GameObject> m_Spawned = new List<GameObject>();
        private bool m_Placed;

        private void Start()
        {
            if (!Debug.isDebugBuild || !LaunchArguments.Current.HasKey(ArgKey) ||
                !ClientContext.ShouldPresent)
            {
                enabled = false;
                return;
            }
            GqLog.Info("Dev", "Art preview on: placing " +
                       (pickups.Length + chests.Length + stations.Length) +
                       " prefabs near the local avatar.");
        }

        private void Update()
        {
            if (m_Placed) return;
            PlayerAvatar avatar = PlayerAvatar.Local;
            if (avatar == null) return;
            // Set before placing, so placement happens only once and a later local avatar gets
            // nothing.
            m_Placed = true;

            Vector3 centre = avatar.RenderPosition;
            // Forward comes from yaw alone, so the rows stay level; Cross(up, forward) gives the
            // avatar's right, for example (1, 0, 0) when forward is (0, 0, 1).
            Vector3 forward = Quaternion.Euler(0f, avatar.transform.eulerAngles.y, 0f) * Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);

            PlaceRow(pickups, centre + forward * distance, right, forward, spacing, alternateOpen: false);
            // Chests and stations each get their own lane beside the pickups.
            PlaceRow(chests, centre + forward * (distance + 1.8f) + right * 3.2f, right, forward, 2.1f,
                alternateOpen: true);
            PlaceRow(stations, centre + forward * (distance + 2.4f) - right * 3.6f, right, forward, 2.4f,
                alternateOpen: false);

            HeldItemSocket.Find(avatar, HeldItemSocket.HandSide.Right)?.Equip(heldRight);
            HeldItemSocket.Find(avatar, HeldItemSocket.HandSide.Left)?.Equip(heldLeft);
        }

        private void PlaceRow(GameObject[] prefabs, Vector3 centre, Vector3 right, Vector3 forward,
                              float step, bool alternateOpen)
        {
            int count = 0;
            foreach (GameObject p in prefabs) if (p != null) count++;
            // Centres the row on its point: three prefabs at step 0.9 start at -0.9 and land at
            // -0.9, 0 and 0.9. Null entries are skipped and leave no gap.
            float offset = -((count - 1) * step) * 0.5f;
            int index = 0;
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null) continue;
                Vector3 at = Ground(centre + right * offset);
                // Each instance faces back toward the avatar.
                GameObject instance = Instantiate(prefab, at, Quaternion.LookRotation(-forward, Vector3.up));
                m_Spawned.Add(instance);
                // index counts only placed instances, so every second chest opens.
                if (alternateOpen && instance.TryGetComponent(out ChestVisual chest))
                    chest.SetOpen(index % 2 == 1, instant: false);
                offset += step;
                index++;
            }
        }

        private static Vector3 Ground(Vector3 p)
        {
            // The ray starts 3 above the point and reaches 12, so it finds ground from 3 above
            // down to 9 below. It skips layer 2, Unity's Ignore Raycast layer, and triggers; on a
            // miss the point is kept.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 12f,
                     ~(1 << 2), QueryTriggerInteraction.Ignore))
                return hit.point;
            return p;
        }

        private void OnDestroy()
        {
            // Only the rows are destroyed; the equipped held items are left in place.
            foreach (GameObject obj in m_Spawned)
                if (obj != null) Destroy(obj);
        }
    }
}
