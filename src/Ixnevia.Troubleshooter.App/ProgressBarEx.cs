/*
 * A progress bar that paints itself, drawing the themed background where supported and then a bar
 * filled in ForeColor.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Ixnevia.Troubleshooter.App
{
	public class ProgressBarEx : ProgressBar
	{
		private SolidBrush brush;

		public ProgressBarEx()
		{
			SetStyle(ControlStyles.UserPaint, true);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The brush is cached across paints and rebuilt only when ForeColor changes.
			if (brush == null || brush.Color != ForeColor)
			{
				brush?.Dispose();
				brush = new SolidBrush(ForeColor);
			}

			Rectangle r = new Rectangle(0, 0, this.Width, this.Height);
			if (ProgressBarRenderer.IsSupported)
			{
				ProgressBarRenderer.DrawHorizontalBar(e.Graphics, r);
			}

			// The fill scales with Value/Maximum, inset 2px on each side: Width 200, Value 50 and
			// Maximum 100 give 100-4 = 96.
			r.Width = (int)(r.Width * ((double)Value / (double)Maximum)) - 4;
			r.Height = r.Height - 4;
			e.Graphics.FillRectangle(brush, 2, 2, r.Width, r.Height);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				brush?.Dispose();
			}

			base.Dispose(disposing);
		}
	}
}
