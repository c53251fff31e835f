/*
 * Writes log lines to a file in the main folder. Each level method hands its text to Write, which
 * prefixes the local time and level. Under a shared lock it appends the line to a file whose path
 * is read from the settings on every write.
 */
using System;
using System.IO;

namespace com.obrefen.mivatia.beautywall.core {
    /// <summary>
    /// Appends each line, with its time and level, to &lt;LogEventLogName&gt;.log in the main folder.
    /// </summary>
    public static class Log {
        private static readonly Object fileLock = new Object();

        public static void Info(String message) {
            Write("INFO", message);
        }

        public static void Debug(String message) {
            Write("DEBUG", message);
        }

        public static void Error(String message) {
            Write("ERROR", message);
        }

        public static void Error(Exception e) {
            Write("ERROR", e.ToString());
        }

        private static void Write(String level, String message) {
            String line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine;
            // The lock keeps appends from the service's threads in this process from interleaving;
            // a missing main folder makes the append throw to the caller.
            lock (fileLock) {
                File.AppendAllText(Standard.MainFolderPath + Standard.LogEventLogName + ".log", line);
            }
        }
    }
}
