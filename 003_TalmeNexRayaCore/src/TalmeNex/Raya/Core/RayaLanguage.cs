using System;

namespace TalmeNex.Raya.Core
{
    /// <summary>The five languages of the panel, the splash and the update prompt.</summary>
    public static class RayaLanguage
    {
        private static readonly string[] Supported = { "en", "de", "pl", "es", "it" };

        /// <summary>
        /// Case and region are ignored ("de-DE" and "DE" give "de"); anything else, empty or null
        /// gives "en".
        /// </summary>
        public static string Resolve(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) { return "en"; }
            string lang = code.Trim().Split('-', '_')[0].ToLowerInvariant();
            return Array.IndexOf(Supported, lang) >= 0 ? lang : "en";
        }
    }
}
