/*
 * Checks for and repairs the 64-bit Visual C++ redistributable as a troubleshooter plugin. The
 * test runs a checker executable from the working directory and treats any nonzero exit code as an
 * issue. The fix reuses the installer at a fixed path under the common application data folder, or
 * downloads it there first. It then verifies the installer's signature, runs it quietly in repair
 * mode and maps its exit code to a result. Both paths report progress and completion through
 * events, and on an exception they capture it with the Sentry reporter, log it and send analytics
 * before returning a failed result.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.DownloadHelper.EventArgs;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.ProcessHelper;

namespace Ixnevia.Troubleshooter.Plugin.VCRedistChecker
{
    /// <summary>
    /// Implements the fixable plugin contract; Name, Description, Category and OrderPreference are
    /// fixed values, and IssueText is always empty.
    /// </summary>
    public class OWRedistChecker : IFixableTroubleshooterPlugin
    {
        private readonly ILoggerService _logger;

        private readonly IAnalyticsService _analyticsService;
        private readonly IDownloadHelper _downloadHelper;
        private readonly IFileSystemService _fileSystemService;
        private readonly IProcessHelperService _processHelperService;
        private readonly ISignatureHelperService _signatureHelper;

        public string Name => "C++ Redistributable Tester";
        public string Description => "Verifies that C++ Redistributable is installed";
        public Category Category => Category.Ixnevia;
        public OrderPreference OrderPreference => OrderPreference.Medium;
        public string IssueText => "";

        public event EventHandler<TestCompletedEventArgs> FixCompleted;
        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;
        /// <summary>
        /// The file name RunTestAsync looks for in the current working directory, which is not
        /// necessarily the folder of this assembly.
        /// </summary>
        private string kNameOfRedistChecker = "checkRedist_package.exe";
        /// <summary>
        /// One installer location is shared by the existence check, the download target, the
        /// signature check and the process run, so an installer left by an earlier fix is reused
        /// without downloading again.
        /// </summary>
        private string kNameOfDownloadPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+ @"\ixnevia\Troubleshooter\vcRedist.exe";

        public OWRedistChecker(IIxneviaServiceProvider serviceResolver)
        {
            // With a null resolver, every service field stays null.
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService=serviceResolver?.Resolve<IAnalyticsService>();
            _downloadHelper=serviceResolver?.Resolve<IDownloadHelper>();
            _fileSystemService=serviceResolver?.Resolve<IFileSystemService>();
            _processHelperService= serviceResolver?.Resolve<IProcessHelperService>();
            _signatureHelper = serviceResolver?.Resolve<ISignatureHelperService>();
        }

        public async Task<TestResult> RunFixAsync()
        {
            TestResult result = new TestResult(true,null);
            try
            {

                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(10, "Starting Fix", "Fix"));

                // Kept when the download fails; a run of the installer returns its own result.
                result = new TestResult(false, "Download VC redist installer manually");
                //Dowload VCRedist
                _logger.Info("Downloading https://aka.ms/vs/17/release/vc_redist.x64.exe");
                // If the installer is already present, the download is skipped and the installer
                // runs at once; otherwise its folder is created before downloading into it.
                if (await _fileSystemService.ExistsAsync(new FileInfo(kNameOfDownloadPath)) == false)
                {
                    _logger.Warn($"File, {kNameOfDownloadPath} was not found in temp folder");
                    await _fileSystemService.CreateDirectory(new FileInfo(kNameOfDownloadPath).Directory);
                    bool downloadSuccessful = await _downloadHelper.DownloadFile(new Uri("https://aka.ms/vs/17/release/vc_redist.x64.exe"), kNameOfDownloadPath);

                    TestProgressChanged?.Invoke(this, new TestProgressEventArgs(50, "Running VCRedistSetup", "Fix"));

                    // A failed download falls through with the manual-download result set above,
                    // and the closing lines of the method report it.
                    if (downloadSuccessful)
                    {
                        // Returning here skips the closing events below, because
                        // RunExecutableAndHandleExitCode raises its own progress and FixCompleted
                        // events, so completion is not reported twice.
                        return await RunExecutableAndHandleExitCode();
                    }
                   

                }
                else
                {
                    _logger.Info("File Found, https://aka.ms/vs/17/release/vc_redist.x64.exe");
                    return await RunExecutableAndHandleExitCode();
                }          

            }
            catch (Exception e)
            {
                // Any exception, including one thrown during the installer run, ends here, and the
                // failure is then reported through the closing events.
                SentryReporter.Instance.Capture(e);
                _logger.Error($"Error while fixing vcredist, error details: {e}");
                result = new TestResult(false, "Unable to resolve issue");
                TrackException("RunFixAsync", this);
            }
            
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Fix complete", "Fix"));
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));
            return result;
        }

        /// <summary>
        /// RunTestAsync
        /// </summary>
        public async Task<TestResult> RunTestAsync()
        {
            // The check runs on a thread-pool task, so its progress and completion events are
            // raised from that thread and not from the caller's.
            return await Task.Run(async () =>
            {
                bool success = true;
                string message = "No Issues Detected";
                TestResult testResult;
                try
                {

                    // Validate if the executable is in the same on mtservice
                    var relativePathToExe = Path.Combine(Directory.GetCurrentDirectory(), kNameOfRedistChecker);
                    // A missing checker throws a bare Exception, which the catch turns into a
                    // failed result carrying that exception's default message.
                    if (!await _fileSystemService.ExistsAsync(new FileInfo(relativePathToExe)))
                        throw new Exception();

                    int  exitCode = await _processHelperService.RunAsyncAndReturnExitCode(relativePathToExe, "");

                    _logger.Info($"RedistCheker exited with exit Code:{exitCode}");
                    // Only a zero exit code counts as healthy; any other value, negative ones
                    // included, is reported as a detected issue, and the code itself is only
                    // logged.
                    if (exitCode != 0)
                    {
                        success = false;
                        message ="c++ redistributable error detected";
                    }

                     testResult = new TestResult(success, message);

                }
                catch (Exception e)
                {
                    SentryReporter.Instance.Capture(e);
                    testResult = new TestResult(false, e.Message);
                    _logger.Error($"Error while performing check - {this.Name} - {e} ");
                    TrackException("RunTestAsync", this);

                }

                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, testResult.Details, "Test"));
                TestCompleted?.Invoke(this, new TestCompletedEventArgs(testResult));
                return testResult;

            
            });
        }

        /// <summary>
        /// On a download error, this opens the installer URL through the shell and reports failure;
        /// otherwise it runs the installer, whose result goes out only through events, since an
        /// async void method returns nothing.
        /// </summary>
        private async void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if(e.Error != null)
            {
                Process.Start("https://aka.ms/vs/17/release/vc_redist.x64.exe");
                TestResult failedResult=new TestResult(false, "Unable to fix automatically");
                FixCompleted?.Invoke(this, new TestCompletedEventArgs(failedResult));
                return;
            }
            await RunExecutableAndHandleExitCode();
        }

        private void DownloadFileProgress(object sender, CronetDownloadProgressChangedEventArgs e)
        {
            // Halves the download percentage so the download fills the first half of the fix
            // progress; integer division turns 80 into 40 and 5 into 2.
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(e.ProgressPercentage / 2, "Downloading Package...", "Fix"));
        }

        /// <summary>
        /// Runs the installer at kNameOfDownloadPath quietly, in repair mode and without
        /// restarting, and turns its exit code into a result.
        /// </summary>
        private async Task<TestResult>  RunExecutableAndHandleExitCode()
        {
            // Invoke 100% test progress
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Running Package", "Fix"));

            // start process and wait for it to exit
            TestResult testResult;
            // An installer whose signature does not verify is never run, and the fix fails.
            int exitCode = await _signatureHelper.IsSigned(kNameOfDownloadPath)
                ? await _processHelperService.RunAsyncAndReturnExitCode(kNameOfDownloadPath, "/q /norestart /repair")
                : -1;
            _logger.Info($"Process Exited, ExitCode: {exitCode}");
            // Exit code 3010 counts as a success that needs a restart and 0 as a plain success;
            // anything else, including the -1 used for an unsigned file, is a failure.
            if (exitCode == 3010)
            {
                testResult = new TestResult(true, "Fix successfull, restart required");

            }
            else if (exitCode == 0)
            {
                testResult = new TestResult(true, "Fix successfull");
            }
            else
            {
                testResult = new TestResult(false, "Unable to fix automatically");
            }

            // Raising the events here lets both the direct returns in RunFixAsync and
            // DownloadFileCompleted report the outcome.
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, testResult.Details, "Fix"));
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(testResult));
            return testResult;
        }

        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // For this plugin and the component "RunFixAsync", the action is
            // "C++-Redistributable-Tester.RunFixAsync"; only the spaces are replaced.
            var action = sender.Name.Replace(' ', '-') + '.' + component;

            // Report exception.
            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, action, true);
        }
    }
}
