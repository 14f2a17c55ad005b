/*
 * Receives named events with argument arrays and carries a first-time-test flag.
 */
namespace Ixnevia.Troubleshooter.App.Plugins
{
    public interface IJSCallbackDelegate
    {
        void OnEvent(string eventName, object[] args);

        bool IsFirstTimeTest { get; set; }
    }
}
