/*
 * Holds shared names, file extensions, file status strings and base addresses for the plugin. The
 * temp-folder paths are worked out from the system temp path on each read, and every other value
 * is fixed.
 */
using System.IO;

namespace ElviDor.Helpers
{
    public class SeldedexConstant
    {
        public static readonly string SeldedexLogo = "Seldedex_Logo.png";
        public static readonly string SeldedexLogo16 = "Seldedex_Logo16.png";

        public static string TempFolderPath
        {
            get { return Path.GetTempPath(); }
        }

        /// <summary>
        /// These status values are lowercase plain strings, so an ordinal comparison against them
        /// is case-sensitive.
        /// </summary>
        public static class SeldedexFileStatus
        {
            public const string Initial = "initial";
            public const string Inprogress = "inprogress";
            public const string Stopped = "stopped";
            public const string Success = "success";
            public const string Failure = "failure";
        }

        /// <summary>
        /// Every extension includes its leading dot, so each value can be compared directly with
        /// Path.GetExtension results.
        /// </summary>
        public const string NwcExtention = ".nwc";
        public const string ZipExtention = ".zip";
        public const string RevitExtention = ".rvt";
        public const string IfcExtention = ".ifc";
        public const string NwfExtension = ".nwf";
        public const string NwdExtension = ".nwd";

        /// <summary>
        /// Every read gives the same file name inside the system temp folder, so all callers share
        /// one archive path.
        /// </summary>
        public static string AutocadXrefTempZipPath
        {
            get { return Path.Combine(Path.GetTempPath(), "AutocadXref_Temp.zip"); }
        }

        /// <summary>
        /// Fixed value; none of the base-address getters below reads it, and each returns a
        /// constant string.
        /// </summary>
        public static string GetEnvironment => "live";

        public static string GetAdoddleBaseUrl
        {
            get { return @"https://app.platform.example/"; }

        }
        public static string GetCollabBaseUrl
        {
            get { return @"https://dms.platform.example/"; }
        }

        public static string GetDownloadBaseUrl
        {
            get { return @"https://download.platform.example/"; }
        }
    }
}
