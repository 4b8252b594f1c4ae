/*
 * Turns penalty info, server notices and an update flag into the Hub's ordered notice list, and
 * formats penalty countdowns and queue-refusal messages. Build fills a list supplied by the
 * caller: the penalty entry first, then notices that pass the expiry, duplicate and dismissal
 * filters, then the update-available entry, and finally a stable insertion sort by the numeric
 * order of HubNoticeKind. Dismissible entries are hidden through NoticeDismissals using each
 * model's Key. Every time text comes from SecondsUntil and RemainingText, which switch among m:ss,
 * hours and minutes, and an absolute local "until" time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Modes;
using QuasaVik.Online;
using ApiError = QuasaVik.Online.ApiError;

namespace QuasaVik.Client.UI
{
    /// Display model for one stackable high-priority Hub notice.
    public sealed class HubNoticeModel
    {
        /// <summary>
        /// Dismissal identity: the server Id, "kind:text" when the Id is empty, or a fixed key for
        /// penalty, update-required and update-available entries.
        /// </summary>
        public string Key;
        public HubNoticeKind Kind;
        public string Title;
        public string Text;
        /// <summary>
        /// None means the entry can't be dismissed and is never filtered by dismissals.
        /// </summary>
        public NoticeDismiss Dismiss;
        /// <summary>
        /// Build drops notices whose expiry is at or before the server time it is given.
        /// </summary>
        public DateTime? ExpiresAt;
        /// <summary>
        /// Set only for verify-email notices.
        /// </summary>
        public bool VerifyActions;
        /// <summary>
        /// Set only on the penalty entry, to the absolute penalty end.
        /// </summary>
        public DateTime? CountdownUntil;
    }

    /// <summary>
    /// Pure, UI-thread-free adaptation of server safety facts into the Hub's high-priority notice
    /// queue. This class is where the notice strings live.
    /// </summary>
    public static class HubNotices
    {
        public const string RestrictionTitle = "QUEUE RESTRICTED";
        public const string CooldownTitle = "QUEUE COOLDOWN";
        public const string WarningTitle = "WARNING FROM THE MODERATORS";
        public const string UpdateRequiredTitle = "UPDATE REQUIRED";
        public const string ServerTitle = "NOTICE";
        public const string VerifyTitle = "VERIFY YOUR E-MAIL";
        public const string UpdateAvailableTitle = "UPDATE AVAILABLE";
        public const string OtherTitle = "NOTICE";
        public const string UpdateRequiredText = "Restart the game to install the update.";
        public const string VerifyFallbackText = "Verify your e-mail address to add friends and invite them to your party.";
        public const string EndingText = "ending…";
        public const string PenaltyKey = "penalty";
        /// <summary>
        /// Both local keys start with LocalPrefix, which FromNotice also uses to treat a server Id
        /// with that prefix as a session-only dismissal.
        /// </summary>
        public const string UpdateAvailableKey = LocalPrefix + "update_available";
        public const string UpdateRequiredKey = LocalPrefix + "client_update_required";
        private const string LocalPrefix = "local-";
        private const int HourSeconds = 3600;
        private const int TwoDaysSeconds = 172800;

        /// <summary>
        /// Builds the full queue: the penalty entry (never dismissible), then every unexpired and
        /// undismissed <paramref name="notices"/> item, then the update-available entry, finally
        /// sorted stably by kind. Returns the number of entries.
        /// </summary>
        public static int Build(IReadOnlyList<Notice> notices, PenaltyInfo penalty, bool updateAvailable,
            DateTime serverNow, NoticeDismissals dismissals, IReadOnlyList<GameModeInfo> catalog,
            List<HubNoticeModel> into)
        {
            // A null target list does nothing and reports zero entries.
            if (into == null)
            {
                return 0;
            }
            into.Clear();

            if (penalty != null)
            {
                bool restriction = penalty.Kind == "queue_restriction";
                // The penalty text is fixed at the serverNow passed in; CountdownUntil keeps the
                // absolute end. Any kind other than "queue_restriction" is treated as a cooldown.
                int seconds = SecondsUntil(penalty.Until, serverNow);
                into.Add(new HubNoticeModel
                {
                    Key = PenaltyKey,
                    Kind = restriction ? HubNoticeKind.Restriction : HubNoticeKind.Cooldown,
                    Title = restriction ? RestrictionTitle : CooldownTitle,
                    Text = PenaltyText(penalty, QueueName(catalog, penalty.QueueId), seconds),
                    Dismiss = NoticeDismiss.None,
                    CountdownUntil = penalty.Until,
                });
            }

            // Only the first update-required and the first verify-email notice that pass the
            // filters are kept; later ones of the same kind are skipped.
            bool seenUpdateRequired = false;
            bool seenVerifyEmail = false;
            if (notices != null)
            {
                for (int i = 0; i < notices.Count; i++)
                {
                    Notice notice = notices[i];
                    if (notice == null)
                    {
                        continue;
                    }
                    // Expiry is inclusive: a notice expiring exactly at serverNow is dropped.
                    if (notice.ExpiresAt.HasValue && notice.ExpiresAt.Value <= serverNow)
                    {
                        continue;
                    }
                    HubNoticeModel model = FromNotice(notice);
                    if (model == null
                        || (model.Kind == HubNoticeKind.UpdateRequired && seenUpdateRequired)
                        || (model.Kind == HubNoticeKind.VerifyEmail && seenVerifyEmail))
                    {
                        continue;
                    }
                    // Only dismissible notices consult the dismissals, and a null dismissals
                    // object hides nothing.
                    if (model.Dismiss != NoticeDismiss.None && dismissals != null && dismissals.IsDismissed(model.Key))
                    {
                        continue;
                    }
                    seenUpdateRequired |= model.Kind == HubNoticeKind.UpdateRequired;
                    seenVerifyEmail |= model.Kind == HubNoticeKind.VerifyEmail;
                    into.Add(model);
                }
            }

            // The update-available entry is dismissible for the session and is omitted once its
            // fixed key is dismissed.
            if (updateAvailable && (dismissals == null || !dismissals.IsDismissed(UpdateAvailableKey)))
            {
                into.Add(new HubNoticeModel
                {
                    Key = UpdateAvailableKey,
                    Kind = HubNoticeKind.UpdateAvailable,
                    Title = UpdateAvailableTitle,
                    Text = "A new version of QuasaVik is available. Restart the game to update.",
                    Dismiss = NoticeDismiss.Session,
                });
            }

            // The queue is tiny, and this one insertion pass is stable, so equal priorities keep
            // their server/derived order.
            for (int i = 1; i < into.Count; i++)
            {
                HubNoticeModel item = into[i];
                int j = i - 1;
                for (; j >= 0 && into[j].Kind > item.Kind; j--)
                {
                    into[j + 1] = into[j];
                }
                into[j + 1] = item;
            }

            return into.Count;
        }

        /// <summary>
        /// The countdown copy for a remaining penalty time: m:ss below 1 hour, then "n h"
        /// (with " m min" dropped at exactly n h 0 min) from 1 hour until two days, after which it
        /// is "until" + day/time of the absolute UTC `Until` in the given zone (local by default).
        /// </summary>
        public static string RemainingText(int seconds, DateTime untilUtc, TimeZoneInfo zone = null)
        {
            // Examples: 0 or below gives "ending…"; 125 gives "2:05"; 3600 gives "1 h"; 3661
            // rounds up to 62 minutes and gives "1 h 2 min"; 172800 or more switches to the
            // absolute "until" form.
            if (seconds <= 0)
            {
                return EndingText;
            }
            if (seconds < HourSeconds)
            {
                return (seconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
            }
            if (seconds < TwoDaysSeconds)
            {
                // Rounds up to whole minutes, so any leftover second counts as a full minute: 3601
                // becomes 61 minutes, "1 h 1 min".
                int rest = (seconds + 59) / 60;
                int hours = rest / 60;
                rest %= 60;
                string baseText = hours.ToString(CultureInfo.InvariantCulture) + " h";
                return rest <= 0 ? baseText : baseText + " " + rest.ToString(CultureInfo.InvariantCulture) + " min";
            }
            // The value is marked UTC whatever its Kind before conversion, so a local-kind value
            // would be read as UTC.
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(untilUtc, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
            return "until " + local.ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Display name for `QueueId`. `null` when the catalog is missing or no variant matches —
        /// `PenaltyText` then uses generic "one queue" copy.
        /// </summary>
        public static string QueueName(IReadOnlyList<GameModeInfo> catalog, string queueId)
        {
            // A variant's queue id is its QueueId, or "modeId/variantId" when that is empty,
            // compared ordinally. E.g. mode "arena" with variant "duo" and no QueueId matches
            // "arena/duo", and the name joins the display names, each falling back to its id.
            if (catalog == null || string.IsNullOrEmpty(queueId))
            {
                return null;
            }
            for (int i = 0; i < catalog.Count; i++)
            {
                GameModeInfo mode = catalog[i];
                if (mode?.Variants == null)
                {
                    continue;
                }
                for (int j = 0; j < mode.Variants.Count; j++)
                {
                    VariantInfo variant = mode.Variants[j];
                    if (variant == null)
                    {
                        continue;
                    }
                    string id = string.IsNullOrEmpty(variant.QueueId) ? mode.Id + "/" + variant.Id : variant.QueueId;
                    if (string.Equals(id, queueId, StringComparison.Ordinal))
                    {
                        string modeName = string.IsNullOrEmpty(mode.DisplayName) ? mode.Id : mode.DisplayName;
                        string variantName = string.IsNullOrEmpty(variant.DisplayName) ? variant.Id : variant.DisplayName;
                        return modeName + " " + variantName;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the wording names a queue depends on penalty.QueueId, not on whether a name was
        /// found, so an id missing from the catalog reads "one queue". Restrictions add "for" below
        /// two days through ForRemaining; cooldowns use the bare remaining text. E.g. a 90-second
        /// cooldown with no queue gives "Queue cooldown 1:30. You can queue again after that."
        /// </summary>
        public static string PenaltyText(PenaltyInfo penalty, string queueName, int seconds,
            TimeZoneInfo zone = null)
        {
            if (penalty == null)
            {
                return string.Empty;
            }
            bool specific = !string.IsNullOrEmpty(penalty.QueueId);
            string queue = queueName ?? "one queue";
            if (penalty.Kind == "queue_restriction")
            {
                if (seconds <= 0)
                {
                    return "Queue restriction ending…";
                }
                string remaining = ForRemaining(seconds, penalty.Until, zone);
                return specific
                    ? "A moderator restricted queueing for " + queue + " " + remaining + "."
                    : "A moderator restricted queueing for this account " + remaining + ".";
            }

            if (seconds <= 0)
            {
                return "Queue cooldown ending…";
            }
            string left = RemainingText(seconds, penalty.Until, zone);
            return specific
                ? "Queue cooldown " + left + " for " + queue + "."
                : "Queue cooldown " + left + ". You can queue again after that.";
        }

        public static int SecondsUntil(DateTime untilUtc, DateTime serverNow)
        {
            return TimeFormat.CeilSeconds((untilUtc - serverNow).TotalSeconds);
        }

        /// <summary>
        /// User-facing text for a refused queue entry: names the local player or the party member
        /// who has the cooldown or restriction, or falls back to the plain catalog copy for every
        /// other error.
        /// </summary>
        public static string QueueRefusalText(ApiError error, PartyView party, Guid localId, DateTime serverNow)
        {
            // Only queue_cooldown and queue_restricted errors that carry both an account id and an
            // end time get the named text; every other error is described by ErrorTexts.Describe.
            // Restriction messages never show a time.
            if (error == null
                || (error.Code != "queue_cooldown" && error.Code != "queue_restricted")
                || error.Details == null || !error.Details.AccountId.HasValue || !error.Details.Until.HasValue)
            {
                return ErrorTexts.Describe(error, ErrorContext.Queue, serverNow);
            }
            Guid id = error.Details.AccountId.Value;
            // An empty account id never counts as the local player, even if localId is empty too.
            bool self = id != Guid.Empty && id == localId;
            if (error.Code != "queue_cooldown")
            {
                return self
                    ? "You can't queue right now."
                    : MemberName(party, id) + " can't queue right now.";
            }
            DateTime until = error.Details.Until.Value;
            int seconds = SecondsUntil(until, serverNow);
            // No suffix once the time is up; below two days it reads e.g. " (2:05 left)", and at
            // two days or more the "until" form without "left".
            string left = seconds <= 0 ? string.Empty
                : seconds < TwoDaysSeconds ? " (" + RemainingText(seconds, until) + " left)"
                : " (" + RemainingText(seconds, until) + ")";
            return self
                ? "You have a queue cooldown" + left + "."
                : MemberName(party, id) + " has a queue cooldown" + left + ".";
        }

        private static HubNoticeModel FromNotice(Notice notice)
        {
            string text = notice.Text ?? string.Empty;
            // Without an Id, notices of the same kind with identical text share one key and so one
            // dismissal.
            string key = string.IsNullOrEmpty(notice.Id) ? notice.Kind + ":" + text : notice.Id;
            // A prefixed key makes warnings and server notices session-dismissible instead of
            // persistent.
            bool local = key.StartsWith(LocalPrefix, StringComparison.Ordinal);
            var model = new HubNoticeModel { Key = key, Text = text, ExpiresAt = notice.ExpiresAt };
            switch (notice.Kind)
            {
                case "warning":
                    model.Kind = HubNoticeKind.Warning;
                    model.Title = WarningTitle;
                    model.Dismiss = local ? NoticeDismiss.Session : NoticeDismiss.Persistent;
                    break;
                case "client_update_required":
                    // The server Id and text are replaced, so every update-required notice shares
                    // one fixed key and the same text.
                    model.Key = UpdateRequiredKey;
                    model.Kind = HubNoticeKind.UpdateRequired;
                    model.Title = UpdateRequiredTitle;
                    model.Text = UpdateRequiredText; // never dismissible, even when the field is empty
                    model.Dismiss = NoticeDismiss.None;
                    return model;
                case "server_notice":
                    model.Kind = HubNoticeKind.Server;
                    model.Title = ServerTitle;
                    model.Dismiss = local ? NoticeDismiss.Session : NoticeDismiss.Persistent;
                    break;
                case "verify_email":
                    model.Kind = HubNoticeKind.VerifyEmail;
                    model.Title = VerifyTitle;
                    model.Dismiss = NoticeDismiss.None;
                    model.VerifyActions = true;
                    // With the fallback text a verify-email notice is never dropped for being
                    // empty.
                    if (string.IsNullOrEmpty(text))
                    {
                        model.Text = VerifyFallbackText;
                    }
                    return model;
                default:
                    model.Kind = HubNoticeKind.Other;
                    model.Title = OtherTitle;
                    model.Dismiss = NoticeDismiss.Session;
                    break;
            }
            // Warnings, server notices and other kinds with empty text produce no entry.
            return string.IsNullOrEmpty(text) ? null : model;
        }

        /// <summary>
        /// Remaining time prefixed with "for" below two days; the absolute "until …" form is used
        /// as it stands.
        /// </summary>
        private static string ForRemaining(int seconds, DateTime untilUtc, TimeZoneInfo zone)
        {
            string text = RemainingText(seconds, untilUtc, zone);
            // Below two days the text reads "for 1 h"; the "until …" form gets no prefix.
            return seconds < TwoDaysSeconds ? "for " + text : text;
        }

        private static string MemberName(PartyView party, Guid accountId)
        {
            // Returns the first member with a matching account id and a non-empty username,
            // otherwise the generic "A party member".
            if (party?.Members != null)
            {
                foreach (PartyMember member in party.Members)
                {
                    if (member != null && member.AccountId == accountId && !string.IsNullOrEmpty(member.Username))
                    {
                        return member.Username;
                    }
                }
            }
            return "A party member";
        }
    }
}
