/*
 * Checks whether the current Windows user can read each Ixnevia folder and, when a deny rule is
 * the cause, rewrites that folder's access list. RunTestAsync builds the folder list once through
 * SetIxneviaDirectories: the registry install folder plus fixed common, program-data and per-user
 * folders. It then asks DirectoryHasPermission for Read on each folder that exists. Failing
 * folders go into MissingPermissions, and the deny rules that caused them go into
 * MissingPermissionsRules as PathRules. RunFixAsync works only on what the last test left in these
 * lists, passing each recorded rule to SetFolderPermissions. Both runs report through progress and
 * completion events, logging, error capture and analytics.
 */
using System;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.RegistryHelper;
using System.IO;

namespace Ixnevia.Troubleshooter.Plugin.PermissionsChecker
{
    public class Permissions : IFixableTroubleshooterPlugin
    {
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly IRegistryService _registryService;
        private readonly IFileSystemService _fileSystemService;
        public string Name => "Permissions checker";
        public string Description => "Verifies that Ixnevia has the required system permissions";
        public OrderPreference OrderPreference => OrderPreference.Medium;
        public Category Category => Category.Ixnevia;

        public event EventHandler<TestCompletedEventArgs> FixCompleted;
        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;

        /// <summary>
        /// Folders that exist but failed the Read check in the last test; emptied at the start of
        /// every test run.
        /// </summary>
        readonly ArrayList MissingPermissions = new ArrayList();
        /// <summary>
        /// Holds one entry per deny rule that made a folder fail; a folder that failed only for
        /// lack of a matching allow rule has no entry, so this list can be shorter than
        /// MissingPermissions.
        /// </summary>
        readonly ArrayList MissingPermissionsRules = new ArrayList();
        /// <summary>
        /// Folders to check; filled on the first test and then reused for the life of the object,
        /// since it is only rebuilt while empty.
        /// </summary>
        readonly ArrayList OwDirectories = new ArrayList();

        public string IssueText => "";

        /// <summary>
        /// Each service is resolved once here; a null provider leaves every service null.
        /// </summary>
        public Permissions(IIxneviaServiceProvider serviceResolver)
        {
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
            _registryService = serviceResolver?.Resolve<IRegistryService>();
            _fileSystemService = serviceResolver?.Resolve<IFileSystemService>();
        }

        /// <summary>
        /// Uses the lists left by the last RunTestAsync, so before any test, or after a clean one,
        /// it reports success with nothing done. That early return happens before the 100% progress
        /// and FixCompleted events, which are raised only on the other paths.
        /// </summary>
        public async Task<TestResult> RunFixAsync()
        {
            var result = new TestResult(true, "nothing to fix");
            var statusMessage = "Fixing";
            try
            {
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(10, "Starting Fix", "Fix"));
                if (MissingPermissions.Count == 0)
                {
                    return result;
                }
                else
                {
                    // Each recorded rule is fixed in turn. The fix succeeds only when every folder
                    // that failed the test has a deny rule recorded and every rule is fixed.
                    var allSuccessful = MissingPermissionsRules.Count == MissingPermissions.Count;
                    // Example: two folders failed but only one through a deny rule; allSuccessful
                    // starts false because 1 differs from 2, and it stays false even if that one
                    // rule is fixed.
                    foreach (PathRules rulesPath in MissingPermissionsRules)
                    {
                        var isSuccessful = SetFolderPermissions(rulesPath);
                        if (isSuccessful)
                        {
                            statusMessage = "Issue has been resolved";
                        }
                        else
                        {
                            statusMessage = "Unable to resolve issue";
                        }
                        _logger.Info("Directory Permissions Fix result, " + statusMessage);
                        allSuccessful &= isSuccessful;
                    }

                    // The final message reflects the combined result and replaces whatever the
                    // last loop pass set.
                    statusMessage = allSuccessful ? "Issue has been resolved" : "Unable to resolve issue";
                    result = new TestResult(allSuccessful, statusMessage);
                }
            }
            catch (Exception ex)
            {
                // SetFolderPermissions catches its own exceptions, so anything reaching here comes
                // from elsewhere in the fix and marks the whole fix as failed.
                SentryReporter.Instance.Capture(ex);
                statusMessage = "Unable to resolve issue";
                result = new TestResult(false, "Exception");
                _logger.Error($"Error while performing check - {Name} - {ex} ");
                TrackException("RunFixAsync", this);
            }

            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, statusMessage, "Fix"));
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));
            return result;
        }

        /// <summary>
        /// Returns a failed "Issues Detected!" result when any existing folder fails Read. Errors,
        /// including failure to build the folder list, produce a failed result instead of
        /// propagating, and both closing events fire in every case.
        /// </summary>
        public async Task<TestResult> RunTestAsync()
        {
            TestResult result;
            try
            {
                // Both lists are cleared first so each run reflects only the current state, and
                // RunFixAsync sees only this run's findings.
                MissingPermissions.Clear();
                MissingPermissionsRules.Clear();
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(0, "", "Test"));
                // The short-circuit skips SetIxneviaDirectories once the list has been filled.
                if (OwDirectories.Count == 0 && !await SetIxneviaDirectories())
                {
                    throw new Exception("Unable to list the Ixnevia folders");
                }

                foreach (string path in OwDirectories)
                {
                    // A missing folder is logged and skipped, not counted as a failure.
                    if (!await _fileSystemService.ExistsAsync(new DirectoryInfo(path)))
                    {
                        _logger.Error("Path not found: " + path);
                        continue;
                    }

                    if (!DirectoryHasPermission(path, FileSystemRights.Read))
                    {
                        _logger.Error("Permissions denied for path: " + path);
                        MissingPermissions.Add(path);
                    }
                }

                if (MissingPermissions.Count > 0)
                {
                    result = new TestResult(false, "Issues Detected!");
                }
                else
                {
                    result = new TestResult(true, "No Issues Detected");
                }
            }
            catch (Exception ex)
            {
                SentryReporter.Instance.Capture(ex);
                result = new TestResult(false, "Error while performing check");
                _logger.Error($"Error while performing check - {Name} - {ex} ");
                TrackException("RunTestAsync", this);
            }

            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Test complete", "Test"));
            TestCompleted?.Invoke(this, new TestCompletedEventArgs(result));
            return result;
        }

        /// <summary>
        /// Builds the folder list. It takes the registry install folder when present, then the
        /// Ixnevia folders under Program Files (x86)\Common Files, common application data, local
        /// application data and roaming application data. Any exception returns false, which the
        /// test turns into an error result.
        /// </summary>
        async Task<bool> SetIxneviaDirectories()
        {
            try
            {
                OwDirectories.Clear();
                MissingPermissionsRules.Clear();
                var owDirectory = await GetOwDirectoryPath();
                if (owDirectory != null)
                {
                    // A missing registry key or value gives null, and the install folder is then
                    // left out rather than failing the list.
                    OwDirectories.Add(owDirectory);
                }
                string programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                OwDirectories.Add(programFilesPath + "\\Common Files\\Ixnevia\\");
                OwDirectories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixnevia"));
                OwDirectories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnevia"));
                OwDirectories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixnevia"));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false at the first rule denying any of the requested rights to an account the
        /// user is in, and records that rule for the fix. Returns true if a matching allow rule was
        /// seen and no such deny was met. Returns false when no rule for the user touches those
        /// rights. Only UnauthorizedAccessException is handled here; other exceptions reach the
        /// caller's catch.
        /// </summary>
        bool DirectoryHasPermission(string DirectoryPath, FileSystemRights AccessRight)
        {
            bool isRead = false;
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(DirectoryPath);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
                Directory.GetAccessControl(DirectoryPath);
                // Explicit and inherited rules are both returned, with identities as NTAccount
                // names so they can be tested against the principal's roles.
                AuthorizationRuleCollection rules = directorySecurity.GetAccessRules(true, true,
                typeof(NTAccount));

                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(currentUser);
                foreach (AuthorizationRule authorizationRule in rules)
                {
                    FileSystemAccessRule rule = authorizationRule as FileSystemAccessRule;
                    // A rule counts if it shares any bit with AccessRight: for Read, a
                    // ReadAndExecute rule matches, while a rule granting only Write does not.
                    if ((rule != null) && ((rule.FileSystemRights & AccessRight) > 0))
                    {
                        NTAccount ntAccount = rule.IdentityReference as NTAccount;
                        // Rules whose identity is not an NTAccount are skipped.
                        if (ntAccount == null)
                        {
                            continue;
                        }
                        if (principal.IsInRole(ntAccount.Value))
                        {
                            // A deny met after an allow still returns false, because the loop
                            // returns on the first matching deny regardless of earlier allows.
                            if (rule.AccessControlType == AccessControlType.Deny)
                            {
                                MissingPermissionsRules.Add(new PathRules(DirectoryPath, rule));
                                return false;
                            }
                            isRead = true;
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                SentryReporter.Instance.Capture(ex);
                _logger.Error($"Error while performing check - {Name} - {ex} ");
                TrackException("DirectoryHasPermission", this);
                return false;
            }
            return isRead;
        }

        /// <summary>
        /// Returns the InstallFolder registry value as the install path, or null when it cannot be
        /// read.
        /// </summary>
        async Task<string> GetOwDirectoryPath()
        {
            return await GetRegistryValueFromLocalMachine("InstallFolder");
        }

        /// <summary>
        /// Opens the key under Wow6432Node first and falls back to SOFTWARE\Ixnevia only when that
        /// key does not open. Returns null if neither key opens or the value is absent.
        /// </summary>
        private async Task<string> GetRegistryValueFromLocalMachine(string ValueName)
        {
            var key = "SOFTWARE\\Wow6432Node\\Ixnevia";
            var regKey = await _registryService.LocalMachineOpenKey(key, false);
            if (regKey == null)
            {
                key = "SOFTWARE\\Ixnevia";
                regKey = await _registryService.LocalMachineOpenKey(key, false);
            }
            return regKey?.GetValue(ValueName)?.ToString();
        }

        /// <summary>
        /// Sends an internal-error analytics event named after the plugin and method; "Permissions
        /// checker" with "RunFixAsync" gives "Permissions-checker.RunFixAsync".
        /// </summary>
        void TrackException(string component, ITroubleshooterPlugin sender)
        {
            string issueName = sender.Name.Replace(' ', '-') + "." + component;
            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, issueName, true);
        }

        /// <summary>
        /// Removes the recorded deny rule from the folder and grants Users read and execute, and
        /// Administrators and SYSTEM full control, all inherited by its contents. Returns true once
        /// the edited list is written, and false on any exception, such as lacking rights to change
        /// it.
        /// </summary>
        bool SetFolderPermissions(PathRules pathRule)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(pathRule.path);
                DirectorySecurity aclSettings = directoryInfo.GetAccessControl();
                // Protecting the ACL turns off inheritance, and true copies the inherited rules
                // in as explicit ones. An inherited deny cannot be removed from the explicit
                // rules, so without this it would still apply; once copied, it is removed below
                // and every other rule stays.
                aclSettings.SetAccessRuleProtection(true, true);
                // Drops the recorded deny rule's rights for its identity; rules for other
                // identities stay as copied.
                aclSettings.RemoveAccessRule(pathRule.fsar);

                // Well-known SIDs, since the group names are translated on other Windows
                // languages. ContainerInherit and ObjectInherit make subfolders and files inherit
                // the rule.
                var usersAccessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                     FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                     PropagationFlags.None, AccessControlType.Allow);

                var administratorsAccessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                     FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                     PropagationFlags.None, AccessControlType.Allow);

                var systemAccessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                     FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                     PropagationFlags.None, AccessControlType.Allow);

                // The three allow rules are added after the removal, on top of the remaining
                // copied rules.
                aclSettings.AddAccessRule(usersAccessRule);
                aclSettings.AddAccessRule(administratorsAccessRule);
                aclSettings.AddAccessRule(systemAccessRule);

                // Nothing changes on disk until this call writes the edited list back; if it
                // throws, the catch returns false.
                directoryInfo.SetAccessControl(aclSettings);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
