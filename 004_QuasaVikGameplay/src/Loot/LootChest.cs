using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using UnityEngine;

namespace QuasaVik.Gameplay.Loot
{
	/// <summary>
	/// Spawned loot chest: a container that accepts puts, with a <c>ChestTier</c> set on
	/// the prefab and carried on the view snapshot.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class LootChest : LootContainer
	{
		/// <summary>
		/// Set per prefab. The cast to byte in SnapshotTier means every tier value must fit in a
		/// byte to reach clients intact.
		/// </summary>
		[SerializeField]
		[Tooltip("Tier of this chest prefab.")]
		private ChestTier tier = ChestTier.Tier1;

		/// <summary>The tier this chest's prefab represents.</summary>
		public ChestTier Tier => tier;

		/// <inheritdoc />
		public override ContainerKind Kind => ContainerKind.Chest;

		/// <inheritdoc />
		public override bool AcceptsPut => true;

		/// <summary>The stamped prefab tier, carried on the loot snapshot.</summary>
		internal override byte SnapshotTier => (byte)tier;
	}
}
