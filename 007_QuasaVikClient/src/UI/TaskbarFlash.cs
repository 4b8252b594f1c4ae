namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Flashes the game window's taskbar button, a native call on the OS window. This build owns no
    /// native window, so the flash is unsupported: <see cref="MatchFoundAlert"/> then logs
    /// window=unsupported and plays only its sound.
    /// </summary>
    public static class TaskbarFlash
    {
        public static bool IsSupported => false;

        /// <summary>True when the OS call reported success; never, while unsupported.</summary>
        public static bool Flash()
        {
            return false;
        }
    }
}
