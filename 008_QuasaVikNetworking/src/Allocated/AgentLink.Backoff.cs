using System;

namespace QuasaVik.Networking.Allocated
{
    public sealed partial class AgentLink
    {
        /// <summary>The wait after <paramref name="backoff"/>: twice as long, at most MaxBackoff.</summary>
        private static TimeSpan Next(TimeSpan backoff)
        {
            TimeSpan doubled = backoff < MinBackoff ? MinBackoff : backoff + backoff;
            return doubled > MaxBackoff ? MaxBackoff : doubled;
        }
    }
}
