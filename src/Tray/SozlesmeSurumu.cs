/*
 * Agreement version that setup writes as the acceptance file's first line.
 */
namespace OptikOS.Agent.Tray
{
    internal static class SozlesmeSurumu
    {
        public const string Deger = "2026-10";
    }
}
