using System;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin.Event;

namespace Ixnevia.Troubleshooter.Plugin
{
    /// <summary>
    /// A check of the PC that the app loads from the plug-in folder and runs.
    /// </summary>
    public interface ITroubleshooterPlugin
    {
        string Name { get; }

        string Description { get; }

        string IssueText { get; }

        OrderPreference OrderPreference { get; }

        Category Category { get; }

        event EventHandler<TestProgressEventArgs> TestProgressChanged;

        event EventHandler<TestCompletedEventArgs> TestCompleted;

        Task<TestResult> RunTestAsync();
    }
}
