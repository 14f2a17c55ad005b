using System;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin.Event;

namespace Ixnevia.Troubleshooter.Plugin
{
    /// <summary>
    /// A check that can also fix what it found.
    /// </summary>
    public interface IFixableTroubleshooterPlugin : ITroubleshooterPlugin
    {
        event EventHandler<TestCompletedEventArgs> FixCompleted;

        Task<TestResult> RunFixAsync();
    }
}
