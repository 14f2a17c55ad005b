using System.Diagnostics;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.ProcessHelper;

namespace Ixnevia.Troubleshooter.App.Helpers
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Starts the process through the process helper service and waits for the start, so a
        /// failure reaches the caller. It runs off the calling (UI) thread, which it blocks.
        /// </summary>
        public static Process Start(ProcessStartInfo info, bool isURI)
        {
            var processHelper = ServiceProviderBootstrap.ServiceProvider.Resolve<IProcessHelperService>();
            return Task.Run(() => processHelper.StartAsync(info, isURI)).GetAwaiter().GetResult();
        }
    }
}
