using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Plugin.Services
{
    public interface IZipHelperService
    {
        Task<bool> UnpackZipFile(string zipFilePath, string outputPath);

        Task<bool> UnpackWith7z(string zipFilePath, string outputPath);
    }
}
