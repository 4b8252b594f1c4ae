namespace QuasaVik.Updater;

/// <summary>
/// Last-resort log for failures that happen before the game even starts.
/// </summary>
internal static class UpdaterLog
{
    const long MaxBytes = 256 * 1024;

    /// <summary>I/O failures are ignored: a log that cannot be written must not change the outcome.</summary>
    public static void Write(string root, string message)
    {
        try
        {
            // Creating the folder first lets the first write succeed on a fresh install.
            Directory.CreateDirectory(root);
            var file = Path.Combine(root, "updater.log");
            // Past 256 KiB (262,144 bytes) the log is rotated to a single .old file, which is
            // overwritten, so the log takes at most about two files of space.
            if (File.Exists(file) && new FileInfo(file).Length > MaxBytes) File.Move(file, file + ".old", overwrite: true);
            File.AppendAllText(file, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
