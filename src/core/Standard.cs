/*
 * Exposes the service's settings as static properties. Each property calls Get with no argument,
 * so CallerMemberName fills in the property's own name as the appSettings key. No value is cached,
 * so a change becomes visible once ConfigurationManager.RefreshSection has run.
 */
using System;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace com.obrefen.mivatia.beautywall.core {
    /// <summary>
    /// The service's settings: the appSettings of App.config under the property's name, read on each
    /// use. Frequencies are in seconds.
    /// </summary>
    public static class Standard {
        public static String LogEventLogName { get { return Get(); } }
        public static String MainFolderPath { get { return Get(); } }
        public static String CurrentFolder { get { return Get(); } }
        public static String ArchiveFolder { get { return Get(); } }
        public static String TempFolder { get { return Get(); } }
        public static String ServiceFolder { get { return Get(); } }
        public static String UpdateServiceFolder { get { return Get(); } }
        public static String InfoFilename { get { return Get(); } }
        public static String UpdateAtFilename { get { return Get(); } }
        public static String WorkingVersion { get { return Get(); } }
        public static String ProcessUnity { get { return Get(); } }
        public static String ProcessProgressDisplay { get { return Get(); } }
        public static String ProcessUpdateScreen { get { return Get(); } }
        public static String ProcessUpdateServiceUpdater { get { return Get(); } }
        /// <summary>
        /// Convert.ToInt32 turns a missing key's null into 0, while text that is not a number
        /// throws FormatException at the point of use.
        /// </summary>
        public static int FrequencyAppVersionUpdateCheck { get { return Convert.ToInt32(Get()); } }
        public static int FrequencyAppRunningCheck { get { return Convert.ToInt32(Get()); } }
        public static int FrequencyServiceVersionUpdateCheck { get { return Convert.ToInt32(Get()); } }
        public static int MaxNumberOfCrashRetries { get { return Convert.ToInt32(Get()); } }
        public static int VersionBacklog { get { return Convert.ToInt32(Get()); } }

        /// <summary>
        /// A missing key gives null, which the string properties return unchanged.
        /// </summary>
        private static String Get([CallerMemberName] String name = null) {
            return ConfigurationManager.AppSettings[name];
        }
    }
}
