using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ELDETEC.StudioUpdater.Service;
using Eldetec.StudioUpdater.Core;
using Eldetec.StudioUpdater.Core.FileStorage;
using Eldetec.StudioUpdater.Core.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldetecStudioUpdater.Tests
{
    /// <summary>
    /// Runs the service and UpdateApplicationTask against the served sample deployment, with the
    /// real Scripts/UpdateEnvironment.ps1.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this reset runs before every test.
        /// </summary>
        public UpdaterTests()
        {
            Deployment.Reset();
        }

        [Fact]
        public async Task StartRunsACheckAtOnceWithTheConfiguredSettings()
        {
            using (var service = new Service())
            {
                service.Start();
                // Polls every 100 ms for at most 600 tries, about a minute, until the check the
                // service started has logged its script result.
                for (var i = 0; i < 600 && !Deployment.SystemLog.Contains("Script execution result"); i++)
                {
                    await Task.Delay(100);
                }

                service.Stop();
            }

            Assert.Contains("Started checking of application", Deployment.SystemLog);
            Assert.Contains("Script execution result - True", Deployment.SystemLog);
            // The installed SampleApp.exe matches the served one only if the check the service ran
            // went all the way through the script.
            Assert.Equal(Served("SampleApp.exe"), Installed("SampleApp.exe"));
        }

        [Fact]
        public void ACheckThatCannotStartForMissingSettingsIsLogged()
        {
            // Its own store, so the other domain's log writer does not write over this domain's log.
            var store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            var configFile = Path.GetTempFileName();
            // In the copied configuration, CapegoApplicationFolderPath is renamed to Unset, so
            // that setting is not found, and LocalStorePath is added pointing at the new store.
            File.WriteAllText(configFile, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("CapegoApplicationFolderPath", "Unset").Replace("<appSettings>", $"<appSettings><add key=\"LocalStorePath\" value=\"{store}\" />"));
            // The new domain reads the changed configuration copy as its own configuration file
            // and loads the test assemblies from the same base folder.
            var domain = AppDomain.CreateDomain("MissingSettings", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            // DoCallBack runs the static RunCheck inside the new domain; it hands back its result
            // through SetData, which GetData reads before the domain is unloaded.
            domain.DoCallBack(RunCheck);
            var result = (bool)domain.GetData("result");
            AppDomain.Unload(domain);

            Assert.False(result);
            // The log is read from the store named in the configuration copy, not through
            // Deployment.SystemLog.
            Assert.Contains("System.ArgumentNullException", File.ReadAllText(store + "Logs/system_log.txt"));
        }

        [Fact]
        public async Task FetchesEveryListedFileAndTheManifestsIntoTheVersionFolder()
        {
            // The first check after Reset finds no stored version, so it downloads and returns
            // true.
            Assert.True(await Check());
            foreach (var file in new[] { "SampleApp.exe", "bin/SampleApp.Lib.dll", "SampleApp.exe.config" })
            {
                Assert.Equal(Served(file), File.ReadAllText(Deployment.VersionFolder + file));
            }

            Assert.True(File.Exists(Deployment.VersionFolder + "ManifestFiles/SampleApp.application"));
            Assert.True(File.Exists(Deployment.VersionFolder + "ManifestFiles/SampleApp.exe.manifest"));
            // A successful run leaves no locker behind.
            Assert.False(File.Exists(Deployment.VersionFolder + "locker"));
        }

        [Fact]
        public async Task StoredVersionWithoutLockerIsNotDownloadedAgain()
        {
            await Check();
            File.WriteAllText(Deployment.VersionFolder + "SampleApp.exe", "stored");

            // A version folder without a locker counts as installed: the check returns false and
            // does not touch the changed file.
            Assert.False(await Check());
            Assert.Contains("The latest version of application installed. Nothing to download.", Deployment.DownloadingLog);
            Assert.Equal("stored", File.ReadAllText(Deployment.VersionFolder + "SampleApp.exe"));
        }

        [Fact]
        public async Task LockerInTheVersionFolderRestoresEveryFileAndRunsTheScriptAgain()
        {
            await Check();
            File.WriteAllText(Deployment.VersionFolder + "SampleApp.exe", "broken");
            // An empty locker marks the stored version as unfinished. Deleting the application
            // folder means the installed copy can only come from the script running again.
            File.Create(Deployment.VersionFolder + "locker").Dispose();
            Directory.Delete(Deployment.ApplicationFolder, true);

            Assert.True(await Check());
            Assert.Equal(Served("SampleApp.exe"), File.ReadAllText(Deployment.VersionFolder + "SampleApp.exe"));
            Assert.Equal(Served("SampleApp.exe"), Installed("SampleApp.exe"));
            Assert.False(File.Exists(Deployment.VersionFolder + "locker"));
        }

        [Fact]
        public async Task ScriptFillsTheApplicationFolderAndAFailedScriptLeavesALocker()
        {
            // A folder with the same name as a file the script copies makes that copy fail, so the
            // script, and with it the check, fails.
            var blocking = Directory.CreateDirectory(Path.Combine(Deployment.ApplicationFolder, "SampleApp.exe"));
            File.WriteAllText(Path.Combine(blocking.FullName, "file"), "a folder where the script copies a file");

            Assert.False(await Check());
            Assert.Contains("Script execution result - False", Deployment.SystemLog);
            Assert.True(File.Exists(Deployment.VersionFolder + "locker"));
            // The locker is created as an empty file.
            Assert.Empty(File.ReadAllText(Deployment.VersionFolder + "locker"));

            blocking.Delete(true);
            // With the blocking folder gone, the next check sees the locker, runs the script again
            // and now succeeds.
            Assert.True(await Check());
            Assert.Equal(Served("bin/SampleApp.Lib.dll"), Installed("bin/SampleApp.Lib.dll"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task SuccessfulScriptPrunesOtherVersionsUnlessTheyAreKept(bool keepPreviosVersions)
        {
            // An older version folder that the successful check either removes or keeps.
            Directory.CreateDirectory(FoldersHelper.VersionsStorageFolderPath + "1.0.0.1");

            Assert.True(await Check(keepPreviosVersions: keepPreviosVersions));
            Assert.Equal(keepPreviosVersions, Directory.Exists(FoldersHelper.VersionsStorageFolderPath + "1.0.0.1"));
            Assert.True(Directory.Exists(Deployment.VersionFolder));
        }

        [Theory]
        [InlineData("", "applicationName is null or empty.")]
        [InlineData("Missing", "No such file: /Missing.application")]
        public async Task FailuresAreLoggedAndTheCheckReturnsFalse(string applicationName, string logged)
        {
            // An empty name fails before any request is made; a name with no manifest on the
            // server gets the server's 404 body into the log.
            Assert.False(await Check(applicationName));
            Assert.Contains(logged, Deployment.SystemLog);
        }

        [Fact]
        public async Task ManifestFilePathOutsideTheVersionFolderIsRefused()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            FoldersHelper.DirectoryCopy(Deployment.Sample, root, true);
            var manifest = Path.Combine(root, "Application Files/SampleApp_1_0_0_3/SampleApp.exe.manifest");
            // The bin entry's codebase is rewritten to climb two folders up, out of the version
            // folder; Root then makes the server send this changed copy.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace(@"codebase=""bin\", @"codebase=""..\..\"));
            Deployment.Root = root;

            Assert.False(await Check());
            Assert.Contains("is outside of the application folder", Deployment.SystemLog);
            // The library must not appear at the place the climbing path points to.
            Assert.False(File.Exists(FoldersHelper.ProgramDataFolderPath + "SampleApp.Lib.dll"));
        }

        [Fact]
        public async Task ServiceAndDownloadStepsWriteTheirOwnLogs()
        {
            await Check();

            Assert.Contains("Script execution result - True", Deployment.SystemLog);
            Assert.Contains("Completed downloading of application files", Deployment.DownloadingLog);
            // Download messages go only to the downloading log, not to the system log.
            Assert.DoesNotContain("Completed downloading of application files", Deployment.SystemLog);
        }

        /// <summary>
        /// Every check here uses the served URL, the system logger and a token that is never
        /// cancelled.
        /// </summary>
        private static Task<bool> Check(string applicationName = "SampleApp", bool keepPreviosVersions = false)
        {
            return new UpdateApplicationTask(LogExtension.GetSystemLogger())
                .ExecuteAsync(applicationName, Deployment.Url, Deployment.ApplicationFolder, CancellationToken.None, keepPreviosVersions);
        }

        private static void RunCheck()
        {
            // Blocks on Result because the callback that DoCallBack runs returns void and cannot
            // be awaited; the bool is stored under 'result' for the calling domain.
            AppDomain.CurrentDomain.SetData("result", StudioUpdaterService.UpdateTask(CancellationToken.None, LogExtension.GetSystemLogger()).Result);
        }

        private static string Served(string file)
        {
            // The sample stores each file with a .deploy suffix, which the stored and installed
            // copies do not have.
            return File.ReadAllText(Path.Combine(Deployment.Sample, "Application Files/SampleApp_1_0_0_3", file + ".deploy"));
        }

        private static string Installed(string file)
        {
            return File.ReadAllText(Path.Combine(Deployment.ApplicationFolder, file));
        }

        /// <summary>
        /// Lets the tests call OnStart, with no start arguments, and OnStop directly.
        /// </summary>
        private sealed class Service : StudioUpdaterService
        {
            public void Start()
            {
                this.OnStart(null);
            }

            public new void Stop()
            {
                this.OnStop();
            }
        }
    }
}
