using System;
using System.Globalization;
using QuasaVik.Contracts.Api;
using Rules = QuasaVik.Contracts.Rules.NameRules;
using NameVerdict = QuasaVik.Contracts.Rules.NameVerdict;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Which buttons the e-mail row shows, chosen from the two account flags.
    /// <see cref="ShowVerifySend"/> is only set for an unverified address with no
    /// change pending. <see cref="CodeOpenText"/> names the code action: waiting
    /// for a code, or the player already having one.
    /// </summary>
    public readonly struct EmailButtonState
    {
        public EmailButtonState(bool showVerifySend, string codeOpenText)
        {
            ShowVerifySend = showVerifySend;
            CodeOpenText = codeOpenText;
        }

        public bool ShowVerifySend { get; }
        public string CodeOpenText { get; }
    }

    /// <summary>
    /// Turns the player's account facts into the sentences that put them on
    /// screen: masking an address, availability of a name change, the wording of
    /// the dates, and the checks a form runs before it sends anything.
    ///
    /// Everything is a pure function besides the clock readings handed in, so the
    /// rules can be tested without a network or a player set to one side of a day.
    /// Only error code to text mapping lives in <see cref="ErrorTexts"/>; this
    /// class deals in the account screen itself.
    /// </summary>
    public static class AccountText
    {
        public const string MaskDots = "•••";
        public const int RenameCooldownDays = 30;
        public const int NameHoldDays = 30;
        public const string CodeFormatText = "Enter the 6-digit code from the e-mail.";
        public const string InvalidEmailText = "Enter a valid e-mail address.";
        public const string RepeatedWrongPasswordText =
            "Repeated wrong passwords pause signing in for a while.";

        /// <summary>
        /// The address with the middle of the local part hidden: first character,
        /// the dots, last character before the '@'. The domain stays whole so the
        /// player sees which service it went to, and a local part of one or two
        /// characters shows only its first character and the dots beside the domain.
        /// </summary>
        public static string MaskEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return "";
            }

            // The last '@' splits the address, so the domain part never holds an '@'.
            int at = email.LastIndexOf('@');
            // at is -1 when there is no '@' and 0 when the local part is empty. An '@' at the end
            // leaves no domain. Each case gets the bare dots.
            if (at <= 0 || at == email.Length - 1)
            {
                // No sensible local part to reveal anything of.
                return MaskDots;
            }

            string domain = email.Substring(at);
            return at > 2
                ? email[0] + MaskDots + email[at - 1] + domain
                : email[0] + MaskDots + domain;
        }

        /// <summary>"Code sent to a•••e@example.com. It is valid for 15 minutes."</summary>
        public static string VerifyCodeSentText(string email)
        {
            // The masked text is empty only for a null or empty address. The fallback words cover
            // that case.
            string masked = MaskEmail(email);
            return "Code sent to "
                + (string.IsNullOrEmpty(masked) ? "your e-mail address" : masked)
                + ". It is valid for 15 minutes.";
        }

        public static string DateText(DateTime utc, TimeZoneInfo zone = null)
        {
            // The invariant culture keeps the English month abbreviations, whatever the device
            // locale is.
            return ToZone(utc, zone).ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }

        public static string DateTimeText(DateTime utc, TimeZoneInfo zone = null)
        {
            // This uses the 24-hour clock and the same invariant culture, so the text does not
            // change with the device's settings.
            return ToZone(utc, zone).ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>"Member since 8 May 2026"</summary>
        public static string MemberSince(DateTime createdAtUtc, TimeZoneInfo zone = null)
        {
            return "Member since " + DateText(createdAtUtc, zone);
        }

        /// <summary>The small chip by the e-mail field.</summary>
        public static string BadgeText(bool emailVerified)
        {
            return emailVerified ? "VERIFIED" : "NOT VERIFIED";
        }

        /// <summary>
        /// The line under the username field: when the next change is possible,
        /// and the word that case changes do not count as one.
        /// </summary>
        public static string RenameHint(MeResponse account, DateTime serverNow,
            TimeZoneInfo zone = null)
        {
            if (account == null)
            {
                return string.Empty;
            }

            // This is compared with the server's clock, not the device's, so a device clock that
            // is wrong cannot unlock or hide the hint.
            DateTime? available = account.UsernameChangeAvailableAt;
            // With no date, or a date already reached, a change is allowed now.
            if (available == null || available.Value <= serverNow)
            {
                return "You can change your name now. After a change, the next one is "
                    + "possible " + RenameCooldownDays.ToString(CultureInfo.InvariantCulture)
                    + " days later.";
            }

            return "Next name change possible from " + DateText(available.Value, zone)
                + ". Changing only upper/lower case is always possible.";
        }

        /// <summary>
        /// Why a typed name will not do, as the field should say it, or null when
        /// the rules let it through and the server gets the deciding word. A name
        /// that is the player's own current one is reported as "you already have it".
        /// </summary>
        public static string CheckRename(string name, string currentName)
        {
            // Only rule failures are turned into text here. The reason goes through the same
            // sentence table the server's invalid_username error uses.
            NameVerdict verdict = Rules.Check(name, null);
            if (verdict != NameVerdict.Ok)
            {
                return ErrorTexts.InvalidUsernameText(VerdictReason(verdict));
            }

            // Ordinal comparison means a case-only change is not reported as the same name.
            return string.Equals(name, currentName, StringComparison.Ordinal)
                ? "That is already your name."
                : null;
        }

        /// <summary>True when the change only raises or lowers letters.</summary>
        public static bool IsCaseOnlyRename(string currentName, string name)
        {
            // "Alex" to "alex" is true. Identical names, different names or any null are false.
            return currentName != null && name != null
                && !string.Equals(currentName, name, StringComparison.Ordinal)
                && string.Equals(currentName, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The title and the body of the confirm box a rename opens with: which name
        /// the player is about to take and that the old one stays theirs. A case
        /// change is the exception and is said to be free.
        /// </summary>
        public static string RenameConfirmTitle(string name)
        {
            return "Change your name to " + name + "?";
        }

        public static string RenameConfirmText(bool caseOnly)
        {
            return caseOnly
                ? "Changing only upper/lower case doesn't start a cooldown."
                : "You can't pick a new name for " + RenameCooldownDays.ToString(CultureInfo.InvariantCulture)
                    + " days afterwards. Your old name stays reserved for you for "
                    + NameHoldDays.ToString(CultureInfo.InvariantCulture) + " days.";
        }

        /// <summary>
        /// The line shown once the name has been changed. <paramref name="nextChangeAt"/>
        /// is the server's word for when another change is possible; without one, or
        /// with one already passed, nothing is promised.
        /// </summary>
        public static string RenameDoneText(string name, DateTime? nextChangeAt,
            DateTime serverNow, TimeZoneInfo zone = null)
        {
            // A missing or past date promises nothing, so the player never reads a date that has
            // already gone.
            return nextChangeAt == null || nextChangeAt.Value <= serverNow
                ? "You are now " + name + "."
                : "You are now " + name + ". Next change possible from "
                    + DateText(nextChangeAt.Value, zone) + ".";
        }

        /// <summary>
        /// Why a typed e-mail address will not do, or null when it passes the shape
        /// check. An address equal to the one on the account, ignoring case, is
        /// reported as already being the player's.
        /// </summary>
        public static string CheckEmail(string email, string currentEmail)
        {
            // 254 characters is the upper bound on the whole address.
            if (string.IsNullOrEmpty(email) || email.Length > 254)
            {
                return InvalidEmailText;
            }

            int at = email.IndexOf('@');
            // The address needs exactly one '@', with text on both sides. Nothing else is checked
            // here, so the server decides the rest.
            if (at <= 0 || at == email.Length - 1 || email.IndexOf('@', at + 1) >= 0)
            {
                return InvalidEmailText;
            }

            // Case is ignored across the whole address, domain and local part alike.
            return currentEmail != null
                && string.Equals(email, currentEmail, StringComparison.OrdinalIgnoreCase)
                ? "That is already your address."
                : null;
        }

        public static bool IsCode(string code)
        {
            if (code == null || code.Length != 6)
            {
                return false;
            }
            for (int i = 0; i < code.Length; i++)
            {
                // The range check accepts only the ASCII digits 0 to 9. char.IsDigit would also
                // let digits from other scripts through.
                if (code[i] < '0' || code[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// "Enter the 6-digit code we sent to a•••e@example.com" for the address
        /// the code was sent to, so the player can tell it went where meant.
        /// </summary>
        public static string CodeText(EmailCodePurpose purpose, string address)
        {
            switch (purpose)
            {
                case EmailCodePurpose.Verify:
                    // Without an address the generic wording is used instead of a sentence with an
                    // empty address in it.
                    return string.IsNullOrEmpty(address)
                        ? CodeFormatText
                        : "Enter the 6-digit code we sent to " + MaskEmail(address) + ".";

                case EmailCodePurpose.Change:
                    return string.IsNullOrEmpty(address)
                        ? CodeFormatText
                        : "Enter the 6-digit code we sent to " + address + " (valid 15 minutes).";

                default:
                    return CodeFormatText;
            }
        }

        /// <summary>
        /// What the e-mail row should offer. The send button only appears for an
        /// unverified address with nothing pending; the code button asks for a code
        /// to be entered whenever one is expected.
        /// </summary>
        public static EmailButtonState EmailButtons(bool emailVerified,
            string pendingEmailChange)
        {
            // A null or empty pending address both mean no change is pending.
            bool changePending = !string.IsNullOrEmpty(pendingEmailChange);
            // The send button shows only when unverified with nothing pending. A pending change
            // hides it even if the address is unverified.
            bool showVerifySend = !emailVerified && !changePending;

            // "ENTER CODE" is used whenever a code is expected (unverified, or a change pending).
            // Only a verified address with nothing pending gets "I HAVE A CODE".
            string codeOpenText = (!emailVerified || changePending)
                ? "ENTER CODE"
                : "I HAVE A CODE";

            return new EmailButtonState(showVerifySend, codeOpenText);
        }

        /// <summary>
        /// Why the three typed passwords will not do together, or null when they
        /// pass the local checks. Empty fields are caught here so the server's
        /// validation_failed never has to be the first thing the player sees.
        /// </summary>
        public static string CheckPasswordChange(string current, string next, string repeat)
        {
            // The order sets which single message wins: empty fields first, then the mismatch,
            // then length, then reuse of the current password.
            if (string.IsNullOrEmpty(current) || string.IsNullOrEmpty(next)
                || string.IsNullOrEmpty(repeat))
            {
                return "Fill in all three fields.";
            }
            if (!string.Equals(next, repeat, StringComparison.Ordinal))
            {
                return "The new passwords don't match.";
            }
            // 10 and 128 have to match the sentences WeakPasswordText gives for too_short and
            // too_long.
            if (next.Length < 10)
            {
                return ErrorTexts.WeakPasswordText("too_short");
            }
            if (next.Length > 128)
            {
                return ErrorTexts.WeakPasswordText("too_long");
            }
            // Ordinal, so a change only in case counts as a different password.
            return string.Equals(next, current, StringComparison.Ordinal)
                ? "Choose a password different from your current one."
                : null;
        }

        /// <summary>
        /// Deleting answers to a password and a standing consent, so the action
        /// stays locked until the player has both.
        /// </summary>
        public static bool CanDelete(bool understood, string password)
        {
            // Both must hold. An empty password keeps the action locked even after consent.
            return understood && !string.IsNullOrEmpty(password);
        }

        /// <summary>The name-rules reason string, for ErrorTexts.</summary>
        private static string VerdictReason(NameVerdict verdict)
        {
            // An unlisted verdict gives null, and InvalidUsernameText turns that into its generic
            // sentence.
            switch (verdict)
            {
                case NameVerdict.TooShort: return "too_short";
                case NameVerdict.TooLong: return "too_long";
                case NameVerdict.InvalidCharacter: return "invalid_character";
                case NameVerdict.Reserved: return "reserved";
                case NameVerdict.Blocked: return "blocked";
                default: return null;
            }
        }

        private static DateTime ToZone(DateTime utc, TimeZoneInfo zone)
        {
            // ConvertTimeFromUtc throws for a Local kind, so Local values are converted first. Utc
            // and Unspecified values are read as UTC.
            DateTime kind = utc.Kind == DateTimeKind.Local
                ? utc.ToUniversalTime()
                : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            // A null zone means the device's local zone.
            return TimeZoneInfo.ConvertTimeFromUtc(kind, zone ?? TimeZoneInfo.Local);
        }
    }
}
