/*
 * Implements the file-system service by running synchronous System.IO calls on the thread pool
 * through Task.Run, so each method returns a task. Exceptions from those calls come out through
 * the returned tasks, except in CopyToAsync, which logs them instead. The logger comes from the
 * bootstrap service provider and is used only by the copy fallback and the directory listing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Services.FileSystem
{
    using Ixnevia.Troubleshooter.Plugin;
    using Ixnevia.Troubleshooter.Plugin.Services;

    public class AsyncFileSystemService : IFileSystemService
    {
        private readonly IIxneviaServiceProvider _serviceProvider;
        private readonly ILoggerService _logger;

        public AsyncFileSystemService()
        {
            this._serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            // _logger stays null when ServiceProviderBootstrap.ServiceProvider is null at
            // construction.
            this._logger = this._serviceProvider?.Resolve<ILoggerService>();
        }

        public Task<bool> ExistsAsync(FileInfo file)
        {
            return Task.Run(() => file.Exists);
        }

        public Task<bool> ExistsAsync(DirectoryInfo directory)
        {
            return Task.Run(() => directory.Exists);
        }

        public async Task<byte[]> ReadAsync(FileInfo file)
        {
            using (var fileStream = file.OpenRead())
            {
                // The whole file is read into one array sized from the stream length.
                var data = new byte[fileStream.Length];
                await fileStream.ReadAsync(data, 0, (int)fileStream.Length);

                return data;
            }
        }

        public async Task<bool> WriteAsync(FileInfo file, byte[] data)
        {
            // OpenWrite does not truncate an existing file, so deleting it first keeps bytes from
            // a longer old file from trailing the new data.
            await this.DeleteAsync(file);
            // Creates any missing parent folders, and does nothing when they already exist.
            await Task.Run(() => { Directory.CreateDirectory(Path.GetDirectoryName(file.FullName)); });
            
            using (var fileStream = file.OpenWrite())
            {
                await fileStream.WriteAsync(data, 0, data.Length);
            }

            // The result is always true. Failures come out as exceptions instead.
            return true;
        }

        public Task DeleteAsync(FileInfo file)
        {
            return Task.Run(
                () =>
                    {
                        // A missing file or directory is skipped rather than treated as an error.
                        if (!file.Exists)
                        {
                            return;
                        }

                        file.Delete();
                    });
        }

        public Task DeleteAsync(DirectoryInfo directory)
        {
            return Task.Run(
                () =>
                    {
                        if (!directory.Exists)
                        {
                            return;
                        }

                        // Passing true deletes all contents recursively.
                        directory.Delete(true);
                    });
        }

        public Task MoveToAsync(FileInfo file, FileInfo targetFile)
        {
            // FileInfo.MoveTo throws an IOException when the target file already exists.
            return Task.Run(() => file.MoveTo(targetFile.FullName));
        }

        public Task MoveToAsync(DirectoryInfo directory, DirectoryInfo targetDirectory)
        {
            return Task.Run(() => directory.MoveTo(targetDirectory.FullName));
        }

        public Task CopyToAsync(FileInfo file, FileInfo targetFile)
        {
            return Task.Run(
                () =>
                    {
                        try
                        {
                            // CopyTo without an overwrite flag throws when the target exists,
                            // which leads into the backup path below.
                            file.CopyTo(targetFile.FullName);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                this._logger.Error(
                                            $"Error while coping file: {file} to: {targetFile}"
                                                + ex);
                                // Fallback: rename the existing target by adding _bak to its name,
                                // then copy again, e.g. app.dll becomes app.dll_bak.
                                var backupFilePath = targetFile.FullName + "_bak";
                                var targetFilePath = targetFile.FullName;
                                _logger.Info($"backing up target file: {targetFile} to: {backupFilePath}");
                                // MoveTo also repoints targetFile to the "_bak" path, which is why
                                // the original path was saved in targetFilePath first.
                                targetFile.MoveTo(backupFilePath);
                                file.CopyTo(targetFilePath);
                            }
                            catch (Exception errEx)
                            {
                                // A second failure, such as an existing _bak file, is only logged,
                                // and the returned task still completes normally.
                                this._logger.Error(
                                    $"Error while coping file: {file} to: {targetFile}"
                                    + errEx);
                            }
                        }
                    });
        }

        public Task CreateDirectory(DirectoryInfo directory)
        {
            // Task.Run unwraps the async lambda, so the returned task ends only after the
            // directory exists.
            return Task.Run(
                async () =>
                    {
                        if (await this.ExistsAsync(directory))
                        {
                            return;
                        }

                        Directory.CreateDirectory(directory.FullName);
                    });
        }

        public Task<string> GetPathRoot(string path)
        {
            // Example: C:\Users\a\b.txt gives C:\.
            return Task.Run(() => Path.GetPathRoot(path));
        }

        public Task<string> CheckMD5(FileInfo fileName)
        {
            return Task.Run(() =>
                                {
                                    using (var md5 = MD5.Create())
                                    {
                                        // The hash covers the whole file, read through this
                                        // stream.
                                        using (var stream = File.OpenRead(fileName.FullName))
                                        {
                                            // The 16 hash bytes as 32 upper-case hex digits.
                                            return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                                        }
                                    }
                                });
        }

        public Task PrintDirectory(DirectoryInfo directory)
        {
            return Task.Run(
                () =>
                    {
                        // Collects every file in all subdirectories first, then logs each full
                        // path and the total count.
                        var foundFiles = directory.GetFiles("*.*", SearchOption.AllDirectories);
                        this._logger.Info("*****Logging contents of ixnevia directory: " + directory.FullName);
                        var counter = 0;
                        foreach (var directoryFile in foundFiles)
                        {
                            this._logger.Info(directoryFile.FullName);
                            counter++;
                        }

                        this._logger.Info($"*****Logging contents - {counter} files found");
                    });
        }
    }
}
