/*
 * Plays a list of screen elements one after another on a worker thread. While each screen is
 * visible, it feeds webcam frames to TesterAlgo and writes gaze and emotion rows to per-screen CSV
 * files, recording video and audio when enabled. The Shown handler starts the worker, which sends
 * each image to the picture box and finally the close request through the synchronization context
 * captured in the constructor; so the form has to be built on the UI thread. After each screen,
 * its heat mask, image and output name are appended to three lists that the owner reads once the
 * dialog has closed. Subclasses change the screen kind, the start hook, early ending and screen
 * order through the virtual members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace PromoTester
{
    /// <summary>
    /// Watch task: shows the task's images and keeps a heat mask per image.
    /// </summary>
    public partial class ImageMediaDialog : Form
    {
        private const int CP_NOCLOSE_BUTTON = 0x200;

        /// <summary>
        /// Captured in the constructor; playAndAnalyzeImages uses it to run SetImage and CloseForm
        /// on the UI thread, because the worker may not touch the controls itself.
        /// </summary>
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Screen size in pixels: the size of each heat mask bitmap and the target size when gaze
        /// points are scaled into image coordinates.
        /// </summary>
        protected int screenWidth;
        protected int screenHeight;
        private string localPath;
        /// <summary>
        /// Results folder plus a trailing backslash; every per-screen file name is this prefix plus
        /// the screen's output attribute plus a suffix.
        /// </summary>
        protected string csvFilePrefix;
        /// <summary>
        /// One line is appended per finished screen: output name, the codec setting and the
        /// milliseconds the screen was shown.
        /// </summary>
        private string repackVideoInfoPath;
        private string csvFilePath;
        private string csvCorrectedFilePath;
        private string csvEmotionFilePath;
        private string csvFaceLandmarksFilePath;
        private WebCamReader webCamReader;
        private AudioRecorder audioRec;
        /// <summary>
        /// Handed to the worker as its thread start parameter; screens are taken from it beginning
        /// at imageStartIndex.
        /// </summary>
        private List<XmlElement> imageElementList;
        private Thread imagesAlgoThread;
        private int imageStartIndex;
        /// <summary>
        /// 1 when the debug_mode setting is on; it is passed to the algorithm and gates the
        /// started/finished lines in the sequence log.
        /// </summary>
        private int log_errors;
        /// <summary>
        /// Flags are kept as 0/1 ints because _eyeGaze, _emotionDetection and log_errors go to
        /// TesterAlgo.analyzeImageEmo as ints.
        /// </summary>
        public int _recordVideo;
        public int _recordAudio;
        public int _eyeGaze;
        public int _emotionDetection;
        public int _faceLandmarks;
        public bool showCursor;
        /// <summary>
        /// Both are set by the worker under lock(this), at the start of each screen, so a subclass
        /// reading them under the same lock sees the values of the current screen.
        /// </summary>
        protected Image currentImage;
        protected DateTime stimuliStartTime;

        /// <summary>
        /// Parallel lists: index i in each holds the same screen's mask, image and output name.
        /// They grow by one per screen that ran to its end, in play order, so a screen interrupted
        /// by an exception adds nothing.
        /// </summary>
        private List<Bitmap> heatMasks = new List<Bitmap>();
        private List<Image> images = new List<Image>();
        private List<string> imageNames = new List<string>();

        public List<Bitmap> HeatMasks { get { return this.heatMasks; } }
        public List<Image> Images { get { return this.images; } }
        public List<string> ImageNames { get { return this.imageNames; } }

        private string errMessage = "";
        private string warnMessage = "";

        /// <summary>
        /// The worker appends to these with +=, and the owner reads them after ShowDialog returns;
        /// an empty or blank value means the task ended without that kind of message.
        /// </summary>
        public string errorMessage
        {
            get { lock (this) { return this.errMessage; } }
            set { lock (this) { this.errMessage = value; } }
        }

        public string warningMessage
        {
            get { lock (this) { return this.warnMessage; } }
            set { lock (this) { this.warnMessage = value; } }
        }

        /// <summary>
        /// Every worker access to the camera goes through this locked getter.
        /// </summary>
        private WebCamReader webCamReaderSync
        {
            get { lock (this) { return this.webCamReader; } }
        }

        /// <summary>
        /// Disables the close button of the form
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                // CreateParams is read when the window handle is created, so the extra class style
                // takes effect from the first show.
                CreateParams myCp = base.CreateParams;
                myCp.ClassStyle = myCp.ClassStyle | CP_NOCLOSE_BUTTON;
                return myCp;
            }
        }

        /// <summary>
        /// Form is created synchronously in main thread and shown with ShowDialog(infoMediaDialog)
        /// </summary>
        /// <param name="imageElements">List of watchscreen XML elements</param>
        /// <param name="path">Absolute task root directory path</param>
        /// <param name="resultsPath">Absolute results directory path</param>
        /// <param name="startIndex">Watchscreen XML element list start index</param>
        /// <param name="outputName">Output name</param>
        /// <param name="camReader">WebCamReader object</param>
        /// <param name="recordVideo">Flag whether recording video is enabled</param>
        /// <param name="recordAudio">Flag whether recording audio is enabled</param>
        /// <param name="eyeGaze">Flag whether eyegaze is enabled</param>
        /// <param name="emotionDetection">Flag whether emotion detection is enabled</param>
        /// <param name="faceLandmarks">Flag whether face landmarks detection is enabled</param>
        /// <param name="_screenWidth">Screen width</param>
        /// <param name="_screenHeight">Screen height</param>
        /// <param name="_showCursor">Flag whether cusor should be shown</param>
        public ImageMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, int startIndex,
               string outputName, WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze,
               bool emotionDetection, bool faceLandmarks, int _screenWidth, int _screenHeight, bool _showCursor)
        {
            InitializeComponent();

            // Null unless the constructor runs on a thread with a WinForms context; the worker's
            // Send calls depend on it.
            this.synchronizationContext = SynchronizationContext.Current;
            this.screenWidth = _screenWidth;
            this.screenHeight = _screenHeight;
            this.showCursor = _showCursor;
            this.localPath = path;
            this.imageElementList = imageElements;
            this.imageStartIndex = startIndex;
            this.webCamReader = camReader;
            // Bools become 1 or 0; for example recordVideo true gives _recordVideo 1.
            this._recordVideo = recordVideo ? 1 : 0;
            this._recordAudio = recordAudio ? 1 : 0;
            this._eyeGaze = eyeGaze ? 1 : 0;
            this._emotionDetection = emotionDetection ? 1 : 0;
            this._faceLandmarks = faceLandmarks ? 1 : 0;
            // For a resultsPath ending in task1 and a screen output img1, the gaze file is
            // task1\img1.csv and the video task1\img1_out.avi.
            this.csvFilePrefix = resultsPath + "\\";
            this.repackVideoInfoPath = this.csvFilePrefix + "repackVideo.info";
            this.log_errors = Properties.Settings.Default.debug_mode ? 1 : 0;
            this.audioRec = new AudioRecorder();
        }

        /// <summary>
        /// The screen element this task shows
        /// </summary>
        protected virtual string screenElementName
        {
            // Element name every screen must have; processScreenElement rejects any other name
            // with an XmlException.
            get { return "watchscreen"; }
        }

        /// <summary>
        /// Called (under lock) when a screen is shown; the watch task does nothing more
        /// </summary>
        protected virtual void screenStarted(XmlElement screenElement, string output)
        {
        }

        /// <summary>
        /// Whether the screen ends before its timeout; a watch screen never does
        /// </summary>
        protected virtual bool screenEnded()
        {
            return false;
        }

        /// <summary>
        /// Index of the screen shown after the given one
        /// </summary>
        protected virtual int nextScreenIndex(List<XmlElement> xmlElements, int curImageIndex)
        {
            return curImageIndex + 1;
        }

        /// <summary>
        /// Gets local image, output, stimuli ID and timeout (ms) from XmlElement
        /// </summary>
        private Image processScreenElement(XmlElement screenElement, out string output, out int stimuli_id, out int timeout)
        {
            // Surrounding whitespace in the element name is ignored; the name otherwise has to
            // equal screenElementName.
            if (screenElement.Name.Trim().CompareTo(this.screenElementName) == 0)
            {
                try
                {
                    output = screenElement.GetAttribute("output");
                    stimuli_id = Int32.Parse(screenElement.GetAttribute("id"));
                    // The attribute is in seconds: timeout="5" gives 5000 ms, the bound of the
                    // inner loop in playAndAnalyzeImages.
                    timeout = Int32.Parse(screenElement.GetAttribute("timeout")) * 1000;
                    string imgSrc = screenElement.GetAttribute("src");
                    // The file is read fully into a byte array first, so the image decodes from
                    // memory and no handle on the file stays open. The src path is relative to the
                    // task root.
                    return Image.FromStream(new MemoryStream(File.ReadAllBytes(this.localPath + "\\" + imgSrc)));
                }
                catch (Exception ex)
                {
                    // A missing id or timeout, a non-numeric value or an unreadable image all
                    // surface as one XmlException, which the worker's general catch turns into an
                    // error message.
                    throw new XmlException(ex.Message + " " + Properties.Resources.xmlException_watch_attr);
                }
            }
            else
            {
                throw new XmlException(Properties.Resources.xmlException_watch_elem);
            }
        }

        private void SetImage(object img)
        {
            // Runs on the UI thread via Send; Refresh repaints at once, so the image is visible
            // before the worker starts timing the screen.
            this.pictureBox1.Image = (Image)img;
            this.pictureBox1.Refresh();
        }

        private void CloseForm(object state)
        {
            // Closing ends the owner's ShowDialog call, which then reads the messages and lists.
            this.Close();
        }

        /// <summary>
        /// Shows each screen for its timeout while the camera frames go through the algorithm; writes
        /// the gaze / emotion CSVs and keeps the heat mask, the image and the name of each screen
        /// </summary>
        private void playAndAnalyzeImages(object xmlList)
        {
            List<XmlElement> xmlElements = (List<XmlElement>)xmlList;
            InfoMediaDialog owner = (InfoMediaDialog)this.Owner;
            int _basicUserMaxAttemptCount = Properties.Settings.Default.basic_user_max_attempt_count;
            // Analysis runs only below the attempt limit and with at least one detection flag;
            // with a limit of 3, attempt count 3 gives false, and frames are then only pulled, not
            // analysed.
            bool analyze = owner.BasicUserAttemptCount < _basicUserMaxAttemptCount
                && (this._eyeGaze == 1 || this._emotionDetection == 1 || this._faceLandmarks == 1);
            string stimuli_output = "";
            int stimuli_id = -1;
            int timeout = 0;
            bool recStarted = false;
            int gaze_x = -1, gaze_y = -1, corrected_x = -1, corrected_y = -1;
            double image_quality = 0, scale_ratio = 0, head_size_ratio = 0;
            double eye_comp = 0, focus = 0, interest = 0, valence = 0, joy = 0, anger = 0, sorrow = 0;
            int heatPointX = 0, heatPointY = 0;
            // Screen-sized blank bitmap made once; for each screen the algorithm draws into a byte
            // copy of it, so every mask starts blank.
            Bitmap blankMask = new Bitmap(this.screenWidth, this.screenHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            try
            {
                int curImageIndex = this.imageStartIndex;
                // Stops at the end of the list or as soon as the camera reports it is no longer
                // working; curImageIndex comes from nextScreenIndex, so subclasses can skip or
                // repeat screens.
                while (this.webCamReaderSync.CamOk && curImageIndex < xmlElements.Count)
                {
                    Image image = processScreenElement(xmlElements[curImageIndex], out stimuli_output, out stimuli_id, out timeout);
                    lock (this)
                    {
                        // Result files are created empty up front, as VideoMediaDialog does.
                        this.csvFilePath = this.csvFilePrefix + stimuli_output + ".csv";
                        this.csvCorrectedFilePath = this.csvFilePrefix + stimuli_output + "_corrected.csv";
                        this.csvEmotionFilePath = this.csvFilePrefix + stimuli_output + "_emotions.csv";
                        this.csvFaceLandmarksFilePath = this.csvFilePrefix + stimuli_output + "_faceLandmarks.csv";
                        if (this._eyeGaze == 1)
                        {
                            // WriteAllText with an empty string creates the file or truncates an
                            // existing one, so rows from an earlier run of the same output are
                            // dropped.
                            File.WriteAllText(this.csvFilePath, "");
                            File.WriteAllText(this.csvCorrectedFilePath, "");
                        }
                        if (this._emotionDetection == 1)
                        {
                            File.WriteAllText(this.csvEmotionFilePath, "");
                        }
                        if (this._faceLandmarks == 1)
                        {
                            File.WriteAllText(this.csvFaceLandmarksFilePath, "");
                        }
                        this.currentImage = image;
                        // Called inside the lock, after the paths and currentImage are set, so an
                        // override sees this screen's values.
                        screenStarted(xmlElements[curImageIndex], stimuli_output);
                    }
                    // Send blocks until SetImage has run on the UI thread.
                    this.synchronizationContext.Send(new SendOrPostCallback(SetImage), image);
                    // Cleared per screen, so each heat mask holds only the points gathered while
                    // that screen was shown.
                    TesterAlgo.resetHeatMap();
                    if (this._recordVideo == 1)
                    {
                        this.webCamReaderSync.startRec(this.csvFilePrefix + stimuli_output + "_out.avi");
                        recStarted = true;
                    }
                    if (this._recordAudio == 1)
                    {
                        this.audioRec.startAudioRecording(this.csvFilePrefix + stimuli_output + "_audio.wav");
                    }
                    if (this.log_errors == 1)
                    {
                        // Log line format is unix timestamp;Stimulus <output> started.
                        File.AppendAllText(owner.SequenceLogFilePath, Form1.getUnixTimestamp().ToString() + ";Stimulus " + stimuli_output + " started" + Environment.NewLine);
                    }
                    // Reference time for the timeout, the CSV timestamps and the length written to
                    // the repack info file.
                    DateTime now = DateTime.Now;
                    lock (this)
                    {
                        this.stimuliStartTime = now;
                    }

                    // The screen ends on camera loss, when its timeout has passed, or when a
                    // subclass's screenEnded returns true.
                    while (this.webCamReaderSync.CamOk && DateTime.Now.Subtract(now).TotalMilliseconds < timeout && !screenEnded())
                    {
                        // The camera paces the loop (and feeds the recording) with its frames.
                        this.webCamReaderSync.nextImage();
                        if (analyze)
                        {
                            IntPtr hbmpCur = this.webCamReaderSync.CurrentImagePtr;
                            // A missing frame is a plain Exception and ends the task with an
                            // error, not a warning.
                            if (hbmpCur == IntPtr.Zero)
                            {
                                throw new Exception(Properties.Resources.webCamException);
                            }
                            int res = TesterAlgo.analyzeImageEmo(hbmpCur, this._eyeGaze, this._emotionDetection,
                                0, ref gaze_x, ref gaze_y, ref corrected_x, ref corrected_y, this.log_errors,
                                ref image_quality, ref scale_ratio, ref head_size_ratio, ref eye_comp, ref focus, ref interest, ref valence, ref joy, ref anger, ref sorrow);
                            // Any non-zero algorithm result stops the whole task;
                            // TesterAlgoException is caught separately and reported as a warning.
                            if (res != 0)
                            {
                                throw new TesterAlgoException(res);
                            }
                            // Rows are "ms since the screen was shown;x;y" in image pixels.
                            int timestamp = (int)DateTime.Now.Subtract(now).TotalMilliseconds;
                            lock (this)
                            {
                                if (this._eyeGaze == 1)
                                {
                                    // The heat map receives the raw gaze point; only the CSV rows
                                    // use the points scaled with the image and screen sizes.
                                    TesterAlgo.addPointToHeatMap(gaze_x, gaze_y);
                                    Point pointForCsv = VideoMediaDialog.scaleGaze(new Point(gaze_x, gaze_y), image.Width, image.Height, this.screenWidth, this.screenHeight);
                                    Point pointCorrectedForCsv = VideoMediaDialog.scaleGaze(new Point(corrected_x, corrected_y), image.Width, image.Height, this.screenWidth, this.screenHeight);
                                    File.AppendAllText(this.csvFilePath, timestamp.ToString() + ";" + pointForCsv.X.ToString() + ";" + pointForCsv.Y.ToString() + Environment.NewLine);
                                    File.AppendAllText(this.csvCorrectedFilePath, timestamp.ToString() + ";" + pointCorrectedForCsv.X.ToString() + ";" + pointCorrectedForCsv.Y.ToString() + Environment.NewLine);
                                }
                                if (this._emotionDetection == 1)
                                {
                                    // Row is timestamp followed by seven values with three
                                    // decimals, each ending in ';'. ToString uses the thread's
                                    // culture, which the Shown handler may set, so the decimal
                                    // separator follows the test language.
                                    File.AppendAllText(this.csvEmotionFilePath, timestamp.ToString() + ";" +
                                        eye_comp.ToString("0.000") + ";" + focus.ToString("0.000") + ";" + interest.ToString("0.000") + ";" + valence.ToString("0.000") + ";" + joy.ToString("0.000") + ";" + anger.ToString("0.000") + ";" + sorrow.ToString("0.000") + ";" + Environment.NewLine);
                                }
                            }
                        }
                        else
                        {
                            // Without analysis the loop only pulls frames and yields for 10 ms
                            // each pass.
                            Thread.Sleep(10);
                        }
                    }

                    // Recording stops before the files are finalised per screen, so each screen
                    // has its own video and audio file.
                    if (this._recordVideo == 1)
                    {
                        this.webCamReaderSync.stopRec();
                        recStarted = false;
                    }
                    if (this._recordAudio == 1)
                    {
                        this.audioRec.stopAudioRecording();
                    }
                    // The elapsed time written here is the real display time, which can fall short
                    // of the timeout when the camera fails or screenEnded cut the screen.
                    File.AppendAllText(this.repackVideoInfoPath, stimuli_output + ";" + Properties.Settings.Default.rec_video_fourcc_codec + ";" + ((int)DateTime.Now.Subtract(now).TotalMilliseconds).ToString() + Environment.NewLine);

                    // The heat mask is drawn by the algorithm into a blank screen-sized bitmap,
                    // after the BMP header, as TestCalibrationMediaDialog does.
                    byte[] heatMapBytes = WebCamReader.BitmapToBytes(blankMask);
                    // The algorithm writes the mask into the array in place, starting at index 54,
                    // which the comment above places just after the BMP header; heatPointX and
                    // heatPointY are filled as outputs and not used further here.
                    TesterAlgo.getHeatMap(ref heatMapBytes[54], ref heatPointX, ref heatPointY);
                    // The filled byte array is parsed back into a Bitmap and stored for the
                    // owner's heat map step.
                    this.heatMasks.Add(new Bitmap(new MemoryStream(heatMapBytes)));
                    this.images.Add(image);
                    this.imageNames.Add(stimuli_output);

                    owner.addStimuliId(stimuli_id);
                    // Only positive ids count. A basic user at or over the attempt limit gets this
                    // stimulus marked as a dummy and its CSV files removed; failures to delete are
                    // ignored.
                    if (stimuli_id > 0 && owner.TesterType == TesterType.basic_user
                        && owner.BasicUserAttemptCount >= _basicUserMaxAttemptCount)
                    {
                        owner.UniversalTestRdr.SetDummyStimuli(stimuli_id);
                        try
                        {
                            lock (this)
                            {
                                File.Delete(this.csvFilePath);
                                File.Delete(this.csvCorrectedFilePath);
                                File.Delete(this.csvEmotionFilePath);
                                File.Delete(this.csvFaceLandmarksFilePath);
                            }
                        }
                        catch { }
                    }
                    // Each finished screen adds a line of '/' plus its output name to the test's
                    // sequence file.
                    File.AppendAllText(owner.SequenceFilePath, "/" + stimuli_output + Environment.NewLine);
                    if (this.log_errors == 1)
                    {
                        File.AppendAllText(owner.SequenceLogFilePath, Form1.getUnixTimestamp().ToString() + ";Stimulus " + stimuli_output + " finished" + Environment.NewLine);
                    }
                    curImageIndex = nextScreenIndex(xmlElements, curImageIndex);
                }
                // Reached when the loop ended normally; a camera that stopped working is reported
                // as an error, not silently treated as the end of the list.
                if (!this.webCamReaderSync.CamOk)
                {
                    this.errorMessage += Environment.NewLine + Properties.Resources.cameraDisconnectedError;
                }
            }
            catch (TesterAlgoException e)
            {
                this.warningMessage += Environment.NewLine + e.Message;
            }
            catch (Exception e)
            {
                this.errorMessage += Environment.NewLine + e.Message;
            }
            finally
            {
                try
                {
                    // Set only while a recording is running, so this stops a recording that an
                    // exception interrupted in the middle of a screen.
                    if (recStarted)
                    {
                        this.webCamReaderSync.stopRec();
                    }
                }
                catch { }
                // Runs in every outcome, so the modal dialog closes whether the screens finished
                // or failed.
                this.synchronizationContext.Send(new SendOrPostCallback(CloseForm), null);
            }
        }

        private void ImageMediaDialog_Shown(object sender, EventArgs e)
        {
            // The owner must be an InfoMediaDialog; its test language, unless "default", becomes
            // the worker's culture, so resource messages and number formats there follow it.
            string prefLanguage = ((InfoMediaDialog)this.Owner).UniversalTestRdr.GetLanguage();
            this.imagesAlgoThread = new Thread(new ParameterizedThreadStart(playAndAnalyzeImages));
            // A background thread does not keep the process alive if the application exits while
            // screens are still playing.
            this.imagesAlgoThread.IsBackground = true;
            if (prefLanguage.CompareTo("default") != 0)
            {
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(prefLanguage);
                this.imagesAlgoThread.CurrentCulture = ci;
                this.imagesAlgoThread.CurrentUICulture = ci;
            }
            this.imagesAlgoThread.Start(this.imageElementList);
        }
    }
}
