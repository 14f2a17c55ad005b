using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.EmbeddedResources;
using Ixnevia.Troubleshooter.Services.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace Ixnevia.Troubleshooter.Plugin.MachineConfig
{
    public class PluginMachineConfig : IFixableTroubleshooterPlugin
    {
        /// <summary>
        /// The UTF-8 byte order mark EF BB BF, read as a little-endian Int32 with a zero top byte.
        /// It must stay in step with the comparison in IsBOM.
        /// </summary>
        private readonly static int kUtf8BOMSignature = 0xbfbbef;
        private readonly static int kUtf8BOMSizeBytes = 3;
        private readonly static string kSuccessMessage = "Ok 👍";
        /// <summary>
        /// Maps each machine.config path to the name of the embedded default used to restore it.
        /// </summary>
        private readonly static Dictionary<string, string> kMachineConfigFilenameToResourceMap =
            new Dictionary<string, string>()
        {
            {@"C:\windows\Microsoft.NET\Framework64\v4.0.30319\Config\machine.config", "client.machine.config.default"},
        };

        private readonly IFileSystemService _fileSystemService;
        private readonly IEmbeddedResourcesService _embeddedResourcesService;
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;

        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;
        public event EventHandler<TestCompletedEventArgs> FixCompleted;

        /// <summary>
        /// Name of the test - this is what will be shown in the UI
        /// </summary>
        public string Name
        {
            get { return ".NET Framework Integrity"; }
        }

        /// <summary>
        /// Description of the test - this is what will be shown in the UI
        /// </summary>
        public string Description
        {
            get { return "Checks if .NET's machine.config is broken"; }
        }

        /// <summary>
        /// The issue description - this is what will be shown in the UI
        /// Should concise the issue that the plugin is designed to check - first person
        /// </summary>
        public string IssueText
        {
            get { return ""; }
        }

        /// <summary>
        /// The category of the test - this is what will be shown in the "Category" filter in the UI
        /// </summary>
        public Category Category
        {
            get { return Category.Ixnevia; }
        }

        /// <summary>
        /// This will set how the plugins will be ordered, once displayed in the UI
        /// </summary>
        public OrderPreference OrderPreference
        {
            get { return OrderPreference.High; }
        }

        public PluginMachineConfig(IIxneviaServiceProvider serviceResolver)
        {
            // A null provider leaves every service null.
            _fileSystemService = serviceResolver?.Resolve<IFileSystemService>();
            _embeddedResourcesService = serviceResolver?.Resolve<IEmbeddedResourcesService>();
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
        }

        /// <summary>
        /// Method defining the fix (<IFixableTroubleshooterPlugin>) steps
        /// </summary>
        async public Task<TestResult> RunFixAsync()
        {
            TestResult result;
            try
            {
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(10, "Starting Fix", "Fix"));
                _logger.Info("Starting machineConfig Fix");
                // Files are handled in map order. The first file that cannot be repaired stops the
                // loop, and the remaining files are left untouched.
                foreach (KeyValuePair<string, string> machineConfigFile in kMachineConfigFilenameToResourceMap)
                {
                    FileInfo machineConfigFileInfo = new FileInfo(machineConfigFile.Key);
                    result = await TestConfigFileAsync(machineConfigFileInfo);
                    if (!result.Success)
                    {
                        try
                        {
                            result = await FixConfigFileAsync(machineConfigFileInfo, machineConfigFile.Value);
                        }
                        catch (Exception ex)
                        {
                            SentryReporter.Instance.Capture(ex);
                            _logger.Error($"Unable to resolve issue - {Name} - {ex} ");
                            TrackException("RunFixAsync", this);
                        }

                        if (!result.Success)
                        {
                            FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));
                            return result;
                        }
                    }
                }
                result = new TestResult(true, kSuccessMessage);
            }
            catch (Exception ex)
            {
                result = new TestResult(false, "Unable to resolve issue");
                _logger.Error($"Error while performing machineConfig Fix: {ex}");
                TrackException("pluginMachineConfig-RunFixAsync", this);
            }
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Issue has been resolved", "Fix"));
            // FixConfigFileAsync has already raised FixCompleted for each repaired file, so
            // listeners can receive this event more than once per run.
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));
            return result;
        }

        /// <summary>
        /// Method defining the test steps
        /// </summary>
        async public Task<TestResult> RunTestAsync()
        {
            TestResult result = new TestResult(true, null);
            foreach (KeyValuePair<string, string> machineConfigFile in kMachineConfigFilenameToResourceMap)
            {
                FileInfo machineConfigFileInfo = new FileInfo(machineConfigFile.Key);
                result = await TestConfigFileAsync(machineConfigFileInfo);
                if (!result.Success)
                {
                    TestCompleted?.Invoke(this, new TestCompletedEventArgs(result));
                    return result;
                }
            }
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "No Issues Detected", "Test"));
            TestCompleted?.Invoke(this, new TestCompletedEventArgs(result));
            return new TestResult(true, kSuccessMessage);
        }

        async private Task<TestResult> TestConfigFileAsync(FileInfo configFile)
        {
            string result = "No Issues Detected";
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(0, "Validating: " + configFile.FullName, "Test"));
            // A missing file is reported as a failure without logging or analytics; only parse
            // errors are tracked.
            if (!await _fileSystemService.ExistsAsync(configFile))
            {
                result = "Couldn't find file " + configFile.FullName;
                return new TestResult(false, result);
            }
            try
            {
                await IsValidXmlFile(configFile);
                return new TestResult(true, null);
            }
            catch (Exception ex)
            {
                SentryReporter.Instance.Capture(ex);
                result = "Invalid file " + configFile.FullName;
                _logger.Error($"Error while performing check - {Name} - {ex} ");
                TrackException("TestConfigFileAsync", this);
            }
            return new TestResult(false, result);
        }

        /// <summary>
        /// Returns nothing; a malformed file is signalled only by the exception that LoadXml
        /// throws.
        /// </summary>
        async private Task IsValidXmlFile(FileInfo configFile)
        {
            byte[] data = await _fileSystemService.ReadAsync(configFile);
            int offset = 0;
            // Encoding.UTF8.GetString keeps a leading mark as the character U+FEFF, so it is
            // skipped here before parsing.
            if (IsBOM(data))
            {
                offset = kUtf8BOMSizeBytes;
            }
            string xmlContent = Encoding.UTF8.GetString(data, offset, data.Length - offset);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlContent);
        }

        private bool IsBOM(byte[] buffer)
        {
            // Files shorter than three bytes cannot carry the mark. They are decoded as they are,
            // and an empty file then fails in LoadXml.
            if (buffer.Length < kUtf8BOMSizeBytes)
            {
                return false;
            }

            // The array has four bytes so BitConverter can read an Int32. Only three are copied,
            // so the top byte stays zero. On a little-endian machine the bytes EF BB BF read as
            // 0x00BFBBEF, which equals kUtf8BOMSignature.
            byte[] signature = new byte[4];
            Buffer.BlockCopy(buffer, 0, signature, 0, kUtf8BOMSizeBytes);
            int fileByteOrderMatch = BitConverter.ToInt32(signature, 0);
            return fileByteOrderMatch == kUtf8BOMSignature;
        }

        async private Task<TestResult> FixConfigFileAsync(FileInfo configFile, string resourceName)
        {
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(0, "Fixing: " + configFile.FullName, "Fix"));
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            using (Stream stream = _embeddedResourcesService.GetEmbeddedResourceStream(currentAssembly, resourceName))
            {
                if (stream == null)
                {
                    _logger.Error("Can't load resource: " + resourceName);
                    return new TestResult(false, "Can't load resource: " + resourceName);
                }

                // StreamReader picks the encoding from any mark in the resource and otherwise
                // reads UTF-8. Encoding.UTF8.GetBytes writes no mark, so the restored file has
                // none.
                using (StreamReader reader = new StreamReader(stream))
                {
                    string result = reader.ReadToEnd();
                    byte[] content = Encoding.UTF8.GetBytes(result);

                    // Overwrites the whole file with the bundled default; nothing from the broken
                    // file is kept.
                    await _fileSystemService.WriteAsync(configFile, content);
                    _logger.Info($"Writing to file: {configFile}");
                }
            }
            TestResult fixResult = new TestResult(true, null);
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(fixResult));
            return fixResult;
        }
        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // For example, Name ".NET Framework Integrity" and component "TestConfigFileAsync"
            // give ".NET-Framework-Integrity.TestConfigFileAsync".
            string source = sender.Name.Replace(' ', '-') + "." + component;
            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, source, true);
        }
    }
}
