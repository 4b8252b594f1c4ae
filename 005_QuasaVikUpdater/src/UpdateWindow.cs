/*
 * Shows a progress dialog that runs the update as soon as the window appears, then starts either
 * the new game or the fallback executable once the launcher process has been waited for, and
 * closes itself. RunAsync drives UpdateEngine.UpdateAsync, and the progress reports update the
 * label and bar. Cancellation comes from the Cancel button or from a close attempt, both through
 * the shared stopping token. On cancellation or failure the fallback executable is restarted. The
 * completed flag is what lets the final Close go through.
 */
using System.Diagnostics;

namespace QuasaVik.Updater;

/// <summary>Minimal themed progress window; no third-party controls or resources to version.</summary>
internal sealed class UpdateWindow : Form
{
    static readonly TimeSpan ParentExitTimeout = TimeSpan.FromSeconds(30);
    static readonly TimeSpan NoticeDuration = TimeSpan.FromSeconds(3);
    readonly UpdateOptions options;
    readonly Label status;
    readonly ProgressBar progress;
    readonly Button cancel;
    readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// The updater's own start time, handed to WaitForParentAsync together with the parent pid and
    /// the fallback executable's name.
    /// </summary>
    readonly DateTime startedAt = Process.GetCurrentProcess().StartTime;
    bool completed;

    public UpdateWindow(UpdateOptions options)
    {
        this.options = options;
        Text = "QuasaVik — aggiornamento";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(500, 154);
        BackColor = Color.FromArgb(15, 20, 30);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);

        var title = new Label { Text = "Aggiornamento di QuasaVik", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Location = new Point(24, 20) };
        status = new Label { Text = "Controllo della versione più recente…", AutoEllipsis = true, Location = new Point(24, 51), Size = new Size(452, 24) };
        progress = new ProgressBar { Location = new Point(24, 81), Size = new Size(452, 18), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 24 };
        cancel = new Button { Text = "Annulla", Location = new Point(376, 112), Size = new Size(100, 30), FlatStyle = FlatStyle.System };
        cancel.Click += (_, _) => stopping.Cancel();
        Controls.AddRange([title, status, progress, cancel]);
        Shown += RunAsync;
        // While the update is still running, the first close attempt only cancels the token and
        // keeps the window open. The finally block in RunAsync closes it later. Once cancellation
        // has been requested, a further close attempt is not refused.
        FormClosing += (_, e) => { if (!completed && !stopping.IsCancellationRequested) { stopping.Cancel(); e.Cancel = true; } };
    }

    async void RunAsync(object? sender, EventArgs e)
    {
        try
        {
            LaunchResult launch;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
                var engine = new UpdateEngine(http);
                // Created on the UI thread, so the callback runs there and can touch the controls
                // directly.
                var progress = new Progress<UpdateProgress>(p =>
                {
                    status.Text = p.Message;
                    // A report with Total 0 changes only the text, and the bar stays as it was.
                    if (p.Total > 0)
                    {
                        this.progress.Style = ProgressBarStyle.Continuous;
                        this.progress.Maximum = p.Total;
                        // Keeps Value within the bar's range: Completed 7 with Total 5 shows 5,
                        // and -1 shows 0.
                        this.progress.Value = Math.Clamp(p.Completed, 0, p.Total);
                    }
                });
                launch = await engine.UpdateAsync(options, progress, stopping.Token);
            }
            catch (OperationCanceledException) { await RestartFallbackAsync(); return; }
            catch (Exception error)
            {
                MessageBox.Show("Non è stato possibile completare l'aggiornamento. La versione installata non è stata modificata.\n\n" + error.Message,
                    "QuasaVik — aggiornamento non riuscito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                await RestartFallbackAsync();
                return;
            }
            // From here on the outcome is fixed, so cancelling is no longer offered.
            cancel.Enabled = false;
            status.Text = launch.Notice ?? (launch.Updated ? "Aggiornamento completato. Avvio del gioco…" : "Il gioco è già aggiornato.");
            progress.Style = ProgressBarStyle.Continuous; progress.Maximum = 1; progress.Value = 1;
            // Only a notice delays the start, by NoticeDuration (3 seconds).
            if (launch.Notice is not null) await Task.Delay(NoticeDuration);
            // The returned ParentExit is discarded, so the launch goes ahead whichever value comes
            // back.
            await WaitForParentAsync();
            try { UpdateEngine.Launch(launch); }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                MessageBox.Show((launch.Updated ? "L'aggiornamento è stato installato, ma non è stato possibile avviare il gioco. Avvia di nuovo QuasaVik.\n\n" : "Non è stato possibile avviare il gioco. Avvia di nuovo QuasaVik.\n\n") + error.Message,
                    "QuasaVik — avvio non riuscito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally { completed = true; Close(); }
    }

    /// <summary>
    /// Shared by the cancel and failure paths. It starts the executable the launcher passed in,
    /// with no arguments.
    /// </summary>
    async Task RestartFallbackAsync()
    {
        await WaitForParentAsync();
        try { UpdateEngine.Launch(new LaunchResult(options.FallbackExe, [], false)); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            MessageBox.Show("Non è stato possibile riavviare QuasaVik. Avvialo di nuovo.\n\n" + error.Message,
                "QuasaVik — avvio non riuscito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Passes CancellationToken.None, so an earlier cancel does not abort this wait.
    /// ParentExitTimeout is handed over as its limit.
    /// </summary>
    Task<ParentExit> WaitForParentAsync() => UpdateEngine.WaitForParentAsync(options.ParentProcessId, Path.GetFileNameWithoutExtension(options.FallbackExe), startedAt, ParentExitTimeout, CancellationToken.None);
}
