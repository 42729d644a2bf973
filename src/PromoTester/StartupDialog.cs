using System.Windows.Forms;

namespace PromoTester
{
    /// <summary>
    /// The welcome text shown after login (welcomeDialogShow).
    /// </summary>
    public partial class StartupDialog : Form
    {
        public StartupDialog()
        {
            InitializeComponent();
        }
    }
}
