// Stand-in for CefSharp.WinForms: a plain ChromiumWebBrowser control. It takes Load(url), keeps the address, raises
// the load events on a thread of its own as CEF does, registers JavaScript objects; it renders no page, it paints the
// address it shows.
using System;
using System.Windows.Forms;
using CefSharp.Internals;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowserInternal
    {
        private readonly ManagedCefBrowserAdapter browser;
        private string initialAddress;

        public ChromiumWebBrowser(string address = null)
        {
            this.browser = new ManagedCefBrowserAdapter(this);
            this.initialAddress = address;
            this.JavascriptObjectRepository = new JavascriptObjectRepository();
        }

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;

        public string Address { get; private set; }
        public bool IsLoading { get { return this.browser.IsLoading; } }
        public IRequestHandler RequestHandler { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; private set; }

        /// <summary>
        /// Here the browser object exists from construction. The real control has one only once CEF
        /// has created its browser.
        /// </summary>
        public IBrowser GetBrowser()
        {
            return this.browser;
        }

        public void Load(string url)
        {
            this.browser.LoadUrl(url);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // As in CefSharp, the address given to the constructor is loaded once the control exists.
            base.OnHandleCreated(e);
            if (!string.IsNullOrEmpty(this.initialAddress))
            {
                this.Load(this.initialAddress);
                this.initialAddress = null;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, this.Address, this.Font, this.ClientRectangle, this.ForeColor);
        }

        void IWebBrowserInternal.SetAddress(AddressChangedEventArgs args)
        {
            this.Address = args.Address;
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.BeginInvoke(new Action(this.Invalidate));
            }
            this.AddressChanged?.Invoke(this, args);
        }

        void IWebBrowserInternal.SetLoadingStateChange(LoadingStateChangedEventArgs args)
        {
            this.LoadingStateChanged?.Invoke(this, args);
        }

        void IWebBrowserInternal.OnFrameLoadStart(FrameLoadStartEventArgs args)
        {
            this.FrameLoadStart?.Invoke(this, args);
        }

        void IWebBrowserInternal.OnFrameLoadEnd(FrameLoadEndEventArgs args)
        {
            this.FrameLoadEnd?.Invoke(this, args);
        }

        void IWebBrowserInternal.OnLoadError(LoadErrorEventArgs args)
        {
            this.LoadError?.Invoke(this, args);
        }
    }
}
