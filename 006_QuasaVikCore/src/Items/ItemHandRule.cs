namespace QuasaVik.Core.Items
{
    /// <summary>
    /// Which hand an item's shape wields in — the one rule the held model, the swing and the blend all
    /// read.
    /// </summary>
    ///
    /// <remarks>
    /// The SECOND hand is reserved for SHIELDS and BOWS, and every OFFHAND visual reads this one
    /// decision. Two readings of it would let a bow and a shield disagree with the body holding them.
    ///
    /// Pure CORE so it is unit-testable (ArchitectureTests) without a Unity component.
    /// </remarks>
    public static class ItemHandRule
    {
        /// <summary>The hand an item wields in — a shield or a bow in the left hand, everything else
        /// in the right.</summary>
        public static ItemHand For(ItemDefinition def)
        {
            // A null or non-weapon definition always goes in the right hand.
            if (def == null || def.category != ItemCategory.Weapon)
            {
                return ItemHand.Right;
            }

            WeaponKind kind = def.weapon.kind;
            return kind == WeaponKind.Shield || kind == WeaponKind.Bow ? ItemHand.Left : ItemHand.Right;
        }
    }
}
