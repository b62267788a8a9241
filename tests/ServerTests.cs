/*
 * Exports a small build through the server and checks the manifest it writes, then compares
 * hand-built manifests to find the files a client would need to fetch.
 */
using ApplicationUpdater.Server;
using ApplicationUpdater.Shared.Helpers;
using ApplicationUpdater.Shared.Models;
using Newtonsoft.Json;
using Xunit;

namespace ApplicationUpdater.Tests
{
    public class ServerTests
    {
        readonly string folder = Cdn.NewFolder();

        static BuildManifest.ManifestItem Item(string fileName, string fileHash) => new() { fileName = fileName, fileHash = fileHash };

        [Fact]
        public void ExportsABuildWithItsManifest()
        {
            // The files are written as b.txt first and then a/c.dll, the reverse of the order the
            // manifest must list.
            var build = Cdn.WriteBuild(Path.Combine(folder, "build"), ("b.txt", "hello\n"), ("a/c.dll", "c"));
            var export = Path.Combine(folder, "export");
            var server = new ApplicationUpdaterServer(build, export);
            var messages = new List<string>();
            server.onApplicationMessage += (_, message) => messages.Add(message);

            server.GenerateBuildManifest();

            var manifest = JsonConvert.DeserializeObject<BuildManifest>(File.ReadAllText(Path.Combine(export, Definitions.BUILD_MANIFEST_FILE_NAME)));
            // The manifest is sorted by relative path and uses forward slashes, so a/c.dll comes
            // before b.txt; the file contents are also copied into the export folder.
            Assert.Equal(new[] { "a/c.dll", "b.txt" }, manifest.files.Select(file => file.fileName));
            Assert.Equal("b1946ac92492d2347c6235b4d2611184", manifest.files[1].fileHash);
            Assert.Equal("c", File.ReadAllText(Path.Combine(export, "a/c.dll")));
            Assert.Equal("Export build to:" + export, messages.Single());
        }

        [Fact]
        public void ManifestsListFoldersAndCompareThem()
        {
            // A missing folder raises FileNotFoundException rather than giving an empty manifest.
            Assert.Throws<FileNotFoundException>(() => BuildManifestGenerator.GenerateFromFolder(Path.Combine(folder, "missing")));

            // The server lists same.txt with a backslash and the local manifest with a slash;
            // CompareFiles treats them as one file, so only the new file and the one with a
            // different hash are returned, and Sort fixes their order.
            var server = new BuildManifest { files = new() { Item("z.txt", "1"), Item(@"sub\same.txt", "2"), Item("sub/changed.txt", "3"), Item("new.txt", "4") } };
            var local = new BuildManifest { files = new() { Item("z.txt", "1"), Item("sub/same.txt", "2"), Item("sub/changed.txt", "old") } };

            var changed = BuildManifest.CompareFiles(server, local);
            changed.Sort();

            Assert.Equal(new[] { "new.txt", "sub/changed.txt" }, changed.files.Select(file => file.fileName));
        }
    }
}
