using QuasaVik.Core.Items;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Loot
{
	/// <summary>
	/// Ground loot bag: a networked, take-only container. The <c>ItemDatabase</c> is wired on
	/// the prefab so each peer's presenter can look the contents up.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class LootBag : LootContainer
	{
		/// <summary>
		/// Prefab wiring only; nothing here checks it is set, so an unwired bag leaves the
		/// presenter with no catalogue to look the contents up in.
		/// </summary>
		[SerializeField]
		[Tooltip("Item catalogue (the presenter looks up the loot_bag model by id).")]
		private ItemDatabase itemDatabase;

		/// <summary>The item catalogue, wired by the prefab.</summary>
		public ItemDatabase Catalog => itemDatabase;

		/// <inheritdoc />
		public override ContainerKind Kind => ContainerKind.Bag;

		/// <inheritdoc />
		public override bool AcceptsPut => false;
	}
}
