/*
 * Starts a program from a Windows service so that it shows on the desktop of the user at the
 * console. LaunchChildProcess first tries LaunchInConsoleSession, which takes the active console
 * session's id, gets that session's user token and creates the process with that token on the
 * interactive desktop. When the native libraries or entry points can't be found, it falls back to
 * Process.Start. Failures inside the native path are logged with their Win32 error code and end
 * the call. Any exception, including one from the fallback, is logged and never reaches the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace com.obrefen.mivatia.beautywall.core {
    /// <summary>
    /// Starts a program from the service on the desktop of the user at the console, since a
    /// service's own session has no screen.
    /// </summary>
    public static class CreateProcessAsUserWrapper {

        /// <summary>
        /// Launches appPath in the console user's session; cmdLine is the whole command line, its
        /// first word standing for the program. Where the session API isn't there (Mono on Linux) the
        /// program is started with Process.Start. A failure is logged, not thrown.
        /// </summary>
        public static void LaunchChildProcess(String appPath, String cmdLine) {
            try {
                try {
                    LaunchInConsoleSession(appPath, cmdLine);
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) {
                    // Here cmdLine is passed whole as the argument string, so its first word
                    // reaches the program as its first argument.
                    Process.Start(appPath, cmdLine);
                }
            }
            catch (Exception e) {
                Log.Error("Unable to start " + appPath);
                Log.Error(e);
            }
        }

        private static void LaunchInConsoleSession(String appPath, String cmdLine) {
            // When no session is attached to the console, this id names no session and the token
            // query below fails and is logged.
            uint sessionId = WTSGetActiveConsoleSessionId();
            IntPtr userToken;
            // This also fails when no user is logged on in that session or the process lacks the
            // right to query tokens; the launch is then skipped.
            if (!WTSQueryUserToken(sessionId, out userToken)) {
                // The error code is only kept because the import sets SetLastError = true.
                Log.Error("WTSQueryUserToken failed for session " + sessionId + ": error " + Marshal.GetLastWin32Error());
                return;
            }
            try {
                STARTUPINFO startupInfo = new STARTUPINFO();
                // The API reads the structure's size from cb, so it must be set before the call.
                startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // The interactive window station and its default desktop, where the logged-on user
                // sees windows.
                startupInfo.lpDesktop = "winsta0\\default";
                PROCESS_INFORMATION processInfo;
                // Null attributes, no inherited handles and no creation flags; a null environment
                // gives the child the calling process's environment, and the working directory is
                // the program's own folder.
                if (!CreateProcessAsUser(userToken, appPath, cmdLine, IntPtr.Zero, IntPtr.Zero, false, 0,
                        IntPtr.Zero, Path.GetDirectoryName(appPath), ref startupInfo, out processInfo)) {
                    Log.Error("CreateProcessAsUser failed for " + appPath + ": error " + Marshal.GetLastWin32Error());
                    return;
                }
                // Both handles are closed at once: the child keeps running, and the service
                // neither waits for it nor tracks it.
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
            finally {
                // Runs on both the success path and the failed-create return, so the token handle
                // is always released.
                CloseHandle(userToken);
            }
        }

        /// <summary>
        /// Field order and sizes must match the native layout the Unicode call expects; fields left
        /// unset stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO {
            public int cb;
            public String lpReserved;
            public String lpDesktop;
            public String lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Filled in by CreateProcessAsUser on success.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, String lpApplicationName, String lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, String lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
