/*
 * Turns server and client error codes into the sentences the player sees. Describe reads the code,
 * the retry seconds and the details from an ApiError, and picks the wording by ErrorContext for
 * codes whose meaning depends on the screen. Codes it does not handle itself fall through to
 * CodeText, which gives one fixed sentence per code. Wait turns retry seconds into rounded-up
 * words. InvalidUsernameText and WeakPasswordText map reason strings and are also called by
 * AccountText's local rename and password checks, so a local rejection and a server rejection read
 * the same. Every method is static and keeps no state.
 */
using System;
using System.Globalization;
using QuasaVik.Contracts.Api;
using QuasaVik.Online;
using ApiError = QuasaVik.Online.ApiError;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Turns an <see cref="ApiError"/> into the words a screen shows, picked by
    /// where the failure happened rather than by the code alone: a locked account
    /// at sign-in is about attempts, while a locked password step-up is about the
    /// wrong password.
    /// </summary>
    public static class ErrorTexts
    {
        /// <summary>The code for an attempt to sign out the player's own session.</summary>
        public const string CurrentSessionCode = "current_session";

        /// <summary>
        /// The text for an error in this context. Empty when the error carries
        /// no code.
        /// </summary>
        public static string Describe(ApiError error, ErrorContext context, DateTime nowUtc)
        {
            // Passing a null zone makes AccountText.DateTimeText fall back to TimeZoneInfo.Local.
            // The zone only matters for the date in the banned message.
            return Describe(error, context, nowUtc, null);
        }

        public static string Describe(ApiError error, ErrorContext context,
            DateTime nowUtc, TimeZoneInfo zone)
        {
            // The null-conditional makes a null error count as having no code. It returns before
            // error.RetryAfterSeconds is read, so that read below cannot meet a null error.
            string code = error?.Code;
            if (string.IsNullOrEmpty(code))
            {
                return string.Empty;
            }

            // A retry of zero or less counts as no known wait in every case below, and picks the
            // wording that has no countdown.
            int retry = error.RetryAfterSeconds;
            ErrorDetails details = error.Details;

            switch (code)
            {
                case "invalid_credentials":
                    // The Password and Email contexts both count as a password check, so the
                    // sentence blames the password alone instead of naming the username as well.
                    return IsPasswordCheck(context)
                        ? "That password is not correct."
                        : "Wrong username or password.";

                case "locked":
                    if (retry <= 0)
                    {
                        return "Too many attempts. Please try again later.";
                    }
                    // For example, retry 90 in the Password context reads "Too many wrong
                    // passwords. Try again in 2 minutes. Signing in is paused for the same time.",
                    // because Wait(90) rounds 90 seconds up to 2 minutes.
                    return IsPasswordCheck(context)
                        ? "Too many wrong passwords. Try again in " + Wait(retry)
                            + ". Signing in is paused for the same time."
                        : "Too many attempts. Try again in " + Wait(retry) + ".";

                case "step_up_required":
                    return "Please enter your password again to confirm.";

                case "rename_cooldown":
                    return retry > 0
                        ? "You changed your name recently. You can change it again in "
                            + Wait(retry) + "."
                        : "You changed your name recently.";

                case "code_cooldown":
                    if (retry <= 0)
                    {
                        return "A code was sent recently. Please wait a minute.";
                    }
                    // The same code covers two situations: in CodeConfirm it is a lockout after
                    // wrong codes, and anywhere else it is the pause before another code can be
                    // requested.
                    return context == ErrorContext.CodeConfirm
                        ? "Too many wrong codes. Try again in " + Wait(retry) + "."
                        : "A code was sent recently. You can ask for a new one in " + Wait(retry) + ".";

                case "code_invalid":
                    // A missing details object becomes a null count, which CodeInvalidText answers
                    // with its generic sentence.
                    return CodeInvalidText(details == null ? null : details.AttemptsLeft);

                case "weak_password":
                    return WeakPasswordText(details == null ? null : details.Reason);

                case "invalid_username":
                    return InvalidUsernameText(details == null ? null : details.Reason);

                case "email_owned_elsewhere":
                    // Only the e-mail change and code confirm screens tell the player to pick a
                    // different address. Other screens get the plain "already in use" sentence.
                    return context == ErrorContext.Email || context == ErrorContext.CodeConfirm
                        ? "That address belongs to another account. Use a different one."
                        : "That e-mail address is already in use.";

                case "validation_failed":
                    return ValidationText(details);

                case "rate_limited":
                    return retry > 0 ? "Too many tries. Please wait " + Wait(retry) + "."
                        : "Too many requests. Please try again shortly.";

                case "not_found":
                    return context == ErrorContext.Sessions
                        ? "That device was already signed out."
                        : "That no longer exists.";

                case CurrentSessionCode:
                    return "Use SIGN OUT at the top to sign out this device.";

                case "banned":
                    // The cast gives both branches of the conditional the type DateTime?, so a
                    // missing details object yields a null end date.
                    DateTime? until = details == null ? (DateTime?)null : details.Until;
                    // A missing end date, or one not after nowUtc, gives the sentence with no
                    // date. Because the clock reading is passed in, the choice can be tested. The
                    // date is shown in the given zone.
                    return until != null && until.Value > nowUtc
                        ? "This account is banned until " + AccountText.DateTimeText(until.Value, zone) + "."
                        : "This account has been banned.";

                case "session_revoked":
                case "token_expired":
                    return "You were signed out. Please sign in again.";

                case "idempotency_in_progress":
                    return "Still working on your last request.";

                case "profile_private":
                    return "That profile is private.";

                case "forbidden":
                    return "You can't do that.";

                case "unexpected_status":
                case "internal_error":
                case "client_failure":
                case "malformed_response":
                    return "Something went wrong on our side. Please try again.";

                default:
                    // Any code with no screen-specific wording gets its sentence from the shared
                    // table. For example, "username_taken" is handled only there.
                    return CodeText(code);
            }
        }

        /// <summary>
        /// The shared code-to-text mapping. Empty for a missing or empty code; a
        /// code the mapping does not know is named in a generic sentence.
        /// </summary>
        public static string CodeText(string code)
        {
            // For codes that Describe also handles, these are the wordings without context. For
            // example, "locked" here never includes a countdown.
            switch (code)
            {
                case "invalid_credentials":
                    return "Wrong username or password.";
                case "locked":
                    return "Too many attempts. Please try again later.";
                case "banned":
                    return "This account has been banned.";
                case "username_taken":
                    return "That username is already taken.";
                case "invalid_username":
                    return "That username is not allowed.";
                case "weak_password":
                    return "Please choose a stronger password.";
                case "validation_failed":
                    return "Some fields are not valid.";
                case "email_owned_elsewhere":
                    return "That e-mail address is already in use.";
                case "code_invalid":
                    return "Wrong or expired code.";
                case "code_cooldown":
                    return "A code was sent recently. Please wait a minute.";
                case "email_not_verified":
                    return "Verify your e-mail address first.";
                case "pow_invalid":
                case "pow_failed":
                    return "The security check failed. Please try again.";
                case "rate_limited":
                    return "Too many requests. Please try again shortly.";
                case "server_busy":
                    return "The servers are busy. Please try again shortly.";
                case "client_update_required":
                    return "A game update is required.";
                case "session_revoked":
                    return "You were signed out. Please sign in again.";
                case "user_not_found":
                    return "No player has that exact username.";
                case "already_friends":
                    return "You are already friends.";
                case "friend_limit":
                    return "Your friends list is full.";
                case "not_friends":
                    return "You can only invite friends.";
                case "party_full":
                    return "The party is full.";
                case "target_unavailable":
                    return "That player cannot be invited right now.";
                case "party_locked":
                    return "The party cannot change right now.";
                case "not_party_leader":
                    return "Only the party leader can do that.";
                case "invite_expired":
                    return "That invite has expired.";
                case "unknown_queue":
                    return "That game mode is no longer available.";
                case "queue_disabled":
                    return "That queue is temporarily unavailable.";
                case "mode_not_allowed_for_party_size":
                    return "Your party size is not allowed for that mode.";
                case "member_not_ready":
                    return "A party member is not ready to queue.";
                case "latency_stale":
                    return "Network measurements expired. Please try again.";
                case "no_reachable_region":
                    return "No game region is reachable right now.";
                case "already_queued":
                    return "Your party is already searching.";
                case "queue_cooldown":
                    return "A party member has a queue cooldown.";
                case "queue_restricted":
                    return "A party member cannot queue right now.";
                case "already_matched":
                    return "Your party already has a match.";
                case "bots_not_allowed":
                    return "This mode does not allow party bots.";
                case "not_found":
                    return "That no longer exists.";
                case "network_error":
                case "timeout":
                    return "Cannot reach the QuasaVik servers.";
                case "signed_out":
                case "online_inactive":
                    return "You are not signed in.";
                case "busy":
                    return "Already working on it.";
                case "dev_only":
                    return "Only available in development builds.";
                // A switch on a string can match null, so CodeText can be called directly with a
                // missing code and return empty instead of the generic sentence.
                case null:
                case "":
                    return string.Empty;
                default:
                    // An unknown code is shown as it is. For example, "foo" reads "Something went
                    // wrong (foo)."
                    return "Something went wrong (" + code + ").";
            }
        }

        /// <summary>A countdown in words the player can read at a glance.</summary>
        public static string Wait(int seconds)
        {
            // Describe only calls Wait with a retry above zero, so from there this branch sees 1
            // to 59 seconds.
            if (seconds < 60)
            {
                return seconds == 1 ? "1 second" : seconds + " seconds";
            }

            if (seconds < 3600)
            {
                // Rounding up means the player is never told a shorter wait than the real one. For
                // example, 61 s gives (61+59)/60 = 2 minutes, and 3599 s gives "60 minutes".
                int minutes = (seconds + 59) / 60;
                return minutes == 1 ? "1 minute" : minutes + " minutes";
            }

            // Waits under 48 hours are counted in hours, so 30 hours reads "30 hours" and not "2
            // days". 3600 s is "1 hour" and 3601 s rounds up to "2 hours".
            if (seconds < 48 * 3600)
            {
                int hours = (seconds + 3599) / 3600;
                return hours == 1 ? "1 hour" : hours + " hours";
            }

            // This branch starts at 172800 s, which gives (172800+86399)/86400 = 2 days, so "1
            // day" cannot come out of it.
            int days = (seconds + 86399) / 86400;
            return days == 1 ? "1 day" : days + " days";
        }

        /// <summary>
        /// The reason the server gave for a username it would not take, in the
        /// player's words. Shared by AccountText.CheckRename so the rename line
        /// shows the same sentence the server's error would.
        /// </summary>
        public static string InvalidUsernameText(string reason)
        {
            // These reason strings are the ones AccountText.VerdictReason produces. A null or
            // unknown reason falls back to the same sentence CodeText gives for invalid_username.
            switch (reason)
            {
                case "too_short": return "Use at least 3 characters.";
                case "too_long": return "Use at most 16 characters.";
                case "invalid_character": return "Use only letters, digits and underscores.";
                case "reserved": return "That name is reserved.";
                case "blocked": return "That name is not allowed.";
                default: return "That username is not allowed.";
            }
        }

        public static string WeakPasswordText(string reason)
        {
            switch (reason)
            {
                // The limits of 10 and 128 match the length checks in
                // AccountText.CheckPasswordChange, which passes "too_short" and "too_long" here.
                case "too_short": return "Use at least 10 characters.";
                case "too_long": return "Use at most 128 characters.";
                case "breached": return "That password appears in known data leaks. Choose a different one.";
                case "matches_identity": return "Your password can't contain your name or e-mail address.";
                default: return "Please choose a stronger password.";
            }
        }

        private static bool IsPasswordCheck(ErrorContext context)
        {
            // The Email context is grouped with Password, so invalid_credentials and locked on the
            // e-mail screen are worded as a wrong password.
            return context == ErrorContext.Password || context == ErrorContext.Email;
        }

        /// <summary>Attempts left, none left, or unknown.</summary>
        private static string CodeInvalidText(int? attemptsLeft)
        {
            // A negative count is treated the same as an unknown one.
            if (attemptsLeft == null || attemptsLeft.Value < 0)
            {
                return "Wrong or expired code.";
            }
            // Zero attempts left means the code is used up, so the player is sent to request a new
            // one rather than retry.
            if (attemptsLeft.Value == 0)
            {
                return "That code no longer works. Ask for a new one.";
            }
            // For example, 1 reads "... 1 attempt left." and 3 reads "... 3 attempts left."
            return "That code is wrong or expired. " + attemptsLeft.Value.ToString(CultureInfo.InvariantCulture)
                + (attemptsLeft.Value == 1 ? " attempt left." : " attempts left.");
        }

        private static string ValidationText(ErrorDetails details)
        {
            // The first field name in the list that is recognised decides the sentence, and
            // unrecognised names are skipped. For example, ["username", "newEmail"] gives "Enter a
            // name."
            if (details != null && details.Fields != null)
            {
                for (int i = 0; i < details.Fields.Count; i++)
                {
                    switch (details.Fields[i])
                    {
                        case "newEmail":
                            return "Enter a valid e-mail address.";
                        case "password":
                        case "currentPassword":
                            return "Enter your password.";
                        case "newPassword":
                            return "Enter a new password.";
                        case "username":
                            return "Enter a name.";
                        case "code":
                            // This is the same wording as AccountText.CodeFormatText.
                            return "Enter the 6-digit code from the e-mail.";
                    }
                }
            }
            // This sentence is reached for null details, a null or empty field list, or a list
            // with no recognised field name.
            return "Some fields are not valid.";
        }
    }
}
