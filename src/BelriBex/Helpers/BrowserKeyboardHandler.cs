using CefSharp;

namespace BelriBex.Helpers
{
    /// <summary>
    /// Set during a video task: no key reaches the page, so the video cannot be paused or
    /// skipped.
    /// </summary>
    public class BrowserKeyboardHandler : IKeyboardHandler
    {
        public bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode,
            CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            return true;
        }
    }
}
