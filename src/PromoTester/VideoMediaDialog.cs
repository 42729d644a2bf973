/*
 * Plays a list of video stimuli full screen in the embedded media player while a second thread
 * reads webcam frames, analyzes them and appends gaze and emotion rows to per-stimulus CSV files.
 * VideoMediaDialog_Shown sets analysisStarted, starts playVideos on one background thread and, 50
 * ms later, analyzeOnline on another. playVideos sets each URL, starts playback and blocks on the
 * sleeper monitor until axWindowsMediaPlayer1_PlayStateChange sees Stopped and pulses it; that
 * handler also starts and stops webcam and audio recording and stamps start and stop times. When
 * playVideos ends it clears analysisStarted, which ends analyzeOnline's loop, and analyzeOnline
 * then closes the form on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace PromoTester
{

    /// <summary>
    /// Form displaying video tasks. After the videos have been played, form is closed.
    /// </summary>
    public partial class VideoMediaDialog : Form
    {

        const string predictorFile = "shape_predictor_68_face_landmarks.dat";
        /// <summary>
        /// Win32 window class style CS_NOCLOSE; CreateParams ORs it into ClassStyle so the window
        /// has no working close button.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;

        /// <summary>
        /// Captured in the constructor on the creating thread; the worker threads use Send on it to
        /// read the player position and to close the form on that thread.
        /// </summary>
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Set to true by the Paused branch of PlayStateChange, so that the Playing event raised by
        /// the resume does not restart recording or reset the start timestamp; playVideos sets it
        /// back to false before each new video.
        /// </summary>
        private bool videoPaused;
        /// <summary>
        /// Set from Form1.getUnixTimestamp when a video starts playing; subtracted from
        /// videoStopTimestamp to get the duration written to repackVideo.info.
        /// </summary>
        private double videoStartTimestamp;
        /// <summary>
        /// Set from Form1.getUnixTimestamp when the player reports Stopped, just before the waiting
        /// playVideos thread is pulsed.
        /// </summary>
        private double videoStopTimestamp;
        /// <summary>
        /// Screen size is the display area that scaleGaze maps gaze points out of.
        /// </summary>
        private int screenWidth;
        private int screenHeight;
        /// <summary>
        /// Source size of the current video, set when the player reports the media open; it stays 0
        /// until the first video has opened.
        /// </summary>
        private int videoWidth;
        private int videoHeight;
        private string localPath;
        private string taskName;
        /// <summary>
        /// Per-stimulus output paths, rebuilt in playVideos from the element's output attribute and
        /// read by PlayStateChange when recording starts.
        /// </summary>
        private string recVideoFilePath;
        private string repackVideoInfoPath;
        private string recAudioFilePath;
        /// <summary>
        /// Output attribute of the current videoscreen element; used in every per-stimulus file
        /// name and in the sequence log lines.
        /// </summary>
        private string stimuli_output;
        private WebCamReader webCamReader;
        private AudioRecorder audioRec;
        private List<XmlElement> imageElementList;
        private Thread videoThread;
        private Thread algoThread;
        /// <summary>
        /// While true, analyzeOnline keeps looping; VideoMediaDialog_Shown sets it and the finally
        /// blocks of both worker threads clear it.
        /// </summary>
        private bool analysisStarted;
        private string errMessage;
        private string warnMessage;
        /// <summary>
        /// Output names of stimuli that finished while analysis was still running, in playback
        /// order.
        /// </summary>
        private List<string> imageNames;
        /// <summary>
        /// Index in the element list where playback begins; activeImageIndex starts equal to it and
        /// moves past each stimulus completed with analysis running.
        /// </summary>
        private int imageStartIndex;
        private int activeImageIndex;
        private string csvFilePrefix;
        private string csvFilePath;
        private string csvCorrectedFilePath;
        private string csvEmotionFilePath;
        private string csvClickFilePath;
        private string csvFaceLandmarksFilePath;
        /// <summary>
        /// True only while playVideos is waiting for the current video to end, so gaze and emotion
        /// rows are written only during playback.
        /// </summary>
        private bool writeEyegazeToXml;
        /// <summary>
        /// Raw gaze points keyed by player position in seconds; a position already present is not
        /// added again.
        /// </summary>
        private Dictionary<double, Point> eyeGazes;
        /// <summary>
        /// Monitor object on which playVideos waits and PlayStateChange pulses when a video stops.
        /// </summary>
        private object sleeper;
        /// <summary>
        /// 1 in debug mode, else 0; passed to TesterAlgo and gates the started and finished lines
        /// in the sequence log.
        /// </summary>
        private int log_errors;
        /// <summary>
        /// Quality statistics gathered over every analyzed frame of the whole dialog, not reset
        /// between stimuli; logVideoTask turns each sum and count into a mean.
        /// </summary>
        public DateTime start_time;
        public double image_quality_min;
        public double image_quality_sum;
        public int image_quality_count;
        public double head_movement_max;
        public double head_movement_sum;
        public int head_movement_count;
        public double head_size_ratio_max;
        public double head_size_ratio_sum;
        public int head_size_ratio_count;
        /// <summary>
        /// Feature switches kept as 0 or 1 ints because _eyeGaze and _emotionDetection are passed
        /// as ints to TesterAlgo.analyzeImageEmo.
        /// </summary>
        public int _recordVideo;
        public int _recordAudio;
        public int _eyeGaze;
        public int _emotionDetection;
        public int _faceLandmarks;
        public bool showCursor;
        /// <summary>
        /// Set in playVideos' finally block once playback has ended for any reason.
        /// </summary>
        private bool videosEnded;
        private bool isNewStimuli;
        /// <summary>
        /// When eye gaze is on, two entries per stimulus are appended, the raw CSV path then the
        /// corrected one; OpenStateChange fills in the video size on the last two.
        /// </summary>
        private List<InfoMediaDialog.StimuliInfo> stimuliInfo;
        /// <summary>
        /// Registered application-wide in the constructor and removed in FormClosing; playVideos
        /// gives it the player and the click CSV path for each stimulus.
        /// </summary>
        private IgnoreMouseClickMessageFilter _ignoreMouseClickMessageFilter;

        /// <summary>
        /// Disables the close button of the form
        /// </summary>
        protected override CreateParams CreateParams
        {
            // Starts from the base parameters so every other style is kept and only the no-close
            // class bit is added.
            get
            {
                CreateParams myCp = base.CreateParams;
                myCp.ClassStyle = myCp.ClassStyle | CP_NOCLOSE_BUTTON;
                return myCp;
            }
        }

        /// <summary>
        /// Read-only locked view; the writes to videoPaused happen directly inside lock(this)
        /// blocks.
        /// </summary>
        private bool videoPausedSync
        {
            get
            {
                lock (this)
                {
                    return videoPaused;
                }
            }
        }

        /// <summary>
        /// Locked wrapper because the UI thread writes the timestamp in PlayStateChange and the
        /// playVideos thread reads it to compute the duration.
        /// </summary>
        private double videoStartTimestampSync
        {
            get
            {
                lock (this)
                {
                    return videoStartTimestamp;
                }
            }
            set
            {
                lock (this)
                {
                    videoStartTimestamp = value;
                }
            }
        }

        private double videoStopTimestampSync
        {
            get
            {
                lock (this)
                {
                    return videoStopTimestamp;
                }
            }
            set
            {
                lock (this)
                {
                    videoStopTimestamp = value;
                }
            }
        }

        /// <summary>
        /// Both worker threads and the UI thread read the webcam reader through this locked getter.
        /// </summary>
        private WebCamReader webCamReaderSync
        {
            get
            {
                lock (this)
                {
                    return webCamReader;
                }
            }
        }

        private AudioRecorder audioRecSync
        {
            get
            {
                lock (this)
                {
                    return audioRec;
                }
            }
        }

        /// <summary>
        /// Locked because the UI thread sets it before the workers start and both worker threads
        /// read and clear it.
        /// </summary>
        private bool analysisStartedSync
        {
            get
            {
                lock (this)
                {
                    return analysisStarted;
                }
            }
            set
            {
                lock (this)
                {
                    analysisStarted = value;
                }
            }
        }

        /// <summary>
        /// Both worker threads append newline-prefixed messages to it; the getter and setter each
        /// take the lock separately.
        /// </summary>
        public string errorMessage
        {
            get
            {
                lock (this)
                {
                    return errMessage;
                }
            }
            set
            {
                lock (this)
                {
                    errMessage = value;
                }
            }
        }

        /// <summary>
        /// Collects messages of TesterAlgoException raised by analyzeOnline, newline-prefixed like
        /// errorMessage.
        /// </summary>
        public string warningMessage
        {
            get
            {
                lock (this)
                {
                    return warnMessage;
                }
            }
            set
            {
                lock (this)
                {
                    warnMessage = value;
                }
            }
        }

        public List<string> ImageNames
        {
            get
            {
                return imageNames;
            }
        }

        public int ActiveImageIndex
        {
            get
            {
                return activeImageIndex;
            }
        }

        /// <summary>
        /// Locked flag written by playVideos around each wait and read by analyzeOnline for every
        /// analyzed frame.
        /// </summary>
        private bool writeEyegazeToXmlSync
        {
            get
            {
                lock (this)
                {
                    return writeEyegazeToXml;
                }
            }
            set
            {
                lock (this)
                {
                    writeEyegazeToXml = value;
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary without locking, while analyzeOnline adds to it inside
        /// lock(this).
        /// </summary>
        public Dictionary<double, Point> EyeGazes
        {
            get
            {
                return eyeGazes;
            }
        }

        public List<InfoMediaDialog.StimuliInfo> StimuliInfo
        {
            get
            {
                lock (this)
                {
                    return stimuliInfo;
                }
            }
            set
            {
                lock (this)
                {
                    stimuliInfo = value;
                }
            }
        }

        /// <summary>
        /// Form is created synchronously in main thread
        /// </summary>
        /// <param name="imageElements">List of video task XML elements</param>
        /// <param name="path">Absolute task root directory path</param>
        /// <param name="resultsPath">Absolute results directory path</param>
        /// <param name="startIndex">Video taks XML element list start index</param>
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
        public VideoMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, int startIndex,
               string outputName, WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze,
               bool emotionDetection, bool faceLandmarks, int _screenWidth, int _screenHeight, bool _showCursor)
        {
            // Must run first so that axWindowsMediaPlayer1 exists before enableContextMenu is set
            // below.
            InitializeComponent();

            sleeper = new Object();
            // Taken here because the form is built on the UI thread; the background threads
            // started in Shown have no context of their own to marshal calls back with.
            synchronizationContext = SynchronizationContext.Current;

            videoPaused = false;
            videoStartTimestamp = 0;
            videoStopTimestamp = 0;
            screenWidth = _screenWidth;
            screenHeight = _screenHeight;
            showCursor = _showCursor;
            videoWidth = 0;
            videoHeight = 0;
            localPath = path;
            imageElementList = imageElements;
            webCamReader = camReader;
            // Kept from the constructor argument; the per-stimulus names used for files come from
            // each element's output attribute instead.
            taskName = outputName; // Default video output name
            _recordVideo = 0;
            _recordAudio = 0;
            _eyeGaze = 0;
            _emotionDetection = 0;
            _faceLandmarks = 0;
            // Each true flag becomes 1; every later check compares against 1.
            if (recordVideo)
            {
                _recordVideo = 1;
            }
            if (recordAudio)
            {
                _recordAudio = 1;
            }
            if (eyeGaze)
            {
                _eyeGaze = 1;
            }
            if (emotionDetection)
            {
                _emotionDetection = 1;
            }
            if (faceLandmarks)
            {
                _faceLandmarks = 1;
            }
            // Every result file is built from this prefix; with resultsPath C:\res and output ad1
            // the click file becomes C:\res\ad1_click.csv.
            csvFilePrefix = resultsPath + "\\";
            recVideoFilePath = "";
            // Emptied at the start of playVideos, then gets one line per played stimulus.
            repackVideoInfoPath = csvFilePrefix + "repackVideo.info";

            recAudioFilePath = "";
            errMessage = "";
            warnMessage = "";
            imageStartIndex = startIndex;
            activeImageIndex = startIndex;
            imageNames = new List<string>();
            writeEyegazeToXml = false;
            eyeGazes = new Dictionary<double, Point>();
            videosEnded = false;

            log_errors = PromoTester.Properties.Settings.Default.debug_mode ? 1 : 0;

            // Starts high so that the first analyzed frame's quality below 1000 replaces it as the
            // minimum.
            image_quality_min = 1000;
            image_quality_sum = 0;
            image_quality_count = 0;

            head_movement_max = 0;
            head_movement_sum = 0;
            head_movement_count = 0;

            head_size_ratio_max = 0;
            head_size_ratio_sum = 0;
            head_size_ratio_count = 0;

            analysisStarted = false;
            isNewStimuli = true;

            stimuliInfo = new List<InfoMediaDialog.StimuliInfo>();

            start_time = DateTime.Now;

            // One recorder for the whole dialog; PlayStateChange starts and stops it once per
            // stimulus when audio recording is on.
            audioRec = new AudioRecorder();

            // The player's context menu is enabled only when the cursor is meant to be visible.
            if (showCursor)
            {
                axWindowsMediaPlayer1.enableContextMenu = true;
            }
            _ignoreMouseClickMessageFilter = new IgnoreMouseClickMessageFilter();
            // The filter sees messages for the whole application until FormClosing removes it.
            Application.AddMessageFilter(_ignoreMouseClickMessageFilter);
        }

        /// <summary>
        /// Maps gaze coordinates to displayed image
        /// </summary>
        /// <param name="inPoint">Point with original gaze coordinates</param>
        /// <param name="imageW">Original image width</param>
        /// <param name="imageH">Original image height</param>
        /// <param name="picBoxW">Displayed image width</param>
        /// <param name="picBoxH">Displayed image height</param>
        /// <returns>Gaze coordinates mapped to displayed image</returns>
        internal static Point scaleGaze(Point inPoint, int imageW, int imageH, int picBoxW, int picBoxH)
        {
            // Gaze arrives in screen coordinates, with the video letterboxed to fit the screen,
            // and is mapped back to video pixels. For a 1280x720 video on a 1920x1200 screen,
            // heightRatio is 1.667 and widthRatio is 1.5. The video fills the width with 60-pixel
            // bars top and bottom, so (960, 660) maps to (640, 400).
            Point ret_point = Point.Empty;

            // Each ratio is the scale that would make the video fill the screen on that axis; the
            // smaller one is the scale actually used, and the other axis gets the bars.
            double heightRatio = (double)picBoxH / imageH;
            double widthRatio = (double)picBoxW / imageW;

            // Both bar sizes are computed, but only the one for the axis with bars is used below.
            int space_height = (int)((picBoxH - imageH * (widthRatio)) / 2);
            int space_width = (int)((picBoxW - imageW * (heightRatio)) / 2);

            // Width-limited fit: only Y is shifted by the bars. Height-limited fit goes to the
            // else branch: a 640x480 video on 1920x1080 gives heightRatio 2.25 and widthRatio 3,
            // bars of 240 pixels left and right, so (1200, 540) maps to (426, 240).
            if (widthRatio < heightRatio)
            {
                ret_point.X = (int)(inPoint.X / (widthRatio));
                ret_point.Y = (int)((inPoint.Y - space_height) / (widthRatio));
            }
            else
            {
                ret_point.X = (int)((inPoint.X - space_width) / (heightRatio));
                ret_point.Y = (int)(inPoint.Y / (heightRatio));
            }
            return ret_point;
        }

        /// <summary>
        /// Converts XmlNode childrens to XmlElements
        /// </summary>
        /// <param name="root">XmlNode</param>
        /// <returns>List of XmlElement from XmlNode childrens</returns>
        internal static List<XmlElement> readXmlElements(XmlNode root)
        {
            // Only element children are kept, so text, comment and whitespace nodes are skipped; a
            // node without children yields an empty list.
            List<XmlElement> xes = new List<XmlElement>();

            if (root.HasChildNodes)
            {
                for (int i = 0; i < root.ChildNodes.Count; ++i)
                {
                    XmlNode el = root.ChildNodes[i];
                    if (el.NodeType == XmlNodeType.Element)
                        xes.Add(el as XmlElement);
                }
            }
            return xes;
        }

        /// <summary>
        /// Closes form
        /// </summary>
        /// <param name="state">Delegate callback state</param>
        private void CloseForm(object state)
        {
            // Reached through synchronizationContext.Send from analyzeOnline's finally block, so
            // Close runs on the UI thread while the worker waits.
            lock (this)
            {
                Close();
            }
        }

        /// <summary>
        /// Gets local video absolute path and other attributes from XmlElement
        /// </summary>
        /// <param name="videotaskImageElement">Input XmlElement</param>
        /// <param name="output">Output name</param>
        /// <param name="stimuli_id">Stimuli ID</param>
        /// <returns>Local video absolute path</returns>
        private string processVideoscreenElement(XmlElement videotaskImageElement, out string output, out int stimuli_id)
        {
            string videoURL, videoPath;

            // The trimmed name must match videoscreen exactly, case included; any other element
            // throws an XmlException.
            if (videotaskImageElement.Name.Trim().CompareTo("videoscreen") == 0)
            {
                try
                {
                    // GetAttribute returns an empty string for a missing attribute, so a missing
                    // id fails in Int32.Parse and is rethrown as an XmlException. With localPath
                    // C:\task and src videos/ad1.mp4 the result is C:\task\videos\ad1.mp4.
                    videoURL = videotaskImageElement.GetAttribute("src"); // URL path to video
                    string localVideoPath = localPath + "\\" + videoURL;
                    output = videotaskImageElement.GetAttribute("output"); // video name prefix in results'
                    stimuli_id = Int32.Parse(videotaskImageElement.GetAttribute("id")); // checking ID for identical stimuli
                    videoPath = localVideoPath.Replace('/', '\\');
                }
                catch (Exception ex)
                {
                    // Any failure inside the try is rethrown as an XmlException carrying the
                    // original message plus the resource text.
                    throw new XmlException(ex.Message + " " + Properties.Resources.xmlException_video_attr);
                }
            }
            else
            {
                throw new XmlException(Properties.Resources.xmlException_video_elem);
            }

            return videoPath;
        }

        /// <summary>
        /// Plays videotasks; each video is started 50 ms after its URL has been set
        /// </summary>
        /// <param name="xmlList">System.Object passed as argument expected to be System.Collections.Generic.List<XmlElement> of videotask Xml elements</param>
        private void playVideos(object xmlList)
        {
            // The thread parameter must be a List<XmlElement>; imageElementList is passed in
            // VideoMediaDialog_Shown.
            List<XmlElement> xmlElements = (List<XmlElement>)xmlList;
            string vid_url = "";
            stimuli_output = "";
            int stimuli_id = -1;

            bool playNextStimuli = true;
            // Attempt limit read once; it decides whether non-analysis runs keep going and whether
            // over-limit stimuli are turned into dummies.
            int _basicUserMaxAttemptCount = PromoTester.Properties.Settings.Default.basic_user_max_attempt_count;
            try
            {
                int curImageIndex = imageStartIndex;
                // Creates or empties the repack info file before any duration lines are appended
                // to it.
                System.IO.File.WriteAllText(repackVideoInfoPath, "");

                // Stops when the camera fails, when the list is used up, or when a run without
                // analysis sets playNextStimuli to false.
                while (webCamReaderSync.CamOk && curImageIndex < xmlElements.Count && playNextStimuli)
                {
                    vid_url = processVideoscreenElement(xmlElements[curImageIndex], out stimuli_output, out stimuli_id);

                    // Paths are swapped under the same lock that analyzeOnline holds while writing
                    // rows, so a frame never writes with half-updated paths.
                    lock (this)
                    {
                        csvClickFilePath = csvFilePrefix + stimuli_output + "_click.csv";
                        // The click file is created empty before the filter is given its path.
                        System.IO.File.WriteAllText(csvClickFilePath, "");
                        _ignoreMouseClickMessageFilter.SetValues(ref axWindowsMediaPlayer1, csvClickFilePath);
                        recVideoFilePath = csvFilePrefix + stimuli_output + "_out.avi";
                        recAudioFilePath = csvFilePrefix + stimuli_output + "_audio.wav";
                        // The raw and corrected entries are added in that order; OpenStateChange
                        // relies on them being the last two items when it stores the video size.
                        if (_eyeGaze == 1)
                        {
                            csvFilePath = csvFilePrefix + stimuli_output + ".csv";
                            csvCorrectedFilePath = csvFilePrefix + stimuli_output + "_corrected.csv";
                            System.IO.File.WriteAllText(csvFilePath, "");
                            System.IO.File.WriteAllText(csvCorrectedFilePath, "");
                            InfoMediaDialog.StimuliInfo t = new InfoMediaDialog.StimuliInfo();
                            t.csvOutput = csvFilePath;
                            stimuliInfo.Add(t);
                            t.csvOutput = csvCorrectedFilePath;
                            stimuliInfo.Add(t);
                        }
                        if (_emotionDetection == 1)
                        {
                            csvEmotionFilePath = csvFilePrefix + stimuli_output + "_emotions.csv";
                            System.IO.File.WriteAllText(csvEmotionFilePath, "");
                        }
                        if (_faceLandmarks == 1)
                        {
                            csvFaceLandmarksFilePath = csvFilePrefix + stimuli_output + "_faceLandmarks.csv";
                            System.IO.File.WriteAllText(csvFaceLandmarksFilePath, "");
                        }
                        // Setting the URL opens the media, which raises OpenStateChange and
                        // records the video size.
                        axWindowsMediaPlayer1.URL = vid_url;
                    }

                    // Gives the player 50 ms after the URL change before play is called.
                    Thread.Sleep(50);
                    lock (this)
                    {
                        // Cleared so that the Playing event for this video takes the first-start
                        // branch and begins recording.
                        videoPaused = false;
                        axWindowsMediaPlayer1.Ctlcontrols.play();
                    }
                    //Monitor.Wait blocks until video playback ends and _WMPOCXEvents_PlayStateChangeEvent calls Monitor.Pulse
                    writeEyegazeToXmlSync = true;
                    // Monitor.Wait releases sleeper and blocks this thread until PlayStateChange
                    // pulses it when the player reports Stopped.
                    lock (sleeper)
                    {
                        Monitor.Wait(sleeper);
                    }
                    // Closes the gaze writing window before the next stimulus updates the file
                    // paths.
                    writeEyegazeToXmlSync = false;
                    // The difference is truncated to an int; a difference of 30.9 is written as
                    // 30.
                    int duration = (int)(videoStopTimestampSync - videoStartTimestampSync);
                    // Line format is output;codec;duration, for example ad1;<codec>;30.
                    System.IO.File.AppendAllText(repackVideoInfoPath,
                    stimuli_output + ";" + PromoTester.Properties.Settings.Default.rec_video_fourcc_codec + ";" + duration.ToString() + System.Environment.NewLine);

                    
                    ((InfoMediaDialog)Owner).addStimuliId(stimuli_id);
                    // For a basic user at or over the attempt limit, a stimulus with positive id
                    // becomes a dummy and its result CSVs are deleted; the first failing delete
                    // ends the sequence and the empty catch swallows the exception.
                    if (stimuli_id > 0 && ((InfoMediaDialog)Owner).TesterType == TesterType.basic_user
                        && ((InfoMediaDialog)Owner).BasicUserAttemptCount >= _basicUserMaxAttemptCount)
                    {
                        ((InfoMediaDialog)Owner).UniversalTestRdr.SetDummyStimuli(stimuli_id);
                        try
                        {
                            lock (this)
                            {
                                System.IO.File.Delete(csvFilePath);
                                System.IO.File.Delete(csvCorrectedFilePath);
                                System.IO.File.Delete(csvClickFilePath);
                                System.IO.File.Delete(csvEmotionFilePath);
                                System.IO.File.Delete(csvFaceLandmarksFilePath);
                            }
                        }
                        catch { }
                    }


                    // Analysis still running means this stimulus counts as completed: its name is
                    // kept, the active index moves on and the name is added to the sequence file.
                    if (analysisStartedSync)
                    {
                        imageNames.Add(stimuli_output);
                        activeImageIndex++;
                        playNextStimuli = true;
                        lock (this)
                        {
                            System.IO.File.AppendAllText(((InfoMediaDialog)Owner).SequenceFilePath, "/" + stimuli_output + System.Environment.NewLine);
                        }
                    } 
                    else
                    {
                        // With analysis stopped, playback continues only if the attempt count has
                        // already reached the limit; below the limit the loop ends after this
                        // stimulus.
                        if (((InfoMediaDialog)Owner).BasicUserAttemptCount < _basicUserMaxAttemptCount)
                        {
                            playNextStimuli = false;
                        }
                        else
                        {
                            playNextStimuli = true;
                        }
                    }
                    ++curImageIndex;
                    if (curImageIndex < xmlElements.Count)
                    {
                        isNewStimuli = true;
                    }


                    // Logged under the lock that also guards the started line written from
                    // PlayStateChange on the UI thread.
                    lock (this)
                    {
                        if (log_errors == 1)
                        {
                            System.IO.File.AppendAllText(((InfoMediaDialog)Owner).SequenceLogFilePath, Form1.getUnixTimestamp().ToString() + ";Stimulus " + stimuli_output + " finished" + System.Environment.NewLine);
                        }
                    }
                }
                // A loop that ended because the camera failed adds the disconnection message to
                // errorMessage.
                if (!webCamReaderSync.CamOk)
                {
                    errorMessage += System.Environment.NewLine + Properties.Resources.cameraDisconnectedError;
                }
            }
            catch (Exception ex)
            {
                // On any failure, recordings that may still be running are stopped; errors while
                // stopping are swallowed so the original message is still recorded.
                try
                {
                    if (_recordVideo == 1)
                    {
                        webCamReaderSync.stopRec();
                    }
                    if (_recordAudio == 1)
                    {
                        audioRec.stopAudioRecording();
                    }
                }
                catch { }
                errorMessage += System.Environment.NewLine + ex.Message;
            }
            finally
            {
                // Clearing the flag ends analyzeOnline's loop, whose finally block then closes the
                // form.
                videosEnded = true;
                analysisStartedSync = false;
            }
        }

        /// <summary>
        /// Gets images from web cam and writes eyegaze and emotions to csv files
        /// </summary>
        private void analyzeOnline()
        {
            // Declared outside the delegate so the currentPosition read on the UI thread can
            // assign it.
            double timestamp;
            try
            {
                timestamp = 0;
                int res = 0;
                // Counts webcam frames read by this loop; a frame with no image is taken back off
                // before the exception.
                int frame_rate = 0;
                // analysisStartedSync is set before the video thread starts (VideoMediaDialog_Shown):
                // a video thread that ends first clears it, and this loop then ends at once.
                int temp_average_x = -1;
                // -1 start values; analyzeImageEmo updates these by reference on each call.
                int temp_average_y = -1;
                int corrected_average_x = -1;
                int corrected_average_y = -1;

                double eye_comp, focus, interest, valence, joy, anger, sorrow;
                eye_comp = focus = interest = valence = joy = anger = sorrow = 0;

                double image_quality, scale_ratio, head_size_ratio;
                image_quality = scale_ratio = head_size_ratio = 0;

                // Handle of the latest webcam frame; checked against zero before analysis.
                IntPtr hbmpCur = IntPtr.Zero;
                while (analysisStartedSync)
                {
                    // A frame is read every pass, even while analysis is skipped below.
                    webCamReaderSync.nextImage();
                    frame_rate++;

                    // Frames are analyzed only while the video thread is alive and the attempt
                    // count is below the limit; otherwise the loop idles in 10 ms steps until the
                    // flag is cleared.
                    if (videoThread.IsAlive
                        && (((InfoMediaDialog)Owner).BasicUserAttemptCount < PromoTester.Properties.Settings.Default.basic_user_max_attempt_count))
                    {
                        if (_eyeGaze == 1 || _emotionDetection == 1 || _faceLandmarks == 1)
                        {
                            hbmpCur = webCamReaderSync.CurrentImagePtr;
                            // A zero handle is treated as a camera failure: the current CSVs are
                            // deleted and a general exception ends analysis as an error.
                            if (hbmpCur != IntPtr.Zero)
                            {
                                // The third flag is passed as 0; results come back through the ref
                                // arguments and res, where 0 means success.
                                res = TesterAlgo.analyzeImageEmo(hbmpCur, _eyeGaze, _emotionDetection,
                                    0, ref temp_average_x, ref temp_average_y, ref corrected_average_x, ref corrected_average_y, log_errors,
                                    ref image_quality, ref scale_ratio, ref head_size_ratio, ref eye_comp, ref focus, ref interest, ref valence, ref joy, ref anger, ref sorrow);

                                // Both the raw and the corrected gaze are mapped from screen
                                // coordinates into pixels of the current video before being
                                // written.
                                Point PointForCsv = scaleGaze(new Point(temp_average_x, temp_average_y), videoWidth, videoHeight, screenWidth, screenHeight);
                                Point PointCorrectedForCsv = scaleGaze(new Point(corrected_average_x, corrected_average_y), videoWidth, videoHeight, screenWidth, screenHeight);

                                // Statistics are updated for every analyzed frame, before res is
                                // checked.
                                image_quality_sum += image_quality;
                                image_quality_count++;
                                if (image_quality_min > image_quality)
                                {
                                    image_quality_min = image_quality;
                                }
                                head_movement_sum += scale_ratio;
                                head_movement_count++;
                                if (head_movement_max < scale_ratio)
                                {
                                    head_movement_max = scale_ratio;
                                }
                                // Head size is stored as its distance from 1, so ratios 0.8 and
                                // 1.25 add 0.2 and 0.25; a ratio of 0 still adds 1 to the sum but
                                // never sets the maximum.
                                head_size_ratio_sum += Math.Abs(1 - head_size_ratio);
                                head_size_ratio_count++;
                                if (head_size_ratio_max < Math.Abs(1 - head_size_ratio) && (head_size_ratio != 0))
                                {
                                    head_size_ratio_max = Math.Abs(1 - head_size_ratio);
                                }

                                if (res == 0)
                                {
                                    // Rows are written only while playVideos waits on the current
                                    // video.
                                    if (writeEyegazeToXmlSync)
                                    {
                                        // After a 5 ms pause, Send runs the position read on the
                                        // UI thread and blocks this thread until the value is
                                        // back.
                                        Thread.Sleep(5);
                                        synchronizationContext.Send(new SendOrPostCallback(delegate (object state)
                                        {
                                            timestamp = axWindowsMediaPlayer1.Ctlcontrols.currentPosition;
                                        }), null);
                                        // A zero position or one already recorded is skipped, so
                                        // frames taken before the player moves on write nothing.
                                        if (timestamp != 0 && !eyeGazes.ContainsKey(timestamp))
                                        {
                                            lock (this)
                                            {
                                                eyeGazes.Add(timestamp, new Point(temp_average_x, temp_average_y));
                                                if (_eyeGaze == 1)
                                                {
                                                    // Row format is milliseconds;x;y, with the position
                                                    // in seconds truncated, so 12.3456 s becomes
                                                    // 12345;640;400.
                                                    System.IO.File.AppendAllText(csvFilePath, ((int)(timestamp * 1000)).ToString() + ";" + PointForCsv.X.ToString() + ";" + PointForCsv.Y.ToString() + System.Environment.NewLine);
                                                    System.IO.File.AppendAllText(csvCorrectedFilePath, ((int)(timestamp * 1000)).ToString() + ";" + PointCorrectedForCsv.X.ToString() + ";" + PointCorrectedForCsv.Y.ToString() + System.Environment.NewLine);
                                                }
                                                if (_emotionDetection == 1)
                                                {
                                                    // Seven emotion values, each with three decimals and
                                                    // a trailing semicolon after the last one.
                                                    System.IO.File.AppendAllText(csvEmotionFilePath, ((int)(timestamp * 1000)).ToString() + ";" +
                                                        eye_comp.ToString("0.000") + ";" + focus.ToString("0.000") + ";" + interest.ToString("0.000") + ";" + valence.ToString("0.000") + ";" + joy.ToString("0.000") + ";" + anger.ToString("0.000") + ";" + sorrow.ToString("0.000") + ";" + System.Environment.NewLine);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Nonzero res from the analysis: the current CSVs are deleted
                                    // and a TesterAlgoException is raised, which is recorded as a
                                    // warning rather than an error.
                                    try
                                    {
                                        lock (this)
                                        {
                                            System.IO.File.Delete(csvFilePath);
                                            System.IO.File.Delete(csvCorrectedFilePath);
                                            System.IO.File.Delete(csvClickFilePath);
                                            System.IO.File.Delete(csvEmotionFilePath);
                                            System.IO.File.Delete(csvFaceLandmarksFilePath);
                                        }
                                    }
                                    catch { }
                                    throw new TesterAlgoException(res);
                                }
                            }
                            else
                            {
                                try
                                {
                                    lock (this)
                                    {
                                        System.IO.File.Delete(csvFilePath);
                                        System.IO.File.Delete(csvCorrectedFilePath);
                                        System.IO.File.Delete(csvClickFilePath);
                                        System.IO.File.Delete(csvEmotionFilePath);
                                        System.IO.File.Delete(csvFaceLandmarksFilePath);
                                    }
                                }
                                catch { }
                                frame_rate--;
                                throw new Exception(Properties.Resources.webCamException);
                            }
                        }
                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }
            }
            catch (TesterAlgoException e)
            {
                // Algorithm failures go to warningMessage; any other exception goes to
                // errorMessage.
                warningMessage += System.Environment.NewLine + e.Message;
            }
            catch (Exception e)
            {
                errorMessage += System.Environment.NewLine + e.Message;
            }
            finally
            {
                // Clears the flag for the other thread, waits 10 ms, then closes the form on the
                // UI thread; Send blocks until Close returns.
                analysisStartedSync = false;
                Thread.Sleep(10);
                synchronizationContext.Send(new SendOrPostCallback(CloseForm), null);
            }
        }

        /// <summary>
        /// Runs on the UI thread once the form is visible; starts playback and analysis as two
        /// background threads that do not keep the process alive.
        /// </summary>
        private void VideoMediaDialog_Shown(object sender, EventArgs e)
        {
            string prefLanguage = ((InfoMediaDialog)Owner).UniversalTestRdr.GetLanguage();
            videoThread = new Thread(new ParameterizedThreadStart(playVideos));
            videoThread.IsBackground = true;
            // A language other than default sets both cultures, so resource messages built on the
            // worker threads use that language.
            if (prefLanguage.CompareTo("default") != 0)
            {
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(prefLanguage);
                videoThread.CurrentCulture = ci;
                videoThread.CurrentUICulture = ci;
            }
            // Set before either thread starts; playVideos' finally clears it, which also stops the
            // analysis loop.
            analysisStartedSync = true;
            videoThread.Start(imageElementList);
            // Starts the analysis thread 50 ms after playback so the first URL is already set.
            Thread.Sleep(50);

            algoThread = new Thread(new ThreadStart(analyzeOnline));
            algoThread.IsBackground = true;
            if (prefLanguage.CompareTo("default") != 0)
            {
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(prefLanguage);
                algoThread.CurrentCulture = ci;
                algoThread.CurrentUICulture = ci;
            }
            algoThread.Start();
        }

        /// <summary>
        /// Stops a video that is still playing when the form closes; any exception from the player
        /// is swallowed so the filter below is always removed.
        /// </summary>
        private void VideoMediaDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                lock (this)
                {
                    if ((axWindowsMediaPlayer1 != null) && (axWindowsMediaPlayer1.playState == WMPLib.WMPPlayState.wmppsPlaying))
                    {
                        lock (this)
                        {
                            {
                                axWindowsMediaPlayer1.Ctlcontrols.stop();
                            }
                        }
                    }
                }
            }
            catch { }
            Application.RemoveMessageFilter(_ignoreMouseClickMessageFilter);
        }

        /// <summary>
        /// Raised on the UI thread for each player state change; only Stopped, Playing and Paused
        /// are handled.
        /// </summary>
        private void axWindowsMediaPlayer1_PlayStateChange(object sender, AxWMPLib._WMPOCXEvents_PlayStateChangeEvent e)
        {
            // End of a video: stamp the stop time, stop recordings that are on, then wake
            // playVideos.
            if (axWindowsMediaPlayer1.playState == WMPLib.WMPPlayState.wmppsStopped)
            {
                this.videoStopTimestampSync = Form1.getUnixTimestamp();

                if (_recordVideo == 1)
                {
                    webCamReaderSync.stopRec();
                }
                if (_recordAudio == 1)
                {
                    audioRecSync.stopAudioRecording();
                }
                // Pulse must be called while holding sleeper; it releases the Monitor.Wait in
                // playVideos.
                lock (sleeper)
                {
                    //Monitor.Pulse unblocks Monitor.Wait in playVideoes thread
                    Monitor.Pulse(sleeper);
                }
            }
            else if (axWindowsMediaPlayer1.playState == WMPLib.WMPPlayState.wmppsPlaying)
            {
                // First Playing event of a video: switch to full screen, stamp the start time and
                // begin recording into the current stimulus paths.
                if (!videoPausedSync)
                {
                    lock (this)
                    {
                        axWindowsMediaPlayer1.fullScreen = true;
                    }
                    this.videoStartTimestampSync = Form1.getUnixTimestamp();
                    if (_recordVideo == 1)
                    {
                        webCamReaderSync.startRec(recVideoFilePath);
                    }
                    if (_recordAudio == 1)
                    {
                        audioRecSync.startAudioRecording(recAudioFilePath);
                    }
                    lock (this)
                    {
                        if (log_errors == 1)
                        {
                            System.IO.File.AppendAllText(((InfoMediaDialog)Owner).SequenceLogFilePath, Form1.getUnixTimestamp().ToString() + ";Stimulus " + stimuli_output + " started" + System.Environment.NewLine);
                        }
                    }
                }
            }
            else if (axWindowsMediaPlayer1.playState == WMPLib.WMPPlayState.wmppsPaused)
            {
                // A pause is undone right away; videoPaused stays true so the following Playing
                // event does not restart recording or reset the start time.
                lock (this)
                {
                    videoPaused = true;
                    axWindowsMediaPlayer1.Ctlcontrols.play();
                }
            }
        }


        /// <summary>
        /// Appends a summary block for one video task to filePath; each mean is sum over count, or
        /// 0 when the count is 0, so sum 45 over 60 frames gives 0.75.
        /// </summary>
        public void logVideoTask(string filePath, string videoTaskName, DateTime _start_time, double _image_quality_min, double _image_quality_sum, int _image_quality_count,
            double _head_movement_max, double _head_movement_sum, int _head_movement_count, double _head_size_ratio_max, double _head_size_ratio_sum, int _head_size_ratio_count, string _error)
        {
            double _image_quality_avg;
            if (_image_quality_count > 0)
            {
                _image_quality_avg = _image_quality_sum / _image_quality_count;
            }
            else
            {
                _image_quality_avg = 0;
            }

            double _head_movement_avg;
            if (_head_movement_count > 0)
            {
                _head_movement_avg = _head_movement_sum / _head_movement_count;
            }
            else
            {
                _head_movement_avg = 0;
            }

            double _head_size_ratio_avg;
            if (_head_size_ratio_count > 0)
            {
                _head_size_ratio_avg = _head_size_ratio_sum / _head_size_ratio_count;
            }
            else
            {
                _head_size_ratio_avg = 0;
            }

            // The end time is taken at the moment of writing, and the start time comes from the
            // given DateTime.
            System.IO.File.AppendAllText(filePath, System.Environment.NewLine + "VIDEOTASK: " + videoTaskName + System.Environment.NewLine +
                "Start time: " + Form1.getUnixTimestamp(_start_time).ToString() + System.Environment.NewLine +
                "End time: " + Form1.getUnixTimestamp().ToString() + System.Environment.NewLine +
                "Image quality minimum value: " + _image_quality_min.ToString() + System.Environment.NewLine +
                "Image quality mean value: " + _image_quality_avg.ToString() + System.Environment.NewLine +
                "Head movement maximum value: " + _head_movement_max.ToString() + System.Environment.NewLine +
                "Head movement mean value: " + _head_movement_avg.ToString() + System.Environment.NewLine +
                "Head size ratio maximum value: " + _head_size_ratio_max.ToString() + System.Environment.NewLine +
                "Head size ratio mean value: " + _head_size_ratio_avg.ToString() + System.Environment.NewLine +
                "Error: " + _error + System.Environment.NewLine
            );

        }

        private void axWindowsMediaPlayer1_ClickEvent(object sender, AxWMPLib._WMPOCXEvents_ClickEvent e)
        {

        }

        /// <summary>
        /// Runs when a newly set URL finishes opening; records the source size used by scaleGaze
        /// and by the stimulus info.
        /// </summary>
        private void axWindowsMediaPlayer1_OpenStateChange(object sender, AxWMPLib._WMPOCXEvents_OpenStateChangeEvent e)
        {
            if (axWindowsMediaPlayer1.openState == WMPLib.WMPOpenState.wmposMediaOpen)
            {
                lock (this)
                {
                    videoWidth = axWindowsMediaPlayer1.currentMedia.imageSourceWidth;
                    videoHeight = axWindowsMediaPlayer1.currentMedia.imageSourceHeight;
                }

                // With at least two entries, the last two are taken to be the raw and corrected
                // CSVs of the current stimulus and are replaced by copies that carry the video
                // size.
                if (stimuliInfo.Count > 1)
                {
                    InfoMediaDialog.StimuliInfo info;

                    info = new InfoMediaDialog.StimuliInfo();
                    // Count-2 is the raw CSV entry and Count-1 the corrected one, matching the
                    // order in which playVideos adds them.
                    int index = stimuliInfo.Count - 2;
                    info.csvOutput = stimuliInfo.ElementAt(index).csvOutput;
                    info.width = videoWidth;
                    info.height = videoHeight;
                    stimuliInfo.RemoveAt(index);
                    stimuliInfo.Insert(index, info);
                    index = stimuliInfo.Count - 1;
                    // The same info value is reused for the second entry, with only csvOutput
                    // swapped to the corrected path before it is inserted.
                    info.csvOutput = stimuliInfo.ElementAt(index).csvOutput;
                    stimuliInfo.RemoveAt(index);
                    stimuliInfo.Insert(index, info);
                }
            }
        }
    }
}
