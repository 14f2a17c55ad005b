/*
 * Checks the .NET assemblies listed in Constants.AssemblyNames under the Windows GAC_MSIL folder,
 * scans the trace log for assembly load failures, and can copy bundled files back into that
 * folder. RunTestAsync empties both lists, fills brokenAssemblies from the trace log and
 * missingAssemblies from files that are absent or fail the signature check, sends one analytics
 * event per entry, and returns a failed result if either check reports a problem. RunFixAsync
 * reads missingAssemblies as the last RunTestAsync on the same instance left it, so the test must
 * run first. Both methods raise their progress and completion events on success and on exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Common;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Plugin.Services.Logger;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.Analytics;
using Ixnevia.Troubleshooter.Services.FileSystem;
namespace Ixnevia.Troubleshooter.Plugin.DotNetAssemblies
{
    /// <summary>
    /// Holds the results of the last test run in its two lists, so one instance carries state from
    /// RunTestAsync to RunFixAsync.
    /// </summary>
    public class DotNetAssemblies : IFixableTroubleshooterPlugin
    {
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly ITraceLogParser _traceLogParser;
        private readonly IFileSystemService _fileSystemService; 
        private readonly ISignatureHelperService _signatureHelper;



        /// <summary>
        /// Root folder that each value of Constants.AssemblyNames is joined to, both when checking
        /// files and as the copy destination when restoring them.
        /// </summary>
        private string kPathToAssemblies = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),@"Microsoft.NET\assembly\GAC_MSIL");
        /// <summary>
        /// Simple assembly names taken from trace log lines, each kept once; they are only reported
        /// to analytics and are never restored.
        /// </summary>
        private readonly ArrayList brokenAssemblies = new ArrayList();
        /// <summary>
        /// File names only, not full paths, of assemblies that are absent or fail the signature
        /// check; RunFixAsync restores from this list.
        /// </summary>
        private readonly ArrayList missingAssemblies = new ArrayList();

        public string Name => ".NET Assemblies";
        public string Description => "Verifies the integrity of .Net Assemeblies";
        public string IssueText => "Found issues with .NET resources";
        public OrderPreference OrderPreference => OrderPreference.Dependency;
        public Category Category => Category.Ixnevia;
        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;
        public event EventHandler<TestCompletedEventArgs> FixCompleted;

        public DotNetAssemblies(IIxneviaServiceProvider serviceResolver)
        {
            // The services are resolved once here; with a null resolver every field stays null.
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
            _traceLogParser = serviceResolver?.Resolve<ITraceLogParser>();
            _fileSystemService = serviceResolver?.Resolve<IFileSystemService>();
            _signatureHelper = serviceResolver?.Resolve<ISignatureHelperService>();
        }

        public async Task<TestResult> RunTestAsync()
        {
            // The lists live on the instance, so clearing them first keeps names from an earlier
            // run from being reported or restored again.
            ClearLists();
            var result = new TestResult(true, "No Issues Detected");
            try
            {
                
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(1, "Checking logs for issues", "Test"));
                // Both checks always run before their results are combined, so both lists are
                // filled even when the trace scan already found problems.
                bool traceErrorsFound = FindAssemblyErrorInTrace();
                bool assemblyBroken = await CheckAssemblies();
                foreach (string brokenAssemblyName in brokenAssemblies)
                {
                    TrackBrokenAssembly(brokenAssemblyName);
                }

                foreach (string brokenAssemblyName in missingAssemblies)
                {
                    TrackMissingAssembly(brokenAssemblyName);
                }

                if (traceErrorsFound || assemblyBroken)
                {
                    result = new TestResult(false, IssueText);
                }
             }
            catch (Exception e)
            {
                // Any exception thrown by the checks ends the test as failed, and the final
                // progress and completion events below still fire.
                SentryReporter.Instance.Capture(e);
                result = new TestResult(false, "Exception occurred");
                _logger.Error($"Error while performing check - {this.Name} - {e} ");
                TrackException(nameof(RunTestAsync), this);
            }
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "", "Test"));
            TestCompleted?.Invoke(this, new TestCompletedEventArgs(result));
            return result;
        }

        public async Task<TestResult> RunFixAsync()
        {
            TestResult result;
            try
            {
                // An empty list, such as when no test has run yet, throws here; the catch below
                // turns this into a failed result that carries this message.
                if (missingAssemblies.Count == 0)
                {
                    throw new Exception("Unable To perform Fix, Missing assemebelies count = 0");
                }
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(1, "Starting Fix", "Fix"));
                var allRestored = true;
                foreach (string assembly in missingAssemblies)
                {
                    // Bundled copies are looked up by file name in an "Assembelies" folder under
                    // the process's current working directory, for example Assembelies\X.dll for a
                    // missing X.dll.
                    FileInfo backupFile = new FileInfo(Path.Combine(Directory.GetCurrentDirectory(), @"Assembelies\"+assembly));

                    if (!await _fileSystemService.ExistsAsync(backupFile))
                    {
                        _logger.Error($"Unable To perform Fix, file: {backupFile.Name} not found");
                        // A missing bundled copy skips only that file; the remaining files are
                        // still restored, and the fix fails.
                        allRestored = false;
                        continue;
                    }
                    // The name stored in missingAssemblies is used as a key into
                    // Constants.AssemblyNames, so a name that is not a key throws and ends the
                    // whole fix with a failed result.
                    FileInfo destFile = new FileInfo(Path.Combine(kPathToAssemblies, Constants.AssemblyNames[assembly]));
                    _logger.Info($"Copying missing Assembliy, file: {backupFile}, Destination: {destFile} ");
                    await _fileSystemService.CopyToAsync(backupFile, destFile);

                    TrackPatchedAssembly(backupFile.Name);
                }

                // The result succeeds only when every listed name had a bundled copy and no copy
                // threw.
                result = allRestored ? new TestResult(true, "Issue has been resolved") : new TestResult(false, "Unable to resolve issue");
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                result = new TestResult(false, e.Message);
                _logger.Error($"Unable to resolve issue - {this.Name} - {e} ");
                TrackException(nameof(RunFixAsync), this);
            }
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Fix complete", "Fix"));
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));

            return result;
        }
        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // Spaces in the plugin name become dashes, so a failure in RunTestAsync is sent as
            // ".NET-Assemblies.RunTestAsync".
            string eventType = $"{sender.Name.Replace(' ', '-')}.{component}";
            _analyticsService.SendAnalytics((int)TrackingKinds.Exception, eventType, true);
        }


        private void TrackPatchedAssembly(string component)
        {
            // Dots become underscores, so a restored "X.Y.dll" is sent as "X_Y_dll".
            string eventType = component.Replace('.', '_');
            _analyticsService.SendAnalytics((int)TrackingKinds.MissingAssemblyPatched, eventType, true);
        }


        /// <summary>
        /// Returns false when sending throws, so one failed analytics call does not stop the test;
        /// RunTestAsync does not read the return value.
        /// </summary>
        private bool TrackBrokenAssembly(string brokenAssemblyName)
        {
            try
            { 
                string eventType = brokenAssemblyName.Replace('.', '_');
                _analyticsService.SendAnalytics((int)TrackingKinds.BrokenAssembly, eventType, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool TrackMissingAssembly(string brokenAssemblyName)
        {
            try
            { 
                string eventType = brokenAssemblyName.Replace('.', '_');
                _analyticsService.SendAnalytics((int)TrackingKinds.MissingAssembly, eventType, true);
            
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool FindAssemblyErrorInTrace()
        {
            // If the parser cannot initialise, the scan reports no errors and leaves
            // brokenAssemblies empty.
            _traceLogParser.Initialize();
            if (!_traceLogParser.IsInitialized)
            {
                return false;
            }
            while (!_traceLogParser.IsLast)
            {
                // Entries that come back null are skipped, and reading continues until the parser
                // reports its last line.
                var logComponents = _traceLogParser.GetNext();
                if (logComponents == null) 
                    continue;
                
                // The message text only selects the line; the name is taken from the parser's
                // CurrentLine.
                if (logComponents.Message.Contains("Could not load file or assembly"))
                {
                    var r = new Regex("Could not load file or assembly '(.*?),");
                    var ms = r.Matches(_traceLogParser.CurrentLine);
                    // Only the first match on a line is used, and a name already in the list is
                    // not added again.
                    if (ms.Count >0 && !brokenAssemblies.Contains(ms[0].Groups[1].Value))
                    {
                        _logger.Warn("Found missing assembely in trace log: " + ms[0].Groups[1].Value );
                        brokenAssemblies.Add(ms[0].Groups[1].Value);
                    }
                }
            }
            // True when the scan found at least one name, since the list was emptied at the start
            // of the test.
            return brokenAssemblies.Count > 0;

        }

        private async Task<bool> CheckAssemblies()
        {
            try
            {
                foreach (var file in Constants.AssemblyNames)
                {
                    // The signature is checked only for files that exist, so each entry adds its
                    // name to missingAssemblies at most once.
                    if (await IsAssemblyFound(file))
                    {
                        await IsAssemblyBroken(file);
                    }
                }
                // The return value covers both causes, missing files and unsigned files, because
                // both add to the same list.
                return missingAssemblies.Count > 0;
            }
            catch
            {
               // Any exception returns false, so the test does not fail through this check even if
               // names were already added to missingAssemblies.
               return false;
            }
        }

        private async Task<bool> IsAssemblyFound(KeyValuePair<string, string> filePair)
        {
            FileInfo file = new FileInfo(Path.Combine(kPathToAssemblies, filePair.Value));
            // A file counts as missing when either its directory or the file itself is not found.
            var dirExists = await _fileSystemService.ExistsAsync(file.Directory);
            var fileExists = await _fileSystemService.ExistsAsync(file);
            if (!dirExists || !fileExists)
            {
                // Only the last path segment is stored; RunFixAsync uses it both as the bundled
                // file name and as the key into Constants.AssemblyNames.
                missingAssemblies.Add(file.Name);
                _logger.Warn("missing assembely found: " + file.FullName);
                return false;
            }
            return true;
        }

        private async Task<bool> IsAssemblyBroken(KeyValuePair<string, string> filePair)
        {
            
            try
            {
                FileInfo file = new FileInfo(Path.Combine(kPathToAssemblies, filePair.Value));
                // A file that fails the signature check is treated like a missing one and is
                // queued for restoring.
                if (!await _signatureHelper.IsSigned(file.FullName))
                {
                    _logger.Warn("Unsigned assembely found: " + file.FullName);
                    missingAssemblies.Add(file.Name);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // A file whose signature cannot be checked counts as unsigned.
                _logger.Warn($"Unable to check the signature of {filePair.Value}: {e.Message}");
                // The name is cut from the entry's value, so it matches the file.Name stored by
                // the other branches.
                missingAssemblies.Add(Path.GetFileName(filePair.Value));
                return true;
            }
            
        }
       
        private void ClearLists()
        {
            // Both lists are emptied together, so the two checks always start from the same clean
            // state.
            brokenAssemblies.Clear();
            missingAssemblies.Clear();
        }
    }
}
