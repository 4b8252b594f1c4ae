namespace QuasaVik.Updater;

internal static class Program
{
    /// <summary>
    /// Started by the launcher with the arguments <see cref="UpdateOptions.TryParse"/> reads; a bad
    /// start is logged and shown, and nothing is changed.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        if (!UpdateOptions.TryParse(args, out var options, out var error))
        {
            UpdaterLog.Write(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuasaVik"), error);
            MessageBox.Show(error, "QuasaVik — aggiornamento non riuscito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Application.Run(new UpdateWindow(options!));
    }
}
