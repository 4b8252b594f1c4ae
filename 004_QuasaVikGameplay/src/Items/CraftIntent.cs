using QuasaVik.Core.Security;
using QuasaVik.Networking;
using QuasaVik.Networking.Security;
using Unity.Netcode;

namespace QuasaVik.Gameplay.Items
{
    // Craft RPC body. Start is an INTENT naming a recipe and a station; it carries no claimed result.

    /// <summary>
    /// Client → server craft intent. ⟨station⟩ is the station identity the server resolves on its own side.
    /// </summary>
    public struct CraftIntent : INetworkSerializable
    {
        /// <summary>Nominal extent: enum byte + u16 + u64 = 11 bytes.</summary>
        public const int WireSize = 11;

        /// <summary>
        /// Start carries only ids. The server resolves the station and the result; a RecipeId of
        /// zero fails IsWellFormed.
        /// </summary>
        public static CraftIntent Start(ushort recipeId, ulong stationId) => new CraftIntent { Op = CraftIntentOp.Start, RecipeId = recipeId, StationId = stationId };

        /// <summary>
        /// Both ids are left zero because IsWellFormed rejects a Cancel that names a recipe or a
        /// station.
        /// </summary>
        public static CraftIntent Cancel() => new CraftIntent { Op = CraftIntentOp.Cancel };

        public CraftIntentOp Op;
        public ushort RecipeId;
        public ulong StationId;

        /// <summary>
        /// Start must name a recipe; Cancel must carry neither recipe nor station; any other op is not well-formed.
        /// </summary>
        public bool IsWellFormed => Op == CraftIntentOp.Start
            ? RecipeId != 0
            : Op == CraftIntentOp.Cancel && RecipeId == 0 && StationId == 0;

        /// <summary>
        /// Order is op, recipe, station. It sets the 11-byte layout, and reader and writer must
        /// agree on it.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref Op);
            s.SerializeValue(ref RecipeId);
            s.SerializeValue(ref StationId);
        }
    }
}
