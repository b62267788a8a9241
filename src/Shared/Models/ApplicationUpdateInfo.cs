/*
 * Serializable description of one published update: its version, its release channel and an
 * optional changelog.
 */
using System;
using System.Collections.Concurrent;
namespace ApplicationUpdater.Shared.Models
{
    [Serializable]
    public struct ApplicationUpdateInfo
    {
        [Serializable]
        public enum ApplicationVersionType
        {
            Alpha, Beta, Release
        }

        public System.Version version;
        public ApplicationVersionType type;
        public string changelog;

        /// <summary>
        /// : this() zeroes all fields before the assignments, and changelog defaults to an empty
        /// string.
        /// </summary>
        public ApplicationUpdateInfo(System.Version version, ApplicationVersionType type, string changelog = "")
            : this()
        {
            this.version = version;
            this.type = type;
            this.changelog = changelog;
        }
    }
}
