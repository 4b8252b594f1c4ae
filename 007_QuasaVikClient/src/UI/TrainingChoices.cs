using System;
using System.Globalization;
using QuasaVik.Contracts.Modes;
using UnityEngine;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Remembers a player's <i>training</i> pick across sessions, so returning to the hub keeps the
    /// bot count and strength they left it on. Client-only: the pick is stored on the device
    /// (Unity's <c>PlayerPrefs</c> by default), keyed per queue.
    /// </summary>
    public sealed class TrainingChoices
    {
        /// <summary>
        /// Changing this prefix orphans every pick already stored on devices.
        /// </summary>
        public const string KeyPrefix = "gq.hub.training.";
        private const string LogCategory = "UI";
        /// <summary>
        /// The stored form is "count|tier", so a tier may never contain this character.
        /// </summary>
        private const char Separator = '|';

        private readonly Func<string, string> m_Load;
        private readonly Action<string, string> m_Save;

        /// <summary>A store over injected load/save — the seam a test substitutes an in-memory one behind.</summary>
        public TrainingChoices(Func<string, string> load, Action<string, string> save)
        {
            m_Load = load;
            m_Save = save;
        }

        /// <summary>The on-device store — Unity's <c>PlayerPrefs</c>, flushed straight to disk on a save.</summary>
        public static TrainingChoices ForPlayerPrefs() => new TrainingChoices(
            key => PlayerPrefs.GetString(key, string.Empty),
            (key, value) =>
            {
                PlayerPrefs.SetString(key, value);
                // Flushing on every save means a pick survives a crash right after it is made.
                PlayerPrefs.Save();
            });

        /// <summary>The storage key for one queue's pick.</summary>
        public static string KeyOf(string queueId) => KeyPrefix + queueId;

        /// <summary>
        /// The remembered pick for <paramref name="variant"/>'s queue, or the manifest's declared defaults
        /// when there's none yet (nothing stored, or a string that doesn't parse). A stored pick is always
        /// clamped against the variant's declared ranges.
        /// </summary>
        public TrainingPick Load(VariantInfo variant)
        {
            // Without a queue id there is no key to read, so the manifest defaults stand in.
            if (variant == null || string.IsNullOrEmpty(variant.QueueId))
            {
                return TrainingPicker.DefaultPick(variant);
            }

            // A parsed pick still goes through Clamp, because the manifest's ranges may have
            // changed since it was stored.
            return TryParse(Read(KeyOf(variant.QueueId)), out var count, out var tier)
                ? TrainingPicker.Clamp(variant, count, tier)
                : TrainingPicker.DefaultPick(variant);
        }

        /// <summary>
        /// Stashes the player's pick on this device for the next session, under <see cref="KeyOf"/>'s
        /// key. A blank <paramref name="queueId"/> or an empty <see cref="TrainingPick.Difficulty"/> is
        /// silently skipped; a tier containing the stored "count|tier" format's own <c>'|'</c> separator
        /// is skipped too. A storage failure logs a warning instead of throwing.
        /// </summary>
        public void Save(string queueId, TrainingPick pick)
        {
            // A tier holding the separator would store a string TryParse rejects, so it is never
            // written.
            if (string.IsNullOrEmpty(queueId) || string.IsNullOrEmpty(pick.Difficulty)
                || pick.Difficulty.IndexOf(Separator) >= 0)
            {
                return;
            }

            // Invariant culture keeps the count as plain digits; count 3 with tier "x" stores
            // "3|x".
            var stored = pick.BotCount.ToString(CultureInfo.InvariantCulture) + Separator + pick.Difficulty;
            try
            {
                // With no save delegate, the call quietly does nothing.
                m_Save?.Invoke(KeyOf(queueId), stored);
            }
            catch (Exception exception)
            {
                // Failures are logged and swallowed, so a broken store never blocks leaving the
                // hub.
                QuasaVik.Core.GqLog.Warn(LogCategory, "TrainingChoices: saving the training pick failed ("
                                                      + exception.GetType().Name + ").");
            }
        }

        /// <summary>
        /// "count|tier" → its two parts; <c>false</c> on anything else (<c>null</c>/empty, no separator,
        /// more than one separator, or a count that isn't plain digits).
        /// </summary>
        private static bool TryParse(string stored, out int count, out string tier)
        {
            count = 0;
            tier = null;
            if (string.IsNullOrEmpty(stored))
            {
                return false;
            }

            var split = stored.IndexOf(Separator);
            // split <= 0 rejects an empty count ("|x"), the next test rejects an empty tier
            // ("3|"), and a second '|' rejects the whole string. NumberStyles.None refuses signs
            // and whitespace, so "-1|x" and " 3|x" fail.
            if (split <= 0 || split == stored.Length - 1 || stored.IndexOf(Separator, split + 1) >= 0
                || !int.TryParse(stored.Substring(0, split), NumberStyles.None, CultureInfo.InvariantCulture,
                    out count))
            {
                return false;
            }

            tier = stored.Substring(split + 1);
            return true;
        }

        private string Read(string key)
        {
            try
            {
                // A missing load delegate yields null, which TryParse treats as nothing stored.
                return m_Load?.Invoke(key);
            }
            catch (Exception exception)
            {
                // A read failure returns null, so Load falls back to the manifest defaults.
                QuasaVik.Core.GqLog.Warn(LogCategory, "TrainingChoices: reading the training pick failed ("
                                                      + exception.GetType().Name + ").");
                return null;
            }
        }
    }
}
