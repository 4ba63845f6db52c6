using System;
using System.Text.Json;

namespace TalmeNex.Raya.Core.Auth
{
    /// <summary>
    /// The signed-in user's tokens, in %LOCALAPPDATA%\Raya\token.json. Read on every use, so a
    /// token cleared after a 401 or a logout is gone at once for every caller.
    /// </summary>
    public static class TokenStore
    {
        private const string FileName = "token.json";

        /// <summary>What the sign-in and the refresh keep; ExpiresAt is UTC.</summary>
        internal sealed class Tokens
        {
            public string AccessToken { get; set; }
            public string RefreshToken { get; set; }
            public DateTime ExpiresAt { get; set; }
        }

        /// <summary>The access token, or null when nobody is signed in.</summary>
        public static string Load() => Read()?.AccessToken;

        public static void Clear() => RayaFiles.Delete(FileName);

        /// <summary>Keeps the tokens of a sign-in or a refresh; expiresIn is in seconds from now.</summary>
        internal static void Save(string accessToken, string refreshToken, int expiresIn) =>
            RayaFiles.Write(FileName, JsonSerializer.Serialize(new Tokens
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn)
            }, RayaHttp.Json));

        /// <summary>The stored tokens, or null when there are none or the file is unreadable.</summary>
        internal static Tokens Read()
        {
            try
            {
                string json = RayaFiles.Read(FileName);
                Tokens tokens = json == null ? null : JsonSerializer.Deserialize<Tokens>(json, RayaHttp.Json);
                return string.IsNullOrEmpty(tokens?.AccessToken) ? null : tokens;
            }
            catch { return null; }
        }
    }
}
