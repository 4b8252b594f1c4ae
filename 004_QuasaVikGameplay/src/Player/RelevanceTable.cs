using QuasaVik.Core.Security;

namespace QuasaVik.Gameplay.Player
{
    /// <summary>
    /// Square table of the relevance tier of every subject slot as seen from every observer slot.
    /// Each pair keeps its last tier, so the hysteresis of RelevanceRules applies per pair; a cleared
    /// pair reads as Hidden.
    /// </summary>
    public sealed class RelevanceTable
    {
        private readonly int m_Size;
        private readonly RelevanceTier[] m_Tiers;

        public RelevanceTable(int size)
        {
            m_Size = size;
            m_Tiers = new RelevanceTier[size * size];
        }

        // Forgets every tier the slot holds, as observer and as subject.
        public void ClearSlot(int slot)
        {
            for (int i = 0; i < m_Size; i++)
            {
                m_Tiers[slot * m_Size + i] = RelevanceTier.Hidden;
                m_Tiers[i * m_Size + slot] = RelevanceTier.Hidden;
            }
        }

        public RelevanceTier Update(int observer, int subject, float sqrDistance, RelevanceSettings settings)
        {
            int index = observer * m_Size + subject;
            RelevanceTier tier = RelevanceRules.Classify(sqrDistance, m_Tiers[index], settings);
            m_Tiers[index] = tier;
            return tier;
        }

        public RelevanceTier Get(int observer, int subject)
        {
            return m_Tiers[observer * m_Size + subject];
        }
    }
}
