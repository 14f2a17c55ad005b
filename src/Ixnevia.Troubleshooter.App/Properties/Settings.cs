using System.Configuration;

namespace Ixnevia.Troubleshooter.App.Properties
{
    /// <summary>
    /// The application settings of App.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The folder the plug-ins are loaded from, relative to the working folder.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("plugins")]
        public string PluginsDir => (string)this["PluginsDir"];
    }
}
