using System.Collections;
using System.Globalization;
using System.IO;
using QuasaVik.Core;
using QuasaVik.Networking;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Saves screenshots of the game window on request.
    ///
    /// A dedicated server or headless process renders nothing, so capture is
    /// skipped there. The launch arguments are accepted only in debug builds.
    ///
    ///     QuasaVik.exe -screenshot out.png [-screenshotDelay 6]
    ///         [-screenshotInterval 0.5 -screenshotCount 8] [-screenshotQuit]
    ///
    /// -screenshotDelay is measured on the unscaled clock. With
    /// `-screenshotCount` the shot is repeated that many times, numbered
    /// `out_000.png`, `out_001.png` and so on, and `-screenshotQuit` closes
    /// the game after the last one.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DevScreenshot : MonoBehaviour
    {
        private const string LogCategory = "Dev";
        private const string KeyPath = "screenshot";
        private const string KeyDelay = "screenshotDelay";
        private const string KeyInterval = "screenshotInterval";
        private const string KeyCount = "screenshotCount";
        private const string KeyQuit = "screenshotQuit";

        private string m_Path;
        private float m_Delay = 5f;
        private float m_Interval = 1f;
        private int m_Count = 1;
        private bool m_Quit;
        private FrameCostProbe m_Cost;

        /// <summary>
        /// Created after the first scene load when `-screenshot` is passed, and
        /// kept across later scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void CreateIfRequested()
        {
            LaunchArguments args = LaunchArguments.Current;
            if (!args.HasKey(KeyPath)) return;

            if (!Debug.isDebugBuild)
            {
                GqLog.Info(LogCategory, "-screenshot ignored: screenshots are available in development builds only.");
                return;
            }

            if (args.IsDedicatedServer || ClientContext.IsHeadless)
            {
                GqLog.Info(LogCategory, "-screenshot ignored: nothing is rendered in this process.");
                return;
            }

            // A key given without a value creates nothing.
            if (!args.TryGetString(KeyPath, out string path)) return;

            GameObject host = new GameObject("DevScreenshot");
            DontDestroyOnLoad(host);
            DevScreenshot shot = host.AddComponent<DevScreenshot>();
            // Made absolute here so the folder and the capture name the same file even if the
            // working directory changes.
            shot.m_Path = Path.GetFullPath(path);
            if (args.TryGetFloat(KeyDelay, out float delay)) shot.m_Delay = Mathf.Max(0f, delay);
            // Intervals are at least 0.1 s and counts from 1 to 1000.
            if (args.TryGetFloat(KeyInterval, out float interval)) shot.m_Interval = Mathf.Max(0.1f, interval);
            if (args.TryGetInt(KeyCount, out int count)) shot.m_Count = Mathf.Clamp(count, 1, 1000);
            shot.m_Quit = args.HasKey(KeyQuit);
        }

        private IEnumerator Start()
        {
            string folder = Path.GetDirectoryName(m_Path);
            // An empty folder means a bare file name, which needs no directory.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            yield return new WaitForSecondsRealtime(m_Delay);

            for (int i = 0; i < m_Count; i++)
            {
                // End of frame, out of every Update, so the captured image is
                // the world this frame produced rather than the previous one.
                yield return new WaitForEndOfFrame();

                string target = m_Count == 1 ? m_Path : NumberedPath(m_Path, i);
                ScreenCapture.CaptureScreenshot(target);
                GqLog.Info(LogCategory, "Screenshot " + target);
                // The cost is reported beside the picture it belongs to.
                if (m_Cost != null) GqLog.Info(LogCategory, m_Cost.Report());

                if (i + 1 < m_Count) yield return new WaitForSecondsRealtime(m_Interval);
            }

            if (m_Quit)
            {
                // The capture is asynchronous; quitting in the same frame can
                // lose the file.
                yield return new WaitForSecondsRealtime(1f);
                GqLog.Info(LogCategory, "Screenshots done; quitting.");
                Application.Quit(0);
            }
        }

        /// <summary>
        /// A fresh probe per enable, so every report covers only time spent enabled.
        /// </summary>
        private void OnEnable() => m_Cost = new FrameCostProbe();

        private void OnDisable()
        {
            m_Cost?.Dispose();
            m_Cost = null;
        }

        private void Update() => m_Cost?.Sample();

        private static string NumberedPath(string path, int index)
        {
            string ext = Path.GetExtension(path);
            string stem = path.Substring(0, path.Length - ext.Length);
            // Numbers are three digits in the invariant culture; a path with no extension gets
            // ".png".
            return stem + "_" + index.ToString("000", CultureInfo.InvariantCulture) +
                   (ext.Length > 0 ? ext : ".png");
        }
    }
}
