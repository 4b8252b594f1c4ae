using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Contracts.Api;

namespace QuasaVik.Client.UI
{
    /// <summary>One row in the account screen's session list, fully formatted.
    /// <see cref="Current"/> marks this device's session.</summary>
    public sealed class SessionRowModel
    {
        public Guid Id;
        public string Title;   // kind label · device name
        public string Detail;  // platform (when known) + signed-in date + last-used age
        public string DeviceName;   // the device name, or the unknown-device placeholder
        public bool Current;
    }

    /// <summary>Formatting for the account screen's session rows — pure logic (no Unity objects), so the
    /// list stays testable. Rows are capped at <see cref="MaxRows"/>, and what didn't fit is reported
    /// as an overflow count (see <see cref="MoreText"/>).</summary>
    public static class SessionRows
    {
        /// <summary>Rows shown before collapsing the rest into an overflow count.</summary>
        public const int MaxRows = 20;

        /// <summary>Shown when a session carries no device name.</summary>
        public const string UnknownDevice = "Unknown device";

        /// <summary>Badge on this device's row.</summary>
        public const string CurrentBadge = "THIS DEVICE";

        private static readonly Comparison<SessionInfo> Order = CompareRows;

        /// <summary>Formats the API rows into <paramref name="into"/> (cleared first): this device's
        /// session first, then most-recently-active first (id tiebreak — deterministic). Returns how
        /// many sessions exceeded <see cref="MaxRows"/> and were not added.</summary>
        public static int Build(IReadOnlyList<SessionInfo> sessions, DateTime serverNow, List<SessionRowModel> into, TimeZoneInfo zone = null)
        {
            into.Clear();
            // A null list is not cleared-and-failed; it just yields no rows and no overflow.
            if (sessions == null || sessions.Count == 0) { return 0; }

            // Sorted copy — the source list is the caller's, and must not be reordered under it.
            var sorted = new List<SessionInfo>(sessions.Count);
            for (int i = 0; i < sessions.Count; i++)
            {
                // Null entries are skipped and are not counted in the overflow.
                if (sessions[i] != null) { sorted.Add(sessions[i]); }
            }
            sorted.Sort(Order);

            int take = Math.Min(sorted.Count, MaxRows);
            for (int i = 0; i < take; i++)
            {
                SessionInfo s = sorted[i];
                // A whitespace-only name is replaced too, so the title never ends in a bare
                // separator.
                string deviceName = string.IsNullOrWhiteSpace(s.DeviceName) ? UnknownDevice : s.DeviceName;
                string signedIn = "Signed in " + AccountText.DateText(s.CreatedAt, zone) + " · " + ActiveText(s.LastUsedAt, serverNow);
                into.Add(new SessionRowModel
                {
                    Id = s.Id,
                    Title = KindLabel(s.Kind) + " · " + deviceName,
                    Detail = string.IsNullOrWhiteSpace(s.Platform) ? signedIn : s.Platform + " · " + signedIn,
                    DeviceName = deviceName,
                    Current = s.Current,
                });
            }
            // Example: 26 usable sessions give 20 rows and return 6, shown as "and 6 more".
            return sorted.Count - take;
        }

        /// <summary>Owner-facing name of a session's <c>kind</c>: "client" reads as Game, "web" as
        /// Website; an absent kind reads as "Unknown", any other is shown as is.</summary>
        public static string KindLabel(string kind)
        {
            switch (kind)
            {
                case "client": return "Game";
                case "web": return "Website";
                case null:
                case "": return "Unknown";
                default: return kind;
            }
        }

        /// <summary>"Active now" under two minutes; otherwise the coarsest sensible unit — minutes under
        /// an hour, hours under a day, else days.</summary>
        public static string ActiveText(DateTime lastUsedAt, DateTime serverNow)
        {
            TimeSpan ago = serverNow - lastUsedAt;
            // A last-used time in the future gives a negative span and also reads "Active now".
            if (ago.TotalMinutes < 2.0) { return "Active now"; }
            // Minutes are truncated: 59.9 minutes reads "59 minutes ago"; the "minutes" plural is
            // safe because this branch starts at 2.
            if (ago.TotalHours < 1.0) { return "Active " + ((int)ago.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " minutes ago"; }
            if (ago.TotalDays < 1.0)
            {
                int hours = (int)ago.TotalHours;
                return hours == 1
                    ? "Active 1 hour ago"
                    : "Active " + hours.ToString(CultureInfo.InvariantCulture) + " hours ago";
            }
            int days = (int)ago.TotalDays;
            return days == 1
                ? "Active 1 day ago"
                : "Active " + days.ToString(CultureInfo.InvariantCulture) + " days ago";
        }

        /// <summary>The overflow footnote, e.g. <c>6 → "and 6 more"</c>.</summary>
        public static string MoreText(int more) =>
            "and " + more.ToString(CultureInfo.InvariantCulture) + " more";

        /// <summary>This device (current) first, then newest activity; id breaks exact ties so the
        /// list never reshuffles between refreshes.</summary>
        private static int CompareRows(SessionInfo a, SessionInfo b)
        {
            if (a.Current != b.Current) { return a.Current ? -1 : 1; }
            // The arguments are swapped so the later LastUsedAt sorts first.
            int byActivity = b.LastUsedAt.CompareTo(a.LastUsedAt);
            return byActivity != 0 ? byActivity : a.Id.CompareTo(b.Id);
        }
    }
}
