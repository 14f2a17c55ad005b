using System;
using System.Collections.Generic;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services.Analytics;
using Ixnevia.Troubleshooter.Services.DownloadHelper;
using Ixnevia.Troubleshooter.Services.EmbeddedResources;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.LogCollector;
using Ixnevia.Troubleshooter.Services.Logger;
using Ixnevia.Troubleshooter.Services.ProcessHelper;
using Ixnevia.Troubleshooter.Services.RegistryHelper;
using Ixnevia.Troubleshooter.Services.SetupRunner;
using Ixnevia.Troubleshooter.Services.SignatureHelper;
using Ixnevia.Troubleshooter.Services.TraceLogParser;
using Ixnevia.Troubleshooter.Services.ZipHelper;

namespace Ixnevia.Troubleshooter.Services
{
    /// <summary>
    /// The one service provider of the process: each service interface resolves to one shared
    /// instance of its class, made on first Resolve.
    /// </summary>
    public static class ServiceProviderBootstrap
    {
        public static IIxneviaServiceProvider ServiceProvider { get; } = new IxneviaServiceProvider();

        private class IxneviaServiceProvider : IIxneviaServiceProvider
        {
            private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>
            {
                { typeof(ILoggerService), () => new LoggerService() },
                { typeof(IAnalyticsService), () => new AnalyticsService() },
                { typeof(IFileSystemService), () => new AsyncFileSystemService() },
                { typeof(IRegistryService), () => new AsyncRegistryHelper() },
                { typeof(IProcessHelperService), () => new ProcessHelperService() },
                { typeof(ILogCollectorService), () => new LogCollectorService() },
                { typeof(IEmbeddedResourcesService), () => new EmbeddedResourcesService() },
                { typeof(ITraceLogParser), () => new TraceLogParserService() },
                { typeof(ISignatureHelperService), () => new SignatureHelperService() },
                { typeof(IDownloadHelper), () => new DownloadHelperService() },
                { typeof(IZipHelperService), () => new ZipHelperService() },
                { typeof(ISetupRunnerService), () => new SetupRunnerService() },
            };

            private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

            public T Resolve<T>()
            {
                // The lock is re-entrant, so a constructor may resolve the services it uses.
                lock (_instances)
                {
                    if (!_instances.TryGetValue(typeof(T), out var instance))
                    {
                        instance = _factories[typeof(T)]();
                        _instances[typeof(T)] = instance;
                    }

                    return (T)instance;
                }
            }
        }
    }
}
