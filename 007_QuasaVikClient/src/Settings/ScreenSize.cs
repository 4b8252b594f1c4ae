using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuasaVik.Client.Settings
{
    /// <summary>
    /// One enumerated output mode: native size plus the refresh it was enumerated with.
    /// Identity and restore use the exact numerator/denominator; consumers pass the retained
    /// RefreshRate back to Screen.SetResolution.
    /// </summary>
    public readonly struct ScreenSize : IEquatable<ScreenSize>
    {
        /// <summary>Keep the current output size.</summary>
        public static readonly ScreenSize Keep = default;

        public ScreenSize(int width, int height,
                          uint refreshNumerator, uint refreshDenominator) : this()
        {
            // Negative sizes are floored to 0 and so read as Keep.
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
            RefreshNumerator = refreshNumerator;
            RefreshDenominator = refreshDenominator;
        }

        /// <summary>Output-space pixels.</summary>
        public int Width { get; }
        /// <summary>Output-space pixels.</summary>
        public int Height { get; }
        /// <summary>Native refresh numerator; identity and restore both use it verbatim.</summary>
        public uint RefreshNumerator { get; }
        /// <summary>Native refresh denominator; identity and restore both use it verbatim.</summary>
        public uint RefreshDenominator { get; }

        /// <summary>Size 0 is "what the client already does": never remembered.</summary>
        public bool IsKeep => Width <= 0 || Height <= 0;

        /// <summary>Refresh in Hz from numerator/denominator; 0 when the denominator is 0.</summary>
        public double RefreshHz => RefreshDenominator == 0
            ? 0.0
            : RefreshNumerator / (double)RefreshDenominator;

        /// <summary>Hz rounded for the option label only.</summary>
        public int RoundedHz => (int)Math.Round(RefreshHz, MidpointRounding.AwayFromZero);

        /// <summary>
        /// A zero or unknown refresh drops the "@ Hz" part of the label.
        /// </summary>
        public string Label => RoundedHz <= 0
            ? FormattableString.Invariant($"{Width} x {Height}")
            : FormattableString.Invariant($"{Width} x {Height} @ {RoundedHz} Hz");

        public static ScreenSize From(Resolution resolution)
        {
            var rate = resolution.refreshRateRatio;
            return new ScreenSize(resolution.width, resolution.height,
                                  rate.numerator, rate.denominator);
        }

        public RefreshRate ToRefreshRate()
        {
            return new RefreshRate
            {
                numerator = RefreshNumerator,
                denominator = RefreshDenominator,
            };
        }

        public bool SameMode(ScreenSize other)
        {
            // Rounded Hz is compared here, so 59.94 and 60 count as one mode. Equals, by contrast,
            // requires an exact ratio.
            return Width == other.Width && Height == other.Height
                   && RoundedHz == other.RoundedHz;
        }

        /// <summary>First occurrence wins, then high-resolution order — the rule
        /// Screen.resolutions documents and a sorted settings index needs.</summary>
        public static List<ScreenSize> BuildChoices(IEnumerable<ScreenSize> resolutions)
        {
            var choices = new List<ScreenSize>();
            if (resolutions == null)
            {
                return choices;
            }
            foreach (ScreenSize candidate in resolutions)
            {
                // Keep entries are never offered as choices.
                if (candidate.IsKeep)
                {
                    continue;
                }
                bool duplicate = false;
                for (int i = 0; i < choices.Count; i++)
                {
                    if (choices[i].SameMode(candidate))
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    choices.Add(candidate);
                }
            }
            // Sorted by width, then height, then refresh, all descending. For example,
            // 2560x1440@144 comes before 2560x1440@60, which comes before 1920x1080@240.
            choices.Sort((a, b) =>
            {
                int byWidth = b.Width.CompareTo(a.Width);
                if (byWidth != 0) { return byWidth; }
                int byHeight = b.Height.CompareTo(a.Height);
                return byHeight != 0 ? byHeight : b.RefreshHz.CompareTo(a.RefreshHz);
            });
            return choices;
        }

        /// <summary>Exact mode if the platform still offers it, else the same size at the
        /// nearest refresh, else <c>-1</c> so the caller keeps its honest current selection.</summary>
        public static int FindClosest(IReadOnlyList<ScreenSize> choices, ScreenSize target)
        {
            if (choices == null || target.IsKeep)
            {
                return -1;
            }
            int best = -1;
            double bestGap = double.MaxValue;
            for (int i = 0; i < choices.Count; i++)
            {
                ScreenSize candidate = choices[i];
                // A different size is never a match; only the refresh rate may differ.
                if (candidate.Width != target.Width || candidate.Height != target.Height)
                {
                    continue;
                }
                if (candidate.SameMode(target))
                {
                    return i;
                }
                double gap = Math.Abs(candidate.RefreshHz - target.RefreshHz);
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = i;
                }
            }
            return best;
        }

        public bool Equals(ScreenSize other)
        {
            return Width == other.Width && Height == other.Height
                   && RefreshNumerator == other.RefreshNumerator
                   && RefreshDenominator == other.RefreshDenominator;
        }

        public override bool Equals(object obj) => obj is ScreenSize other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                return ((Width * 397 ^ Height) * 397 ^ (int)RefreshNumerator) * 397
                       ^ (int)RefreshDenominator;
            }
        }

        public static bool operator ==(ScreenSize a, ScreenSize b) => a.Equals(b);

        public static bool operator !=(ScreenSize a, ScreenSize b) => !a.Equals(b);

        public override string ToString() => IsKeep ? "keep" : Label;
    }
}
