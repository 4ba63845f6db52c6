using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core.Auth
{
    /// <summary>
    /// Device-code sign-in: the host shows no password box; the user approves this device in the
    /// browser, signed in to Raya+ there, while the host polls for the tokens.
    /// </summary>
    public static class DeviceCodeAuth
    {
        /// <summary>A token that expires within this time is renewed before the panel uses it.</summary>
        private static readonly TimeSpan RefreshBefore = TimeSpan.FromMinutes(5);

        private sealed class TokenAnswer
        {
            public string AccessToken { get; set; }
            public string RefreshToken { get; set; }
            public int ExpiresIn { get; set; }
        }

        public static bool IsLoggedIn => !string.IsNullOrEmpty(TokenStore.Load());

        /// <summary>
        /// Asks for a device code, opens its verification page in the browser, and polls at the
        /// interval given until the user approves (tokens saved, true), denies, or the code
        /// expires (false). A failed browser launch is ignored: the user can still open the page.
        /// </summary>
        public static async Task<bool> LoginAsync(string deviceName, CancellationToken ct)
        {
            var (status, body) = await RayaHttp.PostAsync("/api/auth/device", new { device = deviceName }, null, ct).ConfigureAwait(false);
            if (!RayaHttp.IsSuccess(status)) { throw Api.ApiException.From(status, body); }
            using (JsonDocument doc = JsonDocument.Parse(body))
            {
                JsonElement root = doc.RootElement;
                string deviceCode = root.GetProperty("deviceCode").GetString();
                string url = root.GetProperty("verificationUrl").GetString();
                int interval = Math.Max(1, root.GetProperty("interval").GetInt32());
                DateTime deadline = DateTime.UtcNow.AddSeconds(root.GetProperty("expiresIn").GetInt32());

                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch { /* the user can still open the page by hand */ }

                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(TimeSpan.FromSeconds(interval), ct).ConfigureAwait(false);
                    (status, body) = await RayaHttp.PostAsync("/api/auth/token", new { deviceCode }, null, ct).ConfigureAwait(false);
                    if (RayaHttp.IsSuccess(status)) { return SaveTokens(body); }
                    if (RayaHttp.Field(body, "error") != "authorization_pending") { return false; }
                }
                return false;
            }
        }

        /// <summary>
        /// Renews a stored token that expires within a few minutes. Best effort: a failed renewal
        /// leaves the token as it is, and a 401 from the panel's next request clears it.
        /// </summary>
        public static async Task RefreshIfNeededAsync(CancellationToken ct)
        {
            try
            {
                TokenStore.Tokens tokens = TokenStore.Read();
                if (tokens == null || string.IsNullOrEmpty(tokens.RefreshToken) || tokens.ExpiresAt - DateTime.UtcNow > RefreshBefore)
                    return;
                var (status, body) = await RayaHttp.PostAsync("/api/auth/refresh", new { refreshToken = tokens.RefreshToken }, null, ct)
                    .ConfigureAwait(false);
                if (RayaHttp.IsSuccess(status)) { SaveTokens(body); }
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Tells the server to forget the token, then clears it here, whether or not the server
        /// answered within 10 s.
        /// </summary>
        public static async Task LogoutAsync()
        {
            string token = TokenStore.Load();
            try
            {
                if (!string.IsNullOrEmpty(token))
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                        await RayaHttp.PostAsync("/api/auth/logout", new { }, token, cts.Token).ConfigureAwait(false);
            }
            catch { /* best effort */ }
            TokenStore.Clear();
        }

        private static bool SaveTokens(string body)
        {
            TokenAnswer answer = JsonSerializer.Deserialize<TokenAnswer>(body, RayaHttp.Json);
            if (string.IsNullOrEmpty(answer?.AccessToken)) { return false; }
            TokenStore.Save(answer.AccessToken, answer.RefreshToken, answer.ExpiresIn);
            return true;
        }
    }
}
