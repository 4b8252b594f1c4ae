using QuasaVik.Contracts.Fleet;
using QuasaVik.Core.Security;

namespace QuasaVik.Networking.Allocated
{
    /// <summary>
    /// The Fleet integrity counter each violation kind is reported under.
    /// </summary>
    public static class ViolationKindInfo
    {
        /// <summary>
        /// The wire name of <paramref name="kind"/>, or null for a kind the integrity report does
        /// not count (None, unknown senders, and input starvation, which only network trouble causes).
        /// </summary>
        public static string ToWire(ViolationKind kind)
        {
            switch (kind)
            {
                case ViolationKind.RateLimited:
                case ViolationKind.TransportFlood:
                case ViolationKind.InputBurst:
                    return ViolationKinds.RateLimit;
                case ViolationKind.Malformed:
                    return ViolationKinds.PayloadRejected;
                case ViolationKind.TickAhead:
                case ViolationKind.EpochMismatch:
                    return ViolationKinds.BadSequence;
                case ViolationKind.ClockFast:
                    return ViolationKinds.MovementRejected;
                case ViolationKind.ForeignSender:
                case ViolationKind.InvalidRequest:
                    return ViolationKinds.InvalidRequest;
                case ViolationKind.OutOfRange:
                    return ViolationKinds.OutOfRange;
                case ViolationKind.NoLineOfSight:
                    return ViolationKinds.NoLineOfSight;
                case ViolationKind.Cooldown:
                    return ViolationKinds.Cooldown;
                case ViolationKind.WrongPhase:
                    return ViolationKinds.WrongPhase;
                case ViolationKind.ClickRegularity:
                    return ViolationKinds.ClickRegularity;
                default:
                    return null;
            }
        }
    }
}
