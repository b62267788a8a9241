/*
 * Shape of the version manifest JSON; the client reads latestVersion from it.
 */
using System;
using System.Collections.Generic;

namespace ApplicationUpdater.Shared.Models
{
    [Serializable]
    public struct ServerManifest
    {
        public Version latestVersion;

        public Version minimumAvailableVersion;
        
        public List<ApplicationUpdateInfo> allAvailableVersions;
    }
}
