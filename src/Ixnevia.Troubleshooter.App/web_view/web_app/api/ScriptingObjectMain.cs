/*
 * Root object handed to the page script, grouping window, utility and control objects. Each one is
 * built only when its delegate was supplied, so a missing delegate leaves that property null and
 * script calls through it fail.
 */
using System.Runtime.InteropServices;
using Ixnevia.Troubleshooter.App.Plugins;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Services;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.api
{
    [ComVisible(true)]
    public class ScriptingObjectMain
    {
        public ScriptingObjectWindow Window { get; private set; }
        public ScriptingObjectUtils Utils { get; private set; }
        public ScriptingObjectControl Control { get; private set; }

        /// <summary>
        /// delegates itself must be non-null, because the constructor dereferences it directly.
        /// </summary>
        public ScriptingObjectMain(ScriptingObjectDelegates delegates)
        {
            if (delegates.WindowDelegate != null)
            {
                this.Window = new ScriptingObjectWindow(delegates.WindowDelegate);
            }

            if (delegates.UtilsDelegate != null)
            {
                this.Utils = new ScriptingObjectUtils(delegates.UtilsDelegate);
            }

            if (delegates.ControlDelegate != null)
            {
                this.Control = new ScriptingObjectControl(delegates.ControlDelegate);
            }
        }
    }
}
