using System;

namespace TalmeNex.Raya.Ui
{
    /// <summary>
    /// Wiring the Raya panel host uses to coordinate with the rest of the application.
    /// </summary>
    public sealed class PanelHostOptions
    {
        /// <summary>
        /// Invoked for window.sketchup.captureView(). The host calls the given callback with
        /// (base64, mimeType), or with nulls on failure.
        /// </summary>
        public Action<Action<string, string>> CaptureRequested { get; set; }

        /// <summary>Optional diagnostic logger.</summary>
        public Action<string> Log { get; set; }

        /// <summary>Optional WebView2 user-data folder; a per-user default is used when empty.</summary>
        public string UserDataFolder { get; set; }

        /// <summary>
        /// Sent to the page through setBridgeInfo and used in the panel URL; the default applies
        /// when the host never sets it.
        /// </summary>
        public string HostVersion { get; set; } = "0.0.0";

        /// <summary>The language the panel UI starts in.</summary>
        public string InitialLanguage { get; set; } = "en";

        internal void Write(string message)
        {
            // Logger exceptions are swallowed so diagnostics can never break a bridge or
            // navigation path.
            try { Log?.Invoke(message); } catch { }
        }
    }
}
