/*
 * Consulted when a window is asked to close, with a queryUser out flag, then notified just before
 * it closes.
 */
namespace Ixnevia.Troubleshooter.App.web_view.web_app.api.delegate_handlers
{
    public interface IWindowClosingController
    {
        bool OnQueryClosing(out bool queryUser);

        void OnBeforeClosing();
    }
}
