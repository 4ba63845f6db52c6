/*
 * Version and host identifier sent in the user agent and update checks.
 */
namespace TalmeNex.Raya.Rhino
{
    internal static class RayaVersion
    {
        public const string Value = "1.0.1";
        public const string HostSlug = "rhino";
    }
}
