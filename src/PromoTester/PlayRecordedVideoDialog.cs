/*
 * Keeps the video path from the constructor until the form is first shown, then loads it into the
 * embedded media player and starts it; the player's state-change event closes the form.
 */
using System;
using System.Windows.Forms;

namespace PromoTester
{
    /// <summary>
    /// Plays a recorded video and closes when it has played to the end.
    /// </summary>
    public partial class PlayRecordedVideoDialog : Form
    {
        private string aviPath;

        public PlayRecordedVideoDialog(string aviPath)
        {
            InitializeComponent();
            this.aviPath = aviPath;
        }

        private void PlayRecordedVideoDialog_Shown(object sender, EventArgs e)
        {
            this.axWindowsMediaPlayer1.URL = this.aviPath;
            this.axWindowsMediaPlayer1.Ctlcontrols.play();
        }

        private void axWindowsMediaPlayer1_PlayStateChange(object sender, AxWMPLib._WMPOCXEvents_PlayStateChangeEvent e)
        {
            // Only the stopped state closes the form; pausing and every other state leave it open.
            if (this.axWindowsMediaPlayer1.playState == WMPLib.WMPPlayState.wmppsStopped)
            {
                this.Close();
            }
        }
    }
}
