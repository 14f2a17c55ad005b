namespace Ixnevia.Troubleshooter.App.Helpers
{
    public class WindowSettings
    {
        /// <summary>
        /// When false, a moved window is kept inside the working area of its screen.
        /// </summary>
        public bool AllowDraggingOutsideScreen { get; set; }
    }
}
