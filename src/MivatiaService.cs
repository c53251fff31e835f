/*
 * Runs as a Windows service that keeps a display app and a separate updater service current and
 * keeps the app running. OnStart starts a thread that waits for updates, three timers and a first
 * app restart. One timer swaps in a new app version when its update time has passed. Another
 * restarts the app when it is missing. The third replaces the updater service's files. The static
 * updateFlag and amountOfRetries are shared by the update and watchdog handlers. WriteToScreen
 * reports progress by launching a separate screen process with a numeric code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using com.obrefen.mivatia.beautywall.core;
using com.obrefen.mivatia.beautywall.core.Model;

namespace com.obrefen.mivatia.beautywall.service {
    /// <summary>
    /// The timer handlers run on thread-pool threads, so the static fields below are read and
    /// written from more than one thread.
    /// </summary>
    public class MivatiaService : ServiceBase {

        public MivatiaService() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Fires UpdateEvent, which checks whether a new app version is due.
        /// </summary>
        private System.Timers.Timer updateTimer;
        /// <summary>
        /// Fires UnityCheckEvent, the watchdog that restarts the app when its process is gone.
        /// </summary>
        private System.Timers.Timer unityRunningTimer;
        /// <summary>
        /// Fires UUSUpdaterEvent, which checks for a newer version of the updater service.
        /// </summary>
        private System.Timers.Timer unityUpdaterServiceUpdaterTimer;
        /// <summary>
        /// True while UpdateRunningApp is replacing the app. A second update call returns at once,
        /// and the watchdog resets its retry count instead of restarting the app it just killed.
        /// </summary>
        private static bool updateFlag = false;
        /// <summary>
        /// Restarts made by the watchdog since the last reset. It is set back to 0 only at the end
        /// of an update or on a watchdog tick during one.
        /// </summary>
        private static int amountOfRetries = 0;

        protected override void OnStart(string[] args) {
            Log.Info("------------------------------------------------------------");
            Log.Info(Standard.LogEventLogName + " started.");

            // WaitForUpdates runs on its own thread, alongside the timers, for as long as it runs.
            Thread waitForUpdatesThread = new Thread(DBWUpdater.WaitForUpdates);
            waitForUpdatesThread.Start();

            ////Appversion.txt timer
            updateTimer = new System.Timers.Timer();
            updateTimer.Elapsed += new ElapsedEventHandler(UpdateEvent);
            // Timer intervals are in milliseconds and the settings are in seconds, so a setting of
            // 1800 gives 1,800,000 ms.
            updateTimer.Interval = Standard.FrequencyAppVersionUpdateCheck * 1000; //10800000 = 3 hours, 1800000 = 30 min
            updateTimer.Start();

            //Application running check
            unityRunningTimer = new System.Timers.Timer();
            unityRunningTimer.Elapsed += new ElapsedEventHandler(UnityCheckEvent);
            unityRunningTimer.Interval = Standard.FrequencyAppRunningCheck * 1000;
            unityRunningTimer.Start();

            //Service Updater Version Timer
            unityUpdaterServiceUpdaterTimer = new System.Timers.Timer();
            unityUpdaterServiceUpdaterTimer.Elapsed += new ElapsedEventHandler(UUSUpdaterEvent);
            unityUpdaterServiceUpdaterTimer.Interval = Standard.FrequencyServiceVersionUpdateCheck * 1000;
            unityUpdaterServiceUpdaterTimer.Start();

            // Starts the app once at service start, so it need not wait for the first watchdog
            // tick.
            Thread t = new Thread(DBWUpdater.RestartUnityApp);
            t.Start();

        }

        /// <summary>
        /// The timer is stopped while this runs and started again at the end, so a slow update
        /// never overlaps itself; the finally block starts it again even when this throws.
        /// </summary>
        public void UUSUpdaterEvent(Object source, ElapsedEventArgs e) {
            this.unityUpdaterServiceUpdaterTimer.Stop();

            try {
                // Compares the updater service's own info file with the shared update-at file in
                // the main folder.
                String pathToInfoFile = Standard.MainFolderPath + Standard.UpdateServiceFolder + "\\" + Standard.InfoFilename;
                String pathToUpdateInfo = Standard.MainFolderPath + Standard.UpdateAtFilename;
                UpdateInfo info = DBWUpdater.CompareUUSUVersions(pathToUpdateInfo, pathToInfoFile);
                // A null result or an empty UpdateFolder means there is nothing to install. Both
                // are logged the same way. Only a result marked newer triggers the update.
                if (info != null && !info.UpdateFolder.Equals("")) {
                    if (info.IsNewer) {
                        UpdateUUSUService(info);
                    }
                }
                else {
                    Log.Debug("The file doesn't exist");
                }
            }
            finally {
                this.unityUpdaterServiceUpdaterTimer.Start();
            }

        }

        /// <summary>
        /// Watchdog tick. If the progress display process is running, the check is skipped. If the
        /// app process is missing, it is restarted on a new thread until amountOfRetries reaches
        /// MaxNumberOfCrashRetries. After that, each tick shows the error screen. For example, with
        /// a limit of 3, the first three ticks with no app restart it at counts 0, 1 and 2, and
        /// later ticks show the error. This timer is not stopped while the handler runs.
        /// </summary>
        public void UnityCheckEvent(Object source, ElapsedEventArgs e) {
            if (updateFlag) {
                amountOfRetries = 0;
            }
            else {
                //Check Screen app is running
                if (Process.GetProcessesByName(Standard.ProcessProgressDisplay).Length > 0) {
                    return;
                }

                //Check Unity is running
                Process[] runningProcesses = Process.GetProcessesByName(Standard.ProcessUnity);

                // This loop only logs the names found. An exception while reading a name is logged
                // and the loop goes on.
                foreach (Process p in runningProcesses)
                {
                    try
                    {
                        Log.Debug("P:" + p.ProcessName);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("excep: " + ex.Message);
                    }
                }

                if (runningProcesses.Length > 0) {
                    Log.Debug("All is good, no worries");
                }
                else {
                    Log.Debug("Oh no!! It's the end of the world!! The app isn't running!!");
                    // The count stays at the limit until an update resets it, so the error screen
                    // repeats on every tick until then.
                    if (amountOfRetries >= Standard.MaxNumberOfCrashRetries) {
                        Log.Debug("This has gone too far, time to change this!");
                        WriteToScreen(-1);
                        Thread.Sleep(500);
                        WriteToScreen(-1);
                    }
                    else {
                        Log.Debug("Ok let's try this again, it's not like I have already tried " + amountOfRetries + " times!");
                        Thread t = new Thread(DBWUpdater.RestartUnityApp);
                        t.Start();
                        // The count goes up when the restart thread starts, before anyone knows
                        // whether the restart worked.
                        amountOfRetries += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Stops its timer for the whole run and restarts it in finally. Any exception from
        /// comparing versions or updating is logged and swallowed.
        /// </summary>
        public void UpdateEvent(Object source, ElapsedEventArgs e) {
            try
            {
                updateTimer.Stop();

                String pathToInfoFile = Standard.MainFolderPath + Standard.CurrentFolder + "\\data\\" + Standard.InfoFilename;
                String pathToUpdateInfo = Standard.MainFolderPath + Standard.UpdateAtFilename;
                UpdateInfo info = DBWUpdater.CompareVersions(pathToUpdateInfo, pathToInfoFile);

                // Local time is converted to Unix seconds to compare it with the epoch stored in
                // the update info.
                long unixTimestamp = DateHelper.ToUnixTime(DateTime.Now);

                // Updates only once the time is strictly past the epoch. With an epoch of 1000, a
                // tick at 1000 waits and a tick at 1001 updates.
                if (unixTimestamp > info.UpdateAtEpoch)
                {
                    UpdateRunningApp(info);
                }
            }
            catch (Exception ex) {
                Log.Debug(ex.Message);
            }
            finally
            {
                updateTimer.Start();
            }
        }

        /// <summary>
        /// Stops the updater service, replaces its folder with the new one from the update folder,
        /// and then starts it again. A failure to stop is only logged. Both WaitForStatus calls
        /// block with no timeout.
        /// </summary>
        private static void UpdateUUSUService(UpdateInfo newInfo) {
            Log.Info("------------------------------------------------------");
            Log.Info("  Updating the Unity Updater Service Updater Service");
            Log.Info("------------------------------------------------------");

            //Stop service
            ServiceController sc = new ServiceController(Standard.ProcessUpdateServiceUpdater);
            Log.Debug("Stopping service");
            try {
                if (sc.Status == ServiceControllerStatus.Running)
                    sc.Stop();
            }
            catch (Exception e) {
                Log.Debug(e.Message);
            }
            Log.Debug("Waiting for complete stop");
            sc.WaitForStatus(ServiceControllerStatus.Stopped);
            Thread.Sleep(5000);

            //Update changes
            Log.Debug("Update folder location: " + newInfo.UpdateFolder);
            String currentLoc = Standard.MainFolderPath + Standard.UpdateServiceFolder;
            // The new files sit in a subfolder with the same name as the service folder, inside
            // the update folder.
            String newSourceFolder = Standard.MainFolderPath + newInfo.UpdateFolder + "\\" + Standard.UpdateServiceFolder;
            try {
                //Clear current Service File
                DBWUpdater.EmptyFolder(currentLoc);

                //Move new files to Service
                Log.Debug("Moving updated UUSU files : " + newSourceFolder + " to current " + currentLoc);
                DBWUpdater.DirectoryCopy(newSourceFolder, currentLoc, true);

                //Clean up update
                Directory.Delete(newSourceFolder, true);
                // The update folder itself is removed only once it has no subfolders left. Another
                // part of the same update, such as the app subfolder, stays for its own handler.
                if (Directory.GetDirectories(Standard.MainFolderPath + newInfo.UpdateFolder).Length == 0)
                    Directory.Delete(Standard.MainFolderPath + newInfo.UpdateFolder, true);
            }
            catch (Exception e) {
                Log.Error(e);
            }
            finally {
                // This only logs when the service folder is gone. Nothing is restored here.
                if (!Directory.Exists(currentLoc)) {
                    Log.Error("Update failed and left no UnityUpdateService folder!");
                    try {
                        Log.Debug("Oh oh we seem to have a little problem...");
                    }
                    catch (Exception e) {
                        Log.Error("Unable to restore UnityUpdateService! Service is broken!");
                        Log.Error(e);
                    }
                }
            }

            //Start service
            Log.Debug("Starting Service");
            // Runs after both success and failure of the file swap.
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Replaces the app in order: kill it, copy current to a timestamped archive, empty
        /// current, then copy in the new app. If that copy throws, the archived copy is put back
        /// and a reverted screen is shown. If the current folder or its exe is missing at the end,
        /// the finally block restores the newest archive.
        /// </summary>
        private static void UpdateRunningApp(UpdateInfo newInfo) {
            //Check to see if we are already updating
            if (updateFlag) return;
            updateFlag = true;

            Log.Info("New version has been found, updating application.");

            //Kill the app if it's running
            Log.Debug("Killing any running apps");
            WriteToScreen(1);
            // The app must be stopped before its folder is emptied, because running files could
            // not be removed.
            foreach (Process process in Process.GetProcessesByName(Standard.ProcessUnity)) {
                process.Kill();
            }

            //Define paths
            String currentFolder = Standard.MainFolderPath + Standard.CurrentFolder;
            String archiveFolder = Standard.MainFolderPath + Standard.ArchiveFolder;
            // These yyyyMMddHHmmss names sort in time order both as text and as numbers. The
            // restore below and the archive cleanup both rely on that.
            String archiveSubFolder = DateTime.Now.ToString("yyyyMMddHHmmss");
            String archivedCurrentFolder = archiveFolder + "\\" + archiveSubFolder;
            String newSourceFolder = Standard.MainFolderPath + newInfo.UpdateFolder + "\\app";

            // The exe's presence is the test, in finally, of whether current holds a usable app.
            String currentExeFilePath = currentFolder + "\\" + Standard.ProcessUnity + ".exe";
            try {
                Log.Debug("Moving current : " + currentFolder + " to " + archivedCurrentFolder);
                WriteToScreen(5);
                // Copies rather than moves, so a full copy of the old app exists before current is
                // emptied.
                DBWUpdater.DirectoryCopy(currentFolder, archivedCurrentFolder, true);
                DBWUpdater.EmptyFolder(currentFolder);

                Log.Debug("Moving update : " + newSourceFolder + " to current " + currentFolder);
                WriteToScreen(6);
                try {
                    DBWUpdater.DirectoryCopy(newSourceFolder, currentFolder, true);
                }
                catch (Exception e) {
                    // Rolls back: the partly copied folder is emptied and recreated, the archived
                    // copy is copied back, and that archive is then deleted because current now
                    // holds it.
                    Log.Debug(e.Message);
                    DBWUpdater.EmptyFolder(currentFolder);
                    Directory.CreateDirectory(currentFolder);
                    DBWUpdater.DirectoryCopy(archivedCurrentFolder, currentFolder, true);
                    Directory.Delete(archivedCurrentFolder, true);
                    WriteToScreen(12);
                }
                WriteToScreen(7);

                // The update source is deleted after a rollback too, so the same failed update is
                // not picked up again from these files.
                Directory.Delete(newSourceFolder, true);
                if (Directory.GetDirectories(Standard.MainFolderPath + newInfo.UpdateFolder).Length == 0)
                    Directory.Delete(Standard.MainFolderPath + newInfo.UpdateFolder, true);
            }
            catch (Exception e) {
                Log.Error(e);
            }
            finally {
                if (!Directory.Exists(currentFolder) || !File.Exists(currentExeFilePath)) {
                    WriteToScreen(8);
                    Log.Error("Update failed and left no current folder!");
                    try {

                        // The single-argument Directory.Delete calls below only succeed on an
                        // empty folder, and Directory.Move needs the target not to exist. The
                        // folder is emptied first for that reason.
                        DBWUpdater.EmptyFolder(currentFolder);

                        //Take the last archived version and put it in current
                        List<String> archivedVersions = new List<String>();
                        List<String> versionNumbers = new List<String>();
                        archivedVersions.AddRange(Directory.GetDirectories(Standard.MainFolderPath + Standard.ArchiveFolder));
                        // With one archive, it is moved into place without comparing versions.
                        if (archivedVersions.Count == 1) {
                            if (Directory.Exists(currentFolder)) Directory.Delete(currentFolder);
                            Directory.Move(archivedVersions[0], currentFolder);
                        }
                        else if (archivedVersions.Count > 1) {
                            //Remove working version
                            for (int i = 0; i < archivedVersions.Count; i++) {
                                // The working version is a folder under archive, as below.
                                if (archivedVersions[i].Equals(Standard.MainFolderPath + Standard.ArchiveFolder + Standard.WorkingVersion)) {
                                    // After RemoveAt, i-- keeps the loop on the element that moved
                                    // into slot i. versionNumbers gets an entry only for kept
                                    // folders, so it stays parallel to archivedVersions.
                                    archivedVersions.RemoveAt(i);
                                    i--;
                                }
                                else {
                                    // The version number is the folder name, its yyyyMMddHHmmss
                                    // time, year included.
                                    int index = archivedVersions[i].LastIndexOf(Path.DirectorySeparatorChar) + 1;
                                    // A path ending in a separator has no name after it, so index
                                    // equals the length, and the path is dropped.
                                    if (index < archivedVersions[i].Length)
                                        versionNumbers.Add(archivedVersions[i].Substring(index));
                                    else
                                    {
                                        Log.Debug("The string is a strange format: "+ archivedVersions[i]+ " Line 334");
                                        archivedVersions.RemoveAt(i);
                                        i--;
                                    }
                                    
                                }
                            }

                            String[] fileNames = archivedVersions.ToArray();
                            if (fileNames.Length > 0) {
                                long highestVersion = 0, version = 0; int highestVersionIndex = -1;
                                // Picks the largest name that parses as a number. Names that do
                                // not parse are skipped. For example, names 100, abc and 250
                                // select 250. If none parses above 0, highestVersionIndex stays -1
                                // and the working version folder is used instead.
                                for (int i = 0; i < fileNames.Length; i++) {
                                    try
                                    {
                                        version = Convert.ToInt64(versionNumbers[i]);
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }
                                    if (version > highestVersion)
                                    {
                                        highestVersion = version;
                                        highestVersionIndex = i;
                                    }
                                }
                                if (Directory.Exists(currentFolder)) Directory.Delete(currentFolder);
                                if (highestVersionIndex == -1)
                                    Directory.Move(Standard.MainFolderPath + Standard.ArchiveFolder + Standard.WorkingVersion, currentFolder);
                                else
                                    Directory.Move(fileNames[highestVersionIndex], currentFolder);
                            }
                        }
                    }
                    catch (Exception e) {
                        // Reached when restoring itself throws, for example when no archive is
                        // left to move.
                        WriteToScreen(9);
                        Log.Error("Unable to restore current! App is broken!");
                        Log.Error(e);
                    }
                }
            }
            // Runs after both success and rollback; a failed cleanup is logged and the counter and
            // flag are still reset, so later updates run.
            try {
                CleanUpArchiveAndTemp();
            }
            catch (Exception e) {
                Log.Error(e);
            }
            amountOfRetries = 0;
            updateFlag = false;
            WriteToScreen(0);
        }

        /// <summary>
        /// Trims the archive to the VersionBacklog newest timestamped folders, sorting by name and
        /// deleting from the front. The working version folder is taken out of the list first, so
        /// it is never counted or deleted. With a backlog of 3 and five archives, the two oldest
        /// are deleted. An error here propagates to the caller.
        /// </summary>
        private static void CleanUpArchiveAndTemp()
        {
            Log.Debug("--------------------------------------");
            Log.Debug("Clean up the archive and temp folder--");
            Log.Debug("--------------------------------------");

            int versionBacklog = Standard.VersionBacklog;
            List<String> filesAndFolders = new List<string>();
            filesAndFolders.AddRange(Directory.GetDirectories(Standard.MainFolderPath + Standard.ArchiveFolder));
            for (int i = 0; i < filesAndFolders.Count; i++)
            {
                if (filesAndFolders[i].Equals(Standard.MainFolderPath + Standard.ArchiveFolder + Standard.WorkingVersion))
                    filesAndFolders.Remove(filesAndFolders[i]);
            }
            filesAndFolders.Sort();
            while (filesAndFolders.Count > versionBacklog)
            {
                Directory.Delete(filesAndFolders[0], true);
                filesAndFolders.RemoveAt(0);
            }

            // The temp files are trimmed on their own to the same backlog; failures are only logged.
            filesAndFolders.Clear();
            // Temp files are sorted by full path, and the first ones are deleted until
            // VersionBacklog remain. A failed delete is still dropped from the list, so the loop
            // ends.
            filesAndFolders.AddRange(Directory.GetFiles(Standard.MainFolderPath + Standard.TempFolder));
            filesAndFolders.Sort();
            while (filesAndFolders.Count > versionBacklog)
            {
                try
                {
                    File.Delete(filesAndFolders[0]);
                }
                catch (Exception e)
                {
                    Log.Error(e.Message);
                }
                filesAndFolders.RemoveAt(0);
            }
        }

        /// <summary>
        /// Takes an Object so it can be passed to a parameterized thread. The screen code goes
        /// after a fixed first argument, "nothing".
        /// </summary>
        private static void StartUpdateScreenApp(Object screen) {
            String exePath = Standard.MainFolderPath + Standard.ServiceFolder + "\\" + Standard.ProcessUpdateScreen + ".exe";
            Log.Debug("Running " + exePath + " args: " + screen);
            CreateProcessAsUserWrapper.LaunchChildProcess(exePath, "nothing " + screen);
        }

        /*
        *      -1 : Error
        *       1 : Update about to start
        *    5,6,7 : Update steps
        *       8 : Update failure
        *       9 : App Defunct
        *      10 : Unextracted file
        *      12 : Reverted Update
        */
        private static void WriteToScreen(int screen) {
            // Each request launches on its own thread, so the caller does not wait for the launch.
            Thread t = new Thread(StartUpdateScreenApp);
            t.Start(screen);
        }


        /// <summary>
        /// Only logs. The timers and threads started in OnStart are not touched here.
        /// </summary>
        protected override void OnStop() {
            Log.Info(Standard.LogEventLogName + " stopped.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent() {
            this.ServiceName = "Mivatia Beauty Wall Updater";
        }
    }
}
