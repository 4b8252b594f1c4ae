using System;
using System.Runtime.InteropServices;

namespace QuasaVik.Online
{
    /// <summary>Gives the game process its own taskbar identity on Windows, so the game and its updater group as one app.</summary>
    public static class TaskbarIdentity
    {
        public const string AppUserModelId = "QuasaVik.Game";

        public static void Apply()
        {
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            }
            catch (Exception)
            {
                // Cosmetic only: an older shell without the call keeps the default grouping.
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    }
}
