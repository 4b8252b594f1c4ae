using System;
using QuasaVik.Core.Config;

namespace QuasaVik.Core.Match
{
    /// <summary>
    /// Pure Lobby start countdown. The countdown begins only at the configured
    /// ready minimum, shortens when all connected players are ready or the
    /// lobby is full, cancels when ready players drop below the minimum, and
    /// never starts a match alone.
    /// </summary>
    public sealed class LobbyCountdown
    {
        private readonly MatchSettings _settings;

        public LobbyCountdown(MatchSettings s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            // A private validated copy keeps later edits to the caller's settings from changing a
            // countdown in progress.
            _settings = s.Clone();
            _settings.Validate();
            Reset();
        }

        public bool IsCounting { get; private set; }

        public double EndTime { get; private set; }

        public bool IsCompleted { get; private set; }

        /// <summary>
        /// Advance using already-filtered connected participants and ready
        /// participants. Returns true exactly once when the countdown elapses
        /// at or above the required start minimum.
        /// </summary>
        public bool Update(double now, int connectedCount, int readyCount)
        {
            if (IsCompleted) return false;

            // This also cancels a countdown already running, so dropping below the minimum
            // restarts it at full length.
            if (readyCount < _settings.minPlayersToStart)
            {
                Cancel();
                return false;
            }

            // A full lobby counts as everyone ready. For example, with a max of 8 and 8 connected,
            // the shorter countdown applies even if some are not ready.
            bool everyoneReady = readyCount >= connectedCount ||
                !(connectedCount < _settings.maxPlayers);
            if (!IsCounting)
            {
                IsCounting = true;
                EndTime = now + (everyoneReady ? _settings.lobbyAllReadyCountdownSeconds : _settings.lobbyCountdownSeconds);
            }
            else if (everyoneReady)
            {
                // Only ever shortens: Min keeps an earlier end time, so becoming all-ready late
                // cannot extend it.
                EndTime = Math.Min(EndTime, now + _settings.lobbyAllReadyCountdownSeconds);
            }

            // Cancel sets the end to +infinity, so a cancelled countdown never elapses by
            // accident.
            if (now < EndTime) return false;

            IsCounting = false;
            // Completed blocks further true results until Reset.
            IsCompleted = true;
            return true;
        }

        /// <summary>Begin a fresh join instance after a match reset.</summary>
        public void Reset()
        {
            Cancel();
            IsCompleted = false;
        }

        private void Cancel()
        {
            IsCounting = false;
            EndTime = double.PositiveInfinity;
        }
    }
}
