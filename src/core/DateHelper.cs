using System;

namespace com.obrefen.mivatia.beautywall.core {
    public static class DateHelper {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC of the given local time.
        /// </summary>
        public static long ToUnixTime(DateTime time) {
            return (long)(time.ToUniversalTime() - epoch).TotalSeconds;
        }
    }
}
