using System;
using System.Reflection;
using System.Windows.Forms;

namespace PromoTester
{
    /// <summary>
    /// Product name and version, read from the assembly.
    /// </summary>
    partial class AboutBox1 : Form
    {
        public AboutBox1()
        {
            InitializeComponent();
            // Runs after InitializeComponent so these texts replace the designer placeholders
            // "About", "Product Name" and "Version".
            this.Text = String.Format("About {0}", Application.ProductName);
            this.labelProductName.Text = Application.ProductName;
            this.labelVersion.Text = String.Format("Version {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }
    }
}
