using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// The update check, and the user's answers to its prompt: a skipped version is not offered
    /// again, and "remind me later" is quiet for a day. Both are kept per host.
    /// </summary>
    public static class RayaUpdate
    {
        private static readonly TimeSpan RemindAfter = TimeSpan.FromDays(1);

        /// <summary>
        /// The host's latest release when it is newer than <paramref name="currentVersion"/>, not
        /// the skipped version, and the user did not ask to be reminded later within the last day;
        /// else null. The remind-later pause is checked first, so it costs no request.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync(string hostSlug, string currentVersion, CancellationToken ct)
        {
            if (DateTime.TryParse(RayaFiles.Read(hostSlug + "-remind.txt"), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out DateTime remindedAt)
                && DateTime.UtcNow - remindedAt < RemindAfter)
                return null;

            var (status, body) = await RayaHttp.SendAsync(HttpMethod.Get, "/api/updates/" + Uri.EscapeDataString(hostSlug),
                null, null, ct).ConfigureAwait(false);
            if (!RayaHttp.IsSuccess(status)) { return null; }
            UpdateInfo info = JsonSerializer.Deserialize<UpdateInfo>(body, RayaHttp.Json);
            if (info == null || !IsNewer(info.Version, currentVersion)) { return null; }
            return info.Version == RayaFiles.Read(hostSlug + "-skip.txt")?.Trim() ? null : info;
        }

        /// <summary>The Skip button: this version is not offered again; a later one is.</summary>
        public static void SaveSkipped(string hostSlug, string version) => RayaFiles.Write(hostSlug + "-skip.txt", version);

        /// <summary>"Remind me later", or the prompt closed: no prompt for a day.</summary>
        public static void RemindLater(string hostSlug) =>
            RayaFiles.Write(hostSlug + "-remind.txt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));

        /// <summary>Versions compare by number (1.0.10 is newer than 1.0.9); one that can't be parsed is never newer.</summary>
        private static bool IsNewer(string latest, string current) =>
            Version.TryParse(latest, out Version l) && Version.TryParse(current, out Version c) && l > c;
    }
}
