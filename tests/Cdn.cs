using ApplicationUpdater.Server;
using ApplicationUpdater.Shared.Helpers;
using ApplicationUpdater.Shared.Models;
using Newtonsoft.Json;
using Xunit;

// Settings, selectedEnvironment and DelayUI_MS are static: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApplicationUpdater.Tests
{
    /// <summary>
    /// Lays out builds, the update server's folder and the settings as a deployment and an application do.
    /// </summary>
    static class Cdn
    {
        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ApplicationUpdaterTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string WriteBuild(string folder, params (string name, string text)[] files)
        {
            foreach (var (name, text) in files)
                FileHelper.WriteAllText(Path.Combine(folder, name), text);
            return folder;
        }

        /// <summary>
        /// Exports a build, and a version manifest naming its version, as the client will ask for them.
        /// </summary>
        public static string Publish(string cdn, string application, string version, string build, string environment = "release", string platform = "Linux")
        {
            var applicationPath = $"{cdn}/{environment}/{application}/{platform}";
            if (build != null)
                new ApplicationUpdaterServer(build, $"{applicationPath}/{version}").GenerateBuildManifest();
            FileHelper.WriteAllText($"{applicationPath}/{Definitions.SERVER_CONFIG_FILE_NAME}",
                JsonConvert.SerializeObject(new ServerManifest { latestVersion = new Version(version) }));
            return applicationPath;
        }

        /// <summary>
        /// Loads a settings file that sets every key the client reads, so no earlier test's value stays.
        /// </summary>
        public static void LoadSettings(string folder, string serverRootPath, Dictionary<string, string> overrides = null)
        {
            var settings = new Dictionary<string, string>
            {
                ["serverRootPath"] = serverRootPath,
                ["persistent_folder"] = Path.Combine(folder, "persistent"),
                ["platform"] = "",
                ["jalvorix studio_latest_version"] = "",
                ["jalvorix studio_current_version"] = "",
                ["studio2updater_latest_version"] = "",
            };
            foreach (var pair in overrides ?? new())
                settings[pair.Key] = pair.Value;

            var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, JsonConvert.SerializeObject(settings));
            Settings.AddFile(file);
        }
    }
}
