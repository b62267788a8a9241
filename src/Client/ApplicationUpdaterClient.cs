/*
 * Keeps an application's installed files in step with a web server. It reads the latest version
 * from a server manifest, then compares that version's server build manifest with the files in the
 * local installation folder. The differing files are downloaded into a temporary folder, copied
 * into the installation, and local files flagged by the reverse comparison can be deleted. Server
 * URLs are built from a root path, the environment name, the application name and the platform
 * name, while local paths sit under a persistent folder picked by the static selectedEnvironment.
 * Subclasses supply the name, the installation folder and the single-instance rule, and callers
 * follow the run only through the three events.
 */
using ApplicationUpdater.Shared.Helpers;
using ApplicationUpdater.Shared.Models;
using System.Collections.Concurrent;
using Flurl;

namespace ApplicationUpdater.Client
{
	/// <summary>
	/// Each value picks a server folder through EnvironmentToStringDictionary and, for anything but
	/// Release, a suffix on the persistent folder name.
	/// </summary>
	public enum ReleaseEnvironment
    {
		Release,
		Staging,
		DevRelease,
		Dev
	}

	public abstract class ApplicationUpdaterClient : IDisposable
    {
        /// <summary>
        /// Static, so every client in the process shares it; changing it moves both the server path
        /// and the persistent folder of all instances.
        /// </summary>
        public static ReleaseEnvironment selectedEnvironment = ReleaseEnvironment.Release;

		/// <summary>
		/// Filled on first use by GetServerRootPath; while it stays blank, the lookup runs again on
		/// every call.
		/// </summary>
		private string serverRootPath;

        /// <summary>
        /// Used only when the serverRootPath setting is missing or blank.
        /// </summary>
        private const string DEFAULT_SERVER_ROOT_PATH = "https://cdn-studio.updates.example";

		/// <summary>
		/// Fixed middle folder of the persistent path in every environment.
		/// </summary>
		private const string COMPANY_NAME = "Jalvorix Electronics ApS";

		/// <summary>
		/// EnvironmentName indexes this map, so an environment left out of it would make that
		/// property throw KeyNotFoundException.
		/// </summary>
		public static readonly Dictionary<ReleaseEnvironment, string> EnvironmentToStringDictionary =
			new()
			{
				{ ReleaseEnvironment.Release, "release" },
				{ ReleaseEnvironment.Staging, "staging" },
				{ ReleaseEnvironment.DevRelease, "development-release" },
				{ ReleaseEnvironment.Dev, "development" }
			};

		public const ReleaseEnvironment DEFAULT_ENVIRONMENT = ReleaseEnvironment.Release;

		//Settings
		public static int DelayUI_MS = 0;

		/// <summary>
		/// Serves as the server folder, the prefix of the latest-version setting key, the process
		/// name that is polled and the executable's file name without .exe.
		/// </summary>
		public abstract string ApplicationName { get; }

		/// <summary>
		/// Source of the local build manifest, target of copied and deleted files, and home of the
		/// executable; StartUpdater creates it before downloading.
		/// </summary>
		public abstract string LocalInstallationFolder { get; }

		/// <summary>
		/// When true, StartUpdater waits until no process named ApplicationName is running.
		/// </summary>
		public abstract bool ForceSingleInstance { get; }

		/// <summary>
		/// Tries the cached field, then the serverRootPath setting, then the built-in default; with
		/// no setting the default is returned and cached for later calls.
		/// </summary>
		private string GetServerRootPath()
		{
			if(string.IsNullOrWhiteSpace(serverRootPath))
				serverRootPath = Settings.GetValue<string>("serverRootPath", null);

			if(string.IsNullOrWhiteSpace(serverRootPath))
				serverRootPath = DEFAULT_SERVER_ROOT_PATH;

			return serverRootPath;
		}

        /// <summary>
        /// Sits in the persistent folder, so it follows the same override and environment rules.
        /// </summary>
        public static string GetDeepLinkArgsFilepath()
        {
			return Path.Combine(GetPersistentFolder(), "deeplink-args.txt");
        }

        /// <summary>
        /// A non-blank persistent_folder setting wins outright; otherwise the path sits under the
        /// user's application data folder (DoNotVerify means it need not exist yet), and any
        /// environment but Release adds its name, e.g. Staging ends in " - Staging".
        /// </summary>
        public static string GetPersistentFolder()
        {
			string persistentFolderOverride = Settings.GetValue<string>("persistent_folder", null);

			if (!string.IsNullOrWhiteSpace(persistentFolderOverride))
				return persistentFolderOverride;

			string persistentFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

			switch(selectedEnvironment)
			{
				case ReleaseEnvironment.Release:
					return $"{persistentFolder}/{COMPANY_NAME}/JalvorixApplicationUpdater";

				case ReleaseEnvironment.Staging:
				case ReleaseEnvironment.DevRelease:
				case ReleaseEnvironment.Dev:
				default:
					return $"{persistentFolder}/{COMPANY_NAME}/JalvorixApplicationUpdater - {selectedEnvironment}";
			}
        }

        /// <summary>
        /// Raised for each manifest downloaded here; not raised when the version comes from
        /// settings.
        /// </summary>
        public event EventHandler<ServerManifest> onConfigDownload;
		/// <summary>
		/// Carries a fraction from 0 to 1 across the download of one update.
		/// </summary>
		public event EventHandler<float> onApplicationUpdateProgress;
		public event EventHandler<string> onApplicationMessage;

		/// <summary>
		/// Server-side folder name, e.g. DevRelease gives "development-release".
		/// </summary>
		protected string EnvironmentName => EnvironmentToStringDictionary[selectedEnvironment];

		/// <summary>
		/// Overriding this also moves the tmp folder, since GetLocalTempFolderPath reads it.
		/// </summary>
		public virtual string PersistentFolder => GetPersistentFolder();

		/// <summary>
		/// A non-blank setting named after the lower-cased application name skips the server, e.g.
		/// application "Foo" reads "foo_latest_version"; its text must parse as a Version, or the
		/// constructor throws.
		/// </summary>
		public async Task<Version> GetLatestVersion()
        {
            string latestVersionOverride = Settings.GetValue<string>($"{ApplicationName.ToLowerInvariant()}_latest_version", null);

			if (!string.IsNullOrWhiteSpace(latestVersionOverride))
				return new Version(latestVersionOverride);

			ServerManifest serverManifest = await WebServiceHelper.DownloadJsonFile<ServerManifest>(GetServerConfigFilePath());
			onConfigDownload?.Invoke(this, serverManifest);

			return serverManifest.latestVersion;
		}

		/// <summary>
		/// Any failure, whether a missing executable, a bad version string or an unreachable
		/// server, is reported as a message and answered with false.
		/// </summary>
		public async Task<bool> HasNewUpdates()
		{
			try
			{
				Version currentVersion = GetCurrentVersion();
				Version latestVersion = await GetLatestVersion();

				return latestVersion > currentVersion;
			}

			catch (Exception e)
			{
				RaiseMessage($"Failed to check for updates. Error: {e.Message}");
			}

			return false;
		}

		/// <summary>
		/// Unlike HasNewUpdates, this lets exceptions reach the caller. With checkFileIntegrity, an
		/// installation that is already current is still compared with the latest server manifest,
		/// and any differing file is downloaded again.
		/// </summary>
		public virtual async Task StartUpdater(bool cleanUpFiles, bool checkFileIntegrity)
		{
			RaiseMessage("Checking for new updates...");

			Version currentVersion = GetCurrentVersion();
			Version latestVersion = await GetLatestVersion();
			// Uses >=, so a local version newer than the server's also counts as up to date.
			bool alreadyUpToDate = currentVersion >= latestVersion;

			await Task.Delay(DelayUI_MS);

			if (!alreadyUpToDate)
				RaiseMessage($"New version found - {latestVersion}.");

			else
			{
				RaiseMessage("Application is up to date");

				// With no integrity check asked for, a current installation needs nothing more.
				if (!checkFileIntegrity)
                    return;
			}

			await Task.Delay(DelayUI_MS);

			// Polls every 250 ms with no limit, so the update waits for as long as any instance
			// stays open.
			while (ForceSingleInstance && FileHelper.IsProcessRunning(ApplicationName))
			{
				RaiseMessage($"Application is already running. Please close any open instances of {ApplicationName}.");
				await Task.Delay(250);
			}

			if (!alreadyUpToDate)
				RaiseMessage($"Downloading new version - {latestVersion}");
			else
				RaiseMessage("Checking file integrity");

			//Ensure these folders exist when starting the process
			FileHelper.CreateDirectory(LocalInstallationFolder);

			// Returns the differing files; by the time it returns they are all in the temp folder,
			// or it has thrown.
			BuildManifest downloadDiffManifest = await DownloadUpdate(latestVersion);

			// An empty diff leaves the installation as it is and sends no final message.
			if (downloadDiffManifest.files.Count > 0)
			{
				await Task.Delay(DelayUI_MS);

				await MoveUpdate(latestVersion, downloadDiffManifest);

				if (cleanUpFiles)
				{
					await Task.Delay(DelayUI_MS);
					await CleanApplicationFiles(latestVersion);
				}

				await Task.Delay(DelayUI_MS);
				onApplicationMessage?.Invoke(this, $"Application is updated to {latestVersion}");
			}
		}

		/// <summary>
		/// Deletes the whole tmp folder after copying, including leftovers from other versions.
		/// </summary>
		protected async Task MoveUpdate(Version version, BuildManifest manifest)
		{
			onApplicationMessage?.Invoke(this, $"Copying temp files to application - {version}");

			MoveTempFilesToApplication(version, manifest);
			await Task.Delay(DelayUI_MS);

			//Cleanup temp folder
			FileHelper.DeleteFolder(GetLocalTempFolderPath());
		}

		/// <summary>
		/// Downloads each differing file in turn into the temp folder; StartUpdater calls
		/// DownloadUpdate instead.
		/// </summary>
		public async Task<BuildManifest> DownloadUpdateAsync(Version versionUpdate)
		{
			//Local
			BuildManifest localBuildManifest = BuildManifestGenerator.GenerateFromFolder(LocalInstallationFolder);

			//Server
			BuildManifest serverBuildManifest =
				await WebServiceHelper.DownloadJsonFile<BuildManifest>(GetServerBuildManifestFilePath(versionUpdate));

			//Compare - Version update - Local
			BuildManifest compareToLocal = BuildManifest.CompareFiles(serverBuildManifest, localBuildManifest);
			onApplicationMessage?.Invoke(this, $"Found {compareToLocal.files.Count} files that need to be updated");

			for (int i = 0; i < compareToLocal.files.Count; i++)
			{
				string filename = compareToLocal.files[i].fileName;

				//Report
				onApplicationMessage?.Invoke(this, "Downloading file:" + filename);

				byte[] data = await WebServiceHelper.DownloadFileAsync(
					$"{GetServerApplicationPath()}/{versionUpdate}/{filename}", progress =>
					{
						// Each file gets an equal slice of the progress: with 4 files, file i = 2
						// at half done reports 0.25 * 2 + 0.25 * 0.5 = 0.625.
						float multiplier = 1f / compareToLocal.files.Count;

						onApplicationUpdateProgress?.Invoke(this, multiplier * i + multiplier * progress);
					});

				string tempFilePath = GetLocalTempFilePath(versionUpdate, filename);

				FileHelper.WriteAllBytes(tempFilePath, data);

				//Report
				onApplicationMessage?.Invoke(this, "File Downloaded at:" + tempFilePath);
			}

			return compareToLocal;
		}

		/// <summary>
		/// Downloads the differing files in parallel and checks each against its manifest hash.
		/// With downloadAll the local manifest is empty, so every server file is downloaded.
		/// </summary>
		public async Task<BuildManifest> DownloadUpdate(Version versionUpdate, bool downloadAll = false)
		{
			//Local
			var localBuildManifest = downloadAll
									  ? new BuildManifest { files = new List<BuildManifest.ManifestItem>() }
									  : BuildManifestGenerator.GenerateFromFolder(LocalInstallationFolder);

            //Server
            BuildManifest serverBuildManifest =
				await WebServiceHelper.DownloadJsonFile<BuildManifest>(GetServerBuildManifestFilePath(versionUpdate));
			serverBuildManifest.Sort();

			//Compare - Version update - Local
			BuildManifest compareToLocal = BuildManifest.CompareFiles(serverBuildManifest, localBuildManifest);
			// Returning early also avoids a division by zero in the progress below.
			if (compareToLocal.files.Count == 0)
				return compareToLocal;

			// filesEnded counts every finished attempt for progress, while filesCompleted counts
			// only successful downloads.
			int filesEnded = 0;
			int filesCompleted = 0;
			var errorsLog = new ConcurrentQueue<Exception>();

			// Clears this version's temp folder so files from an earlier attempt cannot mix with
			// the new ones.
			var localBaseDir = $"{GetLocalTempFolderPath()}/{versionUpdate}";
			if (Directory.Exists(localBaseDir))
			{
				Directory.Delete(localBaseDir, true);
			}

			// Parallel.ForEach blocks until all files end, so it runs on a worker thread and the
			// caller's thread stays free.
			await Task.Run(
				() =>
				{
					Parallel.ForEach(
						compareToLocal.files, file =>
						{
							try
							{
#pragma warning disable CS0612
                                var filename = file.fileName;

								// Keeps folders as "/" paths and URL-encodes only the last
								// segment, e.g. data\my file.bin becomes data/my%20file.bin.
								var fileSubDir = Path.GetDirectoryName(filename)?.Replace(@"\", "/");
								var sanitizedFilename = string.IsNullOrWhiteSpace(fileSubDir)
												  ? Url.Encode(Path.GetFileName(filename), false)
												  : fileSubDir + "/" + Url.Encode(Path.GetFileName(filename), false);

								var url = $"{GetServerApplicationPath()}/{versionUpdate}/{sanitizedFilename}";
								var outputFile = GetLocalTempFilePath(versionUpdate, filename);
								// Each worker waits for its own download; a false result is not
								// counted in filesCompleted.
								var downloaded = WebServiceHelper.DownloadFileAndVerify(url, outputFile, file.fileHash)
										   .GetAwaiter().GetResult();
								
								if (downloaded)
									Interlocked.Increment(ref filesCompleted);
#pragma warning restore CS0612
                            }
							catch (Exception e)
							{
								// Errors are queued, not thrown, so the other files keep
								// downloading.
								errorsLog.Enqueue(e);
							}
							finally
							{
								// Progress is the share of files that have ended, each counted once; the
								// lock keeps the reports rising.
								lock (errorsLog)
									onApplicationUpdateProgress?.Invoke(this, (float)++filesEnded / compareToLocal.files.Count);
							}
						}
					);
				}
			);

			// Throws if any file failed or returned false; with only false results the
			// AggregateException holds no inner exceptions.
			if (filesCompleted != compareToLocal.files.Count || errorsLog.Count > 0)
				throw new AggregateException(errorsLog.ToArray());

			await Task.Delay(100);

			return compareToLocal;
		}

        /// <summary>
        /// Copies each file from the version's temp folder into the installation, then deletes the
        /// temp copy; both path builders pass the name through EnsureRelativeFileName.
        /// </summary>
        public void MoveTempFilesToApplication(Version version, BuildManifest downloadManifest)
		{
			for (int i = 0; i < downloadManifest.files.Count; i++)
			{
				string filename = downloadManifest.files[i].fileName;

				string tempFilePath = GetLocalTempFilePath(version, filename);
				string localApplicationPath = GetLocalApplicationFilePath(filename);

                FileHelper.CopyFile(tempFilePath, localApplicationPath);
                FileHelper.DeleteFile(tempFilePath);
            }
		}

		/// <summary>
		/// Swaps the CompareFiles arguments used for downloading, so the local manifest is compared
		/// against the server's, and every file in the result is deleted from the installation.
		/// </summary>
		public async Task CleanApplicationFiles(Version version)
		{
			//Local
			BuildManifest localBuildManifest = BuildManifestGenerator.GenerateFromFolder(LocalInstallationFolder);

			//Server
			BuildManifest serverBuildManifest =
				await WebServiceHelper.DownloadJsonFile<BuildManifest>(GetServerBuildManifestFilePath(version));

			//Compare - Version update - Local
			BuildManifest compareToServer = BuildManifest.CompareFiles(localBuildManifest, serverBuildManifest);

			onApplicationMessage?.Invoke(this, $"Found {compareToServer.files.Count} local application files for deletion");

			for (int i = 0; i < compareToServer.files.Count; i++)
            {
                string filename = compareToServer.files[i].fileName;
                string localApplicationPath = GetLocalApplicationFilePath(compareToServer.files[i].fileName);

                onApplicationMessage?.Invoke(this, "Deleting: " + filename);
				FileHelper.DeleteFile(localApplicationPath);
			}
		}

		/// <summary>
		/// Reads the file version of the executable named by GetExecutableFilePath.
		/// </summary>
		public virtual Version GetCurrentVersion()
		{
			return FileHelper.ReadExecutableVersion(GetExecutableFilePath());
		}

		public void Dispose()
		{
			// Holds no other resources; disposal only cancels the helper's web requests.
			WebServiceHelper.CancellAllRequests();
		}

		public static ServerManifest CreateDummyConfig()
        {
            // A struct local declared without new is allowed here because all three fields are
            // assigned before it is returned.
            ServerManifest serverManifest;
            serverManifest.latestVersion = new Version(2, 0, 3, 0);
            serverManifest.minimumAvailableVersion = new Version(2, 0, 0, 0);
            serverManifest.allAvailableVersions = new List<ApplicationUpdateInfo>();

            serverManifest.allAvailableVersions.Add(new ApplicationUpdateInfo(new Version(2, 0, 0, 0),
                                                                              ApplicationUpdateInfo
                                                                                 .ApplicationVersionType.Alpha,
                                                                              ""));
			serverManifest.allAvailableVersions.Add(new ApplicationUpdateInfo(new Version(2, 0, 1, 0),
																			  ApplicationUpdateInfo
																				 .ApplicationVersionType.Beta,
																			  ""));
			serverManifest.allAvailableVersions.Add(new ApplicationUpdateInfo(new Version(2, 0, 2, 0),
																			  ApplicationUpdateInfo
																				 .ApplicationVersionType.Release,
																			  ""));

			return serverManifest;
        }

		// UTILS
		protected void RaiseMessage(string message)
		{
			onApplicationMessage?.Invoke(this, message);
		}

		/// <summary>
		/// E.g. root R, environment Staging, application Foo on Windows gives R/staging/Foo/Win.
		/// </summary>
		protected virtual string GetServerApplicationPath()
		{
			return $"{GetServerRootPath()}/{EnvironmentName}/{ApplicationName}/{GetPlatformName()}";
		}

		/// <summary>
		/// A non-blank platform setting replaces detection; otherwise the detected platform maps to
		/// its Definitions name, and any other value throws.
		/// </summary>
		protected string GetPlatformName()
		{
			string platformOverride = Settings.GetValue<string>("platform", null);

			if (!string.IsNullOrWhiteSpace(platformOverride))
				return platformOverride;

			switch (PlatformHelper.GetCurrentPlatform())
			{
				case Platforms.Mac:
					return Definitions.MAC_PLATFORM;

				case Platforms.Windows:
					return Definitions.WINDOWS_PLATFORM;

				case Platforms.Linux:
					return Definitions.LINUX_PLATFORM;

				default:
					throw new InvalidOperationException("Unknown Platform");
			}

		}

		/// <summary>
		/// E.g. R/release/Foo/Win/version_manifest.json.
		/// </summary>
		protected string GetServerConfigFilePath() => GetServerApplicationPath() + "/" + Definitions.SERVER_CONFIG_FILE_NAME;

		protected string GetServerBuildManifestFilePath(Version version)
			=> $"{GetServerApplicationPath()}/{version}/{Definitions.BUILD_MANIFEST_FILE_NAME}";

		protected string GetLocalTempFilePath(Version version, string fileName)
			=> $"{GetLocalTempFolderPath()}/{version}/{EnsureRelativeFileName(fileName)}";

		/// <summary>
		/// Splits on both slash kinds and throws for a rooted name or any segment that is exactly
		/// "..", so "a/../b" throws but "a/..b" passes; null or empty names come back unchanged.
		/// </summary>
		private static string EnsureRelativeFileName(string fileName)
		{
			if (!string.IsNullOrEmpty(fileName)
				&& (Path.IsPathRooted(fileName) || Array.IndexOf(fileName.Split('/', '\\'), "..") >= 0))
				throw new InvalidDataException($"Invalid file name in build manifest: {fileName}");

			return fileName;
		}

		/// <summary>
		/// Shared by every version; MoveUpdate deletes all of it.
		/// </summary>
		public string GetLocalTempFolderPath()
		{
			return PersistentFolder + "/tmp/";
		}

		protected string GetLocalApplicationFilePath(string fileName)
			=> LocalInstallationFolder + "/" + EnsureRelativeFileName(fileName);

		/// <summary>
		/// Appends .exe on every platform unless overridden.
		/// </summary>
		protected virtual string GetExecutableFilePath() => LocalInstallationFolder + "/" + ApplicationName + ".exe";
	}
}
