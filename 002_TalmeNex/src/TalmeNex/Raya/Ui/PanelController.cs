using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using TalmeNex.Raya.Core;
using TalmeNex.Raya.Core.Auth;

namespace TalmeNex.Raya.Ui
{
    /// <summary>
    /// The panel host's shared logic: bridge wiring, the panel-or-splash navigation decision
    /// (the panel renders only when Raya+ is reachable), a load timeout, and navigation
    /// containment.
    /// </summary>
    public sealed class PanelController : IDisposable
    {
        private readonly CoreWebView2 _core;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        private readonly PanelHostOptions _options;
        private readonly PanelBridge _bridge;

        private System.Windows.Threading.DispatcherTimer _loadTimer;
        private bool _panelReady;
        private bool _disposed;

        private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(5);

        /// <summary>Set by RayaPanelWindow — host reaction to the panel's "Log out" link.</summary>
        public Action OnLogoutRequested { get; set; }

        /// <summary>When unset, the preview opens as a standalone window.</summary>
        public Action<string, string> OnPreviewRequested { get; set; }

        public PanelController(CoreWebView2 core, System.Windows.Threading.Dispatcher dispatcher, PanelHostOptions options)
        {
            _core = core ?? throw new ArgumentNullException(nameof(core));
            _dispatcher = dispatcher;
            _options = options ?? new PanelHostOptions();

            // Each bridge callback is forwarded through this controller's property at call time,
            // so handlers set after construction still take effect.
            _bridge = new PanelBridge(_core, _dispatcher, _options)
            {
                OnPanelReady = () =>
                {
                    _panelReady = true;
                    // Stopping the timer together with setting the flag keeps a late tick from
                    // replacing a panel that is already up with the splash.
                    StopLoadTimer();
                },
                OnReloadRequested = () => Reload(),
                OnLogoutRequested = () => OnLogoutRequested?.Invoke(),
                OnPreviewRequested = (b64, mime) =>
                {
                    var h = OnPreviewRequested;
                    if (h != null) h(b64, mime);
                    else PreviewWindow.ShowFor(b64, mime, owner: null);
                }
            };
        }

        /// <summary>The current panel language (for the load-failure / splash pages).</summary>
        public string Language => _bridge.Language;

        public async System.Threading.Tasks.Task StartAsync()
        {
            await _bridge.AttachAsync();
            // Subscribed before the first Navigate so the allow-list also applies to the initial
            // panel load.
            _core.NavigationStarting += OnNavigationStarting;
            _core.NavigationCompleted += OnNavigationCompleted;
            await LoadPanelOrSplashAsync();
        }

        /// <summary>Re-run the panel-or-splash decision from scratch (the splash's Retry).</summary>
        public void Reload()
        {
            if (_disposed) return;
            try
            {
                // Cross-thread callers are marshalled onto the dispatcher.
                if (_dispatcher == null || _dispatcher.CheckAccess())
                    _ = LoadPanelOrSplashAsync();
                else
                    _dispatcher.BeginInvoke((Action)(() => _ = LoadPanelOrSplashAsync()));
            }
            catch { }
        }

        /// <summary>The panel-or-splash decision: Raya+ reachable → panel (with a load
        /// timeout); otherwise the bridge-less offline splash. Navigation FAILURE and load
        /// TIMEOUT are the same outcome — see OnNavigationCompleted.</summary>
        public async System.Threading.Tasks.Task LoadPanelOrSplashAsync()
        {
            if (_disposed) return;
            // Cleared before a new attempt so a panelReady left over from an earlier page cannot
            // suppress the new timeout.
            _panelReady = false;
            StopLoadTimer();

            bool reachable = await RayaHttp.ReachableAsync(3);
            // Checked again after the await because the window may close during the up to 3 s
            // probe.
            if (_disposed) return;

            if (reachable)
            {
                _core.Navigate(RayaConfig.PanelUrl(_options.HostVersion));
                // Started after Navigate; if panelReady does not arrive within 5 s the splash
                // replaces the page.
                StartLoadTimer();
            }
            else
            {
                _options.Write("panel unreachable -> offline splash; probe: "
                               + (RayaHttp.LastProbeError ?? "no detail"));
                ShowSplash();
            }
        }

        /// <summary>Push a host language change down to the panel in the same session.</summary>
        public void SetLanguage(string lang) => _bridge.SetLanguage(lang);

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Only allowed navigations proceed; anything else is cancelled and logged.
            if (!RayaConfig.IsAllowedNavigation(e.Uri))
            {
                _options.Write("navigation BLOCKED: " + e.Uri);
                // Cancelled navigations also raise NavigationCompleted with IsSuccess false, which
                // leads here to the offline splash.
                e.Cancel = true;
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A navigation that never succeeds must not strand the window on WebView2's own
            // "can't reach this page" — fall back to the same offline splash.
            if (e.IsSuccess)
                return;
            StopLoadTimer();
            _options.Write("navigation failed (" + e.WebErrorStatus + ") -> offline splash");
            ShowSplash();
        }

        private void ShowSplash()
        {
            // The splash is an HTML string and is not subject to the navigation allow-list, so it
            // can still be shown when the network is down.
            try { _core.NavigateToString(OfflineSplash.Html(_bridge.Language)); } catch { }
        }

        // ---------------------------------------------------------------------
        // Load timeout — a panel that never signals panelReady ends as the
        // offline splash
        // ---------------------------------------------------------------------

        private void StartLoadTimer()
        {
            StopLoadTimer();
            _loadTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = LoadTimeout
            };
            _loadTimer.Tick += OnLoadTimerTick;
            _loadTimer.Start();
        }

        private void OnLoadTimerTick(object sender, EventArgs e)
        {
            // One-shot: the timer is stopped on the first tick, so the splash is shown at most
            // once per load attempt.
            StopLoadTimer();
            if (!_panelReady)
            {
                _options.Write("no panelReady within timeout -> offline splash");
                ShowSplash();
            }
        }

        private void StopLoadTimer()
        {
            if (_loadTimer == null)
                return;
            try
            {
                _loadTimer.Stop();
                _loadTimer.Tick -= OnLoadTimerTick;
            }
            catch { }
            _loadTimer = null;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Set first so a Reload or a pending probe that resumes later returns early instead of
            // navigating a WebView being torn down.
            _disposed = true;
            StopLoadTimer();
            try { _core.NavigationStarting -= OnNavigationStarting; } catch { }
            try { _core.NavigationCompleted -= OnNavigationCompleted; } catch { }
            _bridge.Dispose();
        }
    }
}
