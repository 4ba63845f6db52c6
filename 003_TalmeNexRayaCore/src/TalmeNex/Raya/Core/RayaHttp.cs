using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// The one HttpClient of every request the Core makes to Raya+, and the reachability probe
    /// that decides between the panel and the offline splash.
    /// </summary>
    public static class RayaHttp
    {
        /// <summary>
        /// No client-wide timeout: each caller cancels through its own token, so the bridge's
        /// 430 s video requests are not cut at HttpClient's default 100 s.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>Why the last failed probe failed, for the host log; null after a success.</summary>
        public static string LastProbeError { get; private set; }

        /// <summary>Sent with every request; set once when the plug-in loads.</summary>
        public static void SetUserAgent(string userAgent)
        {
            Client.DefaultRequestHeaders.UserAgent.Clear();
            Client.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
        }

        /// <summary>True when GET /api/health answers with success within the given seconds.</summary>
        public static async Task<bool> ReachableAsync(int seconds)
        {
            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds)))
                {
                    var (status, _) = await SendAsync(HttpMethod.Get, "/api/health", null, null, cts.Token).ConfigureAwait(false);
                    LastProbeError = IsSuccess(status) ? null : "HTTP " + status;
                }
            }
            catch (OperationCanceledException) { LastProbeError = "no answer within " + seconds + " s"; }
            catch (Exception ex) { LastProbeError = ex.GetBaseException().Message; }
            return LastProbeError == null;
        }

        /// <summary>
        /// Sends a request to base URL + path, with a JSON body unless it is a GET and the bearer
        /// token when there is one; returns the status code and the response body.
        /// </summary>
        internal static async Task<(int Status, string Body)> SendAsync(HttpMethod method, string path, string bodyJson,
                                                                       string token, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(method, RayaConfig.BaseUrl + path))
            {
                if (method != HttpMethod.Get && bodyJson != null)
                    request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage response = await Client.SendAsync(request, ct).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ((int)response.StatusCode, body);
                }
            }
        }

        internal static bool IsSuccess(int status) => status >= 200 && status < 300;

        /// <summary>POSTs an object as camelCase JSON.</summary>
        internal static Task<(int Status, string Body)> PostAsync(string path, object body, string token, CancellationToken ct) =>
            SendAsync(HttpMethod.Post, path, JsonSerializer.Serialize(body, Json), token, ct);

        /// <summary>The string property <paramref name="name"/> of a JSON object, or null.</summary>
        internal static string Field(string json, string name)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    return doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty(name, out JsonElement value)
                        && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                }
            }
            catch { return null; }
        }
    }
}
