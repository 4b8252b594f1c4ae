using System;

namespace QuasaVik.Online
{
    /// <summary>How a call may be repeated: Default retries network failures, 429 and 5xx; None sends once.</summary>
    public enum RetryPolicy
    {
        Default,
        None,
    }

    public sealed partial class BackendClient
    {
        /// <summary>The unit draw in [0, 1) behind the published retry jitter.</summary>
        private static Func<double> NewJitterSource()
        {
            var random = new Random();
            return () =>
            {
                lock (random)
                {
                    return random.NextDouble();
                }
            };
        }
    }
}
