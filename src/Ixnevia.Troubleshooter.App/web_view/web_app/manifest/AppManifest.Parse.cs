using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.manifest
{
    public partial class AppManifest
    {
        /// <summary>
        /// Reads the "windows" of manifest.json by name, with each window's file and icon made
        /// full paths against the manifest's folder. Returns null, after logging, on any failure.
        /// </summary>
        private Dictionary<string, AppManifestWindow> SafeParseWindows(FileInfo manifestFile)
        {
            try
            {
                var manifest = JObject.Parse(File.ReadAllText(manifestFile.FullName));
                var windows = manifest["windows"].ToObject<Dictionary<string, AppManifestWindow>>();
                foreach (var window in windows.Values)
                {
                    window.IndexFile = ToFullPath(manifestFile.Directory, window.IndexFile);
                    window.IconFile = ToFullPath(manifestFile.Directory, window.IconFile);
                }

                return windows;
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to parse app manifest {manifestFile.FullName}: {ex}");
                return null;
            }
        }

        private static string ToFullPath(DirectoryInfo folder, string file)
        {
            return string.IsNullOrEmpty(file) ? file : Path.GetFullPath(Path.Combine(folder.FullName, file));
        }
    }
}
