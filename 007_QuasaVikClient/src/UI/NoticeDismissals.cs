using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using QuasaVik.Core;
using UnityEngine;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Which visible announcement notices have been cleared by the player:
    /// session memory plus a small persistent set. Every
    /// notice fails open — a player who muted a notice never silently loses a real one, because
    /// a changed message is a different Key, a persistent mute is bounded and expires with its
    /// notice, and the set belongs to one local account.
    /// </summary>
    public sealed class NoticeDismissals
    {
        public const int MaxPersistent = 50;
        public const string KeyPrefix = "gq.hub.dismissed.";
        private const string LogCategory = "UI";
        private const char Separator = '|';
        private const char LineBreak = '\n';
        private readonly List<Entry> m_Persistent = new List<Entry>();
        private readonly HashSet<string> m_Session = new HashSet<string>(StringComparer.Ordinal);
        private readonly Func<string, string> m_Load;
        private readonly Action<string, string> m_Save;
        private readonly Func<DateTime> m_UtcNow;
        private string m_Key;

        /// <summary>Load/save/clock are injected so logic tests never touch real PlayerPrefs.</summary>
        public NoticeDismissals(Func<string, string> load, Action<string, string> save, Func<DateTime> utcNow = null)
        {
            m_Load = load;
            m_Save = save;
            m_UtcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>Increments whenever a presenter must rebuild its visible notices.</summary>
        public int Version { get; private set; }

        /// <summary>Persistent entries after pruning (diagnostics, debug overlay).</summary>
        public int PersistentCount => m_Persistent.Count;

        public static NoticeDismissals ForPlayerPrefs()
        {
            return new NoticeDismissals(
                key => PlayerPrefs.GetString(key, string.Empty),
                (key, value) =>
                {
                    PlayerPrefs.SetString(key, value);
                    PlayerPrefs.Save();
                });
        }

        /// <summary>The account-scoped storage key; a login never reads another account's set.</summary>
        public static string KeyOf(Guid accountId)
        {
            // The "N" format gives 32 hex digits without dashes, so each account gets its own key.
            return KeyPrefix + accountId.ToString("N");
        }

        /// <summary>
        /// Switches to a new account identity: the session set and persistent memory start
        /// empty, so an account change is a clean presentation path and state from another
        /// identity can never leak into the new one.
        /// </summary>
        public void Bind(Guid accountId)
        {
            m_Session.Clear();
            m_Persistent.Clear();
            // An empty account id keeps nothing persistent; later dismissals fall back to session
            // memory.
            m_Key = accountId == Guid.Empty ? null : KeyOf(accountId);
            Version++;
            if (m_Key == null) return;
            Parse(Read(m_Key), m_Persistent);
            // Expired entries found at load are written back at once so the stored set shrinks.
            if (Prune()) Write();
        }

        /// <summary>A notice with no key never holds a mute and is never dropped.</summary>
        public bool IsDismissed(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            if (m_Session.Contains(id)) return true;
            for (int i = 0; i < m_Persistent.Count; i++)
                if (string.Equals(m_Persistent[i].Id, id, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Remembers an explicit player dismissal. A session dismissal and a persistence
        /// fallback (no account, or a key that contains the storage separators) both stay in
        /// session memory only; absence, network loss and UI rebuilds never mute a notice.
        /// The persistent set is bounded: at most <see cref="MaxPersistent"/> entries, the
        /// oldest entry is dropped when the cap is hit, and a failed save is only logged.
        /// </summary>
        public void Dismiss(HubNoticeModel notice)
        {
            if (notice == null || string.IsNullOrEmpty(notice.Key)
                || notice.Dismiss == NoticeDismiss.None || IsDismissed(notice.Key)) return;
            // A key containing '|' or a newline would break the stored line format, so it is kept
            // in session memory only.
            if (notice.Dismiss == NoticeDismiss.Session || m_Key == null
                || notice.Key.IndexOf(Separator) >= 0 || notice.Key.IndexOf(LineBreak) >= 0)
            {
                m_Session.Add(notice.Key);
                Version++;
                return;
            }
            // Pruning before adding frees room held by expired entries, so the cap drops an
            // unexpired entry only when needed.
            Prune();
            m_Persistent.Add(new Entry(notice.Key,
                notice.ExpiresAt.HasValue ? notice.ExpiresAt.Value.Ticks : 0L));
            while (m_Persistent.Count > MaxPersistent) m_Persistent.RemoveAt(0);
            Version++;
            Write();
        }

        /// <summary>Drops expired entries; true when the set changed.</summary>
        private bool Prune()
        {
            long now = m_UtcNow().Ticks;
            return m_Persistent.RemoveAll(e => e.ExpiresTicks > 0 && e.ExpiresTicks <= now) > 0;
        }

        private static void Parse(string stored, List<Entry> into)
        {
            if (string.IsNullOrEmpty(stored)) return;
            string[] lines = stored.Split(LineBreak);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // The last separator is used because the id may contain '|' itself while the tick
                // count cannot.
                int split = line.LastIndexOf(Separator);
                // A malformed entry is ignored rather than failing the whole set.
                if (split > 0 && long.TryParse(line.Substring(split + 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out long ticks))
                    into.Add(new Entry(line.Substring(0, split), ticks));
            }
            while (into.Count > MaxPersistent) into.RemoveAt(0);
        }

        private string Read(string key)
        {
            // A null loader leaves the set empty instead of failing the bind.
            try { return m_Load?.Invoke(key); }
            catch (Exception ex)
            {
                GqLog.Warn(LogCategory,
                    "NoticeDismissals: reading dismissed notices failed (" + ex.GetType().Name + ").");
                return null;
            }
        }

        private void Write()
        {
            if (m_Key == null) return;
            var text = new StringBuilder();
            for (int i = 0; i < m_Persistent.Count; i++)
            {
                if (i > 0) text.Append(LineBreak);
                text.Append(m_Persistent[i].Id).Append(Separator)
                    .Append(m_Persistent[i].ExpiresTicks.ToString(CultureInfo.InvariantCulture));
            }
            try { m_Save?.Invoke(m_Key, text.ToString()); }
            // A full or read-only store must never fail a dismissal: the in-memory set holds it.
            catch (Exception ex)
            {
                GqLog.Warn(LogCategory,
                    "NoticeDismissals: saving dismissed notices failed (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// One persistent mute. The id may itself contain the storage separators (a per-user
        /// channel id does), so it is located at its LAST separator. The expiry runs to the
        /// end of the line because a UTC tick count never contains the separator.
        /// </summary>
        private readonly struct Entry
        {
            public Entry(string id, long expiresTicks)
            {
                Id = id;
                ExpiresTicks = expiresTicks;
            }

            public string Id { get; }
            public long ExpiresTicks { get; }
        }
    }
}
