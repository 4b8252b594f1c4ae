using System;
using System.Globalization;
using QuasaVik.Core.Items;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// One item slot that shows an <see cref="ItemStack"/>.
    ///
    /// Every slot renders identically: icon (sprite, or a flat-color placeholder with the item's
    /// first letter), stack count in the corner, rarity class, and the pending, selected and
    /// drop-target styles. Element-level text also means no uGUI/TMP font resources are needed.
    /// </summary>
    public sealed class InventorySlotElement : VisualElement
    {
        public const string UssClassName = "inv-slot";
        public const string IconUssClassName = "inv-slot__icon";
        public const string CountUssClassName = "inv-slot__count";
        public const string PendingUssClassName = "inv-slot--pending";
        public const string DropTargetUssClassName = "inv-slot--drop-target";
        public const string SelectedUssClassName = "inv-slot--selected";
        public const string LetterUssClassName = "inv-slot__letter";

        /// <summary>
        /// Prefix of the empty-placeholder style class set on empty armor slots; the suffix is the
        /// lower-cased armor slot that <see cref="InventoryLayout.ArmorSlotAt"/> assigns.
        /// </summary>
        public const string ArmorEmptyUssClassPrefix = "armor-empty--";

        private readonly VisualElement m_Icon;
        private readonly Label m_Letter;
        private readonly Label m_Count;
        private readonly string m_ArmorEmptyClass;
        private readonly string m_ArmorHint;
        private ItemStack m_Stack;
        private ItemDefinition m_Definition;
        private bool m_Pending;
        private bool m_Selected;
        private bool m_DropTarget;

        public InventorySlotElement(int slotIndex, bool inContainer)
        {
            SlotIndex = slotIndex;
            InContainer = inContainer;
            // Names differ between the two panels, so inventory slot 3 is "inv-slot-3" and
            // container slot 3 is "container-slot-3".
            name = (inContainer ? "container-slot-" : "inv-slot-")
                + slotIndex.ToString(CultureInfo.InvariantCulture);
            AddToClassList(UssClassName);
            // The slot itself is the pick target for position hit tests.
            pickingMode = PickingMode.Position;

            // Child elements ignore picking so a hit test always lands on the slot and SlotOf
            // finds it directly.
            m_Icon = new VisualElement { pickingMode = PickingMode.Ignore };
            m_Icon.AddToClassList(IconUssClassName);
            m_Letter = UiElements.CreateLabel(string.Empty, LetterUssClassName);
            m_Icon.Add(m_Letter);
            Add(m_Icon);
            m_Count = UiElements.CreateLabel(string.Empty, CountUssClassName);
            Add(m_Count);

            // Container slots never get armor placeholders; only inventory indices can map to an
            // armor slot.
            var armorSlot = inContainer ? ArmorSlot.None : InventoryLayout.ArmorSlotAt(slotIndex);
            m_ArmorEmptyClass = armorSlot == ArmorSlot.None
                ? null
                : ArmorEmptyUssClassPrefix + armorSlot.ToString().ToLowerInvariant();
            // Empty armor slots show the name of their armor slot as placeholder text.
            m_ArmorHint = armorSlot == ArmorSlot.None ? string.Empty : armorSlot.ToString();
            // The initial Apply sets m_HasState, so a later SetStack with an empty stack is not
            // skipped before anything was drawn.
            Apply(ItemStack.Empty, null);
        }

        public int SlotIndex { get; }
        public bool InContainer { get; }
        public ItemStack Stack => m_Stack;
        public ItemDefinition Definition => m_Definition;

        /// <summary>
        /// Shows <paramref name="stack"/> with the definition <paramref name="def"/> resolved by
        /// the caller. Skips the update when both the stack and the definition are unchanged.
        /// </summary>
        public void SetStack(ItemStack stack, ItemDefinition def)
        {
            // Comparison uses the normalized stack so equal stacks in different raw forms do not
            // trigger a redraw.
            stack = stack.Normalized;
            if (m_HasState && stack == m_Stack && def == m_Definition) return;
            Apply(stack, def);
        }

        /// <summary>Pending = a request is in flight for this slot (pending-until-ack UX).</summary>
        public void SetPending(bool pending)
        {
            if (pending != m_Pending)
            {
                m_Pending = pending;
                EnableInClassList(PendingUssClassName, pending);
            }
        }

        /// <summary>Selected highlight.</summary>
        public void SetSelected(bool selected)
        {
            if (selected != m_Selected)
            {
                m_Selected = selected;
                EnableInClassList(SelectedUssClassName, selected);
            }
        }

        /// <summary>Drop-target highlight while a drag hovers over this slot.</summary>
        public void SetDropTarget(bool target)
        {
            if (target != m_DropTarget)
            {
                m_DropTarget = target;
                EnableInClassList(DropTargetUssClassName, target);
            }
        }

        /// <summary>
        /// Copies this slot's current icon (backing image + tint) onto the drag ghost.
        /// </summary>
        public void CopyIconTo(VisualElement ghost, Label letter)
        {
            // Inline styles are copied, not resolved ones, so the ghost mirrors only what Apply
            // set.
            ghost.style.backgroundImage = m_Icon.style.backgroundImage;
            ghost.style.backgroundColor = m_Icon.style.backgroundColor;
            // Mirrors the icon's placeholder letter so the ghost shows the same letter as the slot.
            if (letter != null) letter.text = m_Letter.text;
        }

        private bool m_HasState;
        private void Apply(ItemStack stack, ItemDefinition def)
        {
            m_HasState = true;
            m_Stack = stack;
            // Empty slot keeps no definition reference.
            m_Definition = stack.IsEmpty ? null : def;

            // An item without a definition is styled as Common; an empty slot carries no rarity
            // class.
            var rarityClass = stack.IsEmpty ? null : RarityClass(def != null ? def.rarity : ItemRarity.Common);
            // The previous rarity class is swapped out so a slot never keeps two rarity classes at
            // once.
            if (rarityClass != m_RarityClass)
            {
                if (m_RarityClass != null) RemoveFromClassList(m_RarityClass);
                if (rarityClass != null) AddToClassList(rarityClass);
                m_RarityClass = rarityClass;
            }
            if (m_ArmorEmptyClass != null)
                EnableInClassList(m_ArmorEmptyClass, stack.IsEmpty);

            if (stack.IsEmpty)
            {
                m_Icon.style.backgroundImage = StyleKeyword.None;
                // Null clears the inline color so the stylesheet's color applies again, while None
                // blanks the image.
                m_Icon.style.backgroundColor = StyleKeyword.Null;
                m_Letter.text = m_ArmorHint;
                m_Count.text = string.Empty;
                return;
            }
            var sprite = def != null ? def.icon : null;
            if (sprite != null)
            {
                m_Icon.style.backgroundImage = new StyleBackground(sprite);
                m_Icon.style.backgroundColor = StyleKeyword.Null;
                m_Letter.text = string.Empty;
            }
            else
            {
                m_Icon.style.backgroundImage = StyleKeyword.None;
                // Without a definition the placeholder falls back to a fixed mid-grey.
                m_Icon.style.backgroundColor = def != null
                    ? def.tint
                    : new Color(0.45f, 0.45f, 0.45f, 1f);
                m_Letter.text = FirstLetter(def);
            }

            // A count of 1 or less shows no number; 12 shows "12" regardless of the current
            // culture.
            m_Count.text = stack.count > 1
                ? stack.count.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
        }

        // ---- Styling helpers ----

        private string m_RarityClass;
        private static readonly string[] s_RarityClasses =
            { "rarity--common", "rarity--uncommon", "rarity--rare", "rarity--epic" };

        public static string RarityClass(ItemRarity rarity)
        {
            var index = (int)rarity;
            // Out-of-range rarity values fall back to the common class instead of throwing; index
            // 7 gives "rarity--common".
            return index >= 0 && index < s_RarityClasses.Length ? s_RarityClasses[index] : s_RarityClasses[0];
        }

        /// <summary>
        /// First letter of the definition's display name (or id) for the flat-color placeholder
        /// icon; "?" when there is no definition yet. Uppercased so single-letter tints read at a
        /// glance.
        /// </summary>
        public static string FirstLetter(ItemDefinition def)
        {
            var name = def != null ? def.DisplayNameOrId : null;
            // An empty or missing name gives "?"; "apple" gives "A".
            return !string.IsNullOrEmpty(name) ? char.ToUpperInvariant(name[0]).ToString() : "?";
        }
    }
}
