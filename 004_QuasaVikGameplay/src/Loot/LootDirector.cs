using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Core.Interaction;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuasaVik.Gameplay.Loot
{
    /// <summary>
    /// The server-authoritative loot service of a match.
    /// On a listening server it spawns every chest at its <see cref="ChestAnchor"/> and
    /// fills it from the per chest deterministic seed; it owns the item ledger that audits
    /// every create and destroy; it spawns bags and networked loot objects and
    /// sweeps all item containers on a fixed cadence and at match end. Combat and end of
    /// match state are read from <see cref="LootMatchGate"/>. <see cref="Server"/> is the
    /// global handle.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LootDirector : MonoBehaviour
    {
        /// <summary>The listening loot director of this process, or null.</summary>
        public static LootDirector Server { get; private set; }

        /// <summary>
        /// The match seed. It is derived once in <see cref="ServerStart"/> (manifest, then
        /// launch argument, then a CSPRNG draw as the logged fallback) and is the single root
        /// of every tier and contents seed in the match.
        /// </summary>
        public int MatchSeed { get; private set; }

        /// <summary>The per match add/destroy audit.</summary>
        public ItemLedger Ledger { get; private set; }

        /// <summary>The server only ground item and loot bag service.</summary>
        public WorldItemService WorldItems { get; private set; }

        /// <summary>Every item container this director manages, static chests and bags.</summary>
        public IReadOnlyList<LootContainer> Containers => m_Containers;

        /// <summary>The match's authored loot data.</summary>
        internal LootConfig Config => lootConfig;

        /// <summary>The item definition catalogue.</summary>
        internal ItemDatabase Catalog => itemDatabase;

        /// <summary>The interaction tuning; per component when authored, project defaults otherwise.</summary>
        internal InteractionSettings Interaction => m_Interaction ?? (m_Interaction = CreateInteractionSettings());

        /// <summary>The generic ground item prefab.</summary>
        internal NetworkObject WorldItemPrefab => worldItemPrefab;

        /// <summary>Netcode server time; the unscaled clock before the manager exists.</summary>
        internal double ServerNow => m_NetworkManager != null
                                         ? m_NetworkManager.ServerTime.Time
                                         : Time.unscaledTimeAsDouble;

        private const string LogCategory = "Loot";
        private const float SweepIntervalSeconds = 0.2f;
        private const float AutoPickupIntervalSeconds = 0.1f;
        private const float ExpiryIntervalSeconds = 1f;
        private const float AutoPickupPrefilterMargin = 2f;

        [Tooltip("Loot tables and tuning (nulled in client builds).")]
        [SerializeField] private LootConfig lootConfig;

        [Tooltip("Interaction tuning.")]
        [SerializeField] private InteractionConfig interactionConfig;

        [Tooltip("Item catalogue.")]
        [SerializeField] private ItemDatabase itemDatabase;

        [Tooltip("Chest prefabs by tier: [0] = T1, [1] = T2, [2] = T3.")]
        [SerializeField] private NetworkObject[] chestPrefabsByTier;

        [Tooltip("Loot bag prefab.")]
        [SerializeField] private NetworkObject lootBagPrefab;

        [Tooltip("World item prefab.")]
        [SerializeField] private NetworkObject worldItemPrefab;

        private NetworkManager m_NetworkManager;
        private InteractionSettings m_Interaction;
        private bool m_Refilled;
        private bool m_HasStarted;
        private bool m_WaitingForServerStart;
        private bool m_Subscribed;
        private bool m_SpeedChecked;
        private bool m_WasEnded;
        private int m_NextContainerIndex;
        // Per chest scratch used by the refill.
        private readonly List<ContainerContents> m_RefillContents = new List<ContainerContents>();
        private readonly List<int> m_RefillEligible = new List<int>();
        private readonly List<LootContainer> m_Containers = new List<LootContainer>();
        private readonly List<LootChest> m_Chests = new List<LootChest>();
        private readonly List<LootContainer> m_ContainerScratch = new List<LootContainer>();
        private readonly List<PlayerInventory> m_ViewerScratch = new List<PlayerInventory>();
        private readonly List<WorldItem> m_ItemScratch = new List<WorldItem>();
        private readonly List<string> m_Mismatches = new List<string>();
        private readonly StringBuilder m_Line = new StringBuilder(256);
        private float m_NextSweepAt;
        private float m_NextAutoPickupAt;
        private float m_NextExpiryAt;
        private float m_NextAuditAt;

        // Refills the chests the refill policy selects with a fresh generation. Runs once
        // per match: a second request is logged and does nothing.
        internal void ServerRefill()
        {
            // Only the registered server director with a live ledger may refill; any other
            // instance would ledger against a missing audit.
            if (!ReferenceEquals(Server, this) || Ledger == null) { return; }
            if (m_Refilled)
            {
                GqLog.Warn(LogCategory, "Chest refill requested again this match; ignored.");
                return;
            }
            // The flag is set before any work, so a refill that throws part way still counts as
            // the one refill of the match.
            m_Refilled = true;
            m_RefillContents.Clear();
            // Spawned chests contribute their contents, the others a null entry; the planner
            // picks the eligible ones and the fresh fill carries the advanced generation in
            // its per chest seed.
            int nextGeneration = 1;
            for (int i = 0; i < m_Chests.Count; i++)
            {
                LootChest chest = m_Chests[i];
                ContainerContents c = chest != null && chest.IsSpawned ? chest.Contents : null;
                m_RefillContents.Add(c);
                if (c != null)
                {
                    // A generation at ushort.MaxValue wraps to 1 rather than overflowing;
                    // otherwise the next is one more, and the largest across spawned chests is
                    // only reported in the log line.
                    int generation = c.Generation == ushort.MaxValue ? 1 : c.Generation + 1;
                    if (generation > nextGeneration) { nextGeneration = generation; }
                }
            }
            int refilled = ChestRefillPlanner.SelectEligible(
                m_RefillContents, lootConfig.refillPolicy, m_RefillEligible);
            int chestsTotal = 0;
            for (int i = 0; i < m_RefillContents.Count; i++)
            {
                if (m_RefillContents[i] != null) { chestsTotal++; }
            }
            GqLog.Info(LogCategory, string.Format(
                CultureInfo.InvariantCulture, "Refill chests={0}/{1} generation={2}",
                refilled, chestsTotal, nextGeneration));
            for (int i = 0; i < m_RefillEligible.Count; i++)
            {
                // Eligible indices point into m_Chests because m_RefillContents was built in the
                // same order; the planner is given null entries for unspawned chests so the
                // indices stay aligned.
                LootChest chest = m_Chests[m_RefillEligible[i]];
                ContainerContents contents = chest.Contents;
                // Each stack still held from the previous fill is ledgered as destroyed before
                // the new fill is created.
                for (int slot = 0; slot < contents.SlotCount; slot++)
                {
                    ItemStack held = contents.Get(slot);
                    if (!held.IsEmpty) { Ledger.Destroyed(held.itemId, held.count, LedgerSource.ChestRefillDiscard); }
                }
                FillChest(chest);
            }
            m_RefillContents.Clear();
            m_RefillEligible.Clear();
        }

        /// <summary>
        /// Instantiates <paramref name="prefab"/> in this director's scene and spawns it on the
        /// listening server, optionally gated by relevance. A failed spawn destroys the instance
        /// and rethrows.
        /// </summary>
        public NetworkObject SpawnNetworked(NetworkObject prefab, Vector3 pos, Quaternion rot, bool gateByRelevance = false)
        {
            if (prefab == null) { throw new ArgumentNullException(nameof(prefab)); }
            if (m_NetworkManager == null || !m_NetworkManager.IsServer || !m_NetworkManager.IsListening)
            {
                throw new InvalidOperationException("Loot objects are spawned by a listening server only.");
            }
            // The instance is named after the prefab so the log lines that use the name do not
            // carry the clone suffix.
            NetworkObject instance = Instantiate(prefab, pos, rot);
            instance.name = prefab.name;
            // Relevance gating is applied before Spawn so that the first spawn already respects
            // visibility.
            if (gateByRelevance) { LootRelevance.GateByRelevance(instance); }
            try
            {
                Scene scene = gameObject.scene;
                // Instantiate places the object in the active scene; moving it into this
                // director's scene ties its lifetime to that scene.
                if (scene.IsValid() && scene.isLoaded && instance.gameObject.scene != scene)
                {
                    SceneManager.MoveGameObjectToScene(instance.gameObject, scene);
                }
                instance.Spawn(true);
            }
            catch
            {
                if (instance != null) { Destroy(instance.gameObject); }
                throw;
            }
            return instance;
        }

        // Spawns a relevance gated bag holding the non empty stacks and registers it as a
        // container; null when nothing is given, the stacks exceed one bag or the spawn fails.
        internal LootBag SpawnBag(Vector3 position, IReadOnlyList<ItemStack> stacks)
        {
            if (stacks == null || Ledger == null || !ReferenceEquals(Server, this)) { return null; }
            // The capacity is capped at 32, the most stacks one bag holds, so a long input list
            // does not preallocate beyond what can be kept.
            var kept = new List<ItemStack>(Math.Min(stacks.Count, 32));
            for (int i = 0; i < stacks.Count; i++)
            {
                if (!stacks[i].IsEmpty) { kept.Add(stacks[i]); }
            }
            if (kept.Count == 0) { return null; }
            // An oversized drop yields no bag at all rather than a partial one, so no stacks are
            // split between a bag and nowhere.
            if (kept.Count > 32)
            {
                GqLog.Warn(LogCategory, string.Format(
                               "A bag holds at most {0} stacks ({1} given); no bag.", 32, kept.Count));
                return null;
            }
            if (lootBagPrefab == null)
            {
                GqLog.Error(LogCategory, "LootDirector has no loot bag prefab; no bag.");
                return null;
            }
            LootBag bag;
            try
            {
                NetworkObject instance = SpawnNetworked(lootBagPrefab, position, Quaternion.identity, true);
                bag = instance.GetComponent<LootBag>();
                // A prefab without LootBag has already been spawned, so it is despawned here
                // rather than left as an empty networked object.
                if (bag == null)
                {
                    instance.Despawn();
                    GqLog.Error(LogCategory, "Loot bag prefab '" + lootBagPrefab.name + "' has no LootBag component; no bag.");
                    return null;
                }
            }
            catch (Exception e)
            {
                GqLog.Error(LogCategory, "Failed to spawn a loot bag: " + e.Message);
                Debug.LogException(e);
                return null;
            }
            // Bag indices continue after the chest indices, which SpawnChests sets once all chests
            // exist, so bags and chests never share a container index.
            bag.ServerInitialize(m_NextContainerIndex++, kept.Count);
            bag.ServerSetAll(kept);
            m_Containers.Add(bag);
            return bag;
        }

        /// <summary>
        /// Statics survive a play session without a domain reload; clearing here keeps a stale
        /// director from answering as Server.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Server = null;
        }

        private void Awake()
        {
            m_NetworkManager = NetworkManager.Singleton;
        }

        private void Start()
        {
            if (m_NetworkManager == null)
            {
                m_NetworkManager = NetworkManager.Singleton;
            }
            if (m_NetworkManager == null)
            {
                GqLog.Warn(LogCategory,
                           "No NetworkManager in '" + gameObject.scene.name
                           + "'; no loot is spawned (start from the Bootstrap scene).");
                return;
            }
            if (m_NetworkManager.IsServer && m_NetworkManager.IsListening)
            {
                ServerStart();
            }
            else if (!m_NetworkManager.IsClient)
            {
                // This instance exists before the server starts: the scene may load before
                // the boot flow starts the host.
                m_WaitingForServerStart = true;
                m_NetworkManager.OnServerStarted += OnServerStarted;
            }
        }

        private void OnDestroy()
        {
            // The handler is removed both here and in OnServerStarted, and the flag guards against
            // removing it twice.
            if (m_WaitingForServerStart && m_NetworkManager != null)
            {
                m_NetworkManager.OnServerStarted -= OnServerStarted;
                m_WaitingForServerStart = false;
            }
            if (m_Subscribed)
            {
                m_Subscribed = false;
                LootMatchGate.ChestRefillRequested -= OnChestRefillRequested;
                PlayerAvatar.Eliminated -= OnAvatarEliminated;
            }
            if (ReferenceEquals(Server, this)) { Server = null; }
        }

        private void OnServerStarted()
        {
            if (m_WaitingForServerStart && m_NetworkManager != null)
            {
                m_NetworkManager.OnServerStarted -= OnServerStarted;
                m_WaitingForServerStart = false;
            }
            // this != null is the Unity destroyed-object check: the director may be destroyed
            // before the server-started event fires.
            if (this != null && m_NetworkManager != null && m_NetworkManager.IsServer)
            {
                ServerStart();
            }
        }

        private void ServerStart()
        {
            // ServerStart can be reached from Start and from the server-started event; the flag
            // makes it run once.
            if (m_HasStarted) { return; }
            m_HasStarted = true;
            if (lootConfig == null)
            {
                GqLog.Error(LogCategory, "LootConfig missing (client build used as server?)");
                return;
            }
            // A second director keeps Server unchanged and never subscribes, so only one ledger
            // exists per process.
            if (Server != null && !ReferenceEquals(Server, this))
            {
                GqLog.Warn(LogCategory, "A second LootDirector in '" + gameObject.scene.name + "' is ignored.");
                return;
            }
            Server = this;
            lootConfig.ClampRuntime();
            m_Interaction = CreateInteractionSettings();
            Ledger = new ItemLedger();
            WorldItems = new WorldItemService(this);
            // The shared match seed: the bootstrap's manifest value wins, then the launch
            // argument, then a CSPRNG draw as the fallback of a scene that started without
            // the Bootstrap handoff (logged with its source).
            int? manifestSeed = GameNetworkBootstrap.Instance != null
                ? GameNetworkBootstrap.Instance.MatchSeed
                : null;
            int? argSeed = LaunchArguments.Current.Seed;
            string seedSource;
            if (manifestSeed.HasValue)
            {
                MatchSeed = manifestSeed.Value;
                seedSource = "manifest";
            }
            else
            {
                // GetInt32 with int.MaxValue returns 0 up to int.MaxValue minus one, so a drawn
                // seed is never negative.
                MatchSeed = argSeed ?? RandomNumberGenerator.GetInt32(int.MaxValue);
                seedSource = argSeed.HasValue ? "arg" : "random";
            }
            // Subscriptions come before the chests spawn, and m_Subscribed lets OnDestroy remove
            // exactly what was added.
            LootMatchGate.ChestRefillRequested += OnChestRefillRequested;
            PlayerAvatar.Eliminated += OnAvatarEliminated;
            m_Subscribed = true;
            // Starts the visibility counts of this match from zero.
            LootRelevance.TakeVisibilityCounts(out _, out _);
            SpawnChests(seedSource);
            float now = Time.unscaledTime;
            m_NextSweepAt = now + SweepIntervalSeconds;
            m_NextAutoPickupAt = now + AutoPickupIntervalSeconds;
            m_NextExpiryAt = now + ExpiryIntervalSeconds;
            // The first periodic audit runs fifteen seconds after start and then every fifteen
            // seconds until the match ends.
            m_NextAuditAt = now + 15f;
        }

        // Spawns a chest at every anchor in anchor order (drawing its tier when the config
        // randomizes tiers) and initializes it with its container index, then fills each from
        // its own derived seed. Anchors whose tier prefab is missing are skipped one by one.
        private void SpawnChests(string seedSource)
        {
            List<ChestAnchor> anchors = CollectAnchors();
            int slotCount = lootConfig.ClampedChestSlotCount;
            int t1 = 0;
            int t2 = 0;
            int t3 = 0;
            // The anchor position i, not anchorIndex, seeds the tier draw, so the sorted anchor
            // order fixes each anchor's tier.
            for (int i = 0; i < anchors.Count; i++)
            {
                ChestAnchor anchor = anchors[i];
                ChestTier tier = anchor.tier;
                if (lootConfig.randomizeTiersPerMatch)
                {
                    // An independent stream of the shared LootSeed root: it depends only on
                    // (seed, anchor position, generation 0, stream 2).
                    tier = lootConfig.PickTier(new System.Random(
                        LootSeed.Derive(MatchSeed, i, 0, 2)));
                }
                NetworkObject prefab = ChestPrefab(tier);
                if (prefab == null)
                {
                    GqLog.Error(LogCategory, string.Format(
                                    "No chest prefab for tier {0} (anchor {1}); the chest is skipped.",
                                    (int)tier, anchor.anchorIndex));
                    continue;
                }
                LootChest chest;
                try
                {
                    Transform anchorTransform = anchor.transform;
                    NetworkObject instance = SpawnNetworked(prefab, anchorTransform.position,
                                                            anchorTransform.rotation);
                    chest = instance.GetComponent<LootChest>();
                    if (chest == null)
                    {
                        instance.Despawn();
                        GqLog.Error(LogCategory, "Chest prefab '" + prefab.name + "' has no LootChest component; the chest is skipped.");
                        continue;
                    }
                }
                catch (Exception e)
                {
                    GqLog.Error(LogCategory, string.Format(
                                    "Failed to spawn chest for anchor {0}: {1}", anchor.anchorIndex, e.Message));
                    Debug.LogException(e);
                    continue;
                }
                // Chest container indices are their position in m_Chests, so a skipped anchor does
                // not leave a gap and the fill seeds follow the spawned chests.
                chest.ServerInitialize(m_Chests.Count, slotCount);
                m_Chests.Add(chest);
                m_Containers.Add(chest);
                // Only T1 to T3 are counted; any other tier value is left out of the log tally.
                if (chest.Tier >= ChestTier.Tier1 && chest.Tier <= ChestTier.Tier3)
                {
                    switch (chest.Tier)
                    {
                        case ChestTier.Tier1: t1++; break;
                        case ChestTier.Tier2: t2++; break;
                        default: t3++; break;
                    }
                }
            }
            m_NextContainerIndex = m_Chests.Count;
            GqLog.Info(LogCategory, string.Format(
                           CultureInfo.InvariantCulture,
                           "Match seed={0} source={1} chests={2} tiers=T1:{3},T2:{4},T3:{5}",
                           MatchSeed, seedSource, m_Chests.Count, t1, t2, t3));
            // All chests are filled after every spawn, so a failed spawn never changes another
            // chest's index or seed.
            for (int i = 0; i < m_Chests.Count; i++)
            {
                FillChest(m_Chests[i]);
            }
        }

        // Every scene anchor, ordered by anchorIndex (name breaks ties): the spawn order never
        // depends on hierarchy order.
        private List<ChestAnchor> CollectAnchors()
        {
            var result = new List<ChestAnchor>();
            Scene scene = gameObject.scene;
            if (!scene.IsValid() || !scene.isLoaded) { return result; }
            var roots = new List<GameObject>(scene.rootCount);
            scene.GetRootGameObjects(roots);
            var found = new List<ChestAnchor>();
            for (int i = 0; i < roots.Count; i++)
            {
                found.Clear();
                roots[i].GetComponentsInChildren(false, found);
                result.AddRange(found);
            }
            // Sorting by anchorIndex then ordinal name gives the same order on every machine and
            // culture, which the seed derivation relies on.
            result.Sort((a, b) =>
            {
                int c = a.anchorIndex.CompareTo(b.anchorIndex);
                return c != 0 ? c : string.CompareOrdinal(a.name, b.name);
            });
            return result;
        }

        private NetworkObject ChestPrefab(ChestTier tier)
        {
            // Tier values start at 1, so T1 maps to slot 0; any value outside the array yields
            // null and the anchor is skipped.
            int i = (int)tier - 1;
            if (chestPrefabsByTier == null || i < 0 || i >= chestPrefabsByTier.Length) { return null; }
            return chestPrefabsByTier[i];
        }

        // Fills one chest from its tier's loot table with its own deterministic streams (no global
        // UnityEngine.Random) for the roll and the slot placement, then ledgers every created
        // stack of the new generation.
        private void FillChest(LootChest chest)
        {
            ContainerContents contents = chest.Contents;
            int containerIndex = chest.ContainerIndex;
            // Same wrap rule as the refill: generation 0 is the initial state, so the first fill
            // uses generation 1, and a chest at ushort.MaxValue restarts at 1. Example: generation
            // 4 gives seeds with generation 5.
            int generation = contents.Generation == ushort.MaxValue ? 1 : contents.Generation + 1;
            LootTable table = lootConfig.GetTable(chest.Tier);

            List<ItemStack> rolled;
            if (table != null && itemDatabase != null)
            {
                // Stream 1 drives the roll and stream 3 the slot placement, so changing one never
                // shifts the other; the tier draw in SpawnChests uses stream 2 at generation 0 and
                // cannot collide with a fill stream.
                System.Random rollRng = new System.Random(
                    LootSeed.Derive(MatchSeed, containerIndex, generation, 1));
                rolled = LootRoller.Roll(table, itemDatabase, rollRng, contents.SlotCount);
            }
            else
            {
                GqLog.Warn(LogCategory, string.Format(
                               "No loot table for tier {0} (or no item catalogue); chest {1} stays empty.",
                               (int)chest.Tier, containerIndex));
                rolled = new List<ItemStack>();
            }
            // ServerFill returns how many rolled stacks did not fit the chest's slots; they are
            // logged but never ledgered, because only stacks actually placed are counted as
            // created.
            int discarded = chest.ServerFill(rolled, new System.Random(
                LootSeed.Derive(MatchSeed, containerIndex, generation, 3)));

            m_Line.Clear();
            m_Line.Append("Chest fill chest=").Append(containerIndex.ToString(CultureInfo.InvariantCulture))
                  .Append(" gen=").Append(contents.Generation.ToString(CultureInfo.InvariantCulture))
                  .Append(" tier=").Append(((int)chest.Tier).ToString(CultureInfo.InvariantCulture))
                  .Append(" items=");
            bool first = true;
            // The ledger is fed from the chest's contents after the fill rather than from the
            // rolled list, so discarded stacks never appear as created.
            for (int s = 0; s < contents.SlotCount; s++)
            {
                ItemStack stack = contents.Get(s);
                if (stack.IsEmpty) { continue; }
                Ledger.Created(stack.itemId, stack.count, LedgerSource.ChestFill);
                if (!first) { m_Line.Append(','); }
                first = false;
                m_Line.Append(s.ToString(CultureInfo.InvariantCulture)).Append(':')
                      .Append(stack.itemId.ToString(CultureInfo.InvariantCulture)).Append('x')
                      .Append(stack.count.ToString(CultureInfo.InvariantCulture));
            }
            m_Line.Append(" discarded=").Append(discarded.ToString(CultureInfo.InvariantCulture));
            GqLog.Info(LogCategory, m_Line.ToString());
        }

        // The authored interaction settings, or the project defaults; clamped at match start.
        private InteractionSettings CreateInteractionSettings()
        {
            InteractionSettings settings = interactionConfig != null && interactionConfig.settings != null
                                               ? interactionConfig.settings
                                               : new InteractionSettings();
            // Clamp runs on the authored settings object itself, so the config asset's values are
            // clamped in place.
            settings.Clamp();
            return settings;
        }

        private void OnChestRefillRequested()
        {
            if (ReferenceEquals(Server, this)) { ServerRefill(); }
        }

        // Drops every stack of an eliminated avatar into a bag when the config asks for it.
        private void OnAvatarEliminated(PlayerAvatar avatar)
        {
            // Avatars not running on the server are ignored, so a client never drops inventory.
            if (!ReferenceEquals(Server, this) || avatar == null || !avatar.IsServer
                || !lootConfig.dropInventoryOnElimination) { return; }
            PlayerInventory inventory = avatar.GetComponent<PlayerInventory>();
            if (inventory == null || !inventory.IsSpawned) { return; }
            try
            {
                inventory.ServerDropAllIntoBag(avatar.transform.position,
                                               lootConfig.unreachableDropPolicy,
                                               LootMatchGate.KillHeight);
            }
            catch (Exception e)
            {
                GqLog.Error(LogCategory, "Elimination drop failed for " + avatar.Name + ": " + e.Message);
                Debug.LogException(e);
            }
        }

        private void Update()
        {
            if (!ReferenceEquals(Server, this) || m_NetworkManager == null || !m_NetworkManager.IsServer) { return; }
            // The Interaction.maxPlanarSpeed authoring check runs once per match, against the
            // first spawned avatar's motor.
            if (!m_SpeedChecked) { CheckPlanarSpeed(); }
            float now = Time.unscaledTime;
            if (now >= m_NextSweepAt)
            {
                m_NextSweepAt = now + SweepIntervalSeconds;
                SweepContainers();
                SyncWorldItemRelevance();
            }
            if (now >= m_NextAutoPickupAt)
            {
                m_NextAutoPickupAt = now + AutoPickupIntervalSeconds;
                AutoPickup();
            }
            if (now >= m_NextExpiryAt)
            {
                m_NextExpiryAt = now + ExpiryIntervalSeconds;
                WorldItems.Tick(ServerNow);
            }
            bool ended = LootMatchGate.IsEnded;
            // The end-of-match audit and relevance log run once, on the first frame the gate
            // reports ended; after that m_WasEnded stops both audits.
            if (ended && !m_WasEnded)
            {
                LootLedgerAudit.Run(this, m_Mismatches);
                LootRelevance.TakeVisibilityCounts(out int shows, out int hides);
                GqLog.Info(LogCategory, string.Format(
                               CultureInfo.InvariantCulture, "Relevance gated world items and bags shows={0} hides={1} live={2}",
                               shows, hides, WorldItem.All.Count));
            }
            else if (!ended && !m_WasEnded && now >= m_NextAuditAt)
            {
                m_NextAuditAt = now + 15f;
                // Periodic consistency check during the match.
                LootLedgerAudit.Run(this, m_Mismatches);
            }
            m_WasEnded |= ended;
        }

        // The interaction reach slack must cover the fastest planar speed; the authored value
        // gets one warning when it is below the live motor's sprint speed.
        private void CheckPlanarSpeed()
        {
            IReadOnlyList<PlayerAvatar> avatars = PlayerAvatar.All;
            for (int i = 0; i < avatars.Count; i++)
            {
                PlayerAvatar avatar = avatars[i];
                if (avatar == null || avatar.Motor == null) { continue; }
                // The check is marked done only once an avatar with a motor exists, so it retries
                // each frame until one spawns.
                m_SpeedChecked = true;
                float sprint = avatar.Motor.Settings.sprintSpeed;
                if (Interaction.maxPlanarSpeed < sprint)
                {
                    GqLog.Warn(LogCategory, string.Format(
                        CultureInfo.InvariantCulture,
                        "InteractionConfig.maxPlanarSpeed {0:0.##} is below the motor's sprint speed {1:0.##}; reach slack uses the sprint speed.",
                        Interaction.maxPlanarSpeed, sprint));
                }
                return;
            }
        }

        // Server side close checks for every open container: each viewer is re-checked for
        // vitality, disconnect, world phase, reach and line of sight, the lid follows the
        // viewer count, and emptied bags are despawned. Works on copies so a removal cannot
        // skip the following entry.
        private void SweepContainers()
        {
            bool worldAllowed = LootMatchGate.WorldInteractionAllowed;
            InteractionSettings settings = Interaction;
            m_ContainerScratch.Clear();
            // Iterating a copy lets stale or emptied containers be removed from m_Containers
            // inside the loop.
            m_ContainerScratch.AddRange(m_Containers);
            for (int i = 0; i < m_ContainerScratch.Count; i++)
            {
                LootContainer container = m_ContainerScratch[i];
                if (container == null || !container.IsSpawned)
                {
                    // A stale entry is dropped from the list.
                    m_Containers.Remove(container);
                    continue;
                }
                SweepViewers(container, worldAllowed, settings);
                // The lid is set after viewers are swept, so it closes in the same sweep as the
                // last viewer leaves.
                container.ServerSetLidOpen(container.Viewers.Count > 0);
                // An emptied bag is removed from the managed containers and despawned.
                if (container is LootBag && container.Contents != null && container.Contents.IsEmpty)
                {
                    m_Containers.Remove(container);
                    container.NetworkObject.Despawn();
                    continue;
                }
                container.ServerSyncRelevance();
            }
            m_ContainerScratch.Clear();
        }

        private void SweepViewers(LootContainer container, bool worldAllowed, InteractionSettings settings)
        {
            IReadOnlyList<PlayerInventory> viewers = container.Viewers;
            if (viewers.Count == 0) { return; }
            m_ViewerScratch.Clear();
            for (int i = 0; i < viewers.Count; i++) { m_ViewerScratch.Add(viewers[i]); }
            for (int i = 0; i < m_ViewerScratch.Count; i++)
            {
                PlayerInventory viewer = m_ViewerScratch[i];
                // A viewer that is gone or has no avatar is removed as disconnected without the
                // remaining checks, which would need the avatar.
                if (viewer == null || !viewer.IsSpawned || viewer.Avatar == null)
                {
                    container.ServerRemoveViewer(viewer, ContainerCloseReason.Disconnected);
                    continue;
                }
                if (TryGetCloseReason(container, viewer, worldAllowed, settings, out ContainerCloseReason reason))
                {
                    try
                    {
                        // The viewer's own record and the container's message both name the cause.
                        if (ReferenceEquals(viewer.ServerViewing, container))
                        {
                            viewer.ServerCloseContainer(reason);
                        }
                    }
                    catch (Exception e) { Debug.LogException(e); }
                    container.ServerRemoveViewer(viewer, reason);
                }
            }
            m_ViewerScratch.Clear();
        }

        // The first failing check in a stable order: vitality, disconnect, world phase, then the
        // shared InteractionValidator geometry (reach to the container surface, line of sight).
        private static bool TryGetCloseReason(LootContainer container, PlayerInventory viewer,
                                              bool worldAllowed, InteractionSettings settings,
                                              out ContainerCloseReason reason)
        {
            PlayerAvatar avatar = viewer.Avatar;
            if (!avatar.IsSpawned || !avatar.IsAlive.Value)
            {
                reason = ContainerCloseReason.Dead;
                return true;
            }
            if (avatar.ServerIsDisconnected)
            {
                reason = ContainerCloseReason.Disconnected;
                return true;
            }
            if (!worldAllowed)
            {
                reason = ContainerCloseReason.PhaseChanged;
                return true;
            }
            Transform container_ = container.transform;
            Vector3 eye = InteractionValidator.EyeOf(avatar, settings);
            Vector3 surface = container.ClosestPoint(eye);
            if (InteractionValidator.CheckReach(avatar, surface, settings.keepOpenRange, settings, true,
                                                out _) != ReachVerdict.InRange
                || (!InteractionValidator.HasLineOfSight(eye, surface, container_)
                    && !InteractionValidator.HasLineOfSight(eye, container.InteractionPoint, container_)))
            {
                // A viewer next to a bulky chest keeps it open until it walks clear.
                reason = ContainerCloseReason.OutOfRange;
                return true;
            }
            // The reason value is only meaningful when the method returns true.
            reason = ContainerCloseReason.Requested;
            return false;
        }

        private void SyncWorldItemRelevance()
        {
            m_ItemScratch.Clear();
            m_ItemScratch.AddRange(WorldItem.All);
            for (int i = 0; i < m_ItemScratch.Count; i++)
            {
                WorldItem item = m_ItemScratch[i];
                // Claimed items are skipped because they are already on their way into an
                // inventory.
                if (item != null && !item.Claimed) { item.ServerSyncRelevance(); }
            }
            m_ItemScratch.Clear();
        }

        // Server auto pickup, only while world interaction is allowed: every live player takes
        // the unclaimed items inside the prefilter radius that fit its inventory. The drop
        // lockout blocks the dropper's own re pickup until it expires.
        private void AutoPickup()
        {
            InteractionSettings settings = Interaction;
            IReadOnlyList<WorldItem> items = WorldItem.All;
            if (!settings.autoPickup || items.Count == 0 || !LootMatchGate.WorldInteractionAllowed) { return; }
            double now = ServerNow;
            // The margin widens the cheap distance prefilter; the exact reach is left to
            // ServerExecuteAutoPickup. Example: a radius of 1.5 prefilters at 3.5, compared as
            // 12.25 squared.
            float radius = settings.autoPickupRadius + AutoPickupPrefilterMargin;
            float radiusSqr = radius * radius;
            m_ItemScratch.Clear();
            // The item list is copied because a pickup can remove items from WorldItem.All during
            // the loop.
            m_ItemScratch.AddRange(items);
            IReadOnlyList<PlayerInventory> inventories = PlayerInventory.All;
            for (int i = 0; i < inventories.Count; i++)
            {
                PlayerInventory inventory = inventories[i];
                PlayerAvatar avatar = inventory != null ? inventory.Avatar : null;
                if (avatar == null || !inventory.IsSpawned || inventory.ServerModel == null
                    || !avatar.IsSpawned || !avatar.IsAlive.Value || avatar.ServerIsDisconnected) { continue; }
                Vector3 position = avatar.transform.position;
                ulong dropper = WorldItemService.DropperIdOf(inventory);
                for (int j = 0; j < m_ItemScratch.Count; j++)
                {
                    WorldItem item = m_ItemScratch[j];
                    if (item == null || item.Claimed || !item.IsSpawned || item.ServerStack.IsEmpty) { continue; }
                    if ((item.transform.position - position).sqrMagnitude > radiusSqr) { continue; }
                    // Only the dropper is locked out until DropperLockUntil; other players may
                    // take the item at once.
                    if (item.DropperClientId == dropper && now < item.DropperLockUntil) { continue; }
                    // CanFit checks room for one unit only, so a partial pickup of a larger stack
                    // is left to the pickup itself.
                    if (!inventory.ServerModel.CanFit(item.ServerStack.itemId, 1)) { continue; }
                    try { inventory.ServerExecuteAutoPickup(item); }
                    catch (Exception e)
                    {
                        GqLog.Error(LogCategory, "Auto pickup failed for " + avatar.Name + ": " + e.Message);
                        Debug.LogException(e);
                    }
                }
            }
            m_ItemScratch.Clear();
        }
    }
}
