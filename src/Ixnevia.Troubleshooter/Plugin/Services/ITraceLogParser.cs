using Ixnevia.Troubleshooter.Plugin.Services.Logger;

namespace Ixnevia.Troubleshooter.Plugin.Services
{
    /// <summary>
    /// Reads the newest Trace*.log line by line.
    /// </summary>
    public interface ITraceLogParser
    {
        bool IsInitialized { get; }

        bool IsLast { get; set; }

        string CurrentLine { get; set; }

        void Initialize();

        LogComponents GetNext();

        void Stop();
    }
}
