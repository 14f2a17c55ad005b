using System;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Plugin.Services
{
    public interface IDownloadHelper
    {
        Task<bool> DownloadFile(Uri downloadURL, string downloadPath);
    }
}
