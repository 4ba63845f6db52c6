// Stand-in for the Raya+ service, which can't be had here. It serves, in memory, the calls of
// shared/PLAN.md's table, bound where --urls says: sign-in is a plain stand-in (opening the
// verification page approves the code, as a signed-in user would), and the image and video calls
// answer from what the request sent; no renderer is rebuilt.
// Start: dotnet run --project stubs/RayaServer -- --urls http://127.0.0.1:5080
// A release to offer: --Updates:rhino:Version=1.0.2 --Updates:rhino:DownloadUrl=https://...
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

StandIn.Create(args).Run();

/// <summary>Builds the stand-in; the tests start it in their own process on a free port.</summary>
public static class StandIn
{
    private const int DeviceLifetime = 120, PollInterval = 1, TokenLifetime = 3600;

    private sealed class Device
    {
        public required string UserCode { get; init; }
        public DateTime ExpiresAt { get; init; }
        public bool Approved { get; set; }
    }

    public static WebApplication Create(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        var devices = new ConcurrentDictionary<string, Device>();      // by device code
        var accessTokens = new ConcurrentDictionary<string, bool>();
        var refreshTokens = new ConcurrentDictionary<string, string>(); // refresh token -> access token

        IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
        IResult Issue()
        {
            string access = Random(32), refresh = Random(32);
            accessTokens[access] = true;
            refreshTokens[refresh] = access;
            return Results.Json(new { accessToken = access, refreshToken = refresh, expiresIn = TokenLifetime });
        }
        string? Bearer(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
        }
        bool Authorized(HttpRequest request) => Bearer(request) is { } token && accessTokens.ContainsKey(token);

        app.MapGet("/api/health", () => Results.Text("ok"));
        app.MapGet("/panel", () => Results.File(Path.Combine(AppContext.BaseDirectory, "panel.html"), "text/html; charset=utf-8"));

        app.MapPost("/api/auth/device", (HttpRequest request) =>
        {
            string deviceCode = Random(32), userCode = Random(8);
            devices[deviceCode] = new Device { UserCode = userCode, ExpiresAt = DateTime.UtcNow.AddSeconds(DeviceLifetime) };
            string url = $"{request.Scheme}://{request.Host}/device?code={userCode}";
            return Results.Json(new { deviceCode, userCode, verificationUrl = url, interval = PollInterval, expiresIn = DeviceLifetime });
        });
        app.MapGet("/device", (string code) =>
        {
            Device? device = devices.Values.FirstOrDefault(d => d.UserCode == code && d.ExpiresAt > DateTime.UtcNow);
            if (device == null) { return Results.NotFound("Unknown or expired code."); }
            device.Approved = true;
            return Results.Text("This device is signed in to Raya+. You can close this page.");
        });
        app.MapPost("/api/auth/token", async (HttpRequest request) =>
        {
            string? code = (await Body(request)).Str("deviceCode");
            if (code == null || !devices.TryGetValue(code, out Device? device) || device.ExpiresAt <= DateTime.UtcNow)
            {
                if (code != null) { devices.TryRemove(code, out _); }
                return Error(400, "expired_token");
            }
            if (!device.Approved) { return Error(400, "authorization_pending"); }
            devices.TryRemove(code, out _);
            return Issue();
        });
        app.MapPost("/api/auth/refresh", async (HttpRequest request) =>
        {
            string? refresh = (await Body(request)).Str("refreshToken");
            if (refresh == null || !refreshTokens.TryRemove(refresh, out string? access)) { return Error(401, "unknown refresh token"); }
            accessTokens.TryRemove(access, out _);
            return Issue();
        });
        app.MapPost("/api/auth/logout", (HttpRequest request) =>
        {
            if (Bearer(request) is { } token)
            {
                accessTokens.TryRemove(token, out _);
                foreach (var pair in refreshTokens.Where(p => p.Value == token)) { refreshTokens.TryRemove(pair.Key, out _); }
            }
            return Results.NoContent();
        });

        app.MapGet("/api/updates/{hostSlug}", (string hostSlug) =>
        {
            IConfigurationSection release = app.Configuration.GetSection("Updates:" + hostSlug);
            return release["Version"] == null ? Error(404, "no release for " + hostSlug)
                : Results.Json(new { version = release["Version"], downloadUrl = release["DownloadUrl"], releaseNotes = release["ReleaseNotes"] });
        });

        // The panel API: only a token that this server issued is let through.
        app.MapPost("/api/{operation:regex(^(generate|edit|upscale)$)}", async (HttpRequest request) =>
        {
            if (!Authorized(request)) { return Error(401, "Not authenticated"); }
            JsonElement body = await Body(request);
            string? image = body.Str("image");
            if (string.IsNullOrEmpty(image)) { return Error(400, "image is required"); }
            string mimeType = body.Str("mimeType") ?? "image/jpeg";
            return Results.Json(new { image = new { data = image, mimeType } });
        });
        app.MapPost("/api/video", (HttpRequest request) =>
        {
            if (!Authorized(request)) { return Error(401, "Not authenticated"); }
            string id = Guid.NewGuid().ToString();
            return Results.Json(new { videoUrl = $"{request.Scheme}://{request.Host}/videos/{id}.mp4", generationId = id });
        });
        app.Map("/api/{**rest}", (HttpRequest request) => Authorized(request) ? Error(404, "unknown endpoint") : Error(401, "Not authenticated"));
        return app;
    }

    /// <summary>Hex for tokens and codes, from a cryptographic source so none can be guessed.</summary>
    private static string Random(int length) => Convert.ToHexString(RandomNumberGenerator.GetBytes(length / 2));

    /// <summary>The JSON body, or an undefined element when there is none.</summary>
    private static async Task<JsonElement> Body(HttpRequest request)
    {
        try
        {
            using JsonDocument doc = await JsonDocument.ParseAsync(request.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return default; }
    }

    /// <summary>A string field of a JSON object, or null.</summary>
    private static string? Str(this JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
