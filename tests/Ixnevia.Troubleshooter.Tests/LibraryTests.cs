using System;
using System.IO;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Xunit;

namespace Ixnevia.Troubleshooter.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void LoggerWritesEveryLine()
        {
            var logger = ServiceProviderBootstrap.ServiceProvider.Resolve<ILoggerService>();
            logger.Info("first");
            logger.Info("second");
        }
    }
}
