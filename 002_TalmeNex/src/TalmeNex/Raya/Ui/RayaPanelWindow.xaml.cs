using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace TalmeNex.Raya.Ui
{
    /// <summary>
    /// The panel window. Hosts the Raya panel in WebView2
    /// (<c>Microsoft.Web.WebView2.Wpf</c>).
    /// </summary>
    public partial class RayaPanelWindow : Window
    {
        private readonly PanelHostOptions _options;
        private PanelController _controller;

        /// <summary>Raised on the UI thread when the user clicks "Log out" in the panel. When
        /// nobody subscribed, the window closes itself.</summary>
        public event EventHandler LogoutRequested;

        /// <summary>Data-folder creation or WebView2 runtime init failed; carries the
        /// exception.</summary>
        public event EventHandler<Exception> InitFailed;

        public RayaPanelWindow(PanelHostOptions options)
        {
            _options = options ?? new PanelHostOptions();
            InitializeComponent();

            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _options.Write("panel: WebView2 init begin");

                string dataFolder = _options.UserDataFolder;
                if (string.IsNullOrEmpty(dataFolder))
                {
                    dataFolder = System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "Raya", "WebView2");
                }
                // The folder is created before environment creation; a failure here goes to
                // InitFailed like a runtime init failure.
                Directory.CreateDirectory(dataFolder);

                var env = await CoreWebView2Environment.CreateAsync(null, dataFolder);
                await WebView.EnsureCoreWebView2Async(env);
                _options.Write("panel: WebView2 core ready");

                _controller = new PanelController(WebView.CoreWebView2, Dispatcher, _options)
                {
                    // UI thread — the host reacts, or this window closes.
                    OnLogoutRequested = () => Dispatcher.Invoke(() =>
                    {
                        var h = LogoutRequested;
                        if (h != null) h(this, EventArgs.Empty);
                        else Close();
                    }),
                    OnPreviewRequested = (b64, mime) => Dispatcher.Invoke(() =>
                        PreviewWindow.ShowFor(b64, mime, this))
                };
                // Started only after the core exists; any exception during bridge attach or the
                // first probe is also reported through InitFailed.
                await _controller.StartAsync();
            }
            catch (Exception ex)
            {
                _options.Write("panel: WebView2 init FAILED: " + ex);
                var handler = InitFailed;
                if (handler != null)
                {
                    try { handler(this, ex); } catch { }
                }
            }
        }

        /// <summary>Apply a language change pushed down from the host.</summary>
        public void SetLanguage(string lang)
        {
            _controller?.SetLanguage(lang);
        }

        /// <summary>Re-run the panel-or-splash decision.</summary>
        public void ReloadPanel()
        {
            _controller?.Reload();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposing cancels in-flight API requests and detaches the WebView2 handlers before
            // the control goes away.
            _controller?.Dispose();
            _controller = null;
            base.OnClosed(e);
        }
    }
}
