using Microsoft.AspNetCore.Builder;
using TalmeNex.Raya.Core.Auth;
using Xunit;

namespace TalmeNex.Raya.Core.Tests;

/// <summary>
/// One collection, so the tests that change RAYA_BASE_URL or the stores never overlap.
/// </summary>
[CollectionDefinition("raya")]
public sealed class RayaCollection : ICollectionFixture<StandInServer> { }

/// <summary>
/// The Raya+ stand-in on a free loopback port with RAYA_BASE_URL pointed at it, the per-user data
/// folder (LocalApplicationData, XDG_DATA_HOME here) in a temporary one, and a browser launcher
/// (xdg-open, which Process.Start uses for a URL) that only notes the page it was asked to open.
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    private WebApplication? _app;
    private string _root = "";
    private string _openedFile = "";

    public string BaseUrl { get; private set; } = "";

    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public async Task InitializeAsync()
    {
        _root = Directory.CreateTempSubdirectory("raya-tests").FullName;
        // GetFolderPath answers "" for a folder that does not exist, so it is made first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
        string bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        _openedFile = Path.Combine(_root, "opened-url");
        string browser = Path.Combine(bin, "xdg-open");
        File.WriteAllText(browser, $"#!/bin/sh\nprintf '%s' \"$1\" > '{_openedFile}'\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        _app = StandIn.Create([
            "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            "--Updates:rhino:Version=2.0.0", "--Updates:later:Version=2.0.0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
        Environment.SetEnvironmentVariable("RAYA_BASE_URL", BaseUrl);
    }

    /// <summary>Signs in as the plug-in does, while the test, as the user, opens the page shown.</summary>
    public async Task<bool> SignInAsync()
    {
        File.Delete(_openedFile);
        Task<bool> login = DeviceCodeAuth.LoginAsync("Rhino on test", CancellationToken.None);
        for (int i = 0; i < 100 && !File.Exists(_openedFile); i++) { await Task.Delay(50); }
        using var browser = new HttpClient();
        (await browser.GetAsync(File.ReadAllText(_openedFile))).EnsureSuccessStatusCode();
        return await login;
    }

    public async Task DisposeAsync()
    {
        if (_app != null) { await _app.DisposeAsync(); }
        Directory.Delete(_root, true);
    }
}
