/*
 * Fixed names that build server URLs: the two manifest file names and the platform folder names
 * that GetPlatformName returns.
 */
using System;

namespace ApplicationUpdater.Shared.Models
{
    [Serializable]
    public struct Definitions
    {
        public const string BUILD_MANIFEST_FILE_NAME = "build_manifest.json";

        public const string SERVER_CONFIG_FILE_NAME = "version_manifest.json";

        public const string APPLICATION_VERSION_FILE = "studio_version.txt";

        public const string WINDOWS_PLATFORM = "Win";

        public const string MAC_PLATFORM = "Mac";

        public const string LINUX_PLATFORM = "Linux";
    }
}
