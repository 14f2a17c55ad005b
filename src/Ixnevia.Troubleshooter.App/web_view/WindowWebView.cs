/*
 * A borderless form hosting a WebBrowser that loads a manifest-described page and stays hidden
 * until the page finishes loading. The constructor builds the browser and hooks its events.
 * InitializeWindow then applies the manifest styles, binds the scripting object and navigates.
 * DocumentCompleted shows the form, either modeless or as a dialog owned by the delegate's main
 * window. NavigateError either suppresses errors in an already visible window, or hides the window
 * and reports the failure to the delegate, after which later completions are ignored.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Ixnevia.Troubleshooter.App.web_view.web_app.manifest;
using Ixnevia.Troubleshooter.App.Properties;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.App.Helpers;

namespace Ixnevia.Troubleshooter.App.web_view
{
    public class WindowWebView : WindowBase
    {
        private IWindowWebViewDelegate _delegate;
        private WebBrowserExtended _webBrowser;
        private AppManifestWindow _properties;
        private object _scriptingObject;
        private WebBrowserControlErrorHidingPatch _webBrowserErrorHidingPatch;

        private readonly IIxneviaServiceProvider _serviceProvider;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Set once a top-level load fails before the window was shown; DocumentCompleted then
        /// leaves the window hidden.
        /// </summary>
        private bool _failedToLoadWebApp;
        private System.ComponentModel.IContainer components;

        public WebBrowser WebBrowser
        {
            get { return _webBrowser; }
        }

        public IWindowWebViewDelegate Delegate
        {
            get { return _delegate; }
        }

#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider adding the 'required' modifier or declaring as nullable.
        public WindowWebView(IWindowWebViewDelegate i_Delegate):base(new WindowSettings() { AllowDraggingOutsideScreen = true })
        {
            _delegate = i_Delegate;
            _serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            _logger = _serviceProvider.Resolve<ILoggerService>();
            _logger.Info("Initializing Web Window");

            // Creates _webBrowser, so it must run before the event subscriptions below.
            InitializeComponent();

            try
            {
                _webBrowser.NavigateError += WebBrowser_NavigateError;
                _webBrowser.DocumentCompleted += WebBrowserControl_DocumentCompleted;
                // The patch is only created here; its timer starts on the first top-level
                // navigation error while the window is visible.
                _webBrowserErrorHidingPatch = new WebBrowserControlErrorHidingPatch(_webBrowser);
                _webBrowser.DocumentTitleChanged += WebBrowser_DocumentTitleChanged;
            }
            catch
            {
            }

        }
#pragma warning restore CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider adding the 'required' modifier or declaring as nullable.

        public bool InitializeWindow(AppManifestWindow windowOptions, object scriptingObject, NameValueCollection urlParams = null)
        {
            _properties = windowOptions;
            _scriptingObject = scriptingObject;

            // The control's Version reports the installed Internet Explorer engine; below major
            // version 11 the window does not navigate and returns false.
            if (_webBrowser.Version.Major < 11)
            {
                _logger.Error($"WebBrowser control version: {_webBrowser.Version} is not supported");
                return false;
            }

            SetWindowStyles(windowOptions);
            _webBrowser.ObjectForScripting = _scriptingObject;
            _webBrowser.ScriptErrorsSuppressed = false;
            // The browser stays hidden until DocumentCompleted, so a half-loaded page is not
            // drawn.
            _webBrowser.Visible = false;
            _webBrowser.Navigate(GetWindowOpenUrl(windowOptions, urlParams));

            return true;
        }

        /// <summary>
        /// Application.Run calls this with true for the main form. Before the handle exists, the
        /// value is forced to false and the handle is created, so the form stays hidden until
        /// DocumentCompleted calls Show.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                // Prevent the base from calling the Show event
                value = false;
                CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        private void SetWindowStyles(AppManifestWindow windowInfo)
        {
            Visible = false;

            try
            {
                // TransparencyKey is parsed as an HTML color such as "#FF00FF"; setting BackColor
                // to the same color makes the uncovered form background transparent.
                if (!string.IsNullOrEmpty(windowInfo.TransparencyKey))
                {
                    TransparencyKey = ColorTranslator.FromHtml(windowInfo.TransparencyKey);
                    BackColor = TransparencyKey;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("failed to set background" + ex);
            }

            try
            {
                // If the manifest entry has no "size", Size is null, this line throws, the catch
                // logs it, and the designer size stays.
                Width = windowInfo.Size.Width;
                Height = windowInfo.Size.Height;

                if (windowInfo.MinSize != null)
                {
                    // Hack for smaller screens
                    if (Screen.FromControl(this).WorkingArea.Height < 820)
                    {
                        Width = windowInfo.MinSize.Width;
                        Height = windowInfo.MinSize.Height;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("couldn't set width/height based on manifest" + ex);
            }

            // Centering runs after the size is final, so the window is centered using the chosen
            // width and height.
            CenterToScreen();

            DisableMaximizeBox();

            if (!string.IsNullOrEmpty(windowInfo.IconFile))
            {
                try
                {
                    Icon = new Icon(windowInfo.IconFile);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex + "");
                }
            }

            ShowInTaskbar = windowInfo.ShowInTaskBar;
        }

#pragma warning disable CS8600 // Converting null literal or possible null value to non-nullable type.
        /// <summary>
        /// Relies on urlParams rendering itself as a query string, as the collection from
        /// HttpUtility.ParseQueryString does; e.g. IndexFile "page.html" with id=5 gives
        /// "page.html?id=5".
        /// </summary>
        private string GetWindowOpenUrl(AppManifestWindow windowInfo, NameValueCollection urlParams)
        {
            if(urlParams == null)
            {
                return windowInfo.IndexFile;
            }
            return $"{windowInfo.IndexFile}?{urlParams}";
        }
#pragma warning restore CS8600 // Converting null literal or possible null value to non-nullable type.

        /// <summary>
        /// Keeps the browser covering the whole form from the top-left corner; runs on every
        /// Resize, including the size changes made by SetWindowStyles.
        /// </summary>
        private void SetWebBrowserPosition()
        {
            if (_webBrowser == null)
            {
                return;
            }

            _webBrowser.Left = 0;
            _webBrowser.Top = 0;

            _webBrowser.Width = Width;
            _webBrowser.Height = Height;
        }

        private void WindowWebView_Resize(object sender, EventArgs e)
        {
            SetWebBrowserPosition();
        }

        private void WebBrowser_DocumentTitleChanged(object sender, EventArgs e)
        {
            // Only the title "CMP" is copied to the form's caption; any other page title leaves
            // Text unchanged.
            if (_webBrowser.DocumentTitle == "CMP")
            {
                Text = _webBrowser.DocumentTitle;
            }
        }

        private void WebBrowserControl_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (_failedToLoadWebApp)
            {
                return;
            }
            // Modal windows use ShowDialog with the delegate's main window as owner; ShowDialog
            // blocks this handler until the dialog closes.
            if (_properties.IsModal)
            {
                // A later completion (frames, a new navigation) finds the dialog already shown.
                if (Visible)
                {
                    return;
                }

                _webBrowser.Visible = true;
                StartPosition = FormStartPosition.CenterParent;
                Text = "summary";
                ShowDialog(_delegate.GetMainWindow());
            }
            else
            {
                // The non-modal path also runs on later completions, where Show only re-shows a
                // form that is already visible.
                Show();
                _webBrowser.Visible = true;
            }
        }

        private void WebBrowser_NavigateError(object sender, WebBrowserNavigateErrorEventArgs e)
        {
            // A non-empty Frame marks a failure inside a frame; it is logged as a warning and the
            // page stays up.
            if (!string.IsNullOrEmpty(e.Frame))
            {
                _logger.Warn($"navigation error: {e.Url}, status: {e.StatusCode}");
                return;
            }
            // Visible separates a failure after the page was shown from a failure of the first
            // load.
            if (Visible)
            {
                _webBrowserErrorHidingPatch.Start();
                // The webbrowser navigates to about:blank when navigation error
                // occurs. Cancelling the error fixes this.
                e.Cancel = true;
                _logger.Error("Navigate Error: " + e.Url);
            }
            else
            {
                Hide();
                _webBrowser.Visible = false;

                _logger.Error("failed to load app - navigation error: ");

                // The failure flag is set only together with the delegate callback, so with no
                // delegate a later completion can still show the window.
                if (_delegate != null)
                {
                    _delegate.OnFailedToLoadWebApp();
                    _failedToLoadWebApp = true;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup. The form icon comes from MainForm's resources, and the browser's
        /// starting location and size are replaced by SetWebBrowserPosition whenever the form
        /// resizes.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            _webBrowser = new WebBrowserExtended();
            SuspendLayout();

            _webBrowser.AllowWebBrowserDrop = false;
            _webBrowser.IsWebBrowserContextMenuEnabled = false;
            _webBrowser.Location = new Point(28, 24);
            _webBrowser.MinimumSize = new Size(20, 20);
            _webBrowser.Name = "webBrowser";
            _webBrowser.ScriptErrorsSuppressed = false;
            _webBrowser.ScrollBarsEnabled = false;
            _webBrowser.Size = new Size(500, 284);
            _webBrowser.TabIndex = 0;
            _webBrowser.WebBrowserShortcutsEnabled = false;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(550, 330);
            Controls.Add(_webBrowser);
            this.DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "WindowWebView";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Ixnevia Troubleshooter Main";
            Resize += WindowWebView_Resize;
            ResumeLayout(false);

        }
    }
}
