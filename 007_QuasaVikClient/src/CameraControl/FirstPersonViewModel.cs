using System;
using System.Collections.Generic;
using QuasaVik.Client.Presentation;
using QuasaVik.Core.Combat;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuasaVik.Client.CameraControl
{
    /// The local player's arms in first person. Each hand socket of the visual gets a fist
    /// and a forearm built from boxes, posed in front of the camera from the animator's
    /// upper body state, with a copy of whatever item that socket currently holds.
    [DisallowMultipleComponent]
    public sealed class FirstPersonViewModel : MonoBehaviour
    {
        /// The right elbow's hint in camera space; the left arm uses it mirrored in x.
        public static readonly Vector3 RightElbowHint = new Vector3(0.42f, -0.55f, -0.05f);

        /// Where the wrist is relative to the hand's origin, in the hand's own frame.
        public static readonly Vector3 WristInHand = new Vector3(0f, 0.045f, 0f);

        /// Extra depth added to both hands along the camera's forward axis.
        public const float ViewDepth = 0.06f;

        /// How far the forearm's axis is turned from the hand's up toward the elbow hint, 0 to 1.
        public const float WristBend = 0.85f;

        /// Phase offset added to the locomotion phase so the bob lines up with the footfalls.
        public const float BobContactOffset = 0.25f;

        const string ArmsName = "FirstPersonArms";
        /// <summary>
        /// Indices into s_Palette, and therefore the texel order of the palette texture.
        /// </summary>
        const int Glove = 0;
        const int GloveDark = 1;
        const int Sleeve = 2;
        const int Trim = 3;

        /// Glove, dark glove, sleeve and trim, used when the body's texture cannot be sampled.
        static readonly Color32[] s_Palette =
        {
            new Color32(122, 84, 52, 255),
            new Color32(78, 52, 32, 255),
            new Color32(44, 54, 82, 255),
            new Color32(196, 152, 66, 255)
        };

        static readonly int s_UpperBodyLayerHash = Animator.StringToHash("UpperBody");
        static readonly int s_HitReactionLayerHash = Animator.StringToHash("HitReaction");
        static readonly int s_EmptyState = Animator.StringToHash("Empty");
        static readonly int s_AttackState = Animator.StringToHash("Attack");
        static readonly int s_AttackBState = Animator.StringToHash("AttackB");
        static readonly int s_HitState = Animator.StringToHash("Hit");
        static readonly int s_DrawState = Animator.StringToHash("Draw");
        static readonly int s_BlockState = Animator.StringToHash("Block");
        static readonly int s_EatState = Animator.StringToHash("Eat");
        static readonly int s_SpeedParam = Animator.StringToHash("Speed");
        static readonly int s_GroundedParam = Animator.StringToHash("Grounded");

        sealed class Arm
        {
            public HeldItemSocket SourceSocket;
            public Transform Hand;
            public Transform Forearm;
            public GameObject ItemSource;
            public GameObject ItemCopy;
            /// <summary>
            /// Set by SyncItem. Only the left hand's flag feeds pose selection.
            /// </summary>
            public bool ItemElongated;
        }

        /// <summary>
        /// Holds fist and sleeve renderers only; item copies are never added.
        /// </summary>
        readonly List<Renderer> m_Renderers = new List<Renderer>();
        readonly List<SkinnedMeshRenderer> m_Sources = new List<SkinnedMeshRenderer>();
        readonly List<SkinnedMeshRenderer> m_Scratch = new List<SkinnedMeshRenderer>();
        readonly List<Renderer> m_ItemScratch = new List<Renderer>();
        readonly List<UnityEngine.Object> m_Owned = new List<UnityEngine.Object>();
        int m_ScannedHierarchyCount = -1;
        bool m_HierarchyDirty = true;

        int m_UpperBodyLayer = -1;
        int m_HitReactionLayer = -1;

        Arm m_Right;
        Arm m_Left;
        GameObject m_ArmsRoot;
        Transform m_Visual;
        bool m_Visible;

        float m_BobPhase;
        float m_BobAmount;

        /// The renderers of the built arms.
        public IReadOnlyList<Renderer> Renderers => m_Renderers;

        /// The root of the built arms, or null when none exist.
        //
        // Unity destroyed objects are equal to null, and this one is destroyed with the rest of
        // the arms whenever the player's visual changes, so the check is done here.
        public Transform ArmsRoot => m_ArmsRoot != null ? m_ArmsRoot.transform : null;

        /// Whether a renderer is part of the built arms.
        public bool Contains(Renderer renderer)
        {
            // IsChildOf counts the root itself. Item copies under the hands count too, though they
            // are not in Renderers.
            return renderer != null && m_ArmsRoot != null
                && renderer.transform.IsChildOf(m_ArmsRoot.transform);
        }

        /// Marks that the player's children changed without a new visual, so the next
        /// call to SetVisible checks whether the skinned sources changed.
        public void MarkHierarchyDirty() { m_HierarchyDirty = true; }

        /// Rebuilds the arms when the visual or its skinned renderers changed, and records
        /// whether they are shown. Hiding deactivates the arms without touching the visual.
        public void SetVisible(Transform visualRoot, bool visible)
        {
            // A null root leaves the current arms as they are; only the visibility below is
            // updated.
            if (visualRoot != null && HierarchyChanged(visualRoot))
            {
                // The count is recorded before Rebuild. The arms root is created outside the
                // visual, so building it leaves this count unchanged.
                m_ScannedHierarchyCount = visualRoot.hierarchyCount;
                m_HierarchyDirty = false;
                // The same visual is rebuilt only when its skinned renderers differ, not when
                // other children come or go.
                if (visualRoot != m_Visual || SourcesChanged(visualRoot)) { Rebuild(visualRoot); }
            }

            m_Visible = visible;
            // Hiding takes effect at once, while showing waits for the next PresentPose.
            if (!visible && m_ArmsRoot != null && m_ArmsRoot.activeSelf) { m_ArmsRoot.SetActive(false); }
        }

        /// Moves the arms with their camera and poses them from the body's animator. Nothing
        /// runs when the arms are hidden or were not built.
        public void Present(Transform camera, float deltaTime)
        {
            // This returns before ReadAnimator, so the bob phase and amount stay frozen while the
            // arms are hidden or not built.
            if (!m_Visible || camera == null || (m_Right == null && m_Left == null)) { return; }

            ReadAnimator(deltaTime, out FirstPersonArmAction action, out float t, out float weight,
                out float hitEnvelope, out Vector2 hitBlend);
            // The bob is read after ReadAnimator has stepped it this frame.
            PresentPose(camera, action, t, weight, FirstPersonArmPoses.Bob(m_BobPhase, m_BobAmount),
                hitEnvelope, hitBlend);
        }

        /// Poses the arms from explicit state, without a hit jolt.
        public void PresentPose(Transform camera, FirstPersonArmAction action, float t, float weight, Vector3 bob)
        {
            PresentPose(camera, action, t, weight, bob, 0f, Vector2.zero);
        }

        /// The action pose with the hit jolt on top. A zero envelope applies no jolt.
        public void PresentPose(
            Transform camera, FirstPersonArmAction action, float t, float weight, Vector3 bob,
            float hitEnvelope, Vector2 hitBlend)
        {
            // Whenever either arm exists, Rebuild created m_ArmsRoot before it, and Teardown
            // clears all three together. That is why the root is used below without a check.
            if (!m_Visible || camera == null || (m_Right == null && m_Left == null)) { return; }

            // SetVisible only ever deactivates. The root is built inactive and is switched on here
            // by the first shown pose.
            if (!m_ArmsRoot.activeSelf) { m_ArmsRoot.SetActive(true); }
            // Items are synced first, so the item flags below, and the poses chosen from them,
            // match this frame's held items.
            SyncItem(m_Right);
            SyncItem(m_Left);

            // Both hands can hold an item, and the poses differ for a hand that holds none.
            bool leftHasItem = m_Left != null && m_Left.ItemSource != null;
            bool rightHasItem = m_Right != null && m_Right.ItemSource != null;

            // An elongated item in the left hand selects the poses that hold it ahead.
            bool leftElongated = leftHasItem && m_Left.ItemElongated;

            // Rest is sampled with the same item flags as the action, so a weight of zero gives
            // the rest pose for what is held now.
            FirstPersonArmPoses.Sample(FirstPersonArmAction.Rest, 0f, leftHasItem, rightHasItem,
                out FirstPersonHandPose restRight, out FirstPersonHandPose restLeft,
                leftElongated: leftElongated);
            FirstPersonArmPoses.Sample(action, t, leftHasItem, rightHasItem,
                out FirstPersonHandPose right, out FirstPersonHandPose left,
                leftElongated: leftElongated);

            // Clamped so a weight above one cannot extrapolate past the action pose.
            weight = Mathf.Clamp01(weight);
            right = FirstPersonHandPose.Lerp(restRight, right, weight);
            left = FirstPersonHandPose.Lerp(restLeft, left, weight);

            // The jolt is skipped while the hit pose itself plays.
            if (hitEnvelope > 0f && action != FirstPersonArmAction.Hit)
            {
                FirstPersonArmPoses.ApplyHitJolt(ref right, ref left, hitEnvelope, hitBlend);
            }

            right.Position += bob + Vector3.forward * ViewDepth;
            // The left hand mirrors the sideways part of the bob. ViewDepth goes on z, the
            // camera's forward, because poses are in camera space.
            left.Position += new Vector3(-bob.x, bob.y, bob.z + ViewDepth);

            m_ArmsRoot.transform.SetPositionAndRotation(camera.position, camera.rotation);
            PoseArm(m_Right, camera, right, side: 1f);
            PoseArm(m_Left, camera, left, side: -1f);
        }

        /// The forearm's world rotation: its long axis is the hand's up turned toward the
        /// elbow hint by WristBend, and its up is the hand's forward, or the hand's right
        /// when that is parallel to the axis.
        public static Quaternion ForearmRotation(Quaternion hand, Vector3 wrist, Vector3 elbowHint)
        {
            Vector3 from = hand * Vector3.up;
            Vector3 toHint = elbowHint - wrist;
            // A hint that sits on the wrist gives no direction, so the forearm then runs along the
            // hand's up.
            Vector3 axis = toHint.sqrMagnitude > 1e-8f
                ? Vector3.Slerp(from, toHint.normalized, WristBend)
                : from;
            // Keeps LookRotation below from getting a zero axis.
            if (axis.sqrMagnitude < 1e-8f) { axis = from; }

            Vector3 forward = hand * Vector3.forward;
            // A forward parallel to the axis leaves LookRotation no usable up, so the hand's right
            // is used instead.
            if (Vector3.Cross(axis, forward).sqrMagnitude < 1e-6f) { forward = hand * Vector3.right; }
            return Quaternion.LookRotation(axis, forward);
        }

        void PoseArm(Arm arm, Transform camera, FirstPersonHandPose pose, float side)
        {
            if (arm == null) { return; }

            // A hand that holds an item stays shown even when its pose is hidden.
            bool visible = pose.Visible || arm.ItemSource != null;
            if (arm.Hand.gameObject.activeSelf != visible) { arm.Hand.gameObject.SetActive(visible); }
            if (!visible) { return; }

            arm.Hand.SetPositionAndRotation(
                camera.TransformPoint(pose.Position),
                camera.rotation * pose.Rotation);

            // Side -1 mirrors the elbow hint in x for the left arm.
            Vector3 hint = camera.TransformPoint(new Vector3(
                RightElbowHint.x * side, RightElbowHint.y, RightElbowHint.z));
            // Forearm is a child at WristInHand, so the position read here is the wrist after the
            // hand moved above. The hand must be placed first.
            arm.Forearm.rotation = ForearmRotation(arm.Hand.rotation, arm.Forearm.position, hint);
        }

        PlayerAnimationDriver m_Driver;
        bool m_DriverSearched;

        /// The parameter and layer lookups are cached per controller, so a swapped
        /// controller is looked up again.
        RuntimeAnimatorController m_ParametersOf;
        /// <summary>
        /// Valid only for the controller in m_ParametersOf.
        /// </summary>
        bool m_HasSpeed, m_HasGrounded;
        bool m_HasHitX, m_HasHitZ;

        void ReadAnimator(
            float deltaTime,
            out FirstPersonArmAction action, out float t, out float weight,
            out float hitEnvelope, out Vector2 hitBlend)
        {
            action = FirstPersonArmAction.Rest;
            t = 0f;
            weight = 0f;
            hitEnvelope = 0f;
            hitBlend = Vector2.zero;

            // The driver is looked up once. A driver added to this object afterwards is not found.
            if (!m_DriverSearched)
            {
                m_DriverSearched = true;
                m_Driver = GetComponent<PlayerAnimationDriver>();
            }

            Animator animator = m_Driver != null ? m_Driver.Animator : null;
            // Without a usable animator, the outputs stay at rest with no jolt, and the bob is not
            // stepped either.
            if (animator == null || !animator.isInitialized || animator.runtimeAnimatorController == null) { return; }

            // Parameters and layers belong to the controller, so they are looked up again only
            // when the controller reference changes.
            if (m_ParametersOf != animator.runtimeAnimatorController)
            {
                m_ParametersOf = animator.runtimeAnimatorController;
                m_HasSpeed = HasParameter(animator, s_SpeedParam);
                m_HasGrounded = HasParameter(animator, s_GroundedParam);
                m_UpperBodyLayer = LayerIndex(animator, s_UpperBodyLayerHash);
                m_HitReactionLayer = LayerIndex(animator, s_HitReactionLayerHash);
                m_HasHitX = HasParameter(animator, PlayerAnimatorIds.HitX);
                m_HasHitZ = HasParameter(animator, PlayerAnimatorIds.HitZ);
            }

            float speed = m_HasSpeed ? animator.GetFloat(s_SpeedParam) : 0f;
            // A controller without Grounded counts as grounded, so the bob still follows speed.
            bool grounded = !m_HasGrounded || animator.GetBool(s_GroundedParam);

            StepBob(speed, grounded, deltaTime);

            int reactionLayer = m_HitReactionLayer;
            if (reactionLayer >= 0)
            {
                AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(reactionLayer);
                bool transitioning = animator.IsInTransition(reactionLayer);
                int next = 0; float nextTime = 0f, trans = 0f;
                if (transitioning)
                {
                    AnimatorStateInfo into = animator.GetNextAnimatorStateInfo(reactionLayer);
                    next = into.shortNameHash; nextTime = into.normalizedTime;
                    trans = animator.GetAnimatorTransitionInfo(reactionLayer).normalizedTime;
                }
                hitEnvelope = HitEnvelopeOf(
                    current.shortNameHash == s_HitState, current.normalizedTime,
                    transitioning, next == s_HitState, nextTime, trans);
                // The hit blend is read only while a jolt shows. A missing HitZ parameter reads as
                // 0.5.
                if (hitEnvelope > 0f)
                {
                    hitBlend = new Vector2(
                        m_HasHitX ? animator.GetFloat(PlayerAnimatorIds.HitX) : 0f,
                        m_HasHitZ ? animator.GetFloat(PlayerAnimatorIds.HitZ) : 0.5f);
                }
            }

            int layer = m_UpperBodyLayer;
            // Without an upper body layer the action stays Rest, though the bob and the hit jolt
            // above were already computed.
            if (layer < 0) { return; }

            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(layer);
            if (animator.IsInTransition(layer))
            {
                AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(layer);
                // A transition out to Empty keeps the current state, so the action plays on while
                // the layer fades. Any other next state is shown as soon as the transition starts.
                if (next.shortNameHash != s_EmptyState) { state = next; }
            }

            // m_Driver is non-null here because the animator came from it.
            action = ActionOf(state.shortNameHash, m_Driver.ShownUse);
            if (action == FirstPersonArmAction.Rest) { return; }

            // A looping state uses only the fraction of its time, so 2.3 gives 0.3. A one-shot
            // state holds its end, so 1.2 gives 1.
            t = state.loop ? state.normalizedTime - Mathf.Floor(state.normalizedTime) : Mathf.Clamp01(state.normalizedTime);
            weight = animator.GetLayerWeight(layer);
        }

        /// How strongly the jolt shows this frame, from the Hit state in the current state
        /// or, during a transition, blended between the current and the next state by the
        /// transition's progress.
        public static float HitEnvelopeOf(
            bool currentIsHit, float currentTime, bool transitioning, bool nextIsHit,
            float nextTime, float transitionTime)
        {
            float current = currentIsHit ? FirstPersonArmPoses.HitJoltEnvelope(currentTime) : 0f;
            if (!transitioning) { return current; }

            float into = nextIsHit ? FirstPersonArmPoses.HitJoltEnvelope(nextTime) : 0f;
            // An unknown transition time counts as finished. A current envelope of 0.8, no hit in
            // the next state and progress 0.25 give 0.6.
            float progress = float.IsNaN(transitionTime) ? 1f : Mathf.Clamp01(transitionTime);
            return Mathf.Lerp(current, into, progress);
        }

        /// <summary>
        /// Draw becomes Load only while the shown use is loading a crossbow. Empty and any unlisted
        /// state give Rest.
        /// </summary>
        public static FirstPersonArmAction ActionOf(int stateHash, UseAction use)
        {
            if (stateHash == s_AttackState) { return FirstPersonArmAction.Attack; }
            if (stateHash == s_AttackBState) { return FirstPersonArmAction.AttackB; }
            if (stateHash == s_HitState) { return FirstPersonArmAction.Hit; }
            if (stateHash == s_DrawState)
            {
                return use == UseAction.Load ? FirstPersonArmAction.Load : FirstPersonArmAction.Draw;
            }
            if (stateHash == s_BlockState) { return FirstPersonArmAction.Block; }
            if (stateHash == s_EatState) { return FirstPersonArmAction.Eat; }
            return FirstPersonArmAction.Rest;
        }

        /// The bob phase: the locomotion phase plus the contact offset while locomotion is
        /// active and its phase is finite, otherwise the previous phase advanced by speed.
        public static float BobPhase(float previous, in LocomotionSample loco, float speed, float deltaTime)
        {
            if (loco.Active && !float.IsNaN(loco.Phase) && !float.IsInfinity(loco.Phase))
            {
                // Wrapped to 0..1, so a locomotion phase of 0.9 gives 0.15.
                return Mathf.Repeat(loco.Phase + BobContactOffset, 1f);
            }

            // Without locomotion, one cycle takes 1.4 units of speed times time. At speed 2.8 the
            // phase advances two cycles per second.
            return Mathf.Repeat(previous + speed * deltaTime / 1.4f, 1f);
        }

        void StepBob(float speed, bool grounded, float deltaTime)
        {
            // The target is a quarter of the speed, capped at 1.4. Speed 2 gives 0.5, speeds from
            // 5.6 up give 1.4, and airborne gives 0.
            float target = grounded ? Mathf.Clamp(speed / 4f, 0f, 1.4f) : 0f;
            // Changes by at most 4 per second, so going from 0 to the cap takes 0.35 s.
            m_BobAmount = Mathf.MoveTowards(m_BobAmount, target, deltaTime * 4f);

            LocomotionSample loco = m_Driver != null ? m_Driver.Locomotion : default;
            m_BobPhase = BobPhase(m_BobPhase, loco, speed, deltaTime);
        }

        static bool HasParameter(Animator animator, int hash)
        {
            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].nameHash == hash) { return true; }
            }
            return false;
        }

        static int LayerIndex(Animator animator, int nameHash)
        {
            for (int i = 0; i < animator.layerCount; i++)
            {
                // Layers are matched by the hash of their names, since only hashes are kept.
                if (Animator.StringToHash(animator.GetLayerName(i)) == nameHash) { return i; }
            }
            return -1;
        }

        bool HierarchyChanged(Transform visualRoot)
        {
            return m_HierarchyDirty || visualRoot != m_Visual || visualRoot.hierarchyCount != m_ScannedHierarchyCount;
        }

        bool SourcesChanged(Transform visualRoot)
        {
            CollectSources(visualRoot, m_Scratch);
            // The comparison goes by position, so the same renderers in a new order also count as
            // changed.
            bool changed = m_Scratch.Count != m_Sources.Count;
            for (int i = 0; !changed && i < m_Scratch.Count; i++)
            {
                changed = m_Scratch[i] != m_Sources[i];
            }
            m_Scratch.Clear();
            return changed;
        }

        /// Includes a source on a disabled child.
        static void CollectSources(Transform visualRoot, List<SkinnedMeshRenderer> into)
        {
            into.Clear();
            visualRoot.GetComponentsInChildren(true, into);
            for (int i = into.Count - 1; i >= 0; i--)
            {
                // A destroyed source is `== null`; dropping it keeps SourcesChanged exact.
                if (into[i] == null) { into.RemoveAt(i); }
            }
        }

        /// Builds the arms with the first source material found under the visual root and
        /// a fist and forearm for each hand socket.
        void Rebuild(Transform visualRoot)
        {
            // Teardown empties m_Sources and destroys the old arms, with every asset they own,
            // before anything new is made.
            Teardown();
            m_Visual = visualRoot;

            CollectSources(visualRoot, m_Sources);

            Material material = null;
            int layer = visualRoot.gameObject.layer;
            // The first source with a material decides both the material and the layer. With none,
            // the layer stays the root's.
            for (int i = 0; i < m_Sources.Count && material == null; i++)
            {
                material = m_Sources[i].sharedMaterial;
                layer = m_Sources[i].gameObject.layer;
            }

            // With no material no arms are built. m_Visual and m_Sources are already recorded, so
            // the same visual is tried again only once its sources change.
            if (material == null) { return; }

            // Created at the scene root rather than under the visual, so the arms never appear in
            // the visual's child scans or hierarchy count.
            m_ArmsRoot = new GameObject(ArmsName);
            m_ArmsRoot.layer = layer;
            m_ArmsRoot.SetActive(false);

            HeldItemSocket right = FindSocket(visualRoot, HeldItemSocket.HandSide.Right);
            HeldItemSocket left = FindSocket(visualRoot, HeldItemSocket.HandSide.Left);

            // Texture patches are sampled from the first source that uses that material;
            // without them the arms get their own palette material.
            TexturePatches patches = null;
            // Patches are measured around the right socket, or around the left one when there is
            // no right.
            for (int i = 0; patches == null && i < m_Sources.Count; i++)
            {
                if (m_Sources[i].sharedMaterial != material) { continue; }
                patches = TexturePatches.From(m_Sources[i], right != null ? right : left);
            }

            // With patches, the arms share the body's material, which is not owned and so is never
            // destroyed here. Otherwise they get an owned palette copy.
            Material share = patches != null ? material : HandMaterial(material);
            if (right != null) { m_Right = BuildArm(right, share, mirrored: false, patches); }
            if (left != null) { m_Left = BuildArm(left, share, mirrored: true, patches); }
        }

        static HeldItemSocket FindSocket(Transform root, HeldItemSocket.HandSide side)
        {
            // Inactive children are searched too, and the first socket for a side in hierarchy
            // order wins.
            HeldItemSocket[] sockets = root.GetComponentsInChildren<HeldItemSocket>(true);
            for (int i = 0; i < sockets.Length; i++)
            {
                if (sockets[i].Hand == side) { return sockets[i]; }
            }
            return null;
        }

        Arm BuildArm(HeldItemSocket socket, Material material, bool mirrored, TexturePatches patches)
        {
            Mesh Own(Mesh mesh)
            {
                // Owned meshes are destroyed by Teardown.
                m_Owned.Add(mesh);
                return mesh;
            }

            Arm arm = new Arm { SourceSocket = socket };

            arm.Hand = new GameObject(socket.Hand + "Hand").transform;
            arm.Hand.gameObject.layer = m_ArmsRoot.layer;
            arm.Hand.SetParent(m_ArmsRoot.transform, false);
            Part(arm.Hand, "Fist", Own(BuildFistMesh(mirrored, patches)), material);

            arm.Forearm = new GameObject("Forearm").transform;
            arm.Forearm.gameObject.layer = m_ArmsRoot.layer;
            arm.Forearm.SetParent(arm.Hand, false);
            arm.Forearm.localPosition = WristInHand;
            Part(arm.Forearm, "Sleeve", Own(BuildForearmMesh(patches)), material);

            return arm;
        }

        void Part(Transform parent, string name, Mesh mesh, Material material)
        {
            GameObject go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);

            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;

            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            // Keeps occlusion culling from hiding the arms.
            renderer.allowOcclusionWhenDynamic = false;

            m_Renderers.Add(renderer);
        }

        Material HandMaterial(Material template)
        {
            // One texel per palette colour, point filtered and clamped, so each face's UV reads
            // exactly its own colour.
            Texture2D palette = new Texture2D(s_Palette.Length, 1, TextureFormat.RGBA32, false)
            {
                name = "FirstPersonHandsPalette",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            palette.SetPixels32(s_Palette);
            // Uploads without mipmaps and frees the CPU copy, so the pixels cannot be changed
            // afterwards.
            palette.Apply(false, true);
            m_Owned.Add(palette);

            // A copy, so the body's own material is left as it was.
            Material material = new Material(template) { name = "FirstPersonHands" };
            m_Owned.Add(material);

            // Each property is set only where the shader has it, so both the _BaseMap and the
            // _MainTex naming work. The maps are set to flat or neutral textures so only the
            // palette colour shows.
            SetTexture(material, "_BaseMap", palette);
            SetTexture(material, "_MainTex", palette);
            SetColor(material, "_BaseColor", Color.white);
            SetColor(material, "_Color", Color.white);
            SetTexture(material, "_BumpMap", Texture2D.normalTexture);
            SetTexture(material, "_MetallicGlossMap", Texture2D.blackTexture);
            SetTexture(material, "_SpecGlossMap", Texture2D.blackTexture);
            SetTexture(material, "_OcclusionMap", Texture2D.whiteTexture);
            SetTexture(material, "_EmissionMap", Texture2D.blackTexture);
            SetColor(material, "_EmissionColor", Color.black);
            if (material.HasProperty("_Metallic")) { material.SetFloat("_Metallic", 0f); }

            return material;
        }

        static void SetTexture(Material material, string property, Texture texture)
        {
            if (material.HasProperty(property)) { material.SetTexture(property, texture); }
        }

        static void SetColor(Material material, string property, Color color)
        {
            if (material.HasProperty(property)) { material.SetColor(property, color); }
        }

        public static Mesh BuildFistMesh(bool mirrored, TexturePatches patches = null)
        {
            BoxMesh build = new BoxMesh(mirrored, patches);

            // The back of the hand and a dark edge along its outer side.
            build.Box(new Vector3(0.004f, 0.012f, 0f), new Vector3(0.062f, 0.070f, 0.088f), Glove);
            build.Box(new Vector3(0.034f, -0.016f, 0f), new Vector3(0.014f, 0.022f, 0.090f), GloveDark);

            // Four curled fingers, then the thumb.
            for (int i = 0; i < 4; i++)
            {
                // The fingers sit at z = -0.033, -0.011, 0.011 and 0.033. Each is 0.019 deep,
                // which leaves 0.003 gaps.
                build.Box(new Vector3(-0.031f, -0.012f, -0.033f + 0.022f * i), new Vector3(0.026f, 0.030f, 0.019f), GloveDark);
            }
            build.Box(new Vector3(-0.022f, 0.014f, 0.050f), new Vector3(0.024f, 0.042f, 0.022f), Glove);

            return build.ToMesh(mirrored ? "FirstPersonFistLeft" : "FirstPersonFistRight");
        }

        public const float ForearmLength = 0.45f;

        public static Mesh BuildForearmMesh(TexturePatches patches = null)
        {
            // Never mirrored. Every box is centred on x = 0, so one mesh serves both arms.
            BoxMesh build = new BoxMesh(false, patches);
            build.Box(new Vector3(0f, 0f, 0.022f), new Vector3(0.078f, 0.078f, 0.070f), GloveDark);
            build.Box(new Vector3(0f, 0f, 0.064f), new Vector3(0.084f, 0.084f, 0.018f), Trim);
            // Along z, the axis that LookRotation turns toward the elbow, the cuff spans -0.013 to
            // 0.057, the trim 0.055 to 0.073 and the sleeve 0.073 to 0.523.
            build.Box(new Vector3(0f, 0f, 0.298f), new Vector3(0.074f, 0.074f, ForearmLength), Sleeve);
            return build.ToMesh("FirstPersonForearm");
        }

        /// UV patches sampled from the body's mesh: the largest triangles weighted to the
        /// hand (region 0) and to the forearm bone (region 1), each inset toward its centre.
        public sealed class TexturePatches
        {
            readonly List<Vector2[]>[] m_Regions = { new List<Vector2[]>(), new List<Vector2[]>() };

            const int PatchesPerRegion = 16;
            const float RegionShare = 0.6f;

            public int Count(int region) { return m_Regions[region].Count; }

            public Vector2[] Pick(int region, int face)
            {
                List<Vector2[]> patches = m_Regions[region];
                // Faces cycle through the patches. Count is above zero for both regions whenever
                // From returned an instance.
                return patches[face % patches.Count];
            }

            /// Null when the mesh cannot be read or either region has no patch.
            public static TexturePatches From(SkinnedMeshRenderer source, HeldItemSocket socket)
            {
                Mesh mesh = source != null ? source.sharedMesh : null;
                // The socket's parent is taken as the hand bone, and its parent as the wrist bone.
                Transform hand = socket != null ? socket.transform.parent : null;
                Transform wrist = hand != null ? hand.parent : null;
                Transform[] bones = source != null ? source.bones : null;
                // The mesh must be readable for its UVs and bone weights to be read on the CPU.
                if (mesh == null || !mesh.isReadable || wrist == null || bones == null) { return null; }

                Vector2[] uv = mesh.uv;
                BoneWeight[] weights = mesh.boneWeights;
                // A mesh without UVs or bone weights fails this length check.
                if (uv.Length != mesh.vertexCount || weights.Length != mesh.vertexCount) { return null; }

                const int None = -1, Hand = 0, Forearm = 1; // parts
                int[] part = new int[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    // The hand takes its whole subtree, such as finger bones, while the forearm
                    // takes only the wrist bone itself. Null bones belong to neither.
                    part[i] = bones[i] == null ? None
                        : bones[i] == hand || bones[i].IsChildOf(hand) ? Hand
                        : bones[i] == wrist ? Forearm : None;
                }

                // Each vertex's weights are summed per part.
                float[,] share = new float[2, weights.Length];
                // share[part, vertex] sums that vertex's weights on the part's bones.
                for (int i = 0; i < weights.Length; i++)
                {
                    BoneWeight bw = weights[i];
                    Add(share, i, part, bw.boneIndex0, bw.weight0);
                    Add(share, i, part, bw.boneIndex1, bw.weight1);
                    Add(share, i, part, bw.boneIndex2, bw.weight2);
                    Add(share, i, part, bw.boneIndex3, bw.weight3);
                }

                // Triangles whose average share reaches RegionShare, with their UV area.
                List<(float area, int first)>[] ranked =
                    { new List<(float, int)>(), new List<(float, int)>() };
                int[] triangles = mesh.triangles;
                for (int at = 0; at + 2 < triangles.Length; at += 3)
                {
                    int a = triangles[at], b = triangles[at + 1], c = triangles[at + 2];
                    for (int region = 0; region < 2; region++)
                    {
                        // Vertex shares of 1, 0.5 and 0.4 average 0.63 and pass. Each region is
                        // tested on its own.
                        if ((share[region, a] + share[region, b] + share[region, c]) / 3f < RegionShare) { continue; }

                        Vector2 edgeAB = uv[b] - uv[a], edgeAC = uv[c] - uv[a];
                        // Half the cross product of two edges, taken as an absolute value so that
                        // mirrored UVs count the same.
                        float area = Mathf.Abs(edgeAB.x * edgeAC.y - edgeAB.y * edgeAC.x) * 0.5f;
                        // Triangles with near-zero UV area are skipped.
                        if (area > 1e-7f) { ranked[region].Add((area, at)); }
                    }
                }

                TexturePatches result = new TexturePatches();
                for (int region = 0; region < 2; region++)
                {
                    // Largest first, and only the 16 largest are kept.
                    ranked[region].Sort((x, y) => y.area.CompareTo(x.area));
                    for (int i = 0; i < ranked[region].Count && i < PatchesPerRegion; i++)
                    {
                        int first = ranked[region][i].first;
                        Vector2 p1 = uv[triangles[first]], p2 = uv[triangles[first + 1]], p3 = uv[triangles[first + 2]];
                        Vector2 centre = (p1 + p2 + p3) / 3f;

                        // Four corners inside the triangle, moved toward its centre.
                        Vector2[] corners = { p1, (p1 + p2) * 0.5f, (p2 + p3) * 0.5f, (p1 + p3) * 0.5f };
                        // WristBend's 0.85 is reused as the inset, so each corner keeps 85% of its
                        // distance from the centre.
                        for (int v = 0; v < 4; v++) { corners[v] = Vector2.Lerp(centre, corners[v], WristBend); }
                        result.m_Regions[region].Add(corners);
                    }
                }

                return result.Count(Hand) > 0 && result.Count(Forearm) > 0 ? result : null;
            }

            static void Add(float[,] share, int vertex, int[] part, int bone, float weight)
            {
                // Out-of-range bone indices and bones of neither part add nothing.
                if (bone >= 0 && bone < part.Length && part[bone] >= 0) { share[part[bone], vertex] += weight; }
            }
        }

        sealed class BoxMesh
        {
            readonly bool m_Mirrored;
            readonly TexturePatches m_Patches;
            int m_Faces;
            readonly List<Vector3> m_Vertices = new List<Vector3>();
            readonly List<Vector3> m_Normals = new List<Vector3>();
            readonly List<Vector2> m_Uvs = new List<Vector2>();
            readonly List<int> m_Triangles = new List<int>();

            public BoxMesh(bool mirrored, TexturePatches patches)
            {
                m_Mirrored = mirrored;
                m_Patches = patches;
            }

            public void Box(Vector3 centre, Vector3 size, int colour)
            {
                // The texel centre of the colour. Sleeve, index 2 of 4, gives u = 0.625.
                Vector2 target = new Vector2((colour + 0.5f) / s_Palette.Length, 0.5f);
                // Only Sleeve faces take forearm patches, so the forearm's cuff and trim use hand
                // patches.
                int region = colour == Sleeve ? 1 : 0; // 0 hand, 1 forearm

                Vector3 half = size * 0.5f;
                for (int axis = 0; axis < 3; axis++)
                {
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        Vector3 n = Vector3.zero;
                        n[axis] = sign;
                        Vector3 u = Vector3.zero;
                        // u is the next axis round and v = n × u, which gives each face a frame in
                        // its own plane.
                        u[(axis + 1) % 3] = 1f;
                        Vector3 v = Vector3.Cross(n, u);

                        Vector3 faceCentre = centre + Vector3.Scale(n, half);
                        Vector3 halfU = Vector3.Scale(u, half);
                        Vector3 halfV = Vector3.Scale(v, half);

                        int start = m_Vertices.Count;

                        // Each face takes the next patch of its region when patches exist,
                        // otherwise the centre of its palette texel.
                        Vector2[] corners = m_Patches != null ? m_Patches.Pick(region, m_Faces) : null;
                        // The face counter runs across every box of this mesh, so successive faces
                        // take successive patches.
                        m_Faces++;
                        Vector3[] corner =
                        {
                            faceCentre - halfU - halfV,
                            faceCentre + halfU - halfV,
                            faceCentre + halfU + halfV,
                            faceCentre - halfU + halfV
                        };
                        for (int i = 0; i < 4; i++)
                        {
                            Vector3 point = corner[i];
                            Vector3 normal = n;
                            if (m_Mirrored) { point.x = -point.x; normal.x = -normal.x; }

                            m_Vertices.Add(point);
                            m_Normals.Add(normal);
                            m_Uvs.Add(corners != null ? corners[i] : target);
                        }

                        int[] quad = { start, start + 1, start + 2, start, start + 2, start + 3 };
                        // Negating x reverses the winding, so each triangle's last two indices are
                        // swapped. This keeps the same front faces as the unmirrored mesh.
                        if (m_Mirrored) { m_Triangles.AddRange(new[] { quad[0], quad[2], quad[1], quad[3], quad[5], quad[4] }); }
                        else { m_Triangles.AddRange(quad); }
                    }
                }
            }

            public Mesh ToMesh(string name)
            {
                Mesh mesh = new Mesh { name = name };
                mesh.SetVertices(m_Vertices);
                mesh.SetNormals(m_Normals);
                mesh.SetUVs(0, m_Uvs);
                mesh.SetTriangles(m_Triangles, 0);
                // Tangents need the normals and UVs set above.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        // Copies the item bound to the arm's source socket into the hand, replacing the
        // copy whenever the bound item changes.
        void SyncItem(Arm arm)
        {
            if (arm == null) { return; }

            GameObject bound = arm.SourceSocket != null ? arm.SourceSocket.Current : null;
            // Nothing changes while the same item is bound and a copy exists exactly when one is
            // bound. A copy destroyed from elsewhere compares equal to null, so it is made again.
            if (bound == arm.ItemSource && (bound == null) == (arm.ItemCopy == null)) { return; }

            if (arm.ItemCopy != null)
            {
                DestroyObject(arm.ItemCopy);
                arm.ItemCopy = null;
            }
            arm.ItemSource = bound;
            arm.ItemElongated = false;
            // The elongated flag is already reset when nothing is bound.
            if (bound == null) { return; }

            // The copy's local position and scale include the socket's world scale.
            Vector3 socketScale = arm.SourceSocket.transform.lossyScale;
            // The hand and the arms root are new, unscaled objects, so scaling the source's local
            // placement by the socket's world scale keeps the copy's size. A socket scale of 0.5
            // and an item scale of 2 give a copy scale of 1.
            arm.ItemCopy = Instantiate(bound, arm.Hand, worldPositionStays: false);
            arm.ItemCopy.transform.localPosition = Vector3.Scale(socketScale, bound.transform.localPosition);
            arm.ItemCopy.transform.localRotation = bound.transform.localRotation;
            arm.ItemCopy.transform.localScale = Vector3.Scale(socketScale, bound.transform.localScale);

            m_ItemScratch.Clear();
            arm.ItemCopy.GetComponentsInChildren(true, m_ItemScratch);
            for (int i = 0; i < m_ItemScratch.Count; i++)
            {
                Renderer renderer = m_ItemScratch[i];
                // The copy may inherit forced-off rendering from its source, so it is switched
                // back on.
                renderer.forceRenderingOff = false;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                // The copy gets the same layer as the arms, so it is drawn wherever they are.
                renderer.gameObject.layer = m_ArmsRoot.layer;

                // Clears rendering layer 1.
                renderer.renderingLayerMask &= ~2u;
            }
            m_ItemScratch.Clear();

            // An elongated item is turned so its long axis runs along the hand's forward;
            // a compact item keeps the socket's own placement.
            Quaternion held = AlignToSocket(arm.ItemCopy.transform, arm.Hand);
            // Only a turned item counts as elongated, because AlignToSocket returns identity for a
            // compact one.
            arm.ItemElongated = held != Quaternion.identity;
            // The alignment is expressed in the hand's space, so it goes on the left of the copy's
            // local rotation.
            arm.ItemCopy.transform.localRotation = held * arm.ItemCopy.transform.localRotation;
        }

        /// How many times the longest extent must exceed the next before an item counts as
        /// elongated.
        public const float ElongatedRatio = 1.6f;

        /// A rotation for `item`, in `socket`'s space, that lays the item's long axis along the
        /// socket's forward and its widest remaining axis along the socket's up. Identity for an
        /// item that is not elongated.
        public static Quaternion AlignToSocket(Transform item, Transform socket)
        {
            // The mesh with the largest scaled bounds volume is the frame the bounds are measured in.
            MeshFilter anchor = null;
            float volume = 0f;
            foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh shared = filter.sharedMesh;
                Vector3 extent = shared != null
                    ? Vector3.Scale(shared.bounds.size, filter.transform.lossyScale)
                    : Vector3.zero;
                // The second clause lets a flat mesh, whose volume is zero, become the anchor when
                // no anchor exists yet.
                if (extent.x * extent.y * extent.z > volume || (anchor == null && shared != null))
                {
                    volume = extent.x * extent.y * extent.z;
                    anchor = filter;
                }
            }
            if (anchor == null) { return Quaternion.identity; }

            // The bounds of every mesh, in the anchor's own space.
            Bounds bounds = new Bounds(anchor.sharedMesh.bounds.center, Vector3.zero);
            // The box starts at the anchor's centre with no size, so the origin of anchor space is
            // not pulled in. Every corner of every mesh, the anchor's own included, is added
            // below.
            Matrix4x4 toAnchor = anchor.transform.worldToLocalMatrix;
            foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) { continue; }
                Bounds local = filter.sharedMesh.bounds;
                // Maps a part's local points into the anchor's local space through world space.
                Matrix4x4 partToAnchor = toAnchor * filter.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 sign = new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f);
                    // Bits 0 to 2 of the corner index pick the signs of x, y and z for the eight
                    // corners.
                    bounds.Encapsulate(partToAnchor.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign)));
                }
            }

            Vector3 size = bounds.extents;
            // The longest extent; ties go to x, then y.
            int reach = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;

            int across = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (axis == reach) { continue; }
                // across is the larger of the two remaining axes.
                if (across < 0 || size[axis] > size[across]) { across = axis; }
            }
            // Extents of 0.5, 0.2 and 0.1 count as elongated, since 0.5 is at least 1.6 × 0.2 =
            // 0.32. Extents of 0.3, 0.2 and 0.1 do not.
            if (size[reach] < ElongatedRatio * size[across]) { return Quaternion.identity; }

            // The long axis, signed to point from the socket toward the item's centre.
            Vector3 anchored = anchor.transform.InverseTransformPoint(socket.position);
            Vector3 fromUs = Vector3.zero;
            // Points along the long axis away from the socket, so the item extends ahead of the
            // hand.
            fromUs[reach] = bounds.center[reach] >= anchored[reach] ? 1f : -1f;

            Vector3 upUs = Vector3.zero;
            upUs[across] = 1f;

            // Both directions go from anchor space to the socket's space through world space.
            Vector3 aim = socket.InverseTransformDirection(anchor.transform.TransformDirection(fromUs));
            Vector3 up = socket.InverseTransformDirection(anchor.transform.TransformDirection(upUs));

            // LookRotation turns the socket's forward onto aim and its up onto up. Its inverse
            // turns the item's long axis onto forward and its widest other axis toward up.
            return Quaternion.Inverse(Quaternion.LookRotation(aim, up));
        }

        void Teardown()
        {
            // The arms are cleared first, so Present and PresentPose return at once until a
            // rebuild.
            m_Right = null;
            m_Left = null;

            if (m_ArmsRoot != null) { DestroyObject(m_ArmsRoot); m_ArmsRoot = null; }

            // Only owned assets are destroyed, and a shared body material is not in this list.
            for (int i = 0; i < m_Owned.Count; i++) { DestroyAsset(m_Owned[i]); }
            m_Owned.Clear();

            m_Renderers.Clear();
            m_Sources.Clear();
        }

        void OnDestroy() { Teardown(); }

        static void DestroyObject(GameObject go) { DestroyAsset(go); }

        static void DestroyAsset(UnityEngine.Object asset)
        {
            if (asset == null) { return; }
            // In play mode Destroy is deferred to the end of the frame. Outside play mode
            // DestroyImmediate is used, since Destroy is not allowed in edit mode.
            if (Application.isPlaying) { UnityEngine.Object.Destroy(asset); return; }
            UnityEngine.Object.DestroyImmediate(asset);
        }
    }
}
