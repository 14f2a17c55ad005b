/*
 * Unpacks archives for other services: .zip files with Ionic.Zip, and .7z files through
 * Nsis7zHandler. Both methods create the output folder, run on the thread pool, and turn any
 * exception into false after logging and reporting to Sentry. The logger and file-system service
 * come from the bootstrap service provider.
 */
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services.FileSystem;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Services.ZipHelper {
  public class ZipHelperService : IZipHelperService {
    private readonly IIxneviaServiceProvider _serviceProvider;
    private readonly ILoggerService _logger;
    private readonly IFileSystemService _fileSystemService;

    public ZipHelperService() {
      _serviceProvider = ServiceProviderBootstrap.ServiceProvider;
      _logger = _serviceProvider?.Resolve<ILoggerService>();
      _fileSystemService = _serviceProvider?.Resolve<IFileSystemService>();
    }

    public Task<Boolean> UnpackZipFile(string zipFilePath, string outputPath) {
      return Task.Run(() => {
        try {
          // The ZipFile is disposed when the lambda exits, after every entry has been extracted.
          using var zip = Ionic.Zip.ZipFile.Read(zipFilePath);
          // The CreateDirectory call is not awaited; its result is discarded before extraction
          // starts.
          _fileSystemService.CreateDirectory(
            new DirectoryInfo(outputPath));

          _logger.Info($"Extracting zip file: ({zipFilePath}) to: ({outputPath}) ");
          // Existing files at the target are overwritten without prompting.
          foreach (var entry in zip) {
            entry.Extract(outputPath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
          }

          return true;
        }
        catch (Exception ex) {
          SentryReporter.Instance.Capture(ex);
          _logger.Error($"Error while unpacking zip file, {ex}");
          return false;
        }
      });
    }

    /// <summary>
    /// Returns the native extractor's result. That result can be true even if the expected files
    /// are absent, so callers check for them.
    /// </summary>
    public Task<Boolean> UnpackWith7z(string zipFilePath, string outputPath) {
      return Task.Run(async () => {
        try {
          _fileSystemService.CreateDirectory(
            new DirectoryInfo(outputPath));

          // Awaiting inside the try block makes exceptions from the native call land in the catch
          // below.
          return await Nsis7zHandler.Extract(
            zipFilePath,
            outputPath);
        }
        catch (Exception ex) {
          SentryReporter.Instance.Capture(ex);
          _logger.Error($"Error while unpacking zip file, {ex}");
          return false;
        }
      });
    }
  }
}
