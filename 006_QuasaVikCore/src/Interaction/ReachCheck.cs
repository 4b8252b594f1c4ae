namespace QuasaVik.Core.Interaction
{
    /// <summary>
    /// Server-side grading of an interaction attempt by how far it was from the interactable.
    /// Pure logic so it unit-tests without a network or a scene.
    ///
    /// THE ASYMMETRY: the client LIES about where its character is, so the server cannot just
    /// say "too far" — a fast machine legitimately believes it is in range. Gross lies FAIL LOUD
    /// (kick + HUD message); plausible lies execute with a log, because a network hiccup making
    /// one true interaction rejected burns trust in ~one occurrence and a self-exploit once a
    /// day is noise. Too-far-to-BELIEVE is Impossible, not just OutOfRange.
    /// </summary>
    public enum ReachVerdict
    {
        InRange,
        /// <summary>Plausibly the client's fast clock / latency — execute, but log.</summary>
        OutOfRange,
        /// <summary>Beyond belief — reject + kick.</summary>
        Impossible,
    }

    /// <summary>
    /// Grades a measured reach (distance from the interacting character to the interactable's
    /// anchor, the same measure InteractionRange uses). The bands are what make the asymmetry a
    /// rule rather than a judgment call each time:
    ///
    ///   InRange     : d &lt;= range + slack
    ///   OutOfRange  : range + slack &lt; d &lt;= range + slack + impossibleMargin
    ///   Impossible  : d &gt;  range + slack + impossibleMargin
    ///
    /// slack is the same tunable latency tolerance the hit checks use (MovementAuthority's
    /// idea): an honest client's authoritative pose lags by its RTT, so the same
    /// standoff that is fine at 30 ms is 500 ms behind at 500 ms RTT. impossibleMargin is well
    /// beyond any plausible RTT or speed drift, so honest timing always grades OutOfRange.
    ///
    /// suppressImpossible is for rejections whose OWN range check is looser than this interaction
    /// despite sharing the verdict call — let the caller's rejection path own the
    /// diagnostics rather than firing a second, unrelated Impossible.
    /// </summary>
    public static class ReachCheck
    {
        public static ReachVerdict Evaluate(float distance, float range,
                                            float slack, float impossibleMargin,
                                            bool suppressImpossible)
        {
            // A negative slack counts as zero, so reach never drops below range: range 3 with
            // slack -1 gives 3.
            float reach = range + (slack > 0f ? slack : 0f);
            // Exactly at the edge counts as in range.
            if (distance <= reach)
                return ReachVerdict.InRange;
            // When suppressed, any distance past reach is capped at OutOfRange and never reaches
            // Impossible.
            if (suppressImpossible)
                return ReachVerdict.OutOfRange;
            // Range 3, slack 0.5 and margin 2 give InRange up to 3.5, OutOfRange up to 5.5 and
            // Impossible past that; a negative margin counts as zero.
            return distance > reach + (impossibleMargin > 0f ? impossibleMargin : 0f)
                ? ReachVerdict.Impossible
                : ReachVerdict.OutOfRange;
        }
    }
}
