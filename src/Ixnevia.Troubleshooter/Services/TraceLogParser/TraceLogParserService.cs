/*
 * Reads the newest Trace*.log file under local application data line by line and splits each line
 * into seven log fields. Initialize opens the file and sets IsInitialized only when a file exists.
 * Each GetNext call then consumes one line and returns parsed components, the raw line when it
 * does not match the pattern, or null at end of file. Stop closes the reader. The reader, current
 * line and end flag are shared state between these calls.
 */
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Plugin.Services.Logger;
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;


namespace Ixnevia.Troubleshooter.Services.TraceLogParser {
    class TraceLogParserService : ITraceLogParser
    {
        /// <summary>
        /// &lt;LocalApplicationData&gt;\Ixnevia\Log, searched for trace files only at its top
        /// level.
        /// </summary>
        private static readonly string kLogsPath =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            "\\Ixnevia\\Log";

        private StreamReader readStream;

        public bool IsInitialized { get; private set; }
        private string currentLine;
        private bool isLast;

        private FileStream fileStream;

        public bool IsLast {
            get => isLast;
            set => isLast = value;
        }

        public string CurrentLine {
            get => currentLine;
            set => currentLine = value;
        }

        /// <summary>
        /// When no trace file is found, this returns without opening anything and IsInitialized
        /// stays false; GetNext must not be called in that state.
        /// </summary>
        public void Initialize() {
            var file = GetLatestTraceLogFile();
            if (file == null) {
                return;
            }
            IsInitialized = true;
            fileStream = new FileStream(
                file.FullName,
                FileMode.Open,
                FileAccess.Read);
            readStream = new StreamReader(fileStream);
            // An empty file sets IsLast at once, so the first GetNext returns null.
            IsLast = readStream.EndOfStream;
        }

        /// <summary>
        /// Once IsLast is true, every later call returns null, because the flag is never cleared.
        /// </summary>
        public LogComponents GetNext()
        {
            
                // ReadLine returns null at end of stream; that sets the end flag and makes this
                // call return null.
                CurrentLine = readStream.ReadLine();
                if (currentLine == null)
                {
                    isLast = true;
                }

                if (IsLast)
                {
                    return null;
                }


                // Seven groups, in order, become LogComponents' arguments. For example, "A B (C)
                // [D][E] F - G" gives A, B, C, D, E, F, G.
                Regex traceLinePattern = new Regex(@"(.+?) (\[^\]*|\S*)\s\((.*)\)\s\[(.*?)\]\[(.*?)\]\s(.*)\s\-\s(.*)");
                var matches = traceLinePattern.Matches(CurrentLine);
                // A line that does not fit the pattern, such as a continuation line, is returned
                // whole through the single-argument LogComponents constructor.
                if (matches.Count == 0 || matches[0].Groups.Count == 0)
                {
                    return new LogComponents(currentLine);
                }

                var component = matches[0].Groups;
                return new LogComponents(
                    component[1].ToString(), 
                    component[2].ToString(),
                    component[3].ToString(),
                    component[4].ToString(),
                    component[5].ToString(),
                    component[6].ToString(),
                    component[7].ToString());
                
            
        }

        /// <summary>
        /// Closing the StreamReader also closes the FileStream beneath it.
        /// </summary>
        public void Stop()
        {
            this.readStream.Close();
            IsInitialized = false;
        }

        FileInfo GetLatestTraceLogFile()
        {
            try {
                var di = new DirectoryInfo(kLogsPath);
                // Sorts names in descending order, so the newest file is first only when names
                // sort by time, such as names with zero-padded timestamps.
                var files = di.GetFiles(
                    "Trace*.log",
                    System.IO.SearchOption.TopDirectoryOnly)
                    .OrderByDescending(x => x.Name)
                    .ToArray();

                return files.Length == 0
                    ? null
                    : files.First(); 
            } catch {
                return null;
            } 
        }
    }
}
