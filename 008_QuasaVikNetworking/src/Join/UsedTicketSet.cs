using System;
using System.Collections.Generic;

namespace QuasaVik.Networking.Join
{
    /// <summary>
    /// The match's record of redeemed ticket ids, at most 65,536 of them. Only approved
    /// tickets are added; a rejected credential does not consume a slot. A full set rejects
    /// rather than forgets.
    /// </summary>
    public sealed class UsedTicketSet
    {
        public const int Capacity = 65536;

        private readonly HashSet<Guid> m_Ids = new HashSet<Guid>();

        public bool Contains(Guid id)
        {
            return m_Ids.Contains(id);
        }

        public bool Add(Guid id)
        {
            // Once 65,536 ids are held, Add refuses new ids; the validator treats that state as
            // Used for everyone.
            if (IsFull)
            {
                return false;
            }
            return m_Ids.Add(id);
        }

        public int Count { get { return m_Ids.Count; } }
        public bool IsFull { get { return m_Ids.Count >= Capacity; } }
    }
}
