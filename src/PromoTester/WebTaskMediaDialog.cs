/*
 * Runs one web task. A maximized form shows the task's page in a Chromium browser beside a help
 * panel, while a background thread feeds webcam frames to TesterAlgo and appends gaze and emotion
 * rows to CSV files. Page loads and clicks come from browser events and are timed in milliseconds
 * from the first main-frame load, the same zero the analysis thread uses. The owner must be an
 * InfoMediaDialog. Shown loads the page, waits on a progress dialog, then starts recordings, the
 * analysis thread and the optional timeout; FormClosing stops these, updates the owner and
 * disposes the browser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace PromoTester
{
    /// <summary>
    /// Web task: the task's page in the in-app browser, with the visited URLs and the result files.
    /// </summary>
    public partial class WebTaskMediaDialog : Form
    {
        /// <summary>
        /// Captured in the constructor, which runs on the UI thread, so the analysis thread can
        /// Post CloseForm back to it instead of calling Close from the worker thread.
        /// </summary>
        private SynchronizationContext synchronizationContext;
        private string url;
        private int speedsterTimeout;
        private string stimuli_output;
        private int stimuli_id;
        /// <summary>
        /// Seconds after Shown at which the timer closes the form; 0, also when the attribute is
        /// missing or not a number, means no timeout.
        /// </summary>
        private int timeout;
        private string csvFilePrefix;
        private string freeBrowsingFilePath;
        private WebCamReader webCamReader;
        private AudioRecorder audioRec;
        private Thread algoThread;
        private bool analysisStarted;
        /// <summary>
        /// Set once, by the first main-frame load; until then clicks are not logged and
        /// stimuliStartTime is not set.
        /// </summary>
        private bool pageLoaded;
        private DateTime stimuliStartTime;
        private string lastUrl;
        /// <summary>
        /// Milliseconds since the first load at which lastUrl was loaded, used to add the time
        /// spent on it when the next page loads.
        /// </summary>
        private int lastUrlTimestamp;
        /// <summary>
        /// Total milliseconds spent on each URL so far, summed over all its visits; gives a
        /// revisited URL its normalized start.
        /// </summary>
        private Dictionary<string, int> urlDurations;
        /// <summary>
        /// 1 in debug mode; passed to TesterAlgo and turns on the sequence log lines.
        /// </summary>
        private int log_errors;
        /// <summary>
        /// These flags are kept as 1 or 0 because TesterAlgo.analyzeImageEmo takes them as ints.
        /// </summary>
        public int _recordVideo;
        public int _recordAudio;
        public int _eyeGaze;
        public int _emotionDetection;
        public int _faceLandmarks;
        public bool showCursor;
        public bool isVirtualShopping;

        /// <summary>
        /// The three lists grow together, one entry per main-frame load after the first, so one
        /// index describes one visit.
        /// </summary>
        public List<int> UrlTimestamps { get; private set; }
        public List<string> Urls { get; private set; }
        public List<int> UrlNormalizedStartTimestamps { get; private set; }
        public string CsvFilePath { get; private set; }
        public string CsvCorrectedFilePath { get; private set; }
        public string CsvEmotionFilePath { get; private set; }
        public string CsvClickFilePath { get; private set; }
        public string CsvFaceLandmarksFilePath { get; private set; }

        private string errMessage = "";
        private string warnMessage = "";

        /// <summary>
        /// The analysis thread and the UI thread both append to these messages, so every read and
        /// write goes through lock(this).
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
        /// Loop flag of the analysis thread: Shown sets it before starting the thread, FormClosing
        /// clears it and then joins.
        /// </summary>
        private bool analysisStartedSync
        {
            get { lock (this) { return this.analysisStarted; } }
            set { lock (this) { this.analysisStarted = value; } }
        }

        /// <summary>
        /// Form is created synchronously in main thread and shown with ShowDialog(infoMediaDialog)
        /// </summary>
        /// <param name="webscreenElement">The web task's first webscreen XML element (id, output, timeout, helpMessage)</param>
        /// <param name="resultsPath">Absolute results directory path</param>
        /// <param name="url">URL the browser opens (the webscreen's src)</param>
        /// <param name="speedsterTimeout">Seconds within which a finished web task counts as speedster (task's speedsterTimeout)</param>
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
        public WebTaskMediaDialog(XmlElement webscreenElement, string resultsPath, string url, int speedsterTimeout,
               string outputName, WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze,
               bool emotionDetection, bool faceLandmarks, int _screenWidth, int _screenHeight, bool _showCursor)
        {
            InitializeComponent();

            this.synchronizationContext = SynchronizationContext.Current;
            this.url = url;
            this.speedsterTimeout = speedsterTimeout;
            this.webCamReader = camReader;
            this.showCursor = _showCursor;
            this._recordVideo = recordVideo ? 1 : 0;
            this._recordAudio = recordAudio ? 1 : 0;
            this._eyeGaze = eyeGaze ? 1 : 0;
            this._emotionDetection = emotionDetection ? 1 : 0;
            this._faceLandmarks = faceLandmarks ? 1 : 0;
            this.log_errors = Properties.Settings.Default.debug_mode ? 1 : 0;
            this.audioRec = new AudioRecorder();

            try
            {
                this.stimuli_output = webscreenElement.GetAttribute("output");
                // A missing or non-numeric id makes Int32.Parse throw, which is rethrown below as
                // an XmlException carrying the resource message.
                this.stimuli_id = Int32.Parse(webscreenElement.GetAttribute("id"));
                Int32.TryParse(webscreenElement.GetAttribute("timeout"), out this.timeout);
                this.helpLabel.Text = webscreenElement.GetAttribute("helpMessage");
            }
            catch (Exception ex)
            {
                throw new XmlException(ex.Message + " " + Properties.Resources.xmlException_watch_attr);
            }

            // Every result file sits in resultsPath and is named after the output attribute; e.g.
            // output "web1" gives web1.csv, web1_corrected.csv, web1_emotions.csv, web1_click.csv
            // and web1_faceLandmarks.csv.
            this.csvFilePrefix = resultsPath + "\\";
            this.CsvFilePath = this.csvFilePrefix + this.stimuli_output + ".csv";
            this.CsvCorrectedFilePath = this.csvFilePrefix + this.stimuli_output + "_corrected.csv";
            this.CsvEmotionFilePath = this.csvFilePrefix + this.stimuli_output + "_emotions.csv";
            this.CsvClickFilePath = this.csvFilePrefix + this.stimuli_output + "_click.csv";
            this.CsvFaceLandmarksFilePath = this.csvFilePrefix + this.stimuli_output + "_faceLandmarks.csv";
            // The visited URLs, "ms since the first page loaded;url", read back by the free-browsing step.
            this.freeBrowsingFilePath = this.csvFilePrefix + this.stimuli_output + ".free_browsing";

            this.UrlTimestamps = new List<int>();
            this.Urls = new List<string>();
            this.UrlNormalizedStartTimestamps = new List<int>();
            this.urlDurations = new Dictionary<string, int>();
        }

        /// <summary>
        /// Reads pageLoaded under the same lock the browser callback writes it under.
        /// </summary>
        public bool firstPageLoaded()
        {
            lock (this)
            {
                return this.pageLoaded;
            }
        }

        public bool isBrowserDisposed()
        {
            return this.chromiumWebBrowser1.IsDisposed;
        }

        /// <summary>
        /// Posted from the analysis thread; the Visible check skips Close when the form is no
        /// longer shown.
        /// </summary>
        private void CloseForm(object state)
        {
            if (this.Visible)
            {
                this.Close();
            }
        }

        /// <summary>
        /// The first page load starts the task's time; each later one is a visited URL with the
        /// time it started and the time already spent on that URL before (its normalized start)
        /// </summary>
        private void chromiumWebBrowser1_FrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            // Only main-frame loads count as a visited URL, so loads of embedded frames add no
            // entries.
            if (!e.Frame.IsMain)
            {
                return;
            }
            // The lock guards the URL state, stimuliStartTime and the result files, which the
            // click handler and the analysis thread also use.
            lock (this)
            {
                if (!this.pageLoaded)
                {
                    this.stimuliStartTime = DateTime.Now;
                    this.lastUrl = e.Url;
                    this.lastUrlTimestamp = 0;
                    this.pageLoaded = true;
                }
                else
                {
                    // Example: page A loads first (time 0); B loads at 5000 ms, so A's duration
                    // becomes 5000, B gets normalized start 0 and "5000;B" is written; A loads
                    // again at 8000 ms, so B's duration becomes 3000 and A gets normalized start
                    // 5000.
                    int timestamp = (int)DateTime.Now.Subtract(this.stimuliStartTime).TotalMilliseconds;
                    int lastUrlDuration = 0;
                    // TryGetValue leaves 0 for a URL not seen yet, so a first visit adds its full
                    // time.
                    this.urlDurations.TryGetValue(this.lastUrl, out lastUrlDuration);
                    this.urlDurations[this.lastUrl] = lastUrlDuration + timestamp - this.lastUrlTimestamp;
                    int normalizedStartTimestamp = 0;
                    this.urlDurations.TryGetValue(e.Url, out normalizedStartTimestamp);
                    this.Urls.Add(e.Url);
                    this.UrlTimestamps.Add(timestamp);
                    this.UrlNormalizedStartTimestamps.Add(normalizedStartTimestamp);
                    // Each visit is appended as soon as its page loads, so the file grows line by
                    // line during the task.
                    File.AppendAllText(this.freeBrowsingFilePath, timestamp.ToString() + ";" + e.Url + Environment.NewLine);
                    this.lastUrl = e.Url;
                    this.lastUrlTimestamp = timestamp;
                }
            }
        }

        /// <summary>
        /// Logs a click on the page as "ms since the first page loaded;x;y" in screen pixels
        /// </summary>
        private void chromiumWebBrowser1_MouseClick(object sender, MouseEventArgs e)
        {
            lock (this)
            {
                // Clicks before the first page load have no time zero and are dropped.
                if (this.pageLoaded)
                {
                    File.AppendAllText(this.CsvClickFilePath, ((int)DateTime.Now.Subtract(this.stimuliStartTime).TotalMilliseconds).ToString() + ";" + e.X.ToString() + ";" + e.Y.ToString() + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Gets images from web cam and writes eyegaze and emotions to csv files until the form closes
        /// </summary>
        private void analyzeOnline()
        {
            // Frames are analysed only while the owner's basic-user attempt count is below the
            // configured maximum and gaze, emotion or landmark detection is on; otherwise frames
            // are still pulled from the camera each pass and the loop sleeps 10 ms.
            bool analyze = ((InfoMediaDialog)this.Owner).BasicUserAttemptCount < Properties.Settings.Default.basic_user_max_attempt_count
                && (this._eyeGaze == 1 || this._emotionDetection == 1 || this._faceLandmarks == 1);
            int gaze_x = -1, gaze_y = -1, corrected_x = -1, corrected_y = -1;
            double image_quality = 0, scale_ratio = 0, head_size_ratio = 0;
            double eye_comp = 0, focus = 0, interest = 0, valence = 0, joy = 0, anger = 0, sorrow = 0;
            try
            {
                while (this.analysisStartedSync)
                {
                    this.webCamReader.nextImage();
                    if (analyze)
                    {
                        IntPtr hbmpCur = this.webCamReader.CurrentImagePtr;
                        // A zero bitmap handle counts as a camera failure and goes to
                        // errorMessage, not warningMessage.
                        if (hbmpCur == IntPtr.Zero)
                        {
                            throw new Exception(Properties.Resources.webCamException);
                        }
                        // Results come back through the ref variables, which keep their previous
                        // values from one frame to the next.
                        int res = TesterAlgo.analyzeImageEmo(hbmpCur, this._eyeGaze, this._emotionDetection,
                            0, ref gaze_x, ref gaze_y, ref corrected_x, ref corrected_y, this.log_errors,
                            ref image_quality, ref scale_ratio, ref head_size_ratio, ref eye_comp, ref focus, ref interest, ref valence, ref joy, ref anger, ref sorrow);
                        // A non-zero result is an algorithm error code; TesterAlgoException ends
                        // the loop and is reported as a warning.
                        if (res != 0)
                        {
                            throw new TesterAlgoException(res);
                        }
                        lock (this)
                        {
                            // Taken under the same lock as the browser callbacks, so gaze and
                            // emotion rows share the zero of the URL and click files.
                            int timestamp = (int)DateTime.Now.Subtract(this.stimuliStartTime).TotalMilliseconds;
                            if (this._eyeGaze == 1)
                            {
                                File.AppendAllText(this.CsvFilePath, timestamp.ToString() + ";" + gaze_x.ToString() + ";" + gaze_y.ToString() + Environment.NewLine);
                                File.AppendAllText(this.CsvCorrectedFilePath, timestamp.ToString() + ";" + corrected_x.ToString() + ";" + corrected_y.ToString() + Environment.NewLine);
                            }
                            if (this._emotionDetection == 1)
                            {
                                // Numbers are formatted with the thread's culture, which Shown may
                                // set from the test language, so the decimal separator can be a
                                // comma; each line ends with a trailing ';'.
                                File.AppendAllText(this.CsvEmotionFilePath, timestamp.ToString() + ";" +
                                    eye_comp.ToString("0.000") + ";" + focus.ToString("0.000") + ";" + interest.ToString("0.000") + ";" + valence.ToString("0.000") + ";" + joy.ToString("0.000") + ";" + anger.ToString("0.000") + ";" + sorrow.ToString("0.000") + ";" + Environment.NewLine);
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
                // Either failure ends the thread; Post, unlike Send, does not wait for the UI
                // thread, so FormClosing can Join this thread without a deadlock.
                this.warningMessage += Environment.NewLine + e.Message;
                this.synchronizationContext.Post(new SendOrPostCallback(CloseForm), null);
            }
            catch (Exception e)
            {
                this.errorMessage += Environment.NewLine + e.Message;
                this.synchronizationContext.Post(new SendOrPostCallback(CloseForm), null);
            }
        }

        private void WebTaskMediaDialog_Shown(object sender, EventArgs e)
        {
            // The cast fails unless the form was shown with an InfoMediaDialog as owner.
            InfoMediaDialog owner = (InfoMediaDialog)this.Owner;
            string prefLanguage = owner.UniversalTestRdr.GetLanguage();

            // Result files are created empty up front, as VideoMediaDialog does.
            File.WriteAllText(this.CsvClickFilePath, "");
            // WriteAllText creates or truncates, so a rerun with the same output name starts from
            // empty files; files of disabled features are not created here.
            File.WriteAllText(this.freeBrowsingFilePath, "");
            if (this._eyeGaze == 1)
            {
                File.WriteAllText(this.CsvFilePath, "");
                File.WriteAllText(this.CsvCorrectedFilePath, "");
            }
            if (this._emotionDetection == 1)
            {
                File.WriteAllText(this.CsvEmotionFilePath, "");
            }
            if (this._faceLandmarks == 1)
            {
                File.WriteAllText(this.CsvFaceLandmarksFilePath, "");
            }

            this.chromiumWebBrowser1.Load(this.url);
            // ShowDialog blocks here until the progress dialog closes, so recordings, analysis and
            // the timeout start only after that.
            ProgressBarDialog loadingDialog = new ProgressBarDialog(this, true);
            loadingDialog.ShowDialog(this);
            loadingDialog.Dispose();

            if (this._recordVideo == 1)
            {
                this.webCamReader.startRec(this.csvFilePrefix + this.stimuli_output + "_out.avi");
            }
            if (this._recordAudio == 1)
            {
                this.audioRec.startAudioRecording(this.csvFilePrefix + this.stimuli_output + "_audio.wav");
            }
            if (this.log_errors == 1)
            {
                File.AppendAllText(owner.SequenceLogFilePath, Form1.getUnixTimestamp().ToString() + ";Stimulus " + this.stimuli_output + " started" + Environment.NewLine);
            }

            // The flag must be set before Start, or the loop would end at once.
            this.analysisStartedSync = true;
            this.algoThread = new Thread(new ThreadStart(analyzeOnline));
            // A background thread does not keep the process alive on its own.
            this.algoThread.IsBackground = true;
            // Any language other than "default" becomes the thread's culture and UI culture, which
            // affects resource messages and number formatting in the CSV files.
            if (prefLanguage.CompareTo("default") != 0)
            {
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(prefLanguage);
                this.algoThread.CurrentCulture = ci;
                this.algoThread.CurrentUICulture = ci;
            }
            this.algoThread.Start();
            if (this.timeout > 0)
            {
                // Seconds to milliseconds: timeout 30 gives an interval of 30000, and the first
                // tick closes the form.
                this.timeoutTimer.Interval = this.timeout * 1000;
                this.timeoutTimer.Start();
            }
        }

        private void doneButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void timeoutTimer_Tick(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Ends analysis and recordings, counts the web task (a speedster one when it ended within
        /// speedsterTimeout seconds), adds the stimulus to the owner and disposes the browser
        /// </summary>
        private void WebTaskMediaDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            InfoMediaDialog owner = (InfoMediaDialog)this.Owner;
            // Stopped first so a tick cannot call Close again during closing.
            this.timeoutTimer.Stop();
            this.analysisStartedSync = false;
            if (this.algoThread != null)
            {
                // Waits for the current pass to finish, so no CSV write races the deletes below
                // and the camera is no longer read when recording stops.
                this.algoThread.Join();
            }
            // Seconds from the first page load; e.g. with speedsterTimeout 60, a period of 45.2
            // counts only as a web task, 61.0 also as non-speedster.
            double period = DateTime.Now.Subtract(this.stimuliStartTime).TotalSeconds;
            try
            {
                if (this._recordVideo == 1)
                {
                    this.webCamReader.stopRec();
                }
                if (this._recordAudio == 1)
                {
                    this.audioRec.stopAudioRecording();
                }
                // One line per stimulus, "output;codec;duration in ms", in repackVideo.info in the
                // results folder, written whether or not video was recorded.
                File.AppendAllText(this.csvFilePrefix + "repackVideo.info", this.stimuli_output + ";" + Properties.Settings.Default.rec_video_fourcc_codec + ";" + ((int)(period * 1000)).ToString() + Environment.NewLine);

                owner.WebTaskCounter++;
                if (period > this.speedsterTimeout)
                {
                    owner.NonSpeedsterCounter++;
                }
                owner.addStimuliId(this.stimuli_id);
                // A basic user past the attempt limit: the stimulus is marked dummy in the reader
                // and its result CSV files are deleted; File.Delete does not throw when a file is
                // absent.
                if (this.stimuli_id > 0 && owner.TesterType == TesterType.basic_user
                    && owner.BasicUserAttemptCount >= Properties.Settings.Default.basic_user_max_attempt_count)
                {
                    owner.UniversalTestRdr.SetDummyStimuli(this.stimuli_id);
                    lock (this)
                    {
                        File.Delete(this.CsvFilePath);
                        File.Delete(this.CsvCorrectedFilePath);
                        File.Delete(this.CsvClickFilePath);
                        File.Delete(this.CsvEmotionFilePath);
                        File.Delete(this.CsvFaceLandmarksFilePath);
                    }
                }
                // The sequence file gets "/" plus the output name for each finished stimulus.
                File.AppendAllText(owner.SequenceFilePath, "/" + this.stimuli_output + Environment.NewLine);
                if (this.log_errors == 1)
                {
                    File.AppendAllText(owner.SequenceLogFilePath, Form1.getUnixTimestamp().ToString() + ";Stimulus " + this.stimuli_output + " finished" + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // Failures here are kept in errorMessage rather than thrown, so closing still
                // completes and the browser is disposed.
                this.errorMessage += Environment.NewLine + ex.Message;
            }
            // Runs even after a failure above; isBrowserDisposed reports this state.
            this.chromiumWebBrowser1.Dispose();
        }
    }
}
