/*
 * Shows a modal dialog saying a newer Raya plugin version exists, in the resolved language, and
 * then acts on the user's answer. Texts fills in the five strings. Show adds any release notes,
 * builds an UpdateWindow, lets the caller restyle it, and blocks on ShowDialog. After that it
 * reads Choice: it opens an https download link, stores the skipped version, or asks RayaUpdate to
 * remind later. Every failure is swallowed, so calling this never throws.
 */
using TalmeNex.Raya.Core;
using System;

namespace TalmeNex.Raya.Ui
{
    // The window is created here (the plugin's UI DLL) because WPF windows
    // resolve DynamicResource from Application.Current.Resources — which in
    // Plugin Manager's own process is Plugin Manager's theme, not the plugin's.
    public static class UpdatePrompt
    {
        /// <summary>
        /// A null info returns at once and shows no window. The outer try/catch also covers the
        /// RayaUpdate calls made after the dialog closes.
        /// </summary>
        public static void Show(UpdateInfo info, string hostSlug, string currentVersion, string language,
                                System.Windows.Window owner = null, Action<System.Windows.Window> configure = null)
        {
            if (info == null) return;
            try
            {
                Texts(RayaLanguage.Resolve(language), info.Version, currentVersion,
                    out string main, out string content, out string btnDownload, out string btnLater, out string btnSkip);
                // The notes follow a blank line. For example, "You have version 1.2." becomes "You
                // have version 1.2.\n\nFixes..." when the notes are "Fixes...".
                if (!string.IsNullOrEmpty(info.ReleaseNotes)) content = content + "\n\n" + info.ReleaseNotes;

                var w = new UpdateWindow(main, content, btnDownload, btnLater, btnSkip);
                if (owner != null) w.Owner = owner;
                // This runs after the window is built but before ShowDialog, so resources it
                // applies are in place when the window first renders. If it throws, the exception
                // is ignored and the dialog still shows.
                if (configure != null)
                {
                    try { configure(w); } catch { }              // e.g. apply Plugin Manager's theme resources
                }
                // This blocks until a button or the close box shuts the window. Choice then holds
                // the button's value, or its default Later if the window was closed another way.
                w.ShowDialog();
                if (w.Choice == UpdateWindow.UpdateChoice.Download)
                {
                    // https only — refuse to hand a weird URI to the shell.
                    if (!string.IsNullOrEmpty(info.DownloadUrl) && info.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        // UseShellExecute makes the OS open the URL with its default handler. A
                        // launch failure is ignored.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(info.DownloadUrl) { UseShellExecute = true }); }
                        catch { }
                    }
                }
                else if (w.Choice == UpdateWindow.UpdateChoice.Skip)
                {
                    // The skipped version is recorded under hostSlug.
                    RayaUpdate.SaveSkipped(hostSlug, info.Version);
                }
                else // Later, or the window was closed with the X
                {
                    RayaUpdate.RemindLater(hostSlug);
                }
            }
            catch { }
        }

        /// <summary>
        /// The language code is matched exactly against "pl", "de", "es" and "it". Any other value,
        /// including null, falls to English. Every branch assigns all five out strings.
        /// </summary>
        static void Texts(string lang, string newVersion, string haveVersion,
                          out string main, out string content, out string btnDownload, out string btnLater, out string btnSkip)
        {
            switch (lang)
            {
                case "pl":
                    main = "Dostępna nowa wersja wtyczki Raya: " + newVersion;
                    content = "Masz wersję " + haveVersion + ".";
                    btnDownload = "Pobierz nową wersję"; btnLater = "Przypomnij później"; btnSkip = "Pomiń tę wersję";
                    break;
                case "de":
                    main = "Eine neue Version des Raya-Plugins ist verfügbar: " + newVersion;
                    content = "Du hast Version " + haveVersion + ".";
                    btnDownload = "Neue Version herunterladen"; btnLater = "Später erinnern"; btnSkip = "Diese Version überspringen";
                    break;
                case "es":
                    main = "Hay una nueva versión del complemento Raya: " + newVersion;
                    content = "Tienes la versión " + haveVersion + ".";
                    btnDownload = "Descargar la nueva versión"; btnLater = "Recordar más tarde"; btnSkip = "Omitir esta versión";
                    break;
                case "it":
                    main = "È disponibile una nuova versione del plugin Raya: " + newVersion;
                    content = "Hai la versione " + haveVersion + ".";
                    btnDownload = "Scarica la nuova versione"; btnLater = "Ricordamelo più tardi"; btnSkip = "Salta questa versione";
                    break;
                default:
                    main = "A new version of the Raya plugin is available: " + newVersion;
                    content = "You have version " + haveVersion + ".";
                    btnDownload = "Download the new version"; btnLater = "Remind me later"; btnSkip = "Skip this version";
                    break;
            }
        }
    }
}
