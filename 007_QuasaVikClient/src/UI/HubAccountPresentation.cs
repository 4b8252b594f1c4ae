/*
 * Two byte enums: eight actions a hub row offers, and five row kinds, with Friend at zero.
 */
using QuasaVik.Client.Audio;

namespace QuasaVik.Client.UI
{
    public enum HubRowAction : byte
    {
        Accept,
        Decline,
        Invite,
        AddFriend,
        Remove,
        Block,
        ViewProfile,
        Cancel,
    }

    public enum HubRowKind : byte
    {
        Friend,
        IncomingRequest,
        OutgoingRequest,
        Recent,
        PartyInvite,
    }
}
