// Stand-in for the CefSharp core library: the browser, frame and JavaScript-binding objects behind a ChromiumWebBrowser
// control and the WebBrowserExtensions the program calls. It renders no page and runs no script: a navigation asks the
// RequestHandler, keeps the address and history, and raises the load events in CEF's order on a thread of its own.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CefSharp.Internals;

namespace CefSharp
{
    public interface IWebBrowser
    {
        void Load(string url);
        string Address { get; }
        bool IsLoading { get; }
        IRequestHandler RequestHandler { get; set; }
        IJavascriptObjectRepository JavascriptObjectRepository { get; }
        IBrowser GetBrowser();
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
        bool CanGoBack { get; }
        void GoBack();
        IBrowserHost GetHost();
    }

    public interface IBrowserHost
    {
        void SetFocus(bool focus);
    }

    public interface IFrame
    {
        bool IsMain { get; }
        string Url { get; }
        void ExecuteJavaScriptAsync(string code);
    }

    public interface IJavascriptObjectRepository
    {
        void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null);
    }

    public class BindingOptions
    {
    }

    public static class WebBrowserExtensions
    {
        public static IFrame GetMainFrame(this IWebBrowser browser)
        {
            return browser.GetBrowser().MainFrame;
        }

        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            browser.GetMainFrame().ExecuteJavaScriptAsync(script);
        }

        public static void Back(this IWebBrowser browser)
        {
            browser.GetBrowser().GoBack();
        }

        /// <summary>There are no developer tools without the engine: nothing is shown.</summary>
        public static void ShowDevTools(this IWebBrowser browser)
        {
        }
    }
}

namespace CefSharp.Internals
{
    /// <summary>What a control gives the browser object: it raises these as its own events.</summary>
    public interface IWebBrowserInternal : IWebBrowser
    {
        void SetAddress(AddressChangedEventArgs args);
        void SetLoadingStateChange(LoadingStateChangedEventArgs args);
        void OnFrameLoadStart(FrameLoadStartEventArgs args);
        void OnFrameLoadEnd(FrameLoadEndEventArgs args);
        void OnLoadError(LoadErrorEventArgs args);
    }

    public class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            lock (objects)
            {
                objects.Add(name, objectToBind);
            }
        }
    }

    /// <summary>The browser of one control; it is also its main frame and its host.</summary>
    public class ManagedCefBrowserAdapter : IBrowser, IFrame, IBrowserHost
    {
        private readonly IWebBrowserInternal owner;
        private readonly List<string> history = new List<string>();
        private Task navigation = Task.FromResult(0);

        public ManagedCefBrowserAdapter(IWebBrowserInternal owner)
        {
            this.owner = owner;
        }

        public string Url { get; private set; }
        public bool IsLoading { get; private set; }
        public bool IsMain { get { return true; } }
        public IFrame MainFrame { get { return this; } }
        public bool CanGoBack { get { lock (history) { return history.Count > 1; } } }

        public IBrowserHost GetHost()
        {
            return this;
        }

        /// <summary>No page has the focus to take.</summary>
        public void SetFocus(bool focus)
        {
        }

        /// <summary>No script engine: the script goes nowhere.</summary>
        public void ExecuteJavaScriptAsync(string code)
        {
        }

        public void LoadUrl(string url)
        {
            // The browser reports a path or URL the way Chromium fixes it up (file:///C:/..., http://host/).
            Uri uri;
            string address = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsoluteUri : url;
            Enqueue(() => Navigate(address, false));
        }

        public void GoBack()
        {
            Enqueue(() =>
            {
                string address;
                lock (history)
                {
                    if (history.Count < 2)
                    {
                        return;
                    }
                    address = history[history.Count - 2];
                }
                Navigate(address, true);
            });
        }

        private void Enqueue(Action step)
        {
            lock (history)
            {
                // As on CEF's own thread, an exception of an event handler stops that navigation only.
                navigation = navigation.ContinueWith(t =>
                {
                    try
                    {
                        step();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                    }
                });
            }
        }

        private void Navigate(string address, bool back)
        {
            IRequestHandler requestHandler = owner.RequestHandler;
            if (requestHandler != null && requestHandler.OnBeforeBrowse(owner, this, this, new Request(address), false, false))
            {
                owner.OnLoadError(new LoadErrorEventArgs(this, this, "ERR_ABORTED", address));
                return;
            }
            lock (history)
            {
                if (back)
                {
                    history.RemoveAt(history.Count - 1);
                }
                else
                {
                    history.Add(address);
                }
            }
            IsLoading = true;
            owner.SetLoadingStateChange(new LoadingStateChangedEventArgs(this, CanGoBack, true));
            Url = address;
            owner.SetAddress(new AddressChangedEventArgs(this, address));
            owner.OnFrameLoadStart(new FrameLoadStartEventArgs(this, this));
            owner.OnFrameLoadEnd(new FrameLoadEndEventArgs(this, this));
            IsLoading = false;
            owner.SetLoadingStateChange(new LoadingStateChangedEventArgs(this, CanGoBack, false));
        }

        private class Request : IRequest
        {
            public Request(string url)
            {
                Url = url;
            }

            public string Url { get; private set; }
        }
    }
}
