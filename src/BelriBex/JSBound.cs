/*
 * Holds values handed in through its camel-case methods (canvas size, click positions, scroll
 * offset, video size and timestamp) and forwards events such as next page, screen end, close and
 * finish to the MainWindow given to the constructor. It also runs a timestamp script in that
 * window's chromiumBrowser. syncObj is locked by the Sync properties and by cSharpToJS. Through
 * those members the click flag, video timestamp and scroll offset can be read and written from
 * different threads.
 */
using CefSharp;

namespace BelriBex
{
    public class JSBound
    {
        public object syncObj = new object();

        public int htmlCanvasWidth;
        public int htmlCanvasHeight;

        public int clickedX;
        public int clickedY;
        public int clickedAndScrolledY;

        private bool isHtmlClicked;

        public bool IsHtmlClickedSync
        {
            get
            {
                lock (syncObj)
                {
                    return isHtmlClicked;
                }
            }
            set
            {
                lock (syncObj)
                {
                    isHtmlClicked = value;
                }
            }
        }

        private double videoTimestamp;

        public double VideoTimestampSync
        {
            get
            {
                lock (syncObj)
                {
                    return videoTimestamp;
                }
            }
            set
            {
                lock (syncObj)
                {
                    videoTimestamp = value;
                }
            }
        }

        private int videoHeight;
        private int videoWidth;

        public int VideoHeight
        {
            get
            {
                return videoHeight;
            }
            set
            {
                videoHeight = value;
            }
        }

        public int VideoWidth
        {
            get
            {
                return videoWidth;
            }
            set
            {
                videoWidth = value;
            }
        }

        private int scrollY;

        public int ScrollYSync
        {
            get
            {
                lock (syncObj)
                {
                    return scrollY;
                }
            }
        }

        private string url = "";

        private MainWindow mainWindow;

        public JSBound(MainWindow mw)
        {
            mainWindow = mw;
        }

        public double executeJsToGetVideoTimestamp()
        {
            // ExecuteScriptAsync queues the script without waiting for it. The value returned is
            // whatever was last stored in VideoTimestampSync, which may predate this script's run.
            mainWindow.chromiumBrowser.ExecuteScriptAsync(JsFunctionsForInject.getCurrentVideoTimeStamp);
            return VideoTimestampSync;
        }

        public void currentVideoTimestamp(double timestamp)
        {
            VideoTimestampSync = timestamp;
        }

        /// <summary>
        /// Takes height before width.
        /// </summary>
        public void getVideoScreenSize(int videoHeight, int videoWidth)
        {
            this.videoHeight = videoHeight;
            this.videoWidth = videoWidth;
        }

        public void loadNextPage(int jsVideoDuration)
        {
            mainWindow.LoadNextPage(jsVideoDuration);
        }

        public void notifyScreenEnded()
        {
            mainWindow.CheckIfScreenOrTaskEnded(0);
        }

        public void leftMouseClick()
        {
            MainWindow.LeftMouseClick(960, 540);
        }

        /// <summary>
        /// Records the current vertical scroll offset under the lock. clickPoint and
        /// clickForFreeBrowsing add it to click positions.
        /// </summary>
        public void cSharpToJS(int scrollValue)
        {
            lock (syncObj)
            {
                scrollY = scrollValue;
            }
        }

        /// <summary>
        /// Converts a click from view to page coordinates by adding the last stored scroll offset:
        /// a click at y 120 with scrollY 300 is logged as 420.
        /// </summary>
        public void clickPoint(int x, int y)
        {
            clickedX = x;
            clickedY = y;
            clickedAndScrolledY = scrollY + y;
            mainWindow.LogingClicksJS(x, clickedAndScrolledY);
        }

        /// <summary>
        /// Works like clickPoint but also sets the clicked flag that IsHtmlClickedSync reports.
        /// </summary>
        public void clickForFreeBrowsing(int x, int y)
        {
            clickedX = x;
            clickedY = y;
            isHtmlClicked = true;
            clickedAndScrolledY = scrollY + y;
            mainWindow.LogingClicksJS(x, clickedAndScrolledY);
        }

        public void getCanvasSize(int width, int height)
        {
            htmlCanvasWidth = width;
            htmlCanvasHeight = height;
        }

        public void closeTest()
        {
            // The flag is already true while CloseMainWindow runs.
            mainWindow.isTestClosedOnCloseButton = true;
            mainWindow.CloseMainWindow();
        }

        public void repackVideoInfo()
        {
            mainWindow.RepackOnVideoEnd();
        }

        /// <summary>
        /// Clears the scroll offset and the last scrolled click position, so later clicks are
        /// measured from the top again.
        /// </summary>
        internal void RestartScroll()
        {
            clickedAndScrolledY = 0;
            scrollY = 0;
        }

        public void finishButtonPressed()
        {
            mainWindow.LoadNextMainElement();
        }
    }
}
