/*
 * Describes one window entry of the app manifest as Json.NET maps it from JSON keys such as
 * "file", "size" and "is_modal". Properties with private setters are still filled, because
 * Json.NET writes non-public setters marked with JsonProperty. A key missing from the JSON keeps
 * the constructor default: empty strings, ShowInTaskBar true and null sizes.
 */
using Newtonsoft.Json;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.manifest
{
    public class AppManifestWindow
    {
        [JsonProperty("file")]
        public string IndexFile { get; set; }

        [JsonProperty("show_in_taskbar")]
        public bool ShowInTaskBar { get; set; }

        [JsonProperty("icon")]
        public string IconFile { get; set; }

        [JsonProperty("size")]
        public WindowSize Size { get; private set; }

        [JsonProperty("min_size")]
        public WindowSize MinSize { get; private set; }

        [JsonProperty("max_size")]
        public WindowSize MaxSize { get; private set; }

        [JsonProperty("is_modal")]
        public bool IsModal { get; set; }

        [JsonProperty("transparency_key")]
        public string TransparencyKey { get; private set; }

        public AppManifestWindow()
        {
#pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type.
            IndexFile = string.Empty;
            IconFile = string.Empty;
            ShowInTaskBar = true;
            Size = null;
            TransparencyKey = string.Empty;
#pragma warning restore CS8625 // Cannot convert null literal to non-nullable reference type.
        }

        /// <summary>
        /// Pixel width and height of a window; a missing key leaves the value at 0.
        /// </summary>
        public class WindowSize
        {
            [JsonProperty("width")]
            public int Width { get; set; }

            [JsonProperty("height")]
            public int Height { get; set; }
        }
    }
}
