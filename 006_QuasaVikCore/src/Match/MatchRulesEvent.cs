namespace QuasaVik.Core.Match
{
    /// <summary>What the active match rules module reports each tick.</summary>
    public enum MatchRulesEventKind : byte
    {
        /// <summary>Nothing the match flow needs to act on this tick.</summary>
        None,

        /// <summary>The module wants the match flow to move to another phase
        /// (see <see cref="MatchRulesEvent.Phase"/>).</summary>
        PhaseChanged,

        /// <summary>A mode announcement (see <see cref="MatchRulesEvent.ModeCode"/>)
        /// the match flow broadcasts verbatim; the module chooses the code and
        /// argument, the flow owns the transport.</summary>
        ModeEvent,

        /// <summary>The match is decided (see
        /// <see cref="MatchRulesEvent.EndReason"/>).</summary>
        MatchEnded,
    }

    /// <summary>
    /// A single event produced by the active match rules. Phase changes and
    /// match ends use dedicated shapes; all other mode-owned announcements use
    /// the generic byte <see cref="ModeCode"/>/<see cref="ModeArg"/> shape.
    /// </summary>
    public readonly struct MatchRulesEvent
    {
        public readonly MatchRulesEventKind Kind;

        /// <summary>MatchPhase value for
        /// <see cref="MatchRulesEventKind.PhaseChanged"/>.</summary>
        public readonly byte Phase;

        /// <summary>Mode message code for
        /// <see cref="MatchRulesEventKind.ModeEvent"/>.</summary>
        public readonly byte ModeCode;

        /// <summary>Small per-code argument for
        /// <see cref="MatchRulesEventKind.ModeEvent"/>, zero when
        /// unused.</summary>
        public readonly byte ModeArg;

        /// <summary>Reason carried by
        /// <see cref="MatchRulesEventKind.MatchEnded"/>.</summary>
        public readonly MatchEndReason EndReason;

        /// <summary>Time at which the rule fired.</summary>
        public readonly double Time;

        private MatchRulesEvent(MatchRulesEventKind kind, byte phase, byte modeCode, byte modeArg,
            MatchEndReason endReason, double time)
        {
            // Unused fields stay 0 or None, so a consumer should read only the fields that match
            // Kind.
            Kind = kind;
            Phase = phase;
            ModeCode = modeCode;
            ModeArg = modeArg;
            EndReason = endReason;
            Time = time;
        }

        /// <summary>
        /// Phase carries a MatchPhase value as a byte; nothing here checks that it names a defined
        /// phase.
        /// </summary>
        public static MatchRulesEvent PhaseChange(byte phase, double time) =>
            new MatchRulesEvent(MatchRulesEventKind.PhaseChanged, phase, 0, 0, MatchEndReason.None, time);

        /// <summary>
        /// Code and arg are broadcast verbatim, and both are limited to one byte.
        /// </summary>
        public static MatchRulesEvent Mode(byte code, byte arg, double time) =>
            new MatchRulesEvent(MatchRulesEventKind.ModeEvent, 0, code, arg, MatchEndReason.None, time);

        /// <summary>
        /// The phase, code and arg fields are all zero for an end event.
        /// </summary>
        public static MatchRulesEvent Ended(MatchEndReason reason, double time) =>
            new MatchRulesEvent(MatchRulesEventKind.MatchEnded, 0, 0, 0, reason, time);
    }
}
