/*
 * Finds the app manifest at the current directory plus \app\manifest.json and hands the file to
 * SafeParseWindows, whose result maps window names to their settings. _path holds the current
 * directory from when the object was built. If no file exists there, the lookup is repeated with
 * the current directory at call time. When neither path exists, a warning is logged and null is
 * returned.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using System.Collections.Generic;
using System.IO;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.manifest
{
    public partial class AppManifest
    {
        private const string kManifestFileFormat = "{0}\\app\\manifest.json";
        private string _path = Directory.GetCurrentDirectory();
        private readonly IIxneviaServiceProvider _serviceProvider;
        private readonly ILoggerService _logger;

        public AppManifest()
        {
            _serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            _logger = _serviceProvider.Resolve<ILoggerService>();
        }

        public Dictionary<string, AppManifestWindow> RetrieveWindows()
        {
            FileInfo manifestFile = new FileInfo(string.Format(kManifestFileFormat, _path));

            if (!manifestFile.Exists)
            {
                manifestFile = new FileInfo(string.Format(kManifestFileFormat, Directory.GetCurrentDirectory()));
            }

            if (!manifestFile.Exists)
            {
                _logger.Warn("couldn't find app manifest.json");
                return null;
            }
            else
            {
                return SafeParseWindows(manifestFile);
            }
        }
    }
}
