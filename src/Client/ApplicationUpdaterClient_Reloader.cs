/*
 * Updater client for the reloader program: its install folder is the entry assembly's own folder,
 * resolved once and cached, and unlike the other clients it sets ForceSingleInstance to false.
 */
using ApplicationUpdater.Shared.Helpers;
using ApplicationUpdater.Shared.Models;
using System.IO;
using System.Reflection;

namespace ApplicationUpdater.Client
{
    public class ApplicationUpdaterClient_Reloader : ApplicationUpdaterClient
    {
        string localInstallationFolder = "";
        public override string LocalInstallationFolder
        {
            get
            {
                if(string.IsNullOrEmpty(localInstallationFolder))
                    localInstallationFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                return localInstallationFolder;
            }
        }

        public override string ApplicationName => "ApplicationUpdaterReloader";
        public override bool ForceSingleInstance => false;
    }
}
