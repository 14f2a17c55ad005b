using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixnevia.Troubleshooter.App.Helpers
{
    /// <summary>
    /// The form that the app's windows derive from.
    /// </summary>
    public class WindowBase : Form
    {
        private readonly WindowSettings _settings;

        public WindowBase(WindowSettings settings)
        {
            _settings = settings;
        }

        public void DisableMaximizeBox()
        {
            MaximizeBox = false;
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            if (!_settings.AllowDraggingOutsideScreen)
            {
                var area = Screen.FromControl(this).WorkingArea;
                var x = Math.Max(area.Left, Math.Min(Left, area.Right - Width));
                var y = Math.Max(area.Top, Math.Min(Top, area.Bottom - Height));
                if (x != Left || y != Top)
                {
                    Location = new Point(x, y);
                }
            }

            base.OnLocationChanged(e);
        }
    }
}
