namespace Ixnevia.Troubleshooter.Plugin.Services.Logger
{
    /// <summary>
    /// One trace log line split into the seven groups of the trace log pattern.
    /// </summary>
    public class LogComponents
    {
        /// <summary>
        /// A line that does not fit the pattern is kept whole as its Message.
        /// </summary>
        public LogComponents(string message)
        {
            Message = message;
        }

        public LogComponents(string date, string time, string level, string thread, string module, string source, string message)
        {
            Date = date;
            Time = time;
            Level = level;
            Thread = thread;
            Module = module;
            Source = source;
            Message = message;
        }

        public string Date { get; }

        public string Time { get; }

        public string Level { get; }

        public string Thread { get; }

        public string Module { get; }

        public string Source { get; }

        public string Message { get; }
    }
}
