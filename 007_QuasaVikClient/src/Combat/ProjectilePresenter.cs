/*
 * Draws server-authoritative projectiles on the client. Spawn and end messages arrive through
 * CombatClientEvents, and between them each flight is extrapolated along a ballistic arc from
 * server time. An ended flight sticks at its impact point and then shrinks away. Models are reused
 * through one stack per item net id, filled in advance for projectile items. A fixed set of
 * looping fire particle systems is reused for burning areas. Initialize must run before
 * subscribing does anything, because it creates the handler delegates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Client.Audio;
using QuasaVik.Client.Presentation;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Items;
using QuasaVik.Gameplay.Combat;
using UnityEngine;

namespace QuasaVik.Client.Combat
{
    /// <summary>Extrapolates ballistic projectiles from server spawns.</summary>
    [DefaultExecutionOrder(120)]
    public sealed class ProjectilePresenter : MonoBehaviour
    {
        /// <summary>
        /// Capacity of the flight array. When a spawn arrives and the array is full, the flight in
        /// slot 0 is dropped.
        /// </summary>
        public const int MaxProjectiles = 48;
        public const int MaxFires = 8;
        public const float StickSeconds = 1.2f;
        /// <summary>
        /// An arrow that hit an avatar shows only briefly. One that hit the world stays for
        /// StickSeconds.
        /// </summary>
        public const float AvatarStickSeconds = 0.12f;
        public const float FadeSeconds = 0.25f;
        public const float MaxFlightSeconds = 5f;

        private const int PrewarmPerItem = 4;
        private const float DefaultFireSeconds = 4f;
        private const float DefaultFireRadius = 2.5f;
        private const float HeavyDamage = 7.5f;

        private readonly Flight[] m_Flights = new Flight[MaxProjectiles];
        private readonly Dictionary<ushort, Stack<Visual>> m_Pools = new();
        private Fire[] m_Fires;
        private int m_Count;
        private ItemDatabase m_Catalog;
        private CombatFeelConfig m_Config;
        private CombatAudio m_Audio;
        private CombatClientEvents.ProjectileSpawnHandler m_OnSpawn;
        private CombatClientEvents.ProjectileEndHandler m_OnEnd;
        private bool m_Subscribed;
        public int ActiveCount => m_Count;

        public void Initialize(ItemDatabase catalog, CombatFeelConfig config, CombatAudio audio)
        {
            m_Catalog = catalog;
            m_Config = config;
            m_Audio = audio;
            // The delegates are cached once so that later += and -= calls refer to the same
            // instance and unsubscribe correctly.
            m_OnSpawn = OnSpawn;
            m_OnEnd = OnEnd;
            Prewarm();
            // The fire systems are instantiated only once, even if Initialize is called again.
            if (config != null && config.fireLoopVfx != null && m_Fires == null)
            {
                m_Fires = new Fire[MaxFires];
                for (int i = 0; i < MaxFires; i++)
                {
                    var instance = Instantiate(config.fireLoopVfx, transform);
                    instance.name = "FireArea" + i;
                    m_Fires[i].System = instance.GetComponent<ParticleSystem>();
                }
            }
            Subscribe();
        }

        public static bool IsProjectileItem(ItemDefinition def, ItemDatabase catalog)
        {
            if (def == null)
                return false;
            // A ranged weapon that uses no ammo is itself the projectile, for example a thrown
            // item.
            if (def.category == ItemCategory.Weapon && def.weapon.IsRanged && !def.weapon.UsesAmmo)
                return true;
            if (catalog == null || catalog.items == null)
                return false;
            // Otherwise the item counts as a projectile if any ranged weapon in the catalog names
            // it as ammo.
            for (int i = 0; i < catalog.items.Count; i++)
            {
                var candidate = catalog.items[i];
                if (candidate != null && candidate.category == ItemCategory.Weapon && candidate.weapon.IsRanged && candidate.weapon.ammoItemId == def.id)
                    return true;
            }
            return false;
        }

        public static HitStrength ShotStrength(ItemDefinition item, ItemDatabase catalog)
        {
            if (item == null)
                return HitStrength.Normal;
            if (item.category == ItemCategory.Weapon && item.weapon.IsRanged && !item.weapon.UsesAmmo)
            {
                if (item.weapon.LeavesArea)
                    return HitStrength.Light;
                // Area-leaving weapons always give a light hit, whatever their damage.
                return item.weapon.damage >= HeavyDamage ? HitStrength.Heavy : HitStrength.Normal;
            }
            if (catalog == null || catalog.items == null)
                return HitStrength.Normal;
            bool found = false;
            float damage = 0f;
            // Ammo takes the damage of the strongest launcher that fires it. Example: launchers
            // dealing 6 and 8 give 8, which is at least 7.5, so the hit is Heavy.
            for (int i = 0; i < catalog.items.Count; i++)
            {
                var projectile = catalog.items[i];
                if (projectile == null || projectile.category != ItemCategory.Weapon || !projectile.weapon.IsRanged || !string.Equals(projectile.weapon.ammoItemId, item.id, StringComparison.Ordinal))
                    continue;
                if (!found || projectile.weapon.damage > damage)
                {
                    found = true;
                    damage = projectile.weapon.damage;
                }
            }
            return found && damage >= HeavyDamage ? HitStrength.Heavy : HitStrength.Normal;
        }

        private void OnEnable() => Subscribe();

        private void OnDisable()
        {
            if (m_Subscribed)
            {
                m_Subscribed = false;
                CombatClientEvents.ProjectileSpawnReceived -= m_OnSpawn;
                CombatClientEvents.ProjectileEndReceived -= m_OnEnd;
            }
            // Every active flight goes back to its pool and every fire stops, so re-enabling
            // starts from a clean state.
            for (int i = m_Count - 1; i >= 0; i--)
                Release(i);
            if (m_Fires != null)
                for (int i = 0; i < m_Fires.Length; i++)
                    StopFire(i);
        }

        private void Subscribe()
        {
            // Before Initialize the handlers are null, so an OnEnable that runs first does not
            // subscribe.
            if (m_Subscribed || m_OnSpawn == null)
                return;
            m_Subscribed = true;
            CombatClientEvents.ProjectileSpawnReceived += m_OnSpawn;
            CombatClientEvents.ProjectileEndReceived += m_OnEnd;
        }

        private void LateUpdate()
        {
            double now = ClientContext.ServerTime;
            float unscaled = Time.unscaledTime;
            // Walks backwards because Release moves the last flight into the freed index. That
            // moved flight has already been updated this frame.
            for (int i = m_Count - 1; i >= 0; i--)
            {
                ref var flight = ref m_Flights[i];
                if (!flight.Ended)
                {
                    float age = (float)(now - flight.SpawnTime);
                    // A server time of zero or less is treated as not yet synchronised, and the
                    // flight is dropped.
                    if (age > MaxFlightSeconds || now <= 0)
                        Release(i);
                    else
                    {
                        Vector3 position = ProjectileBallistics.Position(flight.Origin, flight.Velocity, flight.Gravity, age);
                        Vector3 velocity = ProjectileBallistics.Velocity(flight.Velocity, flight.Gravity, age);
                        flight.Visual.Transform.SetPositionAndRotation(position, Orientation(velocity));
                    }
                }
                else if (unscaled >= flight.HideAt + FadeSeconds)
                    Release(i);
                else
                {
                    // The scale falls linearly from 1 to 0 over FadeSeconds after HideAt. Example:
                    // 0.125 s past HideAt gives 0.5. The 0.01 floor keeps the scale from reaching
                    // zero.
                    float scale = unscaled <= flight.HideAt ? 1f : 1f - (unscaled - flight.HideAt) / FadeSeconds;
                    flight.Visual.Transform.SetPositionAndRotation(flight.EndPosition, flight.EndRotation);
                    flight.Visual.Transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);
                }
            }
            if (m_Fires != null)
                for (int i = 0; i < m_Fires.Length; i++)
                    if (m_Fires[i].Until > 0 && unscaled >= m_Fires[i].Until)
                        StopFire(i);
        }

        private void OnSpawn(in ProjectileSpawn message)
        {
            // A spawn whose Id is already being tracked is ignored.
            for (int i = 0; i < m_Count; i++)
                if (m_Flights[i].Id == message.Id)
                    return;
            // Slot 0 is not necessarily the oldest flight, because swap-removal reorders the
            // array.
            if (m_Count >= m_Flights.Length)
                Release(0);
            var visual = Take(message.ItemNetId);
            if (visual == null)
                return;
            visual.Transform.localScale = Vector3.one;
            visual.Transform.SetPositionAndRotation(message.Origin, Orientation(message.Velocity));
            visual.GameObject.SetActive(true);
            m_Flights[m_Count++] = new Flight
            {
                Id = message.Id,
                Visual = visual,
                Origin = message.Origin,
                Velocity = message.Velocity,
                Gravity = message.Gravity,
                SpawnTime = message.ServerTime
            };
        }

        private void OnEnd(in ProjectileEnd message)
        {
            float unscaled = Time.unscaledTime;
            ItemDefinition def = null;

            for (int i = 0; i < m_Count; i++)
            {
                ref var flight = ref m_Flights[i];
                if (flight.Id != message.Id)
                    continue;
                def = m_Catalog != null ? m_Catalog.Get(flight.Visual.Item) : null;
                // Age is clamped at zero so the velocity at impact is never extrapolated
                // backwards.
                float age = Mathf.Max(0f, (float)(ClientContext.ServerTime - flight.SpawnTime));
                Vector3 velocity = ProjectileBallistics.Velocity(flight.Velocity, flight.Gravity, age);
                // The hit reaction points opposite the horizontal part of the impact velocity. It
                // is recorded before the Ended check, so it is recorded even if the flight had
                // already ended.
                if (message.HitObjectId != 0)
                    HitReactionHints.Record(message.HitObjectId, new Vector3(-velocity.x, 0f, -velocity.z),
                        ShotStrength(def, m_Catalog), false, unscaled);
                if (flight.Ended)
                    break;
                flight.EndRotation = Orientation(velocity);
                flight.EndPosition = message.Position;
                flight.Ended = true;
                // HideAt uses unscaled time, unlike SpawnTime, which is in server time.
                flight.HideAt = unscaled + (message.HitObjectId != 0 ? AvatarStickSeconds : StickSeconds);
                break;
            }
            // Impact sound and fire run even when no flight matched this Id. In that case def
            // stays null and the fire uses the default duration and radius.
            if (m_Audio != null)
                m_Audio.Play3D(message.HitObjectId != 0 ? CombatSound.ImpactFlesh : CombatSound.ArrowHit,
                    message.Position, 0.9f);
            if (message.SpawnFire)
                StartFire(message.Position, def);
        }

        private void StartFire(Vector3 position, ItemDefinition def)
        {
            bool area = def != null && def.category == ItemCategory.Weapon && def.weapon.LeavesArea;
            // Only area-leaving weapons set their own duration and radius. Otherwise the defaults
            // of 4 s and 2.5 m apply.
            float seconds = area ? def.weapon.areaSeconds : DefaultFireSeconds;
            float radius = area ? def.weapon.areaRadius : DefaultFireRadius;
            if (m_Audio != null)
                m_Audio.PlayLoop(CombatSound.FireLoop, position, seconds, 1f);
            if (m_Fires == null)
                return;
            // Oldest slot is overwritten when every slot is occupied.
            int pick = 0;
            // Idle slots have Until 0, so they are chosen before any burning slot. Among burning
            // slots, the one that ends soonest is chosen.
            for (int i = 1; i < m_Fires.Length; i++)
                if (m_Fires[i].Until < m_Fires[pick].Until)
                    pick = i;
            var system = m_Fires[pick].System;
            if (system == null)
                return;
            system.transform.position = position;
            // The radius is applied as uniform scale, with a 0.25 floor so tiny areas stay
            // visible.
            system.transform.localScale = Vector3.one * Mathf.Max(0.25f, radius);
            // Clearing before playing removes particles left over from the fire this slot showed
            // before.
            system.Clear(true);
            system.Play(true);
            m_Fires[pick].Until = Time.unscaledTime + seconds;
        }

        private void StopFire(int index)
        {
            var system = m_Fires[index].System;
            if (system != null)
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            m_Fires[index].Until = 0;
        }

        private void Release(int index)
        {
            var visual = m_Flights[index].Visual;
            // A visual whose object has been destroyed is not returned to the pool. The flight
            // slot is freed either way.
            if (visual != null && visual.GameObject != null)
            {
                visual.GameObject.SetActive(false);
                Pool(visual.Item).Push(visual);
            }
            m_Count--;
            // Swap-remove: the last flight fills the gap, then the vacated last slot is reset to
            // default so it holds no reference to the visual.
            m_Flights[index] = m_Flights[m_Count];
            m_Flights[m_Count] = default;
        }

        private static Quaternion Orientation(Vector3 velocity)
        {
            // LookRotation needs a non-zero direction, so a near-zero velocity falls back to
            // identity.
            return velocity.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(velocity) : Quaternion.identity;
        }

        private Stack<Visual> Pool(ushort item)
        {
            if (!m_Pools.TryGetValue(item, out var pool))
            {
                pool = new Stack<Visual>(8);
                m_Pools[item] = pool;
            }
            return pool;
        }

        private Visual Take(ushort item)
        {
            var pool = Pool(item);
            return pool.Count > 0 ? pool.Pop() : CreateVisual(item);
        }

        private void Prewarm()
        {
            if (m_Catalog == null || m_Catalog.items == null)
                return;
            for (int i = 0; i < m_Catalog.items.Count; i++)
            {
                if (!IsProjectileItem(m_Catalog.items[i], m_Catalog))
                    continue;
                // The item net id is the catalog index plus one, so id 0 never belongs to a
                // catalog item.
                ushort itemNetId = (ushort)(i + 1);
                var pool = Pool(itemNetId);
                // Tops each pool up to four visuals, so projectiles fired early do not create
                // objects mid-flight.
                while (pool.Count < PrewarmPerItem)
                    pool.Push(CreateVisual(itemNetId));
            }
        }

        private Visual CreateVisual(ushort item)
        {
            var def = m_Catalog != null ? m_Catalog.Get(item) : null;
            var root = new GameObject("Projectile_" + (def != null ? def.id : item.ToString(CultureInfo.InvariantCulture)));
            root.transform.SetParent(transform, false);

            var prefab = def != null ? def.worldPrefab : null;
            // Mesh source order is world prefab, then held prefab, then a capsule primitive.
            var source = FindMesh(prefab);
            if (source == null)
                source = FindMesh(def != null ? def.heldPrefab : null);
            var model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            // Turns the model's up axis to forward, because Orientation points the root's forward
            // along the velocity.
            var alignment = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
            model.transform.localRotation = alignment;

            if (source != null && source.sharedMesh != null)
            {
                var filter = model.AddComponent<MeshFilter>();
                filter.sharedMesh = source.sharedMesh;
                var renderer = model.AddComponent<MeshRenderer>();
                var sourceRenderer = source.GetComponent<MeshRenderer>();
                if (sourceRenderer != null)
                    renderer.sharedMaterials = sourceRenderer.sharedMaterials;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Shifts the mesh so its bounds centre sits at the root's origin, so the
                // projectile flies and rotates around its middle.
                model.transform.localPosition = -(alignment * source.sharedMesh.bounds.center);
            }
            else
            {
                var primitive = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                // The capsule's collider is removed so the visual has no physics presence.
                if (primitive.TryGetComponent<Collider>(out var collider))
                    DestroyImmediate(collider);
                if (primitive.TryGetComponent<Renderer>(out var renderer))
                    WorldItemPresenter.ApplyFallbackMaterial(renderer, m_Catalog != null ? m_Catalog.fallbackMaterial : null);
                primitive.transform.SetParent(model.transform, false);
                primitive.transform.localScale = new Vector3(0.05f, FadeSeconds, 0.05f);
            }
            // The visual is created inactive. OnSpawn activates it when it is taken for a flight.
            root.SetActive(false);
            return new Visual { GameObject = root, Transform = root.transform, Item = item };
        }

        /// <summary>Finds the first mesh filter on the prefab or its children, including inactive ones.</summary>
        private static MeshFilter FindMesh(GameObject prefab)
        {
            return prefab != null ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
        }

        private sealed class Visual
        {
            public GameObject GameObject;
            public Transform Transform;
            public ushort Item;
        }

        private struct Fire
        {
            public ParticleSystem System;
            /// <summary>
            /// Unscaled time at which the fire stops. 0 means the slot is idle.
            /// </summary>
            public float Until;
        }

        private struct Flight
        {
            public uint Id;
            public Visual Visual;
            public Vector3 Origin, Velocity, EndPosition;
            public Quaternion EndRotation;
            public float Gravity;
            /// <summary>
            /// SpawnTime is in server time, while HideAt is in unscaled local time.
            /// </summary>
            public double SpawnTime;
            public bool Ended;
            public float HideAt;
        }
    }
}
