/*
 * Fills and positions a floating item card inside a UI Toolkit tree. Bind looks up the named
 * labels under a given card element, hides the card and stops it from receiving pointer events.
 * Show refills the labels only when a different definition arrives, but moves the card next to the
 * pointer on every call. The rarity style class is remembered in m_RarityClass so it can be
 * removed from the card and its name label before another is added, or when a new card is bound.
 */
using System.Collections.Generic;
using QuasaVik.Core.Items;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>Floating item detail card: rarity-colored name, category, base stats, description.</summary>
    public sealed class ItemTooltipView
    {
        public const float HoverDelaySeconds = 0.3f;

        public const string NameLabelName = "tooltip-name";
        public const string RarityLabelName = "tooltip-rarity";
        public const string CategoryLabelName = "tooltip-category";
        public const string StatsLabelName = "tooltip-stats";
        public const string DescriptionLabelName = "tooltip-description";

        /// <summary>
        /// Gap between the pointer and the card's corner; the same gap is kept when the card flips
        /// to the pointer's other side.
        /// </summary>
        static readonly Vector2 s_PointerOffset = new Vector2(18f, 18f);

        VisualElement m_Tooltip;
        Label m_Name;
        Label m_Rarity;
        Label m_Category;
        Label m_Stats;
        Label m_Description;

        /// <summary>
        /// Definition whose text is currently in the labels; Bind and Hide set it to null so the
        /// next Show always refills.
        /// </summary>
        ItemDefinition m_Shown;
        /// <summary>
        /// Rarity class currently on both the card and the name label, or null when none has been
        /// applied.
        /// </summary>
        string m_RarityClass;
        /// <summary>
        /// Reused buffer for stat lines, cleared at the start of every Fill.
        /// </summary>
        readonly List<string> m_Lines = new List<string>();

        public ItemDefinition Shown => m_Shown;

        public void Bind(VisualElement tooltip)
        {
            // Strip the rarity class from the previously bound elements first; otherwise it would
            // stay on them after they are replaced.
            if (m_RarityClass != null)
            {
                m_Tooltip?.RemoveFromClassList(m_RarityClass);
                m_Name?.RemoveFromClassList(m_RarityClass);
            }

            m_Tooltip = tooltip;
            // A null tooltip leaves every label null; Show and Hide then only clear the shown item.
            m_Name = tooltip?.Require<Label>(NameLabelName, nameof(ItemTooltipView));
            m_Rarity = tooltip?.Require<Label>(RarityLabelName, nameof(ItemTooltipView));
            m_Category = tooltip?.Require<Label>(CategoryLabelName, nameof(ItemTooltipView));
            m_Stats = tooltip?.Require<Label>(StatsLabelName, nameof(ItemTooltipView));
            m_Description = tooltip?.Require<Label>(DescriptionLabelName, nameof(ItemTooltipView));
            // The new elements carry no rarity class yet, so the next Fill must add one.
            m_RarityClass = null;
            m_Shown = null;
            if (m_Tooltip != null)
            {
                // With picking ignored, the card is never a pointer target, so it does not capture
                // events meant for the elements beneath it.
                m_Tooltip.pickingMode = PickingMode.Ignore;
                m_Tooltip.SetVisible(false);
            }
        }

        public void Show(ItemDefinition def, Vector2 panelPosition)
        {
            if (m_Tooltip == null || def == null)
            {
                Hide();
                return;
            }

            // Same definition as last time: skip the text rewrite and only reposition.
            if (def != m_Shown)
            {
                m_Shown = def;
                Fill(def);
            }

            Place(panelPosition);
            m_Tooltip.SetVisible(true);
        }

        public void Hide()
        {
            m_Shown = null;
            m_Tooltip.SetVisible(false);
        }

        void Fill(ItemDefinition def)
        {
            m_Name.SetText(def.DisplayNameOrId);
            var rarityClass = InventorySlotElement.RarityClass(def.rarity);
            // The class is swapped only when rarity changes; for example, going from a common item
            // to a rare one removes the common class from both elements and adds the rare class.
            if (m_Name != null && rarityClass != m_RarityClass)
            {
                if (m_RarityClass != null)
                {
                    m_Name.RemoveFromClassList(m_RarityClass);
                    m_Tooltip.RemoveFromClassList(m_RarityClass);
                }

                m_Name.AddToClassList(rarityClass);
                m_Tooltip.AddToClassList(rarityClass);
                m_RarityClass = rarityClass;
            }

            m_Rarity.SetText(ItemDescriber.RarityName(def.rarity));
            m_Category.SetText(ItemDescriber.CategoryName(def.category));

            m_Lines.Clear();
            ItemDescriber.AppendStatLines(def, m_Lines);
            m_Stats.SetText(string.Join("\n", m_Lines));
            // Hide the stats block entirely when the definition produces no stat lines.
            m_Stats.SetVisible(m_Lines.Count > 0);

            var hasDescription = !string.IsNullOrEmpty(def.description);
            m_Description.SetText(hasDescription ? def.description : string.Empty);
            m_Description.SetVisible(hasDescription);
        }

        void Place(Vector2 panelPosition)
        {
            // Pointer panel coordinates are absolute; container children are positioned
            // relative to their parent's padding edge, so convert and clamp.
            var parent = m_Tooltip.hierarchy.parent;
            // The pointer position is converted into the parent's local space, because style.left
            // and style.top are relative to the parent.
            var local = parent != null ? parent.WorldToLocal(panelPosition) : panelPosition;
            // Without a parent there is no box to fit into; the huge rect means the flip checks
            // below never trigger.
            var bounds = parent != null ? parent.contentRect : new Rect(0f, 0f, float.MaxValue, float.MaxValue);
            var size = m_Tooltip.layout.size;
            // Layout size is NaN before the card's first layout pass; treating it as zero still
            // places the card at the offset.
            if (float.IsNaN(size.x) || float.IsNaN(size.y))
            {
                size = Vector2.zero;
            }

            float left = local.x + s_PointerOffset.x;
            float top = local.y + s_PointerOffset.y;
            // Flip left when the card would overflow. For example, with local.x 500, width 200 and
            // bounds 600: 518 + 200 = 718 > 600, so left = 500 - 18 - 200 = 282.
            if (left + size.x > bounds.width)
            {
                left = local.x - s_PointerOffset.x - size.x;
            }

            if (top + size.y > bounds.height)
            {
                top = local.y - s_PointerOffset.y - size.y;
            }

            // The clamp keeps a flipped card from being pushed past the parent's top or left edge.
            m_Tooltip.style.left = Mathf.Max(0f, left);
            m_Tooltip.style.top = Mathf.Max(0f, top);
        }
    }
}
