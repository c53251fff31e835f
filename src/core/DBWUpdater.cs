using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using com.obrefen.mivatia.beautywall.core.Model;

namespace com.obrefen.mivatia.beautywall.core {
    /// <summary>
    /// The file and process work of the updates: unpacking packages, reading the UpdateAt and info
    /// files, copying folders and launching the display app.
    /// </summary>
    public static class DBWUpdater {
        private static FileSystemWatcher packageWatcher;

        /// <summary>
        /// Watches temp\ for update packages and unpacks each one that arrives over the main folder.
        /// The watcher raises its events on pool threads, so waiting keeps no thread of its own and
        /// the service process ends when the service stops. Packages stay in temp\ for the cleanup.
        /// </summary>
        public static void WaitForUpdates() {
            try {
                packageWatcher = new FileSystemWatcher(Standard.MainFolderPath + Standard.TempFolder, "*.zip");
                packageWatcher.Created += (sender, e) => UnpackUpdate(e.FullPath);
                packageWatcher.EnableRaisingEvents = true;
                Log.Debug("Waiting for updates in " + packageWatcher.Path);
            }
            catch (Exception e) {
                Log.Error(e);
            }
        }

        private static void UnpackUpdate(String package) {
            Log.Info("Unpacking update " + package);
            try {
                using (ZipArchive archive = ZipFile.OpenRead(package)) {
                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        String target = Path.Combine(Standard.MainFolderPath, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (entry.Name.Length > 0)
                            entry.ExtractToFile(target, true);
                    }
                }
            }
            catch (Exception e) {
                Log.Error("Unable to unpack " + package);
                Log.Error(e);
            }
        }

        /// <summary>
        /// The app update that the UpdateAt file names, or null when a file is missing or the app
        /// version it brings is not newer than the info file's.
        /// </summary>
        public static UpdateInfo CompareVersions(String pathToUpdateInfo, String pathToInfoFile) {
            UpdateInfo info = ReadUpdateInfo(pathToUpdateInfo, 2, pathToInfoFile);
            return info != null && info.IsNewer ? info : null;
        }

        /// <summary>
        /// The update that the UpdateAt file names, IsNewer when the updater-service version it
        /// brings is newer than the info file's; null when a file is missing.
        /// </summary>
        public static UpdateInfo CompareUUSUVersions(String pathToUpdateInfo, String pathToInfoFile) {
            return ReadUpdateInfo(pathToUpdateInfo, 3, pathToInfoFile);
        }

        // The UpdateAt file's lines: the update folder, the Unix time after which the app update may
        // run, the app version and the updater-service version it brings.
        private static UpdateInfo ReadUpdateInfo(String pathToUpdateInfo, int versionLine, String pathToInfoFile) {
            if (!File.Exists(pathToUpdateInfo) || !File.Exists(pathToInfoFile))
                return null;
            String[] lines = File.ReadAllLines(pathToUpdateInfo);
            UpdateInfo info = new UpdateInfo();
            info.UpdateFolder = lines[0].Trim();
            info.UpdateAtEpoch = Convert.ToInt64(lines[1].Trim());
            info.IsNewer = new Version(lines[versionLine].Trim()) > new Version(File.ReadAllText(pathToInfoFile).Trim());
            return info;
        }

        /// <summary>
        /// Copies the folder's files, and its subfolders when asked, into dest, which is created.
        /// A missing source throws.
        /// </summary>
        public static void DirectoryCopy(String sourceDirName, String destDirName, bool copySubDirs) {
            DirectoryInfo source = new DirectoryInfo(sourceDirName);
            FileInfo[] files = source.GetFiles();
            Directory.CreateDirectory(destDirName);
            foreach (FileInfo file in files) {
                file.CopyTo(Path.Combine(destDirName, file.Name), true);
            }
            if (copySubDirs) {
                foreach (DirectoryInfo subDir in source.GetDirectories()) {
                    DirectoryCopy(subDir.FullName, Path.Combine(destDirName, subDir.Name), true);
                }
            }
        }

        /// <summary>
        /// Deletes every file and subfolder of the folder and keeps the folder itself.
        /// </summary>
        public static void EmptyFolder(String path) {
            DirectoryInfo folder = new DirectoryInfo(path);
            if (!folder.Exists)
                return;
            foreach (FileInfo file in folder.GetFiles()) {
                file.Delete();
            }
            foreach (DirectoryInfo subDir in folder.GetDirectories()) {
                subDir.Delete(true);
            }
        }

        /// <summary>
        /// Ends any running display app and launches the one in current\. It runs on a thread of its
        /// own, so failures are logged, not thrown.
        /// </summary>
        public static void RestartUnityApp() {
            try {
                foreach (Process process in Process.GetProcessesByName(Standard.ProcessUnity)) {
                    process.Kill();
                }
                String exePath = Standard.MainFolderPath + Standard.CurrentFolder + "\\" + Standard.ProcessUnity + ".exe";
                Log.Debug("Starting " + exePath);
                CreateProcessAsUserWrapper.LaunchChildProcess(exePath, "\"" + exePath + "\"");
            }
            catch (Exception e) {
                Log.Error(e);
            }
        }
    }
}
