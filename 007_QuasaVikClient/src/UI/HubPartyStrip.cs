/*
 * Turns a party snapshot into a fixed row of seat cards and a list of incoming party invites, and
 * routes button clicks back to the caller's callbacks. The static builders (SlotCount, BuildSlots,
 * BuildIncomingInviteRows) produce plain models from the snapshot. Render then reconciles a pool
 * of Slot wrappers with that model list, adding or removing cards at the end and rebinding every
 * card in order. Each Slot remembers the model it was last bound to, so a click reports that model
 * together with a flag saying which of its two buttons was pressed. Dispose unhooks the leave
 * button and every Slot's button handlers.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Contracts.Api;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Persistent party strip at the Hub's top. Always renders SlotCount(party)
    /// slots, filling unused seats with open slots.
    /// </summary>
    public sealed class HubPartyStrip
    {
        /// <summary>
        /// Fallback seat count, used when there is no party or its size is outside 1..8.
        /// </summary>
        public const int MaxMembers = 4;

        /// <summary>
        /// Passed to every Require lookup, including those made by the nested Slot.
        /// </summary>
        private const string Owner = nameof(HubPartyStrip);
        /// <summary>
        /// The fallback slot built by CreateSlotElement carries this class; Bind toggles the
        /// modifier classes below on the slot root.
        /// </summary>
        private const string SlotClass = "hub-slot";
        private const string SlotMemberClass = "hub-slot--member";
        private const string SlotInvitedClass = "hub-slot--invited";
        private const string SlotEmptyClass = "hub-slot--empty";
        private const string SlotBotClass = "hub-slot--bot";
        private const string SlotLocalClass = "hub-slot--local";
        private const string SlotOnlineClass = "hub-slot--online";

        private readonly VisualTreeAsset m_SlotTemplate;
        private readonly VisualTreeAsset m_RowTemplate;
        /// <summary>
        /// Called with the clicked slot's model and false for the promote / "+ BOT" button, or true
        /// for the kick / remove / cancel button.
        /// </summary>
        private readonly Action<PartySlotModel, bool> m_OnSlotAction;
        private readonly Action<HubRowModel, HubRowAction> m_OnInviteAction;
        private readonly Action m_OnLeave;

        private readonly VisualElement m_SlotsBox;
        private readonly VisualElement m_InvitesList;
        private readonly Label m_InvitesHeader;
        private readonly Button m_LeaveButton;

        /// <summary>
        /// Slot wrappers in on-screen order; index i is bound to model i on every Render.
        /// </summary>
        private readonly List<Slot> m_Slots = new List<Slot>();

        public HubPartyStrip(
            VisualElement root,
            VisualTreeAsset slotTemplate,
            VisualTreeAsset rowTemplate,
            Action<PartySlotModel, bool> onSlotAction,
            Action<HubRowModel, HubRowAction> onInviteAction,
            Action onLeave)
        {
            m_SlotTemplate = slotTemplate;
            m_RowTemplate = rowTemplate;
            m_OnSlotAction = onSlotAction;
            m_OnInviteAction = onInviteAction;
            m_OnLeave = onLeave;

            // The four lookups are null-checked before use below, so a missing element disables
            // that part of the strip instead of failing.
            m_SlotsBox = UiElements.Require<VisualElement>(root, "hub-party-slots", Owner);
            m_InvitesList = UiElements.Require<VisualElement>(root, "hub-party-invites", Owner);
            m_InvitesHeader = UiElements.Require<Label>(root, "hub-party-invites-header", Owner);
            m_LeaveButton = UiElements.Require<Button>(root, "hub-party-leave-button", Owner);

            if (m_LeaveButton != null)
            {
                m_LeaveButton.clicked += OnLeaveClicked;
            }
            // Empties any placeholder children so the box holds only cards created by Render, in
            // the same order as m_Slots.
            m_SlotsBox?.Clear();
        }

        /// <summary>
        /// Unhooks handlers only; the card elements stay in the tree.
        /// </summary>
        public void Dispose()
        {
            if (m_LeaveButton != null)
            {
                m_LeaveButton.clicked -= OnLeaveClicked;
            }
            foreach (var slot in m_Slots)
            {
                slot.Dispose();
            }
            m_Slots.Clear();
        }

        /// <summary>
        /// Can be called repeatedly with fresh data: existing cards are reused and rebound rather
        /// than rebuilt.
        /// </summary>
        public void Render(
            PartyView party,
            IReadOnlyList<PartyInviteIncoming> incoming,
            Guid localAccountId,
            DateTime utcNow)
        {
            // The list can be longer than SlotCount when members, bots and invites together exceed
            // it, and the loops below follow its length, not the seat count.
            var slots = BuildSlots(party, localAccountId, SlotCount(party));
            if (m_SlotsBox != null)
            {
                // Keep the slot elements in step with the slot count.
                while (m_Slots.Count < slots.Count)
                {
                    // New cards go to the end of the box, matching their position in m_Slots.
                    var slot = new Slot(CreateSlotElement(), m_OnSlotAction);
                    m_Slots.Add(slot);
                    m_SlotsBox.Add(slot.Root);
                }
                while (m_Slots.Count > slots.Count)
                {
                    int last = m_Slots.Count - 1;
                    // Unhooking before detaching keeps a removed card from firing callbacks with a
                    // stale model.
                    m_Slots[last].Dispose();
                    m_Slots[last].Root.RemoveFromHierarchy();
                    m_Slots.RemoveAt(last);
                }
                // By now the counts match, so every card gets exactly one model, in order.
                for (int i = 0; i < slots.Count; i++)
                {
                    m_Slots[i].Bind(slots[i]);
                }
            }

            // The leave button only shows while the snapshot carries a real party id.
            UiElements.SetVisible(m_LeaveButton, CanLeave(party));

            // Header and list share one visibility rule: both hide when no invite is still live.
            var inviteRows = BuildIncomingInviteRows(incoming, utcNow);
            UiElements.SetVisible(m_InvitesHeader, inviteRows.Count > 0);
            UiElements.SetVisible(m_InvitesList, inviteRows.Count > 0);
            HubRowRenderer.Fill(m_InvitesList, inviteRows, m_RowTemplate, m_OnInviteAction, null);
        }

        /// <summary>Party's max member count when within 1..8, otherwise MaxMembers.</summary>
        public static int SlotCount(PartyView party)
        {
            // Example: null gives 4; MaxMembers 6 gives 6; 0 or 12 gives 4.
            if (party == null) return MaxMembers;
            int max = party.MaxMembers;
            return (max >= 1 && max <= 8) ? max : MaxMembers;
        }

        /// <summary>
        /// Pure slot derivation. The leader appears first, bots follow members,
        /// then in-flight invites; remaining slots are open seats (where only
        /// the leader may add a bot).
        /// </summary>
        public static List<PartySlotModel> BuildSlots(PartyView party, Guid localAccountId, int maxMembers)
        {
            var slots = new List<PartySlotModel>();
            // A party with an empty leader id never makes the local player leader, even if the
            // local id is also empty.
            bool localIsLeader = party != null
                && party.LeaderId != Guid.Empty
                && party.LeaderId == localAccountId;

            if (party != null && party.Members != null)
            {
                // Leader first so the crown is always slot one.
                var ordered = new List<PartyMember>();
                foreach (var m in party.Members) if (m != null) ordered.Add(m);
                // FindIndex gives -1 when the leader is not among the members and 0 when already
                // first; only a positive index moves the leader.
                int leaderIndex = ordered.FindIndex(m => m.AccountId == party.LeaderId);
                if (leaderIndex > 0)
                {
                    var leader = ordered[leaderIndex];
                    ordered.RemoveAt(leaderIndex);
                    ordered.Insert(0, leader);
                }

                foreach (var member in ordered)
                {
                    bool isLeader = member.AccountId == party.LeaderId;
                    bool isLocal = member.AccountId == localAccountId;
                    // Promote and kick share one rule: the local leader sees both on every other
                    // member, and never on their own seat.
                    bool canKick = localIsLeader && !isLocal;
                    slots.Add(new PartySlotModel(
                        kind: PartySlotKind.Member,
                        accountId: member.AccountId,
                        name: member.Username,
                        detail: HubFriendsPanel.PresenceText(member.Presence),
                        online: HubFriendsPanel.IsOnline(member.Presence),
                        isLeader: isLeader,
                        isLocal: isLocal,
                        canPromote: canKick,
                        canKick: canKick,
                        canAddBot: false,
                        inviteId: default,
                        canCancelInvite: false));
                }
            }

            if (party != null && party.Bots != null)
            {
                foreach (var bot in party.Bots)
                {
                    if (bot == null) continue;
                    // Only the leader sees the action on bot seats. Bind shows it through the
                    // kick button, captioned REMOVE.
                    bool canRemove = localIsLeader;
                    slots.Add(new PartySlotModel(
                        kind: PartySlotKind.Bot,
                        accountId: bot.BotId,
                        name: bot.Name,
                        detail: "BOT · " + bot.Difficulty,
                        online: true,
                        isLeader: false,
                        isLocal: false,
                        canPromote: false,
                        canKick: canRemove,
                        canAddBot: false,
                        inviteId: default,
                        canCancelInvite: false));
                }
            }

            if (party != null && party.Invites != null)
            {
                foreach (var invite in party.Invites)
                {
                    // Invites without a recipient get no seat; an invite with an empty id still
                    // takes a seat but shows no cancel button.
                    if (invite == null || invite.To == null) continue;
                    slots.Add(new PartySlotModel(
                        kind: PartySlotKind.Invited,
                        accountId: invite.To.AccountId,
                        name: invite.To.Username,
                        detail: "Invite pending",
                        online: false,
                        isLeader: false,
                        isLocal: false,
                        canPromote: false,
                        canKick: false,
                        canAddBot: false,
                        inviteId: invite.InviteId,
                        canCancelInvite: invite.InviteId != Guid.Empty));
                }
            }

            // Trailing open seats let the leader add a bot.
            bool localCanInvite = localIsLeader && slots.Count < maxMembers;
            // Example: 1 member and 1 bot with 4 seats give 2 open seats, both offering "+ BOT"
            // only if the local player is leader. With no room left, no seat is added.
            while (slots.Count < maxMembers)
            {
                slots.Add(new PartySlotModel(
                    kind: PartySlotKind.Empty,
                    accountId: Guid.Empty,
                    name: string.Empty,
                    detail: "Open slot",
                    online: false,
                    isLeader: false,
                    isLocal: false,
                    canPromote: false,
                    canKick: false,
                    canAddBot: localCanInvite,
                    inviteId: default,
                    canCancelInvite: false));
            }
            // Order is always members (leader first), then bots, then pending invites, then open
            // seats.
            return slots;
        }

        public static string KickCaption(PartySlotKind kind)
        {
            // Used for the second slot button, whose click reports true to the slot callback in
            // every case.
            return kind switch
            {
                PartySlotKind.Invited => "CANCEL",
                PartySlotKind.Bot => "REMOVE",
                _ => "KICK"
            };
        }

        public static bool CanLeave(PartyView party)
        {
            // A missing id and an empty id both count as not being in a party.
            return party != null
                && party.PartyId.HasValue
                && party.PartyId.Value != Guid.Empty;
        }

        /// <summary>
        /// Filters the incoming invites and turns each live one into an Accept/Decline row, soonest
        /// expiry first.
        /// </summary>
        public static List<HubRowModel> BuildIncomingInviteRows(
            IReadOnlyList<PartyInviteIncoming> incoming,
            DateTime utcNow)
        {
            var rows = new List<HubRowModel>();
            if (incoming == null) return rows;

            var live = new List<PartyInviteIncoming>();
            foreach (var invite in incoming)
            {
                // Invites without a sender or an id are dropped, since the row has no name or no
                // id to act on.
                if (invite == null || invite.From == null || invite.InviteId == Guid.Empty) continue;
                // A default ExpiresAt means no expiry and is kept. Example: an expiry equal to
                // utcNow is dropped because the check uses <=.
                if (invite.ExpiresAt != default && AsUtc(invite.ExpiresAt) <= utcNow) continue;
                live.Add(invite);
            }
            // Invites with no expiry hold the smallest DateTime value, so they sort ahead of all
            // timed ones.
            live.Sort((a, b) => a.ExpiresAt.CompareTo(b.ExpiresAt));

            foreach (var invite in live)
            {
                rows.Add(new HubRowModel(
                    kind: HubRowKind.PartyInvite,
                    id: invite.InviteId,
                    accountId: invite.From.AccountId,
                    name: invite.From.Username,
                    detail: "Invites you to their party",
                    online: false,
                    actions: new[] { HubRowAction.Accept, HubRowAction.Decline }));
            }
            return rows;
        }

        /// <summary>
        /// Normalises a server time before it is compared with utcNow.
        /// </summary>
        public static DateTime AsUtc(DateTime value)
        {
            // Unspecified is relabelled as UTC without shifting the clock value; Local is
            // converted to UTC, and values already marked UTC come back unchanged.
            return value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
        }

        /// <summary>
        /// Either source yields an element named "party-slot" with the same named crown, name,
        /// detail and two buttons, which the Slot constructor looks up.
        /// </summary>
        private VisualElement CreateSlotElement()
        {
            if (m_SlotTemplate != null)
            {
                // The template's own container is discarded; only the inner "party-slot" element
                // is kept, and the hand-built one below is used if it is absent.
                var element = m_SlotTemplate.Instantiate().Q<VisualElement>("party-slot");
                if (element != null)
                {
                    return element;
                }
            }

            // Fallback tree, built in code when there is no template or the template lacks
            // "party-slot".
            var root = new VisualElement { name = "party-slot" };
            root.AddToClassList(SlotClass);
            var crown = new Label("LEADER") { name = "party-slot-crown" };
            crown.AddToClassList("hub-slot__crown");
            var name = new Label { name = "party-slot-name" };
            name.AddToClassList("hub-slot__name");
            var detail = new Label { name = "party-slot-detail" };
            detail.AddToClassList("hub-slot__detail");
            var actions = new VisualElement();
            actions.AddToClassList("hub-slot__actions");
            var promote = new Button { name = "party-slot-promote-button", text = "PROMOTE" };
            var kick = new Button { name = "party-slot-kick-button", text = "KICK" };
            promote.AddToClassList("gq-button");
            promote.AddToClassList("hub-slot__button");
            kick.AddToClassList("gq-button");
            kick.AddToClassList("hub-slot__button");
            actions.Add(promote);
            actions.Add(kick);
            root.Add(crown);
            root.Add(name);
            root.Add(detail);
            root.Add(actions);
            return root;
        }

        /// <summary>
        /// The callback is optional; a click with none supplied does nothing.
        /// </summary>
        private void OnLeaveClicked()
        {
            m_OnLeave?.Invoke();
        }

        /// <summary>
        /// Wraps one card: looks up its parts once, repaints them on each Bind and forwards clicks
        /// with the current model.
        /// </summary>
        private sealed class Slot
        {
            private readonly Label m_Crown;
            private readonly Label m_Name;
            private readonly Label m_Detail;
            private readonly Button m_Promote;
            private readonly Button m_Kick;
            private readonly Action<PartySlotModel, bool> m_OnAction;
            /// <summary>
            /// Replaced on each Bind; clicks before the first Bind report the default model.
            /// </summary>
            private PartySlotModel m_Model;

            public Slot(VisualElement root, Action<PartySlotModel, bool> onAction)
            {
                Root = root;
                m_OnAction = onAction;
                m_Crown = UiElements.Require<Label>(root, "party-slot-crown", Owner);
                m_Name = UiElements.Require<Label>(root, "party-slot-name", Owner);
                m_Detail = UiElements.Require<Label>(root, "party-slot-detail", Owner);
                m_Promote = UiElements.Require<Button>(root, "party-slot-promote-button", Owner);
                m_Kick = UiElements.Require<Button>(root, "party-slot-kick-button", Owner);
                if (m_Promote != null) m_Promote.clicked += OnPromote;
                if (m_Kick != null) m_Kick.clicked += OnKick;
            }

            public VisualElement Root { get; }

            /// <summary>
            /// Toggles every kind class each time, so a card reused for a different kind drops its
            /// old styling.
            /// </summary>
            public void Bind(PartySlotModel model)
            {
                m_Model = model;
                Root.EnableInClassList(SlotMemberClass, model.Kind == PartySlotKind.Member);
                Root.EnableInClassList(SlotInvitedClass, model.Kind == PartySlotKind.Invited);
                Root.EnableInClassList(SlotEmptyClass, model.Kind == PartySlotKind.Empty);
                Root.EnableInClassList(SlotBotClass, model.Kind == PartySlotKind.Bot);
                Root.EnableInClassList(SlotLocalClass, model.IsLocal);
                Root.EnableInClassList(SlotOnlineClass, model.Online);

                UiElements.SetVisible(m_Crown, model.IsLeader);
                // Shows the name with " (you)" added on the local player's seat.
                UiElements.SetText(m_Name, model.IsLocal ? model.Name + " (you)" : model.Name);
                UiElements.SetText(m_Detail, model.Detail);

                // The first button doubles as "+ BOT" on open seats the local leader may fill;
                // elsewhere it reads PROMOTE.
                bool isEmpty = model.Kind == PartySlotKind.Empty;
                bool addBot = isEmpty && model.CanAddBot;
                // Example: an open seat for a non-leader has neither flag set, so both buttons
                // hide and the card shows only "Open slot".
                UiElements.SetVisible(m_Promote, model.CanPromote || addBot);
                UiElements.SetVisible(m_Kick, model.CanKick || model.CanCancelInvite);
                if (m_Promote != null) m_Promote.text = addBot ? "+ BOT" : "PROMOTE";
                // The caption follows the seat kind: CANCEL for invites, REMOVE for bots, KICK
                // otherwise.
                if (m_Kick != null) m_Kick.text = HubPartyStrip.KickCaption(model.Kind);
            }

            public void Dispose()
            {
                if (m_Promote != null) m_Promote.clicked -= OnPromote;
                if (m_Kick != null) m_Kick.clicked -= OnKick;
            }

            /// <summary>
            /// Reports false; the receiver uses the model's Kind to tell a promote from a bot add.
            /// </summary>
            private void OnPromote() { m_OnAction?.Invoke(m_Model, false); }
            /// <summary>
            /// Reports true for kick, remove and cancel alike.
            /// </summary>
            private void OnKick() { m_OnAction?.Invoke(m_Model, true); }
        }
    }
}
