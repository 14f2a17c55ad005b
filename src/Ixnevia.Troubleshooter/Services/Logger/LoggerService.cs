/*
 * Writes timestamped, tagged lines to a new log file that is opened once per instance: the
 * constructor runs Initialize, which creates the file through CreateLogFile and writes a session
 * header. If creating the file under local application data fails, Initialize creates a file in a
 * logs folder under the working directory instead and logs the error there. Error, Info and Warn
 * all route through Log, which serializes writers on the shared StreamWriter and flushes each
 * line.
 */
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Ixnevia.Troubleshooter.Services.Logger {
    public class LoggerService : ILoggerService
    {
        /// <summary>
        /// Writer for the current log file; CreateLogFile sets it and Log locks on it, so it must
        /// be set before any Log call.
        /// </summary>
        private StreamWriter sw;
        private readonly string kNameOfLogPrefix = "ow-troubleshooter";

        public LoggerService()
        {
            Initialize();
        }

        public void Initialize()
        {
            string logPath;
            try
            {
                // Primary folder is <LocalApplicationData>\Ixnevia\Log; any exception here,
                // including one thrown inside CreateLogFile, switches to the fallback below.
                logPath = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "Ixnevia",
                    "Log");
                
                CreateLogFile(logPath);
            }
            catch (Exception e)
            {
                // The fallback file is made first, so that the error has a writer to go to.
                logPath = Directory.GetCurrentDirectory() + "\\logs";
                CreateLogFile(logPath);
                Error($"Error while initializing logger, {e}");
            }
           
        }

        private void CreateLogFile(string logPath)
        {
            // The timestamp goes down to the second, so two sessions started within the same
            // second produce the same name.
            var nameOfFile = $"{kNameOfLogPrefix}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            var logFileName = nameOfFile + ".log";
            // CreateNew throws IOException when the file already exists, such as for that
            // same-second case; on the primary path this sends Initialize to the fallback folder.
            var logFile = new FileStream(
                logPath + "\\" + logFileName,
                FileMode.CreateNew);

            // 512-character buffer; the final false means the writer owns the stream, so closing
            // the writer closes the file.
            sw = new StreamWriter(
                logFile,
                Encoding.UTF8,
                512,
                false);

            LogInitialLines();
        }

        /// <summary>
        /// Two banner lines start every new file, the second carrying the entry assembly's version
        /// so a log can be matched to the build that wrote it.
        /// </summary>
        private void LogInitialLines()
        {
            var version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            this.Info("================== new session ==================");
            this.Info("================== " + version + " ==================");
        }

        /// <summary>
        /// logs a message to the log file
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        public void Log(string message, string type)
        {
            var dt = string.Format(
                "{0:dd/MM/yyyy HH:mm:ss}",
                DateTime.Now);

            // For message "disk full" and type "WARN" the line reads "<dd/MM/yyyy HH:mm:ss> (WARN)
            // - disk full".
            var log = $"{dt} ({type}) - {message}";

            // Each line is written and flushed at once, so the file holds it even if the process
            // ends; the writer stays open for the next line.
            lock (sw)
            {
                sw.WriteLine(log);
                sw.Flush();
            }
        }

        /// <summary>
        /// Error, Info and Warn differ only in the type tag they pass to Log.
        /// </summary>
        public void Error(string message)
        {
            this.Log(message, "ERROR");
        }

        public void Info(string message)
        {
            this.Log(message, "INFO");
        }

        public void Warn(string message)
        {
            this.Log(message, "WARN");
        }
    }
}
