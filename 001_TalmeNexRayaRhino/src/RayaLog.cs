/*
 * Appends timestamped lines to a per-user diagnostic file; the exception overload folds the
 * exception text into a single message and delegates to the string overload.
 */
using System;
using System.IO;

namespace TalmeNex.Raya.Rhino
{
    /// <summary>Diagnostic log at %LOCALAPPDATA%\Raya\rhino-diag.log. Never throws into host.</summary>
    internal static class RayaLog
    {
        private static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Raya", "rhino-diag.log");
            }
        }

        private static readonly object _lock = new object();

        public static void Write(string context, Exception ex)
        {
            Write(context + " EXCEPTION: " + (ex == null ? "<null>" : ex.ToString()));
        }

        public static void Write(string msg)
        {
            try
            {
                string file = FilePath;
                // The folder is created on every write, so logging still works if it was removed
                // between calls.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                lock (_lock)
                {
                    // Once the file exceeds 262144 bytes it is deleted before appending, so the
                    // log restarts instead of growing; a failed size check is ignored and the
                    // append still runs.
                    try { var fi = new FileInfo(file); if (fi.Exists && fi.Length > 262144) { File.Delete(file); } }
                    catch { /* ignore */ }
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
                }
            }
            catch { /* never throw into the host */ }
        }
    }
}
