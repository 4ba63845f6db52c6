using System.IO;

namespace TalmeNex.Raya.Core
{
    /// <summary>
    /// The stores' small files in <see cref="RayaConfig.DataFolder"/>. Best effort: a file that
    /// can't be read is absent, and a failed write is dropped, so a store never throws into the host.
    /// </summary>
    internal static class RayaFiles
    {
        public static string Read(string name)
        {
            try
            {
                string path = Path.Combine(RayaConfig.DataFolder, name);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch { return null; }
        }

        public static void Write(string name, string text)
        {
            try
            {
                Directory.CreateDirectory(RayaConfig.DataFolder);
                File.WriteAllText(Path.Combine(RayaConfig.DataFolder, name), text ?? string.Empty);
            }
            catch { /* best effort */ }
        }

        public static void Delete(string name)
        {
            try { File.Delete(Path.Combine(RayaConfig.DataFolder, name)); }
            catch { /* best effort */ }
        }
    }
}
