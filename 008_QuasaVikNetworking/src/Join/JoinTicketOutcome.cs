/*
 * Byte-backed result of checking a join ticket, either valid or one of five rejection cases.
 */
using QuasaVik.Contracts.Rules;
using QuasaVik.Contracts.Tickets;
using QuasaVik.Core.Config;
using Newtonsoft.Json;

namespace QuasaVik.Networking.Join
{
    public enum JoinTicketOutcome : byte
    {
        Valid,
        Invalid,
        WrongMatch,
        Expired,
        Used,
        NotInRoster
    }
}
