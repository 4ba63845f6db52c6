/*
 * Connects the Raya panel to Rhino. OnLoad hooks dependency resolution and the HTTP user agent;
 * ShowPanel runs a one-time update check, then opens the panel directly when logged in, or after a
 * device-code login otherwise. At most one panel window exists, held in a static field cleared on
 * close. Language comes from a stored choice or falls back to the host UI language, and
 * SetLanguage saves a new choice and pushes it to an open window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;
using TalmeNex.Raya.Core;
using TalmeNex.Raya.Core.Auth;
using TalmeNex.Raya.Ui;
using Rhino;
using Rhino.PlugIns;

namespace TalmeNex.Raya.Rhino
{
    public sealed class RayaPlugIn : PlugIn
    {
        private static RayaPlugIn _instance;
        private static RayaPanelWindow _window;
        private static bool _updateChecked;

        public RayaPlugIn()
        {
            _instance = this;
        }

        public static RayaPlugIn Instance { get { return _instance; } }

        /// <summary>Language resolution order: 1. the stored choice -> 2. the Rhino host UI language.</summary>
        internal static string CurrentLanguage
        {
            get { return LanguageStore.Load() ?? HostLanguage; }
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                // Registered first, so later assembly loads the runtime cannot satisfy fall back
                // to this plug-in's folder.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPlugInFolder;
                RayaHttp.SetUserAgent("Raya-Rhino/" + RayaVersion.Value);
                RayaLog.Write("plug-in loaded, version " + RayaVersion.Value
                    + ", rhino " + (RhinoApp.Version != null ? RhinoApp.Version.ToString() : "")
                    + ", lang " + CurrentLanguage);
                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                RayaLog.Write("OnLoad failed", ex);
                errorMessage = "Raya failed to load: " + ex.Message;
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        /// <summary>Loads dependency DLLs from the plug-in folder; resource assemblies are skipped.</summary>
        private static Assembly ResolveFromPlugInFolder(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                // Satellite resource lookups return null so the runtime falls back to neutral
                // resources instead of probing for a DLL of that name.
                if (name.EndsWith(".resources", StringComparison.Ordinal)) { return null; }
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string candidate = Path.Combine(dir, name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch { return null; }
        }

        internal void ShowPanel()
        {
            CheckForUpdates();
            if (DeviceCodeAuth.IsLoggedIn)
            {
                DeviceCodeAuth.RefreshIfNeededAsync(CancellationToken.None); // fire-and-forget, best effort
                OpenWindow();
                return;
            }
            // The dispatcher of the calling thread is captured here so the login continuation can
            // return to it.
            LoginThenOpen(Dispatcher.CurrentDispatcher);
        }

        /// <summary>
        /// async void: LoginAsync failures are caught and turned into a message, since nothing
        /// awaits this method.
        /// </summary>
        private async void LoginThenOpen(Dispatcher dispatcher)
        {
            bool ok = false;
            string error = null;
            string device = "Rhino on " + SafeMachineName();
            try { ok = await DeviceCodeAuth.LoginAsync(device, CancellationToken.None); }
            catch (Exception ex) { error = ex.Message; }
            RayaLog.Write("login ok=" + ok + (error != null ? " err=" + error : ""));

            Action next = () =>
            {
                if (ok) { OpenWindow(); }
                else { RhinoApp.WriteLine("Raya: " + (error ?? "login was not completed.")); }
            };

            // After the await the code may run on another thread, so the window-opening action is
            // posted to the captured dispatcher when needed.
            if (dispatcher.CheckAccess()) { next(); }
            else { dispatcher.BeginInvoke(next); }
        }

        private static void OpenWindow()
        {
            // An existing window is reused, brought to front and its panel reloaded, instead of
            // opening a second one.
            if (_window != null)
            {
                _window.Activate();
                _window.ReloadPanel();
                return;
            }

            var options = new PanelHostOptions
            {
                HostVersion = RayaVersion.Value,
                InitialLanguage = CurrentLanguage,
                CaptureRequested = RhinoCapture.Capture,
                Log = RayaLog.Write
            };

            _window = new RayaPanelWindow(options);
            // Clearing the field on close lets the next OpenWindow call build a fresh window.
            _window.Closed += (s, e) => { _window = null; };
            _window.LogoutRequested += (s, e) => { if (_window != null) { _window.Close(); } };
            _window.InitFailed += (s, ex) => RhinoApp.WriteLine(
                "Raya: the panel could not start (WebView2 Runtime missing?). Details in %LOCALAPPDATA%\\Raya\\rhino-diag.log");

            // Owner-parent the window to the main Rhino window.
            try { new WindowInteropHelper(_window).Owner = RhinoApp.MainWindowHandle(); }
            catch (Exception ex) { RayaLog.Write("window parenting failed", ex); }
            _window.Show();
        }

        internal static void SetLanguage(string code)
        {
            string lang = RayaLanguage.Resolve(code);
            LanguageStore.Save(lang);
            // An open window switches at once; otherwise the saved value is picked up as
            // InitialLanguage when a window is next created.
            if (_window != null) { _window.SetLanguage(lang); }
            RayaLog.Write("lang set " + lang);
        }

        private static void CheckForUpdates()
        {
            if (_updateChecked) { return; }
            // The flag is set before the asynchronous check starts, so only the first ShowPanel
            // call per session checks, even if that check fails.
            _updateChecked = true;
            var dispatcher = Dispatcher.CurrentDispatcher;
            RayaUpdate.CheckAsync(RayaVersion.HostSlug, RayaVersion.Value, CancellationToken.None).ContinueWith(t =>
            {
                UpdateInfo info = null;
                // t.Result rethrows when the task faulted or was cancelled; that case is treated
                // like no update.
                try { info = t.Result; } catch { /* best effort */ }
                if (info == null) { return; }
                // The prompt is posted back to the dispatcher captured before the check and gets
                // whichever window is open at that moment, possibly null.
                dispatcher.BeginInvoke((Action)(() => UpdatePrompt.Show(
                    info, RayaVersion.HostSlug, RayaVersion.Value, CurrentLanguage, _window)));
            }, TaskScheduler.Default);
        }

        private static string SafeMachineName()
        {
            try { return Environment.MachineName; }
            catch { return "Unknown"; }
        }

        internal static readonly string HostLanguage = RayaLanguage.Resolve(
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
    }
}
