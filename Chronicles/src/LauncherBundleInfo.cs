/*
 * Holds constants for a launcher bundle's version number and its SHA-256 digest in hex.
 */
namespace Chronicles
{
    public static class LauncherBundleInfo
    {
        public const int Version = 2026092101;
        public const string Sha256 =
            "88bab1487898408a135f5f6abb09cc41ba8f8384bc37a167a84f70b8e4bca8ee";
    }
}
