namespace TalmeNex.Raya.Core
{
    /// <summary>The panel language the user chose, kept across sessions.</summary>
    public static class LanguageStore
    {
        private const string FileName = "language.txt";

        /// <summary>The stored choice, or null when there is none, so the caller falls back.</summary>
        public static string Load()
        {
            string code = RayaFiles.Read(FileName)?.Trim();
            return string.IsNullOrEmpty(code) ? null : code;
        }

        public static void Save(string code) => RayaFiles.Write(FileName, code);
    }
}
