/*
 * Backs the page's utility calls with a Windows Forms folder dialog, process start-up, file reads
 * under the application's app folder, the entry assembly version and an installer check.
 * Browser-launch and file-read failures are logged and turned into plain return values (false or
 * an empty string) instead of exceptions reaching the script.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Ixnevia.Troubleshooter.App.Helpers;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Plugin.Services;
using System.Reflection;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.api.delegate_handlers
{
    public class ScriptingObjectUtilsDelegateHandler : IScriptingObjectUtilsDelegate
    {
        private readonly string _appPath;
        private ILoggerService _logger;
        private readonly IIxneviaServiceProvider ServiceProvider = ServiceProviderBootstrap.ServiceProvider;
        public ScriptingObjectUtilsDelegateHandler(string path)
        {
	        _logger = ServiceProvider?.Resolve<ILoggerService>();
			// File reads resolve under this folder; a base path of C:\Tool gives C:\Tool\app.
			_appPath = Path.Combine(path, "app");
        }

        public string OpenSelectFolderPicker(string description)
        {
            using var selectFolderDialog = new FolderBrowserDialog
            {
                ShowNewFolderButton = true
            };

            if (!String.IsNullOrEmpty(description))
            {
                selectFolderDialog.Description = description;
            }

            // ShowDialog blocks until the user closes the picker; cancelling returns an empty
            // string, so "" means no folder was chosen.
            if (selectFolderDialog.ShowDialog() != DialogResult.OK)
            {
                return "";
            }

            return selectFolderDialog.SelectedPath;
        }

        public bool OpenDefaultBrowser(string url)
        {
            try
            {
                // True only means the start call did not throw; any exception is logged and
                // reported as false.
                ProcessHelper.Start(new System.Diagnostics.ProcessStartInfo(url), false);
                return true;
            }
			catch (Exception ex)
			{
                _logger.Error($"failed launching default browser for: {url}"+ex?.ToString());
                return false;
			}
        }
        public string GetFileContent(string path)
        {
            try
            {
                var fullPath = Path.Combine(_appPath, path);

                if (!File.Exists(fullPath))
                {
                    _logger.Warn("getFileContent: file not found: " + fullPath);
                    // A missing file and a read failure both yield an empty string, the same as an
                    // empty file, so only the log tells them apart.
                    return string.Empty;
                }

                return File.ReadAllText(fullPath);
            }
            catch (Exception e)
            {
                _logger.Error($"failed reading file content {path}"+e?.ToString());
            }

            return String.Empty;
        }

        public string GetVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        public bool InstallerAlreadyRunning()
        {
            return SingletonMutex.InstallerAlreadyRunning(true, true);
        }
    }
}
