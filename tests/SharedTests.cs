/*
 * Checks the shared helpers, one area per test: settings merged from files, the file and zip
 * helpers, the Mac bundle version reader, downloads from a local static file host, the static
 * logger's level filter, the lock wrappers and platform detection. The logger test changes static
 * state and restores it in finally.
 */
using ApplicationUpdater.Client;
using ApplicationUpdater.Shared;
using ApplicationUpdater.Shared.Helpers;
using ApplicationUpdater.Shared.Logging;
using ApplicationUpdater.Shared.Models;
using ApplicationUpdater.Stubs;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using Xunit;

namespace ApplicationUpdater.Tests
{
    public class SharedTests
    {
        readonly string folder = Cdn.NewFolder();

        [Fact]
        public void SettingsMergeFilesAndFallBackToTheDefault()
        {
            // The keys carry a merge_ prefix because Settings is static and shared with the other
            // tests, so these keys must not collide with the ones those tests load.
            File.WriteAllText(Path.Combine(folder, "1.json"), """{ "merge_number": 1, "merge_list": [1, 2], "merge_text": "x", "merge_null": null }""");
            File.WriteAllText(Path.Combine(folder, "2.json"), """{ "merge_number": 2, "merge_list": [2, 3] }""");
            Settings.AddFile(Path.Combine(folder, "1.json"));
            Settings.AddFile(Path.Combine(folder, "2.json"));

            // The later file wins for a single value, so merge_number reads 2, and it also
            // converts to the string "2"; lists merge without repeats, so [1, 2] and [2, 3] give
            // [1, 2, 3].
            Assert.Equal(2, Settings.GetValue("merge_number", 0));
            Assert.Equal("2", Settings.GetValue<string>("merge_number", null));
            Assert.Equal(new[] { 1, 2, 3 }, Settings.GetValue<int[]>("merge_list", null));
            // A missing key, a null value and a value that cannot convert to int each fall back to
            // the given default.
            Assert.Equal(7, Settings.GetValue("merge_missing", 7));
            Assert.Equal(7, Settings.GetValue("merge_null", 7));
            Assert.Equal(7, Settings.GetValue("merge_text", 7));
        }

        [Fact]
        public async Task FileHelpersReadWriteAndFindFiles()
        {
            var file = Path.Combine(folder, "a/b/hello.txt");
            FileHelper.WriteAllText(file, "hello\n");
            const string md5 = "b1946ac92492d2347c6235b4d2611184";
            // Hashing from a path, from bytes and from a stream must agree for the same content.
            Assert.Equal(md5, FileHelper.CalculateFileHash(file));
            Assert.Equal(md5, FileHelper.CalculateFileHashFromByteArray(File.ReadAllBytes(file)));
            using (var stream = File.OpenRead(file))
                Assert.Equal(md5, FileHelper.CalculateFileHashFromStream(stream));
            // Six bytes: five letters and the newline.
            Assert.Equal(6, FileHelper.GetFileSize(file));
            // FindFile searches subfolders and returns the full path; for a missing folder it
            // gives null, not an exception.
            Assert.Equal(file, FileHelper.FindFile(folder, "hello.txt"));
            Assert.Null(FileHelper.FindFile(Path.Combine(folder, "missing"), "hello.txt"));

            // An open handle with FileShare.None makes the file read as locked, and once the
            // handle is disposed it reads as free.
            using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.True(FileHelper.IsFileLocked(file));
            Assert.False(FileHelper.IsFileLocked(file));

            var copy = Path.Combine(folder, "c/copy.txt");
            // CopyFile creates the missing c folder for the destination; a missing source throws
            // FileNotFoundException.
            FileHelper.CopyFile(file, copy);
            Assert.Equal("hello\n", File.ReadAllText(copy));
            Assert.Throws<FileNotFoundException>(() => FileHelper.CopyFile(Path.Combine(folder, "missing.txt"), copy));
            FileHelper.DeleteFile(copy);
            Assert.False(File.Exists(copy));

            var zip = Path.Combine(folder, "a.zip");
            ZipFile.CreateFromDirectory(Path.Combine(folder, "a"), zip);
            // The zip's entries are relative to the a folder, so hello.txt unpacks to unzipped/b/.
            await FileHelper.UncompressFile(zip, Path.Combine(folder, "unzipped"));
            Assert.Equal("hello\n", File.ReadAllText(Path.Combine(folder, "unzipped/b/hello.txt")));
            FileHelper.DeleteFolder(Path.Combine(folder, "unzipped"));
            Assert.False(Directory.Exists(Path.Combine(folder, "unzipped")));
            File.WriteAllText(Path.Combine(folder, "corrupt.zip"), "not a zip");
            // Data that is not a zip surfaces as InvalidDataException.
            await Assert.ThrowsAsync<InvalidDataException>(() => FileHelper.UncompressFile(Path.Combine(folder, "corrupt.zip"), Path.Combine(folder, "unzipped")));

            bool ran = false;
            // Awaiting the task returns only after the action has run, so ran is true.
            await FileHelper.ThreadedTask(() => { Thread.Sleep(50); ran = true; });
            Assert.True(ran);

            // The test's own process is found by its name, and a random name is not.
            Assert.True(FileHelper.IsProcessRunning(Process.GetCurrentProcess().ProcessName));
            Assert.False(FileHelper.IsProcessRunning("no-such-process-" + Guid.NewGuid().ToString("N")));
            Assert.True(FileHelper.HasWriteAccess());
        }

        [Fact]
        public void ReadsAMacBundleVersion()
        {
            // The short version string comes after an array of nested dicts, and the reader must
            // still find it in the top-level dict.
            FileHelper.WriteAllText(Path.Combine(folder, "Contents/Info.plist"),
                "<plist><dict><key>CFBundleName</key><string>Studio</string><key>CFBundleDocumentTypes</key><array>" +
                "<dict><key>CFBundleTypeName</key><string>A</string></dict><dict><key>CFBundleTypeName</key><string>B</string></dict>" +
                "</array><key>CFBundleShortVersionString</key><string>5.4.3</string></dict></plist>");

            Assert.Equal(new Version(5, 4, 3), FileHelper.GetInfoPListVersion(folder));
            // A folder without the plist gives an empty Version instead of throwing.
            Assert.Equal(new Version(), FileHelper.GetInfoPListVersion(Path.Combine(folder, "missing")));
        }

        [Fact]
        public async Task WebHelpersDownloadFromTheServer()
        {
            FileHelper.WriteAllText(Path.Combine(folder, "sub dir/data.json"), """{ "latestVersion": "1.2.3" }""");
            using var host = new StaticFileHost(folder);
            // The space in the folder name goes into the URL as it is.
            var url = host.Url + "/sub dir/data.json";

            var progress = new List<float>();
            // Returns the file's bytes and ends progress at 1; a missing file gives a
            // WebException.
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "sub dir/data.json")), await WebServiceHelper.DownloadFileAsync(url, progress.Add));
            Assert.Equal(1f, progress.Last());
            await Assert.ThrowsAsync<WebException>(() => WebServiceHelper.DownloadFileAsync(host.Url + "/missing"));

            Assert.Equal(new Version(1, 2, 3), (await WebServiceHelper.DownloadJsonFile<ServerManifest>(url)).latestVersion);
            // Saves into a folder that does not exist yet and returns true when the saved file's
            // hash matches the one given.
            Assert.True(await WebServiceHelper.DownloadFileAndVerify(url, Path.Combine(folder, "verified/data.json"), FileHelper.CalculateFileHash(Path.Combine(folder, "sub dir/data.json"))));

            float total = 0;
            var finished = new TaskCompletionSource();
            // Progress arrives as deltas that sum into total, and completion arrives through a
            // separate callback.
            WebServiceHelper.DownloadFile(url, Path.Combine(folder, "copy/data.json"), delta => total += delta, () => finished.SetResult());
            await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // WebClient raises its progress and completion events apart, in no fixed order.
            for (int i = 0; i < 100 && total < 0.999f; i++)
                await Task.Delay(50);
            // Compared to three decimal places, since the deltas are summed as floats.
            Assert.Equal(1f, total, 3);
            Assert.True(File.Exists(Path.Combine(folder, "copy/data.json")));
            var failed = new TaskCompletionSource();
            // A failed download still calls the completion callback and leaves no file behind.
            WebServiceHelper.DownloadFile(host.Url + "/missing", Path.Combine(folder, "copy/missing"), null, () => failed.SetResult());
            await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(File.Exists(Path.Combine(folder, "copy/missing")));

            // The size of a missing file raises a WebException, and an existing file reports its
            // length in bytes.
            await Assert.ThrowsAsync<WebException>(() => WebServiceHelper.GetServerFileSize(host.Url + "/missing"));
            Assert.Equal(new FileInfo(Path.Combine(folder, "sub dir/data.json")).Length, await WebServiceHelper.GetServerFileSize(url));
            // The client's Dispose cancels a size request under way.
            var pending = WebServiceHelper.GetServerFileSize(url);
            // The disposed reloader never started this request, so the cancellation reaches
            // requests made through the static helper.
            new ApplicationUpdaterClient_Reloader().Dispose();
            await Assert.ThrowsAsync<WebException>(() => pending);
        }

        /// <summary>
        /// Logger sink that records each line with its level, so the test can see which calls
        /// passed the filter.
        /// </summary>
        class Recorder : ILogger
        {
            public readonly List<string> lines = new();
            public void Log(object message) => lines.Add("info " + message);
            public void LogWarning(object message) => lines.Add("warning " + message);
            public void LogError(object message) => lines.Add("error " + message);
        }

        [Fact]
        public void TheLoggerFiltersByLevel()
        {
            var recorder = new Recorder();
            Logger.logger = recorder;
            try
            {
                // At Error level only the error line passes; at All both info and warning pass,
                // giving three lines in call order.
                Logger.logLevel = LogLevel.Error;
                Logger.Log("a");
                Logger.LogWarning("b");
                Logger.LogError("c");
                Logger.logLevel = LogLevel.All;
                Logger.Log("d");
                Logger.LogWarning("e");
                Assert.Equal(new[] { "error c", "info d", "warning e" }, recorder.lines);
            }
            finally
            {
                // The logger and level are static, so they are set back to the console logger and
                // All for the other tests.
                Logger.logger = new ConsoleLogger();
                Logger.logLevel = LogLevel.All;
            }
        }

        [Fact]
        public void LocksHoldForAUsingBlock()
        {
            var rwLock = new ReaderWriterLockSlim();
            // Each wrapper takes its lock when constructed and releases it on Dispose, so neither
            // lock is held after both blocks.
            using (new WriteLock(rwLock))
                Assert.True(rwLock.IsWriteLockHeld);
            using (new ReadLock(rwLock))
                Assert.True(rwLock.IsReadLockHeld);
            Assert.False(rwLock.IsReadLockHeld || rwLock.IsWriteLockHeld);
        }

        [Fact]
        public async Task ThisMachineIsLinuxAndNotAppleSilicon()
        {
            // Expects to run on a Linux machine that is not Apple silicon; anywhere else this test
            // fails.
            Assert.Equal(Platforms.Linux, PlatformHelper.GetCurrentPlatform());
            Assert.False(await PlatformHelper.IsAppleSilicon());
        }
    }
}
