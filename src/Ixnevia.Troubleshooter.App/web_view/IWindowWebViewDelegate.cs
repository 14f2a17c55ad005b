/*
 * Lets a web view reach the main window, open windows by name with an optional argument string,
 * and report failure to load.
 */
namespace Ixnevia.Troubleshooter.App.web_view
{
    public interface IWindowWebViewDelegate
    {
        WindowWebView GetMainWindow();

        void OpenWindow(string windowName);

        void OpenWindowWithParams(string windowName, string argsString);

        void OnFailedToLoadWebApp();
    }
}
