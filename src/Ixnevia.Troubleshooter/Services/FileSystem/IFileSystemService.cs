using System.IO;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Services.FileSystem
{
    public interface IFileSystemService
    {
        Task<bool> ExistsAsync(FileInfo file);

        Task<bool> ExistsAsync(DirectoryInfo directory);

        Task<byte[]> ReadAsync(FileInfo file);

        Task<bool> WriteAsync(FileInfo file, byte[] data);

        Task DeleteAsync(FileInfo file);

        Task DeleteAsync(DirectoryInfo directory);

        Task MoveToAsync(FileInfo file, FileInfo targetFile);

        Task MoveToAsync(DirectoryInfo directory, DirectoryInfo targetDirectory);

        Task CopyToAsync(FileInfo file, FileInfo targetFile);

        Task CreateDirectory(DirectoryInfo directory);

        Task<string> GetPathRoot(string path);

        Task<string> CheckMD5(FileInfo fileName);

        Task PrintDirectory(DirectoryInfo directory);
    }
}
