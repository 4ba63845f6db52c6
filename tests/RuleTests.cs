/*
 * Checks the rules the Core jobs rely on, mostly through table-driven theories. Each RayaConfig
 * check runs inside WithDefaultBase, which removes RAYA_BASE_URL for that one call and then
 * restores the test server's URL. The refresh and logout facts sign in against the test server and
 * then check the token store and the server's answers.
 */
using TalmeNex.Raya.Core.Api;
using TalmeNex.Raya.Core.Auth;
using Xunit;

namespace TalmeNex.Raya.Core.Tests;

/// <summary>The rules the jobs rest on: allow-lists, language resolution, token refresh, logout.</summary>
[Collection("raya")]
public sealed class RuleTests(StandInServer server)
{
    /// <summary>The allow-lists are read against the default base URL, https://product.example.</summary>
    private T WithDefaultBase<T>(Func<T> rule)
    {
        // Setting the variable to null removes it, so RayaConfig reads its default base URL. The
        // finally block restores the server's URL even when the rule throws.
        Environment.SetEnvironmentVariable("RAYA_BASE_URL", null);
        try { return rule(); }
        finally { Environment.SetEnvironmentVariable("RAYA_BASE_URL", server.BaseUrl); }
    }

    /// <summary>
    /// Only rooted paths under /api/ pass, with or without a query. Relative paths, full URLs,
    /// protocol-relative ones, a doubled slash after /api and dot segments fail, whether the dots
    /// are plain, percent-encoded or joined by backslashes.
    /// </summary>
    [Theory]
    [InlineData("/api/generate", true)]
    [InlineData("/api/generations?page=2", true)]
    [InlineData("/panel", false)]
    [InlineData("api/generate", false)]
    [InlineData("https://other.net/api/generate", false)]
    [InlineData("//other.net/api/generate", false)]
    [InlineData("/api//other.net/x", false)]
    [InlineData("/api/../panel", false)]
    [InlineData("/api/%2e%2e/panel", false)]
    [InlineData("/api\\..\\panel", false)]
    [InlineData(null, false)]
    public void Endpoint_OnlyARelativePathUnderApi(string? endpoint, bool allowed) =>
        Assert.Equal(allowed, WithDefaultBase(() => RayaConfig.IsAllowedEndpoint(endpoint!)));

    /// <summary>
    /// Both checks run on every case and must agree. HTTPS on the base host passes in any letter
    /// case, as do data: and about:blank. Plain http, a longer host that begins with the base host,
    /// the base URL inside another host's query, and javascript: fail.
    /// </summary>
    [Theory]
    [InlineData("https://product.example/panel?v=1.0.1", true)]
    [InlineData("https://PRODUCT.example/de/account", true)]
    [InlineData("data:text/html;charset=utf-8;base64,PGh0bWw+", true)]
    [InlineData("about:blank", true)]
    [InlineData("http://product.example/panel", false)]
    [InlineData("https://product.example.other.net/panel", false)]
    [InlineData("https://other.net/?https://product.example/", false)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData(null, false)]
    public void NavigationAndMessageSource_OnlyTheBaseUrlAndTheSplash(string? uri, bool allowed)
    {
        Assert.Equal(allowed, WithDefaultBase(() => RayaConfig.IsAllowedNavigation(uri!)));
        Assert.Equal(allowed, WithDefaultBase(() => RayaConfig.IsTrustedMessageSource(uri!)));
    }

    /// <summary>
    /// HTTPS on the base host or on a dotted subdomain passes. Plain http fails, and so does a host
    /// that only ends in the same letters or only begins with the base host.
    /// </summary>
    [Theory]
    [InlineData("https://product.example/videos/1.mp4", true)]
    [InlineData("https://cdn.product.example/videos/1.mp4", true)]
    [InlineData("http://cdn.product.example/videos/1.mp4", false)]
    [InlineData("https://cdnproduct.example/videos/1.mp4", false)]
    [InlineData("https://product.example.other.net/videos/1.mp4", false)]
    [InlineData(null, false)]
    public void ExternalVideo_TheBaseUrlOrHttpsOnItsSubdomains(string? url, bool allowed) =>
        Assert.Equal(allowed, WithDefaultBase(() => RayaConfig.IsAllowedExternalVideoUrl(url!)));

    /// <summary>
    /// "de-AT" resolves to "de", which becomes the language segment before /account/videos/.
    /// </summary>
    [Fact]
    public void AccountVideoUrl_IsTheAccountsPageInTheResolvedLanguage() =>
        Assert.Equal("https://product.example/de/account/videos/0f8fad5b-d9cb",
            WithDefaultBase(() => RayaConfig.AccountVideoUrl("de-AT", "0f8fad5b-d9cb")));

    /// <summary>
    /// A region suffix after "-" or "_" is dropped and the code is lowercased. Anything outside de,
    /// pl, it, es and en, including empty or null, gives "en".
    /// </summary>
    [Theory]
    [InlineData("de-DE", "de")]
    [InlineData("PL", "pl")]
    [InlineData("it_IT", "it")]
    [InlineData("es", "es")]
    [InlineData("fr", "en")]
    [InlineData("", "en")]
    [InlineData(null, "en")]
    public void Resolve_FiveLanguagesElseEnglish(string? code, string expected) =>
        Assert.Equal(expected, RayaLanguage.Resolve(code!));

    [Fact]
    public async Task Refresh_RenewsOnlyATokenNearItsExpiry()
    {
        await server.SignInAsync();
        TokenStore.Tokens issued = TokenStore.Read()!;

        // Right after sign-in the token is not near expiry, so the refresh keeps the same access
        // token.
        await DeviceCodeAuth.RefreshIfNeededAsync(CancellationToken.None);
        Assert.Equal(issued.AccessToken, TokenStore.Load());

        // Saving the same tokens again with 60 as the last argument makes the next refresh store a
        // different token.
        TokenStore.Save(issued.AccessToken, issued.RefreshToken, 60);
        await DeviceCodeAuth.RefreshIfNeededAsync(CancellationToken.None);
        string renewed = TokenStore.Load()!;
        Assert.NotEqual(issued.AccessToken, renewed);
        // The server accepts the renewed token: /api/video answers with a body that contains
        // videoUrl.
        Assert.Contains("videoUrl", await ApiProxy.ExecuteAsync("/api/video", "{}", "POST", renewed, CancellationToken.None));
    }

    [Fact]
    public async Task Logout_TheServerForgetsTheToken_AndItIsClearedHere()
    {
        await server.SignInAsync();
        string token = TokenStore.Load()!;

        // After logout the old token gets 401, so the server revoked it as well as the local store
        // clearing it.
        await DeviceCodeAuth.LogoutAsync();

        Assert.False(DeviceCodeAuth.IsLoggedIn);
        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            ApiProxy.ExecuteAsync("/api/video", "{}", "POST", token, CancellationToken.None));
        Assert.Equal(401, ex.StatusCode);
    }
}
