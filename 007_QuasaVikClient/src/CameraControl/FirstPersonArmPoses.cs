using UnityEngine;

namespace QuasaVik.Client.CameraControl
{
    /// <summary>
    /// A hand's pose in camera space: where the socket sits and how the worn model is rotated, the
    /// model's own forward being its mount axis. The units are camera metres.
    /// </summary>
    /// <remarks>
    /// A value type, so a held pose is copyable state and a sampled one never aliases. "Visible" is
    /// carried with the pose, not beside it.
    /// </remarks>
    public struct FirstPersonHandPose
    {
        /// <summary>The socket's place, camera metres.</summary>
        public Vector3 Position;

        /// <summary>Where the model's own forward and up axes point.</summary>
        public Quaternion Rotation;

        /// <summary>False keeps the hand from being drawn this frame.</summary>
        public bool Visible;

        public FirstPersonHandPose(Vector3 position, Quaternion rotation, bool visible = true)
        {
            Position = position;
            Rotation = rotation;
            Visible = visible;
        }

        /// <summary>A pose from a grip position, the direction the model's own forward points
        /// along it, and the direction its up runs across it.</summary>
        public static FirstPersonHandPose Grip(Vector3 position, Vector3 along, Vector3 across, bool visible = true)
        {
            return new FirstPersonHandPose(position, Quaternion.LookRotation(along, across), visible);
        }

        /// <summary>
        /// Unclamped, so t outside 0-to-1 extrapolates; visibility flips to b's at the halfway
        /// point.
        /// </summary>
        public static FirstPersonHandPose Lerp(FirstPersonHandPose a, FirstPersonHandPose b, float t)
        {
            return new FirstPersonHandPose(
                Vector3.LerpUnclamped(a.Position, b.Position, t),
                Quaternion.SlerpUnclamped(a.Rotation, b.Rotation, t),
                t < 0.5f ? a.Visible : b.Visible);
        }
    }

    /// <summary>
    /// The held arms' keyed poses, in camera space: rests, swings, jabs, hit recoil, drawing,
    /// loading, blocking and eating.
    /// </summary>
    public static class FirstPersonArmPoses
    {
        /// <summary>The bob's vertical swing, camera metres.</summary>
        public const float BobHeight = 0.014f;

        /// <summary>The sideways half of a bob step, camera metres.</summary>
        public const float BobSway = 0.012f;

        /// <summary>How far along an edge-on grip's forward the sight point lies, camera metres.</summary>
        public const float EdgeSightReach = 0.35f;

        /// <summary>An edge-on grip at <paramref name="position"/> with its forward along
        /// <paramref name="along"/>.</summary>
        static FirstPersonHandPose Chop(Vector3 position, Vector3 along)
        {
            return EdgeOn(position, along);
        }

        /// <summary>An edge-on grip: the model's forward runs along <paramref name="along"/>, and
        /// its up is the direction toward the eye from a point <see cref="EdgeSightReach"/> along
        /// the grip, with the along component removed and reversed.</summary>
        public static FirstPersonHandPose EdgeOn(Vector3 position, Vector3 along)
        {
            along = along.normalized;
            // The eye sits at the camera-space origin, so this is the direction from the eye to
            // the sight point.
            Vector3 towardEye = (position + along * EdgeSightReach).normalized;
            // The up axis is the eye direction with its along part removed, negated to point back
            // toward the eye, so it is perpendicular to along.
            return FirstPersonHandPose.Grip(position, along, Vector3.Dot(towardEye, along) * along - towardEye, true);
        }

        /// <summary>
        /// Both hands' poses for the current action, by its progress in it - 0 at start, 1 at the
        /// end, clamped past that. <paramref name="leftHeld"/> and <paramref name="rightHeld"/>
        /// say which hands hold a model; with <paramref name="leftElongated"/> the held left hand
        /// takes the bow's rest. A lowered left hand is not drawn.
        /// </summary>
        public static void Sample(FirstPersonArmAction action, float t, bool leftHeld, bool rightHeld, out FirstPersonHandPose right, out FirstPersonHandPose left, bool leftElongated = false)
        {
            // Past-the-end progress holds the final key and before-start progress holds the first.
            t = Mathf.Clamp01(t);
            // The rest poses are defaults; each action case below overrides only the hands it
            // moves.
            right = rightHeld ? s_RightRest : s_RightFist;
            left = leftHeld
                ? (leftElongated ? s_LeftBowRest : s_LeftRest)
                : (rightHeld ? s_LeftLowered : s_LeftFist);

            switch (action)
            {
                case FirstPersonArmAction.Attack:
                    // An empty right hand jabs with its fist instead of swinging a held model.
                    right = Keys(t, rightHeld ? s_AttackKeys : s_JabKeys);
                    break;
                case FirstPersonArmAction.AttackB:
                    if (rightHeld) // the second cut
                        right = Keys(t, s_AttackBKeys);
                    else if (!leftHeld) // empty hands: the left hand jabs, mirrored
                        left = Mirror(Keys(t, s_JabKeys));
                    else // the left hand holds: the right hand jabs
                        right = Keys(t, s_JabKeys);
                    break;
                case FirstPersonArmAction.Hit:
                    // Both arms recoil back and the right one rolls. A short rise then a decay
                    // across the hold.
                    float kick = t < 0.2f ? t / 0.2f : 1f - Smooth((t - 0.2f) / 0.8f);
                    // Same envelope shape as HitJoltEnvelope: rises to 1 by t = 0.2, then eases
                    // back to 0 at t = 1.
                    Vector3 recoil = new Vector3(0.02f, -0.06f, -0.06f) * kick;
                    right.Position += recoil;
                    right.Rotation = Quaternion.Euler(-12f * kick, 0f, -6f * kick) * right.Rotation;
                    left.Position += recoil;
                    break;
                case FirstPersonArmAction.Draw:
                    // The bow branch covers a held left hand and also two empty hands; only a
                    // right-only hold takes the raised edge-on pose.
                    if (leftHeld || !rightHeld)
                    {
                        // The left hand holds the bow out with a slight sway; the right hand is hidden.
                        float sway = Mathf.Sin(t * 2f * Mathf.PI) * 0.003f;
                        left = FirstPersonHandPose.Grip(new Vector3(-0.12f, -0.15f + sway, 0.42f), new Vector3(0.1f, 1f, 0.05f), new Vector3(-0.35f, -0.1f, -0.9f), true);
                        right = FirstPersonHandPose.Grip(new Vector3(0.12f, -0.06f, 0.1f), Vector3.forward, Vector3.up, false);
                    }
                    else
                    {
                        right = EdgeOn(new Vector3(0.28f, -0.04f, 0.3f), new Vector3(0.1f, 0.7f, -0.7f));
                    }
                    break;
                case FirstPersonArmAction.Load:
                    // Both hands together in front of the chest.
                    right = new FirstPersonHandPose(new Vector3(0.08f, -0.18f, 0.42f), Quaternion.identity, true);
                    left = new FirstPersonHandPose(new Vector3(-0.02f, -0.21f, 0.56f), Quaternion.identity, true);
                    break;
                case FirstPersonArmAction.Block:
                    // The left hand holds the guard in front of the body, turned 37 degrees about
                    // the vertical, with a slight rise and fall across the hold.
                    float block = 0.5f - 0.5f * Mathf.Cos(t * 2f * Mathf.PI);
                    left = new FirstPersonHandPose(
                        new Vector3(-0.12f, -0.24f + 0.004f * block, 0.54f),
                        Quaternion.Euler(0f, 37f, 0f),
                        true);
                    right.Position += new Vector3(0.08f, -0.06f, -0.03f); // the right arm leans back
                    break;
                case FirstPersonArmAction.Eat:
                    // The right hand lifts the food to the mouth and carries it back down, with
                    // three chewing beats across the hold.
                    float eatPhase = t < 0.4f ? t / 0.4f * 0.5f : 0.5f + (t - 0.4f) / 0.6f * 0.5f;
                    float eat = 0.5f - 0.5f * Mathf.Cos(eatPhase * 2f * Mathf.PI);
                    // Three full sine periods over the hold, scaled by the lift so there is no
                    // chewing away from the mouth.
                    float chew = Mathf.Sin(t * 6f * Mathf.PI) * 0.006f * eat;
                    FirstPersonHandPose bite = FirstPersonHandPose.Grip(
                        new Vector3(0.05f, -0.15f + chew, 0.3f),
                        new Vector3(-0.5f, 0.6f, 0.3f),
                        Vector3.right,
                        true);
                    right = FirstPersonHandPose.Lerp(s_RightRest, bite, eat);
                    break;
            }
        }

        /// <summary>
        /// The hit jolt's envelope at a progress of the hold: a linear rise to 1 at 0.2, then a
        /// smooth decay to 0 at 1. NaN counts as 0; the progress is clamped to 0-to-1.
        /// </summary>
        public static float HitJoltEnvelope(float t)
        {
            // The explicit check is needed because a NaN would pass the clamp and the comparison
            // below.
            if (float.IsNaN(t))
                return 0f;

            t = Mathf.Clamp01(t);
            if (t < 0.2f)
                return t / 0.2f;

            return 1f - Smooth((t - 0.2f) / 0.8f);
        }

        /// <summary>
        /// Adds <paramref name="envelope"/> worth of the hit jolt to both hands: a recoil shared
        /// by both sockets and a roll of the right hand, in the direction of
        /// <paramref name="blend"/>. The amplitude scales with the blend's length against 0.5, up
        /// to twice it; a blend too short to give a direction counts as straight ahead at 0.5.
        /// A zero envelope changes nothing.
        /// </summary>
        public static void ApplyHitJolt(ref FirstPersonHandPose right, ref FirstPersonHandPose left, float envelope, Vector2 blend)
        {
            if (!(envelope > 0f))
                return;

            float strength = Mathf.Min(envelope, 1f);
            float length = blend.magnitude;
            Vector2 direction;
            // A zero, NaN or infinite blend length takes the straight-ahead fallback.
            if (!(length > 0.0001f) || float.IsInfinity(length))
            {
                direction = new Vector2(0f, 1f);
                length = 0.5f;
            }
            else
            {
                direction = blend / length;
            }
            // Example: a blend of (0, 1) has length 1, so a full envelope gives amplitude 2 and
            // pushes both hands 0.12 m back.
            float amplitude = strength * Mathf.Clamp(length / 0.5f, 0f, 2f);
            Vector3 offset = new Vector3(-direction.x * 0.05f, -0.04f, -direction.y * 0.06f) * amplitude;
            right.Position += offset;
            right.Rotation = Quaternion.Euler(-12f * direction.y * amplitude, 0f, 8f * direction.x * amplitude) * right.Rotation;
            left.Position += offset;
        }

        /// <summary>
        /// The walk bob's offset at <paramref name="phase"/> (one step cycle per unit), scaled by
        /// <paramref name="amount"/>: a sideways sway and a dip on each half step.
        /// </summary>
        public static Vector3 Bob(float phase, float amount)
        {
            float radians = phase * 2f * Mathf.PI;
            // The absolute sine dips twice per cycle, once per footfall, while the cosine sways
            // once per cycle.
            float height = -Mathf.Abs(Mathf.Sin(radians)) * BobHeight;
            float sway = Mathf.Cos(radians) * BobSway;
            return new Vector3(sway, height, 0f) * amount;
        }

        static FirstPersonHandPose Keys(float t, FirstPersonArmPoses.Key[] keys)
        {
            // Keys must be sorted by At with the first at 0; the first key at or past t closes the
            // segment.
            for (int i = 1; i < keys.Length; i++)
            {
                if (t > keys[i].At)
                    continue;

                float span = keys[i].At - keys[i - 1].At;
                // Two keys at the same progress give a span of zero, which jumps straight to the
                // later key.
                float u = span > 0f ? Mathf.Clamp01((t - keys[i - 1].At) / span) : 1f;
                // Each key's ease shapes the segment entering it, not the one leaving it.
                u = keys[i].Ease == FirstPersonArmPoses.Ease.Linear
                    ? u
                    : (keys[i].Ease == FirstPersonArmPoses.Ease.Out ? 1f - (1f - u) * (1f - u) : Smooth(u));
                // A Catmull-Rom segment across the two neighbouring keys, so the hand arcs
                // rather than travels a chord. Tangents clamp at the track's two ends; the
                // rotation keeps its spherical step.
                Vector3 before = keys[Mathf.Max(i - 2, 0)].Pose.Position;
                Vector3 enter = keys[i - 1].Pose.Position;
                Vector3 exit = keys[i].Pose.Position;
                Vector3 after = keys[Mathf.Min(i + 1, keys.Length - 1)].Pose.Position;
                FirstPersonHandPose pose = FirstPersonHandPose.Lerp(keys[i - 1].Pose, keys[i].Pose, u);
                // Catmull-Rom in polynomial form: u = 0 gives enter and u = 1 gives exit exactly.
                pose.Position = 0.5f * (2f * enter + (exit - before) * u
                    + (2f * before - 5f * enter + 4f * exit - after) * (u * u)
                    + (3f * enter - before - 3f * exit + after) * (u * u * u));
                return pose;
            }

            // Reached only if t is past the last key's At, and holds the last pose.
            return keys[keys.Length - 1].Pose;
        }

        /// <summary>
        /// The same pose reflected across the body's vertical plane: X negated in the position and
        /// in the model's axes both.
        /// </summary>
        static FirstPersonHandPose Mirror(FirstPersonHandPose pose)
        {
            Vector3 along = pose.Rotation * Vector3.forward;
            Vector3 across = pose.Rotation * Vector3.up;
            // Rebuilt from reflected forward and up axes, since negating X alone would not turn
            // the rotation into a valid mirrored one.
            return FirstPersonHandPose.Grip(
                new Vector3(-pose.Position.x, pose.Position.y, pose.Position.z),
                new Vector3(-along.x, along.y, along.z),
                new Vector3(-across.x, across.y, across.z),
                pose.Visible);
        }

        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // The rest poses.
        static readonly FirstPersonHandPose s_RightRest = EdgeOn(new Vector3(0.3f, -0.27f, 0.52f), new Vector3(0.06f, 0.96f, 0.28f));
        /// <summary>
        /// Static fields initialize in text order: the rest poses must stay above the key tracks
        /// that copy them, or the tracks would copy default poses.
        /// </summary>
        static readonly FirstPersonHandPose s_RightFist = FirstPersonHandPose.Grip(new Vector3(0.2f, -0.2f, 0.44f), new Vector3(-0.3f, 0.5f, 0.8f), Vector3.right, true);
        static readonly FirstPersonHandPose s_LeftFist = FirstPersonHandPose.Grip(new Vector3(-0.2f, -0.2f, 0.44f), new Vector3(0.3f, 0.5f, 0.8f), Vector3.left, true);
        static readonly FirstPersonHandPose s_LeftRest = new FirstPersonHandPose(new Vector3(-0.24f, -0.24f, 0.44f), Quaternion.Euler(0f, 55f, 0f), true);
        static readonly FirstPersonHandPose s_LeftBowRest = FirstPersonHandPose.Grip(new Vector3(-0.22f, -0.26f, 0.46f), new Vector3(0.15f, 0.95f, 0.25f), new Vector3(-0.3f, -0.2f, -0.9f), true);
        static readonly FirstPersonHandPose s_LeftLowered = new FirstPersonHandPose(new Vector3(-0.3f, -0.62f, 0.2f), Quaternion.identity, false);

        /// <summary>
        /// Progress values must rise from 0 to 1 for Keys to read this track correctly.
        /// </summary>
        static readonly FirstPersonArmPoses.Key[] s_AttackKeys = new[]
        {
            new FirstPersonArmPoses.Key(0f, s_RightRest),
            new FirstPersonArmPoses.Key(0.22f, Chop(new Vector3(0.24f, -0.19f, 0.43f), new Vector3(0.03f, 0.96f, -0.28f))),
            new FirstPersonArmPoses.Key(0.31f, Chop(new Vector3(0.31f, -0.21f, 0.56f), new Vector3(0.0f, 0.9f, 0.44f)), FirstPersonArmPoses.Ease.Linear),
            new FirstPersonArmPoses.Key(0.40f, Chop(new Vector3(0.39f, -0.25f, 0.70f), new Vector3(-0.04f, 0.55f, 0.83f)), FirstPersonArmPoses.Ease.Linear),
            new FirstPersonArmPoses.Key(0.53f, Chop(new Vector3(0.38f, -0.26f, 0.68f), new Vector3(-0.04f, 0.45f, 0.89f)), FirstPersonArmPoses.Ease.Out),
            new FirstPersonArmPoses.Key(1.00f, s_RightRest),
        };
        // The second cut: a windup, then the chop down onto a settled cut like the first.
        static readonly FirstPersonArmPoses.Key[] s_AttackBKeys = new[]
        {
            new FirstPersonArmPoses.Key(0f, s_RightRest),
            new FirstPersonArmPoses.Key(0.22f, Chop(new Vector3(0.25f, -0.23f, 0.44f), new Vector3(0.03f, 0.98f, -0.18f))),
            new FirstPersonArmPoses.Key(0.31f, Chop(new Vector3(0.31f, -0.23f, 0.56f), new Vector3(0.0f, 0.85f, 0.52f)), FirstPersonArmPoses.Ease.Linear),
            new FirstPersonArmPoses.Key(0.40f, Chop(new Vector3(0.38f, -0.26f, 0.68f), new Vector3(-0.04f, 0.62f, 0.78f)), FirstPersonArmPoses.Ease.Linear),
            new FirstPersonArmPoses.Key(0.53f, Chop(new Vector3(0.37f, -0.27f, 0.66f), new Vector3(-0.04f, 0.55f, 0.83f)), FirstPersonArmPoses.Ease.Out),
            new FirstPersonArmPoses.Key(1.00f, s_RightRest),
        };
        // The jab: from the fist rest, a windup, the strike forward, a short hold, and back.
        static readonly FirstPersonArmPoses.Key[] s_JabKeys = new[]
        {
            new FirstPersonArmPoses.Key(0f, s_RightFist),
            new FirstPersonArmPoses.Key(0.20f, FirstPersonHandPose.Grip(new Vector3(0.24f, -0.23f, 0.38f), new Vector3(-1.00f, 0.0f, 0.15f), new Vector3(0.10f, -0.20f, -1.00f), true)),
            new FirstPersonArmPoses.Key(0.36f, FirstPersonHandPose.Grip(new Vector3(0.10f, -0.15f, 0.62f), new Vector3(-1.000f, 0.000f, 0.000f), Vector3.back, true), FirstPersonArmPoses.Ease.Out),
            new FirstPersonArmPoses.Key(0.50f, FirstPersonHandPose.Grip(new Vector3(0.11f, -0.16f, 0.60f), new Vector3(-1.000f, 0.000f, 0.000f), Vector3.back, true)),
            new FirstPersonArmPoses.Key(1.00f, s_RightFist),
        };

        /// <summary>One key of a pose track: its progress, its pose, and the easing into it.</summary>
        readonly struct Key
        {
            public readonly float At;
            public readonly FirstPersonHandPose Pose;
            public readonly FirstPersonArmPoses.Ease Ease;

            public Key(float at, FirstPersonHandPose pose, FirstPersonArmPoses.Ease ease = FirstPersonArmPoses.Ease.InOut)
            {
                At = at;
                Pose = pose;
                Ease = ease;
            }
        }

        /// <summary>
        /// InOut is zero and the default in Key's constructor, so keys with no ease given smooth
        /// both ends.
        /// </summary>
        enum Ease : byte
        {
            InOut = 0,
            Linear = 1,
            Out = 2,
        }
    }
}
