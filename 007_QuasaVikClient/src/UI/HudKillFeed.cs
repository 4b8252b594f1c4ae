/*
 * Shows kill and death messages as timed rows in a container. `Add` builds a row of labels,
 * evicting the oldest rows once `MaxEntries` is reached, and tags rows that involve the local
 * client or a teammate. `Tick` ages the rows against the same clock passed to `Add`. It drops the
 * enter class after the first frame, adds the fading class during the last `FadeSeconds`, and
 * removes rows at `LifetimeSeconds`. `m_Rows` mirrors the rows added to the container, oldest
 * first. `Add` does nothing until `Bind` supplies a container. The static helpers produce the row
 * text.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Core.Combat;
using QuasaVik.Gameplay.Match;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    // Killfeed: timed rows — "Killer KILLED Victim". Killer and victim names are copied off the
    // replicated entry.
    public sealed class HudKillFeed
    {
        /// <summary>Class applied to an entry's one enter frame. Fading is driven by
        /// adding a class, so the stylesheet transition animates the change.</summary>
        public const string EnterClass = "killfeed-entry--enter";

        /// <summary>
        /// With these values a row gets the fading class once it is 5.6 seconds old and is removed
        /// at 6 seconds.
        /// </summary>
        public const int MaxEntries = 5;
        public const float LifetimeSeconds = 6f;
        public const float FadeSeconds = 0.4f;
        private const string EntryClass = "killfeed-entry";
        private const string FadingClass = "killfeed-entry--fading";

        private const string LocalClass = "killfeed-entry--local";

        /// <summary>Class for rows naming a teammate.</summary>
        private const string TeamClass = "killfeed-row--team";

        /// <summary>
        /// An immutable snapshot: `Tick` writes a new `Row` back into the list instead of changing
        /// flags in place.
        /// </summary>
        private readonly struct Row
        {
            public readonly VisualElement Element;
            public readonly float AddedAt;
            public readonly bool Fading;
            public readonly bool Entering;

            public Row(VisualElement element, float addedAt, bool fading, bool entering)
            {
                Element = element;
                AddedAt = addedAt;
                Fading = fading;
                Entering = entering;
            }
        }

        private const string KillerClass = "killfeed-killer";
        private const string ActionClass = "killfeed-action";
        private const string VictimClass = "killfeed-victim";
        private const string VictimLeadClass = "killfeed-victim--lead";
        /// <summary>
        /// Kept in insertion order with the oldest at index 0, so eviction always removes the head.
        /// </summary>
        private readonly List<Row> m_Rows = new List<Row>();
        private VisualElement m_Container;

        public void Bind(VisualElement container)
        {
            // Both the list and the container are emptied, so rebinding leaves no stale rows. A
            // null container is accepted, and `Add` then returns early.
            m_Rows.Clear();
            m_Container = container;
            m_Container?.Clear();
        }

        public void Add(KillFeedEntry entry, ulong localClientId, float now)
        {
            if (m_Container == null)
            {
                return;
            }
            // With `MaxEntries` at 5, a sixth `Add` removes row 0 before appending.
            while (m_Rows.Count >= MaxEntries)
            {
                RemoveAt(0);
            }

            // Ignoring picking keeps the feed from catching pointer input.
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList(EntryClass);
            row.AddToClassList(EnterClass);
            // `&&` binds tighter than `||`, so the row is local when the local client was the
            // killer (checked only if there is a killer) or the victim.
            var localClient = entry.hasKiller && entry.killerClientId == localClientId
                              || entry.victimClientId == localClientId;
            row.EnableInClassList(LocalClass, localClient);
            // Rows naming a teammate get the team class.
            var teamKill = (entry.hasKiller && LocalTeam.IsTeammateClient(entry.killerClientId)) ||
                           LocalTeam.IsTeammateClient(entry.victimClientId);
            row.EnableInClassList(TeamClass, teamKill);
            if (entry.hasKiller)
            {
                row.Add(UiElements.CreateLabel(DisplayName(entry.killerName.ToString(), entry.killerIsBot),
                    KillerClass));
                row.Add(UiElements.CreateLabel(KillVerb(entry.cause), ActionClass));
                row.Add(UiElements.CreateLabel(DisplayName(entry.victimName.ToString(), entry.victimIsBot),
                    VictimClass));
            }
            else
            {
                // Self/arena death: no killer, phrased in the past tense.
                var victim = UiElements.CreateLabel(DisplayName(entry.victimName.ToString(), entry.victimIsBot),
                    VictimClass);
                // No killer label comes first here, so the victim label is marked as the row's
                // lead.
                victim.AddToClassList(VictimLeadClass);
                row.Add(victim);
                row.Add(UiElements.CreateLabel(DeathPhrase(entry.cause, entry.disconnected), ActionClass));
            }

            m_Container.Add(row);
            // New rows start entering and not fading. `now` must come from the same clock later
            // passed to `Tick`.
            m_Rows.Add(new Row(row, now, false, true));
        }

        public void Tick(float now)
        {
            // Walking backwards means `RemoveAt(i)` never shifts a row that is still to be
            // visited.
            for (var i = m_Rows.Count - 1; i >= 0; i--)
            {
                var row = m_Rows[i];
                var age = now - row.AddedAt;
                if (age >= LifetimeSeconds)
                {
                    RemoveAt(i);
                    continue;
                }

                var entering = row.Entering;
                var fading = row.Fading;
                // One enter frame: the class is removed next frame and the transition back to the
                // resting authored transform plays.
                if (entering && age > 0f)
                {
                    entering = false;
                    row.Element.RemoveFromClassList(EnterClass);
                }
                // The stored `fading` flag makes this fire once per row.
                if (age >= LifetimeSeconds - FadeSeconds && !fading)
                {
                    fading = true;
                    row.Element.AddToClassList(FadingClass);
                }
                // The row is written back only when a flag changed.
                if (entering != row.Entering || fading != row.Fading)
                {
                    m_Rows[i] = new Row(row.Element, row.AddedAt, fading, entering);
                }
            }
        }

        public void Clear()
        {
            m_Rows.Clear();
            m_Container?.Clear();
        }

        /// <summary>
        /// Placed between the two names, so `Projectile` reads "Killer shot Victim". Causes not
        /// listed fall back to "eliminated".
        /// </summary>
        public static string KillVerb(DamageType cause)
        {
            switch (cause)
            {
                case DamageType.Melee: return "slew";
                case DamageType.Projectile: return "shot";
                case DamageType.Fall: return "knocked down";
                case DamageType.Fire: return "burned";
                default: return "eliminated";
            }
        }

        /// <summary>
        /// A disconnect outranks any damage cause. The result follows the victim's name in
        /// killerless rows.
        /// </summary>
        public static string DeathPhrase(DamageType cause, bool disconnected)
        {
            if (disconnected)
            {
                return "disconnected";
            }
            switch (cause)
            {
                case DamageType.Fall: return "fell to their death";
                case DamageType.Fire: return "burned to death";
                case DamageType.Zone: return "was caught by the zone";
                case DamageType.Starvation: return "starved";
                case DamageType.Hazard: return "was claimed by the arena";
                default: return "was eliminated";
            }
        }

        public static string DisplayName(string name, bool isBot)
        {
            // ("Rook", true) gives "BOT · Rook". A non-bot name is returned unchanged.
            return isBot ? "BOT · " + name : name;
        }

        private void RemoveAt(int index)
        {
            // The element is detached as well as the list entry dropped, so the container and
            // `m_Rows` stay in step.
            m_Rows[index].Element.RemoveFromHierarchy();
            m_Rows.RemoveAt(index);
        }
    }
}
