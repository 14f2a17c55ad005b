/*
 * Finds plug-ins by loading each file named Ixnevia.Troubleshooter.Plugin.*.dll in a directory and
 * creating an instance of each type assignable to ITroubleshooterPlugin. It then sorts the list
 * with OrderPreferenceComparer, so Head plug-ins come first and Tail plug-ins last. A missing
 * directory falls back to the current directory. An assembly that fails to load or list its types
 * is reported and logged and adds no plug-ins. A type that cannot be constructed is skipped
 * silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;

namespace Ixnevia.Troubleshooter.App.Plugins
{
    /// <summary>
    /// Orders Head plug-ins first and Tail plug-ins last; plug-ins of the same group compare equal,
    /// and List.Sort is not stable, so their relative order may change.
    /// </summary>
    internal class OrderPreferenceComparer : IComparer<ITroubleshooterPlugin>
    {
        /// <summary>
        /// Example: for plug-ins A (neither Head nor Tail), B (Tail) and C (Head), sorting gives C,
        /// A, B.
        /// </summary>
        public int Compare(ITroubleshooterPlugin x, ITroubleshooterPlugin y)
        {
            // x is head; two heads compare equal
            if (x.OrderPreference == OrderPreference.Head)
            {
                return y.OrderPreference == OrderPreference.Head ? 0 : -1;
            }

            // x is tail; two tails compare equal
            if (x.OrderPreference == OrderPreference.Tail)
            {
                return y.OrderPreference == OrderPreference.Tail ? 0 : 1;
            }

            // y is head
            if (y.OrderPreference == OrderPreference.Head)
            {
                return 1;
            }

            // y is tail
            if (y.OrderPreference == OrderPreference.Tail)
            {
                return -1;
            }

            // none is head or tail
            return 0;
        }
    }

    internal class PluginsLoader
    {
        private readonly ILoggerService _logger;

        /// <summary>
        /// The logger is null when no resolver is given.
        /// </summary>
        public PluginsLoader(IIxneviaServiceProvider serviceResolver)
        {
            _logger = serviceResolver?.Resolve<ILoggerService>();
        }

        public IEnumerable<ITroubleshooterPlugin> LoadPlugins(string pluginsDirectory, IIxneviaServiceProvider serviceProvider)
        {
            return LoadPluginAssemblies(pluginsDirectory, serviceProvider);
        }

        private IEnumerable<ITroubleshooterPlugin> LoadPluginAssemblies(string pluginsDirectory, IIxneviaServiceProvider serviceProvider)
        {
            var dirname = pluginsDirectory;

            if (!Directory.Exists(dirname))
            {
                dirname = Environment.CurrentDirectory;
            }

            var plugins = new List<ITroubleshooterPlugin>();

            // Only the top directory is searched, not its subdirectories.
            foreach (var file in Directory.EnumerateFiles(Path.GetFullPath(dirname), "Ixnevia.Troubleshooter.Plugin.*.dll"))
            {
                plugins.AddRange(LoadAssemblyPlugins(file, serviceProvider));
            }

            plugins.Sort(new OrderPreferenceComparer());

            return plugins;
        }

        private IEnumerable<ITroubleshooterPlugin> LoadAssemblyPlugins(string pluginPath, IIxneviaServiceProvider serviceProvider)
        {
            var pluginsList = new List<ITroubleshooterPlugin>();
            try
            {
                var pluginDll = Assembly.LoadFile(pluginPath);

                foreach (var requestedType in pluginDll.GetTypes())
                {
                    try
                    {
                        if (typeof(ITroubleshooterPlugin).IsAssignableFrom(requestedType))
                        {
                            try
                            {
                                // The constructor taking the service provider is tried first. If
                                // it is missing or throws, the parameterless constructor is used
                                // instead. Abstract types fail both and are dropped by the
                                // surrounding catch.
                                if (Activator.CreateInstance(requestedType, serviceProvider) is ITroubleshooterPlugin plugin)
                                {
                                    pluginsList.Add(plugin);
                                }
                            }
                            catch
                            {
                                if (Activator.CreateInstance(requestedType) is ITroubleshooterPlugin plugin)
                                {
                                    pluginsList.Add(plugin);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch (Exception exception)
            {
                SentryReporter.Instance.Capture(exception);
                _logger.Error($"Exception while loading plugins, exception details:  {exception}");
            }

            return pluginsList;
        }
    }
}
