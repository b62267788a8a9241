/*
 * Updater client for the Studio application, whose files live in a folder named after the
 * application. On a Mac that folder is next to the entry assembly; elsewhere it is under
 * PersistentFolder. The current version can be pinned through a settings key, and otherwise it is
 * read from the version file found under that folder.
 */
using CliWrap;
using CliWrap.Buffered;
using ApplicationUpdater.Shared.Models;
using ApplicationUpdater.Shared.Helpers;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;

namespace ApplicationUpdater.Client
{
    public class ApplicationUpdaterClient_JalvorixStudio : ApplicationUpdaterClient
    {
        string localInstallationFolder = "";
        public override string LocalInstallationFolder
        {
            get
            {
                // Chosen once and cached. On a Mac it is the folder beside the updater; elsewhere
                // it is PersistentFolder joined with ApplicationName.
                if(string.IsNullOrEmpty(localInstallationFolder))
                    if (PlatformHelper.GetCurrentPlatform() == Platforms.Mac)
                        localInstallationFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ApplicationName);
                    else
                        localInstallationFolder = PersistentFolder + "/" + ApplicationName;

                return localInstallationFolder;
            }
        }

        public override string ApplicationName => "Jalvorix Studio";
        public override bool ForceSingleInstance => true;

        public override System.Version GetCurrentVersion()
        {
            // The key is the lower-cased name plus a suffix, giving "jalvorix
            // studio_current_version". A non-blank value must parse as a System.Version, or the
            // constructor throws.
            var currentVersionOverride = Settings.GetValue<string>(ApplicationName.ToLowerInvariant() + "_current_version", null);
            if(!string.IsNullOrWhiteSpace(currentVersionOverride))
                return new System.Version(currentVersionOverride);
            
            // With no version file under the folder, this yields an empty 0.0 version.
            return FileHelper.GetStudio2Version(LocalInstallationFolder);
        }
    }
}
