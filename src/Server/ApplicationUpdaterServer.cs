/*
 * Exports a build for publishing. It hashes every file under the build folder into a manifest and
 * writes that manifest as indented JSON into the export folder. It then copies each listed file to
 * the same relative path there and raises onApplicationMessage with the export folder.
 */
using System;
using ApplicationUpdater.Shared.Models;
using ApplicationUpdater.Shared.Helpers;
using Newtonsoft.Json;

namespace ApplicationUpdater.Server
{
    public class ApplicationUpdaterServer
    {
        public event EventHandler<string> onApplicationMessage;

        string buildFolder;
        string exportFolder;

        public ApplicationUpdaterServer(string buildFolder,string exportFolder)
        {
            this.buildFolder = buildFolder;
            this.exportFolder = exportFolder;
        }

        public void GenerateBuildManifest()
        {
            // Throws FileNotFoundException when the build folder is missing, before anything is
            // written.
            var manifest = BuildManifestGenerator.GenerateFromFolder(buildFolder);

            var manifestFile = exportFolder + "/" + Definitions.BUILD_MANIFEST_FILE_NAME;

            var manifestData = JsonConvert.SerializeObject(manifest, Formatting.Indented);

            FileHelper.WriteAllText(manifestFile, manifestData);

            // Each fileName is relative to the build folder, so the same name places the copy
            // under the export folder. CopyFile creates subfolders and overwrites existing files.
            for (int i = 0; i < manifest.files.Count; i++)
            {
                var source = buildFolder + "/" + manifest.files[i].fileName;
                var destination = exportFolder + "/" + manifest.files[i].fileName;
                FileHelper.CopyFile(source, destination);
            }

            onApplicationMessage?.Invoke(this, "Export build to:" + exportFolder);
        }
    }
}
