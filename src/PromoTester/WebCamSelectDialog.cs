using System.Windows.Forms;

namespace PromoTester
{
    /// <summary>
    /// Lets the user pick one of the cameras. The index in the list is the camera id.
    /// </summary>
    public partial class WebCamSelectDialog : Form
    {
        private int selectedWebcamId;

        public int SelectedWebcamId
        {
            get { return this.selectedWebcamId; }
        }

        public WebCamSelectDialog(string[] camNames)
        {
            InitializeComponent();

            // Stays -1 until OK is pressed.
            this.selectedWebcamId = -1;
            this.comboBoxCamSelect.Items.AddRange(camNames);
            if (this.comboBoxCamSelect.Items.Count > 0)
            {
                // The saved id preselects its camera; a negative or too large one the first.
                int savedId = Properties.Settings.Default.webCamId;
                this.comboBoxCamSelect.SelectedIndex = (savedId >= 0 && savedId < camNames.Length) ? savedId : 0;
            }
        }

        private void okButton_Click(object sender, System.EventArgs e)
        {
            this.selectedWebcamId = this.comboBoxCamSelect.SelectedIndex;
            this.DialogResult = DialogResult.OK;
        }
    }
}
