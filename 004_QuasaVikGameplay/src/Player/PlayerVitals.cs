using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Survival;
using QuasaVik.Gameplay.Match;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace QuasaVik.Gameplay.Player
{
    /// <summary>
    /// QuasaVik.Gameplay. The replicated survival meters and the
    /// death classification point.
    ///
    /// <para><b>Kill credit window.</b> Killing credits if the
    /// attacker's last damage on this victim was within
    /// <see cref="KillCreditWindowSeconds"/> (default 10 s) of the victim's
    /// death — "scored in last 10 s". Implemented at the classifier: each
    /// credited hit that drops health records its source and the sim clock;
    /// on death the classifier credits that source only when
    /// <c>now − lastAttackTime ≤ window</c>, else the death is an
    /// environmental/bot-timeout outcome with no kill credit. An explicit
    /// source passed with the killing hit is always honoured.</para>
    ///
    /// <para><b>Damage telemetry sink.</b> <see cref="DamageTakenBySource"/>
    /// breaks incoming credited damage down per attacking client (summed
    /// for the match). Teammate and self damage is never credited.</para>
    ///
    /// <para>Server-only authority. Clients read the replicated meters.</para>
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerAvatar))]
    public sealed class PlayerVitals : NetworkBehaviour
    {
        /// <summary>
        /// The attribution window for kill credit — the attacker's last
        /// damage must be within this many seconds of the death.
        /// </summary>
        public const float KillCreditWindowSeconds = 10f;

        /// <summary>
        /// Any HP delta ≥ this counts toward the "hit"/hit-rate telemetry
        /// contract. DoTs accrue fractional HP per frame, so
        /// the floor filters out environmental ticks that are not real
        /// "blows".
        /// </summary>
        public const float HitReactMinDamage = 0.5f;

        // replication ~4 Hz + on change: clients lerp
        // the meters smoothly between updates
        private const float ReplicationIntervalSeconds = 0.25f;
        /// <summary>
        /// Smallest meter change an unforced Replicate sends; smaller drifts wait until they add up
        /// or a forced write happens.
        /// </summary>
        private const float ReplicationEpsilon = 0.01f;

        // Damage telemetry: server-side mirror of the rate-limited
        // "saw it" log into the telemetry sink — the client logs are
        // invisible to a SERVER summary.
        private const string LogCategory = "Combat";
        /// <summary>
        /// At most one line per log kind per second of unscaled time, across every player on this
        /// server.
        /// </summary>
        private const float LogThrottleSeconds = 1f;
        // one throttle per log kind, shared by all players
        private static float s_NextFriendlyFireLog;
        /// <summary>
        /// Statics live for the whole domain; ResetStatics sets both back to zero so a play session
        /// without a domain reload starts unthrottled.
        /// </summary>
        private static float s_NextUnknownSourceLog;

        // -------------------------------------------------- config
        [SerializeField]
        [Tooltip("Survival tuning; built-in defaults when unassigned.")]
        private SurvivalConfig survivalConfig;

        /// <summary>Max-health value for HUD bars, from the resolved
        /// survival settings.</summary>
        public float MaxHealth => Settings.maxHealth;

        /// <summary>Max-hunger counterpart of <see cref="MaxHealth"/>.</summary>
        public float MaxHunger => Settings.maxHunger;

        // The two meters are NetworkVariables the client HUD
        // reads. Server writes; replication is on-change inside Replicate().
        public readonly NetworkVariable<float> Health = new NetworkVariable<float>(
            100f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<float> Hunger = new NetworkVariable<float>(
            100f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // -------------------------------------------------- server state
        private SurvivalSettings m_Settings;
        private SurvivalModel m_Model;
        private PlayerAvatar m_Avatar;
        private bool m_DeathReported;
        private float m_NextReplicationTime;

        /// <summary>
        /// The last non-victim client to damage this player, with the sim
        /// time of that hit — feeds the 10 s kill-credit window. Only set
        /// for credited hits that actually reduced health.
        /// </summary>
        private ulong? m_LastAttacker;
        /// <summary>
        /// Negative infinity makes now minus this infinite, so the window check fails until a first
        /// credited hit sets a real time.
        /// </summary>
        private double m_LastAttackTime = double.NegativeInfinity;

        /// <summary>
        /// Summed credited HP per attacking client id for this life; cleared only on spawn, so it
        /// builds across every hit until then.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, float> m_DamageTakenBySource =
            new System.Collections.Generic.Dictionary<ulong, float>();

        // ------------------------------------------------- server accessors
        /// <summary>True once the death has been reported to the match.</summary>
        public bool ServerIsDead => m_DeathReported || (m_Model != null && m_Model.IsDead);

        /// <summary>
        /// Damage telemetry: accepted-hit count this life — the hit-rate
        /// denominator source.
        /// </summary>
        public byte ServerHitCount { get; private set; }

        /// <summary>Match sprint state, folded on top of wander energy.</summary>
        public bool ServerSprinting { get; set; }

        /// <summary>
        /// Incoming credited damage broken down by attacking client id —
        /// the damage telemetry sink.
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<ulong, float> DamageTakenBySource =>
            m_DamageTakenBySource;

        /// <summary>
        /// Before spawn or after despawn the model is null, so this falls back to the last
        /// replicated value.
        /// </summary>
        public float ServerHealth => m_Model != null ? m_Model.Health : Health.Value;

        public float ServerHunger => m_Model != null ? m_Model.Hunger : Hunger.Value;

        // ----------------------------------------------------------- lifecycle
        private SurvivalSettings Settings
        {
            get
            {
                if (m_Settings == null)
                {
                    // An unassigned config, or a config whose settings are null, falls back to
                    // built-in defaults.
                    SurvivalSettings source = survivalConfig != null && survivalConfig.settings != null
                        ? survivalConfig.settings
                        : new SurvivalSettings();
                    // Private copy of the configured settings.
                    m_Settings = source.Clone();
                    // Clone before Validate so validation only ever changes this component's copy,
                    // never the shared asset.
                    m_Settings.Validate();
                }

                return m_Settings;
            }
        }

        private void Awake()
        {
            m_Avatar = GetComponent<PlayerAvatar>();
        }

        public override void OnNetworkSpawn()
        {
            if (!IsServer)
            {
                return;
            }

            // Each spawn builds a new model and clears death, hit and damage state, so a respawned
            // avatar starts a clean life.
            m_Model = new SurvivalModel(Settings);
            m_DeathReported = false;
            m_DamageTakenBySource.Clear();
            ServerHitCount = 0;
            Replicate(force: true);   // full-health from the first tick
        }

        public override void OnNetworkDespawn()
        {
            // A null model makes every Server* entry point return early, so no damage or ticks
            // land after despawn.
            m_Model = null;
        }

        // --------------------------------------------------------- damage
        /// <summary>
        /// Server write point for incoming damage — the single place
        /// healing/DoT/NaN exclusions from the kill-credit + damage telemetry rules are
        /// enforced and per-source telemetry is recorded.
        /// </summary>
        /// <param name="sourceClientId">Damaging client; null for
        /// environment (starvation, bot-timeout).</param>
        /// <returns>HP actually removed (0 when the hit was rejected).</returns>
        public float ServerApplyDamage(float amount, DamageType type, ulong? sourceClientId)
        {
            return ServerApplyDamage(amount, type, sourceClientId, out _);
        }

        /// <summary>
        /// Overload that also reports the EXACT attribution verdict:
        /// which gate accepted/blocked the hit, so the
        /// hit-dispatch can react to a blocked hit instead of pretending
        /// damage was dealt.
        /// </summary>
        public float ServerApplyDamage(
            float amount,
            DamageType type,
            ulong? sourceClientId,
            out DamageVerdict verdict)
        {
            // Every early return below leaves Ignored in place, except a blocked gate, which
            // reports its own verdict.
            verdict = DamageVerdict.Ignored;   // default == non-damage calls/dead victim

            if (!IsServer || m_Model == null || m_DeathReported)
            {
                return 0f;
            }

            // The negated comparison also rejects NaN, since NaN > 0 is false; zero and negative
            // amounts return 0 as well.
            if (!(amount > 0f) || !m_Avatar.IsAlive.Value)
            {
                // Healing is handled by ServerHeal; a kill uses ServerKill.
                return 0f;
            }

            MatchControllerBase match = MatchControllerBase.Active;
            if (match == null)
            {
                return 0f;
            }

            ulong victimClient = m_Avatar.PlayerClientId.Value;
            bool hasSource = sourceClientId.HasValue;
            // compare avatar identity as well as client ids: a resolved
            // source whose avatar is this one counts as self-damage.
            MatchParticipant sourceParticipant = null;
            // Resolution is attempted only with a source; sourceParticipant stays null when
            // resolution fails.
            bool sourceResolved = hasSource
                && match.ServerTryResolveParticipant(sourceClientId.Value, out sourceParticipant);
            // Self-damage means a matching client id or the same avatar, so a second id mapped to
            // this avatar still counts as self.
            bool sourceIsVictim = hasSource
                && (sourceClientId.Value == victimClient
                    || (sourceResolved && sourceParticipant.Avatar == m_Avatar));
            // Teammates is forced false for self-damage, so it never combines with sourceIsVictim.
            bool teammates = hasSource
                && !sourceIsVictim
                && match.ServerAreTeammates(sourceClientId.Value, victimClient);

            verdict = match.ServerCanHarm(sourceClientId, victimClient, type);
            if (verdict != DamageVerdict.Allow)
            {
                // Blocked hits are logged, rate-limited, into the combat sink.
                if (verdict == DamageVerdict.FriendlyFire)
                {
                    LogThrottled(ref s_NextFriendlyFireLog,
                        "Friendly fire blocked " + sourceClientId.Value + " -> " + victimClient, false);
                }
                else if (hasSource && !sourceResolved && !sourceIsVictim && match.IsTeamMode)
                {
                    LogThrottled(ref s_NextUnknownSourceLog,
                        "Damage from unknown source " + sourceClientId.Value, true);
                }

                return 0f;
            }

            // Credit/telemetry only for a resolved,
            // different, non-teammate source (DamageGate.Credits).
            bool credit = DamageGate.Credits(verdict, hasSource, sourceIsVictim, teammates)
                && sourceResolved;

            float applied = m_Model.ApplyDamage(amount);
            // The model can remove less than asked; a hit that removed nothing adds no count, no
            // credit and no replication.
            if (applied <= 0f)
            {
                return 0f;
            }

            // Example: a 0.3 HP tick lowers health but is not counted; a 0.5 HP hit is.
            if (applied >= HitReactMinDamage)
            {
                ServerHitCount++;
            }

            double now = NetworkManager.ServerTime.Time;
            // Only credited hits move the last-attacker stamp, so self, team and environment
            // damage never push the kill window forward.
            if (credit && sourceClientId.HasValue)
            {
                ulong src = sourceClientId.Value;
                m_DamageTakenBySource.TryGetValue(src, out float previous);
                m_DamageTakenBySource[src] = previous + applied;
                m_LastAttacker = src;
                m_LastAttackTime = now;
                // sourceParticipant.Avatar is always set here, since credit needs sourceResolved.
                match.ServerRecordDamageDealt(sourceParticipant.Avatar, applied);
            }

            // Forced so the HUD shows each hit at once instead of waiting for the 0.25 s cadence.
            Replicate(force: true);

            if (m_Model.IsDead)
            {
                // An uncredited killing blow passes no source, so ReportDeath falls back to the
                // last attacker if within the window.
                ReportDeath(type, credit ? sourceClientId : null, now);
            }

            return applied;
        }

        private static void LogThrottled(ref float nextTime, string message, bool warn)
        {
            float now = Time.unscaledTime;
            if (now < nextTime)
            {
                return;
            }

            nextTime = now + LogThrottleSeconds;
            if (warn)
            {
                GqLog.Warn(LogCategory, message);
                return;
            }

            GqLog.Info(LogCategory, message);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_NextFriendlyFireLog = 0f;
            s_NextUnknownSourceLog = 0f;
        }

        /// <summary>
        /// Direct kill (forfeit path) — in-match only. Kill credit
        /// follows the normal attribution window.
        /// </summary>
        public void ServerKill(DamageType cause)
        {
            if (!IsServer || m_Model == null || m_DeathReported)
            {
                return;
            }

            MatchControllerBase match = MatchControllerBase.Active;
            if (match == null || !match.IsMatchRunning)
            {
                // Forfeit is an in-match action only.
                return;
            }

            // Sets health to zero directly instead of going through ApplyDamage, so the gate, hit
            // count and per-source tally are skipped.
            m_Model.Health = 0f;
            Replicate(force: true);
            // No explicit source: credit falls to a last attacker within 10 s, or to nobody.
            ReportDeath(cause, null, NetworkManager.ServerTime.Time);
        }

        /// <summary>Server healing (e.g. future potions); clamped to max.</summary>
        public float ServerHeal(float amount)
        {
            if (!IsServer || m_Model == null || m_DeathReported)
            {
                return 0f;
            }

            float healed = m_Model.Heal(amount);
            if (healed > 0f)
            {
                Replicate(force: true);
            }

            return healed;
        }

        /// <summary>
        /// Server-validated eating: applies the food's
        /// HP heal (positive) or cookie damage (negative, lethal possible)
        /// and the hunger change. Returns false (no state change) when the
        /// player is dead — a corpse cannot eat.
        /// </summary>
        public bool ServerEat(QuasaVik.Core.Items.FoodStats food)
        {
            if (!IsServer || m_Model == null || m_DeathReported)
            {
                return false;
            }

            bool ate = m_Model.Eat(food);
            if (ate)
            {
                Replicate(force: true);
            }

            return ate;
        }

        /// <summary>
        /// Marks this player dead after the match controller eliminated it
        /// elsewhere, so the death is not reported a second time.
        /// </summary>
        public void ServerOnEliminated()
        {
            if (!IsServer || m_Model == null)
            {
                return;
            }

            // Set before Replicate so a later ReportDeath or damage call on this player returns
            // early.
            m_DeathReported = true;
            m_Model.Health = 0f;
            Replicate(force: true);
        }

        private void Update()
        {
            if (!IsServer || m_Model == null || m_DeathReported || !m_Avatar.IsAlive.Value)
            {
                return;
            }

            MatchControllerBase match = MatchControllerBase.Active;
            if (match == null || !match.IsSurvivalTicking)
            {
                return;
            }

            // Hunger levels, starvation and sprint costs.
            float starvation = m_Model.Tick(Time.deltaTime, ServerSprinting, true);
            if (starvation > 0f)
            {
                // Starvation damage has no source; kill credit still goes to
                // a recent attacker inside the window.
                ServerApplyDamage(starvation, DamageType.Starvation, null);
            }

            Replicate(force: false);
        }

        private void ReportDeath(DamageType cause, ulong? sourceClientId, double now)
        {
            // Guards against a second report when a damage path and the eliminated path both reach
            // here.
            if (m_DeathReported)
            {
                return;
            }

            m_DeathReported = true;

            // Window gate: no source (fall, starvation, bot-timeout) and a
            // stale attacker both leave the kill uncredited — exactly the
            // attribution rule.
            ulong? killer = sourceClientId;
            // An explicit source always wins; the fallback applies only when none was passed.
            // Example: last credited hit at 40 s, death at 49.5 s gives credit; at 50.5 s it gives
            // none.
            if (!killer.HasValue && m_LastAttacker.HasValue
                && (now - m_LastAttackTime) <= KillCreditWindowSeconds)
            {
                killer = m_LastAttacker;
            }

            MatchControllerBase match = MatchControllerBase.Active;
            if (match != null)
            {
                match.ServerReportElimination(
                    m_Avatar,
                    killer.HasValue ? match.ServerFindAvatar(killer.Value) : null,
                    cause);
            }

        }

        private void Replicate(bool force)
        {
            if (m_Model == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Unforced calls from Update send at most every 0.25 s; forced calls always go through
            // and restart the interval.
            if (!force && now < m_NextReplicationTime)
            {
                return;
            }

            m_NextReplicationTime = now + ReplicationIntervalSeconds;

            // Zero or below is always written so a dead or starving meter reaches exactly zero on
            // clients even within the epsilon.
            if (force || Mathf.Abs(Health.Value - m_Model.Health) >= ReplicationEpsilon
                || m_Model.Health <= 0f)
            {
                Health.Value = m_Model.Health;
            }

            if (force || Mathf.Abs(Hunger.Value - m_Model.Hunger) >= ReplicationEpsilon
                || m_Model.Hunger <= 0f)
            {
                Hunger.Value = m_Model.Hunger;
            }
        }
    }

    /// <summary>
    /// QuasaVik transform ownership guard. On the server,
    /// OnClientRequestChange is the place a client's requested transform
    /// change can be rejected. The rejecter answers every request with the
    /// transform's current state, so a forged pose is never applied.
    /// </summary>
    public static class ServerTransformGuard
    {
        /// <summary>
        /// Installs the rejecter, replacing any existing hook. Idempotent.
        /// </summary>
        public static void Install(NetworkTransform networkTransform)
        {
            if (networkTransform == null || IsInstalled(networkTransform))
            {
                return;
            }

            // A class instance, not an anonymous delegate, so IsInstalled
            // can recognise the hook by its target type.
            Rejecter rejecter = new Rejecter(networkTransform);
            // Assigning replaces any previously set handler rather than chaining to it.
            networkTransform.OnClientRequestChange = rejecter.Reject;
        }

        /// <summary>True when <see cref="Install"/> already ran on this transform.</summary>
        public static bool IsInstalled(NetworkTransform networkTransform)
        {
            // Recognised by delegate target type, so any Rejecter instance counts, including one
            // made for another transform.
            return networkTransform != null
                && networkTransform.OnClientRequestChange?.Target is Rejecter;
        }

        /// <summary>
        /// The transform's current state, in local or world space as
        /// requested. Scale is always the local scale.
        /// </summary>
        public static (Vector3 position, Quaternion rotation, Vector3 scale)
            CurrentState(Transform target, bool localSpace)
        {
            if (target == null)
            {
                // Null target gives identity: zero position, no rotation, unit scale.
                return (Vector3.zero, Quaternion.identity, Vector3.one);
            }

            return localSpace
                ? (target.localPosition, target.localRotation, target.localScale)
                : (target.position, target.rotation, target.localScale);
        }

        // Nested class, not a lambda — see Install's comment.
        private sealed class Rejecter
        {
            private readonly NetworkTransform m_NetworkTransform;
            private readonly Transform m_Transform;

            public Rejecter(NetworkTransform networkTransform)
            {
                m_NetworkTransform = networkTransform;
                m_Transform = networkTransform.transform;
            }

            public (Vector3 position, Quaternion rotation, Vector3 scale) Reject(
                Vector3 position, Quaternion rotation, Vector3 scale)
            {
                // Space is read on every request, so a change to InLocalSpace after install is
                // reflected.
                bool localSpace = m_NetworkTransform != null && m_NetworkTransform.InLocalSpace;
                return CurrentState(m_Transform, localSpace);
            }
        }
    }
}
