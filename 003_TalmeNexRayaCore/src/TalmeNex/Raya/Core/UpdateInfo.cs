namespace TalmeNex.Raya.Core
{
    /// <summary>A host's latest release, as GET /api/updates/{hostSlug} answers it.</summary>
    public sealed class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
