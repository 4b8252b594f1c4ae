using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;
using QuasaVik.Core;
using QuasaVik.Networking;
using QuasaVik.Networking.Backend;
using QuasaVik.Online;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuasaVik.Client.Dev
{
    /// <summary>Probe file: what the session additionally proves beyond self-join. Each case presents
    /// ticket JSON the test built through the real mint code over an address:port, catches the outcome, and
    /// disconnects; ownJoin drives the in-process session through create, two-account join, ready, one launch,
    /// then a replay of the same outcome ticket against the started server.</summary>
    public sealed class TicketProbeCase
    {
        public string Label { get; set; }
        public string Ticket { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public string Expect { get; set; }
    }

    public sealed class TicketProbeFile
    {
        /// <summary>
        /// When the property is absent from the JSON, the file probes the own-join profile by
        /// default.
        /// </summary>
        public bool OwnJoin { get; set; } = true;
        public List<TicketProbeCase> Cases { get; set; } = new List<TicketProbeCase>();
    }

    /// <summary>Parsed, bounded probe plan: a broken file turns into one labeled log line before any connect;
    /// nothing is inferred from a partial read. Parsing is engine-free so edit-mode tests carry the contract.</summary>
    public sealed class TicketProbePlan
    {
        public const string EnvironmentVariable = "GQ_TICKET_PROBE_FILE";
        public const string Approved = "approved";
        public const string Rejected = "rejected";
        public const int MaxCases = 32;
        public const int MaxFileBytes = 64 * 1024;
        public const int MaxTicketLength = 4096;
        private const int MaxLabelLength = 32;
        private const int MaxExpectLength = 64;
        private const int MaxAddressLength = 253;

        private TicketProbePlan(bool ownJoin, IReadOnlyList<TicketProbeCase> cases)
        {
            OwnJoin = ownJoin;
            Cases = cases;
        }

        public bool OwnJoin { get; }
        public IReadOnlyList<TicketProbeCase> Cases { get; }

        /// <summary>All-or-nothing: a non-null error names the exact contract violation and neither a plan nor
        /// reasons are produced. Labels are the stable log identity; expect is "approved" or a lower-snake reason
        /// code that must equal Reject(code) in this build.</summary>
        public static bool TryParse(string json, out TicketProbePlan plan, out string error)
        {
            plan = null;
            TicketProbeFile file;
            if (!GqJson.TryDeserialize(json, out file))
            {
                error = "not a probe file (JSON object expected)";
                return false;
            }

            // A missing cases array is treated as empty and rejected only when OwnJoin is also
            // false.
            var cases = file.Cases ?? new List<TicketProbeCase>();
            if (cases.Count > MaxCases)
            {
                error = "more than " + MaxCases + " cases";
                return false;
            }

            if (cases.Count == 0 && !file.OwnJoin)
            {
                error = "no cases and ownJoin false: nothing to probe";
                return false;
            }

            var labels = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < cases.Count; i++)
            {
                // Validation stops at the first bad case, and the returned error alone describes
                // the whole failure.
                error = Validate(cases[i], i);
                if (error != null)
                {
                    return false;
                }

                // Labels are compared ordinally, so "a" and "A" would differ, but IsToken already
                // restricts labels to lowercase.
                if (!labels.Add(cases[i].Label))
                {
                    error = "case " + i + ": duplicate label '" + cases[i].Label + "'";
                    return false;
                }
            }

            error = null;
            // The plan is built from a copy of the list, so later edits to the deserialized file
            // do not reach it.
            plan = new TicketProbePlan(file.OwnJoin, cases.ToArray());
            return true;
        }

        /// <summary>"approved" means an outcome was delivered and admitted (no disconnect); anything else must
        /// be exactly that GqError code as the disconnect reason.</summary>
        public static bool IsExpected(string expect, bool approved, string reason)
        {
            // With expect "approved", the reason is ignored. Otherwise the case must have been
            // rejected with exactly the expected reason, compared ordinally.
            return string.Equals(expect, Approved, StringComparison.Ordinal)
                ? approved
                : !approved && string.Equals(expect, reason, StringComparison.Ordinal);
        }

        public static string FormatResult(string label, bool approved, string reason)
        {
            return "ticket label=" + label + " result=" + (approved ? Approved : Rejected) +
                   " reason=" + (approved || string.IsNullOrEmpty(reason) ? "-" : reason);
        }

        public static string FormatMismatch(string label, string expect)
        {
            return "Probe case " + label + " expected " + expect;
        }

        private static string Validate(TicketProbeCase c, int index)
        {
            if (c == null)
            {
                return "case " + index + ": null";
            }

            if (!IsToken(c.Label, MaxLabelLength, allowDash: true))
            {
                return "case " + index + ": label must be 1.." + MaxLabelLength + " characters of a-z, 0-9 and -";
            }

            if (string.IsNullOrEmpty(c.Ticket) || c.Ticket.Length > MaxTicketLength)
            {
                return "case " + c.Label + ": ticket missing or longer than " + MaxTicketLength + " characters";
            }

            // Leading or trailing whitespace is rejected rather than trimmed. 253 is the longest
            // allowed address text.
            if (string.IsNullOrWhiteSpace(c.Address) || c.Address.Length > MaxAddressLength || c.Address.Trim() != c.Address)
            {
                return "case " + c.Label + ": address missing or invalid";
            }

            // Limited to the ushort range because StartClient casts the port to ushort.
            if (c.Port < 1 || c.Port > ushort.MaxValue)
            {
                return "case " + c.Label + ": port must be 1.." + ushort.MaxValue;
            }

            if (!IsToken(c.Expect, MaxExpectLength, allowDash: false))
            {
                return "case " + c.Label + ": expect must be 'approved' or a lower-snake reason code";
            }

            return null;
        }

        private static bool IsToken(string value, int maxLength, bool allowDash)
        {
            if (string.IsNullOrEmpty(value) || value.Length > maxLength)
            {
                return false;
            }

            foreach (var ch in value)
            {
                // Labels allow '-' but not '_', and expect values allow '_' but not '-'.
                // "approved" passes both.
                var visible = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || (allowDash && ch == '-') ||
                              (!allowDash && ch == '_');
                if (!visible)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>Session-driven ticket probe: headless playtest clients trigger
    /// one profile, cases log through GqLog, and the terminal Log.Fail of ParallelPlaytest carries the verdict.</summary>
    public sealed class TicketProbe
    {
        public const string OwnLabel = "own";
        public const string ReplayedLabel = "replayed";
        public const string ReplayedExpect = "ticket_used";
        public const float CaseTimeoutSeconds = 30f;
        public const float ActiveMatchWaitSeconds = 60f;
        private const string LogCategory = "Probe";
        private const string ReasonTimeout = "timeout";
        private const string ReasonNotStarted = "not_started";
        private const float IdleWaitSeconds = 30f;
        private const int PollMilliseconds = 100;
        private const int SettleMilliseconds = 500;

        private readonly TicketProbePlan m_Plan;

        private TicketProbe(TicketProbePlan plan)
        {
            m_Plan = plan;
        }

        public bool OwnJoin => m_Plan.OwnJoin;

        /// <summary>Match id of a minted own ticket (failure debris for ShutdownHook), set by RunAsync.</summary>
        public Guid? OwnMatchId { get; private set; }

        /// <summary>Reads GQ_TICKET_PROBE_FILE through System.IO: any failure is one labeled log line and a
        /// null probe, which picks the guarded path.</summary>
        public static bool TryLoad(out TicketProbe probe)
        {
            probe = null;
            var path = Environment.GetEnvironmentVariable(TicketProbePlan.EnvironmentVariable);
            // An unset or blank variable is logged as a missing file and yields no probe.
            if (string.IsNullOrWhiteSpace(path))
            {
                GqLog.Error(LogCategory, "Probe file missing: " + TicketProbePlan.EnvironmentVariable + " is not set.");
                return false;
            }

            string json;
            try
            {
                var info = new FileInfo(path);
                // The size is checked before reading, so an oversized file is never loaded.
                if (!info.Exists || info.Length > TicketProbePlan.MaxFileBytes)
                {
                    GqLog.Error(LogCategory, "Probe file missing or larger than " + TicketProbePlan.MaxFileBytes + " bytes.");
                    return false;
                }

                json = File.ReadAllText(info.FullName);
            }
            catch (Exception exception)
            {
                GqLog.Error(LogCategory, "Probe file unreadable: " + exception.GetType().Name);
                return false;
            }

            TicketProbePlan plan;
            string error;
            if (!TicketProbePlan.TryParse(json, out plan, out error))
            {
                GqLog.Error(LogCategory, "Probe file invalid: " + error);
                return false;
            }

            GqLog.Info(LogCategory, "Probe file read: cases=" + plan.Cases.Count +
                                    " ownJoin=" + (plan.OwnJoin ? "true" : "false"));
            probe = new TicketProbe(plan);
            return true;
        }

        /// <summary>Runs the parsed cases through the bootstrap's own client path (the reject-event substrate),
        /// then the own-join profile when the file asks for one; every branch ends with at least
        /// one "Probe ..." log line so a missing line can only mean the probe never ran.</summary>
        public async Task RunAsync(OnlineSession session)
        {
            // Cases run one at a time because each one waits for idle networking and then shuts
            // the client down.
            foreach (var item in m_Plan.Cases)
            {
                var ticket = new JoinTicketResponse { Ticket = item.Ticket, Address = item.Address, Port = item.Port };
                await PresentAsync(item.Label, ticket, item.Expect);
            }

            // The own join is skipped silently when there is no session, even if the file asks for
            // it.
            if (m_Plan.OwnJoin && session != null)
            {
                await OwnJoinAsync(session);
            }

            GqLog.Info(LogCategory, "done");
        }

        private async Task OwnJoinAsync(OnlineSession session)
        {
            var active = await WaitForActiveMatchAsync(session);
            if (active == null)
            {
                GqLog.Error(LogCategory, "Probe own join: no joinable match within " + ActiveMatchWaitSeconds.ToString("0") + " s.");
                return;
            }

            OwnMatchId = active.MatchId;
            var minted = await session.Joiner.FetchTicketAsync(active.MatchId);
            if (!minted.Ok || minted.Value == null || string.IsNullOrEmpty(minted.Value.Ticket))
            {
                var code = minted.Error != null ? minted.Error.Code : "malformed_response";
                GqLog.Error(LogCategory, "Probe own join: ticket refused code=" + code);
                return;
            }

            var own = minted.Value;
            await PresentAsync(OwnLabel, own, TicketProbePlan.Approved);
            // The same minted ticket is presented a second time and must be rejected as
            // "ticket_used".
            await PresentAsync(ReplayedLabel, own, ReplayedExpect);
        }

        private static async Task<ActiveMatch> WaitForActiveMatchAsync(OnlineSession session)
        {
            var deadline = DateTime.UtcNow.AddSeconds(ActiveMatchWaitSeconds);
            while (DateTime.UtcNow < deadline)
            {
                var active = session.State != null ? session.State.ActiveMatch : null;
                // An empty MatchId is treated as not joinable, just like CanJoin being false.
                if (active != null && active.CanJoin && active.MatchId != Guid.Empty)
                {
                    return active;
                }

                await Task.Delay(PollMilliseconds);
            }

            return null;
        }

        /// <summary>One shot through the bootstrap's client path: outcome is approved (no disconnect) or the
        /// GqError code as the disconnect reason, within the per-case timeout. The client is shut down after
        /// either branch so cases and match connects never run two clients at once.</summary>
        private async Task PresentAsync(string label, JoinTicketResponse ticket, string expect)
        {
            if (!await WaitForIdleNetworkAsync())
            {
                GqLog.Error(LogCategory, "Probe case " + label + ": networking did not stop within " +
                                         IdleWaitSeconds.ToString("0") + " s.");
                return;
            }

            var bootstrap = GameNetworkBootstrap.Instance;
            // RunContinuationsAsynchronously keeps the awaiting continuation from running inline
            // inside the bootstrap's event callback.
            var outcome = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var approved = false;
            // TrySetResult makes the first outcome win. A disconnect after approval does not
            // overwrite the result or reset approved.
            Action onConnected = () => { approved = true; outcome.TrySetResult(null); };
            // A null disconnect reason becomes empty, so it can never match a non-empty expect.
            Action<string> onDisconnected = reason => outcome.TrySetResult(reason ?? string.Empty);
            bootstrap.ClientConnected += onConnected;
            bootstrap.ClientDisconnectedWithReason += onDisconnected;
            string reason;
            try
            {
                if (!bootstrap.StartClient(ticket.Address, (ushort)ticket.Port, ticket))
                {
                    // A client that fails to start is recorded immediately as "not_started", and
                    // the wait then completes at once.
                    outcome.TrySetResult(ReasonNotStarted);
                }

                var deadline = Task.Delay(TimeSpan.FromSeconds(CaseTimeoutSeconds));
                if (await Task.WhenAny(outcome.Task, deadline) != outcome.Task)
                {
                    outcome.TrySetResult(ReasonTimeout);
                }

                // Safe to read synchronously because the task is completed on every path above.
                reason = outcome.Task.Result;
            }
            finally
            {
                // Handlers are removed in finally so that a later case's events cannot complete
                // this case's source.
                bootstrap.ClientConnected -= onConnected;
                bootstrap.ClientDisconnectedWithReason -= onDisconnected;
            }

            var manager = bootstrap.NetworkManager;
            // Shuts down only a manager that is still running, for example after an approval or a
            // timeout.
            if (manager != null && (manager.IsListening || manager.IsClient))
            {
                bootstrap.Shutdown();
            }

            GqLog.Info(LogCategory, TicketProbePlan.FormatResult(label, approved, reason));
            if (!TicketProbePlan.IsExpected(expect, approved, reason))
            {
                GqLog.Error(LogCategory, TicketProbePlan.FormatMismatch(label, expect));
            }
        }

        /// <summary>A case must not connect while the previous client is still shutting down: wait until the
        /// bootstrap is inactive in the Bootstrap scene, then let the shutdown settle before connecting again.</summary>
        private static async Task<bool> WaitForIdleNetworkAsync()
        {
            var deadline = DateTime.UtcNow.AddSeconds(IdleWaitSeconds);
            var waited = false;
            while (DateTime.UtcNow < deadline)
            {
                var manager = GameNetworkBootstrap.Instance != null ? GameNetworkBootstrap.Instance.NetworkManager : null;
                if (manager != null && !manager.IsListening && !manager.ShutdownInProgress && !manager.IsClient &&
                    SceneManager.GetActiveScene().name == "Bootstrap")
                {
                    // The settle delay applies only if networking was busy on the first check, so
                    // an already-idle start connects immediately.
                    if (waited)
                    {
                        await Task.Delay(SettleMilliseconds);
                    }

                    return true;
                }

                waited = true;
                await Task.Delay(PollMilliseconds);
            }

            return false;
        }
    }
}
