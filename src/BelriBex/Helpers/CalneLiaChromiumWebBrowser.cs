using CefSharp.Wpf;
using System.Windows.Input;

namespace BelriBex.Helpers
{
    /// <summary>
    /// The program's browser: mouse-wheel scrolling can be turned off (while a timeline page
    /// loads) and on again.
    /// </summary>
    public class CalneLiaChromiumWebBrowser : ChromiumWebBrowser
    {
        private volatile bool isMouseScrollOn = true;

        public CalneLiaChromiumWebBrowser() : base()
        {
        }

        public void MouseScrollTurnON()
        {
            isMouseScrollOn = true;
        }

        public void MouseScrollTurnOFF()
        {
            isMouseScrollOn = false;
        }

        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            if (!isMouseScrollOn)
            {
                e.Handled = true;
                return;
            }
            base.OnPreviewMouseWheel(e);
        }
    }
}
