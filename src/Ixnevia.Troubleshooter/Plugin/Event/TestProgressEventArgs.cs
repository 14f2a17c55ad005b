using System;

namespace Ixnevia.Troubleshooter.Plugin.Event
{
    public class TestProgressEventArgs : EventArgs
    {
        public TestProgressEventArgs(int progress, string message, string type)
        {
            Progress = progress;
            Message = message;
            Type = type;
        }

        public int Progress { get; }

        public string Message { get; }

        /// <summary>
        /// "Test" or "Fix".
        /// </summary>
        public string Type { get; }
    }
}
