/*
 * Runs the studio client against a local static file host that serves a temporary folder,
 * publishing builds into it with the Cdn helpers. The tests check update checks, installs and
 * partial updates, integrity repair, refused manifest paths, version reads and the paths chosen by
 * environment and settings. xUnit makes a new instance for each test, so the constructor and
 * Dispose give every test its own folder and host. Settings and the selected environment are
 * static, so each test loads its own settings before it builds a client, and it restores the
 * environment it changes.
 */
using ApplicationUpdater.Client;
using ApplicationUpdater.Shared.Helpers;
using ApplicationUpdater.Shared.Models;
using ApplicationUpdater.Stubs;
using Newtonsoft.Json;
using System.Reflection;
using Xunit;

namespace ApplicationUpdater.Tests
{
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Unique temporary folder for this test, holding the served cdn folder, the builds, the
        /// settings files and the persistent folder that LoadSettings points at.
        /// </summary>
        readonly string folder = Cdn.NewFolder();
        readonly string cdn;
        readonly StaticFileHost host;

        public ClientTests()
        {
            cdn = Path.Combine(folder, "cdn");
            Directory.CreateDirectory(cdn);
            // Serves cdn on a free loopback port; LoadSettings passes its Url to the client as
            // serverRootPath.
            host = new StaticFileHost(cdn);
        }

        public void Dispose()
        {
            // Stops the host before deleting the folder it serves from.
            host.Dispose();
            FileHelper.DeleteFolder(folder);
        }

        /// <summary>
        /// Maps each file's path relative to the folder onto its text, sorted by path, so two trees
        /// compare equal whatever order the file system lists them in; subfolders are included, so
        /// a stray file anywhere makes the comparison fail.
        /// </summary>
        static SortedDictionary<string, string> Read(string folder) =>
            new(Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .ToDictionary(file => Path.GetRelativePath(folder, file), File.ReadAllText));

        /// <summary>
        /// Writes a three-file build at version 1.0.0, publishes it and loads settings that point
        /// at the host, then returns a client with nothing installed yet; the name with a space, a
        /// subfolder and a '#', which a URL has to escape, tests that paths survive the trip over
        /// HTTP.
        /// </summary>
        ApplicationUpdaterClient_JalvorixStudio InstallStudio(out string build)
        {
            build = Cdn.WriteBuild(Path.Combine(folder, "build"),
                ("studio_version.txt", "1.0.0"), ("Jalvorix Studio.exe", "exe"), ("sub dir/a file#1.txt", "one"));
            Cdn.Publish(cdn, "Jalvorix Studio", "1.0.0", build);
            Cdn.LoadSettings(folder, host.Url);
            return new ApplicationUpdaterClient_JalvorixStudio();
        }

        [Fact]
        public async Task ChecksForUpdatesOnTheServerUnlessASettingNamesTheVersion()
        {
            // A null build publishes only the version manifest, and the next statement replaces it
            // with the config from CreateDummyConfig.
            var applicationPath = Cdn.Publish(cdn, "Jalvorix Studio", "1.0.0", null);
            File.WriteAllText($"{applicationPath}/{Definitions.SERVER_CONFIG_FILE_NAME}",
                JsonConvert.SerializeObject(ApplicationUpdaterClient.CreateDummyConfig()));
            Cdn.LoadSettings(folder, host.Url);
            var client = new ApplicationUpdaterClient_JalvorixStudio();
            var downloads = new List<ServerManifest>();
            client.onConfigDownload += (_, manifest) => downloads.Add(manifest);

            Assert.True(await client.HasNewUpdates());
            Assert.Equal(new Version(2, 0, 3, 0), downloads.Single().latestVersion);
            Assert.Equal(3, downloads.Single().allAvailableVersions.Count);

            // Once the latest-version setting is set, GetLatestVersion returns it, 0.5, without
            // asking the server, so the list of downloads still holds one entry.
            Cdn.LoadSettings(folder, host.Url, new() { ["jalvorix studio_latest_version"] = "0.5" });
            Assert.Equal(new Version(0, 5), await client.GetLatestVersion());
            Assert.Single(downloads);
        }

        [Fact]
        public async Task AnUnreachableServerReadsAsNoUpdateWithAMessage()
        {
            // Nothing is expected to answer on port 1 of the loopback address; the failed request
            // must come back as false with one message, not as an exception.
            Cdn.LoadSettings(folder, "http://127.0.0.1:1");
            var client = new ApplicationUpdaterClient_JalvorixStudio();
            var messages = new List<string>();
            client.onApplicationMessage += (_, message) => messages.Add(message);

            Assert.False(await client.HasNewUpdates());
            Assert.StartsWith("Failed to check for updates.", messages.Single());
        }

        /// <summary>
        /// Subclass that only exposes the protected config-path method, so the test can read the
        /// URL the client would request.
        /// </summary>
        class ServerPaths : ApplicationUpdaterClient_JalvorixStudio
        {
            public string ConfigFilePath => GetServerConfigFilePath();
        }

        [Fact]
        public void ABlankServerRootFallsBackToTheDefault()
        {
            // A root of only whitespace counts as unset, and the client builds the path from its
            // default root instead.
            Cdn.LoadSettings(folder, " ");
            Assert.StartsWith("https://cdn-studio.updates.example/release/", new ServerPaths().ConfigFilePath);
        }

        [Fact]
        public async Task UpdatesAnInstallationWithOnlyWhatChanged()
        {
            var client = InstallStudio(out var build);
            // A file that is not in the build, for cleanUpFiles to remove.
            FileHelper.WriteAllText(client.LocalInstallationFolder + "/stray.txt", "not in the build");
            var progress = new List<float>();
            client.onApplicationUpdateProgress += (_, value) => progress.Add(value);

            await client.StartUpdater(cleanUpFiles: true, checkFileIntegrity: false);

            Assert.Equal(Read(build), Read(client.LocalInstallationFolder));
            // Progress is reported once per downloaded file, so three files give 1/3, 2/3 and 1;
            // the temp folder is gone once the files are moved.
            Assert.Equal(new[] { 1f / 3, 2f / 3, 1f }, progress);
            Assert.False(Directory.Exists(client.GetLocalTempFolderPath()));

            // Changes two of the three files and republishes as 1.1.0; only those two are
            // downloaded, so progress steps are 0.5 and 1, and the unchanged executable is kept as
            // installed.
            Cdn.WriteBuild(build, ("studio_version.txt", "1.1.0"), ("sub dir/a file#1.txt", "two"));
            Cdn.Publish(cdn, "Jalvorix Studio", "1.1.0", build);
            progress.Clear();

            await client.StartUpdater(cleanUpFiles: true, checkFileIntegrity: false);

            Assert.Equal(Read(build), Read(client.LocalInstallationFolder));
            Assert.Equal(new[] { 0.5f, 1f }, progress);
        }

        [Fact]
        public async Task AnUpToDateInstallationGetsAChangedFileBackOnlyWithTheIntegrityCheck()
        {
            var client = InstallStudio(out _);
            await client.StartUpdater(cleanUpFiles: true, checkFileIntegrity: false);
            var executable = client.LocalInstallationFolder + "/Jalvorix Studio.exe";
            File.WriteAllText(executable, "changed");
            var messages = new List<string>();
            client.onApplicationMessage += (_, message) => messages.Add(message);

            // Without the integrity check, an installation whose version matches the server's is
            // left alone even with a changed file, and the up-to-date message comes last.
            await client.StartUpdater(cleanUpFiles: false, checkFileIntegrity: false);
            Assert.Equal("changed", File.ReadAllText(executable));
            Assert.Equal("Application is up to date", messages.Last());

            // With the integrity check the installed files are compared against the manifest
            // hashes, and the changed executable is downloaded again.
            await client.StartUpdater(cleanUpFiles: false, checkFileIntegrity: true);
            Assert.Equal("exe", File.ReadAllText(executable));
        }

        [Fact]
        public async Task AFileWhoseHashNeverMatchesEndsTheUpdateWithNothingMoved()
        {
            var client = InstallStudio(out _);
            // The exported executable no longer matches the hash its manifest lists, so its
            // download fails verification.
            File.WriteAllText($"{cdn}/release/Jalvorix Studio/Linux/1.0.0/Jalvorix Studio.exe", "corrupt");

            // The failure comes back wrapped in an AggregateException, and because files are moved
            // only after downloading, the installation folder stays empty.
            await Assert.ThrowsAsync<AggregateException>(() => client.StartUpdater(cleanUpFiles: true, checkFileIntegrity: false));
            Assert.Empty(Directory.GetFiles(client.LocalInstallationFolder, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task ManifestNamesOutsideTheInstallationAreRefused()
        {
            // One name climbs out with .., the other is rooted; the client must reject both.
            var manifest = new BuildManifest { files = new() { new() { fileName = "../x", fileHash = "0" }, new() { fileName = "/x", fileHash = "0" } } };
            var applicationPath = Cdn.Publish(cdn, "Jalvorix Studio", "1.0.0", null);
            FileHelper.WriteAllText($"{applicationPath}/1.0.0/{Definitions.BUILD_MANIFEST_FILE_NAME}", JsonConvert.SerializeObject(manifest));
            Cdn.LoadSettings(folder, host.Url);
            var client = new ApplicationUpdaterClient_JalvorixStudio();

            var error = await Assert.ThrowsAsync<AggregateException>(() => client.StartUpdater(cleanUpFiles: true, checkFileIntegrity: false));
            // Each bad name gives its own InvalidDataException inside the aggregate, so a count of
            // two shows both entries were checked; the move step refuses the same manifest when
            // called directly.
            Assert.Equal(2, error.InnerExceptions.Count(inner => inner is InvalidDataException));
            Assert.Throws<InvalidDataException>(() => client.MoveTempFilesToApplication(new Version(1, 0, 0), manifest));
        }

        [Fact]
        public async Task DownloadsOneFileAfterAnotherThenMovesAndCleansInSeparateCalls()
        {
            var build = Cdn.WriteBuild(Path.Combine(folder, "build"), ("studio_version.txt", "1.0.0"), ("sub dir/a file.txt", "one"));
            Cdn.Publish(cdn, "Jalvorix Studio", "1.0.0", build);
            Cdn.LoadSettings(folder, host.Url);
            var client = new ApplicationUpdaterClient_JalvorixStudio();
            FileHelper.WriteAllText(client.LocalInstallationFolder + "/stray.txt", "not in the build");
            var progress = new List<float>();
            client.onApplicationUpdateProgress += (_, value) => progress.Add(value);
            var version = new Version(1, 0, 0);

            // Calls the three steps of an update one at a time: download into the temp folder
            // under a subfolder named by the version, then move, then clean.
            var downloaded = await client.DownloadUpdateAsync(version);

            // Both build files are in the returned manifest, and each one lands at its relative
            // path under temp/1.0.0.
            Assert.Equal(2, downloaded.files.Count);
            Assert.Equal("one", File.ReadAllText($"{client.GetLocalTempFolderPath()}/1.0.0/sub dir/a file.txt"));
            Assert.Equal(1f, progress.Last());

            client.MoveTempFilesToApplication(version, downloaded);
            // Cleaning after the move removes stray.txt, which is not in the build, so the
            // installation equals the build.
            await client.CleanApplicationFiles(version);
            Assert.Equal(Read(build), Read(client.LocalInstallationFolder));
        }

        [Fact]
        public void ReadsTheInstalledVersion()
        {
            Cdn.LoadSettings(folder, host.Url);
            var studio = new ApplicationUpdaterClient_JalvorixStudio();
            // Order of precedence: nothing installed reads as 0.0, a data/studio_version.txt file
            // gives its text, and the current-version setting overrides the file.
            Assert.Equal(new Version(), studio.GetCurrentVersion());
            FileHelper.WriteAllText(studio.LocalInstallationFolder + "/data/studio_version.txt", "1.2.3");
            Assert.Equal(new Version(1, 2, 3), studio.GetCurrentVersion());
            Cdn.LoadSettings(folder, host.Url, new() { ["jalvorix studio_current_version"] = "3.2.1" });
            Assert.Equal(new Version(3, 2, 1), studio.GetCurrentVersion());

            // The reloader reads its version from its executable's file version, so the library
            // assembly is copied in under the executable's name and its AssemblyFileVersion is
            // expected back; the copy is deleted afterwards.
            var reloader = new ApplicationUpdaterClient_Reloader();
            var executable = $"{reloader.LocalInstallationFolder}/{reloader.ApplicationName}.exe";
            var library = typeof(ApplicationUpdaterClient).Assembly;
            File.Copy(library.Location, executable, true);
            try
            {
                Assert.Equal(new Version(library.GetCustomAttribute<AssemblyFileVersionAttribute>().Version), reloader.GetCurrentVersion());
            }
            finally
            {
                File.Delete(executable);
            }
        }

        [Fact]
        public async Task TheHubUpdatesTheFolderOfTheRunningProgram()
        {
            // The hub installs into the folder of the running program, here the test run's own
            // folder, so the build holds one file in a GUID-named subfolder that cannot collide
            // with anything there and is removed in finally.
            var hub = new ApplicationUpdaterClient_Hub();
            var subfolder = "hub-" + Guid.NewGuid().ToString("N");
            var build = Cdn.WriteBuild(Path.Combine(folder, "build"), ($"{subfolder}/payload.txt", "new"));
            Cdn.Publish(cdn, hub.ApplicationName, "1.0.0", build);
            Cdn.LoadSettings(folder, host.Url);
            try
            {
                await hub.StartUpdater(cleanUpFiles: true, checkFileIntegrity: false);

                Assert.Equal("new", File.ReadAllText($"{hub.LocalInstallationFolder}/{subfolder}/payload.txt"));
                // Even with cleanUpFiles set, the test assembly, which is not in the build, must
                // still be there.
                Assert.True(File.Exists(typeof(ClientTests).Assembly.Location));
            }
            finally
            {
                FileHelper.DeleteFolder($"{hub.LocalInstallationFolder}/{subfolder}");
            }
        }

        [Fact]
        public async Task TheEnvironmentPicksTheServerFolderAndThePersistentFolder()
        {
            // Publishes only a version manifest, under the staging folder and the Win platform,
            // both away from the defaults.
            Cdn.Publish(cdn, "Jalvorix Studio", "4.0.0", null, "staging", "Win");
            // An empty persistent_folder makes the client fall back to its default persistent
            // folder.
            Cdn.LoadSettings(folder, host.Url, new() { ["platform"] = "Win", ["persistent_folder"] = "" });
            try
            {
                // selectedEnvironment is static, so the finally block resets it to Release for the
                // tests that follow.
                ApplicationUpdaterClient.selectedEnvironment = ReleaseEnvironment.Staging;
                Assert.Equal(new Version(4, 0, 0), await new ApplicationUpdaterClient_JalvorixStudio().GetLatestVersion());
                // Staging appends " - Staging" to the default persistent folder name, and release
                // uses the bare name.
                Assert.EndsWith("/JalvorixApplicationUpdater - Staging", ApplicationUpdaterClient.GetPersistentFolder());
                ApplicationUpdaterClient.selectedEnvironment = ReleaseEnvironment.Release;
                Assert.EndsWith("/JalvorixApplicationUpdater", ApplicationUpdaterClient.GetPersistentFolder());
            }
            finally
            {
                ApplicationUpdaterClient.selectedEnvironment = ReleaseEnvironment.Release;
            }

            // With persistent_folder set, that folder is used as given, and the deep-link file and
            // the temp path, with its trailing slash, are built under it.
            Cdn.LoadSettings(folder, host.Url);
            var persistent = Path.Combine(folder, "persistent");
            Assert.Equal(persistent, ApplicationUpdaterClient.GetPersistentFolder());
            Assert.Equal(Path.Combine(persistent, "deeplink-args.txt"), ApplicationUpdaterClient.GetDeepLinkArgsFilepath());
            Assert.Equal(persistent + "/tmp/", new ApplicationUpdaterClient_JalvorixStudio().GetLocalTempFolderPath());
        }
    }
}
