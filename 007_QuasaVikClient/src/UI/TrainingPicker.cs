using System;
using System.Collections.Generic;
using System.Linq;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Modes;
using QuasaVik.Core.Match;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// A chosen queue: mode, variant and region, plus the training bot count and tier when the
    /// queue is a training one.
    /// </summary>
    public readonly struct QueuePick
    {
        public QueuePick(string mode, string variant, string region,
                         int? botCount = null, string botDifficulty = null)
        {
            Mode = mode;
            Variant = variant;
            Region = region;
            BotCount = botCount;
            BotDifficulty = botDifficulty;
        }

        /// <summary>null when this isn't a training queue; pass both members together.</summary>
        public int? BotCount { get; }
        public string BotDifficulty { get; }
        public string Mode { get; }
        public string Region { get; }
        public string Variant { get; }
    }

    /// <summary>
    /// The hub's training choice: how many bots, at which tier.
    /// </summary>
    public readonly struct TrainingPick
    {
        public TrainingPick(int botCount, string difficulty)
        {
            BotCount = botCount;
            Difficulty = difficulty;
        }

        public int BotCount { get; }
        public string Difficulty { get; }
    }

    /// <summary>
    /// Pure rules for the hub's training controls. The manifest's <see cref="VariantBotChoiceInfo"/>
    /// range is the whole choice.
    /// </summary>
    public static class TrainingPicker
    {
        /// <summary>The state text of an enabled (or unknown) queue.</summary>
        public const string StartsRightAway = "Starts right away";

        /// <summary>Appended to a line for a queue whose results are not recorded.</summary>
        public const string NotRecordedSuffix = " · Not recorded";

        /// <summary>Shown when a party keeps the player from training.</summary>
        public const string LeavePartyText = "Leave your party to train";

        /// <summary>A variant is a training one when it is for a single human and declares a bot choice.</summary>
        public static bool IsTraining(VariantInfo variant)
        {
            // A single-human variant without a declared choice is not a training variant.
            return variant != null
                   && variant.HumansPerMatch == 1
                   && variant.Bots != null
                   && variant.Bots.Choice != null;
        }

        /// <summary>The manifest's own starting point, from its declared defaults.</summary>
        public static TrainingPick DefaultPick(VariantInfo variant)
        {
            var choice = ChoiceOf(variant);
            // The declared defaults are clamped too, so a manifest whose default lies outside its
            // own range still yields a legal pick.
            return choice == null
                ? new TrainingPick(0, null)
                : Clamp(variant, choice.DefaultBots, choice.DefaultDifficulty);
        }

        /// <summary>
        /// Forces any pick into the variant's declared ranges, so a stored or edited choice
        /// can never leave them.
        /// </summary>
        public static TrainingPick Clamp(VariantInfo variant, int botCount, string difficulty)
        {
            var choice = ChoiceOf(variant);
            if (choice == null)
            {
                // Count 0 with a null tier marks a variant that has no bot choice at all.
                return new TrainingPick(0, null);
            }

            return new TrainingPick(ClampCount(choice, botCount), ClampTier(choice, difficulty));
        }

        /// <summary>One step of the arrows: <paramref name="delta"/> once, clamped inside the range.</summary>
        public static int Step(VariantInfo variant, int botCount, int delta)
        {
            var choice = ChoiceOf(variant);
            // Step skips no values: with a range of 1–3, count 3 plus 1 gives 3.
            return choice == null ? 0 : ClampCount(choice, botCount + delta);
        }

        /// <summary>True when <see cref="Step"/> would move, so an edge arrow greys out.</summary>
        public static bool CanStep(VariantInfo variant, int botCount, int delta)
        {
            // The current count is clamped before the comparison, so a count already out of range
            // does not make an arrow look live.
            return Step(variant, botCount, delta) != ClampCount(ChoiceOf(variant), botCount);
        }

        /// <summary>"You vs 1–3 bots" — the pick's opposition, for the queue row.</summary>
        public static string Detail(VariantInfo variant)
        {
            var choice = ChoiceOf(variant);
            // A missing choice reads as 0 bots, giving "You vs 0 bots".
            var low = choice?.MinBots ?? 0;
            // A max below the min collapses to the min, so the row never shows a reversed range
            // such as "3–1".
            var high = choice == null ? 0 : Math.Max(choice.MinBots, choice.MaxBots);
            // An en dash joins the range: 1 and 3 give "1–3 bots", 1 and 1 give "1 bot".
            var count = (low == high ? low.ToString() : low + "–" + high) + (high == 1 ? " bot" : " bots");
            return "You vs " + count + (variant != null && variant.Unrecorded ? NotRecordedSuffix : string.Empty);
        }

        /// <summary>The queue row's state cell: a queue either starts at once or is closed.</summary>
        public static string Summary(HubQueueSummary summary)
        {
            // A missing summary counts as enabled, so the row shows it as startable.
            if (summary == null || summary.Enabled)
            {
                return StartsRightAway;
            }

            return "Queue unavailable";
        }

        /// <summary>"3 bots" — the count alone.</summary>
        public static string CountText(int botCount)
        {
            return botCount + (botCount == 1 ? " bot" : " bots");
        }

        /// <summary>The tier's label in upper case.</summary>
        public static string TierText(string difficulty)
        {
            return string.IsNullOrEmpty(difficulty) ? string.Empty : difficulty.ToUpperInvariant();
        }

        /// <summary>One calm line for a queue response.</summary>
        public static string QueueHint(QueueStatus queue)
        {
            if (queue == null)
            {
                return string.Empty;
            }

            // Every hint other than "no_capacity", including null, reads as starting.
            return queue.Hint == "no_capacity" ? "Waiting for a server" : "Starting your training match";
        }

        /// <summary>True when the catalog marks the queue's variant as not recorded.</summary>
        public static bool IsUnrecorded(System.Collections.Generic.IReadOnlyList<GameModeInfo> catalog, string queueId)
        {
            if (catalog == null || string.IsNullOrEmpty(queueId))
            {
                return false;
            }

            // The first variant whose queue id matches wins, even when a later duplicate says
            // otherwise.
            foreach (var mode in catalog)
            {
                if (mode?.Variants == null)
                {
                    continue;
                }

                foreach (var variant in mode.Variants)
                {
                    if (variant != null && variant.QueueId == queueId)
                    {
                        return variant.Unrecorded;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The results explanation for a concluded match, marked as not recorded when it wasn't.
        /// </summary>
        public static string ReasonLine(MatchEndReason reason, float matchSeconds, bool unrecorded)
        {
            var line = ResultsView.DescribeReason(reason, matchSeconds);
            return unrecorded ? line + NotRecordedSuffix : line;
        }

        /// <summary>Stable text of a variant's bot contract, so a manifest refresh that changes
        /// only a range or tier still lands.</summary>
        internal static string ChoiceSignature(VariantInfo variant)
        {
            var choice = ChoiceOf(variant);
            if (choice == null)
            {
                return string.Empty;
            }

            var tiers = choice.Difficulties != null ? string.Join(",", choice.Difficulties) : string.Empty;
            // Every field the clamp rules read is included, so any change to the contract changes
            // the string.
            return choice.MinBots + "-" + choice.MaxBots + "|" + tiers + "|"
                   + choice.DefaultBots + "|" + choice.DefaultDifficulty;
        }

        private static VariantBotChoiceInfo ChoiceOf(VariantInfo variant)
        {
            return variant?.Bots?.Choice;
        }

        private static int ClampCount(VariantBotChoiceInfo choice, int botCount)
        {
            if (choice == null)
            {
                return 0;
            }

            var low = Math.Max(0, choice.MinBots);
            // The floor is max(0, MinBots), and a MaxBots below it collapses to the floor. With a
            // range of 1–3, 5 gives 3 and -2 gives 1; with MinBots -1, the floor is 0.
            return Math.Min(Math.Max(low, choice.MaxBots), Math.Max(low, botCount));
        }

        private static string ClampTier(VariantBotChoiceInfo choice, string difficulty)
        {
            // Order of fallbacks: the given tier if listed, then the listed default, then the
            // first non-empty entry, then the raw default.
            var tiers = choice.Difficulties;
            if (tiers == null || tiers.Count == 0)
            {
                // With no tier list, nothing can be checked, so the declared default passes
                // through as is.
                return choice.DefaultDifficulty;
            }

            if (difficulty != null && tiers.Contains(difficulty))
            {
                return difficulty;
            }

            if (choice.DefaultDifficulty != null && tiers.Contains(choice.DefaultDifficulty))
            {
                return choice.DefaultDifficulty;
            }

            // Null and empty entries are skipped, so an empty tier is never chosen while a real
            // one exists.
            var first = tiers.FirstOrDefault(t => !string.IsNullOrEmpty(t));
            return first ?? choice.DefaultDifficulty;
        }
    }
}
