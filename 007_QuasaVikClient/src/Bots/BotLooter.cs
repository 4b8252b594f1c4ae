/*
 * Drives a test bot from the client side. Each tick, TryStep decides whether the bot owns movement
 * input and, if it does, fills a MotorInput that steers toward one chosen target. Targets are
 * picked in priority order: nearby world items, then one gather node, then chests (chest index 0
 * first in contest mode), then bags. StepSeek sends the pickup, gather or open request once the
 * target is within reach and line of sight. StepView empties an opened container slot by slot, and
 * FinishTarget records the visit. Launch flags add a one-shot invariant probe, a one-shot drop
 * test and a staged craft fixture that runs ahead of looting. All timers compare against m_Now, a
 * clock summed from tick deltas.
 */
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Loot;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuasaVik.Client.Bots
{
    /// <summary>
    /// Test-only loot brain. It walks to the nearest unvisited known world item, gather node or container inside
    /// the leash, opens the server-validated view, withdraws occupied slots until it observes the server close, and
    /// selects the next target. Probe invariants are diagnostics only: they plan/open/move directly.
    /// </summary>
    public sealed class BotLooter
    {
        /// <summary>
        /// Launch-argument keys read by the constructor. botLoot turns the looter off only when it
        /// parses as the integer 0; every other key acts on its presence alone.
        /// </summary>
        public const string KeyBotLoot = "botLoot";
        public const string KeyBotLootContest = "botLootContest";
        public const string KeyBotLootProbe = "botLootProbe";
        public const string KeyBotLootDrop = "botLootDrop";
        public const string KeyBotCraft = "botCraft";
        /// <summary>
        /// Minimum item total, as last counted into m_LastItems by LogItemTotal, before RunDropTest
        /// will drop anything.
        /// </summary>
        public const int DropTestMinItems = 3;
        /// <summary>
        /// Reach in metres from the eye to the target's touch point for pickup, gather and open
        /// requests; also the station distance used for the missing-ingredients probe and the real
        /// sword craft.
        /// </summary>
        public const float OpenDistance = 2f;
        /// <summary>
        /// Sprint is pressed while the horizontal distance to the target's origin is above this.
        /// </summary>
        public const float SprintDistance = 8f;
        public const float TakeIntervalSeconds = 0.1f;
        public const float PickupSearchRadius = 15f;
        /// <summary>
        /// Accumulated no-progress time (see UpdateStuck) that starts an unstick pause;
        /// VisitTimeoutSeconds is the total budget per target, counted from m_TargetSince.
        /// </summary>
        public const float StuckSeconds = 3f;
        public const float VisitTimeoutSeconds = 20f;
        /// <summary>
        /// Each craft wait stage fails after CraftStepTimeoutSeconds; the AcquireAxe stage has the
        /// longer CraftAcquireToolTimeoutSeconds budget because it depends on looting containers.
        /// </summary>
        public const float CraftStepTimeoutSeconds = 8f;
        public const float CraftAcquireToolTimeoutSeconds = 90f;
        public const float CraftAwayDistance = 4f;
        /// <summary>
        /// Minimum spacing between interaction requests (pickup, gather, open, close, tool move),
        /// enforced through m_NextInteract.
        /// </summary>
        public const float InteractIntervalSeconds = 0.35f;
        /// <summary>
        /// An open request with no matching view after OpenTimeoutSeconds is retried; after
        /// MaxOpenAttempts requests the container is finished as "timeout".
        /// </summary>
        public const float OpenTimeoutSeconds = 2f;
        public const int MaxOpenAttempts = 2;
        /// <summary>
        /// Delay after the last take request before a container with no untaken occupied slots is
        /// finished as "looted".
        /// </summary>
        public const float CloseSettleSeconds = 0.3f;
        /// <summary>
        /// Length of the pause during which TryStep returns false after stuck detection, leaving
        /// the controller in charge.
        /// </summary>
        public const float UnstickSeconds = 2f;
        public const float ProbeGiveUpSeconds = 10f;
        /// <summary>
        /// Source slot sent raw by the probe's move request, logged as-is.
        /// </summary>
        public const byte ProbeMalformedSlot = 200;
        private const string LogCategory = "Bot";

        /// <summary>
        /// Progress is sampled in windows of at least one second; a window with less than 0.3 m of
        /// horizontal movement adds its length to the stuck time.
        /// </summary>
        private const float ProgressWindowSeconds = 1f;
        private const float ProgressDistance = 0.3f;
        /// <summary>
        /// A chest matches an authored anchor only when within 1.5 m of it (compared as squared
        /// distances).
        /// </summary>
        private const float AnchorMatchDistance = 1.5f;
        private const float DefaultEyeHeight = 1.6f;
        /// <summary>
        /// Raycast hits within 0.05 m of the target point do not count as blocking.
        /// </summary>
        private const float LineOfSightTolerance = 0.05f;

        private readonly string m_BotName;
        /// <summary>
        /// Network ids of containers that were finished with any result; NearestContainer and
        /// HasLiveTarget skip them until Reset.
        /// </summary>
        private readonly HashSet<ulong> m_Visited = new HashSet<ulong>();
        /// <summary>
        /// World items a pickup was requested for; they are skipped afterwards whether or not the
        /// pickup succeeded.
        /// </summary>
        private readonly HashSet<ulong> m_PickupsTried = new HashSet<ulong>();
        private readonly HashSet<ulong> m_GatherVisited = new HashSet<ulong>();
        /// <summary>
        /// Cache of chest index by network id, filled by ChestIndexOf and kept until Reset.
        /// </summary>
        private readonly Dictionary<ulong, int> m_ChestIndex = new Dictionary<ulong, int>();
        private readonly List<ChestAnchor> m_Anchors = new List<ChestAnchor>();
        /// <summary>
        /// One static hit buffer shared by all instances; RaycastNonAlloc reports at most 16 hits
        /// into it per cast.
        /// </summary>
        private static readonly RaycastHit[] s_Hits = new RaycastHit[16];

        private readonly bool m_Contest;
        private readonly bool m_Probe;
        private readonly bool m_DropTest;
        private readonly bool m_CraftFixture;

        /// <summary>
        /// Local clock in seconds, summed from non-negative tick deltas; it advances only on ticks
        /// that pass the avatar checks in TryStep.
        /// </summary>
        private float m_Now;
        private float m_NextInteract;
        private bool m_AnchorsLoaded;
        /// <summary>
        /// Exactly one of m_Target, m_PickupTarget and m_GatherTarget is set while a target exists;
        /// the setters below null the other two.
        /// </summary>
        private LootContainer m_Target;
        private WorldItem m_PickupTarget;
        private Gameplay.Gathering.GatherableNode m_GatherTarget;
        private Gameplay.Crafting.CraftingStation m_CraftStation;
        /// <summary>
        /// Storage slot of the tool to gather with, or -1. For nodes needing no tool it holds the
        /// selected hotbar index.
        /// </summary>
        private int m_GatherToolSlot = -1;
        private float m_TargetSince;
        private Phase m_Phase;
        private int m_OpenAttempts;
        private float m_OpenSentAt;
        /// <summary>
        /// Generation of the view the take bookkeeping belongs to; a different generation on the
        /// live view restarts the bookkeeping in BeginView.
        /// </summary>
        private ushort m_ViewGeneration;
        /// <summary>
        /// One bit per container slot already requested this view generation, which is why
        /// NextSlotToTake looks at no more than 32 slots.
        /// </summary>
        private uint m_TakenMask;
        private float m_NextTake;
        private float m_LastTakeAt;
        private bool m_HadView;
        /// <summary>
        /// Server time in seconds before which contest-mode bots do not take, so bots that opened
        /// within the same second start together.
        /// </summary>
        private double m_ContestTakeAt;

        private float m_ProgressWindowStart;
        private float m_StuckTime;
        private Vector3 m_ProgressOrigin;
        private bool m_ProgressTracking;
        private float m_UnstickUntil;

        /// <summary>
        /// -1 marks a probe that has not started; the first RunProbe call stamps it with m_Now.
        /// </summary>
        private float m_ProbeStartedAt = -1f;
        private bool m_ProbeFarSent;
        private bool m_ProbeForeignSent;
        private bool m_ProbeMalformedSent;
        private bool m_DropDone;
        private bool m_GatherDone;
        private CraftFixtureStage m_CraftStage;
        private float m_CraftStageAt;
        /// <summary>
        /// Count of the item the current craft wait stage watches, captured just before its
        /// request. Any increase above it counts as success.
        /// </summary>
        private int m_CraftBaseline;
        /// <summary>
        /// Recipe network ids, with 0 meaning unresolved. Each is looked up once and then kept.
        /// </summary>
        private ushort m_PlankRecipe;
        private ushort m_StickRecipe;
        private ushort m_WoodenSwordRecipe;
        /// <summary>
        /// -1 makes the first LogItemTotal call always log, and it keeps RunDropTest idle until a
        /// real total has been counted.
        /// </summary>
        private int m_LastItems = -1;

        public BotLooter(LaunchArguments args, string botName)
        {
            // Empty or null names fall back to "bot" for log lines.
            m_BotName = string.IsNullOrEmpty(botName) ? "bot" : botName;
            // With null args the looter is enabled and all optional modes stay off.
            Enabled = true;
            if (args != null)
            {
                // Only a value that parses as 0 disables the looter; a missing key or a failed
                // parse leaves it enabled.
                if (args.TryGetInt(KeyBotLoot, out int on) && on == 0)
                    Enabled = false;
                m_Contest = args.HasKey(KeyBotLootContest);
                m_Probe = args.HasKey(KeyBotLootProbe);
                m_DropTest = args.HasKey(KeyBotLootDrop);
                m_CraftFixture = args.HasKey(KeyBotCraft);
            }
            // The craft fixture starts at its first probe only when botCraft was given; otherwise
            // it stays Disabled and TryStepCraftFixture never claims a tick.
            m_CraftStage = m_CraftFixture ? CraftFixtureStage.SeekAwayProbe : CraftFixtureStage.Disabled;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Looter enabled={0} contest={1} probe={2} drop={3} craft={4}",
                Enabled ? 1 : 0, m_Contest ? 1 : 0, m_Probe ? 1 : 0, m_DropTest ? 1 : 0, m_CraftFixture ? 1 : 0));
        }

        public bool Enabled { get; private set; }

        /// <summary>One tick. Returns true while the bot owns movement input; false = controller idles this tick.</summary>
        public bool TryStep(float deltaTime, PlayerAvatar avatar, in BotWanderContext context, out MotorInput input)
        {
            input = default;
            // These checks return before the clock advances, so time spent dead or unspawned does
            // not count toward any timer.
            if (!Enabled || avatar == null || !avatar.IsSpawned || !avatar.IsAlive.Value)
                return false;

            // Negative deltas are clamped so m_Now never runs backwards.
            m_Now += Mathf.Max(0f, deltaTime);

            // From here on the clock has advanced, so visit and craft timers keep running while
            // the match is paused, frozen or not yet started.
            if (!avatar.TryGetComponent<PlayerInventory>(out var inventory) || !inventory.IsSpawned || !IsWorldInteractionAllowed())
                return false;

            // Must run before RunDropTest, which reads the total this call stores in m_LastItems.
            LogItemTotal(inventory, avatar);

            // The probe runs alongside normal play and takes no movement; it only sends requests
            // and delays m_NextInteract.
            if (m_Probe)
                RunProbe(inventory, avatar, context.Position);

            // The drop test only runs while seeking with no container view open, so it never
            // interleaves with takes.
            if (m_DropTest && m_Phase == Phase.Seek && inventory.ClientContainer == null)
                RunDropTest(inventory, avatar);

            Vector3 eye = EyeOf(context.Position, inventory.Interaction);
            float yaw = avatar.transform.eulerAngles.y;
            // The craft fixture gets first claim on the tick. When it returns false, looting runs
            // this tick, which the AcquireAxe and SeekTree stages rely on to reach containers and
            // gather nodes.
            if (TryStepCraftFixture(inventory, in context, eye, yaw, out input))
                return true;

            // Opening and Viewing are handled entirely by StepView.
            if (m_Phase != Phase.Seek)
                return StepView(inventory, eye, yaw, out input);

            // A view we do not own and did not ask for: close it, then keep planning.
            var view = inventory.ClientContainer;
            // This catches a view for the live target that arrives while seeking. For example, an
            // open retry puts the phase back to Seek just before the first request's view shows
            // up; switching to Opening lets StepView adopt the view instead of closing it.
            if (view != null && m_Target != null && view.Container == m_Target && HasLiveTarget())
            {
                m_Phase = Phase.Opening;
                return StepView(inventory, eye, yaw, out input);
            }
            // Any other open view is closed, at most once per interaction interval.
            CloseStrayView(inventory);

            // During an unstick pause the controller gets the tick, so it can move the avatar off
            // whatever blocked it.
            if (m_Now < m_UnstickUntil)
                return false;

            // A target that despawned, was visited, emptied or left the leash is dropped and
            // replaced. With nothing eligible in range the controller gets the tick.
            if (!HasLiveTarget() || !InLeash(TargetPosition(), in context))
            {
                ClearTarget();
                if (!PickTarget(in context, eye, inventory))
                    return false;
            }

            // Example: a target picked at m_Now = 5 is abandoned at 25 whatever its phase.
            // FinishTarget marks it visited, so it is not picked again.
            if (m_Now - m_TargetSince >= VisitTimeoutSeconds)
            {
                FinishTarget(inventory, "timeout");
                return false;
            }

            return StepSeek(inventory, eye, context.Position, yaw, out input);
        }

        /// <summary>
        /// Clears everything tied to the current world: visit sets, chest indices, anchors, target
        /// and craft progress. Probe flags, m_Now and the launch modes are kept, so the probe stays
        /// one-shot for the life of the instance.
        /// </summary>
        public void Reset()
        {
            m_Visited.Clear();
            m_PickupsTried.Clear();
            m_GatherVisited.Clear();
            m_ChestIndex.Clear();
            m_Anchors.Clear();
            m_AnchorsLoaded = false;
            ClearTarget();
            m_UnstickUntil = 0f;
            m_LastItems = -1;
            m_DropDone = false;
            m_GatherDone = false;
            m_CraftStation = null;
            m_CraftStageAt = 0f;
            m_CraftBaseline = 0;
            m_PlankRecipe = 0;
            m_StickRecipe = 0;
            m_WoodenSwordRecipe = 0;
            m_CraftStage = m_CraftFixture ? CraftFixtureStage.SeekAwayProbe : CraftFixtureStage.Disabled;
        }

        /// <summary>
        /// Returns true when the fixture owns this tick, with input left at Idle unless a drive
        /// stage is steering. Returns false to hand the tick to looting or to the controller.
        /// </summary>
        private bool TryStepCraftFixture(PlayerInventory inventory, in BotWanderContext context,
            Vector3 eye, float yaw, out MotorInput input)
        {
            input = MotorInput.Idle(yaw);
            if (!m_CraftFixture || m_CraftStage == CraftFixtureStage.Disabled ||
                m_CraftStage == CraftFixtureStage.Complete || m_CraftStage == CraftFixtureStage.Failed)
                return false;
            // Recipes are resolved on every call, but ids already found are not looked up again.
            // If any of the three stays missing, the fixture fails once; on the next tick the
            // Failed stage returns false.
            if (!ResolveCraftRecipes(inventory))
            {
                FailCraftFixture("recipes unavailable");
                return true;
            }
            // An unstick pause started by DriveToStation yields to the controller until it ends.
            if (m_Now < m_UnstickUntil)
                return false;

            switch (m_CraftStage)
            {
                // First probe: the sword craft is requested from the workbench while the bot holds
                // about CraftAwayDistance from it. No result is checked; the stage only waits 0.75
                // s before moving on.
                case CraftFixtureStage.SeekAwayProbe:
                    if (!EnsureCraftStation(in context, eye))
                        return true;
                    if (!DriveToStation(context.Position, eye, yaw, CraftAwayDistance, out input))
                        return true;
                    inventory.RequestCraft(m_WoodenSwordRecipe, m_CraftStation);
                    GqLog.Info(LogCategory, "Craft fixture probe=away requested name=" + m_BotName);
                    SetCraftStage(CraftFixtureStage.WaitAwayProbe, keepStation: true);
                    return true;
                // 0.75 s after the request the fixture moves on, keeping the same station.
                case CraftFixtureStage.WaitAwayProbe:
                    if (m_Now - m_CraftStageAt < 0.75f)
                        return true;
                    SetCraftStage(CraftFixtureStage.SeekMissingProbe, keepStation: true);
                    return true;
                // Second probe: the sword is requested within OpenDistance of the station before
                // any planks or sticks have been crafted. Again only a 0.75 s wait follows.
                case CraftFixtureStage.SeekMissingProbe:
                    if (!EnsureCraftStation(in context, eye))
                        return true;
                    if (!DriveToStation(context.Position, eye, yaw, OpenDistance, out input))
                        return true;
                    inventory.RequestCraft(m_WoodenSwordRecipe, m_CraftStation);
                    GqLog.Info(LogCategory, "Craft fixture probe=missing requested name=" + m_BotName);
                    SetCraftStage(CraftFixtureStage.WaitMissingProbe, keepStation: true);
                    return true;
                case CraftFixtureStage.WaitMissingProbe:
                    if (m_Now - m_CraftStageAt < 0.75f)
                        return true;
                    // Returning false lets looting run on this same tick, so the bot can start
                    // collecting an axe.
                    SetCraftStage(CraftFixtureStage.AcquireAxe);
                    return false;
                // Looting drives this stage; while it lasts, NextSlotToTake takes axes first. The
                // 90 s budget counts from entering the stage, and failure is logged with the
                // number of containers visited so far.
                case CraftFixtureStage.AcquireAxe:
                    if (FindToolSlot(inventory, Core.Items.ToolKind.Axe) < 0)
                    {
                        if (m_Now - m_CraftStageAt > CraftAcquireToolTimeoutSeconds)
                            FailCraftFixture(string.Format(CultureInfo.InvariantCulture,
                                "no axe looted within {0:0}s (containers visited={1})",
                                CraftAcquireToolTimeoutSeconds, m_Visited.Count));
                        return false;
                    }
                    SetCraftStage(CraftFixtureStage.SeekTree);
                    return false;
                // The fixture only picks the gather node. StepSeek walks to it, moves and selects
                // the tool, sends the gather and then advances the stage to WaitGather. While no
                // eligible node exists the bot stands idle.
                case CraftFixtureStage.SeekTree:
                    if (m_Phase != Phase.Seek || inventory.ClientContainer != null)
                        return false;
                    if (m_GatherTarget == null)
                    {
                        var node = NearestGatherNode(in context, eye, inventory, out int tool);
                        if (node == null)
                            return true;
                        // Baseline is taken when the node is chosen. For example, 0 logs now means
                        // a single replicated log passes WaitGather.
                        m_CraftBaseline = ItemCount(inventory, "wood_log");
                        SetGatherTarget(node, tool);
                    }
                    return false;
                // Success is any increase of wood_log above the baseline; otherwise the stage
                // waits until CraftStepTimeoutSeconds after the gather request.
                case CraftFixtureStage.WaitGather:
                    if (ItemCount(inventory, "wood_log") > m_CraftBaseline)
                    {
                        SetCraftStage(CraftFixtureStage.StartPlank);
                        return true;
                    }
                    return CheckCraftTimeout("gather replication");
                // Plank and stick crafts are requested with no station.
                case CraftFixtureStage.StartPlank:
                    m_CraftBaseline = ItemCount(inventory, "plank");
                    inventory.RequestCraft(m_PlankRecipe, null);
                    GqLog.Info(LogCategory, "Craft fixture request recipe=plank name=" + m_BotName);
                    SetCraftStage(CraftFixtureStage.WaitPlank);
                    return true;
                case CraftFixtureStage.WaitPlank:
                    if (ItemCount(inventory, "plank") > m_CraftBaseline)
                    {
                        SetCraftStage(CraftFixtureStage.StartStick);
                        return true;
                    }
                    return CheckCraftTimeout("plank");
                case CraftFixtureStage.StartStick:
                    m_CraftBaseline = ItemCount(inventory, "stick");
                    inventory.RequestCraft(m_StickRecipe, null);
                    GqLog.Info(LogCategory, "Craft fixture request recipe=stick name=" + m_BotName);
                    SetCraftStage(CraftFixtureStage.WaitStick);
                    return true;
                case CraftFixtureStage.WaitStick:
                    if (ItemCount(inventory, "stick") > m_CraftBaseline)
                    {
                        SetCraftStage(CraftFixtureStage.SeekWorkbench);
                        return true;
                    }
                    return CheckCraftTimeout("stick");
                // Reuses EnsureCraftStation and DriveToStation as in the missing-ingredients
                // probe. The sword baseline is captured only once the bot is in position.
                case CraftFixtureStage.SeekWorkbench:
                    if (!EnsureCraftStation(in context, eye))
                        return true;
                    if (!DriveToStation(context.Position, eye, yaw, OpenDistance, out input))
                        return true;
                    m_CraftBaseline = ItemCount(inventory, "wooden_sword");
                    inventory.RequestCraft(m_WoodenSwordRecipe, m_CraftStation);
                    GqLog.Info(LogCategory, "Craft fixture request recipe=wooden_sword station=Workbench name=" + m_BotName);
                    SetCraftStage(CraftFixtureStage.WaitWoodenSword, keepStation: true);
                    return true;
                case CraftFixtureStage.WaitWoodenSword:
                    if (ItemCount(inventory, "wooden_sword") > m_CraftBaseline)
                    {
                        SetCraftStage(CraftFixtureStage.Complete);
                        GqLog.Info(LogCategory, "Craft fixture complete recipe=wooden_sword name=" + m_BotName);
                        return true;
                    }
                    return CheckCraftTimeout("wooden_sword");
            }
            // Disabled, Complete and Failed were filtered out above, so only an undefined stage
            // value reaches this return.
            return false;
        }

        /// <summary>
        /// The &amp;&amp; chain stops at the first recipe that cannot be resolved, leaving later
        /// ids untouched for the next call.
        /// </summary>
        private bool ResolveCraftRecipes(PlayerInventory inventory)
        {
            var recipes = inventory != null ? inventory.Recipes : null;
            if (recipes == null)
                return false;
            return ResolveRecipe(recipes, "plank", ref m_PlankRecipe)
                && ResolveRecipe(recipes, "stick", ref m_StickRecipe)
                && ResolveRecipe(recipes, "wooden_sword", ref m_WoodenSwordRecipe);
        }

        /// <summary>
        /// A non-zero id short-circuits the lookup, so each recipe is searched for until found and
        /// never again after that.
        /// </summary>
        private static bool ResolveRecipe(Core.Crafting.RecipeDatabase recipes, string id, ref ushort networkId)
        {
            if (networkId != 0)
                return true;
            return recipes.TryGetById(id, out _, out networkId);
        }

        /// <summary>
        /// Keeps the cached station while it is a spawned workbench inside the leash. Otherwise it
        /// rescans CraftingStation.All for the workbench nearest the eye (squared distance) and
        /// reports whether one was found.
        /// </summary>
        private bool EnsureCraftStation(in BotWanderContext context, Vector3 eye)
        {
            if (m_CraftStation != null && m_CraftStation.IsSpawned &&
                m_CraftStation.StationType == Core.Crafting.CraftingStationType.Workbench &&
                InLeash(m_CraftStation.transform.position, in context))
                return true;

            m_CraftStation = null;
            float best = float.MaxValue;
            var all = Gameplay.Crafting.CraftingStation.All;
            for (int i = 0; i < all.Count; i++)
            {
                Gameplay.Crafting.CraftingStation station = all[i];
                if (station == null || !station.IsSpawned ||
                    station.StationType != Core.Crafting.CraftingStationType.Workbench ||
                    !InLeash(station.transform.position, in context))
                    continue;
                float d = (station.transform.position - eye).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    m_CraftStation = station;
                }
            }
            return m_CraftStation != null;
        }

        /// <summary>
        /// Returns true once the bot is in position with line of sight to the station's closest
        /// point. For desiredDistance 4 the tolerance is 0.35, so 3.65 to 4.35 m is accepted; at
        /// 3.0 m the bot turns 180° and walks away. For desiredDistance 2 the tolerance is 0, and
        /// anything at or under 2 m is accepted.
        /// </summary>
        private bool DriveToStation(Vector3 position, Vector3 eye, float yaw, float desiredDistance, out MotorInput input)
        {
            input = MotorInput.Idle(yaw);
            Vector3 point = m_CraftStation.ClosestPoint(eye);
            float distance = Vector3.Distance(eye, point);
            float tolerance = desiredDistance > OpenDistance ? InteractIntervalSeconds : 0f;
            if (distance <= desiredDistance + tolerance &&
                (desiredDistance <= OpenDistance || distance >= desiredDistance - tolerance) &&
                HasLineOfSight(eye, point, m_CraftStation.transform))
                return true;

            Vector3 to = m_CraftStation.transform.position - position;
            to.y = 0f;
            // On stuck detection the fixture idles this tick, and the unstick pause then hands the
            // following ticks to the controller.
            if (UpdateStuck(position))
            {
                m_UnstickUntil = m_Now + UnstickSeconds;
                m_ProgressTracking = false;
                m_StuckTime = 0f;
                return false;
            }
            // Atan2(x, z) gives Unity yaw with 0° along +Z. For example, to = (1, 0, 1) gives 45°,
            // and a near-zero vector keeps the current yaw.
            float yawDesired = to.sqrMagnitude > 1e-4f ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg : yaw;
            if (desiredDistance > OpenDistance && distance < desiredDistance - tolerance)
                yawDesired = Mathf.Repeat(yawDesired + 180f, 360f);
            // Sprint uses the horizontal distance from the feet to the station origin, not to its
            // closest point.
            MotorButtons buttons = to.magnitude > SprintDistance ? MotorButtons.Sprint : MotorButtons.None;
            input = new MotorInput(Vector2.up, Mathf.Repeat(yawDesired, 360f), buttons);
            return false;
        }

        /// <summary>
        /// Returns the first storage slot holding a gather tool of the given kind, or -1 when none
        /// exists or the catalog is missing.
        /// </summary>
        private static int FindToolSlot(PlayerInventory inventory, Core.Items.ToolKind kind)
        {
            if (inventory == null || inventory.Catalog == null)
                return -1;
            for (int slot = 0; slot < Core.Items.InventoryLayout.StorageSize; slot++)
            {
                Core.Items.ItemStack stack = inventory.GetSlot(slot);
                if (IsGatherTool(stack.IsEmpty ? null : inventory.Catalog.Get(stack.itemId), kind))
                    return slot;
            }
            return -1;
        }

        /// <summary>
        /// A tool needs a matching kind and positive gather power; a zero-power item of the right
        /// kind does not count.
        /// </summary>
        private static bool IsGatherTool(Core.Items.ItemDefinition item, Core.Items.ToolKind kind)
        {
            return item != null && item.tool.kind == kind && item.tool.gatherPower > 0;
        }

        /// <summary>
        /// Sums the counts of every storage stack of the item. An id the catalog does not know
        /// counts as 0.
        /// </summary>
        private static int ItemCount(PlayerInventory inventory, string itemId)
        {
            if (inventory == null || inventory.Catalog == null ||
                !inventory.Catalog.TryGetById(itemId, out _, out ushort id))
                return 0;
            int total = 0;
            for (int slot = 0; slot < Core.Items.InventoryLayout.StorageSize; slot++)
            {
                Core.Items.ItemStack stack = inventory.GetSlot(slot);
                if (!stack.IsEmpty && stack.itemId == id)
                    total += stack.count;
            }
            return total;
        }

        /// <summary>
        /// Always returns true, so a wait stage keeps the tick (idle) even on the call that marks
        /// it Failed. From the next tick the fixture hands control back.
        /// </summary>
        private bool CheckCraftTimeout(string step)
        {
            if (m_Now - m_CraftStageAt <= CraftStepTimeoutSeconds)
                return true;
            FailCraftFixture(step + " timed out");
            return true;
        }

        /// <summary>
        /// Every stage change restarts the stage clock that the waits and timeouts read. Unless
        /// keepStation is set, the station is dropped and EnsureCraftStation picks it again.
        /// </summary>
        private void SetCraftStage(CraftFixtureStage stage, bool keepStation = false)
        {
            m_CraftStage = stage;
            m_CraftStageAt = m_Now;
            if (!keepStation)
                m_CraftStation = null;
            // Drive stages start with fresh stuck tracking, so no-progress time left from looting
            // does not trigger an early unstick.
            if (stage == CraftFixtureStage.SeekAwayProbe || stage == CraftFixtureStage.SeekMissingProbe ||
                stage == CraftFixtureStage.SeekWorkbench)
            {
                m_ProgressTracking = false;
                m_StuckTime = 0f;
            }
        }

        /// <summary>
        /// Failed is terminal for the fixture until Reset; looting carries on normally afterwards.
        /// </summary>
        private void FailCraftFixture(string reason)
        {
            m_CraftStage = CraftFixtureStage.Failed;
            GqLog.Error(LogCategory, "Craft fixture failed reason=" + reason + " name=" + m_BotName);
        }

        /// <summary>
        /// Picks the next target in priority order: the nearest untried world item within
        /// PickupSearchRadius, then one gather node while none has been gathered yet, then a chest,
        /// then a bag. Returns false when nothing eligible is in the leash.
        /// </summary>
        private bool PickTarget(in BotWanderContext context, Vector3 eye, PlayerInventory inventory)
        {
            var item = NearestWorldItem(in context, eye);
            if (item != null)
            {
                SetTarget(null, item);
                return true;
            }

            // Gather once before scanning containers.
            if (!m_GatherDone)
            {
                var node = NearestGatherNode(in context, eye, inventory, out int slot);
                if (node != null)
                {
                    SetGatherTarget(node, slot);
                    return true;
                }
            }

            LootContainer container = null;
            // In contest mode every bot heads for the chest ranked 0 first. It falls back to the
            // nearest chest once that one is visited or outside this bot's leash.
            if (m_Contest)
            {
                container = ChestByIndex(0);
                if (container != null && (m_Visited.Contains(container.NetworkObjectId) ||
                    !InLeash(container.transform.position, in context)))
                    container = null;
            }
            if (container == null)
                container = NearestContainer(in context, eye, ContainerKind.Chest);
            // Bags are only considered when no unvisited chest is in the leash.
            LootContainer target = container != null ? container : NearestContainer(in context, eye, ContainerKind.Bag);
            if (target == null)
                return false;
            SetTarget(target, null);
            return true;
        }

        /// <summary>
        /// Returns true with either steering input or Idle; it returns false only on stuck
        /// detection. Containers and nodes are measured to their closest point, and world items to
        /// their origin.
        /// </summary>
        private bool StepSeek(PlayerInventory inventory, Vector3 eye, Vector3 position, float yaw, out MotorInput input)
        {
            input = default;
            Vector3 point = TargetPosition();
            Transform root = m_Target != null ? m_Target.transform : m_PickupTarget != null ? m_PickupTarget.transform : m_GatherTarget.transform;
            Vector3 touch = m_Target != null ? m_Target.ClosestPoint(eye) : m_GatherTarget != null ? m_GatherTarget.ClosestPoint(eye) : point;
            if (Vector3.Distance(eye, touch) <= OpenDistance && HasLineOfSight(eye, touch, root))
            {
                input = MotorInput.Idle(yaw);
                // Inside reach the bot stands still; requests are spaced by
                // InteractIntervalSeconds.
                if (m_Now < m_NextInteract)
                    return true;
                m_NextInteract = m_Now + InteractIntervalSeconds;
                if (m_PickupTarget != null)
                {
                    // The item is marked tried before the request, so it is never chosen again
                    // even if the pickup fails.
                    m_PickupsTried.Add(m_PickupTarget.NetworkObjectId);
                    inventory.RequestPickup(m_PickupTarget);
                    ClearTarget();
                    return true;
                }
                if (m_GatherTarget != null)
                {
                    // A tool outside the hotbar is moved into the selected hotbar slot (clamped to
                    // 0–4). The bot then treats that slot as the tool's slot on later ticks.
                    if (!Core.Items.InventoryLayout.IsHotbar(m_GatherToolSlot))
                    {
                        int hot = Mathf.Clamp((int)inventory.SelectedHotbar.Value, 0, 4);
                        inventory.RequestMove(m_GatherToolSlot, hot);
                        m_GatherToolSlot = hot;
                        return true;
                    }
                    // Waits until the slot actually holds a compatible tool after the move. If it
                    // never does, the visit timeout ends the target.
                    if (!IsCompatibleTool(inventory, m_GatherToolSlot, m_GatherTarget.Definition))
                        return true;
                    // Only one request per interaction interval: move, then select, then gather,
                    // each on a later tick.
                    if (inventory.SelectedHotbar.Value != m_GatherToolSlot)
                    {
                        inventory.RequestSelectHotbar(m_GatherToolSlot);
                        return true;
                    }
                    ulong nodeId = m_GatherTarget.NetworkObjectId;
                    string kind = m_GatherTarget.Definition != null ? m_GatherTarget.Definition.id : "unknown";
                    inventory.RequestGather(m_GatherTarget);
                    // The node is marked visited and the one-time gather flag set as soon as the
                    // request is sent; the outcome is only observed by the craft fixture through
                    // the wood_log count.
                    m_GatherVisited.Add(nodeId);
                    m_GatherDone = true;
                    if (m_CraftStage == CraftFixtureStage.SeekTree)
                        SetCraftStage(CraftFixtureStage.WaitGather);
                    GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                        "Gather node visited id={0} kind={1} result=requested name={2}", nodeId, kind, m_BotName));
                    ClearTarget();
                    return true;
                }
                // Each open request counts toward MaxOpenAttempts; StepView then waits for the
                // matching view.
                inventory.RequestOpenContainer(m_Target);
                m_OpenAttempts++;
                m_OpenSentAt = m_Now;
                m_Phase = Phase.Opening;
                m_ProgressTracking = false;
                return true;
            }

            // On stuck detection TryStep returns false now and during the unstick pause, and
            // tracking restarts afterwards.
            if (UpdateStuck(position))
            {
                m_UnstickUntil = m_Now + UnstickSeconds;
                m_ProgressTracking = false;
                m_StuckTime = 0f;
                return false;
            }

            Vector3 to = point - position;
            to.y = 0f;
            float yawDesired = to.sqrMagnitude > 1e-4f ? Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg : yaw;
            // Steers toward the target origin, not the touch point; reach is tested against the
            // touch point above.
            MotorButtons buttons = to.magnitude > SprintDistance ? MotorButtons.Sprint : MotorButtons.None;
            input = new MotorInput(Vector2.up, Mathf.Repeat(yawDesired, 360f), buttons);
            return true;
        }

        /// <summary>3 s without >0.3 m of displacement.</summary>
        private bool UpdateStuck(Vector3 position)
        {
            // The first call after a reset only arms tracking from the current position.
            if (!m_ProgressTracking)
            {
                m_ProgressTracking = true;
                m_ProgressWindowStart = m_Now;
                m_StuckTime = 0f;
                m_ProgressOrigin = position;
                return false;
            }
            // Example: ticks of 0.5 s while moving 0.1 m per window. Each 1 s window adds 1 s, and
            // the third window reaches 3 s and reports stuck. A window with at least 0.3 m of
            // movement sets the stuck time back to 0.
            float dt = m_Now - m_ProgressWindowStart;
            if (dt < ProgressWindowSeconds)
                return false;
            Vector3 moved = position - m_ProgressOrigin;
            moved.y = 0f;
            m_StuckTime = moved.sqrMagnitude < ProgressDistance * ProgressDistance ? m_StuckTime + dt : 0f;
            m_ProgressWindowStart = m_Now;
            m_ProgressOrigin = position;
            return m_StuckTime >= StuckSeconds;
        }

        /// <summary>
        /// Handles Opening and Viewing. A true return keeps the bot idle while it waits or takes; a
        /// false return follows FinishTarget and hands the tick to the controller.
        /// </summary>
        private bool StepView(PlayerInventory inventory, Vector3 eye, float yaw, out MotorInput input)
        {
            input = MotorInput.Idle(yaw);

            // A despawned container is finished as "closed" whatever the phase.
            if (m_Target == null || !m_Target.IsSpawned)
            {
                FinishTarget(inventory, "closed");
                return false;
            }

            var view = inventory.ClientContainer;
            // The view only counts when it is for this exact container and has its slot array.
            bool viewOk = view != null && view.Container == m_Target && view.Slots != null;
            if (m_Phase == Phase.Opening)
            {
                if (viewOk)
                {
                    m_Phase = Phase.Viewing;
                    m_HadView = true;
                    BeginView(view);
                }
                else if (m_Now - m_OpenSentAt < OpenTimeoutSeconds)
                {
                    return true; // Requested but unanswered; keep the brain owning movement input.
                }
                else if (m_OpenAttempts >= MaxOpenAttempts)
                {
                    FinishTarget(inventory, "timeout");
                    return false;
                }
                else
                {
                    // Going back to Seek makes TryStep route to StepSeek, which sends the next
                    // open request. m_OpenAttempts is kept because SetTarget is not called.
                    m_Phase = Phase.Seek;
                    return true;
                }
            }

            if (!viewOk)
            {
                // A view that goes away after being adopted means the server closed it.
                FinishTarget(inventory, m_HadView ? "closed" : "timeout");
                return false;
            }
            // A new generation restarts the taken mask, so slots already requested are asked for
            // again in the refreshed view.
            if (view.Generation != m_ViewGeneration)
                BeginView(view);
            if (m_Contest && ClientContext.ServerTime < m_ContestTakeAt)
                return true; // Wait for the next whole second of server time before taking.
            // Takes are spaced by TakeIntervalSeconds.
            if (m_Now < m_NextTake)
                return true;

            int next = NextSlotToTake(view, inventory);
            if (next >= 0)
            {
                // The slot's bit is set before the request, so each slot is asked for at most once
                // per generation even if it stays occupied.
                m_TakenMask |= 1u << next;
                m_NextTake = m_Now + TakeIntervalSeconds;
                m_LastTakeAt = m_Now;
                inventory.RequestTake(next, -1);
                return true;
            }

            // Every occupied slot has been asked; finish once the settle delay has passed.
            if (m_Now - m_LastTakeAt < CloseSettleSeconds || m_Now < m_NextInteract)
                return true;
            // Example: last take at 10.0 means the earliest finish is 10.3, and not before
            // m_NextInteract. The finish records the chest as visited and closes the view.
            FinishTarget(inventory, "looted");
            return false;
        }

        /// <summary>
        /// Starts take bookkeeping for a view generation. m_NextTake is set to now, so the first
        /// take can go out on this same tick. Server time 12.4 gives a contest take time of 13.0.
        /// </summary>
        private void BeginView(ClientContainerView view)
        {
            m_ViewGeneration = view.Generation;
            m_TakenMask = 0u;
            m_NextTake = m_Now;
            m_LastTakeAt = m_Now;
            m_ContestTakeAt = System.Math.Floor(ClientContext.ServerTime) + 1.0; // Next whole second of server time.
        }

        /// <summary>
        /// Returns the first occupied slot not yet requested, or -1. Only the first 32 slots are
        /// scanned, matching the width of the mask. During AcquireAxe a pass for axes runs first.
        /// </summary>
        private int NextSlotToTake(ClientContainerView view, PlayerInventory inventory)
        {
            int count = Mathf.Min(view.Slots.Length, 32);
            if (m_CraftStage == CraftFixtureStage.AcquireAxe && inventory != null && inventory.Catalog != null)
            {
                for (int i = 0; i < count; i++)
                {
                    Core.Items.ItemStack stack = view.Slots[i];
                    if ((m_TakenMask & (1u << i)) == 0 && !stack.IsEmpty &&
                        IsGatherTool(inventory.Catalog.Get(stack.itemId), Core.Items.ToolKind.Axe))
                        return i;
                }
            }
            for (int i = 0; i < count; i++)
            {
                if ((m_TakenMask & (1u << i)) == 0 && !view.Slots[i].IsEmpty)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Closes whatever view is open, rate-limited by m_NextInteract so repeated ticks send at
        /// most one close per interval.
        /// </summary>
        private void CloseStrayView(PlayerInventory inventory)
        {
            if (inventory.ClientContainer != null && m_Now >= m_NextInteract)
            {
                m_NextInteract = m_Now + InteractIntervalSeconds;
                inventory.RequestCloseContainer();
            }
        }

        /// <summary>
        /// Records the visit in the set matching the target kind, logs container results (chest by
        /// index, bag by id), closes any open view and clears the target.
        /// </summary>
        private void FinishTarget(PlayerInventory inventory, string result)
        {
            if (m_Target != null)
            {
                ulong id = m_Target.NetworkObjectId;
                m_Visited.Add(id);
                if (m_Target.Kind == ContainerKind.Chest)
                    GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                        "Loot chest visited index={0} result={1}", ChestIndexOf(m_Target), result));
                else
                    GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                        "Loot bag visited id={0} result={1}", id, result));
            }
            else if (m_PickupTarget != null)
                m_PickupsTried.Add(m_PickupTarget.NetworkObjectId);
            else if (m_GatherTarget != null)
                m_GatherVisited.Add(m_GatherTarget.NetworkObjectId);

            if (inventory.ClientContainer != null)
            {
                // The close pushes the next interaction past any pending one. For example,
                // m_NextInteract 10.2 at m_Now 10.0 becomes 10.55.
                m_NextInteract = Mathf.Max(m_NextInteract, m_Now) + InteractIntervalSeconds;
                inventory.RequestCloseContainer();
            }
            ClearTarget();
        }

        /// <summary>
        /// Starts a pickup or container visit. The visit clock, open attempts and stuck tracking
        /// all restart here.
        /// </summary>
        private void SetTarget(LootContainer container, WorldItem item)
        {
            m_Target = container;
            m_PickupTarget = item;
            m_GatherTarget = null;
            m_GatherToolSlot = -1;
            m_TargetSince = m_Now;
            m_Phase = Phase.Seek;
            m_OpenAttempts = 0;
            m_HadView = false;
            m_ProgressTracking = false;
            m_StuckTime = 0f;
        }

        /// <summary>
        /// Same reset as SetTarget, but for a gather node and the storage slot of the tool chosen
        /// for it.
        /// </summary>
        private void SetGatherTarget(Gameplay.Gathering.GatherableNode node, int toolSlot)
        {
            m_Target = null;
            m_PickupTarget = null;
            m_GatherTarget = node;
            m_GatherToolSlot = toolSlot;
            m_TargetSince = m_Now;
            m_Phase = Phase.Seek;
            m_OpenAttempts = 0;
            m_HadView = false;
            m_ProgressTracking = false;
            m_StuckTime = 0f;
        }

        /// <summary>
        /// Clears the target and per-target state. m_TargetSince is left alone because it is only
        /// read while a target exists.
        /// </summary>
        private void ClearTarget()
        {
            m_Target = null;
            m_PickupTarget = null;
            m_GatherTarget = null;
            m_GatherToolSlot = -1;
            m_Phase = Phase.Seek;
            m_OpenAttempts = 0;
            m_HadView = false;
            m_ProgressTracking = false;
            m_StuckTime = 0f;
        }

        /// <summary>
        /// A container is live while spawned and unvisited. A gather node is live while spawned,
        /// available and unvisited. A world item is live while spawned and non-empty.
        /// </summary>
        private bool HasLiveTarget()
        {
            if (m_Target != null)
            {
                return m_Target.IsSpawned && !m_Visited.Contains(m_Target.NetworkObjectId);
            }
            if (m_GatherTarget != null)
                return m_GatherTarget.IsSpawned && m_GatherTarget.IsAvailable && !m_GatherVisited.Contains(m_GatherTarget.NetworkObjectId);
            return m_PickupTarget != null && m_PickupTarget.IsSpawned && !m_PickupTarget.ClientStack.IsEmpty;
        }

        private Vector3 TargetPosition()
        {
            if (m_Target != null)
                return m_Target.transform.position;
            if (m_GatherTarget != null)
                return m_GatherTarget.transform.position;
            // Vector3.zero when there is no target; TryStep always replaces the target before
            // steering in that case.
            return m_PickupTarget != null ? m_PickupTarget.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Nearest unvisited spawned container of the given kind inside the leash, by squared
        /// distance from the eye, or null.
        /// </summary>
        private LootContainer NearestContainer(in BotWanderContext context, Vector3 eye, ContainerKind kind)
        {
            var all = LootContainer.All;
            LootContainer best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < all.Count; i++)
            {
                LootContainer c = all[i];
                if (c == null || !c.IsSpawned || c.Kind != kind || m_Visited.Contains(c.NetworkObjectId))
                    continue;
                Vector3 position = c.transform.position;
                if (!InLeash(position, in context))
                    continue;
                float d = (position - eye).sqrMagnitude;
                if (d < bestD)
                {
                    best = c;
                    bestD = d;
                }
            }
            return best;
        }

        private WorldItem NearestWorldItem(in BotWanderContext context, Vector3 eye)
        {
            var all = WorldItem.All;
            WorldItem best = null;
            // Starting the best distance at the squared search radius limits items to 15 m from
            // the eye. Because the comparison is <=, a later item at the same distance wins.
            float bestD = PickupSearchRadius * PickupSearchRadius;
            for (int i = 0; i < all.Count; i++)
            {
                WorldItem w = all[i];
                if (w == null || !w.IsSpawned || w.ClientStack.IsEmpty || m_PickupsTried.Contains(w.NetworkObjectId))
                    continue;
                Vector3 position = w.transform.position;
                float d = (position - eye).sqrMagnitude;
                if (d <= bestD && InLeash(position, in context))
                {
                    best = w;
                    bestD = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Nearest available, unvisited node in the leash that the bot has a usable tool for.
        /// toolSlot is the tool chosen for that node, or -1 when the method returns null.
        /// </summary>
        private Gameplay.Gathering.GatherableNode NearestGatherNode(in BotWanderContext context, Vector3 eye, PlayerInventory inventory, out int toolSlot)
        {
            toolSlot = -1;
            var nodes = Gameplay.Gathering.GatherableNode.All;
            Gameplay.Gathering.GatherableNode best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < nodes.Count; i++)
            {
                Gameplay.Gathering.GatherableNode node = nodes[i];
                if (node == null || !node.IsSpawned || !node.IsAvailable || node.Definition == null ||
                    m_GatherVisited.Contains(node.NetworkObjectId) || !InLeash(node.transform.position, in context))
                    continue;
                int tool = CompatibleHotbarTool(inventory, node.Definition);
                if (tool < 0)
                    continue;
                float d = (node.transform.position - eye).sqrMagnitude;
                if (d < bestD)
                {
                    best = node;
                    bestD = d;
                    toolSlot = tool;
                }
            }
            return best;
        }

        /// <summary>
        /// For nodes needing no tool, returns the selected hotbar index. Otherwise it scans all
        /// storage slots for the highest-power tool of the required kind that meets the node's
        /// minimum power. Between equal powers, a hotbar slot replaces a non-hotbar one, never the
        /// reverse. Returns -1 if none qualifies.
        /// </summary>
        private static int CompatibleHotbarTool(PlayerInventory inventory, Core.Gathering.GatherNodeDefinition node)
        {
            if (inventory == null || inventory.Catalog == null || node == null)
                return -1;
            if (node.requiredTool == Core.Items.ToolKind.None)
                return inventory.SelectedHotbar.Value;
            int slot = -1;
            int bestPower = -1;
            for (int i = 0; i < Core.Items.InventoryLayout.StorageSize; i++)
            {
                Core.Items.ItemStack stack = inventory.GetSlot(i);
                Core.Items.ItemDefinition item = stack.IsEmpty ? null : inventory.Catalog.Get(stack.itemId);
                if (item == null || item.tool.kind != node.requiredTool || item.tool.gatherPower < node.minimumPower)
                    continue;
                if (item.tool.gatherPower > bestPower || (item.tool.gatherPower == bestPower &&
                    Core.Items.InventoryLayout.IsHotbar(i) && !Core.Items.InventoryLayout.IsHotbar(slot)))
                {
                    slot = i;
                    bestPower = item.tool.gatherPower;
                }
            }
            return slot;
        }

        /// <summary>
        /// Rechecks the chosen slot against the node's tool requirements. The slot must be a
        /// storage slot even for nodes that need no tool.
        /// </summary>
        private static bool IsCompatibleTool(PlayerInventory inventory, int slot, Core.Gathering.GatherNodeDefinition node)
        {
            if (inventory == null || inventory.Catalog == null || node == null ||
                !Core.Items.InventoryLayout.IsStorage(slot))
                return false;
            if (node.requiredTool == Core.Items.ToolKind.None)
                return true;
            Core.Items.ItemStack stack = inventory.GetSlot(slot);
            Core.Items.ItemDefinition item = stack.IsEmpty ? null : inventory.Catalog.Get(stack.itemId);
            return item != null && item.tool.kind == node.requiredTool && item.tool.gatherPower >= node.minimumPower;
        }

        /// <summary>
        /// Horizontal distance check against the leash circle. A radius of float.MaxValue means no
        /// limit, and a negative radius is treated as 0.
        /// </summary>
        private static bool InLeash(Vector3 point, in BotWanderContext context)
        {
            Vector3 d = point - context.LeashCenter;
            d.y = 0f;
            float radius = Mathf.Max(0f, context.LeashRadius);
            return radius >= float.MaxValue || d.sqrMagnitude <= radius * radius;
        }

        /// <summary>Chest index: rank of the nearest authored anchor, else order by network id among spawned chests. Cached until Reset.</summary>
        private int ChestIndexOf(LootContainer chest)
        {
            ulong id = chest.NetworkObjectId;
            if (m_ChestIndex.TryGetValue(id, out int cached))
                return cached;

            // An anchor match wins. Otherwise the index is the number of spawned chests with a
            // smaller network id: with ids 5, 9 and 12 spawned, chest 12 gets index 2.
            int index = AnchorRankAt(chest.transform.position);
            if (index < 0)
            {
                index = 0;
                var all = LootContainer.All;
                for (int i = 0; i < all.Count; i++)
                {
                    LootContainer c = all[i];
                    if (c != null && c.IsSpawned && c.Kind == ContainerKind.Chest && c.NetworkObjectId < id)
                        index++;
                }
            }
            // Cached permanently until Reset, even if chests spawn or despawn later and the
            // fallback count would change.
            m_ChestIndex[id] = index;
            return index;
        }

        /// <summary>
        /// Returns the first spawned chest whose index matches. Every chest it scans gets its index
        /// computed and cached along the way.
        /// </summary>
        private LootContainer ChestByIndex(int index)
        {
            var all = LootContainer.All;
            for (int i = 0; i < all.Count; i++)
            {
                LootContainer c = all[i];
                if (c != null && c.IsSpawned && c.Kind == ContainerKind.Chest && ChestIndexOf(c) == index)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Loads anchors once and sorts them by anchorIndex. The rank returned is the position in
        /// that sorted list, not the anchorIndex value. The nearest anchor within 1.5 m wins, and
        /// on equal distance the later one does.
        /// </summary>
        private int AnchorRankAt(Vector3 position)
        {
            if (!m_AnchorsLoaded)
            {
                m_AnchorsLoaded = true;
                m_Anchors.Clear();
                m_Anchors.AddRange(Object.FindObjectsByType<ChestAnchor>(FindObjectsInactive.Exclude));
                m_Anchors.Sort((a, b) => a.anchorIndex.CompareTo(b.anchorIndex));
            }
            int rank = -1;
            float best = AnchorMatchDistance * AnchorMatchDistance;
            for (int i = 0; i < m_Anchors.Count; i++)
            {
                ChestAnchor anchor = m_Anchors[i];
                if (anchor == null)
                    continue;
                float d = (anchor.transform.position - position).sqrMagnitude;
                if (d <= best)
                {
                    rank = i;
                    best = d;
                }
            }
            return rank;
        }

        // ---------------- Invariant probe (-botLootProbe) ----------------

        private void RunProbe(PlayerInventory inventory, PlayerAvatar avatar, Vector3 position)
        {
            if (m_ProbeFarSent && m_ProbeForeignSent && m_ProbeMalformedSent)
                return;
            if (m_ProbeStartedAt < 0f)
                m_ProbeStartedAt = m_Now;
            bool expired = m_Now - m_ProbeStartedAt >= ProbeGiveUpSeconds;

            if (!m_ProbeFarSent)
            {
                var far = FarthestChest(position, out float distance);
                if (far != null)
                {
                    m_ProbeFarSent = true;
                    inventory.RequestOpenRaw(far.NetworkObjectId);
                    GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                        "Loot probe open far chest index={0} dist={1:0.0}", ChestIndexOf(far), distance));
                }
                else if (expired)
                {
                    m_ProbeFarSent = true;
                    GqLog.Warn(LogCategory, "Loot probe: no chest spawned; far-chest open not sent");
                }
            }

            if (!m_ProbeForeignSent)
            {
                var other = OtherAvatar(avatar);
                if (other != null)
                {
                    m_ProbeForeignSent = true;
                    inventory.RequestOpenRaw(other.NetworkObjectId);
                    GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                        "Loot probe open foreign avatar id={0}", other.NetworkObjectId));
                }
                else if (expired)
                {
                    m_ProbeForeignSent = true;
                    GqLog.Warn(LogCategory, "Loot probe: no other avatar spawned; foreign open not sent");
                }
            }

            if (!m_ProbeMalformedSent)
            {
                m_ProbeMalformedSent = true;
                inventory.RequestMoveRaw(ProbeMalformedSlot, 1, 0);
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Loot probe move from={0} to=1", ProbeMalformedSlot));
            }
            // Each call until all three are sent pushes the next interaction at least one interval
            // ahead, so the bot's own requests do not overlap the probe's.
            m_NextInteract = Mathf.Max(m_NextInteract, m_Now + InteractIntervalSeconds);
        }

        /// <summary>
        /// Farthest spawned chest from the given position, with no leash limit. The distance out is
        /// 0 when there is no chest.
        /// </summary>
        private static LootContainer FarthestChest(Vector3 position, out float distance)
        {
            var all = LootContainer.All;
            LootContainer best = null;
            distance = 0f;
            for (int i = 0; i < all.Count; i++)
            {
                LootContainer c = all[i];
                if (c == null || !c.IsSpawned || c.Kind != ContainerKind.Chest)
                    continue;
                float d = Vector3.Distance(position, c.transform.position);
                if (best == null || d > distance)
                {
                    best = c;
                    distance = d;
                }
            }
            return best;
        }

        /// <summary>
        /// First spawned avatar in list order that is not this bot's own.
        /// </summary>
        private static PlayerAvatar OtherAvatar(PlayerAvatar self)
        {
            var all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar a = all[i];
                if (a != null && a != self && a.IsSpawned)
                    return a;
            }
            return null;
        }

        // ---------------- World-drop test (-botLootDrop) ----------------

        /// <summary>Once the bot holds enough items, drops one item, twice when the chosen stack holds two or more.</summary>
        private void RunDropTest(PlayerInventory inventory, PlayerAvatar avatar)
        {
            if (m_DropDone || m_LastItems < DropTestMinItems)
                return;
            // Picks the first non-empty slot, replaced by the first stack of two or more if the
            // current pick holds fewer. With slot 0 holding 1 item and slot 3 holding 5, slot 3 is
            // chosen.
            int slot = -1;
            for (int i = 0; i < Core.Items.InventoryLayout.StorageSize; i++)
            {
                Core.Items.ItemStack candidate = inventory.GetSlot(i);
                if (!candidate.IsEmpty && (slot < 0 || (candidate.count >= 2 && inventory.GetSlot(slot).count < 2)))
                    slot = i;
            }
            if (slot < 0)
                return;
            // Marked done before sending, so the test runs once per Reset. Both drop requests are
            // sent on the same tick, one item each.
            m_DropDone = true;
            Core.Items.ItemStack stack = inventory.GetSlot(slot);
            int drops = stack.count >= 2 ? 2 : 1;
            for (int i = 0; i < drops; i++)
                inventory.RequestDrop(slot, 1);
            string name = avatar.Name;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Loot drop slot={0} item={1} n=1 drops={2} name={3}", slot, stack.itemId, drops, string.IsNullOrEmpty(name) ? m_BotName : name));
        }

        /// <summary>
        /// Sums counts across all TotalSlots, not only storage, and logs only when the total
        /// changes. The stored total is what RunDropTest compares against DropTestMinItems.
        /// </summary>
        private void LogItemTotal(PlayerInventory inventory, PlayerAvatar avatar)
        {
            int total = 0;
            for (int i = 0; i < Core.Items.InventoryLayout.TotalSlots; i++)
            {
                Core.Items.ItemStack stack = inventory.GetSlot(i);
                if (!stack.IsEmpty)
                    total += stack.count;
            }
            if (total == m_LastItems)
                return;
            m_LastItems = total;
            string name = avatar.Name;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Loot items={0} name={1}", total, string.IsNullOrEmpty(name) ? m_BotName : name));
        }

        /// <summary>
        /// Seek covers walking to any target. Opening follows an open request, and Viewing follows
        /// adoption of the matching view.
        /// </summary>
        private enum Phase : byte
        {
            Seek = 0,
            Opening = 1,
            Viewing = 2,
        }

        /// <summary>
        /// Stages run in declared order: two station probes, axe, gather, plank, stick, sword.
        /// Complete and Failed end the fixture.
        /// </summary>
        private enum CraftFixtureStage : byte
        {
            Disabled = 0,
            SeekAwayProbe = 1,
            WaitAwayProbe = 2,
            SeekMissingProbe = 3,
            WaitMissingProbe = 4,
            AcquireAxe = 5,
            SeekTree = 6,
            WaitGather = 7,
            StartPlank = 8,
            WaitPlank = 9,
            StartStick = 10,
            WaitStick = 11,
            SeekWorkbench = 12,
            WaitWoodenSword = 13,
            Complete = 14,
            Failed = 15,
        }

        private static bool IsWorldInteractionAllowed()
        {
            var match = MatchControllerBase.Active;
            // World interaction is allowed only while an active, spawned match is running and
            // movement is not frozen.
            return match != null && match.IsSpawned && match.IsMatchRunning && !match.IsMovementFrozen;
        }

        private static Vector3 EyeOf(Vector3 feet, Core.Config.InteractionSettings settings)
        {
            // Uses the configured eye height when positive, otherwise 1.6 m above the feet.
            float height = settings != null && settings.eyeHeight > 0f ? settings.eyeHeight : DefaultEyeHeight;
            return feet + Vector3.up * height;
        }

        /// <summary>
        /// A point under 1 cm away counts as visible. Triggers, colliders under the target's own
        /// transform and any avatar are ignored. Only a hit more than 0.05 m short of the point
        /// blocks.
        /// </summary>
        private static bool HasLineOfSight(Vector3 eye, Vector3 point, Transform targetRoot)
        {
            Vector3 d = point - eye;
            float distance = d.magnitude;
            if (distance < 0.01f)
                return true;
            int hits = Physics.RaycastNonAlloc(eye, d / distance, s_Hits, distance, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var collider = s_Hits[i].collider;
                if (collider == null || collider.transform.IsChildOf(targetRoot) ||
                    collider.GetComponentInParent<PlayerAvatar>() != null)
                    continue;
                if (s_Hits[i].distance < distance - LineOfSightTolerance)
                    return false;
            }
            return true;
        }
    }
}
