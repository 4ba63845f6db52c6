/*
 * Connects the panel page in WebView2 to host code. AttachAsync injects a script whose methods
 * post {type, payload} messages, and OnWebMessage checks each message's source, parses it and
 * dispatches on type. API requests go through ApiProxy with the stored token and a per-endpoint
 * timeout. Replies reach the page only as script calls with JSON-encoded arguments, run on the
 * dispatcher thread. Image and video results from successful responses are cached so later
 * previewResult and openVideoExternal messages can act without the page resending data. Dispose
 * cancels in-flight requests and unhooks the message handler.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using TalmeNex.Raya.Core;
using TalmeNex.Raya.Core.Api;
using TalmeNex.Raya.Core.Auth;

namespace TalmeNex.Raya.Ui
{
    /// <summary>
    /// JS&lt;->host message bridge, backed by WebView2.
    ///
    /// Injected <c>window.sketchup.*</c> methods are the panel's JS entrypoint; they forward to
    /// the host as <c>window.chrome.webview.postMessage({type, payload})</c>, which is handled
    /// through WebMessageReceived. A private <c>_clientError</c> message forwards panel-side JS
    /// errors to the host log.
    ///
    /// Origin safety: every message is checked for a trusted source URL before it is handled
    /// (see <see cref="RayaConfig.IsTrustedMessageSource"/>).
    ///
    /// Results return through host → JS function calls only
    /// (receiveApiResponse / receiveApiError / receiveCapture).
    /// </summary>
    public sealed class PanelBridge : IDisposable
    {
        private readonly CoreWebView2 _core;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        private readonly PanelHostOptions _options;
        /// <summary>
        /// Cancelled only by Dispose and linked into every API request's token, so closing the
        /// bridge ends in-flight calls.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();

        /// <summary>
        /// Always a RayaLanguage.Resolve result. It is changed from either side (panel
        /// changeLanguage, host SetLanguage) and pushed to the page on every panelReady, so a
        /// reloaded page picks up the latest value.
        /// </summary>
        private string _language;
        /// <summary>
        /// Filled by CacheResult from generate, edit and upscale responses. previewResult reads it
        /// together with the MIME type below, and does nothing while it is empty.
        /// </summary>
        private string _lastImageBase64;
        private string _lastImageMime = "image/png";
        /// <summary>
        /// The video URL and generation id are each overwritten only by a /api/video response that
        /// carries that field, and are read by HandleOpenVideoExternal.
        /// </summary>
        private string _lastVideoUrl;
        private string _lastVideoGenId;

        /// <summary>Set by PanelController — raised from the panel's "Log out" link.</summary>
        public Action OnLogoutRequested { get; set; }

        /// <summary>Raised when the panel posts <c>panelReady</c> — the controller uses it to
        /// clear its load timeout.</summary>
        public Action OnPanelReady { get; set; }

        /// <summary>Re-run the panel-or-splash selection (the offline splash's Retry button).</summary>
        public Action OnReloadRequested { get; set; }

        /// <summary>Open the preview popup for a delivered base64 image. Wired by
        /// PanelController.</summary>
        public Action<string, string> OnPreviewRequested { get; set; }

        /// <summary>
        /// The core is required. A null dispatcher makes Exec run scripts inline on the calling
        /// thread, and null options fall back to defaults (version "0.0.0", language "en").
        /// </summary>
        public PanelBridge(CoreWebView2 core, System.Windows.Threading.Dispatcher dispatcher,
                           PanelHostOptions options)
        {
            _core = core ?? throw new ArgumentNullException(nameof(core));
            _dispatcher = dispatcher;
            _options = options ?? new PanelHostOptions();
            _language = RayaLanguage.Resolve(_options.InitialLanguage);
        }

        // ---------------------------------------------------------------------
        // Wiring
        // ---------------------------------------------------------------------

        public async System.Threading.Tasks.Task AttachAsync()
        {
            // Injected sketchup.* shim. Runs in every top-level document, before the
            // panel's own scripts, forwarding to the host as {type, payload} messages.
            // downloadResult is deliberately ABSENT — WebView2 (Chromium) handles
            // <a download> natively.
            const string shim =
                "(function(){\n" +
                "  function post(type, payload){\n" +
                "    try { window.chrome.webview.postMessage({ type: type, payload: payload || {} }); } catch (e) {}\n" +
                "  }\n" +
                "  window.sketchup = {\n" +
                "    panelReady: function(){ post('panelReady'); },\n" +
                "    captureView: function(){ post('captureView'); },\n" +
                "    apiRequest: function(endpoint, body, reqId, method){ post('apiRequest', { endpoint: endpoint, body: body, reqId: reqId, method: method }); },\n" +
                "    changeLanguage: function(lang){ post('changeLanguage', { lang: lang }); },\n" +
                "    logout: function(){ post('logout'); },\n" +
                "    openUrl: function(url){ post('openUrl', { url: url }); },\n" +
                "    openVideoExternal: function(){ post('openVideoExternal'); },\n" +
                "    previewResult: function(){ post('previewResult'); },\n" +
                "    retryPanel: function(){ post('retryPanel'); }\n" +
                "    // NOTE: no downloadResult — WebView2 (Chromium) handles <a download> natively,\n" +
                "    // unlike SketchUp's CEF. The panel falls back to the native download when the\n" +
                "    // bridge method is absent (bridgeHas('downloadResult') === false).\n" +
                "  };\n" +
                "\n" +
                "  // Diagnostics: forward panel-side JS failures to the host log. NOT part of window.sketchup,\n" +
                "  // so bridgeHas() never sees it and the panel can't feature-detect (or depend on) it.\n" +
                "  function report(msg){\n" +
                "    try { post('_clientError', { message: String(msg).slice(0, 500) }); } catch (e) {}\n" +
                "  }\n" +
                "  window.addEventListener('error', function(ev){\n" +
                "    var where = ((ev && ev.filename) || '') + ':' + ((ev && ev.lineno) || 0);\n" +
                "    report(((ev && ev.message) || 'error') + ' @' + where);\n" +
                "  });\n" +
                "  var _consoleError = console.error;\n" +
                "  console.error = function(){\n" +
                "    report(Array.prototype.map.call(arguments, String).join(' '));\n" +
                "    try { _consoleError.apply(console, arguments); } catch (e) {}\n" +
                "  };\n" +
                "})();";

            // The script applies only to documents created after registration, so AttachAsync has
            // to complete before the panel is navigated to, or the page finds no bridge object.
            await _core.AddScriptToExecuteOnDocumentCreatedAsync(shim);

            // Route the shim's posted messages to the host.
            _core.WebMessageReceived += OnWebMessage;
        }

        /// <summary>
        /// Because this handler is async void, every awaited handler runs inside the try below, so
        /// failures are logged rather than escaping the event.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // The source check runs before any parsing. A rejected message is only logged and gets
            // no reply.
            if (!RayaConfig.IsTrustedMessageSource(e.Source))
            {
                _options.Write("bridge message REJECTED, source=" + e.Source);
                return;
            }

            string type;
            JsonElement payload;
            try
            {
                using (var doc = JsonDocument.Parse(e.WebMessageAsJson))
                {
                    // GetProperty throws when "type" is missing, and GetString throws when it is
                    // not a string. Both cases land in the catch below, and the message is dropped
                    // without a log line.
                    type = doc.RootElement.GetProperty("type").GetString() ?? string.Empty;
                    // Clone is required because elements of a JsonDocument become invalid once the
                    // document is disposed at the end of this using. A missing payload stays a
                    // default element (ValueKind Undefined), for which Str returns null for every
                    // key.
                    payload = doc.RootElement.TryGetProperty("payload", out var p)
                        ? p.Clone()
                        : default;
                }
            }
            catch
            {
                return;
            }

            try
            {
                switch (type)
                {
                    // The typeof guards let a page that lacks setLanguage or setBridgeInfo load
                    // without a script error.
                    case "panelReady":
                        // Push the current language and host version to the page. Also the
                        // controller's signal to cancel its load timeout.
                        Exec("if(typeof setLanguage==='function')setLanguage(" + JsEnc(_language) + ")");
                        Exec("if(typeof setBridgeInfo==='function')setBridgeInfo(" + JsEnc(_options.HostVersion) + ")");
                        OnPanelReady?.Invoke();
                        break;

                    case "changeLanguage":
                        HandleChangeLanguage(payload);
                        break;

                    case "captureView":
                        HandleCaptureView();
                        break;

                    case "apiRequest":
                        await HandleApiRequestAsync(payload);
                        break;

                    case "logout":
                        // Logout is awaited first. If it throws, the catch below logs the failure
                        // and OnLogoutRequested is not raised.
                        await DeviceCodeAuth.LogoutAsync();
                        OnLogoutRequested?.Invoke();
                        break;

                    case "openUrl":
                        HandleOpenUrl(payload);
                        break;

                    case "previewResult":
                        // Works only after an image result has been cached by CacheResult, so the
                        // page sends no image data with this message.
                        if (!string.IsNullOrEmpty(_lastImageBase64))
                            OnPreviewRequested?.Invoke(_lastImageBase64, _lastImageMime);
                        break;

                    case "openVideoExternal":
                        HandleOpenVideoExternal();
                        break;

                    case "retryPanel":
                        OnReloadRequested?.Invoke();
                        break;

                    case "_clientError":
                        // The shim has already cut the text to 500 characters before posting.
                        string m = Str(payload, "message");
                        if (!string.IsNullOrEmpty(m)) _options.Write("panel JS: " + m);
                        break;

                    default:
                        _options.Write("bridge message not handled: " + type);
                        break;
                }
            }
            catch (Exception ex)
            {
                _options.Write("bridge " + type + " failed: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------------
        // Capture — implements window.sketchup.captureView
        // ---------------------------------------------------------------------

        private void HandleCaptureView()
        {
            // Without a hook, the page still gets a receiveCapture(null, null) reply instead of no
            // answer.
            if (_options.CaptureRequested == null)
            {
                _options.Write("captureView with no CaptureRequested hook");
                SendCapture(null, null);
                return;
            }

            try
            {
                // The hook may answer later and from any thread; SendCapture goes through Exec,
                // which marshals to the dispatcher.
                _options.CaptureRequested(SendCapture);
            }
            catch (Exception ex)
            {
                // Only a synchronous throw from the hook is caught here. It produces the same null
                // reply as a missing hook.
                _options.Write("capture failed: " + ex.Message);
                SendCapture(null, null);
            }
        }

        // ---------------------------------------------------------------------
        // API proxy — implements window.sketchup.apiRequest
        // ---------------------------------------------------------------------

        private async System.Threading.Tasks.Task HandleApiRequestAsync(JsonElement payload)
        {
            string endpoint = Str(payload, "endpoint");
            // "body" must arrive as a JSON string. A body posted as an object or number fails Str
            // and is replaced by "{}". The method defaults to POST the same way.
            string body = Str(payload, "body") ?? "{}";
            string reqId = Str(payload, "reqId");
            string method = Str(payload, "method") ?? "POST";

            // Without a reqId there is no way to address a reply, so the request is dropped
            // silently.
            if (string.IsNullOrEmpty(reqId))
                return;

            if (!RayaConfig.IsAllowedEndpoint(endpoint))
            {
                SendError(reqId, "Invalid endpoint");
                return;
            }

            // The token is read fresh for each request, so a login or logout between requests
            // takes effect immediately.
            string token = TokenStore.Load();
            if (string.IsNullOrEmpty(token))
            {
                _options.Write("apiRequest " + endpoint + " -> NOT AUTHENTICATED (no token)");
                SendError(reqId, "Not authenticated");
                return;
            }

            _options.Write("apiRequest " + endpoint + " (" + method + ") start, bodyLen=" + (body?.Length ?? 0));
            // The timeout is chosen by ordinal prefix. For example, "/api/video/status" gets 430
            // s, "/api/generate" or "/api/upscale-x" gets 300 s, and "/api/edit" gets 120 s.
            int timeoutSeconds = endpoint.StartsWith("/api/video", System.StringComparison.Ordinal) ? 430 :
                                 endpoint.StartsWith("/api/generate", System.StringComparison.Ordinal) || endpoint.StartsWith("/api/upscale", System.StringComparison.Ordinal) ? 300 :
                                 120;
            try
            {
                // The linked source fires on whichever comes first: the per-request timeout or
                // Dispose cancelling _lifetime.
                using (var timeoutCts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(timeoutSeconds)))
                using (var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, timeoutCts.Token))
                {
                    string result = await ApiProxy.ExecuteAsync(endpoint, body, method, token, cts.Token);
                    // The result is cached before the reply is sent, so a previewResult or
                    // openVideoExternal triggered by that reply already sees the new values.
                    CacheResult(endpoint, result);
                    _options.Write("apiRequest " + endpoint + " -> OK (" + (result?.Length ?? 0) + " bytes)");
                    SendResponse(reqId, result);
                }
            }
            catch (ApiException ex)
            {
                _options.Write("apiRequest " + endpoint + " -> ApiException " + ex.StatusCode + ": " + ex.Message);
                // A 401 clears the stored token, so the next request fails the empty-token check
                // above until a new token is saved.
                if (ex.StatusCode == 401)
                    TokenStore.Clear();
                SendError(reqId, ex.Message);
            }
            catch (OperationCanceledException)
            {
                // When the cancellation came from Dispose, nothing is sent, because the page is
                // being torn down. Any other cancellation is reported to the page as a timeout.
                if (_lifetime.IsCancellationRequested)
                    return;
                _options.Write("apiRequest " + endpoint + " -> timeout");
                SendError(reqId, "Request timed out. Please try again.");
            }
            catch (Exception ex)
            {
                _options.Write("apiRequest " + endpoint + " -> " + ex.GetType().Name + ": " + ex.Message
                               + (ex.InnerException != null ? " | inner: " + ex.InnerException.Message : ""));
                SendError(reqId, ex.Message);
            }
        }

        /// <summary>
        /// Handles a change made in the page: it updates and persists the language but does not
        /// call setLanguage back into the page.
        /// </summary>
        private void HandleChangeLanguage(JsonElement payload)
        {
            string lang = RayaLanguage.Resolve(Str(payload, "lang"));
            _language = lang;
            LanguageStore.Save(lang);
        }

        /// <summary>Push a language change down to the panel through JS.</summary>
        public void SetLanguage(string lang)
        {
            // Handles a change coming from the host: it updates _language, so later panelReady
            // messages also use it, and pushes it to the page. It does not write to LanguageStore.
            _language = RayaLanguage.Resolve(lang);
            Exec("if(typeof setLanguage==='function')setLanguage(" + JsEnc(_language) + ")");
        }

        /// <summary>The current panel language (for the load-failure / splash pages).</summary>
        public string Language => _language;

        /// <summary>
        /// Opens a URL only when it starts with one of the two fixed https prefixes, compared
        /// ordinally and case-sensitively. Null or any other URL is ignored with no reply, and
        /// shell launch failures are swallowed.
        /// </summary>
        private static void HandleOpenUrl(JsonElement payload)
        {
            string url = Str(payload, "url");
            if (url == null)
                return;
            if (url.StartsWith("https://www.product.example/", System.StringComparison.Ordinal) ||
                url.StartsWith("https://product.example/", System.StringComparison.Ordinal))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// The id check accepts 8 to 64 hex digits or hyphens. A 36-character GUID string passes,
        /// while "abc" (too short) or anything with a slash or dot fails and falls through to the
        /// cached video URL.
        /// </summary>
        private void HandleOpenVideoExternal()
        {
            // Prefer the account's video page when the generation id is known and
            // well-formed; otherwise fall back to the allowed external video URL.
            if (!string.IsNullOrEmpty(_lastVideoGenId) &&
                System.Text.RegularExpressions.Regex.IsMatch(_lastVideoGenId, "^[0-9a-fA-F-]{8,64}$"))
            {
                string url = RayaConfig.AccountVideoUrl(_language, _lastVideoGenId);
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch { }
                return;
            }
            if (RayaConfig.IsAllowedExternalVideoUrl(_lastVideoUrl))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _lastVideoUrl,
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Parse failures and non-object roots are swallowed, so the response is still delivered to
        /// the page even when nothing can be cached.
        /// </summary>
        private void CacheResult(string endpoint, string respJson)
        {
            try
            {
                using (var doc = JsonDocument.Parse(respJson))
                {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) return;

                    if ((endpoint.StartsWith("/api/generate", System.StringComparison.Ordinal) ||
                         endpoint.StartsWith("/api/edit", System.StringComparison.Ordinal) ||
                         endpoint.StartsWith("/api/upscale", System.StringComparison.Ordinal)) &&
                        root.TryGetProperty("image", out var img) && img.ValueKind == JsonValueKind.Object)
                    {
                        // When "data" is absent, the previous image is kept. The MIME type is
                        // still set, defaulting to image/png when "mimeType" is missing or not a
                        // string.
                        if (img.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String)
                            _lastImageBase64 = d.GetString();
                        _lastImageMime = img.TryGetProperty("mimeType", out var m) && m.ValueKind == JsonValueKind.String
                            ? m.GetString() : "image/png";
                    }
                    if (endpoint.StartsWith("/api/video", System.StringComparison.Ordinal))
                    {
                        if (root.TryGetProperty("videoUrl", out var u) && u.ValueKind == JsonValueKind.String)
                            _lastVideoUrl = u.GetString();
                        if (root.TryGetProperty("generationId", out var g) && g.ValueKind == JsonValueKind.String)
                            _lastVideoGenId = g.GetString();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The response JSON is passed as a JS string literal, not as an object. For example,
        /// {"ok":true} arrives as receiveApiResponse("id", "{\"ok\":true}"), and the page has to
        /// parse it.
        /// </summary>
        private void SendResponse(string reqId, string dataJson)
        {
            Exec("if(typeof receiveApiResponse==='function')receiveApiResponse(" + JsEnc(reqId) + "," + JsEnc(dataJson) + ")");
        }

        private void SendError(string reqId, string msg)
        {
            Exec("if(typeof receiveApiError==='function')receiveApiError(" + JsEnc(reqId) + "," + JsEnc(msg) + ")");
        }

        private void SendCapture(string base64, string mime)
        {
            // An empty or null image always produces receiveCapture(null, null), and the MIME
            // argument is ignored in that case.
            if (string.IsNullOrEmpty(base64))
            {
                Exec("if(typeof receiveCapture==='function')receiveCapture(null,null)");
                return;
            }
            Exec("if(typeof receiveCapture==='function')receiveCapture(" + JsEnc(base64) + "," + JsEnc(mime) + ")");
        }

        /// <summary>
        /// Serializing a string produces a quoted, escaped JSON literal that is also a valid JS
        /// string expression. For example, a"b becomes "a\"b", and null becomes "".
        /// </summary>
        private static string JsEnc(string s) => JsonSerializer.Serialize(s ?? string.Empty);

        /// <summary>
        /// Returns null unless the element is an object whose key holds a string. For example,
        /// {"reqId": 5} yields null, so that request is dropped.
        /// </summary>
        private static string Str(JsonElement o, string key)
        {
            if (o.ValueKind != JsonValueKind.Object) return null;
            if (!o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) return null;
            return v.GetString();
        }

        /// <summary>
        /// CoreWebView2 calls have to run on its UI thread. Off-thread callers such as a late
        /// capture hook are queued with BeginInvoke and do not wait for the script.
        /// </summary>
        private void Exec(string js)
        {
            try
            {
                if (_dispatcher == null || _dispatcher.CheckAccess())
                    DoExec(js);
                else
                    _dispatcher.BeginInvoke((System.Action)(() => DoExec(js)));
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget: the script's return value and any failure, for example after the view
        /// has closed, are discarded.
        /// </summary>
        private async void DoExec(string js)
        {
            try { await _core.ExecuteScriptAsync(js); } catch { }
        }

        /// <summary>
        /// Cancelling first makes in-flight API requests end through their linked tokens and return
        /// quietly at the cancellation check, before the source is disposed.
        /// </summary>
        public void Dispose()
        {
            try { _lifetime.Cancel(); } catch { }
            try { _core.WebMessageReceived -= OnWebMessage; } catch { }
            _lifetime.Dispose();
        }
    }
}
