using System;
using System.IO;
using QuasaVik.Contracts.Wire;
using UnityEngine;

namespace QuasaVik.Networking.Backend
{
    /// <summary>
    /// The X-GQ-Client self-report, in one place for all senders. The build id comes from
    /// buildinfo.json beside the build's data folder, so production and local clients can
    /// be told apart from data instead of guessed at.
    /// </summary>
    public static class BuildStamp
    {
        public const string FileName = "buildinfo.json";
        public const string EditorBuildId = "editor";
        public const string UnknownBuildId = "unknown";

        // Outbound-header hygiene.
        public const int MaxBuildIdLength = 100;

        // The file is about thirty bytes; a directory that hands us gigabytes at the path
        // must not become a working-set hazard during a join.
        private const long MaxFileBytes = 262144; // 256 KiB

        private static string s_BuildId;

        // Resolved on first read if read before the first scene load.
        public static string BuildId
        {
            // Not synchronised; two first readers may both resolve, but both get the same value.
            get { return s_BuildId ?? (s_BuildId = Resolve()); }
        }

        // From the bootstrap's network settings; 6 before an instance exists.
        public static int ProtocolVersion
        {
            get
            {
                var bootstrap = GameNetworkBootstrap.Instance;
                var settings = bootstrap == null ? null : bootstrap.NetworkSettings;
                // 6 is the fallback protocol version when no bootstrap or settings exist.
                return settings != null ? settings.protocolVersion : ProtocolVersions.Current;
            }
        }

        public static string ClientHeader
        {
            // The header always carries 6, not ProtocolVersion, so settings do not change it.
            get { return Headers.FormatGameClient(BuildId, ProtocolVersions.Current); }
        }

        public static bool IsValidBuildId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > MaxBuildIdLength) return false;
            for (int i = 0; i < id.Length; i++)
            {
                if (!Headers.IsBuildIdChar(id[i])) return false;
            }
            return true;
        }

        // Lenient read: anything without a valid buildId (absent, empty, malformed,
        // oversized) means "unknown". Unknown fields never break parsing.
        public static string ParseBuildId(string json)
        {
            BuildInfoDocument document;
            if (!GqJson.TryDeserialize<BuildInfoDocument>(json, out document)
                || !IsValidBuildId(document.BuildId))
            {
                return UnknownBuildId;
            }
            return document.BuildId;
        }

        public static string ReadBuildId(string directory)
        {
            try
            {
                if (string.IsNullOrEmpty(directory)) return UnknownBuildId;
                var file = new FileInfo(Path.Combine(directory, FileName));
                // Files above 256 KiB are reported as unknown without being read.
                if (!file.Exists || file.Length > MaxFileBytes) return UnknownBuildId;
                return ParseBuildId(File.ReadAllText(file.FullName));
            }
            catch (Exception)
            {
                // "unknown" is a declared value; an unreadable file must not fail a join.
                return UnknownBuildId;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Prime()
        {
            // Re-resolves after the first scene load even if an earlier read already cached a
            // value.
            s_BuildId = Resolve();
        }

        private static string Resolve()
        {
            try
            {
                if (Application.isEditor) return EditorBuildId;
                // A player reads the file from the parent of its data folder.
                return ReadBuildId(System.IO.Path.GetDirectoryName(Application.dataPath));
            }
            catch (Exception)
            {
                return UnknownBuildId;
            }
        }

        private sealed class BuildInfoDocument
        {
            public string BuildId { get; set; }
        }
    }
}
