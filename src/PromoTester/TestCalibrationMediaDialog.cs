/*
 * Shows a series of calibration target images full screen and, on a background thread, checks how
 * closely the gaze measured from webcam frames matches each target point. The Shown handler picks
 * the worker: playImages only displays the targets. playAndAnalyzeImages gets gaze from
 * TesterAlgo.analyzeImageEmo, and playAndAnalyzeImagesTriangulation trilaterates it from three
 * testCalibration distances. Both analysis workers write per-target CSV files, collect heat masks
 * and compare heat-map points with target points before and after a homography correction. Workers
 * hand painting and closing to the UI thread through the captured SynchronizationContext, and
 * report through locked message properties, the panel color, the mask and image lists and public
 * logging fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using PromoTester.Properties;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Accord.Video.FFMPEG;
using System.Xml;
using System.IO;
using System.Globalization;

namespace PromoTester {
    /// <summary>
    /// Borderless, maximized dialog whose state is written by one worker thread and read by the UI
    /// thread and the owner. Members that cross threads go through lock(this): the messages,
    /// stimuliStartTime and the CSV path. The worker always calls synchronizationContext.Send
    /// outside those blocks, because SetImage and CloseForm lock the same object on the UI thread
    /// and would wait forever on a worker that held it.
    /// </summary>
    public class TestCalibrationMediaDialog: Form {
        /// <summary>
        /// Win32 CS_NOCLOSE class style, OR-ed into the window class in CreateParams so the system
        /// Close command is disabled and the dialog ends only when a worker closes it.
        /// </summary>
        const int CP_NOCLOSE_BUTTON = 0x200;
        
        /// <summary>
        /// Captured in the constructor, so the dialog must be built on the UI thread. If it is
        /// built elsewhere, Current can be null and every Send from a worker fails.
        /// </summary>
        SynchronizationContext synchronizationContext;
        PictureBox pictureBox1;
        /// <summary>
        /// Pixel size passed in by the caller; the picture box, the off-screen bitmap and the
        /// heat-mask buffer are all sized from it rather than from the form's actual client size.
        /// </summary>
        int screenWidth, screenHeight;
        /// <summary>
        /// localPath is the folder the XML src attributes are resolved against; recPath is the .avi
        /// file handed to startRec when video recording is on.
        /// </summary>
        String localPath, recPath;
        string taskName;
        /// <summary>
        /// Shared camera reader; the worker polls CamOk, nextImage and CurrentImagePtr on it and
        /// starts or stops recording.
        /// </summary>
        WebCamReader webCamReader;
        List<XmlElement> imageElementList;
        /// <summary>
        /// Grid columns (X) and rows (Y) used by calculateCalibrationPoint; both must be non-zero
        /// or the cell-size division throws.
        /// </summary>
        Point calibGridDimension;
        /// <summary>
        /// Screen position of the current target, set by processWatchscreenElement and read by the
        /// drawing, probing and distance code. It starts at -1,-1 and keeps its last value when an
        /// element has no calibPointX/calibPointY attributes.
        /// </summary>
        int calibPointX, calibPointY;
        /// <summary>
        /// One entry per element that carried both calibration attributes, in element order. The
        /// corrected-point check indexes these by heat-mask position, so it expects every analysed
        /// element to carry them.
        /// </summary>
        List<int> v_calibPointX, v_calibPointY;
        /// <summary>
        /// Set when a target misses its threshold: errorRegularPoint from the raw heat-map point,
        /// errorCorrectedPoint from the homography-corrected point or a zero correction result.
        /// </summary>
        public bool errorRegularPoint, errorCorrectedPoint;

        /// <summary>
        /// Worker created in the Shown handler. It is a background thread, so it does not keep the
        /// process alive if the UI exits first.
        /// </summary>
        private Thread imagesAlgoThread;
        /// <summary>
        /// True when any of eye gaze, emotion detection or video recording was requested. It
        /// decides which stopRec path the analysis workers' finally block takes.
        /// </summary>
        private bool isOnlineAnalysis;

        private bool analysisStarted;

        /// <summary>
        /// Text accumulated by the worker, one newline-prefixed entry per failure. Callers should
        /// use errorMessage and warningMessage, which lock.
        /// </summary>
        string errMessage, warnMessage;
        /// <summary>
        /// One mask per analysed target, decoded from the heat-map buffer after each target. Index
        /// i lines up with the i-th homography point and v_calibPointX/Y entry.
        /// </summary>
        List<Bitmap> heatMasks;
        /// <summary>
        /// Copy of the rendered target frame for each analysed target; a copy is needed because the
        /// worker keeps drawing into the same bitmap.
        /// </summary>
        List<Image> images;
        private object sleeper;
        /// <summary>
        /// 1 in debug mode and 0 otherwise; passed as the logging flag to every TesterAlgo analysis
        /// call.
        /// </summary>
        private int log_errors;
        /// <summary>
        /// Compared with UniversalTestReader.LIVE_USER to decide whether bad-calibration warnings
        /// reach warningMessage.
        /// </summary>
        private int testerType;
        /// <summary>
        /// Stays green unless an analysis worker hits a camera loss, an algorithm failure or any
        /// other exception; playImages never changes it.
        /// </summary>
        private Color calibTestPanelColor;

        //Logging variables:
        public DateTime start_time;
        /// <summary>
        /// Running statistics over every analysed frame, plus the worst target distances and the
        /// success flags. They are public, and logTestCalibration takes a parameter for each of
        /// them. image_quality_min starts high so the first frame replaces it, and stays 1000 if no
        /// frame was analysed.
        /// </summary>
        public double image_quality_start, image_quality_min, image_quality_sum;        public int image_quality_count;        public double head_movement_max, head_movement_sum;        public int head_movement_count;        public double head_size_ratio_max, head_size_ratio_sum;        public int head_size_ratio_count;        public double calib_max_dist_non_corrected, calib_max_dist_corrected;        public bool calib_success_non_corrected, calib_success_corrected;
        /// <summary>
        /// 0/1 mirrors of the constructor's bool options; only _recordVideo is read here, to start
        /// and stop recording.
        /// </summary>
        public int _recordVideo;
        public int _recordAudio;
        public int _eyeGaze;
        public int _emotionDetection;
        /// <summary>
        /// Moment the current target's sampling began; CSV timestamps are measured from it. It is
        /// also readable and writable from other threads through StimuliStartTimeSync.
        /// </summary>
        private DateTime stimuliStartTime;
        /// <summary>
        /// csvFilePrefix is the results folder with a trailing backslash; csvFilePath is the
        /// current target's file, "img_&lt;index&gt;.csv", replaced under the lock at the start of
        /// each target.
        /// </summary>
        string csvFilePrefix, csvFilePath;
        /// <summary>
        /// Gaze points kept by the triangulation worker during one target. They are fed to the heat
        /// map only after that target's sampling ends.
        /// </summary>
        List<Point> gazePoints;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Adds the no-close class style on top of the base parameters; Windows reads this when the
        /// handle is created, so it has to be in place before the form is shown.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                CreateParams ret = base.CreateParams;
                ret.ClassStyle = ret.ClassStyle | CP_NOCLOSE_BUTTON;

                return ret;
            }
        }

        /// <summary>
        /// Only the field read is locked; calls made on the returned reader are not serialized by
        /// this lock.
        /// </summary>
        WebCamReader webCamReaderSync { get { lock (this) { return webCamReader; } } }
        bool analysisStartedSync {
            get { lock (this) { return analysisStarted; } }
            set { lock (this) { analysisStarted = value; } }
        }
        /// <summary>
        /// Read-modify-write from the worker (errorMessage = errorMessage + ...) takes the lock
        /// twice, so a concurrent writer could interleave between the get and the set.
        /// </summary>
        public string errorMessage {
            get { lock(this) { return errMessage; } }
            set { lock(this) { errMessage = value; } }
        }
        public string warningMessage {
            get { lock (this) { return warnMessage; } }
            set { lock (this) { warnMessage = value; } }
        }
        /// <summary>
        /// Returns the live list, not a copy; it should be read only after the worker has finished,
        /// which is when the form closes.
        /// </summary>
        public List<Bitmap> HeatMasks { get { return heatMasks; } }
        public List<Image> Images { get { return images; } }
        public Color CalibTestPanelColor { get { return calibTestPanelColor; } }
        /// <summary>
        /// The triangulation CSV writer reads this while already holding lock(this); Monitor locks
        /// are re-entrant, so that nested read does not block.
        /// </summary>
        public DateTime StimuliStartTimeSync { get { lock (this) { return stimuliStartTime; } } set { lock (this) { stimuliStartTime = value; } } }




        /// <summary>
        /// Stores the configuration and resets the per-run state; nothing is played until the Shown
        /// event starts a worker. outputName names the .avi recording and tags the homography log
        /// entry. resultsPath receives that recording and one CSV per target.
        /// </summary>
        public TestCalibrationMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, string outputName, Point gridDimension, WebCamReader camReader, int userType, bool recordVideo, bool recordAudio, bool eyeGaze, bool emotionDetection, int _screenWidth, int _screenHeight) {
            InitializeComponent();
            // Called before any worker exists, so the per-point heat map and homography data
            // gathered later start from whatever state this call leaves.
            TesterAlgo.CleanupEndTest();

            sleeper = new object();

            // Must run on the thread that owns the form; see synchronizationContext.
            synchronizationContext = SynchronizationContext.Current;

            screenWidth = _screenWidth;
            screenHeight = _screenHeight;

            // The picture box is pinned to the passed screen size at the top-left, and
            // calculateCalibrationPoint divides this size into grid cells.
            pictureBox1.Width = screenWidth;
            pictureBox1.Height = screenHeight;
            pictureBox1.Location = new Point(0, 0);

            localPath = path;
            
            imageElementList = imageElements;
            webCamReader = camReader;
            
            taskName = outputName;
            // Paths are built with a literal backslash, so the results folder is taken as a
            // Windows path.
            csvFilePrefix = resultsPath + "\\";

            calibGridDimension = gridDimension;
            calibPointX = -1;
            calibPointY = -1;
            
            // Audio alone does not make the run online; with only recordAudio set, the analysis
            // workers' finally block calls stopRec directly.
            isOnlineAnalysis = eyeGaze || emotionDetection || recordVideo;
            
            // Same folder as the CSV files; the recording is named after outputName.
            recPath = resultsPath + "\\" + outputName + ".avi";

            // Each flag is reset to 0 before the matching option can set it to 1.
            _recordVideo = _recordAudio = _eyeGaze = _emotionDetection = 0;
            if (recordVideo) _recordVideo = 1;
            if (recordAudio) _recordAudio = 1;
            if (eyeGaze) _eyeGaze = 1;
            if (emotionDetection) _emotionDetection = 1;

            errMessage = "";
            warnMessage = "";
            heatMasks = new List<Bitmap>();
            images = new List<Image>();
            v_calibPointX = new List<int>();
            v_calibPointY = new List<int>();
            errorRegularPoint = false;
            errorCorrectedPoint = false;

            //Debug: for several works we have Debug = 0, for Test mode Debug = 1
            //Can be modified in the Settings -> Debug mode
            this.log_errors = Settings.Default.debug_mode ? 1 : 0;
            // Any value other than UniversalTestReader.LIVE_USER gets every TesterAlgoException
            // message appended to warningMessage.
            this.testerType = userType;
            // Green is the default outcome; the analysis workers switch it to red on failure.
            calibTestPanelColor = Color.Green;

            //Logging variables:
            this.start_time = DateTime.Now;
            this.image_quality_start = 0.0;
            // Starts above any expected quality so the first analysed frame becomes the minimum.
            this.image_quality_min = 1000.0;
            this.image_quality_sum = 0.0;
            this.image_quality_count = 0;
            this.head_movement_max = 0.0;
            this.head_movement_sum = 0.0;
            this.head_movement_count = 0;
            this.head_size_ratio_max = 0.0;
            this.head_size_ratio_sum = 0.0;
            this.head_size_ratio_count = 0;
            this.calib_max_dist_non_corrected = 0.0;
            this.calib_max_dist_corrected = 0.0;
            this.calib_success_non_corrected = false;
            this.calib_success_corrected = false;

            gazePoints = new List<Point>();
            // Set again at the start of every target; this value matters only before the first
            // target begins.
            stimuliStartTime = DateTime.Now;
        }
        /// <summary>
        /// Runs on the UI thread through Send, taking the same lock the worker uses for shared
        /// fields.
        /// </summary>
        private void CloseForm(object state) {
            lock (this) {
                this.Close();
            }
        }
        /// <summary>
        /// Callback for Send: the bitmap is the worker's reusable off-screen frame. Refresh paints
        /// it synchronously, so when Send returns the worker may redraw the buffer.
        /// </summary>
        private void SetImage(object calibImg) {
            lock (this) {
                this.pictureBox1.Image = (Bitmap) calibImg;
                this.pictureBox1.Refresh();
            }
        }
        /// <summary>
        /// Display-only worker: draws each target centred on its calibration point on a white frame
        /// and shows it for the element's timeout, with no analysis, CSV or heat maps. It stops
        /// early when the camera reports not OK. Any exception, including a bad XML element, is
        /// appended to errorMessage, and the form is closed in finally.
        /// </summary>
        private void playImages(object xmlList) {
            Bitmap calibImg = new Bitmap(screenWidth, screenHeight);
            Graphics calibImgGraphics = Graphics.FromImage(calibImg);
            List<XmlElement> xmlElements = (List<XmlElement>)xmlList;
            Image targetImage = null;
            int timeoutMs = 0;

            try {
                int i=0;
                bool contThread = true;
                // CamOk is checked once per target, so a camera loss is noticed only after the
                // current target's sleep ends.
                while ((webCamReaderSync.CamOk) && (i < xmlElements.Count) && contThread) {
                    calibImgGraphics.FillRectangle(Brushes.White, new Rectangle(0, 0, screenWidth, screenHeight));
                    targetImage = processWatchscreenElement(xmlElements[i], out timeoutMs);
                    // Offsetting by half the image size centres it on the point; e.g. a 40×40
                    // marker for point (960, 900) is drawn at (940, 880).
                    calibImgGraphics.DrawImage(targetImage, calibPointX - targetImage.Width/2, calibPointY - targetImage.Height/2);

                    // Send, not Post: the worker blocks until the UI has painted calibImg, so
                    // clearing the same bitmap for the next target cannot overlap the paint.
                    synchronizationContext.Send(new SendOrPostCallback(SetImage), calibImg);

                    // The timeout attribute is in seconds and arrives here already multiplied by
                    // 1000.
                    Thread.Sleep(timeoutMs);

                    i++;
                }
            } catch (Exception e) {
                // playImages does not change the panel color, so callers can tell its errors only
                // from errorMessage.
                errorMessage = errorMessage + Environment.NewLine + e.Message;
            } finally {
                calibImgGraphics.Dispose();

                // Runs whether the loop ended normally, on camera loss or on an exception, so the
                // dialog never stays open after playback.
                synchronizationContext.Send(new SendOrPostCallback(CloseForm), null);
            }
        }
        /// <summary>
        /// Analysis worker. Each target is shown for its timeout while frames are analysed; every
        /// usable frame adds to the statistics and, on success, a CSV row. Each frame's algorithm
        /// code must be 0, or the whole test ends. After each target the heat-map point is compared
        /// with the target; after all targets a homography is fitted and the corrected points are
        /// checked. Only when both the raw and the corrected check fail is the run reported as
        /// failed.
        /// </summary>
        private void playAndAnalyzeImages(object xmlList) {
            Bitmap calibImg = new Bitmap(screenWidth, screenHeight);
            Graphics calibImgGraphics = Graphics.FromImage(calibImg);
            List<XmlElement> xmlElements = (List<XmlElement>)xmlList;
            Image targetImage = null;
            int timeoutMs = 0;
            int count_timeout = 0;
            int algoResult = -1;
            int startGazeX = -1;
            int startGazeY = -1;
            int AOX = -1;
            int AOY = -1;
            int triangGazeX = -1;
            int triangGazeY = -1;
            int H_x = 0;
            int H_y = 0;
            int heatPointX = 0;
            int heatPointY = 0;

            double image_quality = 0.0;
            double head_movement = 0.0;
            double head_size_ration = 0.0;
            double emo_value1 = 0.0;
            double emo_value2 = 0.0;
            double emo_value3 = 0.0;
            double emo_value4 = 0.0;
            double emo_value5 = 0.0;
            double emo_value6 = 0.0;
            double emo_value7 = 0.0;

            IntPtr currentImage = IntPtr.Zero;
            
            DateTime now;
            // Read once per run, so changing these settings mid-test has no effect until the next
            // run.
            bool debugTriangulation = Settings.Default.debugTCwithTriangulation;
            bool drawGaze = Settings.Default.draw_gaze;

            try {
                // Recording starts before the first target and is stopped in finally, whichever
                // way the run ends.
                if (_recordVideo==1) {
                    webCamReaderSync.startRec(recPath);
                }

                // Template for each heat mask; its pixel format and size fix the layout of the
                // byte buffer handed to getHeatMap.
                Bitmap blankMask = new Bitmap(screenWidth, screenHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                byte[] heatMapBytes = new byte[0];
                
                // Debug logs append to TestCalibration_Success.log under the owner's
                // LocalResultsPath, so Owner must be an InfoMediaDialog or this cast throws and
                // the run fails with an error.
                if (Settings.Default.debug_mode) {
                    using (StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                        successLog.WriteLine("********************************************");
                        successLog.WriteLine("New test calibration:");
                        successLog.WriteLine("-----------------------------");
                    }
                }
                // The target index i also names the CSV file, so a rerun overwrites img_0.csv,
                // img_1.csv and so on.
                for (int i = 0; i < xmlElements.Count; i++) {
                    calibImgGraphics.FillRectangle(Brushes.White, new Rectangle(0, 0, screenWidth, screenHeight));
                    targetImage = processWatchscreenElement(xmlElements[i], out timeoutMs);
                    calibImgGraphics.DrawImage(targetImage, calibPointX - targetImage.Width/2, calibPointY - targetImage.Height/2);

                    //Suspend code until we have recorded the data
                    lock (this) {
                        // The file is created or emptied here, so a target that yields no
                        // successful frame still leaves an empty CSV behind.
                        csvFilePath = csvFilePrefix + "img_" + i + ".csv";
                        File.WriteAllText(csvFilePath, "");
                        now = DateTime.Now;
                        stimuliStartTime = DateTime.Now;
                    }
                    // Samples for timeoutMs measured from now. A zero timeout analyses no frame
                    // for that target, though it still gets a heat mask and a distance check.
                    while ((webCamReaderSync.CamOk) && ((DateTime.Now.Subtract(now).TotalMilliseconds) < timeoutMs)) {
                        webCamReaderSync.nextImage();
                        count_timeout++;

                        // A zero pointer counts as a camera failure: it throws webCamException,
                        // which ends the whole run as an error, not a warning.
                        currentImage = webCamReaderSync.CurrentImagePtr;
                        if (currentImage != IntPtr.Zero) {
                            //test if user is present
                            algoResult = TesterAlgo.analyzeImageEmo(currentImage, 1, 0, 1, ref startGazeX, ref startGazeY, ref AOX, ref AOY, log_errors, ref image_quality, ref head_movement, ref head_size_ration, ref emo_value1, ref emo_value2, ref emo_value3, ref emo_value4, ref emo_value5, ref emo_value6, ref emo_value7);

                            // Debug mode: gaze is also trilaterated from three probes and drawn
                            // and logged next to the analyzeImageEmo result for comparison.
                            if (debugTriangulation)
                            {
                                // distIPD is the side of an equilateral triangle of probe points
                                // centred on the target. The left and right probes sit d/2 to
                                // either side and d/3.464 above; the third sits d/1.732 below.
                                // With d = 200 that is about 100 px left and right and 58 px up,
                                // then 115 px down, each about 115 px from the target.
                                int distIPD = Settings.Default.triangulationBaseDist;

                                double distanceL = 0.0, distanceR = 0.0, distanceC = 0.0;
                                // Each of these calls overwrites algoResult and the image_quality,
                                // head_movement and head_size_ration refs, so the success check
                                // and the statistics below use the third call's results, not
                                // analyzeImageEmo's.
                                algoResult = TesterAlgo.testCalibration(currentImage, Convert.ToInt32((calibPointX - distIPD / 2.0)), Convert.ToInt32(calibPointY - distIPD / 3.464), log_errors,ref image_quality, ref head_movement, ref head_size_ration,ref distanceL);
                                algoResult = TesterAlgo.testCalibration(currentImage, Convert.ToInt32((calibPointX + distIPD / 2.0)), Convert.ToInt32(calibPointY - distIPD / 3.464), log_errors, ref image_quality, ref head_movement, ref head_size_ration,ref distanceR);
                                algoResult = TesterAlgo.testCalibration(currentImage, calibPointX, Convert.ToInt32(calibPointY + distIPD / 1.732), log_errors, ref image_quality, ref head_movement, ref head_size_ration,ref distanceC);

                                triangGazeX = 0;triangGazeY = 0;
                                try
                                {
                                    // Trilateration with the left probe as origin and the right
                                    // probe at (d, 0): x = (L² − R² + d²)/(2d), then y = ±√(L² −
                                    // x²). E.g. d = 200, L = 100, R = 173.2 gives x = (10000 −
                                    // 30000 + 40000)/400 = 50 and y = ±√7500 ≈ ±87.
                                    triangGazeX = Convert.ToInt32((distanceL * distanceL - distanceR * distanceR + distIPD * distIPD) / (2*distIPD));
                                    // When L is smaller than |x| the square root is NaN, and
                                    // Convert.ToInt32 throws OverflowException for it, which lands
                                    // in the catch below.
                                    int s_y1 = Convert.ToInt32(Math.Sqrt((distanceL * distanceL - triangGazeX * triangGazeX)));
                                    int s_y2 = -s_y1;

                                    // In this frame the third probe sits at (d/2, d·1.732/2),
                                    // 0.866·d below the left one, matching screen y growing
                                    // downward. The root kept is the one whose squared distance to
                                    // it lies closer to distanceC squared. distIPD / 2 is integer
                                    // division here.
                                    if (Math.Abs((distIPD / 2 - triangGazeX) * (distIPD / 2 - triangGazeX) + (distIPD * 1.732 / 2 - s_y1) * (distIPD * 1.732 / 2 - s_y1) - distanceC * distanceC) <
                                        Math.Abs((distIPD / 2 - triangGazeX) * (distIPD / 2 - triangGazeX) + (distIPD * 1.732 / 2 - s_y2) * (distIPD * 1.732 / 2 - s_y2) - distanceC * distanceC))
                                    {
                                        triangGazeY = s_y1;
                                    }
                                    else
                                    {
                                        triangGazeY = s_y2;
                                    }
                                    // Shifts from the probe frame back to screen coordinates by
                                    // adding the left probe's position. The probe call used the
                                    // same rounding, so a gaze on the target maps back onto it
                                    // exactly.
                                    triangGazeX = triangGazeX + Convert.ToInt32((calibPointX - distIPD / 2.0));
                                    triangGazeY = triangGazeY + Convert.ToInt32(calibPointY - distIPD / 3.464);
                                }
                                catch{
                                    // A NaN root (inconsistent distances) leaves no point, as before the try.
                                    triangGazeX = 0;
                                }
                            }

                            //saving statistics
                            image_quality_sum += image_quality;
                            // Every frame with an image is counted, whether or not its algorithm
                            // result is 0, because a non-zero result throws only after these
                            // updates.
                            image_quality_count += 1;

                            // Lower image quality is treated as worse, so the minimum is kept.
                            if (image_quality_min > image_quality)
                            {
                                image_quality_min = image_quality;
                            }

                            head_movement_sum = head_movement_sum + head_movement;
                            head_movement_count += 1;
                            if (head_movement_max < head_movement)
                            {
                                head_movement_max = head_movement;
                            }
                            // The ratio is stored as its distance from 1, e.g. 0.9 and 1.1 both
                            // add 0.1. A ratio of 0 adds 1 to the sum but is skipped for the
                            // maximum.
                            head_size_ratio_sum = head_size_ratio_sum + Math.Abs(1 - head_size_ration);
                            head_size_ratio_count += 1;

                            if ((head_size_ratio_max < Math.Abs(1 - head_size_ration)) && head_size_ration != 0)
                            {
                                head_size_ratio_max = Math.Abs(1 - head_size_ration);
                            }
                            
                            // Only 0 counts as success; any other code ends the run at once via
                            // TesterAlgoException.
                            if (algoResult == 0)
                            {
                                lock (this)
                                {
                                    File.AppendAllText(csvFilePath, ((int) DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds) + ";" + startGazeX + ";" + startGazeY + Environment.NewLine);//((int)DateTime.Now.Subtract(stimuliStartTime).TotalSeconds) doesn't do what we want (once when it is more than 0 is read o again until it is 1)

                                    if (Settings.Default.debugTCwithTriangulation)
                                    {
                                        string filePath = Path.GetDirectoryName(csvFilePath) + @"\"
                                                          + Path.GetFileNameWithoutExtension(csvFilePath)
                                                          + "_triangulation" + ".csv";
                                        File.AppendAllText(filePath, ((int) DateTime.Now.Subtract(StimuliStartTimeSync).TotalMilliseconds) + ";" + triangGazeX + ";" + triangGazeY + Environment.NewLine);
                                    }
                                }
                                // With draw_gaze on, a translucent 30 px dot is painted centred on
                                // the gaze point for this one frame.
                                if (drawGaze)
                                {
                                    Brush blueBrush = new SolidBrush(Color.FromArgb(50, Color.Blue));
                                    calibImgGraphics.FillEllipse(blueBrush, startGazeX - 15, startGazeY - 15, 30,
                                        30);
                                    blueBrush.Dispose();

                                    if (debugTriangulation)
                                    {
                                        Brush redBrush = new SolidBrush(Color.FromArgb(50, Color.Red));
                                        calibImgGraphics.FillEllipse(redBrush, triangGazeX - 15, triangGazeY - 15, 30, 30);
                                        redBrush.Dispose();
                                    }
                                }
                                // Shows the shared bitmap synchronously; the anonymous delegate
                                // sets the image without SetImage's lock.
                                synchronizationContext.Send(new SendOrPostCallback(delegate (object state) { this.pictureBox1.Image = calibImg; this.pictureBox1.Refresh(); }), null);
                                if (drawGaze)
                                {
                                    // Wipes the dot and redraws the target right after it was
                                    // shown, so each displayed frame carries only the latest gaze
                                    // dot.
                                    calibImgGraphics.Clear(Color.White);
                                    calibImgGraphics.DrawImage(targetImage,
                                        calibPointX - targetImage.Width / 2, calibPointY - targetImage.Height / 2);
                                }
                            }
                            else
                            {
                                // Carries the algorithm's code; the TesterAlgoException catch
                                // turns it into a red panel and a warning.
                                throw new TesterAlgoException(algoResult);
                            }
                        } else {
                            // Undoes the counter step for a frame that never arrived;
                            // count_timeout is not read afterwards.
                            count_timeout--;
                            throw new Exception(Resources.webCamException);
                        }
                    }

                    // A camera loss during sampling skips the heat mask for this target and every
                    // later one. The check after the loop then reports a disconnected camera.
                    if (!webCamReaderSync.CamOk) {
                        break;
                    }

                    // The copy shows the target as currently drawn, the same with or without
                    // draw_gaze, because dots are cleared after each display.
                    images.Add(new Bitmap(calibImg));
                    // blankMask is never drawn on, so every point starts from the same blank 24bpp buffer
                    // rather than from the previous mask.
                    heatMapBytes = WebCamReader.BitmapToBytes(blankMask);

                    // getHeatMap receives a reference into heatMapBytes at index 54 and returns a point
                    // that is compared with the calibration point. The same buffer is then decoded
                    // into the stored mask, so it has to stay a decodable image, or new Bitmap
                    // throws and the test ends with an error.
                    TesterAlgo.getHeatMap(ref heatMapBytes[54],ref heatPointX, ref heatPointY);
                    // Pairs the measured heat-map point with the target for the homography fitted
                    // after the loop. Pair i corresponds to heatMasks[i] and v_calibPointX/Y[i].
                    TesterAlgo.addHomographyPoints(heatPointX,heatPointY,calibPointX,calibPointY);

                    // Euclidean pixel distance; e.g. heat point (1000, 950) against target (960,
                    // 900) gives √(40² + 50²) ≈ 64.
                    double dist = Math.Sqrt(((heatPointX - calibPointX) * (heatPointX - calibPointX) +
                                            (heatPointY - calibPointY) * (heatPointY - calibPointY)));

                    // Worst raw distance over all targets, reported by logTestCalibration.
                    if (calib_max_dist_non_corrected < dist)
                        calib_max_dist_non_corrected = dist;

                    // Threshold scales with screen height: with 1080 px and a setting of 0.1 it is
                    // 108 px, so the 64 px example passes. A point that fails does not stop the
                    // run; failure is decided after all targets.
                    if (dist > screenHeight * Settings.Default.testCalibrationScreenHeightPercentTh) {
                        errorRegularPoint = true;
                        // The heat map bytes are decoded the same way whether the point passed or
                        // failed, so heatMasks gets one entry per analysed target.
                        Bitmap heatMask = new Bitmap(new MemoryStream(heatMapBytes));
                        heatMasks.Add(heatMask);
                        // Cleared after every target so the next heat map reflects only that
                        // target's samples.
                        TesterAlgo.resetHeatMap();

                        if (Settings.Default.debug_mode) {
                            using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                successLog.WriteLine("-----------------------------");
                                successLog.WriteLine(Form1.getUnixTimestamp());
                                successLog.WriteLine("dist: " + dist);
                                successLog.WriteLine("CALIBRATION POINT WASN'T SUCCESSFUL");
                                successLog.WriteLine("-----------------------------");
                            }
                        }
                    }
                    else {
                        Bitmap heatMask = new Bitmap(new MemoryStream(heatMapBytes));
                        heatMasks.Add(heatMask);
                        TesterAlgo.resetHeatMap();
                        
                        if (Settings.Default.debug_mode) {
                            using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                successLog.WriteLine("-----------------------------");
                                successLog.WriteLine(Form1.getUnixTimestamp());
                                successLog.WriteLine("dist: " + dist);
                                successLog.WriteLine("Calibration point was successful");
                                successLog.WriteLine("-----------------------------");
                            }
                        }
                    }
                }

                // Homography correction runs only when the camera stayed up for all targets.
                if (webCamReaderSync.CamOk) {
                    // Fitted from every point pair added during the loop; the matrix is then
                    // appended to the owner's HLog under this task's name.
                    TesterAlgo.findHomography();
                    TesterAlgo.logHomographyMatrix(((InfoMediaDialog)this.Owner).HLog, "TestCalibrationMediaDialog " + this.taskName);
                    // Index i is used both for the corrected TesterAlgo point and for
                    // v_calibPointX/Y, so these lists must hold one entry per heat mask.
                    for (int i = 0; i < heatMasks.Count; i++) {
                        TesterAlgo.returnCorrectedHomographyPoints(i, ref H_x, ref H_y);
                        if (H_x != 0 || H_y != 0) //error was found previously, don't check only for the error
                        {
                            // Same distance as the raw check, but between the corrected point and
                            // the stored target.
                            double dist = Math.Sqrt(((H_x - v_calibPointX[i]) * (H_x - v_calibPointX[i]) +
                                                    (H_y - v_calibPointY[i]) * (H_y - v_calibPointY[i])));

                            if (calib_max_dist_corrected < dist)
                                calib_max_dist_corrected = dist;
                            
                            // Uses its own threshold setting, separate from the raw-point one.
                            if (dist > screenHeight * Settings.Default.testCalibrationCorrectedPointsScreenHeightPercentTh) {
                                errorCorrectedPoint = true;

                                if (Settings.Default.debug_mode) {
                                    using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)this.Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                        successLog.WriteLine("-----------------------------");
                                        successLog.WriteLine(Form1.getUnixTimestamp());
                                        successLog.WriteLine("dist: " + dist);
                                        successLog.WriteLine("CALIBRATION CORRECTED POINT WASN'T SUCCESSFUL");
                                        successLog.WriteLine("-----------------------------");
                                    }
                                }
                            }
                            else if (Settings.Default.debug_mode) {
                                using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)this.Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                    successLog.WriteLine("-----------------------------");
                                    successLog.WriteLine(Form1.getUnixTimestamp());
                                    successLog.WriteLine("dist: " + dist);
                                    successLog.WriteLine("Calibration corrected point was successful");
                                    successLog.WriteLine("-----------------------------");
                                }
                            }
                        }
                        else {
                            // A corrected point of exactly (0, 0) is taken as a homography failure
                            // and marks the point as failed without measuring a distance.
                            errorCorrectedPoint = true;
                            if (Settings.Default.debug_mode) {
                                using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)this.Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                    successLog.WriteLine("-----------------------------");
                                    successLog.WriteLine(Form1.getUnixTimestamp());
                                    successLog.WriteLine("CALIBRATION CORRECTED POINT WASN'T SUCCESSFUL, PROBLEM WITH HOMOGRAPHY");
                                    successLog.WriteLine("-----------------------------");
                                }
                            }
                        }
                    }
                    // In this worker the run fails only when both the raw and the corrected checks
                    // failed; one passing set is enough to continue and log success.
                    if (errorCorrectedPoint && errorRegularPoint) {
                        if (Settings.Default.debug_mode) {
                            using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)this.Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                successLog.WriteLine(Form1.getUnixTimestamp());
                                successLog.WriteLine("CALIBRATION WASN'T SUCCESSFUL");
                                successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            }
                        }
                        throw new TesterAlgoException(17);
                    }
                    // Reached only when at most one check failed, so at least one of the two
                    // success flags gets set here.
                    if(!errorCorrectedPoint)
                    {
                        calib_success_corrected = true;
                    }
                    if (!errorRegularPoint)
                    {
                        calib_success_non_corrected = true;
                    }
                    if (Settings.Default.debug_mode) {
                        using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)this.Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                            successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            successLog.WriteLine(Form1.getUnixTimestamp());
                            successLog.WriteLine("calibration was successful");
                            successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                        }
                    }
                } else {
                    // Camera loss is an error, not a warning, and no homography is computed.
                    calibTestPanelColor = Color.Red;
                    errorMessage = errorMessage + Environment.NewLine + Resources.cameraDisconnectedError;
                }
            } catch (TesterAlgoException taex) {
                // TesterAlgoException, including the calibration failure thrown above, ends up in
                // warningMessage rather than errorMessage.
                calibTestPanelColor = Color.Red;
                // For live users, bad-calibration warnings are left out of the message, but the
                // panel still turns red.
                if (testerType != UniversalTestReader.LIVE_USER || (testerType == UniversalTestReader.LIVE_USER && !taex.isBadCalibrationWarning())) {
                    warningMessage = warningMessage + Environment.NewLine + taex.Message;
                }
            } catch (Exception e) {
                // Any other failure, such as a bad XML element, a file error or a lost frame
                // pointer, goes to errorMessage and turns the panel red.
                calibTestPanelColor = Color.Red;
                errorMessage = errorMessage + Environment.NewLine + e.Message;
            } finally {
                calibImgGraphics.Dispose();
                // Video recording implies isOnlineAnalysis, so when video is recorded only the
                // guarded stopRec below runs. When the run is not online, _recordVideo is 0 and
                // the direct call here is the one that runs.
                if (isOnlineAnalysis) {
                    analysisStartedSync = false;
                }
                else {
                    webCamReaderSync.stopRec();
                }
                // Kept in its own try so a failure while stopping the recording is reported
                // without skipping the Close below.
                try {
                    if (_recordVideo == 1) {
                        webCamReaderSync.stopRec();
                    }
                } catch (Exception e) {
                    errorMessage = errorMessage + Environment.NewLine + e.Message;
                }
                
                // Results and messages are final by now, so anything reading them after the dialog
                // closes sees the whole run.
                synchronizationContext.Send(new SendOrPostCallback(delegate (object state) { this.Close(); }), null);
            }
        }
        /// <summary>
        /// Triangulation worker. For each frame it probes three points around the target with
        /// testCalibration and trilaterates gaze from the three distances. It buffers the points
        /// taken after the ignore period and writes them to the CSV, then feeds them to the heat
        /// map once the target's sampling ends. Unlike playAndAnalyzeImages, the run fails when
        /// either the raw or the corrected check fails, and the success flags are set before that
        /// failure is raised.
        /// </summary>
        private void playAndAnalyzeImagesTriangulation(object xmlList) {
            Bitmap calibImg = new Bitmap(screenWidth, screenHeight);
            Graphics calibImgGraphics = Graphics.FromImage(calibImg);
            List<XmlElement> xmlElements = (List<XmlElement>)xmlList;
            Image targetImage = null;
            int timeoutMs = 0;
            int count_timeout = 0;
            int algoResult = -1;
            int startGazeX = 0;
            int startGazeY = 0;
            int H_x = 0;
            int H_y = 0;
            int heatPointX = 0;
            int heatPointY = 0;

            double image_quality = 0.0;
            double head_movement = 0.0;
            double head_size_ration = 0.0;

            IntPtr currentImage = IntPtr.Zero;

            DateTime now;
            // Distances from the left, right and bottom probes, overwritten by each
            // testCalibration call in turn.
            double distL_temp = 0.0, distR_temp = 0.0, distC_temp = 0.0;
            // Probe triangle side in pixels; the layout and arithmetic match the debug
            // triangulation branch of playAndAnalyzeImages.
            int distIPD = Settings.Default.triangulationBaseDist;

            try
            {
                if (_recordVideo == 1)
                {
                    webCamReaderSync.startRec(recPath);
                }

                Bitmap blankMask = new Bitmap(screenWidth, screenHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                byte[] heatMapBytes = new byte[0];

                if (Settings.Default.debug_mode)
                {
                    using (StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                    {
                        successLog.WriteLine("********************************************");
                        successLog.WriteLine("New test calibration:");
                        successLog.WriteLine("-----------------------------");
                    }
                }
                // The setting is in seconds; e.g. 0.5 drops samples from the first 500 ms of each
                // target.
                double ignorePeriodMs = Settings.Default.testCalibrationIgnorePeriod*1000.0;

                for (int i = 0; i < xmlElements.Count; i++)
                {
                    calibImgGraphics.FillRectangle(Brushes.White, new Rectangle(0, 0, screenWidth, screenHeight));
                    targetImage = processWatchscreenElement(xmlElements[i], out timeoutMs);
                    calibImgGraphics.DrawImage(targetImage, calibPointX - targetImage.Width/2,
                        calibPointY - targetImage.Height/2);

                    //Suspend code until we have recorded the data
                    lock (this)
                    {
                        csvFilePath = csvFilePrefix + "img_" + i + ".csv";
                        File.WriteAllText(csvFilePath, "");
                        // Per-target buffer, emptied before sampling so points never carry over
                        // between targets.
                        if (gazePoints.Count > 0)
                        {
                            gazePoints.Clear();
                        }
                        now = DateTime.Now;
                        stimuliStartTime = DateTime.Now;
                    }
                    while ((webCamReaderSync.CamOk) && ((DateTime.Now.Subtract(now).TotalMilliseconds) < timeoutMs))
                    {
                        webCamReaderSync.nextImage();
                        count_timeout++;

                        currentImage = webCamReaderSync.CurrentImagePtr;
                        if (currentImage != IntPtr.Zero)
                        {
                            //test if user is present

                            algoResult = TesterAlgo.testCalibration(currentImage,
                                Convert.ToInt32(calibPointX - distIPD/2.0),
                                Convert.ToInt32(calibPointY - distIPD/3.464), log_errors, ref image_quality,
                                ref head_movement, ref head_size_ration, ref distL_temp);
                            // Each call overwrites algoResult and the three statistics refs, so
                            // only the bottom probe's result and figures decide success and feed
                            // the statistics.
                            algoResult = TesterAlgo.testCalibration(currentImage,
                                Convert.ToInt32(calibPointX + distIPD/2.0),
                                Convert.ToInt32(calibPointY - distIPD/3.464), log_errors, ref image_quality,
                                ref head_movement, ref head_size_ration, ref distR_temp);
                            algoResult = TesterAlgo.testCalibration(currentImage, calibPointX,
                                Convert.ToInt32(calibPointY + distIPD/1.732), log_errors, ref image_quality,
                                ref head_movement, ref head_size_ration, ref distC_temp);

                            // Reset per frame so a failed trilateration leaves no stale
                            // coordinates from the previous frame.
                            startGazeX = 0;
                            startGazeY = 0;

                            // Stays false unless trilateration succeeds and the ignore period has
                            // passed; false frames still count in statistics but are neither saved
                            // nor drawn.
                            bool secondsPass = false;

                            try
                            {
                                // Worked case, gaze on the target, d = 200: all distances ≈
                                // 115.47, x = 40000/400 = 100, y = √(13333 − 10000) ≈ 57.7,
                                // rounded to 58.
                                startGazeX = Convert.ToInt32((distL_temp*distL_temp - distR_temp*distR_temp + distIPD*distIPD)/(2*distIPD));
                                int s_y1 = Convert.ToInt32(Math.Sqrt((distL_temp*distL_temp - startGazeX*startGazeX)));
                                int s_y2 = -s_y1;

                                // Keeps the root whose squared distance to the bottom probe at
                                // (d/2, 0.866·d) is closer to distC². In the example, +58 misses
                                // by about 62 and −58 by about 40000, so +58 is kept.
                                if (Math.Abs((distIPD/2 - startGazeX)*(distIPD/2 - startGazeX) +
                                             (distIPD*1.732/2 - s_y1)*(distIPD*1.732/2 - s_y1) - distC_temp*distC_temp) <
                                    Math.Abs((distIPD/2 - startGazeX)*(distIPD/2 - startGazeX) +
                                             (distIPD*1.732/2 - s_y2)*(distIPD*1.732/2 - s_y2) - distC_temp*distC_temp))
                                {
                                    startGazeY = s_y1;
                                }
                                else
                                {
                                    startGazeY = s_y2;
                                }

                                // Adds back the left probe's screen position (target.x − 100,
                                // target.y − 58 in the example), turning (100, 58) into the target
                                // itself.
                                startGazeX = startGazeX + Convert.ToInt32((calibPointX - distIPD/2.0));
                                startGazeY = startGazeY + Convert.ToInt32(calibPointY - distIPD/3.464);


                                // Samples inside the ignore period after sampling began are
                                // dropped from the CSV and the heat map. The statistics and the
                                // algoResult error check still apply to them.
                                if (DateTime.Now.Subtract(now).TotalMilliseconds > ignorePeriodMs)
                                {
                                    secondsPass = true;
                                }
                            }
                            catch
                            {
                                // An impossible distance set (NaN root) only drops the frame from
                                // the CSV and heat map; it does not end the run.
                                secondsPass = false;
                            }

                            //saving statistics
                            image_quality_sum += image_quality;
                            image_quality_count += 1;

                            if (image_quality_min > image_quality)
                            {
                                image_quality_min = image_quality;
                            }

                            head_movement_sum = head_movement_sum + head_movement;
                            head_movement_count += 1;

                            if (head_movement_max < head_movement)
                            {
                                head_movement_max = head_movement;
                            }

                            head_size_ratio_sum = head_size_ratio_sum +
                                                  Math.Abs(1 - head_size_ration);
                            head_size_ratio_count += 1;

                            if ((head_size_ratio_max < Math.Abs(1 - head_size_ration)) && head_size_ration != 0)
                            {
                                head_size_ratio_max = Math.Abs(1 - head_size_ration);
                            }

                            // A non-zero code ends the run even for frames inside the ignore
                            // period.
                            if (algoResult == 0)
                            {
                                if (secondsPass)
                                {
                                    lock (this)
                                    {
                                        // Unlike the other worker, time is written as fractional
                                        // seconds. It is formatted in the worker's culture, set
                                        // from the test language, so the decimal separator can be
                                        // a comma.
                                        File.AppendAllText(csvFilePath, DateTime.Now.Subtract(stimuliStartTime).TotalSeconds + ";" + startGazeX + ";" + startGazeY + Environment.NewLine);
                                    }

                                    // Buffered rather than added to the heat map immediately; the
                                    // points are fed in after the sampling loop.
                                    gazePoints.Add(new Point(startGazeX, startGazeY));

                                    if (Settings.Default.draw_gaze)
                                    {
                                        Brush blueBrush = new SolidBrush(Color.FromArgb(50, Color.Blue));

                                        calibImgGraphics.FillEllipse(blueBrush, startGazeX - 15, startGazeY - 15, 30,
                                            30);
                                        blueBrush.Dispose();
                                    }

                                    // Sent only for saved frames, so nothing new is displayed
                                    // during the ignore period.
                                    synchronizationContext.Send(
                                        new SendOrPostCallback(
                                            delegate (object state)
                                            {
                                                this.pictureBox1.Image = calibImg;
                                                this.pictureBox1.Refresh();
                                            }), null);

                                    if (Settings.Default.draw_gaze)
                                    {
                                        calibImgGraphics.Clear(Color.White);
                                        calibImgGraphics.DrawImage(targetImage,
                                            calibPointX - targetImage.Width/2, calibPointY - targetImage.Height/2);
                                    }
                                }
                            }
                            else
                            {
                                throw new TesterAlgoException(algoResult);
                            }
                        }
                        else
                        {
                            count_timeout--;
                            throw new Exception(Resources.webCamException);
                        }
                    }

                    if (!webCamReaderSync.CamOk)
                    {
                        break;
                    }

                    // Feeds only the frames that passed the ignore period and trilaterated, so a
                    // target with none yields a heat map built from no points.
                    for (int j = 0; j < gazePoints.Count; j++)
                    {
                        TesterAlgo.addPointToHeatMap(gazePoints[j].X, gazePoints[j].Y);
                    }

                    // Copy of the target as drawn, for the Images list.
                    images.Add(new Bitmap(calibImg));
                    heatMapBytes = WebCamReader.BitmapToBytes(blankMask);

                    // The heat map is read into a fresh blank buffer each target. The returned
                    // point is then paired with the target for the homography.
                    TesterAlgo.getHeatMap(ref heatMapBytes[54], ref heatPointX, ref heatPointY);
                    TesterAlgo.addHomographyPoints(heatPointX, heatPointY, calibPointX, calibPointY);

                    double dist = Math.Sqrt(((heatPointX - calibPointX)*
                                                 (heatPointX - calibPointX) +
                                                 (heatPointY - calibPointY)*
                                                 (heatPointY - calibPointY)));

                    if (calib_max_dist_non_corrected < dist)
                        calib_max_dist_non_corrected = dist;

                    // Uses the triangulation-specific raw threshold, scaled by screen height like
                    // the other worker.
                    if (dist > screenHeight*Settings.Default.testCalibrationScreenHeightPercentThTriangulation)
                    {
                        errorRegularPoint = true;

                        Bitmap heatMask = new Bitmap(new MemoryStream(heatMapBytes));
                        heatMasks.Add(heatMask);
                        TesterAlgo.resetHeatMap();

                        if (Settings.Default.debug_mode)
                        {
                            using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                successLog.WriteLine("-----------------------------");
                                successLog.WriteLine(Form1.getUnixTimestamp());
                                successLog.WriteLine("dist: " + dist);
                                successLog.WriteLine("CALIBRATION POINT WASN'T SUCCESSFUL");
                                successLog.WriteLine("-----------------------------");
                            }
                        }
                    }
                    else
                    {
                        Bitmap heatMask = new Bitmap(new MemoryStream(heatMapBytes));
                        heatMasks.Add(heatMask);
                        TesterAlgo.resetHeatMap();

                        if (Settings.Default.debug_mode)
                        {
                            using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                successLog.WriteLine("-----------------------------");
                                successLog.WriteLine(Form1.getUnixTimestamp());
                                successLog.WriteLine("dist: " + dist);
                                successLog.WriteLine("Calibration point was successful");
                                successLog.WriteLine("-----------------------------");
                            }
                        }
                    }
                }

                // Corrected checks run only when the camera stayed up; otherwise the else branch
                // reports a disconnected camera.
                if (webCamReaderSync.CamOk)
                {
                    TesterAlgo.findHomography();
                    TesterAlgo.logHomographyMatrix(((InfoMediaDialog)this.Owner).HLog, "TestCalibrationMediaDialog " + this.taskName);
                    for (int i = 0; i < heatMasks.Count; i++)
                    {
                        TesterAlgo.returnCorrectedHomographyPoints(i, ref H_x, ref H_y);

                        if (H_x != 0 || H_y != 0) //error was found previously, don't check only for the error
                        {
                            double dist = Math.Sqrt(((H_x - v_calibPointX[i])*(H_x - v_calibPointX[i]) +
                                                     (H_y - v_calibPointY[i])*(H_y - v_calibPointY[i])));

                            if (calib_max_dist_corrected < dist)
                                calib_max_dist_corrected = dist;

                            if (dist >
                                screenHeight*Settings.Default.testCalibrationCorrectedPointsScreenHeightPercentThTriangulation
                                )
                            {
                                errorCorrectedPoint = true;

                                if (Settings.Default.debug_mode)
                                {
                                    using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                        successLog.WriteLine("-----------------------------");
                                        successLog.WriteLine(Form1.getUnixTimestamp());
                                        successLog.WriteLine("dist: " + dist);
                                        successLog.WriteLine("CALIBRATION CORRECTED POINT WASN'T SUCCESSFUL");
                                        successLog.WriteLine("-----------------------------");
                                    }
                                }
                            }
                            else if (Settings.Default.debug_mode)
                            {
                                using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                    successLog.WriteLine("-----------------------------");
                                    successLog.WriteLine(Form1.getUnixTimestamp());
                                    successLog.WriteLine("dist: " + dist);
                                    successLog.WriteLine("Calibration corrected point was successful");
                                    successLog.WriteLine("-----------------------------");
                                }
                            }
                        }
                        else
                        {
                            errorCorrectedPoint = true;

                            if (Settings.Default.debug_mode)
                            {
                                using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true)) {
                                    successLog.WriteLine("-----------------------------");
                                    successLog.WriteLine(Form1.getUnixTimestamp());
                                    successLog.WriteLine("CALIBRATION CORRECTED POINT WASN'T SUCCESSFUL, PROBLEM WITH HOMOGRAPHY");
                                    successLog.WriteLine("-----------------------------");
                                }
                            }
                        }
                    }
                    // Flags are recorded before the failure check, so a run that throws below
                    // still reports which of the two checks passed.
                    if (!errorCorrectedPoint)
                    {
                        calib_success_corrected = true;
                    }
                    if (!errorRegularPoint)
                    {
                        calib_success_non_corrected = true;
                    }
                    // Either failed check fails the whole run here.
                    if (errorCorrectedPoint || errorRegularPoint)
                    {
                        if (Settings.Default.debug_mode)
                        {
                            using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                            {
                                successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                successLog.WriteLine(Form1.getUnixTimestamp());
                                successLog.WriteLine("CALIBRATION WASN'T SUCCESSFUL");
                                successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                                successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            }
                        }
                        throw new TesterAlgoException(17);
                    }

                    if (Settings.Default.debug_mode)
                    {
                        using(StreamWriter successLog = new StreamWriter(((InfoMediaDialog)Owner).LocalResultsPath + "\\TestCalibration_Success.log", true))
                        {
                            successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            successLog.WriteLine(Form1.getUnixTimestamp());
                            successLog.WriteLine("calibration was successful");
                            successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                            successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                        }
                    }
                }
                else
                {
                    calibTestPanelColor = Color.Red;
                    errorMessage = errorMessage + Environment.NewLine + Resources.cameraDisconnectedError;
                }
            }
            catch (TesterAlgoException taex)
            {
                calibTestPanelColor = Color.Red;
                // Live users do not see bad-calibration warnings; every other TesterAlgoException
                // message is appended. The panel is red in both cases.
                if (testerType != UniversalTestReader.LIVE_USER || (testerType == UniversalTestReader.LIVE_USER && !taex.isBadCalibrationWarning()))
                {
                    warningMessage = warningMessage + Environment.NewLine + taex.Message;
                }
            }
            catch (Exception e)
            {
                calibTestPanelColor = Color.Red;
                errorMessage = errorMessage + Environment.NewLine + e.Message;
            }
            finally
            {
                calibImgGraphics.Dispose();
                // Same cleanup as playAndAnalyzeImages: stopRec is reached once, here or in the
                // guarded block, depending on whether video was recorded.
                if (isOnlineAnalysis)
                {
                    analysisStartedSync = false;
                }
                else
                {
                    webCamReaderSync.stopRec();
                }


                try
                {
                    if (_recordVideo == 1)
                    {
                        webCamReaderSync.stopRec();
                    }
                }
                catch (Exception e)
                {
                    errorMessage = errorMessage + Environment.NewLine + e.Message;
                }
            
                synchronizationContext.Send(new SendOrPostCallback(delegate (object state) { this.Close(); }), null);
            }
        }
        /// <summary>
        /// Centre of grid cell (x, y), using integer division. E.g. 1920×1080 with a 3×3 grid gives
        /// 640×360 cells, so cell (1, 2) maps to (640 + 320, 720 + 180) = (960, 900). Indices are
        /// not range-checked, so out-of-grid cells give off-screen points.
        /// </summary>
        private Point calculateCalibrationPoint(int x, int y) {

            // A zero grid dimension throws DivideByZeroException, which the caller wraps as an XML
            // attribute error.
            int cellWidth = this.pictureBox1.Width / this.calibGridDimension.X;
            int cellHeight = this.pictureBox1.Height / this.calibGridDimension.Y;

            int halfCellWidth = cellWidth / 2;
            int halfCellHeight = cellHeight / 2;

            int pointX = cellWidth * x + halfCellWidth;
            int pointY = cellHeight * y + halfCellHeight;

            return new Point(pointX, pointY);
        }
        /// <summary>
        /// Reads one testcalibrationImage element: loads its image from localPath and returns the
        /// display time in milliseconds. When both calibration attributes are present, it moves the
        /// current target and records it in the target lists. Any other element name is rejected,
        /// and any failure inside, such as a missing file or an unparsable number, becomes an
        /// XmlException with a resource message, losing the original exception.
        /// </summary>
        private Image processWatchscreenElement(XmlElement watchtaskImageElement, out int timeout) {
            if (watchtaskImageElement.Name.Trim().CompareTo("testcalibrationImage") == 0) {
                try {
                    string imgSrc = watchtaskImageElement.GetAttribute("src");
                    // Reading the bytes first and decoding from a MemoryStream means the image
                    // file is not held open while the image is in use.
                    Image screenshotImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(localPath + "\\" + imgSrc)));
                    // A missing timeout attribute yields an empty string, which Int32.Parse
                    // rejects, so the element fails as a whole.
                    timeout = Int32.Parse(watchtaskImageElement.GetAttribute("timeout")) * 1000;

                    // Without both attributes the previous target position is reused and the
                    // target lists get no entry.
                    if (watchtaskImageElement.HasAttribute("calibPointX") && watchtaskImageElement.HasAttribute("calibPointY")) {

                        int calibi = Int32.Parse(watchtaskImageElement.GetAttribute("calibPointX"));
                        int calibj= Int32.Parse(watchtaskImageElement.GetAttribute("calibPointY"));
                        var point = calculateCalibrationPoint(calibi,calibj);
                        calibPointX = point.X;
                        calibPointY = point.Y;
                        
                        // These lists grow on every call, so they line up with heatMasks only if
                        // each element is processed once and all of them carry the attributes.
                        v_calibPointX.Add(calibPointX);
                        v_calibPointY.Add(calibPointY);
                    }

                    return screenshotImage;
                } catch (Exception) {
                    // Failures after the point lists were appended still leave those entries in
                    // place, though the run ends at this exception anyway.
                    throw new XmlException(Resources.xmlException_watch_attr);
                }
            } else
                throw new XmlException(Resources.xmlException_watch_elem);
        }

        /// <summary>
        /// Starts the worker once the form is visible. Owner must be an InfoMediaDialog; its
        /// attempt count and the triangulation setting decide which worker runs.
        /// </summary>
        private void TestCalibrationMediaDialog_Shown(object sender, EventArgs e)
        {
            string lang = ((InfoMediaDialog) this.Owner).UniversalTestRdr.GetLanguage();

            // Below the attempt limit the test is analysed; at or above it the targets are only
            // displayed via playImages. E.g. with a limit of 3, attempt counts 0 to 2 analyse and
            // 3 only plays.
            if (((InfoMediaDialog) this.Owner).BasicUserAttemptCount <
                Settings.Default.basic_user_max_attempt_count)
            {
                if (Settings.Default.useTCwithTriangulation)
                {
                    this.imagesAlgoThread =
                        new Thread(playAndAnalyzeImagesTriangulation);
                }
                else
                {
                    this.imagesAlgoThread =
                        new Thread(playAndAnalyzeImages);
                }
            }
            else
            {
                this.imagesAlgoThread =
                    new Thread(playImages);
            }
            // A background thread does not stop the process from exiting if the UI closes first.
            this.imagesAlgoThread.IsBackground = true;

            // Any language other than "default" sets the worker's culture. This changes which
            // localized resource messages the worker produces and how it formats numbers; an
            // unknown culture name makes CultureInfo throw here, before the worker starts.
            if (lang.CompareTo("default") != 0)
            {
                CultureInfo culture = new CultureInfo(lang);
                this.imagesAlgoThread.CurrentCulture = culture;
                this.imagesAlgoThread.CurrentUICulture = culture;
            }

            // The element list is the worker's parameter; each worker casts it back to
            // List<XmlElement>.
            this.imagesAlgoThread.Start(this.imageElementList);
        }

        /// <summary>
        /// Appends one text block of run statistics to filePath; its parameters mirror the public
        /// logging fields. Means are sum divided by count, with 0.0 reported when a count is zero
        /// instead of dividing by zero.
        /// </summary>
        public void logTestCalibration(String filePath, string testCalibName, DateTime _start_time, double _image_quality_min, double _image_quality_sum, int _image_quality_count, double _head_movement_max, double _head_movement_sum, int _head_movement_count, double _head_size_ratio_max, double _head_size_ratio_sum, int _head_size_ratio_count, double _calib_max_dist_non_corrected, double _calib_max_dist_corrected, bool _calib_success_non_corrected, bool _calib_success_corrected, string _error)
        {
            double _image_quality_avg;
            // E.g. a quality sum of 3.6 over 4 frames gives a mean of 0.9.
            if (_image_quality_count > 0){
                _image_quality_avg = _image_quality_sum / _image_quality_count;
            } else {
                _image_quality_avg = 0.0;
            }

            double _head_movement_avg;
            if(_head_movement_count > 0){
                _head_movement_avg = _head_movement_sum / _head_movement_count;
            }else{
                _head_movement_avg = 0.0;
            }

            double _head_size_ratio_avg;
            if(_head_size_ratio_count > 0)
            {
                _head_size_ratio_avg = _head_size_ratio_sum / _head_size_ratio_count;
            }else{
                _head_size_ratio_avg = 0.0;
            }

            // Start time comes from the given value and end time from the moment of the call, so
            // the block should be written right after the run ends. Numbers are formatted with the
            // calling thread's culture.
            File.AppendAllText(filePath, Environment.NewLine + "TEST CALIBRATION: " + testCalibName + Environment.NewLine +
                                         "Start time: " + Form1.getUnixTimestamp(_start_time) + Environment.NewLine +
                                         "End time: " + Form1.getUnixTimestamp() + Environment.NewLine +
                                         "Image quality minimum value: " + _image_quality_min + Environment.NewLine +
                                         "Image quality mean value: " + _image_quality_avg + Environment.NewLine +
                                         "Head movement maximum value: " + _head_movement_max + Environment.NewLine +
                                         "Head movement mean value: " + _head_movement_avg + Environment.NewLine +
                                         "Head size ratio maximum value: " + _head_size_ratio_max + Environment.NewLine +
                                         "Head size ratio mean value: " + _head_size_ratio_avg + Environment.NewLine +
                                         "Calibration maximum distance: " + _calib_max_dist_non_corrected + Environment.NewLine +
                                         "Calibration corrected maximum distance: " + _calib_max_dist_corrected + Environment.NewLine +
                                         "Calibration without correction was successful: " + _calib_success_non_corrected + Environment.NewLine +
                                         "Calibration with correction was successful: " + _calib_success_corrected + Environment.NewLine + "Error: " + _error + Environment.NewLine);

        }

        /// <summary>
        /// Designer-pattern disposal: releases the components container, then lets the base form
        /// release its controls and handle.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TestCalibrationMediaDialog));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // TestCalibrationMediaDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "TestCalibrationMediaDialog";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Shown += new System.EventHandler(this.TestCalibrationMediaDialog_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
