/*
 * Updater client for the hub application itself. The install folder is the entry assembly's own
 * folder. The current version comes from the bundle's Info.plist on a Mac, and from the base class
 * elsewhere. StartUpdater compares that version with the latest one and returns early when nothing
 * is newer, unless an integrity check is requested. Otherwise it downloads and then moves the
 * update, pausing DelayUI_MS after each stage.
 */
using System.Threading.Tasks;
using ApplicationUpdater.Shared.Helpers;
using System;
using System.IO;
using System.Reflection;

namespace ApplicationUpdater.Client
{
    public class ApplicationUpdaterClient_Hub : ApplicationUpdaterClient
    {
        string localInstallationFolder = "";
        public override string LocalInstallationFolder
        {
            get
            {
                // Resolved on the first read and cached; later reads return the stored path.
                if(string.IsNullOrEmpty(localInstallationFolder))
                    localInstallationFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                return localInstallationFolder;
            }
        }

        public override string ApplicationName => "Studio2Updater";
        public string MacBundleName => "Jalvorix Studio";

        public override bool ForceSingleInstance => true;

        public override System.Version GetCurrentVersion()
        {
            if (PlatformHelper.GetCurrentPlatform() == Platforms.Mac)
            {
                // The entry assembly sits in Bundle.app/Contents/MacOS, so removing that suffix
                // gives the bundle root. For example, /Applications/X.app/Contents/MacOS becomes
                // /Applications/X.app, whose Contents/Info.plist is then read.
                var contentFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location).Replace("/Contents/MacOS", "");
                return FileHelper.GetInfoPListVersion(contentFolder);
            }
            else
            {
                return base.GetCurrentVersion();
            }
        }

        public override async Task StartUpdater(bool cleanUpFiles, bool checkFileIntegrity)
        {
            //Download
            var currentVersion = GetCurrentVersion();
            var latestVersion = await GetLatestVersion();

            // An equal or newer local version skips the rest, unless checkFileIntegrity is set.
            bool alreadyUpToDate = currentVersion >= latestVersion;
            await Task.Delay(DelayUI_MS);

            if (alreadyUpToDate && !checkFileIntegrity)
            {
                //Already up to date
                return;
            }

            var downloadDiffManifest = await DownloadUpdate(latestVersion,false);
            await Task.Delay(DelayUI_MS);

            // MoveUpdate takes the manifest that DownloadUpdate returned, so it must run after the
            // download finishes.
            await MoveUpdate(latestVersion, downloadDiffManifest);
        }
    }
}
