/*
 * Static file-system helpers shared by client and server. Writes and copies create missing parent
 * folders first, and deletes ignore missing targets. Other helpers find files, read version
 * numbers from a version file, an Info.plist or an executable's file version, and extract zips on
 * a worker thread. They also produce the lowercase MD5 hashes used to compare files against a
 * manifest.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ApplicationUpdater.Shared.Models;

namespace ApplicationUpdater.Shared.Helpers
{
    public static class FileHelper
    {
        public static void WriteAllText(string path, string data)
        {
            // Parent folders are created first, so a path into a new subfolder works; an existing
            // file is overwritten.
            CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, data);
        }

        public static void WriteAllBytes(string path, byte[] data)
        {
            CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        public static void CreateDirectory(string directory)
        {
            // Does nothing when the folder exists; Directory.CreateDirectory also builds any
            // missing intermediate folders.
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        public static void DeleteFile(string fileName)
        {
            // A missing file is skipped silently.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        public static void DeleteFolder(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                // Recursive: the folder is removed together with all its contents.
                Directory.Delete(folderPath, true);
            }
        }

        public static bool IsFileLocked(string fileName)
        {
            try
            {
                // Opening for read with FileShare.None fails with an IOException while another
                // handle is open, and that is reported as locked. A missing file raises
                // FileNotFoundException, which is also an IOException, so it returns true as well.
                // Access-denied errors are not caught and propagate.
                using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        public static long GetFileSize(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return stream.Length;
            }
        }

        public static string FindFile(string folder, string fileName)
        {
            if (!Directory.Exists(folder))
                return null;

            // Searches every subfolder and returns the first path whose file name matches exactly,
            // case-sensitively. Returns null when the folder is missing or nothing matches.
            var allFiles = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories);

            for (int i = 0; i < allFiles.Length; i++)
            {
                if (Path.GetFileName(allFiles[i]).Equals(fileName))
                    return allFiles[i];
            }

            return null;
        }

        public static System.Version GetStudio2Version(string studioInstallationFolder)
        {
            // The version file may sit anywhere below the installation folder, and when it is
            // absent the result is 0.0. Its text must parse as a version, or Version.Parse throws.
            var path = FindFile(studioInstallationFolder, Definitions.APPLICATION_VERSION_FILE);
            if (path == null)
                return new System.Version();
            
            return System.Version.Parse(File.ReadAllText(path));
        }

        public static System.Version GetInfoPListVersion(string bundlePath)
        {
            var file = Path.Combine(bundlePath, "Contents/Info.plist");

            if (!File.Exists(file))
                return new System.Version();

            var doc = XDocument.Load(file);

            // A plist dict alternates key elements with value elements, so keys are zipped in
            // order with the non-key children. For example,
            // <key>CFBundleShortVersionString</key><string>1.2.3</string> pairs into one entry. A
            // repeated key makes ToDictionary throw.
            var plistDict = doc.Root.Elements("dict").SelectMany(d =>
                        d.Elements("key").Zip(
                        d.Elements().Where(e => e.Name != "key"),
                        (k, v) => new { Key = k, Value = v }));

            var dict = plistDict.ToDictionary(i => i.Key.Value, i => i.Value.Value);

            // Version.Parse needs at least major.minor, so a one-part value such as 5 throws
            // rather than returning 0.0.
            if (dict.TryGetValue("CFBundleShortVersionString", out var version))
                return System.Version.Parse(version);
            else
                return new System.Version();
        }

        public static async Task UncompressFile(string sourceFile, string destinationFolder)
        {
            if (!File.Exists(sourceFile))
            {
                throw new FileNotFoundException(sourceFile);
            }

            // The destination is emptied first because ZipFile.ExtractToDirectory throws if a file
            // it would write already exists.
            DeleteFolder(destinationFolder);

            // Extact in a seperate thread because its blocking
            await ThreadedTask(() =>
            {
                ZipFile.ExtractToDirectory(sourceFile, destinationFolder);
            });
        }

        public static async Task ThreadedTask(Action action)
        {
            ExceptionDispatchInfo error = null;
            // Runs the action on a dedicated thread and polls every 10 ms, so the caller's async
            // context stays free. An exception is captured and rethrown after the thread ends,
            // keeping its original stack trace.
            var thread = new Thread(() =>
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            });
            // A background thread does not keep the process alive if the process exits mid-task.
            thread.IsBackground = true;
            thread.Start();

            while (thread.IsAlive)
            {
                await Task.Delay(10);
            }

            error?.Throw();
        }

        public static bool IsProcessRunning(string name)
        {
            // Process names lack the extension, so App.exe is looked up as App.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)).Length > 0;
        }

        public static void CopyFile(string sourceFile, string destinationFile)
        {
            if (!File.Exists(sourceFile))
            {
                throw new FileNotFoundException(sourceFile);
            }

            CreateDirectory(Path.GetDirectoryName(destinationFile));

            // Overwrites an existing destination; parent folders were created just above.
            File.Copy(sourceFile, destinationFile, true);
        }

        public static Version ReadExecutableVersion(string applicationExecutablePath)
        {
            if(!File.Exists(applicationExecutablePath))
            {
                return new Version();
            }
            else
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(applicationExecutablePath).FileVersion;
                // A file without a version resource gives a null FileVersion and thus 0.0, as a
                // missing file does.
                return fileVersion == null ? new Version() : new Version(fileVersion);
            }
        }

        public static string CalculateFileHash(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(fileName);
            }

            using (var stream = File.OpenRead(fileName))
            {
                // Hashes from a stream, so a large file is not loaded into memory whole.
                return CalculateFileHashFromStream(stream);
            }
        }

        public static string CalculateFileHashFromByteArray(byte[] file)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(file);
                // The 16 MD5 bytes become dash-separated hex such as 9E-10-7D. Dashes are then
                // removed and the text lower-cased, giving 32 characters that manifests compare by
                // plain string equality.
                string md5String = BitConverter.ToString(hash);
                md5String = md5String.Replace("-", "");
                return md5String.ToLowerInvariant();
            }
        }

        public static string CalculateFileHashFromStream(Stream file)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(file);
                string md5String = BitConverter.ToString(hash);
                md5String = md5String.Replace("-", "");
                return md5String.ToLowerInvariant();
            }
        }

        public static bool HasWriteAccess()
        {
            try
            {
                // Probes by creating and deleting an empty file next to the executing assembly.
                // Only UnauthorizedAccessException maps to false; other errors propagate.
                var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                
                WriteAllText(location + @"\DELETE.txt", "");
                DeleteFile(location + @"\DELETE.txt");

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
