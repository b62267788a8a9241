// The README's example, in the place of an application that calls the library: exports a build as a
// deployment does, serves it with the stand-in from stubs/, then updates an installation from it.
using ApplicationUpdater.Client;
using ApplicationUpdater.Server;
using ApplicationUpdater.Shared.Helpers;
using ApplicationUpdater.Shared.Models;
using ApplicationUpdater.Stubs;
using Newtonsoft.Json;

if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <build folder>");
    return 1;
}

string buildFolder = args[0];
string workFolder = Path.Combine(Path.GetTempPath(), "ApplicationUpdaterExample");
string cdnFolder = Path.Combine(workFolder, "cdn");
string platform = PlatformHelper.GetCurrentPlatform() switch
{
    Platforms.Windows => Definitions.WINDOWS_PLATFORM,
    Platforms.Mac => Definitions.MAC_PLATFORM,
    _ => Definitions.LINUX_PLATFORM
};
Version version = FileHelper.GetStudio2Version(buildFolder);
string applicationFolder = $"{cdnFolder}/release/Jalvorix Studio/{platform}";

// Export, as a deployment does
var server = new ApplicationUpdaterServer(buildFolder, $"{applicationFolder}/{version}");
server.onApplicationMessage += (_, message) => Console.WriteLine(message);
server.GenerateBuildManifest();
FileHelper.WriteAllText($"{applicationFolder}/{Definitions.SERVER_CONFIG_FILE_NAME}",
    JsonConvert.SerializeObject(new ServerManifest { latestVersion = version }));

// Serve it, and point the client at it
using var host = new StaticFileHost(cdnFolder);
string settingsFile = Path.Combine(workFolder, "settings.json");
FileHelper.WriteAllText(settingsFile, JsonConvert.SerializeObject(new Dictionary<string, string>
{
    ["serverRootPath"] = host.Url,
    ["persistent_folder"] = Path.Combine(workFolder, "persistent")
}));
Settings.AddFile(settingsFile);

// Update, as the application does
var client = new ApplicationUpdaterClient_JalvorixStudio();
client.onApplicationMessage += (_, message) => Console.WriteLine(message);
client.onApplicationUpdateProgress += (_, progress) => Console.WriteLine($"Progress: {progress:P0}");
client.onConfigDownload += (_, manifest) => Console.WriteLine($"Latest version on the server: {manifest.latestVersion}");

Console.WriteLine($"Has new updates: {await client.HasNewUpdates()}");
await client.StartUpdater(cleanUpFiles: true, checkFileIntegrity: true);
Console.WriteLine($"Installed version {client.GetCurrentVersion()} in {client.LocalInstallationFolder}");
client.Dispose();
return 0;
