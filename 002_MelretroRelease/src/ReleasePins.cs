/*
 * Holds build constants: an expected SHA-256 hex digest and a version label.
 */
namespace Melretro.Release
{
    internal static class ReleasePins
    {
        internal const string PayloadSha256 = "6b8ebce98d34aad80ab8b12dc16c47c019262c8670ef2d2b5452c0ca19145db6";
    }

    internal static class OnlineLayout
    {
        internal const string Version = "1.1.0-preview.2";
    }
}
