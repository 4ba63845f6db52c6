using System;
using System.IO;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// Where the Raya+ service is, and which addresses the panel may load, trust, call and open.
    /// </summary>
    public static class RayaConfig
    {
        private const string DefaultBaseUrl = "https://product.example";

        /// <summary>
        /// The Raya+ origin, without a trailing slash. The environment variable RAYA_BASE_URL
        /// overrides it, so that runs and tests point it at a server on this machine; it is read
        /// on every access, so a change takes effect at once.
        /// </summary>
        public static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("RAYA_BASE_URL");
                return (string.IsNullOrWhiteSpace(url) ? DefaultBaseUrl : url.Trim()).TrimEnd('/');
            }
        }

        /// <summary>%LOCALAPPDATA%\Raya: the stores' files, beside the plug-in's rhino-diag.log.</summary>
        internal static string DataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raya");

        /// <summary>The panel page; the host version lets the service serve a page that fits it.</summary>
        public static string PanelUrl(string hostVersion) =>
            BaseUrl + "/panel?v=" + Uri.EscapeDataString(hostVersion ?? string.Empty);

        /// <summary>
        /// Pages under the base URL, and the offline splash: NavigateToString gives it a
        /// data:text/html or about:blank address, and refusing it would cancel the splash, fail,
        /// and show it again without end.
        /// </summary>
        public static bool IsAllowedNavigation(string uri) => IsSplash(uri) || IsUnderBase(uri);

        /// <summary>
        /// Documents under the base URL, and the splash, whose Retry posts retryPanel. The host is
        /// compared whole, so a look-alike such as product.example.other.net is refused.
        /// </summary>
        public static bool IsTrustedMessageSource(string source) => IsSplash(source) || IsUnderBase(source);

        /// <summary>
        /// A relative path under /api/ that can't leave the base URL once appended to it: no
        /// scheme, host, "..", or backslash, and still under /api/ after the URL is parsed (which
        /// undoes escapes such as %2e).
        /// </summary>
        public static bool IsAllowedEndpoint(string endpoint)
        {
            if (endpoint == null || !endpoint.StartsWith("/api/", StringComparison.Ordinal)) { return false; }
            if (endpoint.Contains("..") || endpoint.Contains("\\") || endpoint.Contains("//")) { return false; }
            return Uri.TryCreate(BaseUrl + endpoint, UriKind.Absolute, out Uri uri)
                && uri.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal);
        }

        /// <summary>The account's page of one generated video, in the panel's language.</summary>
        public static string AccountVideoUrl(string lang, string generationId) =>
            BaseUrl + "/" + RayaLanguage.Resolve(lang) + "/account/videos/" + Uri.EscapeDataString(generationId ?? string.Empty);

        /// <summary>Under the base URL, or https on a subdomain of its host (e.g. a video CDN).</summary>
        public static bool IsAllowedExternalVideoUrl(string url)
        {
            if (IsUnderBase(url)) { return true; }
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps
                && uri.Host.EndsWith("." + new Uri(BaseUrl).Host, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSplash(string uri) =>
            uri != null && (uri == "about:blank" || uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase));

        /// <summary>Same scheme, host and port as the base URL.</summary>
        private static bool IsUnderBase(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
            && Uri.Compare(uri, new Uri(BaseUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }
}
