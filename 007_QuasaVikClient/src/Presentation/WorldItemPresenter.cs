using QuasaVik.Core.Items;
using QuasaVik.Gameplay.Loot;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Client visual for a <see cref="WorldItem"/>: spawns the item's world prefab — or a stand-in cube tinted
    /// the item's colour when it has none — as a child of the item. The item object keeps its collider; only the
    /// visual is local.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorldItemPresenter : MonoBehaviour
    {
        /// <summary>Fallback visual size, world metres.</summary>
        public const float FallbackCubeSize = 0.3f;

        /// <summary>The name a fallback cube is given.</summary>
        private const string FallbackName = "FallbackCube";
        /// <summary>
        /// The property ids are hashed once, since the fallback cube writes them on every spawn.
        /// </summary>
        private static readonly int s_BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int s_ColorId = Shader.PropertyToID("_Color");

        /// <summary>One line per playmode, not one per dropped item.</summary>
        private static bool s_WarnedMissingMaterial;

        private WorldItem m_Item;
        private GameObject m_Visual;
        private ushort m_ShownId;
        private bool m_Subscribed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_WarnedMissingMaterial = false;
        }

        private void Awake()
        {
            if (!ClientContext.ShouldPresent)
            {
                enabled = false;
                return;
            }

            // With no WorldItem on the object, m_Item stays null and OnEnable never subscribes.
            TryGetComponent(out m_Item);
        }

        private void OnEnable()
        {
            // m_Subscribed guards against a second subscription if OnEnable runs twice without an
            // OnDisable between.
            if (!ClientContext.ShouldPresent || m_Item == null || m_Subscribed)
                return;
            m_Subscribed = true;
            m_Item.ClientStackChanged += OnStackChanged;
            Show(m_Item.ClientStack);
        }

        private void OnDisable()
        {
            if (!m_Subscribed)
                return;
            m_Subscribed = false;
            m_Item.ClientStackChanged -= OnStackChanged;

            // Announce the visual's loss client-side, gated on a drawn visual and on the scene still being loaded,
            // so scene teardown does not burst.
            if (m_ShownId != 0 && m_Visual != null && gameObject.scene.isLoaded)
            {
                WorldVfx.ItemDespawned(m_Visual.transform.position);
            }
        }

        private void OnStackChanged(WorldItem item)
        {
            Show(item.ClientStack);
        }

        private void Show(ItemStack stack)
        {
            // An empty stack is treated as id 0, whatever itemId it holds.
            ushort itemId = stack.IsEmpty ? (ushort)0 : stack.itemId;
            // The early return happens only when the id is unchanged and its visual still exists;
            // if the visual was destroyed from outside, it is rebuilt.
            if (itemId == m_ShownId && (itemId == 0 || m_Visual != null))
                return;

            if (m_Visual != null)
                Destroy(m_Visual);
            m_Visual = null;
            // The id is recorded even when no definition is found, so an unknown id is not looked
            // up again on every change.
            m_ShownId = itemId;

            ItemDatabase db = m_Item.Catalog;
            ItemDefinition def = itemId != 0 && db != null ? db.Get(itemId) : null;
            if (def == null)
                return;   // empty stack, or unknown id: this client has no data to show

            m_Visual = def.worldPrefab != null
                ? Instantiate(def.worldPrefab, transform, false)
                : CreateFallbackCube(transform, def.tint, FallbackCubeSize, 0.15f, db.fallbackMaterial);
        }

        /// <summary>
        /// The no-art fallback: a primitive cube without a collider, lifted and scaled under <paramref name="parent"/>,
        /// given the shared fallback material and tinted through a material property block.</summary>
        internal static GameObject CreateFallbackCube(
            Transform parent, Color tint, float size, float lift, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = FallbackName;

            // The item object owns the collider; the visual must not add one.
            if (go.TryGetComponent(out Collider col))
                Object.DestroyImmediate(col);

            Transform t = go.transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(0f, lift, 0f);
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one * size;

            if (go.TryGetComponent(out Renderer r))
            {
                ApplyFallbackMaterial(r, material);

                // The tint is written under both common colour property names, so it shows whichever the shader reads.
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                block.SetColor(s_BaseColorId, tint);
                block.SetColor(s_ColorId, tint);
                r.SetPropertyBlock(block);
            }

            return go;
        }

        /// <summary>Installs the shared fallback material, complaining (once) when it is missing.  A material-less cube draws with Unity's
        /// magenta error shader.</summary>
        internal static void ApplyFallbackMaterial(Renderer renderer, Material material)
        {
            if (material != null)
            {
                // When the material is missing the renderer keeps no material, and the warning is
                // logged only once, not per item.
                renderer.sharedMaterial = material;
                return;
            }
            if (!s_WarnedMissingMaterial)
            {
                s_WarnedMissingMaterial = true;
                QuasaVik.Core.GqLog.Warn("Items", "ItemDatabase.fallbackMaterial is missing; stand-in item models draw with the error shader (run Generate Project Content).");
            }
        }
    }
}
