/*
 * Runs each Core job against the local test server shared by the "raya" collection: sign-in, an
 * API call with the stored token, a refused token, update checks, the reachability probe, the
 * language store and the offline page. The tests share the token store, the per-user data folder
 * and RAYA_BASE_URL, so each one sets up the state it needs, and the probe test puts the server's
 * URL back in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TalmeNex.Raya.Core.Api;
using TalmeNex.Raya.Core.Auth;
using Xunit;

namespace TalmeNex.Raya.Core.Tests;

/// <summary>One test a job, through the Core as the plug-in and the bridge call it.</summary>
[Collection("raya")]
public sealed class JobTests(StandInServer server)
{
    [Fact]
    public async Task SignIn_ApprovedInTheBrowser_StoresTheToken()
    {
        // Clearing first makes the logged-out check hold even if an earlier test in the collection
        // left tokens behind.
        TokenStore.Clear();
        Assert.False(DeviceCodeAuth.IsLoggedIn);

        // SignInAsync opens the page the login asks for, so the login finishes and its result
        // comes back here.
        Assert.True(await server.SignInAsync());

        Assert.True(DeviceCodeAuth.IsLoggedIn);
        Assert.NotNull(TokenStore.Load());
    }

    [Fact]
    public async Task ApiRequest_WithTheStoredToken_ReturnsTheServersBody()
    {
        await server.SignInAsync();

        // The asserts below expect the server to send back the same image data and mimeType that
        // this body sends.
        string body = await ApiProxy.ExecuteAsync("/api/generate", "{\"image\":\"QUJD\",\"mimeType\":\"image/png\"}",
            "POST", TokenStore.Load()!, CancellationToken.None);

        JsonElement image = JsonDocument.Parse(body).RootElement.GetProperty("image");
        Assert.Equal("QUJD", image.GetProperty("data").GetString());
        Assert.Equal("image/png", image.GetProperty("mimeType").GetString());
    }

    [Fact]
    public async Task ApiRequest_WithATokenTheServerDidNotIssue_Throws401()
    {
        // The server never issued "not-issued", so ApiProxy throws an ApiException that carries
        // the 401 status and the server's message.
        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            ApiProxy.ExecuteAsync("/api/generate", "{}", "POST", "not-issued", CancellationToken.None));

        Assert.Equal(401, ex.StatusCode);
        Assert.Equal("Not authenticated", ex.Message);
    }

    [Fact]
    public async Task UpdateCheck_OffersANewerRelease_UnlessSkippedOrRemindedLater()
    {
        // The fixture configures both "rhino" and "later" at 2.0.0, so 1.0.1 is offered 2.0.0 and
        // 2.0.0 is offered nothing.
        Assert.Equal("2.0.0", (await RayaUpdate.CheckAsync("rhino", "1.0.1", CancellationToken.None))?.Version);
        Assert.Null(await RayaUpdate.CheckAsync("rhino", "2.0.0", CancellationToken.None));

        RayaUpdate.SaveSkipped("rhino", "2.0.0");
        Assert.Null(await RayaUpdate.CheckAsync("rhino", "1.0.1", CancellationToken.None));

        // "later" is still offered 2.0.0, so skipping a version for "rhino" does not affect it.
        Assert.NotNull(await RayaUpdate.CheckAsync("later", "1.0.1", CancellationToken.None));
        RayaUpdate.RemindLater("later");
        Assert.Null(await RayaUpdate.CheckAsync("later", "1.0.1", CancellationToken.None));
    }

    [Fact]
    public async Task Probe_IsTrueWhenUp_AndFalseWithAReasonWhenDown()
    {
        Assert.True(await RayaHttp.ReachableAsync(3));
        Assert.Null(RayaHttp.LastProbeError);

        // Binding to port 0 and then stopping leaves a loopback port with no listener, so the
        // probe's connection fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("RAYA_BASE_URL", "http://127.0.0.1:" + closedPort);
        try
        {
            Assert.False(await RayaHttp.ReachableAsync(3));
            Assert.False(string.IsNullOrEmpty(RayaHttp.LastProbeError));
        }
        finally { Environment.SetEnvironmentVariable("RAYA_BASE_URL", server.BaseUrl); }
    }

    [Fact]
    public void LanguageChoice_IsStoredAndReadBack()
    {
        LanguageStore.Save(RayaLanguage.Resolve("de-DE"));

        Assert.Equal("de", LanguageStore.Load());
    }

    [Fact]
    public void OfflineSplash_SpeaksTheLanguage_AndRetriesThroughTheBridge()
    {
        string html = OfflineSplash.Html("de");

        Assert.Contains("Erneut versuchen", html);
        Assert.Contains("window.sketchup.retryPanel()", html);
    }
}
