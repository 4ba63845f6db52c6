using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Core.Api
{
    /// <summary>
    /// Carries the panel's window.sketchup.apiRequest to Raya+ with the signed-in user's token,
    /// so the page itself never holds the token. The bridge checks the endpoint first.
    /// </summary>
    public static class ApiProxy
    {
        /// <summary>
        /// Sends the page's JSON body (none for GET) to base URL + endpoint with the given method
        /// and returns the response body; any status other than success throws ApiException.
        /// </summary>
        public static async Task<string> ExecuteAsync(string endpoint, string bodyJson, string method, string token,
                                                      CancellationToken ct)
        {
            var httpMethod = new HttpMethod(string.IsNullOrEmpty(method) ? "POST" : method.ToUpperInvariant());
            var (status, body) = await RayaHttp.SendAsync(httpMethod, endpoint, bodyJson, token, ct).ConfigureAwait(false);
            if (!RayaHttp.IsSuccess(status)) { throw ApiException.From(status, body); }
            return body;
        }
    }
}
