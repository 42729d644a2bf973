/*
 * Handles CefSharp's focus callbacks, and the two void callbacks do nothing.
 */
using CefSharp;

namespace BelriBex.Helpers
{
    /// <summary>
    /// The page may always take the keyboard focus.
    /// </summary>
    public class BrowserFocusHandler : IFocusHandler
    {
        public void OnGotFocus(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool OnSetFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFocusSource source)
        {
            // Returning false lets CEF carry out the focus change, whatever its source.
            return false;
        }

        public void OnTakeFocus(IWebBrowser chromiumWebBrowser, IBrowser browser, bool next)
        {
        }
    }
}
