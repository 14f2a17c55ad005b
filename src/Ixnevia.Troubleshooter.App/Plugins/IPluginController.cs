/*
 * Defines the per-plug-in controller: selection and test/fix state flags, the latest TestResult,
 * the Test and Fix actions, the callback delegate that receives events, and the plug-in's ordering
 * preference. PluginStatus names start, complete and result stages.
 */
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin;

namespace Ixnevia.Troubleshooter.App.Plugins
{
    public enum PluginStatus
    {
        Start,
        Complete,
        PluginResult,
    }

    public interface IPluginController
    {
        ITroubleshooterPlugin Plugin { get; }

        bool IsSelected { get; set; }

        bool RequiresFix { get; set; }

        void Fix();

        bool Fixable { get; set; }

        bool Tested { get; set; }

        bool FixPerformed { get; set; }

        bool FixSuccess { get; set; }

        TestResult Result { get; set; }

        Task<TestResult> Test();

        IJSCallbackDelegate Delegate { get; set; }

        OrderPreference Order { get; }
    }
}
