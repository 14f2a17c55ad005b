using System.Diagnostics;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Services.ProcessHelper
{
    public interface IProcessHelperService
    {
        Task<Process> StartAsync(ProcessStartInfo info, bool isURI = false);

        Task<int> RunAsyncAndReturnExitCode(string fileName, string arguments);
    }
}
