/*
 * Tests the connection approval handler against a real session registry. It covers payload
 * parsing, refusals for version, token, capacity and removal, and taking over a stale connection.
 * It also covers reconnecting a match player within the window and seating a roster member by a
 * signed join ticket. Evaluate judges a payload on its own, while Reserve and
 * TryCompleteConnection finish seating the session it approved.
 */
using System;
using System.Text;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Contracts.Tickets;
using QuasaVik.Networking.Join;
using Unity.Netcode;

namespace QuasaVik.Networking.Tests
{
    public class ApprovalTests
    {
        private const int Protocol = 6;

        private static byte[] Payload(string token, string name = "Alice", int protocol = Protocol)
        {
            return new ConnectionPayload(protocol, name, token).ToBytes();
        }

        private static (PlayerSessionRegistry, ConnectionApprovalHandler) NewHandler()
        {
            var registry = new PlayerSessionRegistry();
            // The reconnect test shows the 30 acting as the reconnection window in seconds.
            return (registry, new ConnectionApprovalHandler(registry, Protocol, 30f));
        }

        [Theory]
        [InlineData(5, "tok-1", 0, "Version mismatch: server v6, client v5. Please update the game.")]
        [InlineData(Protocol, "bad token", 0, ConnectionApprovalHandler.ReasonInvalidToken)]
        [InlineData(Protocol, "tok-1", 8, "Server is full (8/8).")]
        public void FirstJoinsAreRefusedForVersionTokenAndCapacity(int protocol, string token, int connected, string reason)
        {
            var (_, handler) = NewHandler();
            // After the payload come the client id, the connected count and the capacity, so 8 of
            // 8 is refused as full; the closing Evaluate with a good token at 7 of 8 shows each
            // refusal came from the one changed input.
            ApprovalDecision decision = handler.Evaluate(Payload(token, protocol: protocol), 3, connected, 8, false, 0d);
            Assert.False(decision.Approved);
            Assert.Equal(reason, decision.Reason);
            Assert.Equal(ApprovalOutcome.NewPlayer,
                handler.Evaluate(Payload("tok-1"), 3, 7, 8, false, 0d).Outcome);
        }

        [Fact]
        public void MalformedPayloadsDoNotParse()
        {
            // A JSON array is not a payload object, and a buffer longer than MaxPayloadBytes is
            // refused whatever it holds.
            Assert.False(ConnectionPayload.TryFromBytes(Encoding.UTF8.GetBytes("[1,2]"), out _));
            Assert.False(ConnectionPayload.TryFromBytes(new byte[] { 0x7b, 0xff, 0x7d }, out _));
            Assert.False(ConnectionPayload.TryFromBytes(new byte[ConnectionPayload.MaxPayloadBytes + 1], out _));
            Assert.True(ConnectionPayload.TryFromBytes(ConnectionPayload.ForTicket(Protocol, "abc_DEF-1"), out var ticket));
            Assert.True(ticket.IsTicketShape);
            Assert.Equal(Protocol, ticket.protocolVersion);
            // Ticket text must be URL-safe base64, so a slash is rejected when the payload is
            // built rather than at approval.
            Assert.Throws<ArgumentException>(() => ConnectionPayload.ForTicket(Protocol, "not/base64url"));
            var (_, handler) = NewHandler();
            Assert.Equal(ConnectionApprovalHandler.ReasonInvalidPayload, handler.Evaluate(new byte[0], 3, 0, 8, false, 0d).Reason);
        }

        [Fact]
        public void ATokenInUseIsRefusedUntilItsConnectionGoesStale()
        {
            var (registry, handler) = NewHandler();
            registry.Register("tok-1", 1, "Alice");
            // Client 1 holds the token, and the boolean argument alone flips the reason from
            // token-in-use to already-connected.
            Assert.Equal(ConnectionApprovalHandler.ReasonTokenInUse, handler.Evaluate(Payload("tok-1"), 2, 1, 8, false, 0d).Reason);
            Assert.Equal(ConnectionApprovalHandler.ReasonAlreadyConnected, handler.Evaluate(Payload("tok-1"), 2, 1, 8, true, 0d).Reason);

            // Once client 1 counts as stale, the same join is let in and flagged to replace that
            // connection.
            handler.IsConnectionStale = id => id == 1;
            ApprovalDecision takeover = handler.Evaluate(Payload("tok-1"), 2, 1, 8, false, 0d);
            Assert.Equal(ApprovalOutcome.NewPlayer, takeover.Outcome);
            Assert.True(takeover.ReplacesConnection);

            // A blocked token is refused as removed even though the stale takeover would otherwise
            // admit it.
            handler.IsTokenBlocked = hash => true;
            Assert.Equal(ConnectionApprovalHandler.ReasonRemoved, handler.Evaluate(Payload("tok-1"), 2, 1, 8, false, 0d).Reason);
        }

        [Fact]
        public void AMatchPlayerReconnectsWithinTheWindowOnly()
        {
            var (registry, handler) = NewHandler();
            PlayerSession alice = registry.Register("tok-1", 1, "Alice");
            alice.State = SessionState.InMatchAlive;
            registry.MarkDisconnected(1, 100d);

            // Twenty seconds after the disconnect at 100, the returning player counts as a
            // reconnection even with 8 of 8 connected.
            ApprovalDecision back = handler.Evaluate(Payload("tok-1"), 2, 8, 8, true, 120d);
            Assert.Equal(ApprovalOutcome.Reconnection, back.Outcome);
            handler.Reserve(back, 120d);
            // Completing on client 2 hands back the same session object, now connected under id 2,
            // and reports the old id 1.
            Assert.True(handler.TryCompleteConnection(2, out PlayerSession session, out bool reconnected, out ulong previous));
            Assert.Same(alice, session);
            Assert.True(reconnected && previous == 1 && alice.Connected && alice.ClientId == 2);

            registry.MarkDisconnected(2, 130d);
            // The second disconnect at 130 is 31 seconds old by 161, beyond the 30 second window,
            // so the join is refused while the match runs.
            Assert.Equal(ConnectionApprovalHandler.ReasonMatchInProgress, handler.Evaluate(Payload("tok-1"), 3, 0, 8, true, 161d).Reason);
        }

        [Fact]
        public void ATicketSeatsItsRosterMemberOnce()
        {
            var key = new byte[32];
            key[0] = 7;
            Guid match = Guid.NewGuid(), allocation = Guid.NewGuid(), account = Guid.NewGuid();
            Assert.True(AllocatedRoster.TryCreate(new[] { new RosterEntry { AccountId = account, Name = "Alice", Team = 0 } },
                1, 0, out AllocatedRoster roster, out _));
            var (registry, handler) = NewHandler();
            // The authenticator's clock is fixed at 1000, and the ticket below is minted with 2000
            // for the match and allocation the authenticator holds, so its first use is accepted.
            handler.Authenticator = new TicketAuthenticator(key, match, allocation, roster, new UsedTicketSet(), () => 1000L, null);
            string ticket = JoinTicketCodec.Mint(key, Guid.NewGuid(), account, 0, match, allocation, 2000L);
            var request = new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = 5, Payload = ConnectionPayload.ForTicket(Protocol, ticket) };
            var response = new NetworkManager.ConnectionApprovalResponse();

            // Process writes the verdict into response and returns the decision, whose identity
            // carries the roster account; completing client 5 then seats the roster member's name.
            ApprovalDecision first = handler.Process(request, response, 8, false, 0d);
            Assert.True(response.Approved);
            Assert.Equal(account, first.Identity.AccountId);
            Assert.True(handler.TryCompleteConnection(5, out PlayerSession session, out _, out _));
            Assert.Equal("Alice", session.Name);

            request.ClientNetworkId = 6;
            // The same ticket from another client is refused, because the used-ticket set already
            // holds it.
            handler.Process(request, response, 8, false, 0d);
            Assert.False(response.Approved);
            Assert.Equal("ticket_used", response.Reason);
            // A fresh ticket signed with the same key is still refused when it names another match
            // id.
            string other = JoinTicketCodec.Mint(key, Guid.NewGuid(), account, 0, Guid.NewGuid(), allocation, 2000L);
            Assert.Equal("ticket_wrong_match", handler.Evaluate(ConnectionPayload.ForTicket(Protocol, other), 7, 1, 8, false, 0d).Reason);
        }
    }
}
