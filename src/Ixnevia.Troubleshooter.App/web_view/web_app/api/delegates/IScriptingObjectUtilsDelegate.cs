/*
 * Two interfaces the scripting side calls into. One covers utilities: folder picking, opening a
 * URL in the default browser, reading files, getting the version and detecting a running
 * installer. The other covers window control: visibility, height, dragging, showing, hiding and
 * opening windows.
 */
namespace Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates
{
    public interface IScriptingObjectUtilsDelegate
    {
        string OpenSelectFolderPicker(string description);

        bool OpenDefaultBrowser(string url);

        string GetFileContent(string path);

        string GetVersion();

        bool InstallerAlreadyRunning();
    }

    public interface IScriptingObjectWindowDelegate
    {
        bool IsVisible();

        bool IsMinimized();

        int GetWindowHeight();

        void StartDragging();

        void Minimize();

        void Close();

        void Show();

        void Hide();

        void OpenWindow(string windowName);

        void OpenWindowWithParameters(string windowName, string argsString);
    }
}
