/*
 * Modal dialog that lists camera names in the given order and returns the chosen list position as
 * the camera id. The constructor preselects an entry from the saved setting. OK stores the
 * selection and closes with a true result; Cancel closes with false.
 */
using System;
using System.Windows;
using BelriBex.Properties;

namespace BelriBex
{
    /// <summary>
    /// Interaction logic for CameraSelectWindow.xaml
    /// </summary>
    public partial class CameraSelectWindow : Window
    {
        #region private fields
        private Int32 selectedWebcamId;
        private Boolean isOk;
        #endregion

        #region properties
        public Int32 SelectedWebcamId
        {
            get
            {
                return selectedWebcamId;
            }
        }
        #endregion

        #region constructors
        public CameraSelectWindow()
        {
            this.InitializeComponent();
        }

        public CameraSelectWindow(String[] webCams)
        {
            this.InitializeComponent();

            // Stays -1 unless OK is pressed, so a canceled dialog never reports a camera.
            this.selectedWebcamId = -1;
            
            for (int i = 0; i < webCams.Length; i++)
            {
                this.comboBoxCamSelect.Items.Add(webCams[i]);
            }

            if (this.comboBoxCamSelect.Items.Count > 0)
            {
                // The saved id is used directly as a list index; a value of 0 or less, or one past
                // the listed cameras, falls back to the first entry.
                if (Settings.Default.web_cam_id > 0 && Settings.Default.web_cam_id < this.comboBoxCamSelect.Items.Count)
                    this.comboBoxCamSelect.SelectedIndex = Settings.Default.web_cam_id;
                else
                    this.comboBoxCamSelect.SelectedIndex = 0;
            }
        }

        #endregion

        #region private functions
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // The list position becomes the camera id. It is -1 when the list is empty, since
            // nothing is then selected. Setting DialogResult also closes the dialog.
            this.selectedWebcamId = this.comboBoxCamSelect.SelectedIndex;
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        #endregion
    }
}
