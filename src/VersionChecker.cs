/*
 * Checks whether a server offers a newer client version. CheckAsync fetches client-version.json
 * from the server base URL, deserializes it and passes its version to IsNewer. ParseTriple turns
 * each version string into three integers, padding missing parts with zero. Any failure collapses
 * to (false, null, null, null): a blank base URL, a non-success status, a timeout, bad JSON or a
 * missing or unparsable version. Callers therefore see "no update" rather than an error.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace BridaNix.Client
{
    public static class VersionChecker
    {
        /// <summary>
        /// The property names are lowercase to match the JSON keys, because System.Text.Json
        /// matches names case-sensitively by default.
        /// </summary>
        private class RemoteVersion
        {
            public string version { get; set; }
            public string url { get; set; }
            public string notes { get; set; }
        }

        public static async Task<(bool hasUpdate, string latest, string url, string notes)> CheckAsync(string serverBaseUrl, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(serverBaseUrl))return (false, null, null, null);
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                // The seconds timestamp makes each request URL distinct, so caches are bypassed;
                // trimming the trailing slash avoids a double slash.
                string url = serverBaseUrl.TrimEnd('/') + "/client-version.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var resp = await http.GetAsync(url);
                if (!resp.IsSuccessStatusCode)return (false, null, null, null);
                string json = await resp.Content.ReadAsStringAsync();
                var info = JsonSerializer.Deserialize<RemoteVersion>(json);
                if (info == null || string.IsNullOrWhiteSpace(info.version))return (false, null, null, null);
                if (!IsNewer(info.version, currentVersion))return (false, null, null, null);
                return (true, info.version, info.url, info.notes);
            }
            catch { return (false, null, null, null); }
        }

        /// <summary>
        /// Compares the parts in order, and the first part that differs decides: for 1.2.10 against
        /// 1.2.9 the first two parts are equal, then 10 &gt; 9 gives true. An unparsable version on
        /// either side gives false.
        /// </summary>
        public static bool IsNewer(string remote, string current)
        {
            int[] r = ParseTriple(remote);
            int[] c = ParseTriple(current);
            if (r == null || c == null)return false;
            for (int i = 0; i < 3; i++)
            {
                if (r[i] > c[i])return true;
                if (r[i] < c[i])return false;
            }
            return false; // 相等 → 不是新版
        }

        private static int[] ParseTriple(string v)
        {
            if (string.IsNullOrWhiteSpace(v))return null;
            var parts = v.Trim().Split('.');
            int[] arr = new int[3];
            for (int i = 0; i < 3; i++)
            {
                if (i >= parts.Length) { arr[i] = 0; continue; }
                if (!int.TryParse(parts[i], out arr[i])) return null; // 跳过 1.1.2.rc1
            }
            return arr;
        }
    }
}
