using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Releases;
using QuasaVik.Core;
using QuasaVik.Networking.Backend;
using UnityEngine;

namespace QuasaVik.Online
{
    /// <summary>
    /// Hands the game over to the updater when the backend reports a newer build: the updater
    /// beside the game starts with the build on disk, the game to start again, this process's id
    /// (it waits for the exit) and the channel, and the game quits.
    /// </summary>
    public static class ClientAutoUpdater
    {
        public const string UpdaterFileName = "QuasaVik.Updater.exe";
        const string LogCategory = "Online";
        static bool s_Started;

        /// <summary>Only the first catalog of the run may start an update, and only while nothing is joining, queued or playing.</summary>
        public static bool MayStartAtBoot(bool catalogApplied, OnlineSessionState status, bool joinIdle, bool queued)
            => !catalogApplied && joinIdle && !queued
            && status != OnlineSessionState.Joining && status != OnlineSessionState.InMatch;

        /// <summary>A released build differs from this one; a local build (editor or unknown) is never replaced.</summary>
        public static bool IsUpdateAvailable(string latestBuildId, string currentBuildId)
            => BuildStamp.IsValidBuildId(latestBuildId) && BuildStamp.IsValidBuildId(currentBuildId)
            && currentBuildId != BuildStamp.EditorBuildId && currentBuildId != BuildStamp.UnknownBuildId
            && !string.Equals(latestBuildId, currentBuildId, StringComparison.Ordinal);

        /// <summary>The backend refused this build (426) before any config was read.</summary>
        public static bool TryStartRequired() => TryStart(null);

        public static bool TryStart(ClientConfig config)
        {
            if (s_Started) return true;
            string gameExe = Environment.ProcessPath;
            string updater = string.IsNullOrEmpty(gameExe) ? null : Path.Combine(Path.GetDirectoryName(gameExe), UpdaterFileName);
            if (updater == null || !File.Exists(updater))
            {
                GqLog.Warn(LogCategory, "A newer build is available but the updater is not installed beside the game");
                return false;
            }
            var start = new ProcessStartInfo(updater) { UseShellExecute = false };
            start.ArgumentList.Add("--current-build");
            start.ArgumentList.Add(BuildStamp.BuildId);
            start.ArgumentList.Add("--fallback-exe");
            start.ArgumentList.Add(gameExe);
            start.ArgumentList.Add("--parent-pid");
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            start.ArgumentList.Add("--channel");
            start.ArgumentList.Add(ReleaseChannels.Stable);
            try
            {
                Process.Start(start)?.Dispose();
            }
            catch (Exception error)
            {
                GqLog.Warn(LogCategory, "The updater could not start (" + error.GetType().Name + ")");
                return false;
            }
            s_Started = true;
            GqLog.Info(LogCategory, "Updating to build=" + (config?.LatestBuildId ?? "required"));
            Application.Quit();
            return true;
        }
    }
}
