using System;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin.Event;

namespace Ixnevia.Troubleshooter.Plugin.Services
{
    public interface ISetupRunnerService
    {
        Task<Tuple<bool, string>> DownloadAndInstall(
            object sender,
            string installDir,
            EventHandler<TestProgressEventArgs> progressCallback);

        Task<int> RunSetup(string installDir);
    }
}
