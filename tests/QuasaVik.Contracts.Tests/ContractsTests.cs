/*
 * Checks the shared contract codecs. Join tickets are minted with a fixed key and verified against
 * a match, an allocation and a fixed clock. Names are checked against a stub word filter, and bot
 * names are picked around taken ones. The QoS probe's byte layout is tested, and so is report
 * signing. The refusal tests change exactly one input per case, so each verdict traces back to a
 * single cause.
 */
using System.Text;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Contracts.Qos;
using QuasaVik.Contracts.Rules;
using QuasaVik.Contracts.Tickets;
using QuasaVik.Contracts.Wire;

namespace QuasaVik.Contracts.Tests;

public class JoinTicketTests
{
    static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    /// <summary>
    /// A fixed ticket id, so the log id can be asserted as the first eight hex digits of this id.
    /// </summary>
    static readonly Guid TicketId = Guid.Parse("0badc0de-1234-5678-9abc-def012345678");
    static readonly Guid Account = Guid.NewGuid(), Match = Guid.NewGuid(), Allocation = Guid.NewGuid();
    /// <summary>
    /// A fixed "now" passed to Verify, so expiry never depends on the real clock.
    /// </summary>
    const long Now = 1_800_000_000;

    /// <summary>
    /// Every ticket here is for team 3 and the shared match and allocation; only the expiry varies.
    /// </summary>
    static string Mint(long expires) => JoinTicketCodec.Mint(Key, TicketId, Account, 3, Match, Allocation, expires);

    [Fact]
    public void MintedTicketVerifiesForItsMatchAndCarriesItsSeat()
    {
        string text = Mint(Now + 60);
        // The encoded text must fit in 176 characters, the same limit passed to the URL-safe
        // Base64 decode below.
        Assert.True(text.Length <= 176);
        Assert.Equal(JoinTicketVerdict.Valid, JoinTicketCodec.Verify(text, Key, Match, Allocation, Now, out var ticket));
        // Verify hands back the seat: ticket id, account, team 3, and a log id equal to the ticket
        // id's first eight hex digits.
        Assert.Equal((TicketId, Account, 3, "0badc0de"), (ticket.TicketId, ticket.AccountId, ticket.Team, ticket.LogId));
        // The client logs the ticket id read at decoded byte 2 without the key.
        Assert.True(Base64Codec.TryDecodeUrl(text, 176, out var bytes));
        Assert.Equal(TicketId, GuidCodec.Read(bytes, 2));
    }

    [Theory]
    [InlineData("expired", JoinTicketVerdict.Expired)]
    [InlineData("otherMatch", JoinTicketVerdict.WrongMatch)]
    [InlineData("otherAllocation", JoinTicketVerdict.WrongMatch)]
    [InlineData("tampered", JoinTicketVerdict.Invalid)]
    [InlineData("otherKey", JoinTicketVerdict.Invalid)]
    [InlineData("notBase64", JoinTicketVerdict.Invalid)]
    public void RefusedTickets(string fault, JoinTicketVerdict expected)
    {
        // The expired case mints with expiry equal to Now, so a ticket already counts as expired
        // at exactly its expiry time.
        string text = Mint(fault == "expired" ? Now : Now + 60);
        byte[] key = (byte[])Key.Clone();
        Guid match = Match, allocation = Allocation;
        switch (fault)
        {
            case "otherMatch": match = Guid.NewGuid(); break;
            case "otherAllocation": allocation = Guid.NewGuid(); break;
            // Swaps the character at index 20 for another Base64 letter. The text still decodes,
            // but it no longer authenticates.
            case "tampered": text = text.Substring(0, 20) + (text[20] == 'A' ? 'B' : 'A') + text.Substring(21); break;
            // Flipping the low bit of the first key byte gives a different key of the same length.
            case "otherKey": key[0] ^= 1; break;
            // Every occurrence of the character at index 5 becomes '+', which is outside the
            // URL-safe Base64 alphabet.
            case "notBase64": text = text.Replace(text[5], '+'); break;
        }
        var verdict = JoinTicketCodec.Verify(text, key, match, allocation, Now, out var ticket);
        Assert.Equal(expected, verdict);
        // An authenticated but refused ticket is still handed out, for its log id.
        Assert.Equal(expected != JoinTicketVerdict.Invalid, ticket != null);
    }
}

public class NameRulesTests
{
    /// <summary>
    /// Blocks only the skeleton badword. Because B4d_W0rd is expected to be Blocked, its skeleton
    /// must come out as badword.
    /// </summary>
    sealed class Filter : INameFilter
    {
        public bool IsBlocked(string normalized, string skeleton) => skeleton == "badword";
    }

    /// <summary>
    /// Bounds shown by the cases: 3 characters pass, 2 are too short and 17 are too long. A space
    /// or the accented ë is an invalid character.
    /// </summary>
    [Theory]
    [InlineData("Alice_99", NameVerdict.Ok)]
    [InlineData("abc", NameVerdict.Ok)]
    [InlineData("ab", NameVerdict.TooShort)]
    [InlineData("", NameVerdict.TooShort)]
    [InlineData("abcdefghijklmnopq", NameVerdict.TooLong)]
    [InlineData("bad name", NameVerdict.InvalidCharacter)]
    [InlineData("Zoë", NameVerdict.InvalidCharacter)]
    [InlineData("B4d_W0rd", NameVerdict.Blocked)]
    public void Check(string name, NameVerdict expected) => Assert.Equal(expected, NameRules.Check(name, new Filter()));

    [Fact]
    public void NamesDifferingInCaseAreOneNameAndBotNamesAvoidTakenOnes()
    {
        Assert.Equal(NameRules.Normalize("ALICE"), NameRules.Normalize("alice"));
        var taken = new HashSet<string>();
        // Forty picks against a growing taken set. Each pick must be valid and, once normalized,
        // differ from every earlier pick.
        for (int i = 0; i < 40; i++)
        {
            string name = BotNames.Pick(0, taken);
            Assert.True(NameRules.IsValid(name));
            Assert.True(taken.Add(NameRules.Normalize(name)));
        }
    }
}

public class WireTests
{
    [Fact]
    public void QosRequestAndResponseRoundTrip()
    {
        byte[] request = QosPacket.WriteRequest(new QosRequest { Seq = 513, ClientNonce = 0x0102030405060708, ClientSendTicks = -5 });
        Assert.True(QosPacket.TryReadRequest(request, request.Length, out var read));
        Assert.Equal((513, 0x0102030405060708UL, -5L), (read.Seq, read.ClientNonce, read.ClientSendTicks));
        // The ten bytes from offset 6 are big-endian: 513 (0x0201) ends as 2, 1, and the nonce's
        // bytes follow as 1 through 8.
        Assert.Equal(new byte[] { 2, 1, 1, 2, 3, 4, 5, 6, 7, 8 }, request.Skip(6).Take(10).ToArray());

        var response = new byte[QosPacket.ResponseSize];
        uint hash = QosPacket.RegionHash("eu-west");
        // TryCreateResponse returns the number of bytes written: ResponseSize when it answers, 0
        // when it refuses.
        Assert.Equal(QosPacket.ResponseSize, QosPacket.TryCreateResponse(request, request.Length, hash, response));
        Assert.True(QosPacket.TryReadResponse(response, response.Length, out var answer));
        Assert.Equal((read.Seq, read.ClientNonce, hash), (answer.Seq, answer.ClientNonce, answer.RegionHash));

        // A nonzero reserved byte makes the request unanswerable, so TryCreateResponse returns 0.
        request[30] = 1; // a reserved byte
        Assert.Equal(0, QosPacket.TryCreateResponse(request, request.Length, hash, response));
    }

    [Fact]
    public void SignedReportVerifiesAndATamperedOneDoesNot()
    {
        byte[] key = new byte[32];
        var report = ReportSigner.Sign(key, Guid.NewGuid(), ReportKinds.Results, Guid.NewGuid(), Guid.NewGuid(), 4, Encoding.UTF8.GetBytes("{}"));
        Assert.Equal(ReportVerdict.Valid, ReportSigner.Verify(report, key, out var payload));
        Assert.Equal("{}", Encoding.UTF8.GetString(payload));
        // Changing the sequence after signing leaves the HMAC well formed but wrong, which gives
        // BadSignature.
        report.Seq = 5;
        Assert.Equal(ReportVerdict.BadSignature, ReportSigner.Verify(report, key, out _));
        // A leading space makes the HMAC text unparseable, which is reported as Malformed rather
        // than BadSignature.
        report.Hmac = " " + report.Hmac.Substring(1);
        Assert.Equal(ReportVerdict.Malformed, ReportSigner.Verify(report, key, out _));
    }
}
