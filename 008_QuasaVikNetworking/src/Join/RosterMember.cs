using System;

namespace QuasaVik.Networking.Join
{
    /// <summary>
    /// One roster line after admission, in the manager's own entry order.
    /// </summary>
    public readonly struct RosterMember
    {
        public RosterMember(Guid accountId, string name, int team, Guid partyId, int index)
        {
            AccountId = accountId;
            Name = name;
            Team = team;
            PartyId = partyId;
            Index = index;
        }

        public Guid AccountId { get; }
        public string Name { get; }
        public int Team { get; }
        public Guid PartyId { get; }
        public int Index { get; }
    }
}
