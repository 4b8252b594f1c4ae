using QuasaVik.Core.Loot;
using UnityEngine;

namespace QuasaVik.Gameplay.Loot
{
    /// Scene-placed spawn position for a chest. anchorIndex identifies the anchor;
    /// tier determines the type of chest spawned at that position. Does not spawn anything on
    /// its own: the loot controller reads the anchors on the server and instantiates the chests.
    public sealed class ChestAnchor : MonoBehaviour
    {
        /// <summary>
        /// Identifies the anchor for the server loot controller.
        /// </summary>
        public int anchorIndex;
        public ChestTier tier = ChestTier.Tier1;
    }
}
