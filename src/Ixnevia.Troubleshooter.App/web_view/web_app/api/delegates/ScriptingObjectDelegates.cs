/*
 * Holds the three optional delegates from which ScriptingObjectMain builds its script objects; any
 * delegate left null leaves the matching object null.
 */
using System.Windows.Forms;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates
{
    public class ScriptingObjectDelegates
    {
        public IScriptingObjectWindowDelegate WindowDelegate { get; set; }
        public IScriptingObjectUtilsDelegate UtilsDelegate { get; set; }
        public IScriptingObjectControlDelegate ControlDelegate { get; set; }
    }
}
