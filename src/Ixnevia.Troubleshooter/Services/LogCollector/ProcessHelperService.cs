/*
 * Starts external programs with fallbacks, and runs an executable to get its exit code. StartAsync
 * checks whether the file exists, then tries Process.Start up to three times: as given, with the
 * open verb, and without shell execution. RunAsyncAndReturnExitCode connects an Exited handler to
 * a TaskCompletionSource, so the caller awaits the exit code instead of blocking.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Services.LogCollector
{
    using Ixnevia.Troubleshooter.Plugin;
    using Ixnevia.Troubleshooter.Plugin.Services;
    using Ixnevia.Troubleshooter.Services.FileSystem;
    using Ixnevia.Troubleshooter.Services.ProcessHelper;

    internal class ProcessHelperService : IProcessHelperService
    {
        private readonly IIxneviaServiceProvider _serviceProvider;

        private readonly ILoggerService _logger;

        private readonly IFileSystemService _fileSystemService;

        public ProcessHelperService()
        {
            this._serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            this._logger = this._serviceProvider?.Resolve<ILoggerService>();
            this._fileSystemService = this._serviceProvider?.Resolve<IFileSystemService>();
        }

        public async Task<Process> StartAsync(ProcessStartInfo info, bool isURI = false)
        {
            return await Task.Run(
                async () =>
                    {
                        var fileExists = true;
                        try
                        {
                            // Path.Combine returns FileName alone when it is rooted, so a full
                            // path such as DxDiag's is checked as given.
                            string filePath = Path.Combine(info.WorkingDirectory, info.FileName);
                            bool fileFound = await this._fileSystemService.ExistsAsync(new FileInfo(filePath));

                            // A URI is not a file, so isURI skips the missing-file note. The start
                            // is attempted either way.
                            if (!isURI && !fileFound)
                            {
                                this._logger.Info("Start process for non existing file:" + filePath);
                                fileExists = false;
                            }

                            return Process.Start(info);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // For a file already found missing, a failed start returns null
                                // instead of retrying.
                                if (!fileExists)
                                {
                                    return null;
                                }

                                this._logger.Error($"Failed run process {info.FileName}" + ex + " trying with verb open");
                                // Changing Verb alters the caller's ProcessStartInfo, and the
                                // change remains after this call.
                                info.Verb = "open";
                                return Process.Start(info);
                            }
                            catch (Win32Exception notApp)
                            {
                                // Without shell execution there is no further fallback, so the
                                // Win32Exception goes to the caller. Other exception types from
                                // the retry also propagate.
                                if (!info.UseShellExecute)
                                {
                                    throw notApp;
                                }

                                // Last attempt: start directly without the shell. Any exception
                                // from this start propagates.
                                info.UseShellExecute = false;
                                return Process.Start(info);
                            }
                        }
                    });
        }

        /// <summary>
        /// Runs the executable and awaits the process exit.
        /// </summary>
        /// <param name="fileName">Full path of the executable.</param>
        /// <param name="arguments">Arguments to run the executable with.</param>
        /// <returns>Exit code of the process that ran.</returns>
        public Task<int> RunAsyncAndReturnExitCode(string fileName, string arguments)
        {
            return Task.Run(
                () =>
                    {
                        try
                        {
                            // The task completes from the Exited event, not from this lambda.
                            // Task.Run unwraps it, so the method's task ends with the exit code.
                            var tcs = new TaskCompletionSource<int>();
                            var process = new Process()
                                          {
                                              StartInfo = { FileName = fileName, Arguments = arguments },
                                              EnableRaisingEvents = true
                                          };
                            // Exited fires only because EnableRaisingEvents is set. The handler is
                            // attached before Start so an early exit is not missed.
                            process.Exited += (sender, args) =>
                                {
                                    tcs.SetResult(process.ExitCode);
                                    // The exit code is read before the Process is disposed.
                                    process.Dispose();
                                };

                            process.Start();

                            return tcs.Task;
                        }
                        catch (Exception e)
                        {
                            this._logger.Error($"Exception while trying to run process: {e}");
                            SentryReporter.Instance.Capture(e);
                            // Start failures are logged, reported to SentryReporter and returned
                            // as a faulted task rather than thrown.
                            return Task.FromException<int>(e);
                        }
                    });
        }
    }
}
