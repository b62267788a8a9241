/*
 * Builds a manifest of a folder tree. Every file at any depth becomes an item holding its path
 * relative to the folder and its MD5 hash, and the list is then sorted by that path.
 */
using ApplicationUpdater.Shared.Models;
using System.Collections.Generic;
using System.IO;

namespace ApplicationUpdater.Shared.Helpers
{
    public static class BuildManifestGenerator
    {
        public static BuildManifest GenerateFromFolder(string folder)
        {
            if(!Directory.Exists(folder))
            {
                throw new FileNotFoundException(folder);
            }

            var result = new BuildManifest();

            // In .NET the *.* pattern also matches files without an extension, and AllDirectories
            // includes every subfolder.
            var allFiles = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);
            result.files = new List<BuildManifest.ManifestItem>();
            for (int i = 0; i < allFiles.Length; i++)
            {
                var item = CreateManifestItem(allFiles[i], folder);
                result.files.Add(item);
            }

            // Sorting gives the manifest a fixed order, whatever order the file system returned.
            result.Sort();

            return result;
        }

        private static BuildManifest.ManifestItem CreateManifestItem(string fileName, string parentFolder)
        {
            if(!File.Exists(fileName))
            {
                throw new FileNotFoundException(fileName);
            }

            var result = new BuildManifest.ManifestItem();

            // The relative name is made by cutting the folder's length off the front: folder /b
            // and file /b/sub/a.dll give /sub/a.dll, and the loop then strips the leading
            // separator to leave sub/a.dll. A null folder removes nothing.
            result.fileName = (fileName.Remove(0, (parentFolder ?? "").Length));
            while (result.fileName.StartsWith("/") || result.fileName.StartsWith("\\"))
            {
                result.fileName = result.fileName.Remove(0, 1);
            }
            
            result.fileHash  = FileHelper.CalculateFileHash(fileName);
            return result;
        }
    }
}
