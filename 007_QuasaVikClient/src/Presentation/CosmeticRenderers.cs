using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Disables accessory Renderer components on a process that must not draw the presentation body.
    /// The objects remain in the scene; only their renderers are switched off.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CosmeticRenderers : MonoBehaviour
    {
        private void Awake()
        {
            // Presenting processes leave the renderers and this component untouched.
            if (ClientContext.ShouldPresent) return;
            // includeInactive is true, so renderers on inactive children are also off when they
            // later activate.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            enabled = false;
        }
    }
}
