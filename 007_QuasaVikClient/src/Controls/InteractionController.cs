/*
 * Each frame on a presenting, non-bot client, picks one thing to interact with and turns Interact
 * and Drop presses into inventory requests or a crafting panel. Update resolves the input actions
 * once, checks that the camera rig follows the local living avatar, and calls FindTarget.
 * FindTarget tries the sorted crosshair ray and falls back to a cone scan when the ray yields
 * nothing. SetTarget then stores the result and rebuilds the prompt only on change, and the two
 * presses are throttled separately by unscaled time. The crosshair ray and the line-of-sight
 * checks share one static hit buffer, so a line-of-sight call overwrites the ray's hits.
 */
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Config;
using QuasaVik.Core.Items;
using QuasaVik.Client.Audio;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Presentation;
using QuasaVik.Client.UI;
using QuasaVik.Gameplay.Crafting;
using QuasaVik.Gameplay.Gathering;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Loot;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuasaVik.Client.Controls
{
    /// <summary>Reaches for what the crosshair is on, and lets you let go of what you hold.</summary>
    /// <remarks>
    /// The camera's ray is tried first: its hits are sorted by distance and the first container,
    /// loose item, gatherable node or crafting station decides the answer, provided it is within
    /// reach of the eye and nothing but the target itself or a player stands in the way. Solid
    /// scenery ends the search; triggers that belong to nothing are passed through. If the ray
    /// brings nothing, the nearest candidate inside a cone around the body's facing is taken.
    /// The prompt and the press both go through <see cref="CurrentTarget"/>.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class InteractionController : MonoBehaviour
    {
        /// <summary>How far the crosshair ray goes.</summary>
        public const float RayLength = 6f;
        /// <summary>Full opening angle of the cone in front of the body.</summary>
        public const float ConeDegrees = 60f;
        /// <summary>Project-wide action paths.</summary>
        public const string InteractAction = "Player/Interact";
        public const string DropAction = "Player/Drop";

        /// <summary>Minimum time between two accepted presses of each action.</summary>
        private const float InteractIntervalSeconds = 0.30f;
        private const float DropIntervalSeconds = 0.55f;

        // Fallbacks when the inventory carries no interaction settings.
        private const float DefaultRange = 2.5f;
        private const float DefaultEyeHeight = 1.6f;
        /// <summary>
        /// A hit counts as blocking only if it is more than this short of the target point: with
        /// the point 2.0 away, a collider at 1.97 is ignored but one at 1.9 blocks.
        /// </summary>
        private const float LineOfSightTolerance = 0.05f;

        private const string LogCategory = "Input";

        // Shared buffer for the crosshair ray and the line-of-sight checks.
        private static readonly RaycastHit[] s_Hits = new RaycastHit[16];

        /// <summary>The single live controller.</summary>
        public static InteractionController Instance { get; private set; }

        /// <summary>
        /// Both the scene-load bootstrap and Awake check this, so neither a headless context nor a
        /// bot ever gets a working controller.
        /// </summary>
        public static bool IsRequested =>
            ClientContext.ShouldPresent && !LaunchArguments.Current.IsBot;

        /// <summary>
        /// Clears the static before the first scene loads, so an Instance left from an earlier play
        /// session in the same domain does not stop a new controller from being made.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Instance = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureForPresentingClient()
        {
            // Runs after the first scene loads and adds a controller only if none registered
            // itself in Awake.
            if (Instance != null || !IsRequested) return;
            new GameObject(nameof(InteractionController)).AddComponent<InteractionController>();
        }

        private InputAction m_Interact;
        private InputAction m_Drop;
        /// <summary>
        /// Set before the lookup, so a missing action asset is looked up and warned about only
        /// once.
        /// </summary>
        private bool m_Resolved;
        /// <summary>
        /// Times in unscaled seconds before which a further press of each action is ignored.
        /// </summary>
        private float m_NextInteractAt;
        private float m_NextDropAt;

        /// <summary>What an interact press would act on now; null when nothing is in reach.</summary>
        public NetworkBehaviour CurrentTarget { get; private set; }

        /// <summary>Null when there is nothing ahead, and the label hides itself.</summary>
        public string PromptText { get; private set; }

        // The prompt is rebuilt only when the target or the shown stack changes.
        private NetworkBehaviour m_PromptTarget;
        /// <summary>
        /// Compared with the current stack so that a change in a world item's count rebuilds the
        /// prompt.
        /// </summary>
        private ItemStack m_PromptStack;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Only the extra component is removed, not the object it sits on.
                Destroy(this);
                return;
            }
            if (!IsRequested)
            {
                enabled = false;
                return;
            }

            // A controller placed under another object moves to its own root so it can survive
            // scene loads.
            if (transform.parent != null)
            {
                // The new component's Awake runs inside AddComponent while Instance is still null,
                // so that one becomes the singleton before this one is destroyed.
                var root = new GameObject(nameof(InteractionController));
                root.AddComponent<InteractionController>();
                Destroy(this);
                return;
            }

            Instance = this;
            // DontDestroyOnLoad works only on root objects, which is why a parented controller is
            // moved to its own root above.
            DontDestroyOnLoad(gameObject);
        }

        // No target and no prompt while disabled.
        private void OnDisable() => SetTarget(null, ItemStack.Empty);

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // A component that did not become the singleton does nothing.
            if (Instance != this) return;
            // The actions are looked up on the first Update rather than in Awake.
            Resolve();

            var inventory = PlayerInventory.Local;
            // The avatar is looked up only once the local inventory has spawned, because every
            // request below goes through that inventory.
            var avatar = inventory != null && inventory.IsSpawned ? PlayerAvatar.Local : null;
            var rig = ThirdPersonCameraRig.Active;
            var cam = rig != null ? rig.Camera : null;

            // No target unless the camera follows the local, living avatar and no UI holds the cursor.
            if (avatar == null || !avatar.IsSpawned || !avatar.IsAlive.Value || cam == null
                || rig.Mode != CameraRigMode.Follow || rig.Target != avatar || CursorLease.IsHeld)
            {
                SetTarget(null, ItemStack.Empty);
                return;
            }

            // This may be null; FindTarget then uses the default range and eye height.
            var settings = inventory.Interaction;
            var target = FindTarget(avatar, cam.transform, rig.Yaw, settings);
            var w = target as WorldItem;
            // Only a world item passes its stack on; every other target shows an empty stack.
            SetTarget(target, w != null ? w.ClientStack : ItemStack.Empty);

            // Presses count only while the cursor is locked and the window is focused.
            if (!rig.IsCursorLocked || !Application.isFocused) return;

            // Unscaled time keeps the press intervals running when Time.timeScale is zero.
            var now = Time.unscaledTime;

            // The interval is stamped before the type is checked. A press at 10.00 is accepted and
            // the next one only from 10.30; a press at 10.20 is dropped, not queued.
            if (target != null && WasPressed(m_Interact) && now >= m_NextInteractAt)
            {
                m_NextInteractAt = now + InteractIntervalSeconds;
                if (target is LootContainer container)
                {
                    GameAudio.Play(GameSound.Interact, 0.72f);
                    inventory.RequestOpenContainer(container);
                }
                else if (w != null)
                {
                    GameAudio.Play(GameSound.Pickup, 0.82f);
                    inventory.RequestPickup(w);
                }
                else if (target is GatherableNode node)
                {
                    GameAudio.Play(GameSound.Interact, 0.78f);
                    inventory.RequestGather(node);
                }
                else if (target is CraftingStation station)
                {
                    GameAudio.Play(GameSound.Interact, 0.78f);
                    // Crafting opens locally with no inventory request; with no InventoryView, the
                    // press plays the sound and nothing else.
                    InventoryView.Instance?.OpenCrafting(station);
                }
            }

            // Drop needs no target; it acts on the selected hotbar slot whatever the crosshair is
            // on.
            if (WasPressed(m_Drop) && now >= m_NextDropAt) TryDropSelected(inventory, now);
        }

        private void TryDropSelected(PlayerInventory inventory, float now)
        {
            var slot = inventory.SelectedHotbar.Value;
            // A selection outside the hotbar drops nothing.
            if (!InventoryLayout.IsHotbar(slot)) return;
            var held = inventory.GetSlot(slot);
            if (held.IsEmpty) return;

            // Ctrl drops the whole stack.
            var keyboard = Keyboard.current;
            var all = keyboard != null && keyboard.ctrlKey.isPressed;

            // The drop interval starts only when a drop is actually requested, so a press on an
            // empty slot does not block the next one.
            m_NextDropAt = now + DropIntervalSeconds;
            GameAudio.Play(GameSound.InventoryDrop, 0.78f);
            // Without Ctrl one item goes; with Ctrl a stack of 12 sends a count of 12.
            inventory.RequestDrop(slot, all ? held.count : 1);
        }

        /// <summary>
        /// The crosshair ray first; failing that, the nearest candidate in front of the body.
        /// </summary>
        private static NetworkBehaviour FindTarget(
            PlayerAvatar avatar, Transform cam, float yaw, InteractionSettings settings)
        {
            // Containers, nodes and stations use the interact range, while loose items use the
            // pickup range.
            var interactRange = settings?.interactRange ?? DefaultRange;
            var pickupRange = settings?.pickupRange ?? DefaultRange;
            // Reach is measured from this point above the avatar's rendered position, not from the
            // camera: 1.6 up by default.
            var eye = avatar.RenderPosition + Vector3.up *
                      (settings != null ? settings.eyeHeight : DefaultEyeHeight);

            var hit = RaycastTarget(avatar, cam, eye, interactRange, pickupRange);
            // The cone is also tried when the ray's first candidate is out of reach or blocked,
            // because RaycastTarget returns null then.
            return hit != null ? hit : ConeTarget(eye, yaw, interactRange, pickupRange);
        }

        private static NetworkBehaviour RaycastTarget(
            PlayerAvatar avatar, Transform cam, Vector3 eye,
            float interactRange, float pickupRange)
        {
            // The ray starts at the camera and includes triggers; at most 16 hits are kept, and a
            // hit past that is lost.
            var count = Physics.RaycastNonAlloc(
                cam.position, cam.forward, s_Hits, RayLength,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            // RaycastNonAlloc does not order its hits, so they are sorted to make the nearest
            // candidate decide.
            SortByDistance(count);

            for (var i = 0; i < count; i++)
            {
                var hit = s_Hits[i].collider;
                // Player colliders, the local avatar's own included, never stop the ray or become
                // targets.
                if (hit == null || hit.GetComponentInParent<PlayerAvatar>() != null) continue;

                // The checks run container, item, node, station, so a collider with several of
                // these above it resolves to the first in that order.
                if (hit.GetComponentInParent<LootContainer>() is { } container
                    && container.IsSpawned)
                {
                    // A container 5 from the camera but 2 from the eye passes with a reach of 2.5,
                    // since distance is taken from the eye to the container's closest point.
                    if (Vector3.Distance(eye, container.ClosestPoint(eye)) > interactRange
                        || !HasLineOfSight(eye, container.ClosestPoint(eye), container.transform))
                    {
                        // The first candidate decides; one behind it is not tried. HasLineOfSight
                        // has overwritten s_Hits by now, so the loop must not go on after that
                        // call.
                        return null;
                    }

                    return container;
                }

                if (hit.GetComponentInParent<WorldItem>() is { } worldItem && worldItem.IsSpawned)
                {
                    // Items measure to the hit collider's closest point and use the pickup range.
                    if (Distance(eye, hit) > pickupRange || !HasLineOfSight(eye, hit.ClosestPoint(eye), worldItem.transform))
                    {
                        return null;
                    }

                    return worldItem;
                }

                // An unavailable node is not a candidate and falls through to the trigger check
                // below.
                if (hit.GetComponentInParent<GatherableNode>() is { } node
                    && node.IsSpawned && node.IsAvailable)
                {
                    if (Vector3.Distance(eye, node.ClosestPoint(eye)) > interactRange
                        || !HasLineOfSight(eye, node.ClosestPoint(eye), node.transform))
                    {
                        return null;
                    }

                    return node;
                }

                if (hit.GetComponentInParent<CraftingStation>() is { } station
                    && station.IsSpawned)
                {
                    if (Vector3.Distance(eye, station.ClosestPoint(eye)) > interactRange
                        || !HasLineOfSight(eye, station.ClosestPoint(eye), station.transform))
                    {
                        return null;
                    }

                    return station;
                }

                // A solid non-candidate ends the search with null; a bare trigger is passed
                // through.
                if (!hit.isTrigger) return null;
            }

            return null;
        }

        private static NetworkBehaviour ConeTarget(
            Vector3 eye, float yaw, float interactRange, float pickupRange)
        {
            // The facing comes from the yaw alone, so it always lies in the horizontal plane.
            var facing = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Half of 60 degrees is 30, giving a cosine of about 0.866 as the lowest dot product
            // allowed.
            var minCos = Mathf.Cos(ConeDegrees * 0.5f * Mathf.Deg2Rad);
            NetworkBehaviour best = null;
            // The nearest candidate across all four lists wins, and on a tie the one checked first wins.
            var bestDistance = float.MaxValue;

            foreach (var container in LootContainer.All)
            {
                if (container == null || !container.IsSpawned) continue;
                var point = container.ClosestPoint(eye);
                var distance = Vector3.Distance(eye, point);
                // The cheap distance and cone tests come first, so the line-of-sight raycast runs
                // only for a possible new best.
                if (distance <= interactRange && distance < bestDistance && InCone(eye, point, facing, minCos)
                    && HasLineOfSight(eye, point, container.transform))
                {
                    best = container;
                    bestDistance = distance;
                }
            }

            foreach (var item in WorldItem.All)
            {
                if (item == null || !item.IsSpawned) continue;
                // Items measure to their transform's position, not to a closest point as the other
                // kinds do.
                var point = item.transform.position;
                var distance = Vector3.Distance(eye, point);
                if (distance <= pickupRange && distance < bestDistance && InCone(eye, point, facing, minCos)
                    && HasLineOfSight(eye, point, item.transform))
                {
                    best = item;
                    bestDistance = distance;
                }
            }

            foreach (var node in GatherableNode.All)
            {
                // Unavailable nodes are left out here as in the ray search.
                if (node == null || !node.IsSpawned || !node.IsAvailable) continue;
                var point = node.ClosestPoint(eye);
                var distance = Vector3.Distance(eye, point);
                if (distance <= interactRange && distance < bestDistance && InCone(eye, point, facing, minCos)
                    && HasLineOfSight(eye, point, node.transform))
                {
                    best = node;
                    bestDistance = distance;
                }
            }

            foreach (var station in CraftingStation.All)
            {
                if (station == null || !station.IsSpawned) continue;
                var point = station.ClosestPoint(eye);
                var distance = Vector3.Distance(eye, point);
                if (distance <= interactRange && distance < bestDistance && InCone(eye, point, facing, minCos)
                    && HasLineOfSight(eye, point, station.transform))
                {
                    best = station;
                    bestDistance = distance;
                }
            }

            return best;
        }

        private static bool InCone(Vector3 eye, Vector3 point, Vector3 facing, float minCos)
        {
            var to = point - eye;
            // Height is dropped, so a point 1 ahead and 3 up counts as straight ahead.
            to.y = 0f;
            var mag = to.magnitude;
            // A point within 0.01 horizontally of the eye, such as one straight below, is always
            // in the cone.
            return mag < 0.01f || Vector3.Dot(to / mag, facing) >= minCos;
        }

        /// <summary>
        /// Used only for world items, whose hit collider gives the closest point.
        /// </summary>
        private static float Distance(Vector3 eye, Collider collider) =>
            Vector3.Distance(eye, collider.ClosestPoint(eye));

        /// <summary>
        /// True unless a solid collider other than the target itself or a player lies between the
        /// eye and the point.
        /// </summary>
        private static bool HasLineOfSight(Vector3 eye, Vector3 point, Transform targetRoot)
        {
            var to = point - eye;
            var dist = to.magnitude;
            // A point practically at the eye cannot be blocked.
            if (dist < 0.01f) return true;

            var count = Physics.RaycastNonAlloc(
                eye, to / dist, s_Hits, dist,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var hit = s_Hits[i].collider;
                // IsChildOf is also true for the root itself, so every collider of the target is
                // skipped.
                if (hit == null
                    || hit.transform.IsChildOf(targetRoot)
                    || hit.GetComponentInParent<PlayerAvatar>() != null)
                {
                    continue;
                }

                // Any one blocker is enough, so these unsorted hits need no ordering.
                if (s_Hits[i].distance < dist - LineOfSightTolerance) return false;
            }

            return true;
        }

        private static void SortByDistance(int count)
        {
            // Insertion sort over at most 16 hits; it is stable, so equal distances keep the order
            // the physics query gave.
            for (var i = 1; i < count; i++)
            {
                var current = s_Hits[i];
                var j = i - 1;
                for (; j >= 0 && s_Hits[j].distance > current.distance; j--)
                    s_Hits[j + 1] = s_Hits[j];
                s_Hits[j + 1] = current;
            }
        }

        /// <summary>Records the target and rebuilds the prompt when it or the shown stack changes.</summary>
        private void SetTarget(NetworkBehaviour target, ItemStack shown)
        {
            CurrentTarget = target;

            // The last test forces a rebuild whenever having a target and having text disagree,
            // even if target and stack look unchanged.
            if (target == m_PromptTarget && shown == m_PromptStack && (target != null) == (PromptText != null)) return;
            m_PromptTarget = target;
            m_PromptStack = shown;
            // Clearing the target always clears the prompt, which hides the label.
            PromptText = target != null ? BuildPrompt(target, shown) : null;
        }

        private static string BuildPrompt(NetworkBehaviour target, ItemStack shown)
        {
            if (target is LootContainer container)
            {
                // Any container kind other than a bag is shown as a chest.
                return container.Kind == ContainerKind.Bag
                    ? "E Search bag"
                    : "E Open chest";
            }

            if (target is GatherableNode node)
            {
                // A node with no definition still gets a prompt, using the generic word.
                var name = node.Definition != null ? node.Definition.DisplayNameOrId : "resource";
                return $"E Gather {name}";
            }

            if (target is CraftingStation station)
                return $"E Craft at {station.DisplayName}";

            var item = target as WorldItem;
            // An empty stack or a missing catalog gives the generic pickup text instead of a name.
            var def = item != null && !shown.IsEmpty && item.Catalog != null
                ? item.Catalog.Get(shown.itemId)
                : null;
            return def != null
                ? $"E Pick up {def.DisplayNameOrId} ×{shown.count.ToString(CultureInfo.InvariantCulture)}"
                : "E Pick up item";
        }

        private void Resolve()
        {
            if (m_Resolved) return;
            m_Resolved = true;

            var actions = InputSystem.actions;
            if (actions == null)
            {
                // With no asset, both actions stay null and WasPressed reports false for them on
                // every frame.
                GqLog.Warn(LogCategory, "No project-wide input actions; E and Q do nothing.");
                return;
            }

            m_Interact = Find(actions, InteractAction);
            m_Drop = Find(actions, DropAction);
        }

        private static bool WasPressed(InputAction action) =>
            action != null && action.WasPressedThisFrame();

        private static InputAction Find(InputActionAsset actions, string path)
        {
            // Not throwing keeps a missing action from stopping the controller; it is logged and
            // left null.
            var action = actions.FindAction(path, throwIfNotFound: false);
            if (action == null)
            {
                GqLog.Warn(LogCategory, $"Input action '{path}' not found.");
                return null;
            }
            // PlayerInputReader looks up the same Interact path in the same asset, so both read
            // one shared InputAction.
            if (!action.enabled) action.Enable();
            return action;
        }
    }
}
