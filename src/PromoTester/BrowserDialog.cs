using System.Windows.Forms;
using CefSharp.WinForms;

namespace PromoTester
{
    /// <summary>
    /// The in-app browser, used for the panel link when no browser program starts.
    /// </summary>
    public partial class BrowserDialog : Form
    {
        private ChromiumWebBrowser chromiumWebBrowser;

        public BrowserDialog(string url)
        {
            InitializeComponent();
            this.Text = url;
            this.chromiumWebBrowser = new ChromiumWebBrowser(url);
            this.chromiumWebBrowser.Dock = DockStyle.Fill;
            this.Controls.Add(this.chromiumWebBrowser);
        }
    }
}
