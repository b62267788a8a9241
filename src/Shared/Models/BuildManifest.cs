/*
 * Lists build files with their hashes. CompareFiles works out which files of a source manifest the
 * destination lacks or holds with a different hash.
 */
using System.Collections.Generic;
using System.Linq;
namespace ApplicationUpdater.Shared.Models
{
    public struct BuildManifest
    {
        /// <summary>
        /// BuildManifest is a struct holding a list reference, so copies share one list, and Sort
        /// on any copy reorders it for all of them.
        /// </summary>
        public List<ManifestItem> files;

        /// <summary>
        /// Returns the source items that are missing from the destination or whose hash differs.
        /// For example, source {a:1, b:2} against destination {a:1, b:9, c:3} yields only b. Files
        /// found only in the destination, like c, are not reported.
        /// </summary>
        public static BuildManifest CompareFiles(BuildManifest sourceManifest, BuildManifest destinationManifest)
        {
            var result = new BuildManifest();
            result.files = new List<ManifestItem>();

            for (int i = 0; i < sourceManifest.files.Count; i++)
            {
                var item = sourceManifest.files[i];

                if (destinationManifest.ContainsItem(item.fileName))
                {
                    if (!destinationManifest.GetItem(item.fileName).fileHash.Equals(item.fileHash))
                        result.files.Add(item);
                }
                else
                {
                    result.files.Add(item);
                }
            }

            return result;
        }

        public void Sort()
        {
            files.Sort((x1, x2) => x1.fileName.CompareTo(x2.fileName));
        }

        private bool ContainsItem(string fileName)
        {
            // Names are compared after turning backslashes into slashes, so sub\a.dll and
            // sub/a.dll match. Each lookup scans the whole list.
            return files.Count(x => x.fileName.Replace("\\", "/") == fileName.Replace("\\", "/")) > 0;
        }

        private ManifestItem GetItem(string fileName)
        {
            // First throws when no item matches, so callers check ContainsItem first, as
            // CompareFiles does.
            return files.First(x => x.fileName.Replace("\\", "/") == fileName.Replace("\\", "/"));
        }

        public struct ManifestItem
        {
            public string fileName;
            public string fileHash;
            public override string ToString()
            {
                return fileName + " | " + fileHash;
            }
        }
    }
}
