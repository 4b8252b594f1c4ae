using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using QuasaVik.Contracts.Rules;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Core.Modes;
using QuasaVik.Core.Security;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Settings for one launch, read once from the process command line.
    /// </summary>
    /// <remarks>
    /// Parsing is deliberately forgiving: unknown switches are kept (so new
    /// settings do not need a code change everywhere) and unreadable values fall
    /// back to their default with a warning instead of crashing the launch.
    /// <para>
    /// <b>Token form.</b> A token is a switch (<c>-name</c>, matched through
    /// <see cref="NormalizeKey"/>) when it begins with a <c>-</c> and is not a
    /// number, so a bare negative number is never mistaken for a switch. A value
    /// is taken from the token that follows the switch ONLY if that token is not
    /// itself a switch, which lets a negative value ride after its key
    /// (<c>-seed -5</c>). Switch names are case-insensitive; the last occurrence wins.
    /// </para>
    /// <para>
    /// <b>Switches.</b> <c>-mode server|client|host</c> · <c>-bot</c> (flag:
    /// present = a headless bot) · <c>-address &lt;ip&gt;</c> (server address to
    /// join) · <c>-port &lt;n&gt;</c> (UDP port) · <c>-name &lt;text&gt;</c>
    /// (player name) · <c>-token &lt;value&gt;</c> (connection approval token) ·
    /// <c>-autoReady</c> · <c>-seed &lt;n&gt;</c> · <c>-simLatencyMs &lt;n&gt;</c>,
    /// <c>-simJitterMs &lt;n&gt;</c>, <c>-simDropPercent &lt;n&gt;</c> (network
    /// simulation on this process; out-of-range input warns and clamps) ·
    /// <c>-netStatsSeconds &lt;n&gt;</c> (interval of the network debug line;
    /// 0 disables it, default 10; negative input warns and keeps the default).
    /// Further: <c>-modeId</c>, <c>-variant</c>, <c>-devParties</c>,
    /// <c>-serverBots</c>, <c>-botDifficulty</c> and the combat overrides
    /// through <see cref="ApplyCombatOverrides"/>.
    /// </para>
    /// </remarks>
    public sealed class LaunchArguments
    {
        /// <summary>Fallback join address when <c>-address</c> is missing or invalid.</summary>
        public const string DefaultAddress = "127.0.0.1";

        /// <summary>Fallback UDP port when <c>-port</c> is missing or invalid.</summary>
        public const ushort DefaultPort = 7777;

        private const string LogCategory = "Net";

        /// <summary>Launch switch naming this process's simulated one-way latency in ms.</summary>
        public const string KeySimLatencyMs = "simLatencyMs";

        /// <summary>Launch switch naming this process's simulated one-way jitter in ms.</summary>
        public const string KeySimJitterMs = "simJitterMs";

        /// <summary>Launch switch naming this process's simulated packet drop percentage.</summary>
        public const string KeySimDropPercent = "simDropPercent";

        /// <summary>Launch switch naming the network-stats debug line interval.</summary>
        public const string KeyNetStatsSeconds = "netStatsSeconds";

        private static LaunchArguments s_Current;

        /// <summary>
        /// Built lazily from the real process command line on first read and cached for the process
        /// lifetime; tests should use the constructors rather than this property.
        /// </summary>
        public static LaunchArguments Current => s_Current ??= new LaunchArguments(Environment.GetCommandLineArgs());

        /// <summary>Diagnostic launch switch naming the gameplay mode.</summary>
        public const string KeyModeId = "modeId";

        /// <summary>Diagnostic launch switch naming the variant.</summary>
        public const string KeyVariant = "variant";

        /// <summary>Diagnostic launch switch giving explicit join-index parties (dev games only).</summary>
        public const string KeyDevParties = "devParties";

        /// <summary>Diagnostic launch switch asking the server to add headless bot connectors.</summary>
        public const string KeyServerBots = "serverBots";

        /// <summary>Diagnostic launch switch choosing the server bots' difficulty tier: easy, normal or hard.</summary>
        public const string KeyBotDifficulty = "botDifficulty";

        /// <summary>Diagnostic launch switch selecting per-slot bot tiers (comma-separated list).</summary>
        public const string KeyServerBotDifficulties = "serverBotDifficulties";

        /// <summary>Diagnostic launch switch turning the server bots into a dev duel.</summary>
        public const string KeyServerBotDuel = "serverBotDuel";

        /// <summary>Upper clamp for <c>-serverBots</c>.</summary>
        public const int MaxServerBots = 24;

        /// <summary>Maximum number of explicit parties in <see cref="KeyDevParties"/>.</summary>
        public const int MaxDevParties = 32;

        /// <summary>Upper clamp for <see cref="KeySimLatencyMs"/>.</summary>
        public const int MaxSimLatencyMs = 2000;

        /// <summary>Upper clamp for <see cref="KeySimJitterMs"/>.</summary>
        public const int MaxSimJitterMs = 500;

        /// <summary>Upper clamp for <see cref="KeySimDropPercent"/> (percent is inherently 0..100).</summary>
        public const int MaxSimDropPercent = 100;

        /// <summary>Interval used when <c>-netStatsSeconds</c> is absent.</summary>
        public const float DefaultNetStatsSeconds = 10f;

        public const string KeyCombatWindow = "combatWindow";
        public const string KeyCombatRewind = "combatRewind";
        public const string KeyCombatKnockback = "combatKnockback";

        public bool HasCombatOverrides =>
            HasKey(KeyCombatWindow) || HasKey(KeyCombatRewind) || HasKey(KeyCombatKnockback);

        /// <summary>
        /// Applies the authoritative-combat switches onto <paramref name="target"/>
        /// (in place) and returns how many were applied; an absent, non-numeric or
        /// negative value warns and keeps that field's value, never crashes.
        /// </summary>
        /// <remarks>
        /// These switches are honoured only when this process is a dedicated server
        /// (<c>-mode server</c>, or batch mode without a mode and not a bot) or a
        /// development build; otherwise the whole set is IGNORED with a warning.
        /// </remarks>
        /// <returns>Number of switches applied (0 when nothing was overridden).</returns>
        public int ApplyCombatOverrides(CombatSettings target)
        {
            // Returns before the build check so a process without any combat switch never logs the
            // "ignored" warning.
            if (target is null || !HasCombatOverrides)
            {
                return 0;
            }
            // Gates the whole set at once: an ordinary client build with these switches applies
            // nothing, even values that would parse.
            if (!IsDedicatedServer && !IsDevelopmentProcess())
            {
                GqLog.Warn(LogCategory,
                    "Launch arguments -combatWindow/-combatRewind/-combatKnockback ignored: " +
                    "not a dedicated server or a development build.");
                return 0;
            }
            int applied = 0;
            if (TryGetNonNegative(KeyCombatWindow, out float window))
            {
                target.damageWindowSeconds = window;
                applied++;
            }
            if (TryGetNonNegative(KeyCombatRewind, out float rewind))
            {
                target.maxRewindSeconds = rewind;
                applied++;
            }
            if (TryGetNonNegative(KeyCombatKnockback, out float knockback))
            {
                target.knockbackScale = knockback;
                applied++;
            }
            // Validate runs even when no field changed; what it does with the combined values is
            // up to CombatSettings.
            target.Validate();
            return applied;
        }

        /// <summary>
        /// Unlike ParseAtLeast, there is no fallback: a rejected value leaves the caller's current
        /// field untouched.
        /// </summary>
        private bool TryGetNonNegative(string key, out float value)
        {
            value = 0f;
            // Absent, valueless and unparsable values all return false; only the unparsable case
            // has already warned, through TryGetFloat.
            if (!HasKey(key) || !TryGetFloat(key, out float parsed))
            {
                return false;
            }
            if (parsed < 0f)
            {
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Launch argument -{0} {1} must be >= 0; ignored.", key, parsed));
                return false;
            }
            value = parsed;
            return true;
        }

        public const string KeyAgent = "agent";
        public const string KeyAllocation = "allocation";
        public const string KeyBackend = "backend";
        public const string KeyOnline = "online";
        public const string KeyBotAccount = "botAccount";
        public const string KeyBotPasswordEnv = "botPasswordEnv";
        public const string KeyMatches = "matches";
        public const string KeyOnlineIdleQuitSeconds = "onlineIdleQuitSeconds";
        public const string KeyHubMode = "hubMode";
        public const string KeyHubVariant = "hubVariant";
        public const string KeyHubRegion = "hubRegion";
        public const string KeyHubBots = "hubBots";
        public const string KeyHubBotDifficulty = "hubBotDifficulty";
        public const string KeyTicketProbe = "ticketProbe";
        public const string KeyBotPlayAgain = "botPlayAgain";
        public const string KeyDevTaskbarFlash = "devTaskbarFlash";
        public const int MinHubBots = 1;
        public const int MaxHubBots = 63;
        public const int DefaultBotMatches = 1;
        public const int MinBotMatches = 1;
        public const int MaxBotMatches = 100;
        public const int DefaultOnlineIdleQuitSeconds = 300;
        public const int MinOnlineIdleQuitSeconds = 30;
        public const int MaxOnlineIdleQuitSeconds = 3600;

        /// <summary>The <c>-agent</c> URL (a loopback http origin), or null.</summary>
        public Uri AgentUrl => Online.AgentUrl;

        /// <summary>The <c>-allocation</c> id, or null.</summary>
        public Guid? AllocationId => Online.AllocationId;

        /// <summary>The online backend's base URL (<c>-backend</c>), or null.</summary>
        public Uri BackendUrl => Online.BackendUrl;

        /// <summary>True when <c>-online</c> is present.</summary>
        public bool IsOnline => Online.IsOnline;

        /// <summary>The <c>-botAccount</c> login name of a headless bot, or null when absent or invalid.</summary>
        public string BotAccount => Online.BotAccount;

        /// <summary>
        /// The NAME of the environment variable holding a headless bot's password
        /// (<c>-botPasswordEnv</c>), or null. Ignored outside development builds.
        /// </summary>
        public string BotPasswordEnv => Online.BotPasswordEnv;

        /// <summary>How many matches a headless bot plays (<c>-matches</c>, 1..100; default and out-of-range input give 1).</summary>
        public int BotMatches => Online.BotMatches;

        /// <summary><c>-onlineIdleQuitSeconds</c>, 30..3600 seconds; absent or out-of-range input gives
        /// <see cref="DefaultOnlineIdleQuitSeconds"/>.</summary>
        public int OnlineIdleQuitSeconds => Online.OnlineIdleQuitSeconds;

        /// <summary><c>-hubMode</c>, or null when the switch is absent or invalid.</summary>
        public string HubMode => Online.HubMode;

        /// <summary><c>-hubVariant</c>, or null when the switch is absent or invalid.</summary>
        public string HubVariant => Online.HubVariant;

        /// <summary><c>-hubRegion</c>, or null when the switch is absent or invalid.</summary>
        public string HubRegion => Online.HubRegion;

        /// <summary><c>-hubBots</c>, or null when the switch is absent or invalid.</summary>
        public int? HubBots => Online.HubBots;

        /// <summary><c>-hubBotDifficulty</c>, or null when the switch is absent or invalid.</summary>
        public string HubBotDifficulty => Online.HubBotDifficulty;

        /// <summary>Development-only ticket probe (<c>-ticketProbe</c>); never honoured outside a development build.</summary>
        public bool TicketProbe => Online.TicketProbe;

        /// <summary>
        /// Play-again flow for a headless bot (<c>-botPlayAgain</c>), bounded by <see cref="BotMatches"/>.
        /// </summary>
        public bool BotPlayAgain => Online.BotPlayAgain;

        /// <summary>
        /// Development-only taskbar flash switch (<c>-devTaskbarFlash</c>); never honoured outside a
        /// development build.
        /// </summary>
        public bool DevTaskbarFlash => Online.DevTaskbarFlash;

        /// <summary>True when this launch carries an <c>-agent</c> URL.</summary>
        public bool IsAllocated => AgentUrl != null;

        /// <summary>
        /// The agent URL rule: an absolute http URL whose host is a loopback
        /// address AND that is a bare origin. Loopback is "127.0.0.1" / "::1" /
        /// "localhost" (any case); a path, query, fragment or userinfo component
        /// fails closed.
        /// </summary>
        public static bool IsLoopbackAgentUrl(Uri url)
        {
            return url != null &&
                   url.IsAbsoluteUri &&
                   url.Scheme == Uri.UriSchemeHttp &&
                   IsLoopbackHost(url) &&
                   string.IsNullOrEmpty(url.UserInfo) &&
                   url.AbsolutePath == "/" &&
                   string.IsNullOrEmpty(url.Query) &&
                   string.IsNullOrEmpty(url.Fragment);
        }

        /// <summary>
        /// The backend base URL rule: an absolute URI with no userinfo, query or
        /// fragment whose scheme is https, or http with a loopback host.
        /// </summary>
        public static bool IsAcceptableBackendUrl(Uri url)
        {
            if (url is null || !url.IsAbsoluteUri ||
                !string.IsNullOrEmpty(url.UserInfo) ||
                !string.IsNullOrEmpty(url.Query) ||
                !string.IsNullOrEmpty(url.Fragment))
            {
                return false;
            }
            return url.Scheme == Uri.UriSchemeHttps ||
                   (url.Scheme == Uri.UriSchemeHttp && IsLoopbackHost(url));
        }

        private static bool IsLoopbackHost(Uri url)
        {
            // DnsSafeHost returns IPv6 hosts without brackets, which is why "::1" is compared
            // bare.
            string host = url.DnsSafeHost;
            // DefaultAddress doubles as the IPv4 loopback literal here; changing the join default
            // would also change which agent and backend hosts count as loopback.
            return host == DefaultAddress ||
                   host == "::1" ||
                   string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Every online value, parsed once on first use.</summary>
        private sealed class OnlineValues
        {
            public Uri AgentUrl;
            public Guid? AllocationId;
            public Uri BackendUrl;
            public bool IsOnline;
            public string BotAccount;
            public string BotPasswordEnv;
            public int BotMatches;
            public int OnlineIdleQuitSeconds;
            public string HubMode;
            public string HubVariant;
            public string HubRegion;
            public int? HubBots;
            public string HubBotDifficulty;
            public bool TicketProbe;
            public bool BotPlayAgain;
            public bool DevTaskbarFlash;
        }

        private OnlineValues m_Online;

        /// <summary>
        /// All online values are parsed together on first access, so their warnings appear then,
        /// not at construction, and only once.
        /// </summary>
        private OnlineValues Online => m_Online ??= ParseOnline();

        private OnlineValues ParseOnline()
        {
            var values = new OnlineValues
            {
                AgentUrl = ParseUrl(KeyAgent, IsLoopbackAgentUrl,
                    "an absolute http:// URL with a loopback host (127.0.0.1, ::1, localhost)"),
                AllocationId = ParseAllocationId(),
                BackendUrl = ParseUrl(KeyBackend, IsAcceptableBackendUrl,
                    "an absolute https:// URL, or http:// with a loopback host"),
                IsOnline = HasKey(KeyOnline),
                BotAccount = ParseBotAccount(),
                BotMatches = ParseIntInRange(KeyMatches, MinBotMatches, MaxBotMatches, DefaultBotMatches),
                OnlineIdleQuitSeconds = ParseIntInRange(
                    KeyOnlineIdleQuitSeconds,
                    MinOnlineIdleQuitSeconds,
                    MaxOnlineIdleQuitSeconds,
                    DefaultOnlineIdleQuitSeconds),
                HubMode = ParseModeId(KeyHubMode),
                HubVariant = ParseModeId(KeyHubVariant),
                HubRegion = ParseModeId(KeyHubRegion),
                HubBots = ParseHubBots(),
                HubBotDifficulty = ParseHubBotDifficulty(),
                BotPlayAgain = HasKey(KeyBotPlayAgain)
            };
            // The build check runs only when at least one development switch is present, so a
            // plain launch never calls IsDevelopmentProcess for this.
            bool developmentTools = (HasKey(KeyBotPasswordEnv) || HasKey(KeyTicketProbe) ||
                                     HasKey(KeyDevTaskbarFlash)) && IsDevelopmentProcess();
            // BotPasswordEnv and the two development flags are assigned after the initializer
            // because they share the one developmentTools answer.
            values.BotPasswordEnv = ParseBotPasswordEnv(developmentTools);
            values.TicketProbe = ParseDevelopmentFlag(KeyTicketProbe, developmentTools);
            values.DevTaskbarFlash = ParseDevelopmentFlag(KeyDevTaskbarFlash, developmentTools);
            return values;
        }

        /// <summary>
        /// Parses one absolute-URL switch: absent or valueless → null; anything
        /// that is not an absolute URL passing its rule → null with a warning
        /// (never a crash).
        /// </summary>
        private Uri ParseUrl(string key, Func<Uri, bool> rule, string ruleText)
        {
            if (!HasKey(key) || !TryGetString(key, out string raw))
            {
                return null;
            }
            if (Uri.TryCreate(raw, UriKind.Absolute, out Uri url) && rule(url))
            {
                return url;
            }
            GqLog.Warn(LogCategory, "Launch argument -" + key + " must be " + ruleText + "; ignored.");
            return null;
        }

        private Guid? ParseAllocationId()
        {
            if (!HasKey(KeyAllocation) || !TryGetString(KeyAllocation, out string raw))
            {
                return null;
            }
            // Format "D" demands exactly the hyphenated 36-character form; braces, parentheses or
            // 32 bare hex digits are rejected, and so is the all-zero Guid.
            if (Guid.TryParseExact(raw, "D", out Guid id) && id != Guid.Empty)
            {
                return id;
            }
            GqLog.Warn(LogCategory, "Launch argument -allocation must be a UUID (8-4-4-4-12 hex digits); ignored.");
            return null;
        }

        private string ParseBotAccount()
        {
            if (!HasKey(KeyBotAccount) || !TryGetString(KeyBotAccount, out string raw))
            {
                return null;
            }
            if (NameRules.IsValid(raw))
            {
                return raw;
            }
            GqLog.Warn(LogCategory, "Launch argument -botAccount is not a valid account name; ignored.");
            return null;
        }

        private int ParseIntInRange(string key, int min, int max, int fallback)
        {
            if (!HasKey(key) || !TryGetInt(key, out int value))
            {
                return fallback;
            }
            // Out-of-range input is replaced by the fallback, not clamped; with -matches 0 the
            // result is 1 (the default), not the minimum.
            if (value < min || value > max)
            {
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Launch argument -{0} {1} is out of range {2}..{3}; using {4}.", key, value, min, max, fallback));
                return fallback;
            }
            return value;
        }

        private string ParseModeId(string key)
        {
            if (!HasKey(key) || !TryGetString(key, out string raw))
            {
                return null;
            }
            if (ModeIds.IsValid(raw))
            {
                return raw;
            }
            GqLog.Warn(LogCategory, "Launch argument -" + key + " is not a valid id; ignored.");
            return null;
        }

        private int? ParseHubBots()
        {
            if (!HasKey(KeyHubBots) || !TryGetInt(KeyHubBots, out int value))
            {
                return null;
            }
            // Hub bots have no default: out of range gives null, meaning "not requested", unlike
            // BotMatches.
            if (value < MinHubBots || value > MaxHubBots)
            {
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Launch argument -{0} {1} is out of range {2}..{3}; ignored.", KeyHubBots, value, MinHubBots, MaxHubBots));
                return null;
            }
            return value;
        }

        private string ParseHubBotDifficulty()
        {
            if (!HasKey(KeyHubBotDifficulty) || !TryGetString(KeyHubBotDifficulty, out string raw))
            {
                return null;
            }
            if (BotDifficulties.IsKnown(raw))
            {
                return raw;
            }
            GqLog.Warn(LogCategory, "Launch argument -hubBotDifficulty must be easy, normal or hard; ignored.");
            return null;
        }

        private string ParseBotPasswordEnv(bool development)
        {
            if (!HasKey(KeyBotPasswordEnv))
            {
                return null;
            }
            // The build check comes before the value is read so a non-development launch warns
            // once without also warning about a missing value.
            if (!development)
            {
                GqLog.Warn(LogCategory, "Launch argument -botPasswordEnv ignored: not a development build.");
                return null;
            }
            // A valueless -botPasswordEnv in a development build returns null; TryGetString has
            // already warned.
            if (!TryGetString(KeyBotPasswordEnv, out string name))
            {
                return null;
            }
            if (IsEnvironmentVariableName(name))
            {
                return name;
            }
            // No culture is given here; every argument is a string or an int, so the output does
            // not vary by culture.
            GqLog.Warn(LogCategory, string.Format(
                "Launch argument -{0} must be 1..{1} characters of A-Z, 0-9 and _; ignored.",
                KeyBotPasswordEnv, MaxBotPasswordEnvLength));
            return null;
        }

        private bool ParseDevelopmentFlag(string key, bool development)
        {
            if (!HasKey(key))
            {
                return false;
            }
            if (!development)
            {
                GqLog.Warn(LogCategory, "Launch argument -" + key + " ignored: not a development build.");
                return false;
            }
            return true;
        }

        private static bool IsEnvironmentVariableName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxBotPasswordEnvLength)
            {
                return false;
            }
            for (int index = 0; index < name.Length; index++)
            {
                char c = name[index];
                // Only upper-case ASCII letters, digits and '_' are accepted; a lower-case letter
                // rejects the name.
                if ((c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '_')
                {
                    return false;
                }
            }
            return true;
        }

        public const string KeyPerfCapture = "perfCapture";
        public const string KeyPerfDelay = "perfDelay";
        public const string KeyPerfQuit = "perfQuit";
        public const string KeyPerfClicks = "perfClicks";
        public const string KeyPerfFlow = "perfFlow";
        public const string KeyPerfServer = "perfServer";
        public const string KeyTickRate = "tickRate";
        public const string KeyBotFrameRate = "botFrameRate";
        public const string KeyNoShaderPrewarm = "noShaderPrewarm";
        public const string KeyLogShaderCompiles = "logShaderCompiles";
        public const string KeyTraceGraphicsStates = "traceGraphicsStates";

        /// <summary>Server capture duration used when <c>-perfServer</c> is absent or unreadable.</summary>
        public const float DefaultPerfServerSeconds = 60f;

        /// <summary>Upper clamp for <c>-perfClicks</c>.</summary>
        public const float MaxPerfClicksPerSecond = 20f;

        /// <summary>
        /// Diagnostic capture duration in seconds (<c>-perfCapture</c>); 0 disables
        /// diagnostics capture. A non-numeric value warns and yields 0, a zero or
        /// negative value yields 0, an over-cap value is clamped to 600.
        /// </summary>
        public float PerfCaptureSeconds => m_PerfCaptureSeconds ?? (m_PerfCaptureSeconds = ParsePerfCaptureSeconds()).Value;
        /// <summary>
        /// A nullable cache, so the first read parses and later reads reuse the value, including 0.
        /// </summary>
        private float? m_PerfCaptureSeconds;

        /// <summary>
        /// Diagnostic capture start delay in seconds (<c>-perfDelay</c>).
        /// Absent/negative → null.
        /// </summary>
        public float? PerfDelaySeconds
        {
            get
            {
                // Recomputed on every read and not cached, so a bad value logs its warning each
                // time the property is read.
                return HasKey(KeyPerfDelay) && TryGetFloat(KeyPerfDelay, out float v) && v >= 0f
                    ? v
                    : (float?)null;
            }
        }

        /// <summary>
        /// True for a non-interactive diagnostic run (<c>-perfQuit</c>).
        /// </summary>
        public bool PerfQuit => HasKey(KeyPerfQuit);

        /// <summary>
        /// True for a non-interactive flow run (<c>-perfFlow</c>). Parsed
        /// independently of <see cref="PerfCaptureSeconds"/>.
        /// </summary>
        public bool PerfFlow => HasKey(KeyPerfFlow);

        /// <summary>
        /// Automated-click rate for diagnostic runs (<c>-perfClicks</c>); 0 disables
        /// all automated interaction. A non-numeric value warns and yields 0, a zero
        /// or negative value yields 0, an over-cap value is clamped to 20/s.
        /// </summary>
        public float PerfClicksPerSecond
        {
            get
            {
                // Writing !(rate > 0f) rather than rate <= 0f also sends NaN to 0, so the result
                // is always within 0..20.
                if (!HasKey(KeyPerfClicks) || !TryGetFloat(KeyPerfClicks, out float rate) || !(rate > 0f))
                {
                    return 0f;
                }
                return Mathf.Min(rate, MaxPerfClicksPerSecond);
            }
        }

        /// <summary>
        /// Maximum allowed value (seconds) for the <c>-perfCapture</c> switch.
        /// </summary>
        public const float MaxPerfCaptureSeconds = 600f;

        /// <summary>
        /// True for a launch that disables startup shader prewarming
        /// (<c>-noShaderPrewarm</c>).
        /// </summary>
        public bool NoShaderPrewarm => HasKey(KeyNoShaderPrewarm);

        /// <summary>
        /// True when shader-compile diagnostics are enabled (<c>-logShaderCompiles</c>).
        /// </summary>
        public bool LogShaderCompiles => HasKey(KeyLogShaderCompiles);

        /// <summary>
        /// The <c>-traceGraphicsStates</c> directory, trimmed, or null when the
        /// switch is absent or empty.
        /// </summary>
        public string TraceGraphicsStatesDirectory =>
            HasKey(KeyTraceGraphicsStates) &&
            TryGetString(KeyTraceGraphicsStates, out string v) &&
            !string.IsNullOrWhiteSpace(v)
                ? v.Trim()
                : null;

        /// <summary>
        /// Diagnostic server capture duration in seconds (<c>-perfServer</c>).
        /// Defaults to <see cref="DefaultPerfServerSeconds"/> when absent or
        /// unreadable; a negative value warns and falls back to the default.
        /// </summary>
        public float PerfServerSeconds
        {
            get => m_PerfServerSeconds ?? (m_PerfServerSeconds = ParsePerfServerSeconds()).Value;
        }
        private float? m_PerfServerSeconds;

        /// <summary>
        /// Server tick-rate override (<c>-tickRate</c>), clamped to 10..128 Hz, or
        /// null when absent. Honoured only by dedicated servers, <c>-bot</c>
        /// processes and development builds.
        /// </summary>
        public int? TickRateOverride
        {
            get
            {
                // A separate flag is needed because null is itself a valid cached result ("no
                // override") and cannot mark "not yet parsed".
                if (!m_TickRateParsed)
                {
                    m_TickRateParsed = true;
                    m_TickRateOverride = ParseTickRateOverride();
                }
                return m_TickRateOverride;
            }
        }

        /// <summary>
        /// Frame-rate cap for bot processes (<c>-botFrameRate</c>), clamped
        /// 10..1000, or null when the switch is absent or unreadable.
        /// </summary>
        public int? BotFrameRate
        {
            get
            {
                if (!m_BotFrameRateParsed)
                {
                    m_BotFrameRateParsed = true;
                    // Clamped silently with no warning, unlike -tickRate; 5 becomes 10.
                    m_BotFrameRate = HasKey(KeyBotFrameRate) && TryGetInt(KeyBotFrameRate, out int v)
                        ? Mathf.Clamp(v, 10, 1000)
                        : (int?)null;
                }
                return m_BotFrameRate;
            }
        }
        private bool m_TickRateParsed;
        private int? m_TickRateOverride;
        private bool m_BotFrameRateParsed;
        private int? m_BotFrameRate;

        private float ParsePerfCaptureSeconds()
        {
            // Zero, negative, absent and unreadable all give 0 (capture off); only positive values
            // reach the 600 s clamp, e.g. 900 becomes 600.
            if (!HasKey(KeyPerfCapture) || !TryGetFloat(KeyPerfCapture, out float seconds) || seconds <= 0f)
            {
                return 0f;
            }
            return Mathf.Min(seconds, MaxPerfCaptureSeconds);
        }

        private float ParsePerfServerSeconds()
        {
            if (!HasKey(KeyPerfServer) || !TryGetFloat(KeyPerfServer, out float seconds))
            {
                return DefaultPerfServerSeconds;
            }
            // Zero is accepted and returned as-is; only negative values fall back to 60 s.
            if (seconds < 0f)
            {
                GqLog.Warn(LogCategory, string.Format(
                    CultureInfo.InvariantCulture,
                    "Launch argument -{0} {1} must be >= 0; using {2}.",
                    KeyPerfServer, seconds, DefaultPerfServerSeconds));
                return DefaultPerfServerSeconds;
            }
            return seconds;
        }

        private int? ParseTickRateOverride()
        {
            if (!HasKey(KeyTickRate) || !TryGetInt(KeyTickRate, out int hz))
            {
                return null;
            }
            // The role check comes after the parse, so a non-numeric value warns as unparsable
            // even on a process that would ignore the switch.
            if (!IsDedicatedServer && !IsBot && !IsDevelopmentProcess())
            {
                GqLog.Warn(LogCategory,
                    "Launch argument -tickRate ignored: only dedicated servers, -bot processes and " +
                    "development builds honour it.");
                return null;
            }
            // For example, 5 becomes 10 and 200 becomes 128, each with a warning; values already
            // inside 10..128 pass silently.
            int clamped = Mathf.Clamp(hz, NetworkSettingsConfig.MinTickRate, NetworkSettingsConfig.MaxTickRate);
            if (clamped != hz)
            {
                GqLog.Warn(LogCategory, string.Format(
                    "Launch argument -{0} {1} is out of range {2}..{3}; using {4}.",
                    KeyTickRate, hz, NetworkSettingsConfig.MinTickRate, NetworkSettingsConfig.MaxTickRate, clamped));
            }
            return clamped;
        }

        /// <summary>
        /// Lets a test force the development-build answer read through
        /// <see cref="IsDevelopmentProcess"/>; null (the default) defers to
        /// <see cref="NetworkSimulatorSetup.IsDevelopmentProcess"/>.
        /// </summary>
        internal static Func<bool> DevelopmentProcessOverride { get; set; }

        public LaunchArguments(string[] args) : this(args, Application.isBatchMode) { }
        private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public LaunchArguments(string[] args, bool isBatchMode)
        {
            // IsBatchMode is set first because IsDedicatedServer, which several parsers below
            // read, depends on it.
            IsBatchMode = isBatchMode;
            Parse(args ?? Array.Empty<string>());
            // Wraps the live dictionary rather than copying it; this is safe because m_Values is
            // never written after Parse returns.
            m_ReadOnlyValues = new ReadOnlyDictionary<string, string>(m_Values);
            // Mode is parsed before the rest so later gates that read IsDedicatedServer see the
            // final mode; IsBot is assigned later, but IsDedicatedServer is only read lazily after
            // construction.
            Mode = ParseMode();

            HasAddress = TryGetString("address", out var address);
            Address = HasAddress ? address : DefaultAddress;
            HasPort = TryGetPort(out var port);
            Port = HasPort ? port : DefaultPort;
            PlayerName = TryGetString("name", out var name) ? name : null;
            Token = ParseToken();
            IsBot = HasKey("bot");
            AutoReady = HasKey("autoReady");
            Seed = TryGetInt("seed", out var seed) ? seed : (int?)null;
            // The three simulation values are clamped into 0..max rather than dropped, so
            // "-simDropPercent 150" becomes 100 with a warning.
            SimLatencyMs = ParseClampedInt(KeySimLatencyMs, MaxSimLatencyMs);
            SimJitterMs = ParseClampedInt(KeySimJitterMs, MaxSimJitterMs);
            SimDropPercent = ParseClampedInt(KeySimDropPercent, MaxSimDropPercent);
            NetStatsSeconds = ParseNetStatsSeconds();
            ModeId = ParseOptionalString(KeyModeId);
            Variant = ParseOptionalString(KeyVariant);
            ServerBots = ParseServerBots();
            BotDifficulty = ParseBotDifficulty();
            ServerBotDifficulties = ParseServerBotDifficulties();
            ServerBotDuel = HasKey(KeyServerBotDuel);
        }

        /// <summary><c>-mode</c>: server, client, host or none.</summary>
        public LaunchMode Mode { get; }

        /// <summary>True when a valid <c>-address</c> was given.</summary>
        public bool HasAddress { get; }

        /// <summary>Server address to join, or <see cref="DefaultAddress"/>.</summary>
        public string Address { get; }

        /// <summary>True when a valid <c>-port</c> was given.</summary>
        public bool HasPort { get; }

        /// <summary>UDP port, or <see cref="DefaultPort"/>.</summary>
        public ushort Port { get; }

        /// <summary><c>-name</c>, or null.</summary>
        public string PlayerName { get; }

        /// <summary>Connection approval token (<c>-token</c>), or null when absent or invalid.</summary>
        public string Token { get; }

        /// <summary>True for a headless bot process (<c>-bot</c>).</summary>
        public bool IsBot { get; }

        /// <summary>True when <c>-autoReady</c> is present.</summary>
        public bool AutoReady { get; }

        /// <summary><c>-seed</c>, or null.</summary>
        public int? Seed { get; }

        /// <summary>Simulated one-way latency in ms (0 = off).</summary>
        public int SimLatencyMs { get; }

        /// <summary>Simulated one-way jitter in ms (0 = off).</summary>
        public int SimJitterMs { get; }

        /// <summary>Simulated packet drop percentage (0 = off).</summary>
        public int SimDropPercent { get; }

        /// <summary>True when any network simulation value is set.</summary>
        public bool HasNetworkSimulation => SimLatencyMs > 0 || SimJitterMs > 0 || SimDropPercent > 0;

        /// <summary>Interval of the network debug line in seconds (0 disables it).</summary>
        public float NetStatsSeconds { get; }

        /// <summary>Gameplay mode requested by a diagnostic/dev launch.</summary>
        public string ModeId { get; }

        /// <summary>Variant requested by a diagnostic/dev launch.</summary>
        public string Variant { get; }

        /// <summary>Gameplay parties from <c>-devParties</c>, or empty when the switch is absent.</summary>
        public IReadOnlyList<IReadOnlyList<int>> DevParties => m_DevParties ??= ParseDevParties();

        /// <summary>True when this process runs in batch mode.</summary>
        public bool IsBatchMode { get; }

        /// <summary>
        /// Headless diagnostic bots the server seats next to its host
        /// (0 = off; <c>-serverBots</c> clamps to 0..<see cref="MaxServerBots"/>).
        /// </summary>
        public int ServerBots { get; }

        /// <summary><c>-botDifficulty</c> value for the server bots: easy, normal or hard (default normal; unknown input downgrades to normal).</summary>
        public string BotDifficulty { get; }

        /// <summary>Per-slot server bot tiers for <c>-serverBotDifficulties a,b,...</c>. Empty unless valid.</summary>
        public IReadOnlyList<string> ServerBotDifficulties { get; }

        /// <summary><c>-serverBotDuel</c>: promote the server's bots to a dev duel.</summary>
        public bool ServerBotDuel { get; }

        /// <summary>True for <c>-mode server</c>, or a batch-mode process without a mode that is not a bot.</summary>
        public bool IsDedicatedServer =>
            Mode == LaunchMode.Server || (IsBatchMode && Mode == LaunchMode.None && !IsBot);

        private int ParseServerBots()
        {
            if (!HasKey(KeyServerBots) || !TryGetInt(KeyServerBots, out int count))
            {
                return 0;
            }
            // Negative counts clamp to 0 (off) and large ones to 24, with no warning.
            return Mathf.Clamp(count, 0, MaxServerBots);
        }

        private string ParseBotDifficulty()
        {
            if (!HasKey(KeyBotDifficulty))
            {
                return "normal";
            }
            // Unlike the per-slot list, this value is not lower-cased before being returned, so
            // its stored case is whatever BotDifficulties.IsKnown accepted.
            if (TryGetString(KeyBotDifficulty, out string v) && BotDifficulties.IsKnown(v))
            {
                return v;
            }
            GqLog.Warn(LogCategory, "Launch argument -botDifficulty must be easy, normal or hard; using normal.");
            return "normal";
        }

        private IReadOnlyList<string> ParseServerBotDifficulties()
        {
            if (!HasKey(KeyServerBotDifficulties))
            {
                return Array.Empty<string>();
            }
            if (!TryGetString(KeyServerBotDifficulties, out string raw))
            {
                GqLog.Warn(LogCategory, "Launch argument -serverBotDifficulties must be a comma-separated list of easy, normal or hard; ignored.");
                return Array.Empty<string>();
            }
            string[] parts = raw.Split(',');
            // The tier count is capped at MaxServerBots, matching the most bots -serverBots can
            // produce.
            if (parts.Length > MaxServerBots)
            {
                GqLog.Warn(LogCategory, $"Launch argument -{KeyServerBotDifficulties} accepts at most {MaxServerBots} tiers; ignored.");
                return Array.Empty<string>();
            }
            var list = new List<string>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                // Entries are trimmed and lower-cased before the known-tier check, so " Hard " is
                // stored as "hard"; one bad entry discards the whole list.
                string tier = parts[i].Trim().ToLowerInvariant();
                if (!BotDifficulties.IsKnown(tier))
                {
                    GqLog.Warn(LogCategory, $"Launch argument -{KeyServerBotDifficulties} entry {i + 1} must be easy, normal or hard; list ignored.");
                    return Array.Empty<string>();
                }
                list.Add(tier);
            }
            return new ReadOnlyCollection<string>(list);
        }

        public const float DefaultAcBlockMinutes = 30f;
        public const float DefaultAcInboundKBps = 64f;
        public const string KeyAcKick = "acKick";
        public const string KeyAcFlagScore = "acFlagScore";
        public const string KeyAcKickScore = "acKickScore";
        public const string KeyAcHalfLife = "acHalfLife";
        public const string KeyAcBlockMinutes = "acBlockMinutes";
        public const string KeyAcInboundKBps = "acInboundKBps";
        public const string KeyInterest = "interest";
        public const string KeyNetLogLevel = "netLogLevel";
        public const string KeyMisbehave = "misbehave";
        private const float InboundBurstSeconds = 4f;
        private const float BytesPerKilobyte = 1024f;

        /// <summary>
        /// Misbehaviours this diagnostic process shows, from
        /// <c>-misbehave &lt;kind&gt;[,&lt;kind&gt;...]</c>. Honoured in development
        /// builds only; otherwise the whole switch is ignored with one warning.
        /// The token <c>all</c> enables every kind except those in
        /// <see cref="s_ExcludedFromAll"/>. Empty when the switch is absent or rejected.
        /// </summary>
        public IReadOnlyList<string> Misbehaviours => m_Misbehaviours ??= ParseMisbehaviours();
        private IReadOnlyList<string> m_Misbehaviours;
        private bool m_MisbehaveAll;

        /// <summary>Convenience membership query over <see cref="Misbehaviours"/>.</summary>
        public bool Misbehaves(string kind)
        {
            if (string.IsNullOrWhiteSpace(kind))
            {
                return false;
            }
            IReadOnlyList<string> kinds = Misbehaviours;
            for (int i = 0; i < kinds.Count; i++)
            {
                if (string.Equals(kinds[i], kind, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            // "all" is kept in the list as a literal entry; this line grants every other kind
            // except the excluded ones, which must be named explicitly.
            return m_MisbehaveAll && !Contains(s_ExcludedFromAll, kind);
        }

        /// <summary>The token that expands to the bounded misbehaviour subset.</summary>
        private const string MisbehaveAll = "all";

        /// <summary>
        /// Misbehaviours an <c>-misbehave all</c> launch does not include.
        /// They are reachable only by naming them explicitly.
        /// </summary>
        private static readonly string[] s_ExcludedFromAll =
            { "byteFlood", "attackSpam", "attackReach", "attackRegular" };

        /// <summary>
        /// Explicit log level override (<c>-netLogLevel developer|normal|error</c>).
        /// Null when absent or unparsable (a warning logs).
        /// </summary>
        public LogLevel? NetLogLevel
        {
            get
            {
                if (!m_NetLogLevelParsed)
                {
                    m_NetLogLevelParsed = true;
                    m_NetLogLevel = ParseNetLogLevel();
                }
                return m_NetLogLevel;
            }
        }
        private bool m_NetLogLevelParsed;
        private LogLevel? m_NetLogLevel;

        /// <summary>
        /// Interest culling override (<c>-interest 0|1</c>); defaults to true.
        /// </summary>
        public bool InterestEnabled => m_InterestEnabled ?? (m_InterestEnabled = ParseSwitch(KeyInterest, true)).Value;
        private bool? m_InterestEnabled;

        /// <summary>Admission-block duration override (<c>-acBlockMinutes</c>), minutes &gt;= 0.</summary>
        public float AcBlockMinutes => m_AcBlockMinutes ?? (m_AcBlockMinutes = ParseAtLeast(KeyAcBlockMinutes, 0f, false, DefaultAcBlockMinutes)).Value;
        private float? m_AcBlockMinutes;

        /// <summary>Per-client inbound byte budget override (<c>-acInboundKBps</c>), kB/s &gt; 0.</summary>
        public float AcInboundKBps => m_AcInboundKBps ?? (m_AcInboundKBps = ParseAtLeast(KeyAcInboundKBps, 0f, true, DefaultAcInboundKBps)).Value;
        private float? m_AcInboundKBps;

        /// <summary>
        /// Applies every <c>-ac*</c> kick-policy switch onto
        /// <paramref name="p"/> (in place) and returns it; an absent, non-
        /// numeric or below-minimum value keeps that field's value, never crashes.
        /// </summary>
        public ViolationPolicy ApplyPolicyOverrides(ViolationPolicy p)
        {
            p = p ?? ViolationPolicy.CreateDefault();
            // Each field is overwritten only when its switch is present; ParseSwitch and
            // ParseAtLeast return the current field value on bad input, so a bad value leaves it
            // unchanged.
            if (HasKey(KeyAcKick)) p.kickEnabled = ParseSwitch(KeyAcKick, p.kickEnabled);
            if (HasKey(KeyAcFlagScore)) p.flagScore = ParseAtLeast(KeyAcFlagScore, 0f, false, p.flagScore);
            if (HasKey(KeyAcKickScore)) p.kickScore = ParseAtLeast(KeyAcKickScore, 0f, false, p.kickScore);
            // The half-life floor is 1 s; 0.5 keeps the current value with a warning.
            if (HasKey(KeyAcHalfLife)) p.halfLifeSeconds = ParseAtLeast(KeyAcHalfLife, ViolationPolicy.MinHalfLifeSeconds, false, p.halfLifeSeconds);
            p.Validate();
            return p;
        }

        /// <summary>
        /// Applies <c>-interest 0|1</c> onto <paramref name="s"/> (in place);
        /// null <paramref name="s"/> materialises the shipped defaults.
        /// </summary>
        public RelevanceSettings ApplyRelevanceOverrides(RelevanceSettings s)
        {
            s = s ?? new RelevanceSettings();
            // Only applied when the switch is present, so a caller's existing enabled value
            // survives when -interest is absent.
            if (HasKey(KeyInterest)) s.enabled = InterestEnabled;
            return s;
        }

        /// <summary>
        /// Applies <c>-acInboundKBps</c> onto the per-client inbound budget
        /// (<c>bytesPerSecond</c> is kB/s × 1024, burst = 4 s of it).
        /// </summary>
        public InboundBudgetSettings ApplyInboundOverrides(InboundBudgetSettings s)
        {
            s = s ?? new InboundBudgetSettings();
            if (HasKey(KeyAcInboundKBps))
            {
                // For example, -acInboundKBps 64 gives 65536 bytes/s and a burst of 262144 bytes
                // (4 s of it).
                s.bytesPerSecond = AcInboundKBps * BytesPerKilobyte;
                s.bytesBurst = s.bytesPerSecond * InboundBurstSeconds;
            }
            s.Validate();
            return s;
        }

        private bool IsDevelopmentProcess()
        {
            Func<bool> overridden = DevelopmentProcessOverride;
            // A test override replaces the real answer entirely; it is read on each call, so it
            // should be set before the first lazy property that depends on it.
            return overridden != null ? overridden() : NetworkSimulatorSetup.IsDevelopmentProcess;
        }

        private IReadOnlyList<string> ParseMisbehaviours()
        {
            // Reset before parsing so the flag always matches the list this call returns.
            m_MisbehaveAll = false;
            if (!HasKey(KeyMisbehave))
            {
                return Array.Empty<string>();
            }
            // Build gate before reading the value: one warning covers the whole switch outside
            // development builds.
            if (!IsDevelopmentProcess())
            {
                GqLog.Warn(LogCategory, "Launch argument -misbehave ignored: not a development build.");
                return Array.Empty<string>();
            }
            if (!TryGetString(KeyMisbehave, out string raw))
            {
                return Array.Empty<string>();
            }
            var kinds = new List<string>();
            foreach (string token in raw.Split(','))
            {
                string kind = token.Trim();
                // Empty entries and case-insensitive duplicates are skipped, so "a,,A" yields just
                // "a"; unknown kind names are kept as given.
                if (kind.Length == 0 || Contains(kinds, kind))
                {
                    continue;
                }
                kinds.Add(kind);
                m_MisbehaveAll |= string.Equals(kind, MisbehaveAll, StringComparison.OrdinalIgnoreCase);
            }
            return kinds.AsReadOnly();
        }

        private LogLevel? ParseNetLogLevel()
        {
            if (!HasKey(KeyNetLogLevel) || !TryGetString(KeyNetLogLevel, out string raw))
            {
                return null;
            }
            switch (raw.ToLowerInvariant())
            {
                case "developer": return LogLevel.Developer;
                case "normal": return LogLevel.Normal;
                case "error": return LogLevel.Error;
                default:
                    GqLog.Warn(LogCategory, "Launch argument -netLogLevel '" + raw +
                        "' is not one of developer|normal|error; ignored.");
                    return null;
            }
        }

        /// <summary>Parses a boolean switch's present value: 1/true/on and 0/false/off. Unparsable keeps <paramref name="fallback"/> with a warning.</summary>
        private bool ParseSwitch(string key, bool fallback)
        {
            if (!HasKey(key) || !TryGetString(key, out string raw))
            {
                return fallback;
            }
            switch (raw.ToLowerInvariant())
            {
                case "1":
                case "true":
                case "on":
                    return true;
                case "0":
                case "false":
                case "off":
                    return false;
                default:
                    GqLog.Warn(LogCategory, "Launch argument -" + key + " '" + raw +
                        "' is not 0 or 1; ignored.");
                    return fallback;
            }
        }

        /// <summary>Parses a numeric switch that must be <c>&gt;= min</c> (or <c>&gt; min</c> when <paramref name="exclusive"/>); absent/unparsable/below-min keeps <paramref name="fallback"/> with a warning.</summary>
        private float ParseAtLeast(string key, float min, bool exclusive, float fallback)
        {
            if (!HasKey(key) || !TryGetFloat(key, out float value))
            {
                return fallback;
            }
            // With exclusive set, the second test also rejects value == min; without it, min
            // itself is allowed.
            if (value < min || (exclusive && value <= min))
            {
                GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Launch argument -{0} {1} must be {2} {3}; using {4}.", key, value,
                    exclusive ? ">" : ">=", min, fallback));
                return fallback;
            }
            return value;
        }

        private static bool Contains(IReadOnlyList<string> list, string value)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Every switch name seen on the command line.</summary>
        public IEnumerable<string> Keys => m_Values.Keys;

        /// <summary>Read-only view of every switch, name → raw value (null when valueless).</summary>
        public IReadOnlyDictionary<string, string> Values => m_ReadOnlyValues;
        private readonly ReadOnlyDictionary<string, string> m_ReadOnlyValues;

        private IReadOnlyList<IReadOnlyList<int>> m_DevParties;

        /// <summary>True when a switch is present, valued or not.</summary>
        public bool HasKey(string key) => m_Values.ContainsKey(NormalizeKey(key));

        /// <summary>
        /// Reads a switch's string value, trimmed. Absent or valueless switches
        /// return false with <paramref name="value"/> = null.
        /// </summary>
        public bool TryGetString(string key, out string value)
        {
            value = null;
            string normalized = NormalizeKey(key);
            if (!m_Values.TryGetValue(normalized, out string raw))
            {
                return false;
            }
            // A switch that is present but has no value, or only whitespace, counts as absent for
            // every typed read, but HasKey still reports it, so flag switches such as -bot work
            // with no value.
            if (string.IsNullOrWhiteSpace(raw))
            {
                GqLog.Warn(LogCategory, "Launch argument -" + normalized + " has no value; ignored.");
                return false;
            }
            value = raw.Trim();
            return true;
        }

        /// <summary>
        /// Reads a switch's integer value with a warning on unparsable input and
        /// <paramref name="value"/> = 0.
        /// </summary>
        public bool TryGetInt(string key, out int value)
        {
            value = 0;
            if (!TryGetString(key, out string raw))
            {
                return false;
            }
            // NumberStyles.Integer with the invariant culture accepts a leading sign and
            // surrounding whitespace, but no group separators or decimals; "1,000" and "2.5" both
            // fail.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }
            GqLog.Warn(LogCategory, "Launch argument -" + NormalizeKey(key) + " '" + raw + "' is not a valid integer; ignored.");
            // Resets value because a failed int.TryParse already wrote 0; this keeps the out value
            // defined for callers that ignore the return.
            value = 0;
            return false;
        }

        /// <summary>
        /// Reads a switch's floating point value with a warning on unparsable
        /// input and <paramref name="value"/> = 0.
        /// </summary>
        public bool TryGetFloat(string key, out float value)
        {
            value = 0f;
            if (!TryGetString(key, out string raw))
            {
                return false;
            }
            if (float.TryParse(raw, NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) &&
                !float.IsNaN(value) && !float.IsInfinity(value))
            {
                return true;
            }
            GqLog.Warn(LogCategory, "Launch argument -" + NormalizeKey(key) + " '" + raw + "' is not a valid number; ignored.");
            value = 0f;
            return false;
        }

        /// <summary>
        /// Reads a boolean switch (true/false/1/0/on/off). Warns and returns
        /// false on unparsable input.
        /// </summary>
        public bool TryGetBool(string key, out bool value)
        {
            value = false;
            if (!TryGetString(key, out string raw))
            {
                return false;
            }
            switch (raw.ToLowerInvariant())
            {
                case "true":
                case "1":
                case "on":
                    value = true;
                    return true;
                case "false":
                case "0":
                case "off":
                    // "false", "0" and "off" return true (parsed) with value left false; the
                    // return says whether the input was readable, not what it was.
                    return true;
                default:
                    GqLog.Warn(LogCategory, "Launch argument -" + NormalizeKey(key) + " '" + raw +
                        "' is not one of true|false|1|0|on|off; ignored.");
                    return false;
            }
        }

        /// <summary>
        /// Applies the match-setting switches onto <paramref name="target"/>
        /// as launch-argument overrides.
        /// </summary>
        public int ApplyOverrides(MatchSettings target)
            => MatchSettingsOverrides.Apply(Values, target,
                SettingSource.LaunchArgument);

        private void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string token = args[i];
                // Tokens that are not switches and were not taken as a value (such as the
                // executable path Unity passes first) are skipped silently.
                if (!IsKeyToken(token))
                {
                    continue;
                }
                string key = NormalizeKey(token);
                if (key.Length == 0)
                {
                    continue;
                }
                string value = null;
                // A value is consumed only when the next token is not itself a switch; "-bot -name
                // x" leaves "bot" valueless and gives "name" the value "x". Skipping i here stops
                // the value from being read again as a token.
                if (i + 1 < args.Length && args[i + 1] != null && !IsKeyToken(args[i + 1]))
                {
                    value = args[i + 1];
                    i++;
                }
                // Last occurrence wins, matching common CLI behaviour.
                m_Values[key] = value;
            }
        }

        private LaunchMode ParseMode()
        {
            if (!TryGetString("mode", out string raw))
            {
                return LaunchMode.None;
            }
            switch (raw.ToLowerInvariant())
            {
                case "server": return LaunchMode.Server;
                case "client": return LaunchMode.Client;
                case "host": return LaunchMode.Host;
                default:
                    GqLog.Warn(LogCategory, "Launch argument -mode '" + raw + "' is not one of server|client|host; ignored.");
                    return LaunchMode.None;
            }
        }

        private string ParseToken()
        {
            if (!HasKey("token") || !TryGetString("token", out string raw))
            {
                return null;
            }
            if (!ConnectionApprovalHandler.IsValidToken(raw))
            {
                // The rule itself belongs to ConnectionApprovalHandler.IsValidToken.
                GqLog.Warn(LogCategory, "Launch argument -token must be 1.." + ConnectionPayload.MaxTokenLength +
                    " printable ASCII characters without spaces; ignored.");
                return null;
            }
            return raw;
        }

        /// <summary>Upper bound for the length of the <c>-botPasswordEnv</c> variable name.</summary>
        public const int MaxBotPasswordEnvLength = 64;

        private string ParseOptionalString(string key)
        {
            return HasKey(key) && TryGetString(key, out var raw) ? raw : null;
        }

        private int ParseClampedInt(string key, int max)
        {
            if (!HasKey(key) || !TryGetInt(key, out int value))
            {
                return 0;
            }
            if (value < 0 || value > max)
            {
                int clamped = Mathf.Clamp(value, 0, max);
                GqLog.Warn(LogCategory, string.Format(
                    "Launch argument -{0} {1} is out of range 0..{2}; using {3}.",
                    key, value, max, clamped));
                return clamped;
            }
            return value;
        }

        private IReadOnlyList<IReadOnlyList<int>> ParseDevParties()
        {
            if (!HasKey(KeyDevParties) || !TryGetString(KeyDevParties, out string raw))
            {
                return Array.Empty<IReadOnlyList<int>>();
            }
            var parties = new List<IReadOnlyList<int>>();
            var assigned = new HashSet<int>();
            // Quotes are stripped from the whole value, each party and each entry, so "'1+2','3'"
            // parses as two parties.
            string[] tokens = StripQuotes(raw).Split(',');
            for (int p = 0; p < tokens.Length; p++)
            {
                string token = StripQuotes(tokens[p]);
                if (token.Length == 0)
                {
                    GqLog.Warn(LogCategory, string.Format("Launch argument -{0}: party {1} is empty; dropped.", KeyDevParties, p + 1));
                    continue;
                }
                // The cap is checked only for non-empty parties, so empty entries do not use up
                // the 32 slots.
                if (parties.Count >= MaxDevParties)
                {
                    GqLog.Warn(LogCategory, string.Format("Launch argument -{0}: more than {1} parties; the rest are dropped.", KeyDevParties, MaxDevParties));
                    break;
                }
                var indices = new List<int>();
                string[] parts = token.Split('+');
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = StripQuotes(parts[i]);
                    // NumberStyles.None rejects signs, spaces and decimals; together with index <
                    // 1 this accepts only join indices 1, 2, and so on.
                    if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int index) || index < 1)
                    {
                        GqLog.Warn(LogCategory, string.Format("Launch argument -{0}: party {1} entry '{2}' is not a join index (1, 2, ...); dropped.", KeyDevParties, p + 1, part));
                        continue;
                    }
                    // A join index belongs to at most one party; in "1+2,2+3" the second 2 is
                    // dropped and the second party becomes [3].
                    if (!assigned.Add(index))
                    {
                        GqLog.Warn(LogCategory, string.Format("Launch argument -{0}: party {1} repeats join index {2}; dropped.", KeyDevParties, p + 1, index));
                        continue;
                    }
                    indices.Add(index);
                }
                // A party whose entries were all dropped is removed, so later parties move up and
                // party numbers in warnings refer to positions in the input, not to result
                // indices.
                if (indices.Count == 0)
                {
                    GqLog.Warn(LogCategory, string.Format("Launch argument -{0}: party {1} has no valid join index; dropped.", KeyDevParties, p + 1));
                    continue;
                }
                parties.Add(indices.AsReadOnly());
            }
            return parties.AsReadOnly();
        }

        private static string StripQuotes(string text) => text.Trim().Trim('"', '\'').Trim();

        private float ParseNetStatsSeconds()
        {
            // An absent or unreadable value gives 10 s; only an explicit 0 turns the debug line
            // off.
            if (!HasKey(KeyNetStatsSeconds) || !TryGetFloat(KeyNetStatsSeconds, out float seconds))
            {
                return DefaultNetStatsSeconds;
            }
            if (seconds < 0f)
            {
                GqLog.Warn(LogCategory, "Launch argument -" + KeyNetStatsSeconds + " " +
                    seconds.ToString(CultureInfo.InvariantCulture) + " must be >= 0; using " +
                    DefaultNetStatsSeconds.ToString(CultureInfo.InvariantCulture) + ".");
                return DefaultNetStatsSeconds;
            }
            return seconds;
        }

        private bool TryGetPort(out ushort port)
        {
            port = 0;
            if (!HasKey("port") || !TryGetInt("port", out int value))
            {
                return false;
            }
            // Zero is rejected as well as anything above 65535, so a valid port is always
            // 1..65535.
            if (value < 1 || value > ushort.MaxValue)
            {
                GqLog.Warn(LogCategory, "Launch argument -port " + value +
                    " is out of range 1..65535; ignored.");
                return false;
            }
            port = (ushort)value;
            return true;
        }

        /// <summary>
        /// A switch begins with '-' and is not a number. A bare negative number
        /// is a value, not a switch, and single '-' is never a switch.
        /// </summary>
        private static bool IsKeyToken(string token) =>
            !string.IsNullOrEmpty(token) && token.Length >= 2 && token[0] == '-'
            && !double.TryParse(token, NumberStyles.Float | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out _);

        /// <summary>
        /// Strips every leading dash, so "-name", "--name" and "name" all select one entry; a token
        /// made only of dashes normalises to empty and Parse drops it.
        /// </summary>
        private static string NormalizeKey(string key) =>
            string.IsNullOrEmpty(key) ? string.Empty : key.Trim().TrimStart('-');
    }
}
