/*
 * Security data: an audit window pairing server tick and burst counts with motor input buffer
 * stats, a relevance tier, violation kinds, a violation record, and the verdicts a violation can
 * get.
 */
using QuasaVik.Core.Movement;

namespace QuasaVik.Core.Security
{
    public struct MotorAuditWindow
    {
        public int ServerTicks;
        /// <summary>
        /// Buffer holds a MotorInputBufferStats by value, so the window keeps its own copy of the
        /// counters.
        /// </summary>
        public MotorInputBufferStats Buffer;
        public int BurstTicks;
        public bool ServerHitch;
    }

    /// <summary>
    /// Tiers rise in value from Hidden at zero to Near at two, so they order by number.
    /// </summary>
    public enum RelevanceTier : byte
    {
        Hidden = 0,
        Far = 1,
        Near = 2,
    }

    public enum ViolationKind : byte
    {
        None = 0,
        RateLimited = 1,
        TransportFlood = 2,
        Malformed = 3,
        ForeignSender = 4,
        UnknownSender = 5,
        TickAhead = 6,
        ClockFast = 7,
        EpochMismatch = 8,
        InputBurst = 9,
        InputStarved = 10,
        InvalidRequest = 11,
        OutOfRange = 12,
        NoLineOfSight = 13,
        Cooldown = 14,
        WrongPhase = 15,
        ClickRegularity = 16,
    }

    public struct ViolationRecord
    {
        public ViolationKind Kind;
        public int Count;
        public string Detail;
        /// <summary>
        /// Set for drops that network lag alone can cause, so a systemic filter may suppress them.
        /// </summary>
        public bool LagProne;
    }

    public enum ViolationVerdict : byte
    {
        None = 0,
        Flagged = 1,
        Kick = 2,
        KickSuppressed = 3,
    }
}
