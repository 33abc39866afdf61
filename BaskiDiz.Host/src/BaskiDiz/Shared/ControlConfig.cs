/*
 * Works out where and how the client reaches its control server, and defines the JSON shapes of
 * license and update replies. ServerBaseUrl is recomputed on every read: an environment override
 * comes first, then a text file under RootFolder, then the built-in default.
 * GetCandidateServerUrls puts that result first and appends the fallbacks. The payload classes use
 * lowercase property names so JavaScriptSerializer maps them straight to JSON keys spelled the
 * same way, and StoredLicenseState nests the signed envelope as it is cached on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BaskiDiz.Shared
{
    internal static class ControlConfig
    {
        internal const string DefaultServerUrl = "https://kontrol.raldatix.example";
        internal const string AppVersion = "1.1.2";

        /// <summary>
        /// Builds the ordered list to try: the resolved primary first, then each fallback that
        /// differs from it ignoring case, so a primary set to a fallback address is not tried
        /// twice.
        /// </summary>
        internal static string[] GetCandidateServerUrls()
        {
            string primary = ServerBaseUrl;
            var urls = new List<string>(FallbackServerUrls.Length + 1) { primary };
            foreach (string fallback in FallbackServerUrls)
                if (!string.Equals(fallback, primary, StringComparison.OrdinalIgnoreCase))
                    urls.Add(fallback);
            return urls.ToArray();
        }

        internal static readonly string[] FallbackServerUrls =
        {
            "https://yedek.raldatix.example"
        };

        /// <summary>
        /// Per-user local application data folder; the license state file is stored beneath it.
        /// </summary>
        internal static string RootFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BaskiDiz");
            }
        }

        internal static string ServerBaseUrl
        {
            get
            {
                // The environment override wins; trimming whitespace and trailing slashes leaves a
                // bare base that callers can append paths to.
                string env = Environment.GetEnvironmentVariable("RALDATIX_CONTROL_URL");
                if (!string.IsNullOrWhiteSpace(env))
                    return env.Trim().TrimEnd('/');

                string file = Path.Combine(RootFolder, "control-url.txt");
                if (File.Exists(file))
                {
                    // The file is read again on each access, so edits take effect without a
                    // restart; an empty or whitespace-only file falls through to the default.
                    string url = File.ReadAllText(file, Encoding.UTF8).Trim();
                    if (!string.IsNullOrWhiteSpace(url))
                        return url.TrimEnd('/');
                }
                return DefaultServerUrl;
            }
        }

        /// <summary>
        /// Interval in milliseconds: 20 s when RALDATIX_FAST_POLL is exactly "1", otherwise 45 s.
        /// </summary>
        internal static int HeartbeatIntervalMs
        {
            get
            {
                string fast = Environment.GetEnvironmentVariable("RALDATIX_FAST_POLL");
                return fast == "1" ? 20000 : 45000;
            }
        }
    }

    internal sealed class UpdatePayload
    {
        public bool available { get; set; }
        public bool mandatory { get; set; }
        public string version { get; set; }
        public string minRequiredVersion { get; set; }
        public string downloadUrl { get; set; }
        public string sha256 { get; set; }
        public string releaseNotes { get; set; }
    }

    internal sealed class LicensePayload
    {
        public bool allowed { get; set; }
        public string status { get; set; }
        public string businessName { get; set; }
        public string lockMessage { get; set; }
        public string expiresAt { get; set; }
        public string serverTime { get; set; }
        /// <summary>
        /// Stays 24 when the JSON omits the key; EvaluateOffline also falls back to 24 for zero or
        /// negative values.
        /// </summary>
        public int offlineGraceHours { get; set; } = 24;
        public UpdatePayload update { get; set; }
    }

    internal sealed class SignedLicenseEnvelope
    {
        public LicensePayload payload { get; set; }
        public string payloadBase64 { get; set; }
        public string signature { get; set; }
        public string algorithm { get; set; }
    }

    internal sealed class StoredLicenseState
    {
        public string licenseKey { get; set; }
        public SignedLicenseEnvelope envelope { get; set; }
        public string verifiedAt { get; set; }
    }
}
