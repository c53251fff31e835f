using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using com.obrefen.mivatia.beautywall.core;
using com.obrefen.mivatia.beautywall.service;
using Xunit;

/// <summary>
/// One service, started as the service host starts it, over a main folder of the test's own. The
/// display and screen programs there are scripts that leave a trace in the main folder. The folder is
/// left in place: the service's threads may still log into it when the tests end.
/// </summary>
public class ServiceFixture {
    public readonly String Main = Path.Combine(Path.GetTempPath(), "mivatia-test-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
    public readonly TestService Service;

    public class TestService : MivatiaService {
        public void Start() {
            OnStart(new String[0]);
        }
    }

    public ServiceFixture() {
        Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        config.AppSettings.Settings["MainFolderPath"].Value = Main;
        // The timers stay out of the way; the tests call the service's events themselves.
        foreach (String frequency in new[] { "FrequencyAppVersionUpdateCheck", "FrequencyAppRunningCheck", "FrequencyServiceVersionUpdateCheck" })
            config.AppSettings.Settings[frequency].Value = "3600";
        config.AppSettings.Settings["MaxNumberOfCrashRetries"].Value = "2";
        config.Save();
        ConfigurationManager.RefreshSection("appSettings");

        foreach (String folder in new[] { Standard.ArchiveFolder, Standard.TempFolder, Standard.ServiceFolder, Standard.UpdateServiceFolder })
            Directory.CreateDirectory(Main + folder);
        WriteScript(Main + Standard.ServiceFolder + "/" + Standard.ProcessUpdateScreen + ".exe", "echo \"$2\" >> " + Main + "screens.txt");
        LayOutApp(Main + Standard.CurrentFolder, "1.0", true);
        Service = new TestService();
        Service.Start();
    }

    /// <summary>An app folder: the display program, which records each launch, and its version.</summary>
    public void LayOutApp(String folder, String version, bool withExe) {
        Directory.CreateDirectory(folder + "/data");
        File.WriteAllText(folder + "/data/" + Standard.InfoFilename, version);
        if (withExe)
            WriteScript(folder + "/" + Standard.ProcessUnity + ".exe", "echo " + version + " >> " + Main + "launches.txt");
    }

    private static void WriteScript(String path, String line) {
        File.WriteAllText(path, "#!/bin/sh\n" + line + "\n");
        System.Diagnostics.Process.Start("chmod", "755 " + path).WaitForExit();
    }
}

public class MivatiaServiceTests : IClassFixture<ServiceFixture> {
    private readonly ServiceFixture fixture;
    private readonly String main;

    public MivatiaServiceTests(ServiceFixture fixture) {
        this.fixture = fixture;
        main = fixture.Main;
    }

    private static bool WaitFor(Func<bool> condition) {
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
        return condition();
    }

    private String Read(String relativePath) {
        String path = main + relativePath;
        if (!File.Exists(path))
            return "";
        // Shared for writing, so that the service's writes go on while the test reads.
        using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            return reader.ReadToEnd().Trim();
    }

    private String LogAfter(Action action) {
        int start = Read(Standard.LogEventLogName + ".log").Length;
        action();
        return Read(Standard.LogEventLogName + ".log").Substring(start);
    }

    private void WriteUpdateAt(String updateFolder, long updateAt, String appVersion, String serviceVersion) {
        File.WriteAllLines(main + Standard.UpdateAtFilename, new[] { updateFolder, updateAt.ToString(), appVersion, serviceVersion });
    }

    /// <summary>current\ at 1.0 with its display program, an empty archive\, and an update folder whose app is at 2.0.</summary>
    private long LayOutUpdate(bool updateHasExe) {
        fixture.LayOutApp(main + Standard.CurrentFolder, "1.0", true);
        foreach (String archived in Directory.GetDirectories(main + Standard.ArchiveFolder))
            Directory.Delete(archived, true);
        fixture.LayOutApp(main + "update/app", "2.0", updateHasExe);
        return DateHelper.ToUnixTime(DateTime.Now);
    }

    [Fact]
    public void LivenessCheckLaunchesTheDisplayAppUntilTheRetriesRunOutThenShowsTheErrorScreen() {
        Func<int> launches = () => Read("launches.txt").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        // The display program only records its launch, so each check finds it gone once it has ended.
        Func<bool> ended = () => System.Diagnostics.Process.GetProcessesByName(Standard.ProcessUnity).Length == 0;
        Assert.True(WaitFor(() => launches() == 1));  // the launch at start
        for (int retry = 1; retry <= Standard.MaxNumberOfCrashRetries; retry++) {
            Assert.True(WaitFor(ended));
            fixture.Service.UnityCheckEvent(null, null);
            Assert.True(WaitFor(() => launches() == 1 + retry));
        }
        Assert.True(WaitFor(ended));
        fixture.Service.UnityCheckEvent(null, null);
        Assert.True(WaitFor(() => Read("screens.txt").EndsWith("-1\n-1")));
        Assert.Equal(1 + Standard.MaxNumberOfCrashRetries, launches());
    }

    [Fact]
    public void DueNewerUpdateReplacesCurrentAndArchivesTheOldApp() {
        long now = LayOutUpdate(true);
        WriteUpdateAt("update", now - 60, "2.0", "1.0");
        // A cleanup that fails, here on a temp folder that is not there, still lets the next update run.
        Directory.Move(main + Standard.TempFolder, main + "temp-away");
        try {
            fixture.Service.UpdateEvent(null, null);
        }
        finally {
            Directory.Move(main + "temp-away", main + Standard.TempFolder);
        }
        LayOutUpdate(true);

        fixture.Service.UpdateEvent(null, null);

        Assert.Equal("2.0", Read(Standard.CurrentFolder + "/data/" + Standard.InfoFilename));
        String archived = Directory.GetDirectories(main + Standard.ArchiveFolder).Single();
        Assert.Equal("1.0", File.ReadAllText(archived + "/data/" + Standard.InfoFilename));
        // Named by the update's time on a 24-hour clock, so that the names sort by age.
        DateTime archivedAt = DateTime.ParseExact(Path.GetFileName(archived), "yyyyMMddHHmmss", null);
        Assert.InRange((DateTime.Now - archivedAt).TotalMinutes, 0, 2);
        Assert.False(Directory.Exists(main + "update"));
    }

    [Fact]
    public void UpdateNotYetDueOrNotNewerChangesNothing() {
        long now = LayOutUpdate(true);
        WriteUpdateAt("update", now + 3600, "2.0", "1.0");
        fixture.Service.UpdateEvent(null, null);
        WriteUpdateAt("update", now - 60, "1.0", "1.0");
        fixture.Service.UpdateEvent(null, null);

        Assert.Equal("1.0", Read(Standard.CurrentFolder + "/data/" + Standard.InfoFilename));
        Assert.Empty(Directory.GetDirectories(main + Standard.ArchiveFolder));
        Assert.True(Directory.Exists(main + "update/app"));
    }

    [Fact]
    public void UpdateWhoseAppLacksTheDisplayExeIsRolledBack() {
        long now = LayOutUpdate(false);
        // From the end of an earlier year: the year counts in choosing the newest archive.
        fixture.LayOutApp(main + Standard.ArchiveFolder + "/20001231235959", "0.9", true);
        WriteUpdateAt("update", now - 60, "2.0", "1.0");

        fixture.Service.UpdateEvent(null, null);

        // The newest archive, the app that ran before the update, is put back.
        Assert.Equal("1.0", Read(Standard.CurrentFolder + "/data/" + Standard.InfoFilename));
        Assert.True(File.Exists(main + Standard.CurrentFolder + "/" + Standard.ProcessUnity + ".exe"));
        Assert.Equal("20001231235959", Path.GetFileName(Directory.GetDirectories(main + Standard.ArchiveFolder).Single()));
        Assert.True(WaitFor(() => Read("screens.txt").Contains("8")));
    }

    [Fact]
    public void UpdaterServiceIsUpdatedOnlyWhenTheUpdateBringsANewerVersion() {
        String infoFile = main + Standard.UpdateServiceFolder + "/" + Standard.InfoFilename;
        File.Delete(infoFile);
        WriteUpdateAt("update", 0, "1.0", "2.0");
        Assert.Contains("The file doesn't exist", LogAfter(() => fixture.Service.UUSUpdaterEvent(null, null)));

        File.WriteAllText(infoFile, "2.0");
        Assert.DoesNotContain("Stopping service", LogAfter(() => fixture.Service.UUSUpdaterEvent(null, null)));

        File.WriteAllText(infoFile, "1.0");
        // Without a service control manager (Mono) the stop throws once it has been asked for.
        String log = LogAfter(() => Record.Exception(() => fixture.Service.UUSUpdaterEvent(null, null)));
        Assert.Contains("Updating the Unity Updater Service Updater Service", log);
        Assert.Contains("Stopping service", log);
        // The checks go on after the failed update.
        FieldInfo timer = typeof(MivatiaService).GetField("unityUpdaterServiceUpdaterTimer", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.True(((System.Timers.Timer)timer.GetValue(fixture.Service)).Enabled);
    }

    [Fact]
    public void InstallerRegistersTheServiceToStartAutomaticallyAfterBoot() {
        ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
        Assert.Equal(ServiceStartMode.Automatic, installer.StartType);
        Assert.True(installer.DelayedAutoStart);
    }

    [Fact]
    public void PackageMovedIntoTempIsUnpackedOverTheMainFolderAndABrokenOneIsLogged() {
        Directory.CreateDirectory(main + "unpacked");
        File.WriteAllText(main + "unpacked/old.txt", "old");
        String package = Path.GetTempFileName();
        File.Delete(package);
        using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create)) {
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("unpacked/old.txt").Open()))
                writer.Write("new");
        }
        File.Move(package, main + Standard.TempFolder + "/package.zip");
        Assert.True(WaitFor(() => Read("unpacked/old.txt") == "new"));
        Assert.True(File.Exists(main + Standard.TempFolder + "/package.zip"));

        File.WriteAllText(package, "not a zip");
        File.Move(package, main + Standard.TempFolder + "/broken.zip");
        Assert.True(WaitFor(() => Read(Standard.LogEventLogName + ".log").Contains("Unable to unpack " + main + Standard.TempFolder + "/broken.zip")));
    }
}
