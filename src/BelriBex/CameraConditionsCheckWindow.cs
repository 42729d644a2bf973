/*
 * Runs a live webcam quality check. Once the window loads, a background thread repeatedly grabs a
 * frame through the shared WebCam, asks TesterAlgo to rate it on six checks, and marshals the
 * picture and red or green panel colours back to the UI thread. The zoom buttons adjust the camera
 * while the loop runs. Continue stops the loop through the IsVideoStarted flag and logs each
 * failed check. The thread then measures its frame rate, releases the tester and closes the window
 * itself.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows;
using System.Windows.Media;    
using System.Windows.Media.Imaging;
using System.Threading;
using BelriBex.Properties;

namespace BelriBex
{
    public partial class CameraConditionsCheckWindow : Window
    {
        #region private fields
        private string fpsMessage;
        private Boolean videoStarted;
        private WebCam webCamReader;
        private Boolean allGreen;
        private Int32 recVideoFps;
        
        /// <summary>
        /// Synchronization context for GUI Canvas variables update
        /// </summary>
        private SynchronizationContext synchronizationContext;

        /// <summary>
        /// Window conditions errors
        /// </summary>
        private int faceSizeError;
        /// <summary>
        /// The face size, position and zoom flags together drive the face size and position panel;
        /// any of them at 1 turns it red.
        /// </summary>
        private int facePositionError;
        private int faceZoomError;
        /// <summary>
        /// The face illumination, backlight and video quality flags map to face illumination,
        /// backlight and camera noise; 1 means bad and 0 means good.
        /// </summary>
        private int faceIlluminationError;
        private int backlightError;
        private int videoQualityError;

        /// <summary>
        /// Set false when the window loads and true on Continue, so after the window closes it
        /// tells whether Continue was pressed or the check ended another way.
        /// </summary>
        internal bool isContiniuePressed;

        #endregion

        #region properties
        /// <summary>
        /// Reads and writes lock on the window instance, the same lock the other properties use,
        /// because the check thread and the UI thread both reach these values.
        /// </summary>
        public string FpsMessage
        {
            get
            {
                lock (this)
                {
                    return fpsMessage;
                }
            }
            set
            {
                lock (this)
                {
                    fpsMessage = value;                    
                }
            }
        }

        /// <summary>
        /// The loop's run flag. The check thread sets it true once the tester is ready, and
        /// Continue sets it false, which is how the UI ends the loop.
        /// </summary>
        private Boolean IsVideoStarted
        {
            get
            {
                lock (this)
                {
                    return videoStarted;
                }
            }
            set
            {
                lock (this)
                {
                    videoStarted = value;
                }
            }
        }

        private WebCam webCamReaderSync
        {
            get
            {
                lock (this)
                {
                    return this.webCamReader;
                }
            }
        }

        /// <summary>
        /// True only when all six checks reported 0 on the most recent frame. It keeps its last
        /// value after the loop stops.
        /// </summary>
        public Boolean IsAllGreen
        {
            get
            {
                lock (this)
                {
                    return allGreen;
                }
            }
        }

        /// <summary>
        /// Frames processed per second during the check. It is filled in only when the loop ends
        /// normally and stays 0 if the loop ended through an exception.
        /// </summary>
        public Int32 RecVideoFps
        {
            get
            {
                lock (this)
                {
                    return recVideoFps;
                }
            }
        }
        #endregion


        #region constructors
        public CameraConditionsCheckWindow(WebCam camReader)
        {
            this.InitializeComponent();

            // Captures the context of the thread building the window. That must be the UI thread,
            // so that later Send calls from the check thread run on it.
            this.synchronizationContext = SynchronizationContext.Current;

            this.webCamReader = camReader;

            // Sizes and places the window as fractions of the primary screen. On a 1920 by 1080
            // screen that gives about 420 by 564, with its corner at about 735, 162.
            this.Width = SystemParameters.PrimaryScreenWidth * 0.219;
            this.Height = SystemParameters.PrimaryScreenHeight * 0.522;

            this.Left = SystemParameters.PrimaryScreenWidth * 0.383;
            this.Top = SystemParameters.PrimaryScreenHeight * 0.150;
                        
            this.btnContinue.Content = Properties.Resources.button1;
            this.btnZoomOut.Content = Properties.Resources.button2;
            this.btnZoomIn.Content = Properties.Resources.button3;

            this.labelInfo.Content = Properties.Resources.groupBox1;
            this.labelFaceSize.Content = Properties.Resources.label1;
            this.labelFaceIllumination.Content = Properties.Resources.label4;
            this.labelBackLight.Content = Properties.Resources.label5;
            this.labelVideoQuality.Content = Properties.Resources.label6;
        }
        #endregion

        #region public functions
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.isContiniuePressed = false;
            // The frame loop runs off the UI thread to keep the window responsive. It is a
            // background thread, so a running check does not keep the process alive on exit.
            Thread webcamPlayThread = new Thread(new ThreadStart(this.webCamPlay)) { IsBackground = true };
            webcamPlayThread.Start();
            return;
        }

        
       

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            this.webCamReaderSync.zoomOut();
            return;
        }

        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            this.webCamReaderSync.zoomIn();
            return;
        }


         private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            this.isContiniuePressed = true;
            // Clearing this ends the loop after its current frame. The window is closed not here
            // but by the check thread's finally block, and the button is disabled so it cannot be
            // clicked again meanwhile.
            this.IsVideoStarted = false;
            this.btnContinue.IsEnabled = false;
            this.btnContinue.Content = Properties.Resources.webCamCheckDialog_closingButtonText;

            // Each failed check appends one timestamped line to the warnings log in the local
            // results folder. The size, position and zoom flags share a single line.
            string warningLogFilePath = MainWindow.localResultsPath + "\\" + Settings.Default.warnings_log_file_name;

            if (this.faceIlluminationError == 1)
            {
                File.AppendAllText(warningLogFilePath, Helper.GetUnixTimestamp().ToString() + " WebCam Check Dialog bad settings: FACE ILLUMINATION, webcam shot path: " + System.Environment.NewLine);
            }
            if (this.backlightError == 1)
            {
                File.AppendAllText(warningLogFilePath, Helper.GetUnixTimestamp().ToString() + " WebCam Check Dialog bad settings: BACKLIGHT " + System.Environment.NewLine);
            }
            if (this.videoQualityError == 1)
            {
                File.AppendAllText(warningLogFilePath, Helper.GetUnixTimestamp().ToString() + " WebCam Check Dialog bad settings: CAMERA NOISE " + System.Environment.NewLine);
            }
            if (this.faceSizeError == 1 || this.facePositionError == 1 || this.faceZoomError == 1)
            {
                File.AppendAllText(warningLogFilePath, Helper.GetUnixTimestamp().ToString() + " WebCam Check Dialog bad settings: FACE SIZE AND POSITION " + System.Environment.NewLine);
            }
        }
        #endregion

        #region private funcitons
        private void webCamPlay()
        {
            Bitmap webCamBitmap = null;
            int numIterations = 0;

            try
            {
                TesterAlgo.InitializeTestFace(MainWindow.repositoryPath == null ? "" : MainWindow.repositoryPath, 640, 480, @"data//", Settings.Default.image_min_quality_live);
                // Send is synchronous, so Continue becomes clickable only after the tester has
                // initialised. A failed initialisation leaves it disabled and goes straight to the
                // error message and close.
                this.synchronizationContext.Send(new SendOrPostCallback((state) =>
                {
                    this.btnContinue.IsEnabled = true;
                }), null);
                
                this.IsVideoStarted = true;
                
                System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
                
                // Each pass grabs a frame, fills the six flags by reference, takes a snapshot for
                // display and updates the panels. Send waits for the UI update, so frames never
                // queue up faster than the UI can draw them.
                while (this.IsVideoStarted)
                {
                    numIterations += 1;

                    this.webCamReaderSync.nextImage();
                    
                    TesterAlgo.getFaceRectQuality(this.webCamReaderSync.CurrentImagePtr, ref this.faceSizeError, ref this.facePositionError, ref this.faceZoomError, ref this.faceIlluminationError, ref this.backlightError, ref this.videoQualityError);
                    webCamBitmap = this.webCamReaderSync.getWebCamShot();
                    this.allGreen = this.faceSizeError == 0 && this.facePositionError == 0 && this.faceZoomError == 0 &&
                                   this.faceIlluminationError == 0 && this.backlightError == 0 && this.videoQualityError == 0;
                    if (webCamBitmap != null)
                    {
                        this.synchronizationContext.Send(new SendOrPostCallback((a) =>
                        {
                            this.webCamPictureBox.Source = Helper.ToBitmapImage(webCamBitmap);
                            if (this.faceIlluminationError == 1)
                                this.panelFACE_ILLUMINATION.Background = new SolidColorBrush(Colors.Red);
                            else
                                this.panelFACE_ILLUMINATION.Background = new SolidColorBrush(Colors.LightGreen);
                            if (this.backlightError == 1)
                                this.panelBACKLIGHT.Background = new SolidColorBrush(Colors.Red);
                            else
                                this.panelBACKLIGHT.Background = new SolidColorBrush(Colors.LightGreen);
                            if (this.videoQualityError == 1)
                                this.panelCAMERA_NOISE.Background = new SolidColorBrush(Colors.Red);
                            else
                                this.panelCAMERA_NOISE.Background = new SolidColorBrush(Colors.LightGreen);
                            // This panel is green only when size, position and zoom are all 0.
                            if (this.faceSizeError == 0 && this.facePositionError == 0 && this.faceZoomError == 0)
                                this.panelFACE_SIZE_AND_POSITION.Background = new SolidColorBrush(Colors.LightGreen);
                            else
                                this.panelFACE_SIZE_AND_POSITION.Background = new SolidColorBrush(Colors.Red);
                        }), null);
                    }
                }

                // Frames per second from the loop count: 300 passes in 10000 ms gives 30.
                this.recVideoFps = (Int32)Math.Round(((Double)numIterations * 1000/ (Double)elapsed.ElapsedMilliseconds));
                this.FpsMessage += System.Environment.NewLine + "WebCamCheck FPS = " + this.recVideoFps.ToString();
            }
            catch (ThreadAbortException)
            {
                // An abort ends the thread without a message; the finally block still cleans up
                // and closes the window.
                return;
            }
            catch (WebCamReaderException wrE)
            {
                // Warning-type camera errors get a warning icon and caption, and all others get an
                // error icon and caption. The box is shown directly from the check thread.
                if (wrE.MessageType == WebCamReaderException.WARNING_MESSAGE)
                {
                    MessageBox.Show(wrE.Message, Properties.Resources.warning_caption, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    MessageBox.Show(wrE.Message, Properties.Resources.error_caption, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Properties.Resources.error_caption, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }
            finally
            {
                try
                {
                    // Runs on every exit path (normal end, abort or error), so the tester set up
                    // before the loop is released. A failure here is reported but does not stop
                    // the window from closing.
                    TesterAlgo.CleanupLiveStream();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, Properties.Resources.error_caption, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                this.synchronizationContext.Send(new SendOrPostCallback((state) =>
                {
                    this.Close();
                }), null);
            }
            
        }
        #endregion

        #region event handling
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }
        #endregion
    }
}
