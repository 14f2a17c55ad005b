/*
 * Gathers diagnostics into a timestamped zip on the desktop and selects it in Explorer.
 * CollectLogs first makes sure a DxDiag report is in the local log folder. It then adds the log
 * files written in the last three days, plus optional folders: app logs, crashes, crash dumps, the
 * common application data log folder and the working directory's logs folder. Each optional folder
 * is added only when it exists, and a failure to add one is logged without stopping the rest. Any
 * other failure, including one from the DxDiag step, is logged and retried once after a second.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Threading;

namespace Ixnevia.Troubleshooter.Services.LogCollector
{
    using System.Collections.Generic;

    using Ixnevia.Troubleshooter.Plugin;
    using Ixnevia.Troubleshooter.Plugin.Services;
    using Ixnevia.Troubleshooter.Services.DxdiagHelper;

    internal class LogCollectorService : ILogCollectorService
    {
        /// <summary>
        /// The zip is saved directly into the user's desktop folder.
        /// </summary>
        private static readonly string kDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        private static readonly string ixneviaAppData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixnevia");

        private static readonly string loggerPath = Path.Combine(ixneviaAppData, "Log");

        private static readonly string crashesPath = Path.Combine(ixneviaAppData, "Crashes");

        private static readonly string crashesDumpsPath = Path.Combine(ixneviaAppData, "CrashDumps");

        private static readonly string programDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Ixnevia");

        private readonly IIxneviaServiceProvider _serviceProvider;

        private readonly ILoggerService _logger;

        public LogCollectorService()
        {
            this._serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            this._logger = this._serviceProvider?.Resolve<ILoggerService>();
        }

        public void CollectLogs(bool performRetry = false)
        {
            try
            {
                // Copies the cached DxDiag report into the log folder unless dxdiag.txt is already
                // there, so the file listing read next can include it.
                DXDiagHelper.EnsureDxDiag(Path.Combine(loggerPath, "dxdiag.txt"));
                var logFilePaths = GetLogsFilesToUpload(loggerPath);
                using (var zip = new ZipFile())
                {
                    zip.AddFiles(logFilePaths, ".");
                    if (Directory.Exists(loggerPath + "\\Apps"))
                    {
                        try
                        {
                            zip.AddDirectory(loggerPath + "\\Apps", "Apps");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Error while adding apps to zip: {ex}");
                        }
                    }

                    if (Directory.Exists(crashesPath))
                    {
                        try
                        {
                            zip.AddDirectory(crashesPath, "crashes");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Error while adding crashes to zip: {ex}");
                        }
                    }

                    if (Directory.Exists(crashesDumpsPath))
                    {
                        try
                        {
                            zip.AddDirectory(crashesDumpsPath, "CrashDumps");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Error while adding crasheDumps to zip: {ex}");
                        }
                    }

                    if (Directory.Exists(programDataDir + "\\Log"))
                    {
                        try
                        {
                            zip.AddDirectory(programDataDir + "\\Log", "Installer");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Error while adding Logs to zip: {ex}");
                        }
                    }

                    // This path is relative to the process's current directory, so the result
                    // depends on where the tool was started.
                    if (Directory.Exists(Directory.GetCurrentDirectory() + "\\logs"))
                    {
                        try
                        {
                            zip.AddDirectory(Directory.GetCurrentDirectory() + "\\logs", "Troubleshooter logs");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Error while adding Logs to zip: {ex}");
                        }
                    }

                    // This is the same folder as programDataDir plus \Log, so when it exists its
                    // files are added under both Installer and setup logs.
                    var installerLogDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                                          + "\\Ixnevia\\Log";
                    if (Directory.Exists(installerLogDir))
                    {
                        try
                        {
                            zip.AddDirectory(installerLogDir, "setup logs");
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Error while adding Logs to zip: {ex}");
                        }
                    }

                    // The timestamp is to the second, which keeps repeated collections from
                    // sharing a name, e.g. "IxneviaLogs_2024-01-05_14-03-09.zip".
                    var zipFileName = $"IxneviaLogs_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip";

                    var zipPath = kDesktopPath + "\\" + zipFileName;
                    // An exception here or while starting Explorer goes to the outer catch and its
                    // one retry.
                    zip.Save(zipPath);
                    var argument = "/select,\"" + zipPath + "\"";
                    // The /select argument opens Explorer on the desktop with the new zip
                    // highlighted.
                    Process.Start("explorer.exe", argument);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while collecting Logs: {ex}");
                // performRetry is true on the second attempt, so a failure there is only logged
                // and the method stops after two tries.
                if (!performRetry)
                {
                    Thread.Sleep(1000);
                    this.CollectLogs(performRetry: true);
                }
            }
        }

        /// <summary>
        /// Returns the top-level files of path whose last write is at most pastDays days old, e.g.
        /// 3.0 days passes and 3.1 does not. Any error, such as a missing folder, gives an empty
        /// list.
        /// </summary>
        private static IEnumerable<string> GetLogsFilesToUpload(string path, int pastDays = 3, bool includeDMP = true)
        {
            try
            {
                return Directory.GetFiles(path)
                    .Where(x => (DateTime.Now - new FileInfo(x).LastWriteTime).TotalDays <= pastDays).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
