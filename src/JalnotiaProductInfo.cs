/*
 * Holds the product's naming and build constants as compile-time strings, and `FullVersion` joins
 * the short name, version and build stage into one display string.
 */
namespace JALNOTIA
{
    internal static class JalnotiaProductInfo
    {
        public const string ProductName = "Opening Management Suite";
        public const string ShortName = "JALNOTIA";
        public const string Version = "0.4.24";
        public const string RevitVersion = "2026";
        public const string BuildStage = "Beta";
        /// <summary>
        /// Shown as "JALNOTIA 0.4.24 - Beta".
        /// </summary>
        public static string FullVersion => ShortName + " " + Version + " - " + BuildStage;
    }
}
