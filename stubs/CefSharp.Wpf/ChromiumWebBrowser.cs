// Stand-in for CefSharp.Wpf: a plain ChromiumWebBrowser element. It takes Load(url), keeps the address, raises the
// load events on a thread of its own as CEF does, holds the handlers and registers JavaScript objects; it renders no
// page, its content is the address it shows. The browser counts as initialized once the element is loaded.
using System;
using System.Windows;
using System.Windows.Controls;
using CefSharp.Internals;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl, IWebBrowserInternal
    {
        public static readonly DependencyProperty IsBrowserInitializedProperty = DependencyProperty.Register("IsBrowserInitialized",
            typeof(bool), typeof(ChromiumWebBrowser), new PropertyMetadata(false, OnIsBrowserInitializedChanged));

        private readonly ManagedCefBrowserAdapter browser;

        public ChromiumWebBrowser()
        {
            browser = new ManagedCefBrowserAdapter(this);
            JavascriptObjectRepository = new JavascriptObjectRepository();
            // Here the flag turns true on a dispatcher pass after Loaded, whatever the address.
            // The real element sets it once CEF has created its browser.
            Loaded += (sender, e) => Dispatcher.BeginInvoke(new Action(() => SetValue(IsBrowserInitializedProperty, true)));
        }

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public bool IsBrowserInitialized { get { return (bool)GetValue(IsBrowserInitializedProperty); } }
        public string Address { get; private set; }
        public bool IsLoading { get { return browser.IsLoading; } }
        public IRequestHandler RequestHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IFocusHandler FocusHandler { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; private set; }

        /// <summary>
        /// The real element has no browser object until CEF has created it. Here it exists from
        /// construction.
        /// </summary>
        public IBrowser GetBrowser()
        {
            return browser;
        }

        public void Load(string url)
        {
            browser.LoadUrl(url);
        }

        private static void OnIsBrowserInitializedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ChromiumWebBrowser owner = (ChromiumWebBrowser)d;
            owner.IsBrowserInitializedChanged?.Invoke(owner, e);
        }

        void IWebBrowserInternal.SetAddress(AddressChangedEventArgs args)
        {
            Address = args.Address;
            Dispatcher.BeginInvoke(new Action(() => Content = args.Address));
        }

        void IWebBrowserInternal.SetLoadingStateChange(LoadingStateChangedEventArgs args)
        {
            LoadingStateChanged?.Invoke(this, args);
        }

        void IWebBrowserInternal.OnFrameLoadStart(FrameLoadStartEventArgs args)
        {
            FrameLoadStart?.Invoke(this, args);
        }

        void IWebBrowserInternal.OnFrameLoadEnd(FrameLoadEndEventArgs args)
        {
            FrameLoadEnd?.Invoke(this, args);
        }

        void IWebBrowserInternal.OnLoadError(LoadErrorEventArgs args)
        {
            LoadError?.Invoke(this, args);
        }
    }
}
