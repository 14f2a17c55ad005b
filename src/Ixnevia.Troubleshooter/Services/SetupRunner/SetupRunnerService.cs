/*
 * Gets the installer onto the machine and runs it. DownloadAndInstall reads a download URL from a
 * web page and clears the work area. It then downloads a .7z archive, unpacks it through the zip
 * helper and runs the unpacked setup silently, sending progress at 25 and 75 and returning success
 * together with a reason string. RunSetup instead runs a setup that is already stored under a
 * version folder, with the version read from the registry and falling back to a per-user value.
 * All collaborators come from the bootstrap service provider at construction.
 */
using Microsoft.Win32;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.ProcessHelper;
using Ixnevia.Troubleshooter.Services.RegistryHelper;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Services.SetupRunner {
    public class SetupRunnerService : ISetupRunnerService {
        /// <summary>
        /// Every collaborator is resolved once in the constructor; with no service provider they
        /// stay null, and the first use inside a method throws.
        /// </summary>
        private readonly IIxneviaServiceProvider _serviceProvider;
        private readonly ILoggerService _logger;
        private readonly IFileSystemService _fileSystemService;
        private readonly IRegistryService _registryService;
        private readonly IProcessHelperService _processHelperService;
        private readonly IDownloadHelper _downloadHelper;
        private readonly IZipHelperService _zipHelper;

        /// <summary>
        /// The base path serves two roles: with "_0.7z" appended it is the archive file, and as a
        /// folder it is where the archive is unpacked. For example,
        /// &lt;CommonApplicationData&gt;\ixnevia\Troubleshooter\IxneviaSetup_0.7z unpacks into
        /// …\IxneviaSetup\.
        /// </summary>
        private static string kBaseNameOfDownloadPath =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + "\\ixnevia\\Troubleshooter\\IxneviaSetup";
        private static string kNameOfDownloadPath =
        $"{kBaseNameOfDownloadPath}_0.7z";
        /// <summary>
        /// The executable that the unpacked archive is expected to contain; its presence is checked
        /// before it is run.
        /// </summary>
        private static string kNameOfSetupExe =
            kBaseNameOfDownloadPath + "\\IxneviaSetup.exe";

        public SetupRunnerService() {
            _serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            _logger = _serviceProvider?.Resolve<ILoggerService>();
            _fileSystemService = _serviceProvider?.Resolve<IFileSystemService>();
            _registryService = _serviceProvider?.Resolve<IRegistryService>();
            _processHelperService = _serviceProvider?.Resolve<IProcessHelperService>();
            _downloadHelper = _serviceProvider?.Resolve<IDownloadHelper>();
            _zipHelper = _serviceProvider?.Resolve<IZipHelperService>();
        }

        /// <summary>
        /// Returns (true, String.Empty) on success. Otherwise it returns false with a
        /// FinishFailReasons name, or the exception message if anything throws. Each step runs only
        /// after the previous one succeeded.
        /// </summary>
        public async Task<Tuple<bool,string>> DownloadAndInstall(
            object sender,
            string installDir,
            EventHandler<TestProgressEventArgs> progressCallback) {
            try {
                _logger.Info("Starting Setup download");

                // GetSetupURL returns null on any failure, which this check turns into
                // FailedObtainingURL.
                var downloadURL = GetSetupURL();
                if (downloadURL == null)
                {
                    _logger.Error("Unable to download obtain setup URL");
                    return new Tuple<bool, string>(false, FinishFailReasons.FailedObtainingURL.ToString());
                }


                // Moves any old archive aside and deletes the old unpack folder, so files from an
                // earlier run cannot satisfy the checks that follow.
                if (!await VerifyAndCleanDir(
                    kNameOfDownloadPath))
                {
                    _logger.Error($"Unable to prepare the download path {kNameOfDownloadPath}");
                    return new Tuple<bool, string>(false, FinishFailReasons.DownloadFailed.ToString());
                }

                // Every occurrence of "zip" in the URL becomes "7z", so a link ending in setup.zip
                // downloads setup.7z.
                var success = await _downloadHelper.DownloadFile(
                    new Uri(downloadURL.Replace("zip", "7z")),
                    kNameOfDownloadPath);
                var downloadedFileExists =
                    await _fileSystemService.ExistsAsync(new FileInfo(kNameOfDownloadPath));
                // The download result is checked before file existence, so a failed download
                // reports DownloadFailed even when a file is present.
                if (!success)
                {
                    _logger.Error($"Unable to download installer setup {downloadURL} into path {kNameOfDownloadPath}");
                    return new Tuple<bool, string>(false, FinishFailReasons.DownloadFailed.ToString());
                }
                
                if (!downloadedFileExists)
                {
                    _logger.Error($"Unable to Find installer setup {downloadURL} into path {kNameOfDownloadPath}");
                    return new Tuple<bool, string>(false, FinishFailReasons.DownloadedFileNotFound.ToString());
                }

              progressCallback?.Invoke(
                sender, 
                new TestProgressEventArgs(
                  25, 
                  "Setup downloaded", 
                  "Fix"));

              _logger.Info("Extracting Setup");

                // Unpacks next to the archive, into the folder that VerifyAndCleanDir just
                // removed.
                var extractSuccessful = await _zipHelper.UnpackWith7z(
                    kNameOfDownloadPath ,
                    kBaseNameOfDownloadPath
                );


                if (!extractSuccessful)
                {
                    _logger.Error($"Unable to extract installer setup {downloadURL} into path {kBaseNameOfDownloadPath}");
                    return new Tuple<bool, string>(false, FinishFailReasons.UnzipFailed.ToString());
                }

                // Extraction can report success without producing the expected executable; this
                // check turns that case into its own failure reason.
                var IxneviaSetupExists = await _fileSystemService.ExistsAsync(new FileInfo(kNameOfSetupExe));
                if (!IxneviaSetupExists)
                {
                    _logger.Error("unable to find Ixnevia setup");
                    return new Tuple<bool, string>(false, FinishFailReasons.unzipedFileNotFound.ToString());
                }

              progressCallback?.Invoke(
                sender,
                new TestProgressEventArgs(
                  75,
                  "Running setup",
                  "Fix"));

              // The installDir argument is accepted but does not affect the arguments that are
              // built.
              string setupArgs = GetSetupArgs(installDir);
                var exitCode = await _processHelperService.RunAsyncAndReturnExitCode(
                    kNameOfSetupExe,
                    setupArgs);

                _logger.Info($"Setup exited with ExitCode: {exitCode}");

                // Any nonzero exit code from the setup counts as failure.
                if (exitCode != 0)
                {
                    _logger.Error("Failed running Ixnevia setup");
                    return new Tuple<bool, string>(false, FinishFailReasons.FailedRunningSetup.ToString());
                }


                return new Tuple<bool, string>(true, String.Empty);
            }
            catch (Exception e) {
                SentryReporter.Instance.Capture(e);
                _logger.Error($"Error while downloading and installing setup: {e}");
                return new Tuple<bool, string>(false, e.Message);
            }
        }

        /// <summary>
        /// Always returns the silent-update argument string, whatever path is passed in.
        /// </summary>
        private string GetSetupArgs(string path)
        {
            return "/S "
                   + "\"/Update\"";
        }

        /// <summary>
        /// Prepares the archive path and unpack folder for a fresh download. It returns false,
        /// after reporting to Sentry, if any file-system step throws.
        /// </summary>
        private async Task<bool> VerifyAndCleanDir(string downloadPath) {
            try {
                var assuredFile = new FileInfo(downloadPath);
                // The archive's parent folder must exist before the download writes into it.
                if (!await _fileSystemService.ExistsAsync(assuredFile.Directory)) {
                    await _fileSystemService.CreateDirectory(assuredFile.Directory);
                }
                if (await _fileSystemService.ExistsAsync(assuredFile))
                {
                    // An existing archive is renamed with the current Unix time in seconds
                    // appended, such as …_0.7z_bak_1700000000, rather than deleted.
                    var backupFileInfo =
                        new FileInfo(
                            $"{downloadPath}_bak_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
                    await _fileSystemService.MoveToAsync(assuredFile, backupFileInfo);
                }
                // Removes the previous unpack folder so that a stale setup executable cannot pass
                // the existence check after extraction.
                if (await _fileSystemService.ExistsAsync(new DirectoryInfo(kBaseNameOfDownloadPath)))
                {
                    await _fileSystemService.DeleteAsync(new DirectoryInfo(kBaseNameOfDownloadPath));
                }

                return true;
            } catch (Exception e) {
                SentryReporter.Instance.Capture(e);
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when no version folder or setup executable is found; otherwise it returns the
        /// setup's own exit code.
        /// </summary>
        public async Task<int> RunSetup(string installDir) {
            var setupFilepath = await GetSetupFilePath();

            _logger.Info("SetupPath" + setupFilepath);

            if (setupFilepath == String.Empty) {
                return -1; 
            }

            var exists = await _fileSystemService.ExistsAsync(new FileInfo(setupFilepath));
            if (!exists)
            {
                return -1;
            }

            string setupArgs = GetSetupArgs(installDir);
            return await _processHelperService.RunAsyncAndReturnExitCode(
              setupFilepath,
              setupArgs);
        }

        /// <summary>
        /// Builds &lt;CommonApplicationData&gt;\Ixnevia\Setup\&lt;version&gt;\IxneviaSetup.exe. It
        /// returns String.Empty only when the version folder is missing, and does not check the
        /// file itself.
        /// </summary>
        private async Task<string> GetSetupFilePath() {
            var version = await GetOwVersionFromRegistry();

            var rootLocation = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData);

            var setupFileLocation =
                rootLocation + "\\Ixnevia\\Setup\\" + version + "\\";

            var exists = await _fileSystemService.ExistsAsync(new DirectoryInfo(setupFileLocation));

            _logger.Info($"Setup File Location: {setupFileLocation}, Exists: {exists}");

            if (!exists) {
                return String.Empty;
            }

            return setupFileLocation + "IxneviaSetup.exe";
        }

        /// <summary>
        /// Reads CurrentVersion from the 64-bit local-machine key, or from the Wow6432Node key when
        /// the first does not open.
        /// </summary>
        private async Task<string> GetOwVersionFromRegistry() {
            try {
                var registryKey = await _registryService.
                  LocalMachineOpenKey("SOFTWARE\\Ixnevia", false);

                if (registryKey == null) {
                    registryKey =
                        await _registryService.LocalMachineOpenKey(
                            "SOFTWARE\\Wow6432Node\\Ixnevia", false);
                }

                using (registryKey)
                {
                    // If neither key opened, or CurrentVersion is absent, this line throws and the
                    // catch block takes over.
                    return registryKey.GetValue("CurrentVersion").ToString();
                }
            }
            catch (Exception ex) {
                SentryReporter.Instance.Capture(ex);
                _logger.Error(
                  $"Error while obtaining local machine ixnevia registry key {ex}");
                // Fallback: LastRunVersion under the current user's key. The null-conditional
                // calls make a missing key or value return null instead of throwing.
                var owKey = await _registryService.
                    CurrentUserOpenKey(@"SOFTWARE\Ixnevia\Ixnevia");

                return owKey?.GetValue("LastRunVersion")?.ToString();
            }
        }

        /// <summary>
        /// Fetches a page and takes its first double-quoted string as the setup URL. It returns
        /// null, after logging, on any network or parsing failure.
        /// </summary>
        private string GetSetupURL() {
            try {
                var request =
                    (HttpWebRequest) WebRequest.Create(
                        @"https://content.example/downloads/setup/latest/regular.html");
                request.Method = "GET";

                var response = (HttpWebResponse) request.GetResponse();
                var sr = new StreamReader(response.GetResponseStream(),
                    Encoding.UTF8);

                var html = sr.ReadToEnd();
                sr.Close();
                response.Close();

                // Matches a quote, at least one character taken lazily, and a closing quote that
                // has no backslash before it. For example, in <a href="dl/setup.zip"> it matches
                // "dl/setup.zip".
                var reg = new Regex("\".+?(?<!\\\\)\"");
                var matchCollection = reg.Matches(html);

                // Strips the quotes from the first match. A page with no quoted string throws here
                // and returns null through the catch.
                return matchCollection[0].Value.Replace("\"", "");
            }
            catch (Exception ex) {
                SentryReporter.Instance.Capture(ex);
                _logger.Error($"Error while obtaining download URL from html, {ex}");
                return null;
            }
        }
        void DownloadFileProgress(object sender,
            DownloadProgressChangedEventArgs e) {
        }
    }
}
