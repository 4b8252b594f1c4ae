/*
 * Moves a networked CharacterController avatar one network tick at a time, and picks each tick's
 * path from the object's current role. On the server, owner clients' input batches arrive through
 * a static intent handler and are routed to their motor's buffer. Each buffered input is stepped
 * with MotorSimulation and checked against per-step distance limits. The result goes back to the
 * owner as an owner state, and to other clients as snapshots filtered by relevance. The owning
 * client predicts with the same simulation, keeps a history and reconciles when owner states
 * acknowledge its input; other clients feed snapshots into an interpolator that Update samples. An
 * epoch byte, bumped on teleport and ownership change, lets both sides discard input and state
 * from before the jump, and static fields hold per-process statistics, the owner-to-motor index
 * and hitch detection shared by all motors.
 */
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Core.Movement;
using QuasaVik.Core.Security;
using QuasaVik.Gameplay.Bots;
using QuasaVik.Gameplay.Match;
using QuasaVik.Networking;
using QuasaVik.Networking.Security;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Player
{
    // PlayerMotor drives avatar movement under server authority with client prediction and
    // reconciliation: the owning client predicts from its input, the server validates and
    // simulates, and other clients interpolate the snapshots the server sends.

    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    [RequireComponent(typeof(CharacterController))]
    [RequireComponent(typeof(PlayerAvatar))]
    public sealed class PlayerMotor : NetworkBehaviour
    {
        /// <summary>
        /// When this or its settings object is null, the Settings property builds a fresh
        /// MotorSettings instead.
        /// </summary>
        [SerializeField, Tooltip("Motor tuning; built-in defaults when unassigned.")]
        private MotorConfig motorConfig;
        [SerializeField, Tooltip("Combat tuning for fall damage and the knockback record grace; built-in defaults when unassigned.")]
        private CombatConfig combatConfig;
        /// <summary>
        /// Update moves this transform in world space for predicted and host-owned rendering, and
        /// puts it back at local zero otherwise.
        /// </summary>
        [SerializeField, Tooltip("Rendered child (PlayerHierarchy.Visual). Defaults to the child of that name.")]
        private Transform visual;

        private CharacterController m_Controller;
        private PlayerAvatar m_Avatar;
        private PlayerVitals m_Vitals;
        /// <summary>
        /// Built lazily by the Settings property as a validated clone, so Validate runs on a
        /// private copy rather than on the assigned asset's settings object.
        /// </summary>
        private MotorSettings m_Settings;
        private CombatSettings m_CombatSettings;
        private CharacterControllerMotorWorld m_World;
        private NetworkTickSystem m_TickSystem;
        private IMotorContextSource m_ContextSource;
        private IServerBotMotorSource m_ServerBotSource;
        /// <summary>
        /// Holds authoritative state on the server, predicted state on the owning client, and the
        /// last sampled snapshot pose on remote clients.
        /// </summary>
        private MotorState m_State;
        /// <summary>
        /// The server starts at 1 and BumpEpoch never produces 0, so a client reset to 0 never
        /// matches the epoch of the first owner state it receives.
        /// </summary>
        private byte m_Epoch;
        /// <summary>
        /// Used until OnNetworkSpawn replaces it with the configured rate; m_TickDelta is kept as
        /// its reciprocal.
        /// </summary>
        private int m_TickRate = 128;
        private float m_TickDelta = 1f / 128f;
        /// <summary>
        /// Motor states before and after the latest locally simulated tick; InterpolateTickStates
        /// blends between them by the fraction of the current tick that has elapsed.
        /// </summary>
        private MotorState m_RenderFrom;
        private MotorState m_RenderTo;
        private MotorRenderState m_RenderState;
        /// <summary>
        /// True while the Visual child has been placed in world space, so ResetVisual only rewrites
        /// the local pose when something moved it.
        /// </summary>
        private bool m_VisualDetached;
        private bool m_ControllerWasEnabled;
        private SnapshotInterpolator m_Interpolator;
        private MotorHistory m_History;
        private MotorErrorSmoother m_Smoother;
        private MotorCorrectionStats m_CorrectionStats;
        /// <summary>
        /// A negative value means no correction statistics window is open; the next log check opens
        /// one.
        /// </summary>
        private double m_CorrectionStatsStart = -1.0;
        /// <summary>
        /// Counts locally predicted ticks; each history entry is stamped with this value.
        /// </summary>
        private uint m_PredictionTick;
        private bool m_IsPredicting;
        private bool m_HasOwnerState;
        /// <summary>
        /// Server tick of the newest accepted owner state, used to drop reordered or repeated owner
        /// states.
        /// </summary>
        private uint m_LastOwnerStateServerTick;
        /// <summary>
        /// Last AckTick that was reconciled; a state whose ack is not newer is ignored, so one
        /// acknowledgement is never reconciled twice.
        /// </summary>
        private uint m_LastReconciledAck;
        private bool m_HasReconciledAck;
        /// <summary>
        /// ImpulseSeq from the last reconciled owner state; a change is passed to the reconciler as
        /// a fresh impulse.
        /// </summary>
        private byte m_LastImpulseSeq;
        private const float ObserverPruneIntervalSeconds = 1f;
        private const int SendTargetsInitialCapacity = 16;
        /// <summary>
        /// Per-client record of what this motor last sent to each observer; entries for
        /// disconnected clients are removed by PruneObserverSends.
        /// </summary>
        private readonly Dictionary<ulong, ObserverSend> m_Observers = new Dictionary<ulong, ObserverSend>();
        /// <summary>
        /// Shared scratch for keys to remove, because a Dictionary cannot be modified while its
        /// Keys are being enumerated.
        /// </summary>
        private static readonly List<ulong> s_PruneScratch = new List<ulong>();

        /// <summary>
        /// Persistent native lists reused every tick as RPC group targets; created on server spawn
        /// and disposed in ServerOnDespawn.
        /// </summary>
        private NativeList<ulong> m_SnapshotTargets;
        private NativeList<ulong> m_MarkerTargets;
        private NativeList<ulong> m_AnchorTargets;
        /// <summary>
        /// Makes the next snapshot tick send to every visible observer regardless of interval; set
        /// whenever observer records are reset.
        /// </summary>
        private bool m_ForceSnapshot;
        /// <summary>
        /// The snapshot built on the previous snapshot tick, sent or not; sent as an anchor to
        /// observers whose last snapshot still equals it.
        /// </summary>
        private MotorSnapshot m_SnapshotAnchor;
        private bool m_HasSnapshotAnchor;
        /// <summary>
        /// Highest tick any snapshot group was sent with, so a teleport snapshot can be stamped
        /// after it.
        /// </summary>
        private uint m_LastSnapshotTick;
        private bool m_HasLastSnapshotTick;

        /// <summary>
        /// Tick of the newest snapshot accepted on a remote client; equal or older ticks are
        /// counted stale and dropped.
        /// </summary>
        private uint m_LastRemoteTick;
        private bool m_HasRemoteTick;
        /// <summary>
        /// Counters shared by every remote motor in the process, logged and cleared once per
        /// statistics period.
        /// </summary>
        private static RemoteStatistics s_RemoteStats;
        private static double s_RemoteStatsStart = -1.0;

        private const float RejectLogIntervalSeconds = 1f;
        private const string MotorLengthDetail = "channel=MotorInput reason=length";
        private const float HitchFrameSeconds = 0.25f;
        private const float HitchSeconds = 0.05f;

        /// <summary>
        /// Number of server-registered motors; the intent handler stays registered while this is
        /// above zero.
        /// </summary>
        private static int s_ServerMotorCount;
        private static NetworkManager s_ServerManager;
        /// <summary>
        /// Process-wide hitch detection: the last tick examined, the frame it ran in, how many
        /// ticks that frame has run, and the tick until which a hitch stays in effect.
        /// </summary>
        private static bool s_HasHitchTick;
        private static uint s_HitchTick;
        private static int s_HitchFrame = -1;
        private static int s_TicksThisFrame;
        private static bool s_HasHitch;
        private static uint s_HitchUntilTick;
        /// <summary>
        /// Routes incoming motor input by sender client id to the motor that client owns; motors
        /// owned by the server's own client id are never indexed.
        /// </summary>
        private static readonly Dictionary<ulong, PlayerMotor> s_ServerByOwner = new Dictionary<ulong, PlayerMotor>();
        /// <summary>
        /// A single cached delegate, so Register and Unregister receive the same instance.
        /// </summary>
        private static readonly IntentHandler s_MotorIntentHandler = OnMotorIntent;
        /// <summary>
        /// Scratch list the auditor fills; cleared before and after each evaluation.
        /// </summary>
        private static readonly List<ViolationRecord> s_AuditRecords = new List<ViolationRecord>(8);
        /// <summary>
        /// Guard instance and its cumulative dropped count at the last read, used to turn the
        /// running total into a per-period delta.
        /// </summary>
        private static IntentGuard s_RateDroppedGuard;
        private static long s_RateDroppedMark;
        private static double s_ServerStatsStart = -1.0;
        private static ServerStatistics s_ServerStats;
        private static readonly List<PlayerMotor> s_Motors = new List<PlayerMotor>();

        /// <summary>
        /// Movement totals across all server motors for the current match phase; logged and cleared
        /// when the phase changes.
        /// </summary>
        private static byte s_MovedPhase;
        private static bool s_HasMovedPhase;
        private static float s_PhasePlanarMoved;
        private static float s_PhaseVerticalMoved;
        private static float s_PhaseMaxPlanarMoved;

        /// <summary>
        /// Server-only input buffer; null on clients and before server spawn, which the server
        /// paths check.
        /// </summary>
        private ServerInputBuffer m_Buffer;
        private MotorInputAuditor m_Auditor;
        /// <summary>
        /// Reusable list that the buffer dequeues each tick's inputs into, with initial capacity
        /// equal to the burst step count.
        /// </summary>
        private List<MotorBufferedInput> m_Dequeued;
        /// <summary>
        /// A tick that dequeues at least this many inputs is counted as a burst tick for auditing.
        /// </summary>
        private int m_BurstSteps;
        /// <summary>
        /// Sum of impulses queued since the last server step, clamped to maxImpulseSpeed; consumed
        /// by the next step.
        /// </summary>
        private Vector3 m_PendingImpulse;
        private bool m_HasPendingImpulse;
        /// <summary>
        /// Incremented for each applied impulse, sent with owner states, and reset to 0 on every
        /// epoch bump; as a byte it wraps after 255.
        /// </summary>
        private byte m_ImpulseSeq;
        /// <summary>
        /// Planar distance budget added by applied impulses; it widens the per-step distance limit
        /// in ServerStep and is decayed after every step.
        /// </summary>
        private float m_ImpulseAllowance;
        private ImpulseReachTracker m_UnseenImpulse;
        private bool m_ServerRegistered;
        private bool m_HasOwnerIndex;
        private ulong m_IndexedOwner;
        /// <summary>
        /// Server tick of the last epoch bump; batches arriving within the epoch grace after it are
        /// enqueued with race absorption.
        /// </summary>
        private uint m_EpochBumpTick;
        private uint m_LastOwnerStateTick;
        /// <summary>
        /// Ticks since the last owner state; reaching the keepalive interval forces another send
        /// even when nothing advanced.
        /// </summary>
        private int m_TicksSinceOwnerState;
        private bool m_ForceOwnerState;
        /// <summary>
        /// Freeze flag from the previous remote-owner tick, used to detect the change from frozen
        /// to moving.
        /// </summary>
        private bool m_WasFrozen;
        private bool m_LogUnfreeze;
        private bool m_UnfreezeLogged;
        /// <summary>
        /// Buffer counters summed over the current audit window, kept alongside the tick and burst
        /// counts; all three are cleared by ResetAuditWindow.
        /// </summary>
        private MotorInputBufferStats m_AuditStats;
        private int m_AuditTicks;
        private int m_AuditBurstTicks;
        /// <summary>
        /// Unscaled time before which further rejected-step warnings are suppressed, giving at most
        /// one warning per second per motor.
        /// </summary>
        private float m_NextRejectLogTime;

        private const string LogCategory = "Motor";
        /// <summary>
        /// Seconds of snapshots the remote interpolator is sized to hold.
        /// </summary>
        private const float SnapshotBufferSeconds = 2f;

        public MotorSettings Settings
        {
            get
            {
                // Built once on first access; after that the clone is returned, so later edits to
                // the asset's settings do not reach this instance.
                if (m_Settings == null)
                {
                    MotorSettings source = motorConfig != null && motorConfig.settings != null ? motorConfig.settings : new MotorSettings();
                    m_Settings = source.Clone();
                    m_Settings.Validate();
                }

                return m_Settings;
            }
        }

        public MotorState State => m_State;

        public byte Epoch => m_Epoch;

        public int TickRate => m_TickRate;

        public bool IsPredicting => m_IsPredicting;

        public MotorRenderState RenderState => m_RenderState;

        public Vector3 RenderPosition => m_RenderState.Position;

        public float RenderYaw => m_RenderState.Yaw;

        public Quaternion RenderRotation => Quaternion.Euler(0f, RenderYaw, 0f);

        public Transform Visual => visual;

        public bool ServerUseHeld { get; private set; }

        /// <summary>
        /// Invoked after each non-idle server step, rejected steps included, with the Use button
        /// state and the step's delta time.
        /// </summary>
        public System.Action<bool, float> ServerCommandSimulated { get; set; }

        public bool ServerSprinting => m_State.Sprinting;

        /// <summary>
        /// Copied into snapshots and into the server-side render state every tick.
        /// </summary>
        public byte ServerActionByte { get; set; }

        /// <summary>
        /// Raised from ServerAfterTick after each server tick that simulated, before snapshots are
        /// built.
        /// </summary>
        public event System.Action ServerTickCompleted;

        public byte ServerImpulseSeq => m_ImpulseSeq;

        public MotorCorrectionStats CorrectionStats
        {
            get
            {
                // Returned only on an owning client that is not the server; hosts, dedicated
                // servers and remote clients get null.
                if (!IsSpawned || !IsOwner || IsServer)
                {
                    return null;
                }

                return m_CorrectionStats;
            }
        }

        private CombatSettings Combat
        {
            get
            {
                // Built once like Settings: a validated clone of the assigned combat settings or
                // of fresh defaults.
                if (m_CombatSettings == null)
                {
                    CombatSettings source = combatConfig != null && combatConfig.settings != null
                        ? combatConfig.settings
                        : new CombatSettings();
                    m_CombatSettings = source.Clone();
                    m_CombatSettings.Validate();
                }

                return m_CombatSettings;
            }
        }


        /// <summary>
        /// False while the avatar is dead, while the controller is missing or disabled, or while
        /// the object is inactive. Every tick path then skips simulation, and the server paths also
        /// drop queued impulses.
        /// </summary>
        private bool CanSimulate => m_Avatar != null && m_Avatar.IsAlive.Value && m_Controller != null
                                    && m_Controller.enabled && gameObject.activeInHierarchy;

        /// <summary>
        /// A period of zero or less turns off the correction, remote and server statistics logs.
        /// </summary>
        private static float StatsPeriodSeconds => LaunchArguments.Current.NetStatsSeconds;

        /// <summary>
        /// Returns a client to the non-predicting state, so OwnerStateRpc adopts the next owner
        /// state as is. The owner objects are created and the statistics restarted only while this
        /// client owns the object.
        /// </summary>
        private void ResetClientPrediction()
        {
            m_IsPredicting = false;
            m_HasOwnerState = false;
            m_LastOwnerStateServerTick = 0;
            m_HasReconciledAck = false;
            m_LastReconciledAck = 0;
            m_LastImpulseSeq = 0;
            m_Epoch = 0;
            m_HasRemoteTick = false;
            m_LastRemoteTick = 0;
            m_Interpolator?.Clear();
            if (IsSpawned && IsOwner)
            {
                EnsureOwnerObjects();
                m_CorrectionStatsStart = -1.0;
                m_CorrectionStats.Reset();
            }

            m_History?.Clear();
            m_Smoother?.Reset();
            // Seeds the state from the transform, so rendering stays where the avatar stands until
            // the first owner state arrives.
            m_State = MotorState.At(transform.position,
                MotorQuantization.NormalizeYaw(transform.eulerAngles.y));
            ResetRenderPair();
        }

        /// <summary>
        /// Creates the owner-only history, smoother and statistics once. OwnerStateRpc also calls
        /// it, so that path never meets a null history, smoother or statistics object.
        /// </summary>
        private void EnsureOwnerObjects()
        {
            if (m_History == null)
            {
                // History length comes from settings at the current tick rate, so OnNetworkSpawn
                // must have set the rate before the first call.
                m_History = new MotorHistory(Settings.OwnerHistoryTicks(m_TickRate));
            }

            if (m_Smoother == null)
            {
                MotorSettings config = Settings;
                m_Smoother = new MotorErrorSmoother(config.errorSmoothingHalfLife,
                    config.errorSnapDistance, config.knockbackBlendHalfLife,
                    2f * config.errorSnapDistance);
            }

            if (m_CorrectionStats == null)
            {
                m_CorrectionStats = new MotorCorrectionStats();
            }
        }

        /// <summary>
        /// Runs one predicted tick on the owning client: read and sanitize local input, step the
        /// shared simulation, record the step in history, then send recent history to the server.
        /// Nothing runs until AdoptOwnerState has set m_IsPredicting.
        /// </summary>
        private void OwnerTick()
        {
            if (!m_IsPredicting || !CanSimulate)
            {
                return;
            }

            MotorSettings settings = Settings;
            MotorStepContext context = BuildContext();
            MotorInput input = ReadLocalInput();
            // A freeze still advances the tick and history, but with the frozen form of the input,
            // the same treatment the server's bot and host paths apply.
            if (context.Frozen)
            {
                input = input.Frozen();
            }

            // Runs the input through the command form and back, as the bot and host paths also do,
            // so the stepped input has the command-form values.
            input = MotorInputCommand.FromInput(ref input).ToInput();
            m_PredictionTick++;
            // Capturing state before and after the step gives Update this tick's pair to blend
            // between.
            m_RenderFrom = m_State;
            MotorSimulation.Step(ref m_State, in input, ref context, settings, m_World);
            m_RenderTo = m_State;

            ref MotorHistory history = ref m_History;
            MotorHistoryEntry entry = new MotorHistoryEntry(m_PredictionTick, ref input, ref context, ref m_State);
            history.Add(ref entry);
            ApplyStateToTransform();

            // Built from the newest history entries under the configured redundancy, and tagged
            // with the current epoch so the server buffer can count batches from another epoch as
            // wrong.
            MotorInputBatch batch = MotorInputBatch.FromHistory(m_Epoch, m_History, settings.inputRedundancy);
            int sends = 1;
            bool alreadySent = false;
            for (int i = 0; i < sends; i++)
            {
                if (!alreadySent)
                {
                    SendInputBatch(in batch);
                }
            }

            m_CorrectionStats.RecordTick();
            MaybeLogCorrectionStatistics();
        }

        /// <summary>
        /// Goes through the intent channel rather than an RPC; on the server OnMotorIntent reads it
        /// and looks the sender up in s_ServerByOwner.
        /// </summary>
        private static void SendInputBatch(in MotorInputBatch b)
        {
            IntentSender.SendSerializable(IntentChannel.MotorInput, in b);
        }

        /// <summary>
        /// Unreliable, invokable only by the server, and sent by SendOwnerState to the single
        /// owning client.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams, Delivery = RpcDelivery.Unreliable, InvokePermission = RpcInvokePermission.Server)]
        private void OwnerStateRpc(MotorOwnerState state, RpcParams rpcParams = default)
        {
            if (IsServer || !IsSpawned || !IsOwner)
            {
                return;
            }

            // Only states sent by the server, with finite values and a tick not far ahead of local
            // server time, are used.
            if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId || !state.IsFinite
                || IsTickFarAhead(state.ServerTick))
            {
                return;
            }

            EnsureOwnerObjects();
            // Reordered or repeated states are dropped by server tick before they can change the
            // epoch or trigger a reconcile.
            if (m_HasOwnerState && !MotorHistory.IsAfter(state.ServerTick, m_LastOwnerStateServerTick))
            {
                return;
            }

            m_HasOwnerState = true;
            m_LastOwnerStateServerTick = state.ServerTick;

            // Before prediction starts, or after the server bumped its epoch on a teleport or
            // ownership change, the local history no longer matches, so the state is adopted
            // instead of reconciled.
            if (!m_IsPredicting || state.Epoch != m_Epoch)
            {
                AdoptOwnerState(in state);
                return;
            }

            // Without an ack the server has processed none of this client's input, so there is
            // nothing to reconcile against.
            if (!state.HasAck)
            {
                return;
            }

            // The signed difference keeps the comparison right across uint wraparound: last
            // 4294967295 and ack 2 give 3, which counts as newer.
            if (m_HasReconciledAck && (int)(state.AckTick - m_LastReconciledAck) <= 0)
            {
                return;
            }

            m_HasReconciledAck = true;
            m_LastReconciledAck = state.AckTick;
            // ImpulseSeq only changes when the server applies an impulse, so a changed value tells
            // the reconciler a server impulse happened since the last reconcile.
            bool freshImpulse = state.ImpulseSeq != m_LastImpulseSeq;
            m_LastImpulseSeq = state.ImpulseSeq;
            MotorState previous = m_State;
            ref MotorHistory history = ref m_History;
            MotorState authoritative = state.ToState();
            // Reconcile receives the history, the acknowledged tick, the server state and the
            // current prediction; the result flags say whether and how the prediction changed.
            MotorReconcileResult result = MotorReconciler.Reconcile(history, state.AckTick,
                ref authoritative, ref m_State, Settings, m_World, freshImpulse);
            m_CorrectionStats.RecordReconcile(ref result);
            // On any change the predicted position jumps; the jump is handed to the smoother, with
            // knockback passed through its own method rather than as an ordinary correction.
            if (result.Corrected || result.Snapped || result.Knockback)
            {
                m_State = result.State;
                Vector3 delta = m_State.Position - previous.Position;
                if (result.Knockback)
                {
                    m_Smoother.AddKnockback(previous.Position, m_State.Position);
                }
                else
                {
                    m_Smoother.AddCorrection(previous.Position, m_State.Position);
                }

                // Shifting the render pair by the same delta keeps InterpolateTickStates inside
                // the corrected frame, so the only visual offset left is the smoother's.
                m_RenderFrom.Position += delta;
                m_RenderTo = m_State;
            }

            ApplyStateToTransform();
        }

        /// <summary>
        /// Takes a server state wholesale: history and smoother are discarded, ack tracking
        /// restarts, and the render pair collapses onto the new state so nothing interpolates
        /// across the jump. The adoption is recorded as a snap in correction statistics.
        /// </summary>
        private void AdoptOwnerState(in MotorOwnerState state)
        {
            m_Epoch = state.Epoch;
            m_State = state.ToState();
            m_History.Clear();
            m_Smoother.Reset();
            m_HasReconciledAck = false;
            m_LastReconciledAck = 0;
            m_LastImpulseSeq = state.ImpulseSeq;
            ApplyStateToTransform();
            ResetRenderPair();
            m_IsPredicting = true;
            MotorReconcileResult snapped = new MotorReconcileResult
            {
                Snapped = true,
                State = m_State,
            };
            m_CorrectionStats.RecordReconcile(ref snapped);
        }

        /// <summary>
        /// The first call, or a clock that went backwards, only opens the window. A log line is
        /// written once the period has elapsed and any ticks were counted: with period 5 s and
        /// start 10.0, a call at 15.1 logs 5.1 s and restarts.
        /// </summary>
        private void MaybeLogCorrectionStatistics()
        {
            float period = StatsPeriodSeconds;
            if (period <= 0f)
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            if (m_CorrectionStatsStart < 0.0 || now < m_CorrectionStatsStart)
            {
                m_CorrectionStatsStart = now;
                return;
            }

            double elapsed = now - m_CorrectionStatsStart;
            if (elapsed < period)
            {
                return;
            }

            if (m_CorrectionStats.Ticks > 0)
            {
                GqLog.Info(LogCategory, m_CorrectionStats.Format((float)elapsed));
            }

            m_CorrectionStats.Reset();
            m_CorrectionStatsStart = now;
        }

        /// <summary>
        /// Persistent native lists outlive the frame and must be disposed explicitly, which
        /// DisposeSendTargets does on despawn and destroy.
        /// </summary>
        private void CreateSendTargets()
        {
            if (!m_SnapshotTargets.IsCreated)
            {
                m_SnapshotTargets = new NativeList<ulong>(SendTargetsInitialCapacity, Allocator.Persistent);
            }

            if (!m_MarkerTargets.IsCreated)
            {
                m_MarkerTargets = new NativeList<ulong>(SendTargetsInitialCapacity, Allocator.Persistent);
            }

            if (!m_AnchorTargets.IsCreated)
            {
                m_AnchorTargets = new NativeList<ulong>(SendTargetsInitialCapacity, Allocator.Persistent);
            }
        }

        private void DisposeSendTargets()
        {
            if (m_SnapshotTargets.IsCreated)
            {
                m_SnapshotTargets.Dispose();
            }

            if (m_MarkerTargets.IsCreated)
            {
                m_MarkerTargets.Dispose();
            }

            if (m_AnchorTargets.IsCreated)
            {
                m_AnchorTargets.Dispose();
            }
        }

        /// <summary>
        /// Forgets every observer, so the next snapshot tick treats each visible client as never
        /// sent and sends to all of them.
        /// </summary>
        private void ResetObserverSends()
        {
            m_Observers.Clear();
            m_ForceSnapshot = true;
            m_HasSnapshotAnchor = false;
            m_HasLastSnapshotTick = false;
            m_LastSnapshotTick = 0;
        }

        /// <summary>
        /// Adds the hit count and action byte to the motion state, so remote clients receive them
        /// with the pose.
        /// </summary>
        private MotorSnapshot BuildSnapshot(uint tick)
        {
            MotorSnapshot snapshot = MotorSnapshot.From(ref m_State, tick, m_Epoch);
            snapshot.HitCount = m_Vitals != null ? m_Vitals.ServerHitCount : (byte)0;
            snapshot.Action = ServerActionByte;
            return snapshot;
        }

        /// <summary>
        /// The owner gets owner states instead and the server does not interpolate, so both are
        /// excluded, along with clients that cannot see the object.
        /// </summary>
        private bool IsSnapshotCandidate(ulong clientId)
        {
            return clientId != OwnerClientId
                   && clientId != NetworkManager.ServerClientId
                   && NetworkObject.IsNetworkVisibleTo(clientId);
        }

        /// <summary>
        /// For each observer, decides whether this tick sends a full snapshot, a hidden marker or
        /// nothing, then sends each group with one RPC. Runs at the end of every server tick that
        /// simulated.
        /// </summary>
        private void ServerSnapshotTick(uint tick)
        {
            PruneObserverSends(tick);
            if (!m_SnapshotTargets.IsCreated)
            {
                return;
            }

            MotorSettings settings = Settings;
            RelevanceSettings relevance = AvatarRelevance.ActiveSettings;
            MotorSnapshot current = BuildSnapshot(tick);
            // A forced send applies to this call only.
            bool forceAll = m_ForceSnapshot;
            m_ForceSnapshot = false;
            // Adding the object id staggers motors onto different ticks: with an interval of 4,
            // ids 10 and 11 fall due on ticks that are 2 and 1 modulo 4.
            ulong staggerTick = tick + NetworkObjectId;
            bool nearDue = staggerTick % (ulong)settings.RemoteSnapshotIntervalTicks(m_TickRate) == 0;
            bool farDue = staggerTick % (ulong)relevance.FarIntervalTicks(m_TickRate) == 0;
            uint keepalive = (uint)settings.RemoteKeepaliveTicks(m_TickRate);
            uint hiddenKeepalive = (uint)relevance.HiddenKeepaliveTicks(m_TickRate);

            m_SnapshotTargets.Clear();
            m_MarkerTargets.Clear();
            m_AnchorTargets.Clear();
            IReadOnlyList<ulong> clients = NetworkManager.ConnectedClientsIds;
            for (int i = 0; i < clients.Count; i++)
            {
                ulong clientId = clients[i];
                if (!IsSnapshotCandidate(clientId))
                {
                    continue;
                }

                m_Observers.TryGetValue(clientId, out ObserverSend observer);
                // At most one send per observer per tick: a tick not after the last one sent to
                // that client is skipped, which also covers ticks a teleport snapshot was pushed
                // ahead to.
                if (observer.HasSent && !MotorHistory.IsAfter(tick, observer.LastSentTick))
                {
                    continue;
                }

                RelevanceTier tier = AvatarRelevance.TierFor(clientId, m_Avatar);
                // Hidden observers get only a small marker, sent when they enter the hidden tier
                // and then once per hidden keepalive interval.
                if (tier == RelevanceTier.Hidden)
                {
                    if (!observer.HasSent || observer.LastTier != RelevanceTier.Hidden
                                          || tick - observer.LastHiddenTick >= hiddenKeepalive)
                    {
                        m_MarkerTargets.Add(clientId);
                        observer.LastHiddenTick = tick;
                        observer.LastSentTick = tick;
                        observer.HasSent = true;
                    }
                }
                else
                {
                    // A first send, a forced send or a return from hidden goes out at once,
                    // whatever the interval.
                    bool send = forceAll || !observer.HasSent || observer.LastTier == RelevanceTier.Hidden;
                    if (!send)
                    {
                        // Near and far tiers have separate intervals; a due observer only gets a
                        // snapshot if something changed or the keepalive interval ran out.
                        bool due = tier == RelevanceTier.Near ? nearDue : farDue;
                        if (due)
                        {
                            bool differs = current.DiffersFrom(in observer.LastSent);
                            send = differs || tick - observer.LastSentTick >= keepalive;
                            // When the avatar changes after this observer last saw it, the
                            // previous tick's snapshot also goes to it if it still equals what the
                            // observer last got. The receiver then has the unchanged pose at a
                            // recent tick before the new one, instead of only a pose from an older
                            // tick.
                            if (differs && m_HasSnapshotAnchor
                                        && MotorHistory.IsAfter(m_SnapshotAnchor.ServerTick, observer.LastSentTick)
                                        && m_SnapshotAnchor.Epoch == current.Epoch
                                        && !m_SnapshotAnchor.DiffersFrom(in observer.LastSent))
                            {
                                m_AnchorTargets.Add(clientId);
                            }
                        }
                    }

                    if (send)
                    {
                        m_SnapshotTargets.Add(clientId);
                        observer.LastSent = current;
                        observer.LastSentTick = tick;
                        observer.HasSent = true;
                    }
                }

                // The tier is stored even when nothing was sent, so a later tick can see a move
                // out of hidden.
                observer.LastTier = tier;
                // ObserverSend is a struct, so the modified copy has to be written back.
                m_Observers[clientId] = observer;
            }

            // The anchor carries the earlier tick, so its group is sent before the current
            // snapshot.
            SendSnapshotGroup(m_AnchorTargets, in m_SnapshotAnchor);
            SendSnapshotGroup(m_SnapshotTargets, in current);
            if (m_MarkerTargets.Length > 0)
            {
                MotorSnapshot marker = MotorSnapshot.HiddenMarker(tick, m_Epoch);
                SendSnapshotGroup(m_MarkerTargets, in marker);
            }

            if (m_SnapshotTargets.Length > 0 || m_MarkerTargets.Length > 0)
            {
                NoteSnapshotTick(tick);
            }

            // Replaced on every call, sent or not, so the anchor is always the state built on the
            // previous snapshot tick.
            m_SnapshotAnchor = current;
            m_HasSnapshotAnchor = true;
        }

        /// <summary>
        /// Sends the teleported pose at once to every visible observer that is not hidden, ignoring
        /// intervals, and records it as their last send. If a snapshot already went out at this
        /// tick, the tick moves one past it so remote clients, which drop ticks not after their
        /// last, still accept it: last 700 and tick 700 give 701.
        /// </summary>
        private void ServerSendTeleportSnapshot(uint tick)
        {
            if (!m_SnapshotTargets.IsCreated)
            {
                return;
            }

            if (m_HasLastSnapshotTick && !MotorHistory.IsAfter(tick, m_LastSnapshotTick))
            {
                tick = m_LastSnapshotTick + 1;
            }

            MotorSnapshot snapshot = BuildSnapshot(tick);
            m_SnapshotTargets.Clear();
            IReadOnlyList<ulong> clients = NetworkManager.ConnectedClientsIds;
            for (int i = 0; i < clients.Count; i++)
            {
                ulong clientId = clients[i];
                if (!IsSnapshotCandidate(clientId))
                {
                    continue;
                }

                RelevanceTier tier = AvatarRelevance.TierFor(clientId, m_Avatar);
                // Hidden observers are left as they are and keep their marker schedule.
                if (tier == RelevanceTier.Hidden)
                {
                    continue;
                }

                m_Observers.TryGetValue(clientId, out ObserverSend observer);
                observer.LastTier = tier;
                observer.LastSent = snapshot;
                observer.LastSentTick = tick;
                observer.HasSent = true;
                m_Observers[clientId] = observer;
                m_SnapshotTargets.Add(clientId);
            }

            if (m_SnapshotTargets.Length > 0)
            {
                SendSnapshotGroup(m_SnapshotTargets, in snapshot);
                NoteSnapshotTick(tick);
            }
        }

        /// <summary>
        /// Keeps the highest tick sent; it never moves backwards.
        /// </summary>
        private void NoteSnapshotTick(uint tick)
        {
            if (!m_HasLastSnapshotTick || MotorHistory.IsAfter(tick, m_LastSnapshotTick))
            {
                m_LastSnapshotTick = tick;
                m_HasLastSnapshotTick = true;
            }
        }

        /// <summary>
        /// RpcTarget.Group with Temp use builds a target from the native list for this one call; an
        /// empty group sends nothing.
        /// </summary>
        private void SendSnapshotGroup(NativeList<ulong> targets, in MotorSnapshot snapshot)
        {
            if (targets.Length == 0)
            {
                return;
            }

            RemoteSnapshotRpc(snapshot, RpcTarget.Group(targets, RpcTargetUse.Temp));
        }

        /// <summary>
        /// Runs only on ticks that are multiples of the prune interval in ticks, and drops records
        /// of clients that are no longer connected.
        /// </summary>
        private void PruneObserverSends(uint tick)
        {
            if (tick % (uint)TickMath.Ticks(ObserverPruneIntervalSeconds, m_TickRate) != 0
                || m_Observers.Count == 0)
            {
                return;
            }

            s_PruneScratch.Clear();
            foreach (ulong observer in m_Observers.Keys)
            {
                if (!NetworkManager.ConnectedClients.ContainsKey(observer))
                {
                    s_PruneScratch.Add(observer);
                }
            }

            for (int i = 0; i < s_PruneScratch.Count; i++)
            {
                m_Observers.Remove(s_PruneScratch[i]);
            }

            s_PruneScratch.Clear();
        }

        /// <summary>
        /// Handled by remote clients only; the owner and the server ignore it because they simulate
        /// instead of interpolating.
        /// </summary>
        [Rpc(SendTo.SpecifiedInParams, Delivery = RpcDelivery.Unreliable, InvokePermission = RpcInvokePermission.Server)]
        private void RemoteSnapshotRpc(MotorSnapshot snapshot, RpcParams rpcParams = default)
        {
            if (IsServer || IsOwner || m_Interpolator == null)
            {
                return;
            }

            // Each rejected snapshot is counted by cause. Requiring a tick after the newest
            // accepted one stops reordered unreliable packets from moving the avatar backwards.
            if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId)
            {
                s_RemoteStats.Forged++;
                return;
            }

            if (!snapshot.IsFinite || IsTickFarAhead(snapshot.ServerTick))
            {
                s_RemoteStats.Invalid++;
                return;
            }

            if (m_HasRemoteTick && !MotorHistory.IsAfter(snapshot.ServerTick, m_LastRemoteTick))
            {
                s_RemoteStats.Stale++;
                return;
            }

            m_LastRemoteTick = snapshot.ServerTick;
            m_HasRemoteTick = true;
            // A hidden marker empties the interpolator, so when the avatar shows again
            // interpolation starts from fresh snapshots rather than from where it was hidden.
            if (snapshot.IsHiddenMarker)
            {
                m_Interpolator.Clear();
                m_Avatar.SetRemoteHidden(true);
                s_RemoteStats.Hidden++;
                return;
            }

            m_Avatar.SetRemoteHidden(false);
            m_Interpolator.Add(in snapshot);
            s_RemoteStats.Received++;
        }

        private bool IsTickFarAhead(uint serverTick)
        {
            return IsTickFarAhead(serverTick, NetworkManager.ServerTime.Tick, (int)NetworkManager.NetworkConfig.TickRate,
                Time.unscaledDeltaTime);
        }

        /// <summary>
        /// A tick counts as far ahead when it exceeds local server time by more than two seconds of
        /// ticks plus the current frame time in ticks. At 128 Hz with a 16 ms frame: 256 +
        /// ceil(2.048) = 259. Frame time counts as 0 when NaN or negative and is capped at
        /// MaxStallSeconds, so a 60 s stall allows at most 256 + 7680 ticks.
        /// </summary>
        internal static bool IsTickFarAhead(uint serverTick, int localServerTick, int tickRate, float frameDeltaSeconds)
        {
            tickRate = Mathf.Max(1, tickRate);
            float delta = frameDeltaSeconds;
            if (float.IsNaN(delta) || delta < 0f)
            {
                delta = 0f;
            }
            else if (delta > MaxStallSeconds)
            {
                delta = MaxStallSeconds;
            }

            int allowed = 2 * tickRate + Mathf.CeilToInt(delta * tickRate);
            return (int)serverTick - localServerTick > allowed;
        }

        private const float MaxStallSeconds = 60f;

        /// <summary>
        /// Per-observer send record; its default value means nothing has been sent yet, which
        /// TryGetValue yields for a new client.
        /// </summary>
        private struct ObserverSend
        {
            public RelevanceTier LastTier;
            public MotorSnapshot LastSent;
            public bool HasSent;
            public uint LastSentTick;
            public uint LastHiddenTick;
        }

        private struct RemoteStatistics
        {
            public int Received;
            public int Hidden;
            public int Forged;
            public int Invalid;
            public int Stale;
        }

        private static void MaybeLogRemoteStatistics()
        {
            float period = StatsPeriodSeconds;
            if (period <= 0f)
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            if (s_RemoteStatsStart < 0.0 || now < s_RemoteStatsStart)
            {
                s_RemoteStatsStart = now;
                s_RemoteStats = new RemoteStatistics();
                return;
            }

            double elapsed = now - s_RemoteStatsStart;
            if (elapsed < period)
            {
                return;
            }

            RemoteStatistics stats = s_RemoteStats;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Remote period={0:0.0}s received={1} hidden={2} forged={3} invalid={4} stale={5}",
                elapsed, stats.Received, stats.Hidden, stats.Forged, stats.Invalid, stats.Stale));
            s_RemoteStats = new RemoteStatistics();
            s_RemoteStatsStart = now;
        }

        private static void ResetRemoteStatistics()
        {
            s_RemoteStats = new RemoteStatistics();
            s_RemoteStatsStart = -1.0;
            s_PruneScratch.Clear();
        }

        /// <summary>
        /// Chosen each frame and each tick by CurrentRole; it selects both the tick path and the
        /// rendering path.
        /// </summary>
        private enum Role : byte
        {
            None,
            ServerRemoteOwner,
            ServerOwned,
            ServerBot,
            HostOwn,
            OwnerClient,
            Remote,
        }

        /// <summary>
        /// Caches sibling components and seeds the state and render pose from the transform, so
        /// RenderState is valid before spawn.
        /// </summary>
        private void Awake()
        {
            m_Controller = GetComponent<CharacterController>();
            m_Avatar = GetComponent<PlayerAvatar>();
            m_Vitals = GetComponent<PlayerVitals>();
            m_ContextSource = GetComponent<IMotorContextSource>();
            if (visual == null)
            {
                visual = transform.Find("Visual");
            }

            m_State = MotorState.At(transform.position, transform.eulerAngles.y);
            m_RenderFrom = m_State;
            m_RenderTo = m_State;
            m_RenderState = MotorRenderState.FromState(in m_State);
        }

        /// <summary>
        /// Runs at subsystem registration, before scenes load, and clears static lists and counters
        /// left from an earlier play session in the same domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_Motors.Clear();
            ResetServerStatistics();
            ResetRemoteStatistics();
        }

        /// <summary>
        /// Order matters: controller settings are applied before the motor world wraps the
        /// controller, the tick rate is set before anything sized by it, and the tick subscription
        /// comes last so no tick runs against half-built state.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            MotorSettings settings = Settings;
            ApplyControllerSettings(settings);
            m_World = new CharacterControllerMotorWorld(m_Controller, settings);
            m_TickRate = Mathf.Max(1, (int)NetworkManager.NetworkConfig.TickRate);
            m_TickDelta = 1f / m_TickRate;
            // Added to the shared list before collisions are set up, so avatars spawning later
            // pair with this controller too.
            if (!s_Motors.Contains(this))
            {
                s_Motors.Add(this);
            }

            IgnoreAvatarCollisions();
            m_ControllerWasEnabled = m_Controller.enabled;
            m_State = MotorState.At(transform.position,
                MotorQuantization.NormalizeYaw(transform.eulerAngles.y));
            ResetRenderPair();
            // Built on every peer, though only remote clients add snapshots to it.
            m_Interpolator = new SnapshotInterpolator(m_TickDelta,
                InterpolatorCapacity(settings, m_TickRate));
            m_ServerBotSource = GetComponent<IServerBotMotorSource>();
            if (IsServer)
            {
                ServerOnSpawn();
            }
            else
            {
                m_Epoch = 0;
                ResetClientPrediction();
            }

            m_TickSystem = NetworkManager.NetworkTickSystem;
            if (m_TickSystem != null)
            {
                m_TickSystem.Tick += OnNetworkTick;
            }
        }

        /// <summary>
        /// Despawn and destroy both run ServerOnDespawn; on a second call m_ServerRegistered is
        /// already false and the send lists are already disposed, so the motor count is not lowered
        /// twice.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            UnsubscribeTick();
            s_Motors.Remove(this);
            ServerOnDespawn();
            ResetVisual();
            m_IsPredicting = false;
            m_History?.Clear();
            m_Interpolator?.Clear();
        }

        public override void OnDestroy()
        {
            UnsubscribeTick();
            s_Motors.Remove(this);
            ServerOnDespawn();
            base.OnDestroy();
        }

        /// <summary>
        /// On a client, any ownership change drops prediction; it restarts from the next owner
        /// state.
        /// </summary>
        public override void OnGainedOwnership()
        {
            if (!IsServer)
            {
                ResetClientPrediction();
            }
        }

        public override void OnLostOwnership()
        {
            if (!IsServer)
            {
                ResetClientPrediction();
            }
        }

        /// <summary>
        /// On the server, reindexes the new owner for input routing and bumps the epoch, so batches
        /// tagged with the old epoch count as wrong epoch.
        /// </summary>
        protected override void OnOwnershipChanged(ulong previous, ulong current)
        {
            if (IsServer)
            {
                ServerOnOwnershipChanged(current);
            }
        }

        /// <summary>
        /// Server-side teleport: replaces the motion state but keeps JumpCount and clears queued
        /// impulses. The transform is moved with the controller disabled, because an enabled
        /// CharacterController overwrites direct transform moves; afterwards the ignored avatar
        /// collisions are set again and transforms are synced to physics.
        /// </summary>
        public void ServerTeleport(Vector3 position, Quaternion rotation)
        {
            if (!IsServer)
            {
                return;
            }

            float yaw = MotorQuantization.NormalizeYaw(rotation.eulerAngles.y);
            byte jumps = m_State.JumpCount;
            m_State = MotorState.At(position, yaw);
            m_State.JumpCount = jumps;
            DropImpulses();

            bool controllerWasActive = m_Controller != null && m_Controller.enabled;
            if (controllerWasActive)
            {
                m_Controller.enabled = false;
            }

            transform.SetPositionAndRotation(position, m_State.Rotation);
            if (controllerWasActive)
            {
                m_Controller.enabled = true;
                IgnoreAvatarCollisions();
            }

            Physics.SyncTransforms();
            ResetRenderPair();

            if (!IsSpawned || m_Buffer == null)
            {
                return;
            }

            // For a remote owner that has acknowledged input, the buffer reset gets a floor one
            // past the last processed tick, so 1200 gives 1201; host-owned motors and owners
            // without an ack get no floor.
            uint? floor = OwnerClientId != NetworkManager.ServerClientId && m_Buffer.HasAck
                ? m_Buffer.LastProcessedTick + 1
                : (uint?)null;
            // The bumped epoch plus an immediate owner state make the owning client adopt the new
            // position instead of reconciling against history from before the teleport.
            BumpEpoch(floor);
            uint tick = CurrentServerTick();
            SendOwnerState(tick);
            ServerSendTeleportSnapshot(tick);
        }

        /// <summary>
        /// Accumulates a knockback impulse for the next server step. Zero, NaN or infinite impulses
        /// are ignored, as are impulses during a freeze or with no active match. Sums are clamped
        /// in magnitude: (6,0,0) queued twice with maxImpulseSpeed 10 gives (10,0,0).
        /// </summary>
        public void ServerQueueImpulse(Vector3 impulse)
        {
            if (!IsServer || !IsSpawned || !CanSimulate)
            {
                return;
            }

            if (float.IsNaN(impulse.x) || float.IsNaN(impulse.y) || float.IsNaN(impulse.z)
                || float.IsInfinity(impulse.x) || float.IsInfinity(impulse.y) || float.IsInfinity(impulse.z)
                || impulse == Vector3.zero)
            {
                return;
            }

            MatchControllerBase match = MatchControllerBase.Active;
            if (match == null || match.IsMovementFrozen)
            {
                return;
            }

            m_PendingImpulse = Vector3.ClampMagnitude(m_PendingImpulse + impulse, Settings.maxImpulseSpeed);
            m_HasPendingImpulse = true;
        }

        internal float ServerUnseenImpulseReach(double now, float window)
        {
            return m_UnseenImpulse.Reach(now, window);
        }

        private void DropImpulses()
        {
            m_PendingImpulse = Vector3.zero;
            m_HasPendingImpulse = false;
            m_ImpulseAllowance = 0f;
            m_UnseenImpulse.Clear();
        }

        /// <summary>
        /// Moves the queued impulse into the step context. During a freeze the queue is still
        /// emptied, so the impulse is lost rather than delayed. An applied impulse raises the
        /// sequence and adds its planar magnitude to the allowance: (3, 5, 4) adds 5.
        /// </summary>
        private void TakePendingImpulse(ref MotorStepContext context)
        {
            Vector3 impulse = m_PendingImpulse;
            m_PendingImpulse = Vector3.zero;
            m_HasPendingImpulse = false;
            if (context.Frozen)
            {
                return;
            }

            context.Impulse = impulse;
            m_ImpulseSeq++;
            m_ImpulseAllowance += new Vector2(impulse.x, impulse.z).magnitude;
            // Uses server network time when a NetworkManager is present, otherwise unscaled local
            // time.
            double now = NetworkManager != null ? NetworkManager.ServerTime.Time : Time.unscaledTimeAsDouble;
            m_UnseenImpulse.Apply(now, impulse, Settings.gravity, Combat.knockbackRecordGraceSeconds);
        }

        private static void ResetServerStatistics()
        {
            s_ServerStats = new ServerStatistics();
            s_ServerStatsStart = -1.0;
            s_HasMovedPhase = false;
            s_PhasePlanarMoved = 0f;
            s_PhaseVerticalMoved = 0f;
            s_PhaseMaxPlanarMoved = 0f;
            s_ServerByOwner.Clear();
            s_AuditRecords.Clear();
            s_ServerMotorCount = 0;
            s_ServerManager = null;
            s_HasHitchTick = false;
            s_HitchTick = 0;
            s_HitchFrame = -1;
            s_TicksThisFrame = 0;
            s_HasHitch = false;
            s_HitchUntilTick = 0;
            s_RateDroppedGuard = null;
            s_RateDroppedMark = 0L;
        }

        /// <summary>
        /// Sets up the server side: input buffer, burst size, auditor and epoch 1, with an owner
        /// state and a full snapshot round forced. It then registers for input routing, indexes the
        /// owner and joins relevance.
        /// </summary>
        private void ServerOnSpawn()
        {
            MotorSettings settings = Settings;
            m_Buffer = ServerInputBuffer.FromSettings(settings, m_TickRate);
            m_BurstSteps = settings.InputBurstSteps(m_TickRate);
            m_Dequeued = new List<MotorBufferedInput>(m_BurstSteps);
            m_Auditor = new MotorInputAuditor(settings.audit, m_TickRate);
            m_ImpulseSeq = 0;
            DropImpulses();
            ServerUseHeld = false;
            m_Epoch = 1;
            m_Buffer.Reset(m_Epoch);
            m_Buffer.ResetStats();
            m_EpochBumpTick = CurrentServerTick();
            m_LastOwnerStateTick = 0;
            m_TicksSinceOwnerState = 0;
            m_ForceOwnerState = true;
            m_WasFrozen = false;
            m_LogUnfreeze = false;
            m_UnfreezeLogged = false;
            ResetAuditWindow();
            ResetObserverSends();
            CreateSendTargets();
            ApplyStateToTransform();
            ServerRegisterMotor();
            IndexOwner(OwnerClientId);
            AvatarRelevance.AddAvatar(m_Avatar);
        }

        /// <summary>
        /// When the last registered motor goes, the intent handler is unregistered and the
        /// relevance runtime state is flushed and cleared.
        /// </summary>
        private void ServerOnDespawn()
        {
            UnindexOwner();
            if (m_ServerRegistered)
            {
                m_ServerRegistered = false;
                AvatarRelevance.RemoveAvatar(m_Avatar);
                s_ServerMotorCount--;
                if (s_ServerMotorCount <= 0)
                {
                    s_ServerMotorCount = 0;
                    IntentRouter.Unregister(IntentChannel.MotorInput, s_MotorIntentHandler);
                    AvatarRelevance.FlushPendingWindow(NetworkManager.Singleton);
                    AvatarRelevance.ClearRuntime();
                }
            }

            m_Observers.Clear();
            DisposeSendTargets();
        }

        /// <summary>
        /// Moves the OnServerStopped subscription to the NetworkManager of the latest spawned
        /// motor, unsubscribing the previous one, so the static handler is attached to one manager
        /// at a time.
        /// </summary>
        private void ServerRegisterMotor()
        {
            IntentRouter.Register(IntentChannel.MotorInput, s_MotorIntentHandler);
            if (!m_ServerRegistered)
            {
                m_ServerRegistered = true;
                s_ServerMotorCount++;
            }

            NetworkManager manager = NetworkManager;
            if (manager != null && s_ServerManager != manager)
            {
                if (s_ServerManager != null)
                {
                    s_ServerManager.OnServerStopped -= OnServerStopped;
                }

                s_ServerManager = manager;
                manager.OnServerStopped += OnServerStopped;
            }
        }

        /// <summary>
        /// Clears the static routing and relevance state when the server stops, and detaches itself
        /// from that manager.
        /// </summary>
        private static void OnServerStopped(bool wasHost)
        {
            if (s_ServerManager != null)
            {
                s_ServerManager.OnServerStopped -= OnServerStopped;
                s_ServerManager = null;
            }

            AvatarRelevance.Reset();
            s_ServerByOwner.Clear();
        }

        /// <summary>
        /// Replaces any earlier index entry of this motor. The server's own client id is never
        /// indexed, so intents are only routed to motors owned by remote clients.
        /// </summary>
        private void IndexOwner(ulong owner)
        {
            UnindexOwner();
            if (owner == NetworkManager.ServerClientId)
            {
                return;
            }

            s_ServerByOwner[owner] = this;
            m_HasOwnerIndex = true;
            m_IndexedOwner = owner;
        }

        /// <summary>
        /// Removes the entry only if it still points at this motor, so a newer motor indexed under
        /// the same owner keeps its entry.
        /// </summary>
        private void UnindexOwner()
        {
            if (!m_HasOwnerIndex)
            {
                return;
            }

            m_HasOwnerIndex = false;
            if (s_ServerByOwner.TryGetValue(m_IndexedOwner, out PlayerMotor owner) && owner == this)
            {
                s_ServerByOwner.Remove(m_IndexedOwner);
            }
        }

        private void ServerOnOwnershipChanged(ulong current)
        {
            IndexOwner(current);
            BumpEpoch(null);
            m_Auditor?.Reset();
            ResetAuditWindow();
        }

        /// <summary>
        /// The epoch is a byte that skips 0: 255 wraps to 0 and becomes 1. The impulse sequence
        /// restarts, the buffer is reset to the new epoch, and the next owner-state check sends
        /// immediately.
        /// </summary>
        private void BumpEpoch(uint? floor)
        {
            m_Epoch++;
            if (m_Epoch == 0)
            {
                m_Epoch = 1;
            }

            m_ImpulseSeq = 0;
            DropImpulses();
            m_Buffer?.Reset(m_Epoch, floor);
            m_EpochBumpTick = CurrentServerTick();
            m_TicksSinceOwnerState = 0;
            m_ForceOwnerState = true;
        }

        /// <summary>
        /// Static receiver for every client's motor input. Malformed batches are reported to the
        /// guard, batches whose sender has no indexed spawned server motor count as foreign, and
        /// input for a dead avatar is dropped without being counted.
        /// </summary>
        private static void OnMotorIntent(ulong sender, FastBufferReader reader)
        {
            if (!MotorInputBatch.TryReadExact(reader, out MotorInputBatch batch))
            {
                IntentGuard.ReportIfActive(sender, ViolationKind.Malformed, 1, MotorLengthDetail);
                return;
            }

            if (!s_ServerByOwner.TryGetValue(sender, out PlayerMotor target)
                || target == null || !target.IsSpawned || target.m_Buffer == null)
            {
                s_ServerStats.Foreign++;
                return;
            }

            if (target.m_Avatar == null || !target.m_Avatar.IsAlive.Value)
            {
                return;
            }

            // Within the epoch grace after a bump, batches may still carry the old epoch: a bump
            // at tick 1000 with a grace of 16 absorbs through tick 1015.
            bool raceAbsorb = (int)(target.CurrentServerTick() - target.m_EpochBumpTick)
                              < target.Settings.audit.EpochGraceTicks(target.m_TickRate);
            target.m_Buffer.Enqueue(in batch, raceAbsorb);
        }

        /// <summary>
        /// Shared prelude of every server role: hitch tracking and the relevance update run before
        /// the motor steps.
        /// </summary>
        private void ServerBeginTick()
        {
            uint tick = CurrentServerTick();
            NoteServerTick(tick, m_TickRate);
            AvatarRelevance.UpdateIfNeeded(NetworkManager, tick);
        }

        /// <summary>
        /// Process-wide, so only the first motor to call in a tick counts that tick. A hitch is
        /// recorded when the frame took over 0.25 s, checked on the frame's first tick, or when one
        /// frame runs more ticks than TickMath gives for 0.05 s. The hitch lasts one relevance
        /// window of ticks past the tick it was found.
        /// </summary>
        private static void NoteServerTick(uint tick, int tickRate)
        {
            if (s_HasHitchTick && tick == s_HitchTick)
            {
                return;
            }

            s_HasHitchTick = true;
            s_HitchTick = tick;
            bool frameLong = false;
            int frame = Time.frameCount;
            if (frame != s_HitchFrame)
            {
                s_HitchFrame = frame;
                s_TicksThisFrame = 0;
                frameLong = Time.unscaledDeltaTime > HitchFrameSeconds;
            }

            s_TicksThisFrame++;
            if (frameLong || s_TicksThisFrame > TickMath.Ticks(HitchSeconds, tickRate))
            {
                s_HasHitch = true;
                s_HitchUntilTick = tick + (uint)AvatarRelevance.WindowTicksAt(tickRate);
            }
        }

        /// <summary>
        /// Reports a hitch until one further window has passed after the hitch end, so audit
        /// windows that cover it are flagged: an end of 1064 with a 64-tick window is reported
        /// through tick 1128. Signed differences keep this right across wraparound.
        /// </summary>
        private static bool IsServerHitch(uint tick, int tickRate)
        {
            if (!s_HasHitch)
            {
                return false;
            }

            if ((int)s_HitchUntilTick - ((int)tick - AvatarRelevance.WindowTicksAt(tickRate)) < 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// ServerTime.Tick is an int; negative values clamp to 0.
        /// </summary>
        private uint CurrentServerTick()
        {
            return (uint)Mathf.Max(0, NetworkManager.ServerTime.Tick);
        }

        /// <summary>
        /// Tick of a server motor owned by a remote client. It steps every input the buffer
        /// releases for this tick, then updates statistics and runs the audit on window boundaries.
        /// It sends the owner state when needed and finishes with snapshots.
        /// </summary>
        private void ServerTickRemoteOwner()
        {
            if (!CanSimulate || m_Buffer == null)
            {
                DropImpulses();
                return;
            }

            MotorStepContext context = BuildContext();
            // On the change from frozen to moving, the buffer's owed count is clamped to 1.
            if (m_WasFrozen && !context.Frozen)
            {
                m_Buffer.ClampOwed(1);
                m_LogUnfreeze = true;
            }
            m_WasFrozen = context.Frozen;

            m_Dequeued.Clear();
            int executed = m_Buffer.DequeueForTick(m_Dequeued);
            bool advanced = false;
            for (int i = 0; i < executed; i++)
            {
                MotorBufferedInput buffered = m_Dequeued[i];
                ServerStep(in buffered.Input, in context, false);
                advanced = true;
            }

            // Until the buffer has a start point, the server steps idle input so the avatar still
            // falls and settles; once input has started, a tick that releases no input does not
            // step.
            if (executed == 0 && !m_Buffer.HasStart)
            {
                MotorInput idle = MotorInput.Idle(m_State.Yaw);
                ServerStep(in idle, in context, true);
                advanced = true;
            }

            int dequeued = m_Buffer.LastDequeueCount;
            if (dequeued > s_ServerStats.MaxBurst)
            {
                s_ServerStats.MaxBurst = dequeued;
            }
            if (dequeued >= m_BurstSteps)
            {
                m_AuditBurstTicks++;
            }
            if (m_LogUnfreeze)
            {
                m_LogUnfreeze = false;
                // Logged once per server spawn, with the step and owed counts at that first
                // unfreeze.
                if (!m_UnfreezeLogged)
                {
                    m_UnfreezeLogged = true;
                    GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                        "Unfreeze client={0} steps={1} owed={2}",
                        OwnerClientId, dequeued, m_Buffer.Owed));
                }
            }
            CollectBufferStatistics();

            uint tick = CurrentServerTick();
            m_AuditTicks++;
            if (tick % (uint)AvatarRelevance.WindowTicksAt(m_TickRate) == 0)
            {
                ServerAudit(tick);
            }

            m_TicksSinceOwnerState++;
            // Owner states go out after any step, on a forced send, while no input has been
            // acknowledged, or once the keepalive interval has passed without one.
            if (advanced || m_ForceOwnerState || !m_Buffer.HasAck
                || m_TicksSinceOwnerState >= Settings.RemoteKeepaliveTicks(m_TickRate))
            {
                SendOwnerState(tick);
            }

            ServerAfterTick(tick);
        }

        /// <summary>
        /// Server-owned avatar with no input source: steps idle input every tick, counted as idle
        /// in statistics.
        /// </summary>
        private void ServerTickIdle()
        {
            if (!CanSimulate)
            {
                DropImpulses();
                return;
            }

            MotorInput idle = MotorInput.Idle(m_State.Yaw);
            MotorStepContext context = BuildContext();
            ServerStep(in idle, in context, true);
            ServerAfterTick(CurrentServerTick());
        }

        /// <summary>
        /// Bot input gets the same freeze and command-form handling as player input; without a bot
        /// source the step uses idle input and counts as idle.
        /// </summary>
        private void ServerTickBot()
        {
            if (!CanSimulate)
            {
                DropImpulses();
                return;
            }

            MotorStepContext context = BuildContext();
            MotorInput input = m_ServerBotSource != null
                ? m_ServerBotSource.ReadServerBotInput(m_TickDelta)
                : MotorInput.Idle(m_State.Yaw);
            if (context.Frozen)
            {
                input = input.Frozen();
            }
            input = MotorInputCommand.FromInput(ref input).ToInput();
            m_RenderFrom = m_State;
            ServerStep(in input, in context, m_ServerBotSource == null);
            m_RenderTo = m_State;
            ServerAfterTick(CurrentServerTick());
        }

        /// <summary>
        /// The host's own avatar reads local input and steps it on the server directly, capturing
        /// the render pair that Update interpolates.
        /// </summary>
        private void ServerTickHostOwn()
        {
            if (!CanSimulate)
            {
                DropImpulses();
                return;
            }

            MotorStepContext context = BuildContext();
            MotorInput input = ReadLocalInput();
            if (context.Frozen)
            {
                input = input.Frozen();
            }
            input = MotorInputCommand.FromInput(ref input).ToInput();
            m_RenderFrom = m_State;
            ServerStep(in input, in context, false);
            m_RenderTo = m_State;
            ServerAfterTick(CurrentServerTick());
        }

        /// <summary>
        /// Steps one input on the server and checks the result. Planar movement may not exceed the
        /// per-step maximum for this delta and impulse allowance, widened by any downward movement,
        /// and total movement may not exceed teleportDistance. A failing step is undone with
        /// velocity cleared; fall damage applies only to accepted steps that landed.
        /// </summary>
        private void ServerStep(in MotorInput input, in MotorStepContext context, bool idle)
        {
            MaybeLogPhaseMovement();
            MotorSettings settings = Settings;
            MotorStepContext effective = context;
            // The queued impulse goes into a copy of the context, so the caller's context keeps a
            // zero impulse.
            if (m_HasPendingImpulse)
            {
                TakePendingImpulse(ref effective);
            }

            MotorState before = m_State;
            MotorStepResult result = MotorSimulation.Step(ref m_State, in input, ref effective, settings, m_World);

            if (idle)
            {
                s_ServerStats.Idle++;
            }
            else
            {
                s_ServerStats.Steps++;
            }

            Vector3 delta = m_State.Position - before.Position;
            float planarDelta = new Vector2(delta.x, delta.z).magnitude;
            float totalDelta = delta.magnitude;
            float limit = MotorSimulation.MaxPlanarStepDistance(settings, effective.DeltaTime, m_ImpulseAllowance)
                          + Mathf.Max(0f, -delta.y);
            // For allowance decay, the step counts as grounded only if it began grounded and no
            // upward impulse was applied.
            bool groundedStep = before.Grounded && !(effective.Impulse.y > 0f);
            // Allowance tracking and decay run before the check, so they advance for rejected
            // steps as well.
            m_UnseenImpulse.Step(m_ImpulseAllowance, effective.DeltaTime);
            m_ImpulseAllowance = MotorSimulation.DecayImpulseAllowance(m_ImpulseAllowance, groundedStep, settings,
                effective.DeltaTime);
            float teleport = settings.teleportDistance;
            // NaN compares false against both limits, so it needs its own test.
            if (planarDelta > limit || totalDelta > teleport || float.IsNaN(totalDelta))
            {
                m_State = before;
                m_State.Velocity = Vector3.zero;
                m_World.Place(before.Position);
                s_ServerStats.Rejected++;
                if (Time.unscaledTime >= m_NextRejectLogTime)
                {
                    m_NextRejectLogTime = Time.unscaledTime + RejectLogIntervalSeconds;
                    float offending = totalDelta > teleport ? totalDelta : planarDelta;
                    float lim = totalDelta > teleport ? teleport : limit;
                    GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture,
                        "Rejected step of {0}: moved {1:0.00}m in one tick (limit {2:0.00}m)",
                        AvatarName, offending, lim));
                }

                // Rejected steps still report the input's Use state to listeners.
                NotifyCommandSimulated(in input, effective.DeltaTime, idle);
                return;
            }

            s_PhasePlanarMoved += planarDelta;
            s_PhaseVerticalMoved += Mathf.Abs(delta.y);
            if (planarDelta > s_PhaseMaxPlanarMoved)
            {
                s_PhaseMaxPlanarMoved = planarDelta;
            }

            if (result.Landed)
            {
                ServerApplyFallDamage(result.FallHeight);
            }

            NotifyCommandSimulated(in input, effective.DeltaTime, idle);
        }

        /// <summary>
        /// Idle steps leave ServerUseHeld unchanged. Subscriber exceptions are logged, so a failing
        /// listener cannot abort the server tick.
        /// </summary>
        private void NotifyCommandSimulated(in MotorInput input, float deltaTime, bool idle)
        {
            if (idle)
            {
                return;
            }

            // The Use button sets ServerUseHeld and is passed to ServerCommandSimulated.
            bool held = (input.Buttons & MotorButtons.Use) != 0;
            ServerUseHeld = held;
            System.Action<bool, float> handler = ServerCommandSimulated;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(held, deltaTime);
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Gets the damage from landing height and combat settings; a non-positive amount does
        /// nothing, and without vitals only the counter and log record the fall.
        /// </summary>
        private void ServerApplyFallDamage(float fallHeight)
        {
            float amount = DamageCalculator.FallDamage(fallHeight, Combat);
            if (amount <= 0f)
            {
                return;
            }

            s_ServerStats.FallDamage++;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Fall damage {0} height={1:0.0}m damage={2:0.0}", AvatarName, fallHeight, amount));
            if (m_Vitals != null)
            {
                m_Vitals.ServerApplyDamage(amount, DamageType.Fall, null);
            }
        }

        private string AvatarName
        {
            get
            {
                string name = m_Avatar != null ? m_Avatar.Name : null;
                return string.IsNullOrEmpty(name) ? gameObject.name : name;
            }
        }

        /// <summary>
        /// Common tail of every server step: mirrors sprinting into vitals, places the controller
        /// and notifies listeners, logging their exceptions. Snapshots are built after that, so a
        /// listener that sets ServerActionByte has it in this tick's snapshot.
        /// </summary>
        private void ServerAfterTick(uint tick)
        {
            if (m_Vitals != null)
            {
                m_Vitals.ServerSprinting = m_State.Sprinting;
            }

            ApplyStateToTransform();
            System.Action handler = ServerTickCompleted;
            if (handler != null)
            {
                try
                {
                    handler();
                }
                catch (System.Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            ServerSnapshotTick(tick);
            MaybeLogServerStatistics();
        }

        /// <summary>
        /// Called from every server step; when the active match's phase changes, logs the totals
        /// gathered during the previous phase and restarts them. The first phase seen is only
        /// recorded.
        /// </summary>
        private static void MaybeLogPhaseMovement()
        {
            MatchControllerBase match = MatchControllerBase.Active;
            if (match == null || !match.IsSpawned)
            {
                return;
            }

            byte phase = match.Phase.Value;
            if (s_HasMovedPhase && phase == s_MovedPhase)
            {
                return;
            }

            if (s_HasMovedPhase)
            {
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Moved during {0}: planar={1:0.00}m vertical={2:0.00}m maxStep={3:0.000}m avatars={4}",
                    match.GetPhaseName(s_MovedPhase), s_PhasePlanarMoved, s_PhaseVerticalMoved,
                    s_PhaseMaxPlanarMoved, CountServerAvatars()));
            }

            s_HasMovedPhase = true;
            s_MovedPhase = phase;
            s_PhasePlanarMoved = 0f;
            s_PhaseVerticalMoved = 0f;
            s_PhaseMaxPlanarMoved = 0f;
        }

        /// <summary>
        /// Host-owned motors get no owner state. The tick is forced strictly above the last one
        /// sent, so a teleport and a regular send in the same tick go out as 500 and 501, and both
        /// pass the client's ordering check.
        /// </summary>
        private void SendOwnerState(uint tick)
        {
            if (!IsSpawned || OwnerClientId == NetworkManager.ServerClientId)
            {
                return;
            }

            if (tick <= m_LastOwnerStateTick)
            {
                tick = m_LastOwnerStateTick + 1;
            }

            m_LastOwnerStateTick = tick;
            m_TicksSinceOwnerState = 0;
            m_ForceOwnerState = false;

            MotorOwnerState message = MotorOwnerState.From(ref m_State, m_Buffer.LastProcessedTick,
                m_Buffer.HasAck, tick, m_Epoch, m_ImpulseSeq);
            OwnerStateRpc(message, RpcTarget.Single(OwnerClientId, RpcTargetUse.Temp));
        }

        /// <summary>
        /// Buffer counters are added to both the global and the audit totals and then reset, so
        /// each tick's counts are added exactly once.
        /// </summary>
        private void CollectBufferStatistics()
        {
            MotorInputBufferStats stats = m_Buffer.Stats;
            s_ServerStats.Filled += stats.Filled;
            s_ServerStats.Discarded += stats.Discarded;
            s_ServerStats.Stale += stats.Stale;
            s_ServerStats.Ahead += stats.TooFarAhead;
            s_ServerStats.WrongEpoch += stats.WrongEpoch;
            s_ServerStats.Forced += stats.Forced;
            s_ServerStats.Malformed += stats.Malformed;
            AddStats(ref m_AuditStats, in stats);
            m_Buffer.ResetStats();
        }

        /// <summary>
        /// Evaluates the audit window and reports violations against the owner: malformed input as
        /// immediate reports, everything else as window reports. The window is cleared even when no
        /// guard or auditor exists.
        /// </summary>
        private void ServerAudit(uint tick)
        {
            if (IntentGuard.Instance != null && m_Auditor != null && m_AuditTicks > 0)
            {
                MotorAuditWindow window = new MotorAuditWindow
                {
                    ServerTicks = m_AuditTicks,
                    Buffer = m_AuditStats,
                    BurstTicks = m_AuditBurstTicks,
                    ServerHitch = IsServerHitch(tick, m_TickRate),
                };
                s_AuditRecords.Clear();
                m_Auditor.Evaluate(ref window, s_AuditRecords);
                ulong owner = OwnerClientId;
                for (int i = 0; i < s_AuditRecords.Count; i++)
                {
                    ViolationRecord record = s_AuditRecords[i];
                    if (record.Kind == ViolationKind.Malformed)
                    {
                        IntentGuard.ReportIfActive(owner, record.Kind, record.Count, record.Detail);
                    }
                    else
                    {
                        IntentGuard.ReportWindowIfActive(owner, record.Kind, record.Count, record.Detail);
                    }
                }

                s_AuditRecords.Clear();
            }

            ResetAuditWindow();
        }

        private void ResetAuditWindow()
        {
            m_AuditStats = default;
            m_AuditTicks = 0;
            m_AuditBurstTicks = 0;
        }

        private static void AddStats(ref MotorInputBufferStats sum, in MotorInputBufferStats d)
        {
            sum.Accepted += d.Accepted;
            sum.Duplicates += d.Duplicates;
            sum.Stale += d.Stale;
            sum.TooFarAhead += d.TooFarAhead;
            sum.WrongEpoch += d.WrongEpoch;
            sum.Filled += d.Filled;
            sum.Discarded += d.Discarded;
            sum.Processed += d.Processed;
            sum.Malformed += d.Malformed;
            sum.Forced += d.Forced;
            sum.WrongEpochOutsideGrace += d.WrongEpochOutsideGrace;
        }

        private struct ServerStatistics
        {
            public int Steps;
            public int Idle;
            public int Filled;
            public int Discarded;
            public int Stale;
            public int Ahead;
            public int WrongEpoch;
            public int Rejected;
            public int Foreign;
            public int FallDamage;
            public int Forced;
            public int Malformed;
            public int MaxBurst;
        }

        /// <summary>
        /// The first call only opens the window, resetting the counters and the dropped-count
        /// baseline so the first period starts from zero.
        /// </summary>
        private static void MaybeLogServerStatistics()
        {
            float period = StatsPeriodSeconds;
            if (period <= 0f)
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            if (s_ServerStatsStart < 0.0 || now < s_ServerStatsStart)
            {
                s_ServerStatsStart = now;
                s_ServerStats = new ServerStatistics();
                TakeRateDropped();
                return;
            }

            double elapsed = now - s_ServerStatsStart;
            if (elapsed < period)
            {
                return;
            }

            ServerStatistics stats = s_ServerStats;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Server period={0:0.0}s avatars={1} steps={2} idle={3} filled={4} discarded={5} stale={6} "
                + "ahead={7} wrongEpoch={8} rejected={9} foreign={10} fallDamage={11} forced={12} malformed={13} "
                + "maxBurst={14} rateDropped={15}",
                elapsed, CountServerAvatars(), stats.Steps, stats.Idle, stats.Filled,
                stats.Discarded, stats.Stale, stats.Ahead, stats.WrongEpoch, stats.Rejected,
                stats.Foreign, stats.FallDamage, stats.Forced, stats.Malformed, stats.MaxBurst,
                TakeRateDropped()));
            AvatarRelevance.LogPeriod(elapsed);
            s_ServerStats = new ServerStatistics();
            s_ServerStatsStart = now;
        }

        /// <summary>
        /// Turns the guard's cumulative drop total into a per-period delta. A different guard
        /// instance restarts the mark at 0, and a negative delta reports 0.
        /// </summary>
        private static long TakeRateDropped()
        {
            IntentGuard guard = IntentGuard.Instance;
            long total = guard != null ? guard.DroppedTotal(IntentChannel.MotorInput) : 0L;
            if (guard != s_RateDroppedGuard)
            {
                s_RateDroppedGuard = guard;
                s_RateDroppedMark = 0L;
            }

            long delta = total - s_RateDroppedMark;
            s_RateDroppedMark = total;
            return delta >= 0L ? delta : 0L;
        }

        /// <summary>
        /// Counts spawned server-side motors; the shared list also holds client-side motors, which
        /// are skipped.
        /// </summary>
        private static int CountServerAvatars()
        {
            int count = 0;
            for (int i = 0; i < s_Motors.Count; i++)
            {
                PlayerMotor motor = s_Motors[i];
                if (motor != null && motor.IsSpawned && motor.IsServer)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Builds the per-tick context. It is frozen when there is no active match, movement is
        /// frozen or the avatar is dead. Sprint is allowed when hunger is above sprintMinHunger or
        /// there are no vitals, and the impulse starts at zero and is only filled on the server.
        /// </summary>
        private MotorStepContext BuildContext()
        {
            MatchControllerBase match = MatchControllerBase.Active;
            bool frozen = match == null || match.IsMovementFrozen || m_Avatar == null || !m_Avatar.IsAlive.Value;
            bool canSprint = m_Vitals == null || m_Vitals.Hunger.Value > Settings.sprintMinHunger;
            bool slow = m_ContextSource != null && m_ContextSource.UseSlowsMovement;
            return new MotorStepContext(m_TickDelta, frozen, canSprint, slow, Vector3.zero);
        }

        /// <summary>
        /// Snapshots per second is the tick rate over the snapshot interval, rounded up; capacity
        /// is two seconds of that, with a minimum of 32. At 128 Hz with an interval of 4: 32 per
        /// second and 64 entries.
        /// </summary>
        private static int InterpolatorCapacity(MotorSettings settings, int tickRate)
        {
            int spacing = Mathf.CeilToInt((float)tickRate / settings.RemoteSnapshotIntervalTicks(tickRate));
            return Mathf.Max(32, Mathf.CeilToInt(SnapshotBufferSeconds * spacing));
        }

        /// <summary>
        /// Sanitizes local input: a non-finite move becomes zero, and a move longer than 1 is
        /// normalized, so (1,1) becomes about (0.707,0.707). A non-finite yaw keeps the current
        /// yaw, and no source or a failed read yields idle input.
        /// </summary>
        private MotorInput ReadLocalInput()
        {
            IPlayerInputSource source = PlayerInputRouter.Source;
            if (source != null && source.TryReadInput(m_Avatar, out MotorInput raw))
            {
                Vector2 move = raw.Move;
                if (float.IsNaN(move.x) || float.IsNaN(move.y)
                                        || float.IsInfinity(move.x) || float.IsInfinity(move.y))
                {
                    move = Vector2.zero;
                }
                else if (move.sqrMagnitude > 1f)
                {
                    move = move.normalized;
                }

                float yaw = float.IsNaN(raw.Yaw) || float.IsInfinity(raw.Yaw) ? m_State.Yaw : raw.Yaw;
                return new MotorInput(move, yaw, raw.Buttons);
            }

            return MotorInput.Idle(m_State.Yaw);
        }

        /// <summary>
        /// Placing the center at half height puts the capsule bottom at the transform origin.
        /// stepOffset is capped at the height, and a minMoveDistance of 0 lets every small move
        /// through.
        /// </summary>
        private void ApplyControllerSettings(MotorSettings s)
        {
            if (m_Controller == null)
            {
                return;
            }

            m_Controller.height = s.capsuleHeight;
            m_Controller.radius = s.capsuleRadius;
            m_Controller.center = new Vector3(0f, s.capsuleHeight * 0.5f, 0f);
            m_Controller.skinWidth = s.skinWidth;
            m_Controller.slopeLimit = s.slopeLimitDegrees;
            m_Controller.stepOffset = Mathf.Min(s.stepOffset, s.capsuleHeight);
            m_Controller.minMoveDistance = 0f;
        }

        /// <summary>
        /// Turns off collisions between this controller and every other enabled, active motor
        /// controller; disabled or inactive ones are skipped.
        /// </summary>
        private void IgnoreAvatarCollisions()
        {
            if (m_Controller == null || !m_Controller.enabled || !gameObject.activeInHierarchy)
            {
                return;
            }

            for (int i = 0; i < s_Motors.Count; i++)
            {
                PlayerMotor other = s_Motors[i];
                if (other == null || other == this || other.m_Controller == null
                    || !other.m_Controller.enabled || !other.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Physics.IgnoreCollision(m_Controller, other.m_Controller, true);
            }
        }

        private void ResetRenderPair()
        {
            m_RenderFrom = m_State;
            m_RenderTo = m_State;
            m_RenderState = MotorRenderState.FromState(in m_State);
        }

        private void ApplyStateToTransform()
        {
            m_World?.Place(m_State.Position);
            Quaternion rotation = m_State.Rotation;
            if (transform.rotation != rotation)
            {
                transform.rotation = rotation;
            }
        }

        /// <summary>
        /// Per-frame rendering by role; first it sets the collision ignores again when the
        /// controller has just been re-enabled.
        /// </summary>
        private void Update()
        {
            if (m_Controller != null)
            {
                bool enabledNow = m_Controller.enabled;
                if (enabledNow && !m_ControllerWasEnabled && IsSpawned)
                {
                    IgnoreAvatarCollisions();
                }

                m_ControllerWasEnabled = enabledNow;
            }

            switch (CurrentRole())
            {
                case Role.OwnerClient:
                    // The predicted pose is the blend of the last tick pair plus the smoother's
                    // correction offset, applied to the visual only.
                    if (m_IsPredicting)
                    {
                        m_Smoother.Update(Time.deltaTime);
                        MotorRenderState predicted = InterpolateTickStates();
                        predicted.Position += m_Smoother.Offset;
                        SetRenderPose(in predicted, true);
                    }
                    else
                    {
                        MotorRenderState fallback = FromTransform();
                        SetRenderPose(in fallback, false);
                    }

                    break;
                case Role.HostOwn:
                    MotorRenderState host = InterpolateTickStates();
                    host.HitCount = ServerRenderHitCount;
                    host.Action = ServerActionByte;
                    SetRenderPose(in host, true);
                    break;
                // Pure server roles show the stepped state directly, with no interpolation.
                case Role.ServerRemoteOwner:
                case Role.ServerOwned:
                case Role.ServerBot:
                    MotorRenderState server = MotorRenderState.FromState(in m_State);
                    server.HitCount = ServerRenderHitCount;
                    server.Action = ServerActionByte;
                    SetRenderPose(in server, false);
                    break;
                case Role.Remote:
                    UpdateRemote();
                    break;
                default:
                    MotorRenderState none = FromTransform();
                    SetRenderPose(in none, false);
                    break;
            }
        }

        /// <summary>
        /// Order matters: a remote owner takes precedence over the bot flag, and on the server a
        /// non-bot avatar is HostOwn only if its player client id is this host's local id.
        /// </summary>
        private Role CurrentRole()
        {
            if (!IsSpawned || NetworkManager == null)
            {
                return Role.None;
            }

            if (IsServer)
            {
                if (OwnerClientId != NetworkManager.ServerClientId)
                {
                    return Role.ServerRemoteOwner;
                }

                if (m_Avatar != null && m_Avatar.IsBot.Value)
                {
                    return Role.ServerBot;
                }

                bool localAvatar = NetworkManager.IsClient && m_Avatar != null
                                   && m_Avatar.PlayerClientId.Value == NetworkManager.LocalClientId;
                return localAvatar ? Role.HostOwn : Role.ServerOwned;
            }

            if (!IsOwner)
            {
                return Role.Remote;
            }

            return Role.OwnerClient;
        }

        /// <summary>
        /// Dispatches the tick by role; server roles start with ServerBeginTick. Exceptions are
        /// logged here, so one motor's failure does not stop the tick event from reaching the other
        /// subscribers.
        /// </summary>
        private void OnNetworkTick()
        {
            try
            {
                switch (CurrentRole())
                {
                    case Role.ServerRemoteOwner:
                        ServerBeginTick();
                        ServerTickRemoteOwner();
                        break;
                    case Role.ServerOwned:
                        ServerBeginTick();
                        ServerTickIdle();
                        break;
                    case Role.ServerBot:
                        ServerBeginTick();
                        ServerTickBot();
                        break;
                    case Role.HostOwn:
                        ServerBeginTick();
                        ServerTickHostOwn();
                        break;
                    case Role.OwnerClient:
                        OwnerTick();
                        MaybeLogRemoteStatistics();
                        break;
                    case Role.Remote:
                        MaybeLogRemoteStatistics();
                        break;
                }
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private void UnsubscribeTick()
        {
            if (m_TickSystem != null)
            {
                m_TickSystem.Tick -= OnNetworkTick;
                m_TickSystem = null;
            }
        }

        /// <summary>
        /// Samples the interpolator remoteInterpolationDelaySeconds behind server time,
        /// extrapolating at most maxExtrapolationSeconds. A sample is written into both the
        /// transform and the state; without one, the transform's pose is kept.
        /// </summary>
        private void UpdateRemote()
        {
            MotorSettings settings = Settings;
            double renderTime = NetworkManager.ServerTime.Time - settings.remoteInterpolationDelaySeconds;
            if (m_Interpolator != null && m_Interpolator.Count > 0
                                       && m_Interpolator.TrySample(renderTime,
                                           settings.maxExtrapolationSeconds, out MotorRenderState remote))
            {
                m_Epoch = m_Interpolator.Epoch;
                transform.SetPositionAndRotation(remote.Position, Quaternion.Euler(0f, remote.Yaw, 0f));
                m_State.Position = remote.Position;
                m_State.Yaw = remote.Yaw;
                m_State.Grounded = remote.Grounded;
                m_State.Sprinting = remote.Sprinting;
                m_State.JumpCount = remote.JumpCount;
                SetRenderPose(in remote, false);
            }
            else
            {
                MotorRenderState fallback = FromTransform();
                SetRenderPose(in fallback, false);
            }
        }

        /// <summary>
        /// The blend factor is the fraction of the current tick that has elapsed: 3.9 ms into a 7.8
        /// ms tick gives 0.5. A zero tick length gives 1.
        /// </summary>
        private MotorRenderState InterpolateTickStates()
        {
            NetworkTime local = NetworkManager.LocalTime;
            double tickSeconds = local.FixedDeltaTimeAsDouble;
            float alpha = tickSeconds > 0.0
                ? Mathf.Clamp01((float)(local.TickOffset / tickSeconds))
                : 1f;
            MotorRenderState from = MotorRenderState.FromState(in m_RenderFrom);
            MotorRenderState to = MotorRenderState.FromState(in m_RenderTo);
            return MotorRenderState.Lerp(in from, in to, alpha);
        }

        private byte ServerRenderHitCount => m_Vitals != null ? m_Vitals.ServerHitCount : (byte)0;

        private MotorRenderState FromTransform()
        {
            MotorRenderState pose = MotorRenderState.FromState(in m_State);
            pose.Position = transform.position;
            pose.Yaw = transform.eulerAngles.y;
            return pose;
        }

        /// <summary>
        /// Poses with onVisual move the Visual child in world space; other poses put it back under
        /// the root.
        /// </summary>
        private void SetRenderPose(in MotorRenderState pose, bool onVisual)
        {
            m_RenderState = pose;
            if (visual == null)
            {
                return;
            }

            if (onVisual)
            {
                visual.SetPositionAndRotation(pose.Position, Quaternion.Euler(0f, pose.Yaw, 0f));
                m_VisualDetached = true;
            }
            else
            {
                ResetVisual();
            }
        }

        private void ResetVisual()
        {
            if (!m_VisualDetached || visual == null)
            {
                return;
            }

            visual.localPosition = Vector3.zero;
            visual.localRotation = Quaternion.identity;
            m_VisualDetached = false;
        }
    }
}
