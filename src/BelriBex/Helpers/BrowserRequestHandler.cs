using CefSharp;
using System;
using System.Windows.Threading;

namespace BelriBex.Helpers
{
    /// <summary>
    /// While WaitAfterClick (seconds) is above 0 a navigation is held: its URL is kept as
    /// CurrentUrl and the timer is started, whose tick (MainWindow) loads CurrentUrl.
    /// </summary>
    public class BrowserRequestHandler : IRequestHandler
    {
        private DispatcherTimer waitAfterClickTimer;

        public int WaitAfterClick { get; set; }

        public string CurrentUrl { get; set; }

        public BrowserRequestHandler(DispatcherTimer waitAfterClickTimer)
        {
            this.waitAfterClickTimer = waitAfterClickTimer;
            CurrentUrl = "";
        }

        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            int waitAfterClick = WaitAfterClick;
            if (waitAfterClick <= 0)
            {
                return false;
            }
            CurrentUrl = request.Url;
            waitAfterClickTimer.Dispatcher.BeginInvoke(new Action(() =>
            {
                waitAfterClickTimer.Interval = TimeSpan.FromMilliseconds(waitAfterClick * 1000);
                waitAfterClickTimer.Start();
            }));
            return true;
        }
    }
}
