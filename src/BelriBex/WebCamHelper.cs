/*
 * Lets the user choose a webcam and starts watching it, or reports that no camera is available.
 * CheckForCameraAndStart asks OpenCVCamera for the camera names as one '|'-separated string and
 * shows them in a selection dialog. If the user confirms, it saves the chosen id in the settings,
 * builds the WebCam from that saved id, hands it back through the ref parameter, and starts its
 * checking loop on a background thread. It then opens a camera-conditions window for the same
 * WebCam. GetCodecFourccCode maps the codec setting to an integer code, and any other setting
 * gives -1.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;

namespace BelriBex
{
    public static class WebCamHelper
    {
        public static void CheckForCameraAndStart(ref WebCam webCamReader)
        {
            // check for webcam on system
            try
            {
                StringBuilder nameBuilder = new StringBuilder(1000);

                OpenCVCamera.FindVideoInputandList(nameBuilder);

                // RemoveEmptyEntries drops the empty piece after a trailing separator, so "a|b|"
                // gives two names and an empty string gives none.
                string[] camNamesArray = nameBuilder.ToString().Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                if (camNamesArray.Length > 0)
                {
                    var camSelectDialog = new CameraSelectWindow(camNamesArray);
                    bool? dialogOk = camSelectDialog.ShowDialog();
                    // ShowDialog returns a nullable bool, and only an explicit true goes on; on
                    // cancel or close, webCamReader keeps its earlier value.
                    if (dialogOk == true)
                    {
                        Properties.Settings.Default.web_cam_id = camSelectDialog.SelectedWebcamId;
                        Properties.Settings.Default.Save();
                        webCamReader = new WebCam(Properties.Settings.Default.web_cam_id);
                        // A background thread does not keep the process alive, so this endless
                        // check loop ends when the application exits.
                        new Thread(new ThreadStart(webCamReader.camCheckForever)) { IsBackground = true }.Start();
                        CameraConditionsCheckWindow camCheckWin = new CameraConditionsCheckWindow(webCamReader);
                        camCheckWin.Show();
                    }
                }
                else
                {
                    MessageBox.Show(Properties.Resources.noWebcamError, Properties.Resources.error_caption,
                               MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    File.AppendAllText(Properties.Settings.Default.errors_log_file_name, Helper.GetUnixTimestamp().ToString() + " " + Properties.Resources.noWebcamError + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.noWebcamError, Properties.Resources.error_caption,
                            MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                // Any failure in listing, selecting or starting a camera ends up here, with the
                // same message box as the no-camera case plus the exception text in the log.
                File.AppendAllText(Properties.Settings.Default.errors_log_file_name, Helper.GetUnixTimestamp().ToString() + " " + Properties.Resources.noWebcamError + " " + ex.Message + Environment.NewLine);
            }
        }
        public static int GetCodecFourccCode()
        {
            int codec = -1;
            // CompareTo here is case-sensitive, so "DivX" matches neither branch and the result
            // stays -1.
            if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("divx") == 0) codec = 1482049860;
            else if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("xvid") == 0) codec = 1145656920;
            return codec;
        }
    }
}
