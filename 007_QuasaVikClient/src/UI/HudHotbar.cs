/*
 * Drives a row of hotbar slot elements: `Bind` finds each slot's frame, icon and count elements by
 * indexed name, resets every slot to empty, then marks the selected slot. `SetSlot` fills one slot
 * from item data, and records the rarity class it added so it can remove that class later.
 * `Select` and `Step` change the selection as a local action, playing a click and raising
 * `SelectionChanged`. `ShowSelected` moves the same shared `m_Selected` index without either, for
 * state that came from elsewhere.
 */
using System;
using System.Globalization;
using QuasaVik.Client.Audio;
using QuasaVik.Core.Items;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    // HUD item hotbar: five slots.
    public sealed class HudHotbar
    {
        /// <summary>
        /// `ApplyClasses` toggles this class so that only the slot whose index equals `m_Selected`
        /// has it.
        /// </summary>
        private const string SelectedClass = "hotbar-slot--selected";

        /// <summary>
        /// Parallel arrays indexed by slot number, all sized by `InventoryLayout.HotbarSize`, which
        /// also sets `SlotCount` and the clamping range.
        /// </summary>
        private readonly VisualElement[] m_Slots = new VisualElement[InventoryLayout.HotbarSize];
        private readonly VisualElement[] m_Icons = new VisualElement[InventoryLayout.HotbarSize];
        private readonly Label[] m_Counts = new Label[InventoryLayout.HotbarSize];
        /// <summary>
        /// The rarity class last added to each slot, or null when none, so `SetSlot` removes
        /// exactly what it added.
        /// </summary>
        private readonly string[] m_RarityClasses = new string[InventoryLayout.HotbarSize];
        private int m_Selected;

        public event Action<int> SelectionChanged;

        public int Selected => m_Selected;

        public int SlotCount => m_Slots.Length;

        public void Bind(VisualElement root, string owner)
        {
            for (var i = 0; i < m_Slots.Length; i++)
            {
                var suffix = i.ToString(CultureInfo.InvariantCulture);
                // With a null root every element entry becomes null, and the null checks in
                // `SetSlot` and `ApplyClasses` skip those elements.
                m_Slots[i] = root != null
                    ? UiElements.Require<VisualElement>(root, "hotbar-slot-" + suffix, owner) : null;
                m_Icons[i] = root != null
                    ? UiElements.Require<VisualElement>(root, "hotbar-icon-" + suffix, owner) : null;
                m_Counts[i] = root != null
                    ? UiElements.Require<Label>(root, "hotbar-count-" + suffix, owner) : null;
                // Clearing the record first means the empty-slot call below finds no class to
                // swap.
                m_RarityClasses[i] = null;
                SetSlot(i, null, default, 0, ItemRarity.Common);
            }
            ApplyClasses();
        }

        // Items own the icon/tint relationship: an icon is displayed as authored, while fallback tint is
        // only for prototype items that do not provide one yet.
        public void SetSlot(int i, Sprite icon, Color fallback, int count, ItemRarity rarity)
        {
            if (i < 0 || i >= m_Slots.Length)
            {
                return;
            }
            var iconElement = m_Icons[i];
            // A count of zero or below means empty, whatever icon is passed: no image, no tint and
            // no rarity class.
            var empty = count <= 0;
            if (iconElement != null)
            {
                if (empty)
                {
                    iconElement.style.backgroundImage = StyleKeyword.None;
                    iconElement.style.backgroundColor = StyleKeyword.Null;
                }
                else if (icon != null)
                {
                    iconElement.style.backgroundImage = new StyleBackground(icon);
                    iconElement.style.backgroundColor = StyleKeyword.Null;
                }
                else
                {
                    iconElement.style.backgroundImage = StyleKeyword.None;
                    iconElement.style.backgroundColor = fallback;
                }
            }
            // Count text shows only for stacks above one: a count of 1 gives "" and 3 gives "3".
            UiElements.SetText(m_Counts[i],
                count > 1 ? count.ToString(CultureInfo.InvariantCulture) : string.Empty);
            // Rarity is a CSS-class channel on the slot itself, swapped only when the rarity changes.
            var rarityClass = empty ? null : InventorySlotElement.RarityClass(rarity);
            // Same class as before means the class list is left untouched.
            if (rarityClass != m_RarityClasses[i])
            {
                if (m_RarityClasses[i] != null)
                {
                    m_Slots[i]?.RemoveFromClassList(m_RarityClasses[i]);
                }
                if (rarityClass != null)
                {
                    m_Slots[i]?.AddToClassList(rarityClass);
                }
                m_RarityClasses[i] = rarityClass;
            }
        }

        public void Select(int index)
        {
            // Out-of-range indices clamp to the ends, so -1 selects slot 0. An unchanged index
            // returns early, with no sound or event.
            index = Math.Max(0, Math.Min(m_Slots.Length - 1, index));
            if (index == m_Selected)
            {
                return;
            }
            m_Selected = index;
            ApplyClasses();
            // Sound and event fire only for local selection changes, not from `ShowSelected`.
            GameAudio.Play(GameSound.UiClick, 0.46f);
            SelectionChanged?.Invoke(m_Selected);
        }

        /// <summary>Show the active slot after remote inventory state without reporting it as a local
        /// selection.</summary>
        public void ShowSelected(int index)
        {
            index = Math.Max(0, Math.Min(m_Slots.Length - 1, index));
            if (index == m_Selected)
            {
                return;
            }
            m_Selected = index;
            ApplyClasses();
        }

        public void Step(int delta)
        {
            var count = m_Slots.Length;
            // Wraps both ways. The double modulo is needed because C# `%` keeps the dividend's
            // sign: with 5 slots, selected 0 and delta -1, ((-1 % 5) + 5) % 5 = 4.
            Select(((m_Selected + delta) % count + count) % count);
        }

        private void ApplyClasses()
        {
            for (var i = 0; i < m_Slots.Length; i++)
            {
                m_Slots[i]?.EnableInClassList(SelectedClass, i == m_Selected);
            }
        }
    }
}
