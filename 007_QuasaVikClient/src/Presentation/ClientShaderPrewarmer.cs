using System;
using System.Diagnostics;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;
using Graphics = UnityEngine.Graphics;
using Object = UnityEngine.Object;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Optional shader prewarm for the desktop client.
    ///
    /// Warms the shipped shader variant collection, then the shipped graphics state collection
    /// Resources/QuasaVikGraphicsStates_{GraphicsDeviceType} for the running graphics API.
    /// It only loads collections, never authors or saves one. No matching asset means no
    /// warm-up, with a log line that names the expected resource path.
    /// </summary>
    public static class ClientShaderPrewarmer
    {
        /// <summary>The ShaderVariantCollection resource the build ships.</summary>
        public const string ResourceName = "QuasaVikClientShaderVariants";

        /// <summary>Shipped GraphicsStateCollection resource prefix per graphics API.</summary>
        public const string GraphicsStatesResourcePrefix = "QuasaVikGraphicsStates_";

        private static ShaderVariantCollection s_Collection;
        private static GraphicsStateCollection s_GraphicsStates;

        /// <summary>Pure: resource file/folder base name for one graphics API.</summary>
        public static string GraphicsStatesResourceName(GraphicsDeviceType api)
        {
            // The enum name is appended, for example Vulkan gives
            // "QuasaVikGraphicsStates_Vulkan".
            return GraphicsStatesResourcePrefix + api;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Cleared so loaded collections from an earlier play session do not persist when the
            // domain is not reloaded.
            s_Collection = null;
            s_GraphicsStates = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void WarmUp()
        {
            // The editor, dedicated servers and headless processes never warm shaders.
            if (Application.isEditor) return;
            LaunchArguments launch = LaunchArguments.Current;
            if (launch.IsDedicatedServer || ClientContext.IsHeadless) return;
            if (launch.NoShaderPrewarm)
            {
                GqLog.Info("Perf", "Shader prewarm skipped (-noShaderPrewarm)");
                return;
            }
            // Variants are warmed first. The graphics-state pass runs even when the variant
            // collection is missing.
            WarmUpVariants();
            WarmUpGraphicsStates();
        }

        private static void WarmUpVariants()
        {
            // Kept in a static field so the loaded collection stays referenced after warm-up.
            s_Collection = Resources.Load<ShaderVariantCollection>(ResourceName);
            if (s_Collection == null)
            {
                GqLog.Warn("Perf",
                    "Shader prewarm collection missing: Resources/" + ResourceName);
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            // WarmUp runs synchronously, so the logged milliseconds are time spent blocking
            // startup.
            s_Collection.WarmUp();
            watch.Stop();
            GqLog.Info("Perf", string.Format(CultureInfo.InvariantCulture,
                "Shader prewarm shaders={0} variants={1} warmed={2} ms={3:0.0}",
                s_Collection.shaderCount, s_Collection.variantCount,
                s_Collection.warmedUpVariantCount, watch.Elapsed.TotalMilliseconds));
        }

        private static void WarmUpGraphicsStates()
        {
            GraphicsDeviceType api = SystemInfo.graphicsDeviceType;
            string resource = GraphicsStatesResourceName(api);
            s_GraphicsStates = Resources.Load<GraphicsStateCollection>(resource);
            // A missing collection is logged as Info, not Warn, because an API may simply have no
            // traced collection.
            if (s_GraphicsStates == null)
            {
                GqLog.Info("Perf", "Graphics state prewarm skipped: no traced collection for "
                        + api + " (Resources/" + resource + ")");
                return;
            }
            // A collection traced on another API does not match this device's states.
            if (s_GraphicsStates.graphicsDeviceType != api)
            {
                GqLog.Warn("Perf", "Graphics state prewarm skipped: Resources/"
                    + resource + " was traced on " + s_GraphicsStates.graphicsDeviceType + ", not " + api);
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            // Complete blocks until the warm-up job finishes, so the timing and counts reflect
            // finished work.
            s_GraphicsStates.WarmUp().Complete();
            watch.Stop();
            GqLog.Info("Perf", string.Format(CultureInfo.InvariantCulture,
                "Graphics state prewarm api={0} variants={1} states={2} warmed={3} complete={4} ms={5:0.0}",
                api, s_GraphicsStates.variantCount, s_GraphicsStates.totalGraphicsStateCount,
                s_GraphicsStates.completedWarmupCount,
                s_GraphicsStates.isWarmedUp ? "1" : "0", watch.Elapsed.TotalMilliseconds));
        }
    }
}
