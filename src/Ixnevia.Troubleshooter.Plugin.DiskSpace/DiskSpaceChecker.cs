using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.RegistryHelper;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Plugin.DiskSpace
{
    /// <summary>
    /// A plugin for checking if the disk size is enough for installation
    /// </summary>
    public class DiskSpaceChecker : ITroubleshooterPlugin
    {
        #region Public Methods

        /// <summary>
        /// (This value is in GB)
        /// </summary>
        public const double MinDiskSizeInGB = 0.3;
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly IFileSystemService _fileSystemService;
        private readonly IRegistryService _registryService;

        /// <summary>
        /// A short name for the plugin - preferably no more than 20 chars
        /// </summary>
        public string Name => "Disk Space";

        /// <summary>
        /// A short plugin description
        /// </summary>
        public string Description => "Verifies that there is sufficient space on your hard drive for Ixnevia installation";

        /// <summary>
        /// Gets the order preference. (Used for executing higher priority plugins first)
        /// </summary>
        public OrderPreference OrderPreference => OrderPreference.Normal;

        /// <summary>
        /// A plugin category (Ixnevia,Game)
        /// </summary>
        public Category Category => Category.Ixnevia;

        /// <summary>
        /// A text that will be displayed in case of issue
        /// </summary>
        public string IssueText => "Not enough space available on your (%drive%) Drive. Clear your disk space and re-run the troubleshooter";
        /// <summary>
        /// Message indicating a test progress change
        /// </summary>
        public event EventHandler<TestProgressEventArgs> TestProgressChanged;

        /// <summary>
        /// Message indicating a test has completed
        /// </summary>
        public event EventHandler<TestCompletedEventArgs> TestCompleted;

        public DiskSpaceChecker(IIxneviaServiceProvider serviceResolver)
        {
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
            _fileSystemService = serviceResolver?.Resolve<IFileSystemService>();
            _registryService = serviceResolver?.Resolve<IRegistryService>();
        }

        /// <summary>
        /// Runs the "Disk Space" test 
        /// </summary>
        /// <returns>Test result that indicates if the test passed and closing texts</returns>
        public async Task<TestResult> RunTestAsync()
        {
            TestResult testResult;
            // Any exception ends in a failed result instead of propagating, so the progress and
            // completion events below are still raised.
            try
            {
                // Sets default values - True result and "No Issue" message
                var result = true;
                // Free space is divided by 10^9, so the limit is decimal. 0.3 GB means a drive
                // with fewer than 300,000,000 free bytes fails.
                var message = "No Issues Detected";

                // Gets all drives, needed later if Ixnevia isn't installed
                var allDrives = DriveInfo.GetDrives();

                // Gets the Ixnevia directory path
                var ixneviaDirectory = await GetOwDirectoryPath();

                // Gets the path root directory, as fallback
                var rootDrive = await _fileSystemService.GetPathRoot(Environment.SystemDirectory);

                // if Ixnevia isn't installed, checks for the root directory
                if (ixneviaDirectory == null)
                {

                    // Gets only the root drive
                    var rootDriveInfo = new DriveInfo(rootDrive);

                    // Checks for Minimum requirements
                    if (rootDriveInfo.AvailableFreeSpace / 1000000000.0 < MinDiskSizeInGB)
                    {
                        // Changes values to negative if there's not enough space left
                        result = false;
                        // DriveInfo.ToString returns the drive name, so the message reads like
                        // "(C:\) Drive".
                        message = IssueText.Replace("%drive%", rootDriveInfo.ToString());
                    }
                }
                else
                {
                    // Gets the Ow directory drive
                    var owDriveName = await GetDriveFromPath(ixneviaDirectory);

                    // Expected-to-check drives count
                    int checkedDrives = allDrives.Length;

                    // For each drive - check for minimum disk space
                    foreach (var drive in allDrives)
                    {
                        // Changes progress
                        TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100 / checkedDrives, $"Checking drive {drive.Name} ", "Test"));

                        // Check drive full name
                        var fullNameDrive = drive.RootDirectory.FullName;

                        // If the current drive isn't the Ow drive and is not the system drive, skip this drive
                        if (fullNameDrive != owDriveName && fullNameDrive != rootDrive)
                        {
                            // Skipped drives do not lower checkedDrives, so the progress value
                            // rises only after a matching drive. With 4 drives the first report is
                            // 100/4 = 25, and after one checked drive it is 100/3 = 33 (integer
                            // division).
                            continue;
                        }

                        // Verify that either the current Ow drive is the system (Environment) drive, 
                        // or the current Ow drive is the OwInstallation drive
                        if (fullNameDrive == owDriveName || fullNameDrive == rootDrive)
                        {
                            // Checks for Minimum requirements
                            if (drive.AvailableFreeSpace / 1000000000.0 < MinDiskSizeInGB)
                            {
                                // Changes values to negative if there's not enough space left
                                result = false;
                                // The string comparisons above are exact and case-sensitive, so
                                // the drive is named only when the path root text matches
                                // RootDirectory.FullName.
                                message = IssueText.Replace("%drive%", fullNameDrive);
                                // Stops at the first drive that is short of space. Only that drive
                                // is named, and no further per-drive progress is reported.
                                break;
                            }
                        }

                        // A checked drive decreases the expected drives count
                        checkedDrives--;
                    }
                }

                // Return a result for this specific test
                testResult = new TestResult(result, message);
            }
            catch (Exception e)
            {
                // Capture error in sentry
                SentryReporter.Instance.Capture(e);

                // Log exception
                _logger.Error($"Error while performing check - {Name} - {e} ");
                // With "Disk Space" as the name, this sends the agent "Disk-Space.RunTestAsync".
                TrackException("RunTestAsync", this);
                testResult = new TestResult(false, "Error while performing check");
            }

            // Changes progress
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Test complete", "Test"));

            // Marks the test as completed
            TestCompleted?.Invoke(this, new TestCompletedEventArgs(testResult));

            // The same result has already been delivered through TestCompleted, after a 100
            // progress report, on pass, fail and error alike.
            return testResult;
        }

        /// <summary>
        /// Queries the registry for Ixnevia InstallFolder
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetOwDirectoryPath()
        {
            // A null return sends the test down the system-drive-only branch.
            return await GetRegistryValueFromLocalMachine("InstallFolder");
        }
        #endregion


        #region Private Methods

        /// <summary>
        /// Queries the registry for a specific value from LocalMachine
        /// </summary>
        /// <param name="ValueName">The value's name to query</param>
        /// <returns></returns>
        private async Task<string> GetRegistryValueFromLocalMachine(string ValueName)
        {
            // Any failure while opening or reading yields null, the same as "not installed".
            try
            {
                // The Wow6432Node key is tried first. The second key is opened only when the first
                // returns null.
                var ixnevia =
                    await _registryService.LocalMachineOpenKey(@"SOFTWARE\Wow6432Node\Ixnevia", false) ??
                    await _registryService.LocalMachineOpenKey(@"SOFTWARE\Ixnevia", false);

                if (ixnevia == null)
                {
                    return null;
                }

                // A missing value makes GetValue return null, so ToString throws and the catch
                // below returns null.
                return ixnevia.GetValue(ValueName).ToString();
            }
            catch
            {
                // The value couldn't be read
                return null;
            }
        }

        /// <summary>
        /// Queries the Ow directory for getting the drive it's installed on
        /// </summary>
        /// <param name="path">OW directory path</param>
        /// <returns></returns>
        private async Task<string> GetDriveFromPath(string path)
        {

            // FullName turns a relative path into an absolute one against the current directory
            // before the root is taken. An invalid path throws here and is caught by RunTestAsync.
            FileInfo fileInfo = new FileInfo(path);


            return await _fileSystemService.GetPathRoot(fileInfo.FullName);
        }


        /// <summary>
        /// Tracks an exception using the analytics service
        /// </summary>
        /// <param name="component">The component that generated the exception</param>
        /// <param name="sender">The test that generated the exception</param>
        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // Spaces in the plugin name become hyphens in the analytics agent.
            var analyticsAgent = $"{sender.Name.Replace(' ', '-')}.{component}";
            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, analyticsAgent, true);
        }
        #endregion
    }
}
