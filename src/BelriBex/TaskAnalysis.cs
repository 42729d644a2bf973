/*
 * Runs eye-gaze, emotion and calibration analysis for a session, handing webcam frames to the
 * native TesterAlgo routines on one background thread at a time. Frames come from three sources:
 * the live webcam, frame lists deserialized from .bin files, or video files read with
 * VideoFileReader. Live runs can also collect their frames into videoFilesAndFrames and write them
 * out after the last screen of a task, and the two replay modes later read that output back. Each
 * public Start method launches a thread only when no earlier one is alive; that thread raises
 * AnalysisStartedSync, resets the per-task statistics on the first screen, loops over frames, and
 * in its finally block finishes and logs the task either when an error is pending with attempts
 * left, calling the recalibration callback, or on the last screen. The connect and calibrate
 * helpers run as Tasks and pulse the instance monitor when done, the same lock on this that guards
 * the Sync properties and the CSV deletions.
 */
using Accord.Video.FFMPEG;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BelriBex
{
    /// <summary>
    /// One instance carries a whole session: attemptCount starts from the stored database value and
    /// keeps growing across tasks, while the per-task statistics, the alert and the replay counters
    /// return to their start values whenever ResetTaskFields runs on the first screen of a task.
    /// </summary>
    public class TaskAnalysis
    {
        /// <summary>
        /// A value of -1 means the webcam check rate has not been measured.
        /// </summary>
        public int WebCamCheckFPS { get => webCamCheckFPS; set => webCamCheckFPS = value; }

        /// <summary>
        /// Backing field of AnalysisStartedSync. Every analysis thread sets it true on entry and
        /// false in its finally block, and StopCurrentTaskAnalysisThread clears it from outside;
        /// the live webcam loops read it again before every frame.
        /// </summary>
        private bool analysisStarted = false;
        /// <summary>
        /// This is guarded by the same lock on this that the other Sync properties and the PulseAll
        /// calls use.
        /// </summary>
        private bool AnalysisStartedSync
        {
            get { lock (this) { return analysisStarted; } }
            set { lock (this) { analysisStarted = value; } }
        }
        private int webCamCheckFPS = -1;
        /// <summary>
        /// Rate measured over the last finished calibration task, in whole frames per second.
        /// FinishCalibrationTask overwrites it each time and compares it with webCamCheckFPS to
        /// pick the recording rate.
        /// </summary>
        private int calibrationFPS = -1;
        private string fpsMessage = "";
        /// <summary>
        /// Taken from the stored tester record in the constructor and sent unchanged to every
        /// TesterAlgo.Connect call.
        /// </summary>
        private string insightCode = "";
        private WebCam webCamReader;
        private int scrollImgY;
        /// <summary>
        /// Frame rate handed to Helper.CreateVideos when recordings are written after the last
        /// screen. Code outside sets it through RecVideoFpsSync under the lock, while the write-out
        /// reads the field directly.
        /// </summary>
        private int recVideoFps;
        /// <summary>
        /// Set only on the first screen of a task and kept across later screens, so the logged
        /// start time and the calibration rate cover the whole task. Live runs take the stimulus
        /// start time; replay calibrations take the current time.
        /// </summary>
        private DateTime taskStartTime = DateTime.MinValue;
        /// <summary>
        /// Set to the current time right before each Finish call, so it records when the analysis
        /// thread ended rather than when the stimulus ended.
        /// </summary>
        private DateTime taskStopTime = DateTime.MinValue;
        /// <summary>
        /// Counts every frame taken during a calibration task across all its screens, including
        /// frames the algorithm never saw because the point was negative or the image was empty.
        /// FinishCalibrationTask divides it by the task's elapsed time.
        /// </summary>
        private int calibrationTaskFrameCount = 0;
        /// <summary>
        /// One entry per test calibration point in each list: a screenshot taken before the point's
        /// frames and a heat map decoded after the point ends. SaveTestCalibrationImagesAndHeatmaps
        /// saves them only when both lists have the same length.
        /// </summary>
        private List<Bitmap> testCalibrationHeatMasks;
        private List<Bitmap> testCalibtationScreens;
        /// <summary>
        /// Keyed by the video player's timestamp in seconds. A timestamp already present means that
        /// moment was handled, so each player position yields at most one CSV row per task;
        /// ResetTaskFields empties it at the start of the next task.
        /// </summary>
        private Dictionary<double, Point> videoTaskEyeGazes = null;
        /// <summary>
        /// A single Alert is reused for the whole session and handed to the recalibration callback.
        /// Analysis threads append to Message, so several failures pile up until ResetTaskFields
        /// clears it, and isTaskOk reads it as the success test.
        /// </summary>
        private Alert alert;
        /// <summary>
        /// Logged inverted as the test calibration pass flag, and it also chooses the summary line
        /// written to TestCalibration_Success.log.
        /// </summary>
        private bool errorRegularPoint = false;
        /// <summary>
        /// Maps a recording name to its raw frames. Live calibration and task threads fill it when
        /// either write setting is on; replay threads read it after deserializing, taking entries
        /// one by one in the order the Keys collection yields them.
        /// </summary>
        private Dictionary<string, List<byte[]>> videoFilesAndFrames = null;
        /// <summary>
        /// Maps a calibration recording name to the positions, within that recording's frame list,
        /// of the frames flagged as mid-period. The calibration replay from frames skips any frame
        /// entry whose name has no key here.
        /// </summary>
        private Dictionary<string, List<int>> videoFilesAndMidPeriodFrameIndexes = null;

        /// <summary>
        /// Image quality reported by the last Connect, stored even when Connect failed; among the
        /// log methods only LogCalibration prints it.
        /// </summary>
        public double imageQualityStart = 0;
        /// <summary>
        /// The minimum starts at 1000 so the first sample always replaces it. If no frame was
        /// analysed, the logs report 1000.
        /// </summary>
        private double imageQualityMin = 1000;
        /// <summary>
        /// Each sum and count pair feeds a mean printed by the three Log methods, which fall back
        /// to 0 when the count is 0. The maxima start at 0, so a sample below 0 never replaces
        /// them.
        /// </summary>
        private double imageQualitySum = 0;
        private int imageQualityCount = 0;
        private double headMovementMax = 0;
        private double headMovementSum = 0;
        private int headMovementCount = 0;
        private double headSizeRatioMax = 0;
        private double headSizeRatioSum = 0;
        private int headSizeRatioCount = 0;
        /// <summary>
        /// Largest heat-map distance over all points of a test calibration task, printed by
        /// LogTestCalibration.
        /// </summary>
        private double calibMaxDist = 0;
        /// <summary>
        /// Copied from the out values of doCalibrate by DoCalibrateAlgo, and printed by
        /// LogCalibration.
        /// </summary>
        private double calibReMean = 0;
        private int calibReOutliersCount = 0;
        /// <summary>
        /// Screen size used to initialise the algorithm, to scale gazes for stimuli that do not
        /// scroll, to size the blank heat-map buffer, and as the base of the test calibration
        /// distance limit.
        /// </summary>
        private int screenWidth;
        private int screenHeight;
        /// <summary>
        /// Starts at the stored count and grows by one for each algorithm error in test calibration
        /// and task analysis; calibration threads never change it. Once it exceeds
        /// max_attempt_count, task threads stop analysing frames and their stimuli are replaced by
        /// dummies.
        /// </summary>
        private int attemptCount;
        private DataManager dataManager;
        /// <summary>
        /// At most one analysis thread is tracked. Each Start method replaces this reference only
        /// when it is null or the thread has ended, and StopCurrentTaskAnalysisThread sets it to
        /// null after a join that succeeds.
        /// </summary>
        private Thread analysisThread = null;
        /// <summary>
        /// Called with the shared alert and an empty string: from the connect and calibrate helpers
        /// after any failure, and from the analysis threads when an alert is pending and attempts
        /// remain.
        /// </summary>
        private Action<Alert, string> DoRecalibrateIfHeadMovedAction = null;

        /// <summary>
        /// Replay positions into the recorded entries, one for calibration and one for watch tasks.
        /// A call advances its counter only after finishing an entry, and ResetTaskFields puts both
        /// back to 0.
        /// </summary>
        private int calibrationOnVideoCounter = 0;
        private int watchOnVideoCounter = 0;


        /// <summary>
        /// Read-only from outside; inside this class it only ever increases.
        /// </summary>
        public int AttemptCount { get => attemptCount; }
        /// <summary>
        /// Each accessor takes the lock on this, the same monitor that AnalysisStartedSync, the CSV
        /// deletions and the PulseAll calls use.
        /// </summary>
        public int ScrollImgYSync { get { lock (this) { return scrollImgY; } } set { lock (this) { scrollImgY = value; } } }
        public int RecVideoFpsSync { get { lock (this) { return recVideoFps; } } set { lock (this) { recVideoFps = value; } } }
        public string FpsMessageSync { get { lock (this) { return fpsMessage; } } set { lock (this) { fpsMessage = value; } } }

        /// <summary>
        /// The collections are created before ResetTaskFields runs, so its clears act on empty
        /// lists. The callback is stored after the reset, and nothing in the constructor calls it.
        /// </summary>
        public TaskAnalysis(int screenWidth, int screenHeight, WebCam webCamReader, DataManager dataManager, Action<Alert, string> doRecalibrateIfHeadMoved)
        {
            this.screenWidth = screenWidth;
            this.screenHeight = screenHeight;
            this.webCamReader = webCamReader;
            this.dataManager = dataManager;
            this.alert = new Alert();

            // attemptCount continues from the stored data, so attempts already recorded there
            // count against max_attempt_count from the start.
            attemptCount = dataManager.DbData.attemptCount;
            insightCode = dataManager.DbData.testerInsightCode;

            videoTaskEyeGazes = new Dictionary<double, Point>();

            testCalibtationScreens = new List<Bitmap>();
            testCalibrationHeatMasks = new List<Bitmap>();

            ResetTaskFields();
            DoRecalibrateIfHeadMovedAction = doRecalibrateIfHeadMoved;
        }

        public bool isTaskOk()
        {
            // A task counts as successful exactly when no alert message has been recorded since
            // the last ResetTaskFields.
            return this.alert.Message == "";
        }

        /// <summary>
        /// A join that succeeds also waits out the analysis thread's finally block, so the
        /// finishing, logging and callback steps of that thread are complete before the reference
        /// is cleared.
        /// </summary>
        public void StopCurrentTaskAnalysisThread()
        {
            File.AppendAllText(MainWindow.debugVideoLogPath, Helper.GetUnixTimestamp() + " - StopCurrentTaskAnalysisThread()" + Environment.NewLine);
            // Clearing the flag ends the while loops of the live analysis threads. The replay
            // loops run over their whole frame list and do not check this flag.
            AnalysisStartedSync = false;
            if (analysisThread != null)
            {
                // The thread reference is cleared only if the thread ended within 5 s. If it is
                // still running, the Start methods see it alive and refuse to start a new
                // analysis.
                if (analysisThread.Join(5000))
                {
                    File.AppendAllText(MainWindow.debugVideoLogPath, Helper.GetUnixTimestamp() + " - analysisThread = null" + Environment.NewLine);
                    analysisThread = null;
                }
            }
        }

        /// <summary>
        /// Starts the replay of recorded calibration frames. One call replays one recorded point,
        /// so a task needs one call per point it recorded.
        /// </summary>
        public void StartCalibrationAnalysisThreadOnRecFrames(string taskOutput, bool firstScreenInTask, bool lastScreenInTask)
        {
            // The recording rate is reset to the configured minimum before each calibration
            // screen. FinishCalibrationTask may raise it once both rates are known.
            this.webCamReader.TestedRecFps = Properties.Settings.Default.min_rec_video_fps;
            // At most one analysis thread runs at a time. If the previous one is still alive, the
            // call only logs and returns.
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Calib Thread started BEGIN!");

                // The files are loaded only on the first screen. Later screens reuse the same
                // dictionaries and advance calibrationOnVideoCounter.
                if (firstScreenInTask == true)
                {
                    // Replay files are named from taskOutput: the "_midPeriodGazes.bin" file holds
                    // the indexes and the plain ".bin" file holds the frames.
                    string serializedGazesFilePath = MainWindow.localPath + "\\" + Properties.Settings.Default.testModeInputFolderName + "\\" + taskOutput + "_midPeriodGazes.bin";
                    string serializedFramesFilePath = MainWindow.localPath + "\\" + Properties.Settings.Default.testModeInputFolderName + "\\" + taskOutput + ".bin";
                    if (File.Exists(serializedGazesFilePath))
                    {
                        // Clearing the old dictionary drops its lists before the deserialized one
                        // replaces it.
                        if (videoFilesAndMidPeriodFrameIndexes != null)
                        {
                            videoFilesAndMidPeriodFrameIndexes.Clear();
                        }
                        videoFilesAndMidPeriodFrameIndexes = (Dictionary<string, List<int>>)Helper.DeserializeObjectFromFile(serializedGazesFilePath);
                    }
                    else
                    {
                        // With no index file the field becomes null; the replay call then fails on
                        // its lookup and the general catch records an error alert without
                        // advancing the entry counter.
                        videoFilesAndMidPeriodFrameIndexes = null;
                    }
                    if (File.Exists(serializedFramesFilePath))
                    {
                        if (videoFilesAndFrames != null)
                        {
                            videoFilesAndFrames.Clear();
                        }
                        videoFilesAndFrames = (Dictionary<string, List<byte[]>>)Helper.DeserializeObjectFromFile(serializedFramesFilePath);
                    }
                    else
                    {
                        // Likewise a null frame dictionary makes the replay call fail on its first
                        // read of the keys.
                        videoFilesAndFrames = null;
                    }
                }
                // Replay passes logErrors as 1 in every case; the first and last screen flags
                // travel into the thread through the lambda.
                analysisThread = new Thread(() => CalibrateOnlineOnRecFrames(1, taskOutput, firstScreenInTask, lastScreenInTask)) { IsBackground = true };
                analysisThread.Start();
            }
            else
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Thread is Alive!");
            }
        }

        /// <summary>
        /// Starts a calibration replay that decodes one video per call from the given array, taking
        /// its mid-period positions from the matching index file when there is one.
        /// </summary>
        public void StartCalibrationAnalysisThreadOnVideo(string[] calibVideos, string[] midPeriodGazes, string taskOutput, bool firstScreenInTask, bool lastScreenInTask)
        {
            this.webCamReader.TestedRecFps = Properties.Settings.Default.min_rec_video_fps;
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Calib Thread started BEGIN!");

                // Nothing is loaded before the thread starts; the thread opens its video and finds
                // its index file itself.
                analysisThread = new Thread(() => CalibrateOnlineOnVideo(calibVideos, midPeriodGazes, 1, taskOutput, firstScreenInTask, lastScreenInTask)) { IsBackground = true };
                analysisThread.Start();
            }
            else
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Thread is Alive!");
            }
        }

        /// <summary>
        /// Starts live calibration for one point; the thread adds webcam frames for that point
        /// until the flag is cleared.
        /// </summary>
        public void StartCalibrationAnalysisThread(int logErrors, int calibPointX, int calibPointY, int timeout, DateTime stimuliStartTime, string taskOutput, bool firstScreenInTask, bool lastScreenInTask)
        {
            this.webCamReader.TestedRecFps = Properties.Settings.Default.min_rec_video_fps;
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Calib Thread started BEGIN!");

                // The timeout only sets the mid-period window inside the thread; the loop itself
                // runs until the flag is cleared or a frame fails.
                analysisThread = new Thread(() => CalibrateOnline(logErrors, calibPointX, calibPointY, timeout, stimuliStartTime, taskOutput, firstScreenInTask, lastScreenInTask)) { IsBackground = true };
                analysisThread.Start();
            }
            else
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Thread is Alive!");
            }
        }

        /// <summary>
        /// Unlike the other calibration starters, this one leaves TestedRecFps as it is and logs
        /// nothing when a thread is still alive.
        /// </summary>
        public void StartTestCalibrationAnalysisThread(int logErrors, int calibPointX, int calibPointY, DateTime stimuliStartTime, string csvFilePath, string taskOutput, bool firstScreenInTask, bool lastScreenInTask)
        {
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                analysisThread = new Thread(() => TestCalibrateOnline(logErrors, calibPointX, calibPointY, stimuliStartTime, csvFilePath, taskOutput, firstScreenInTask, lastScreenInTask)) { IsBackground = true };
                analysisThread.Start();
            }
        }

        /// <summary>
        /// Starts the replay of one recorded stimulus per call from the .bin file named after
        /// taskOutput.
        /// </summary>
        public void StartWatchTaskAnalysisThreadOnRecFrames(int eyeGaze, int emotionDetection, string csvGazesFilePath, string csvEmotionsFilePath, DateTime stimuliStartTime, int stimulusId, string stimulusName, string taskOutput, bool firstScreenInTask, bool lastScreenInTask)
        {
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + " Watch Thread started!");

                // Only the frames file is loaded, since watch replay needs no mid-period indexes;
                // the previous dictionary is replaced without being cleared first.
                if (firstScreenInTask == true)
                {
                    string serializedFramesFilePath = MainWindow.localPath + "\\" + Properties.Settings.Default.testModeInputFolderName + "\\" + taskOutput + ".bin";
                    if (File.Exists(serializedFramesFilePath))
                    {
                        videoFilesAndFrames = (Dictionary<string, List<byte[]>>)Helper.DeserializeObjectFromFile(serializedFramesFilePath);
                    }
                    else
                    {
                        videoFilesAndFrames = null;
                    }
                }

                // The scroll arguments are all 0 and isVideoTask is false, so every frame takes
                // the plain branch scaled to the screen, and jsBound stays null.
                analysisThread = new Thread(() => AnalyzeOnlineOnRecFrames(1, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, 0, 0, 0, 0, false, "Watchtask", stimulusId, stimulusName, taskOutput, firstScreenInTask, lastScreenInTask)) { IsBackground = true };
                analysisThread.Start();
            }
            else
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Thread is Alive!");
            }
        }

        /// <summary>
        /// Starts the replay of one stimulus from a single video file.
        /// </summary>
        public void StartWatchTaskAnalysisThreadOnVideo(string videoPath, int eyeGaze, int emotionDetection, string csvGazesFilePath, string csvEmotionsFilePath, DateTime stimuliStartTime, int stimulusId, string stimulusName, string taskOutput, bool firstScreenInTask, bool lastScreenInTask)
        {
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + " Watch Thread started!");
                // As in the frame replay, the zero scroll values and the false video flag select
                // the plain branch scaled to the screen.
                analysisThread = new Thread(() => AnalyzeOnlineOnVideo(videoPath, 1, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, 0, 0, 0, 0, false, "Watchtask", stimulusId, stimulusName, taskOutput, firstScreenInTask, lastScreenInTask)) { IsBackground = true };
                analysisThread.Start();
            }
            else
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Thread is Alive!");
            }
        }

        /// <summary>
        /// Starts live analysis of a watch stimulus.
        /// </summary>
        public void StartWatchTaskAnalysisThread(int logErrors, int eyeGaze, int emotionDetection, string csvGazesFilePath, string csvEmotionsFilePath, DateTime stimuliStartTime, int imageWidth, int imageHeight, int stimulusId, string stimulusName, string taskOutput, bool firstScreenInTask, bool lastScreenInTask)
        {
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + " Watch Thread started!");
                // Watch tasks pass no jsBound; the plain branch they take never reads it.
                analysisThread = new Thread(() => AnalyzeOnline(logErrors, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, imageWidth, imageHeight, 0, 0, 0, 0, false, "Watchtask", stimulusId, stimulusName, taskOutput, firstScreenInTask, lastScreenInTask)) { IsBackground = true };
                analysisThread.Start();
            }
            else
            {
                File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Thread is Alive!");
            }
        }

        public void StartClickTaskAnalysisThread(int logErrors, int eyeGaze, int emotionDetection, string csvGazesFilePath, string csvEmotionsFilePath, DateTime stimuliStartTime, int imageWidth, int imageHeight, int scrollable, int scrollImageWidth, int scrollImageHeight, int stimulusId, string stimulusName, string taskOutput, bool firstScreenInTask, bool lastScreenInTask, JSBound jsBound)
        {
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                // Click tasks forward their own scrollable flag and scroll sizes with a scroll
                // offset of 0. A positive flag sends frames through the scroll analysis, which
                // reads jsBound.
                analysisThread = new Thread(() => AnalyzeOnline(logErrors, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, imageWidth, imageHeight, scrollable, scrollImageWidth, scrollImageHeight, 0, false, "Clicktask", stimulusId, stimulusName, taskOutput, firstScreenInTask, lastScreenInTask, jsBound)) { IsBackground = true };
                analysisThread.Start();
            }
        }

        public void StartVideoTaskAnalysisThread(int logErrors, int eyeGaze, int emotionDetection, string csvGazesFilePath, string csvEmotionsFilePath, DateTime stimuliStartTime, int imageWidth, int imageHeight, int stimulusId, string stimulusName, string taskOutput, bool firstScreenInTask, bool lastScreenInTask, JSBound jsBound)
        {
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                // isVideoTask true with scrollable 0 selects the branch that ties each row to the
                // player timestamp read through jsBound.
                analysisThread = new Thread(() => AnalyzeOnline(logErrors, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, imageWidth, imageHeight, 0, 0, 0, 0, true, "Videotask", stimulusId, stimulusName, taskOutput, firstScreenInTask, lastScreenInTask, jsBound)) { IsBackground = true };
                File.AppendAllText(MainWindow.debugVideoLogPath, Helper.GetUnixTimestamp() + " - StartVideoTaskAnalysisThread -> analysisThread.Start()" + Environment.NewLine);
                analysisThread.Start();
            }
        }

        public void StartWebTaskAnalysisThread(int logErrors, int eyeGaze, int emotionDetection, string csvGazesFilePath, string csvEmotionsFilePath, DateTime stimuliStartTime, int imageWidth, int imageHeight, int scrollImgW, int scrollImgH, int stimulusId, string stimulusName, string taskOutput, bool firstScreenInTask, bool lastScreenInTask, JSBound jsBound)
        {
            if (analysisThread == null || analysisThread.IsAlive == false)
            {
                // scrollable is fixed at 1, so every web frame uses the scroll analysis with
                // jsBound's vertical scroll offset.
                analysisThread = new Thread(() => AnalyzeOnline(logErrors, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, imageWidth, imageHeight, 1, scrollImgW, scrollImgH, 0, false, "Webtask", stimulusId, stimulusName, taskOutput, firstScreenInTask, lastScreenInTask, jsBound)) { IsBackground = true };
                analysisThread.Start();
            }
        }

        public Task StartInitAlgoForProgressBar()
        {
            // In either replay mode the connection uses the saved check frame instead of a live
            // webcam image.
            if (Properties.Settings.Default.readImagesFromVideo || Properties.Settings.Default.readImagesFromSerializedFile)
            {
                string checkConditionsImagePath = MainWindow.localPath + "\\" + Properties.Settings.Default.testModeInputFolderName + "\\checkConditionsFrame.jpg";
                // The returned Task completes after the pulse and a 300 ms pause. A connection
                // error reaches the caller through the alert and the callback, not as a faulted
                // Task, because the helper catches it.
                return Task.Factory.StartNew(() => InitAndConnectAlgoOnVideo(checkConditionsImagePath, 1));
            }
            else
            {
                // The live path takes one fresh webcam frame for the connection.
                return Task.Factory.StartNew(() => InitAndConnectAlgo(webCamReader, 1));
            }
        }

        public Task StartDoCalibrateAlgoForProgressBar()
        {
            // Runs DoCalibrateAlgo on a pool thread; as with the connect helper, failures come
            // back through the alert and the callback.
            return Task.Factory.StartNew(() => DoCalibrateAlgo());
        }

        /// <summary>
        /// This clears all per-task statistics and the alert. Each analysis runs it on the first
        /// screen of a task, so the logs cover the whole task.
        /// </summary>
        public void ResetTaskFields()
        {
            //Log
            imageQualityStart = 0;
            // attemptCount, the measured frame rates and the recording dictionaries are left
            // untouched here, so they outlive the task.
            imageQualityMin = 1000;
            imageQualitySum = 0;
            imageQualityCount = 0;
            headMovementMax = 0;
            headMovementSum = 0;
            headMovementCount = 0;
            headSizeRatioMax = 0;
            headSizeRatioSum = 0;
            headSizeRatioCount = 0;

            calibMaxDist = 0;
            calibReMean = 0;
            calibReOutliersCount = 0;
            errorRegularPoint = false;

            // The same Alert instance stays in use; its fields are cleared in place rather than
            // the object being replaced.
            alert.AlertType = AlertType.NoType;
            alert.Message = "";
            alert.StackTrace = "";
            taskStartTime = DateTime.MinValue;
            taskStopTime = DateTime.MinValue;
            calibrationTaskFrameCount = 0;

            if (testCalibrationHeatMasks != null)
            {
                testCalibrationHeatMasks.Clear();
            }
            if (testCalibtationScreens != null)
            {
                testCalibtationScreens.Clear();
            }
            if (videoTaskEyeGazes != null)
            {
                videoTaskEyeGazes.Clear();
            }

            // Zeroing the replay counters makes the next task replay from its first recorded entry
            // again.
            calibrationOnVideoCounter = 0;
            watchOnVideoCounter = 0;
        }

        /// <summary>
        /// Every frame updates all three statistics, whatever the algorithm returned, because it
        /// runs before ret is checked.
        /// </summary>
        private void SetQualityValues(double imgQ, double headMovement, double faceRelSize)
        {
            // Worked example: qualities 0.8 then 0.6 give a minimum of 0.6, a sum of 1.4 and a
            // count of 2, so the logged mean is 0.7.
            imageQualitySum += imgQ;
            imageQualityCount++;
            if (imageQualityMin > imgQ)
            {
                imageQualityMin = imgQ;
            }
            headMovementSum += headMovement;
            headMovementCount++;
            if (headMovementMax < headMovement)
            {
                headMovementMax = headMovement;
            }
            // The head-size figure is the distance of the relative face size from 1. For example,
            // 0.9 or 1.1 both give 0.1. A size of 0 still adds 1 to the sum but is kept out of the
            // maximum.
            headSizeRatioSum += Math.Abs(1 - faceRelSize);
            headSizeRatioCount++;
            if (headSizeRatioMax < Math.Abs(1 - faceRelSize) && faceRelSize != 0)
            {
                headSizeRatioMax = Math.Abs(1 - faceRelSize);
            }
        }

        private void InitAndConnectAlgoOnVideo(string faceImagePath, int logErrors)
        {
            double imageQuality = 0;
            try
            {
                // The check frame is read from disk; if it cannot be loaded the Bitmap constructor
                // throws and the general catch appends the message to the alert.
                Bitmap faceFrame = new Bitmap(faceImagePath);
                // The saved frame is rotated 180 degrees and flipped on X before use, matching how
                // frames are treated when read back from video.
                faceFrame.RotateFlip(RotateFlipType.Rotate180FlipX);

                IntPtr checkConditionsFrameIntPtr = Helper.ByteArrayToIntPtr(Helper.BitmapToBytes(faceFrame), true); //Bitmap has to be rotated if we are reading images from video
                faceFrame.Dispose();

                // Initialize runs on every connect, immediately before Connect, with the screen
                // size, the recording size and the quality and movement limits from settings.
                TesterAlgo.Initialize(MainWindow.localResultsPath, screenWidth, screenHeight,
                    Properties.Settings.Default.rec_image_width, Properties.Settings.Default.rec_image_height,
                    Properties.Settings.Default.image_min_quality, Properties.Settings.Default.max_head_movement,
                    Properties.Settings.Default.max_head_zoom, Properties.Settings.Default.max_head_rotation,
                    Properties.Settings.Default.max_calibration_distance);

                // imageQualityStart is stored before ret is checked, so it holds the value even
                // when Connect fails.
                int ret = TesterAlgo.Connect("data//", insightCode, checkConditionsFrameIntPtr, Properties.Settings.Default.operation_mode, logErrors, ref imageQuality);

                imageQualityStart = imageQuality;
                if (ret != 0)
                {
                    throw new TesterAlgoException(ret);
                }
            }
            catch (TesterAlgoException e)
            {
                // An algorithm error replaces the alert message, while any other exception appends
                // to it; both notify the callback straight away.
                alert.AlertType = AlertType.ErrorMessage;
                alert.Message = e.Message;
                alert.StackTrace = e.StackTrace;
                DoRecalibrateIfHeadMovedAction(alert, "");
            }
            catch (Exception e)
            {
                alert.AlertType = AlertType.ErrorMessage;
                alert.Message += Environment.NewLine + e.Message;
                alert.StackTrace = e.StackTrace;
                DoRecalibrateIfHeadMovedAction(alert, "");
            }
            // PulseAll wakes any thread waiting on this object's monitor. It runs on both success
            // and failure, so a waiter is released either way.
            lock (this)
            {
                Monitor.PulseAll(this);
            }
            Thread.Sleep(300);
        }

        private void InitAndConnectAlgo(WebCam webCamReaderSync, int logErrors)
        {
            double imageQuality = 0;
            // One webcam frame is fetched, and its pointer serves both for Connect and for the
            // saved check image.
            webCamReaderSync.nextImage();
            IntPtr checkConditionsFrameIntPtr = webCamReaderSync.CurrentImagePtr;

            try
            {
                // A zero pointer means no frame came back; Initialize and Connect are then skipped
                // and the webcam exception resource message becomes the alert.
                if (checkConditionsFrameIntPtr != IntPtr.Zero)
                {
                    TesterAlgo.Initialize(MainWindow.localResultsPath, screenWidth, screenHeight,
                            Properties.Settings.Default.rec_image_width, Properties.Settings.Default.rec_image_height,
                            Properties.Settings.Default.image_min_quality, Properties.Settings.Default.max_head_movement,
                            Properties.Settings.Default.max_head_zoom, Properties.Settings.Default.max_head_rotation,
                            Properties.Settings.Default.max_calibration_distance);

                    int ret = TesterAlgo.Connect("data//", insightCode, checkConditionsFrameIntPtr, Properties.Settings.Default.operation_mode, logErrors, ref imageQuality);
                    imageQualityStart = imageQuality;
                    if (ret != 0)
                    {
                        throw new TesterAlgoException(ret);
                    }

                    // Save checkConditionsFrameIntPtr to be used later if we are recording two videos
                    if (Properties.Settings.Default.writeImagesToVideo || Properties.Settings.Default.writeImagesToSerializedFile)
                    {
                        string testModeOutputFolderPath = MainWindow.localPath + "\\" + Properties.Settings.Default.testModeOutputFolderName;

                        if (!Directory.Exists(testModeOutputFolderPath))
                        {
                            // The output folder is created on demand the first time a check frame
                            // is saved.
                            Directory.CreateDirectory(testModeOutputFolderPath);
                        }
                        // The check frame is saved so that a later replay run can connect with the
                        // same image. StartInitAlgoForProgressBar loads it from the input folder.
                        Helper.GetBitmapFromIntptr(checkConditionsFrameIntPtr).Save(testModeOutputFolderPath + "\\checkConditionsFrame.jpg");
                    }
                }
                else
                {
                    throw new System.Exception(Properties.Resources.webCamException);
                }
            }
            catch (TesterAlgoException e)
            {
                alert.AlertType = AlertType.ErrorMessage;
                alert.Message = e.Message;
                alert.StackTrace = e.StackTrace;
                DoRecalibrateIfHeadMovedAction(alert, "");
            }
            catch (Exception e)
            {
                alert.AlertType = AlertType.ErrorMessage;
                alert.Message += Environment.NewLine + e.Message;
                alert.StackTrace = e.StackTrace;
                DoRecalibrateIfHeadMovedAction(alert, "");
            }
            lock (this)
            {
                Monitor.PulseAll(this);
            }
            Thread.Sleep(300);
        }

        private void DoCalibrateAlgo()
        {
            int outliersCount = 0;
            double reMean = 0;

            // logErrors follows debug_mode here, whereas the connect helpers and the replay
            // threads pass a fixed 1.
            int logErrors = Properties.Settings.Default.debug_mode ? 1 : 0;
            try
            {
                int calibRes = TesterAlgo.doCalibrate(1, logErrors, ref outliersCount, ref reMean);

                Thread.Sleep(1000);

                // The out values from doCalibrate are taken as the reprojection error mean and the
                // outlier count, and are logged by LogCalibration.
                calibReMean = reMean;
                calibReOutliersCount = outliersCount;
                // The out values are stored before the result is checked, so a failed calibration
                // still logs its figures.
                if (calibRes != 0)
                {
                    throw new TesterAlgoException(calibRes);
                }
            }
            catch (TesterAlgoException e)
            {
                alert.AlertType = AlertType.ErrorMessage;
                alert.Message = e.Message;
                alert.StackTrace = e.StackTrace;
                DoRecalibrateIfHeadMovedAction(alert, "");
            }
            catch (Exception e)
            {
                alert.AlertType = AlertType.ErrorMessage;
                alert.Message += Environment.NewLine + e.Message;
                alert.StackTrace = e.StackTrace;
                DoRecalibrateIfHeadMovedAction(alert, "");
            }
            lock (this)
            {
                Monitor.PulseAll(this);
            }
            Thread.Sleep(300);
        }

        /// <summary>
        /// In debug mode the calibration is serialised into the calibInfo folder, which is emptied
        /// first. The result is returned as isTaskOk.
        /// </summary>
        private bool FinishCalibrationTask(string calibName, DateTime start, DateTime stop)
        {
            // Frames per second over the whole calibration task: frames counted times 1000,
            // divided by the elapsed milliseconds. For example, 300 frames over 10000 ms gives 30.
            // start and stop are the task's first-screen start and the time the last screen
            // finished, so every screen's frames count toward it.
            this.calibrationFPS = (int)Math.Round((this.calibrationTaskFrameCount * 1000) / stop.Subtract(start).TotalMilliseconds);
            if (this.webCamCheckFPS > -1 && this.calibrationFPS > -1)
            {
                // A value of -1 on either side means that rate was never measured, and then
                // TestedRecFps keeps its current value. Otherwise the recording rate is set to the
                // lower of the webcam-check rate and the calibration rate. For example, a check at
                // 25 and a calibration at 30 gives 25.
                webCamReader.TestedRecFps = (this.WebCamCheckFPS < this.calibrationFPS ? this.WebCamCheckFPS : this.calibrationFPS);
            }
            // The message goes to the main log in every mode, carrying the computed rate and the
            // frame count behind it.
            string calibFPSMessage = Environment.NewLine + "Calibration FPS = " + calibrationFPS + Environment.NewLine + "frameCount = " + calibrationTaskFrameCount;
            File.AppendAllText(MainWindow.mainLogPath, Helper.GetUnixTimestamp() + " " + calibFPSMessage + Environment.NewLine);
            if (Properties.Settings.Default.debug_mode)
                {
                    // calibInfo is a relative folder, resolved against the process's current
                    // directory.
                    DirectoryInfo diCalibInfo = new DirectoryInfo("calibInfo");
                    if (diCalibInfo.Exists)
                    {
                        foreach (FileInfo file in diCalibInfo.GetFiles())
                        {
                            file.Delete();
                        }
                    }
                    else
                    {
                        diCalibInfo.Create();
                    }
                    // Old top-level files were deleted first, so they are not mixed with this
                    // serialization's output.
                    TesterAlgo.serializeCalibration("calibInfo");

                    if (isTaskOk() == false)
                    {
                        File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Calibration " + calibName + " failed!" + Environment.NewLine);
                    }
                    else
                    {
                        File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Calibration " + calibName + " succeeded!" + Environment.NewLine);
                    }
                }
                // LogCalibration runs in every mode, after the debug outputs, and the return value
                // repeats isTaskOk for the caller.
                LogCalibration(MainWindow.mainLogPath, calibName, start, stop);

                return isTaskOk();
        }

        private void CalibrateOnlineOnRecFrames(int logErrors, string taskOutput, bool isFirstScreenInTask, bool isLastScreenInTask)
        {
            int ret = 0;
            // Frame numbers restart at 1 for every call, that is for every calibration point,
            // while calibrationTaskFrameCount keeps counting across the whole task.
            int frameCounterForCalibration = 0;
            AnalysisStartedSync = true;

            //Log
            double currImageQ = 0;
            double currHeadMov = 0;
            double currFaceRelSize = 0;

            IntPtr imagePtr = IntPtr.Zero;
            try
            {
                if (isFirstScreenInTask == true)
                {
                    ResetTaskFields();
                    // Replay has no stimulus time, so the task start is the moment this first
                    // screen began.
                    taskStartTime = DateTime.Now;
                    if (Properties.Settings.Default.debug_mode)
                    {
                        File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Calibration " + taskOutput + " started..." + Environment.NewLine);
                    }
                }

                // Each call handles one entry, chosen by calibrationOnVideoCounter in key order.
                // When the keys run out, the call ends with the webcam error.
                if (calibrationOnVideoCounter < videoFilesAndFrames.Keys.Count)
                {
                    string currCalibVideoFilePath = videoFilesAndFrames.Keys.ElementAt(calibrationOnVideoCounter);
                    // A key that has frames but no saved indexes is skipped, yet the counter still
                    // advances.
                    if (videoFilesAndFrames.ContainsKey(currCalibVideoFilePath) && videoFilesAndMidPeriodFrameIndexes.ContainsKey(currCalibVideoFilePath))
                    {
                        // GetCoordsFromVideoName reads the point from the key; a negative
                        // coordinate there makes every frame of the entry skip the algorithm.
                        Point calibPoint = Helper.GetCoordsFromVideoName(currCalibVideoFilePath);
                        List<byte[]> calibFrames = videoFilesAndFrames[currCalibVideoFilePath];
                        List<int> midPeriodFrameIndexes = videoFilesAndMidPeriodFrameIndexes[currCalibVideoFilePath];

                        for (int i = 0; i < calibFrames.Count; i++)
                        {
                            File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + " NAPREDAK[" + i + "/" + calibFrames.Count + "]: " + currCalibVideoFilePath);

                            // Recorded frames go through ByteArrayToIntPtr with false, unlike
                            // decoded video bitmaps, which use true.
                            imagePtr = Helper.ByteArrayToIntPtr(calibFrames[i], false); //Record frames need to be rotated
                            frameCounterForCalibration++;
                            calibrationTaskFrameCount++;

                            if (imagePtr != IntPtr.Zero)
                            {
                                if (calibPoint.X >= 0 && calibPoint.Y >= 0)
                                {
                                    // The saved indexes are positions within this video's frame
                                    // list, so they are matched against the loop index i and not
                                    // against the running counter.
                                    int currMidPeriodFrameIndex = ((midPeriodFrameIndexes.Contains(i)) ? 1 : 0);
                                    // Every frame of the entry is added for the same point; with 3
                                    // frames the frame numbers passed are 1, 2 and 3.
                                    ret = TesterAlgo.addCalibrationPoint(imagePtr, calibPoint.X, calibPoint.Y, frameCounterForCalibration, currMidPeriodFrameIndex, 1, logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize);
                                    SetQualityValues(currImageQ, currHeadMov, currFaceRelSize);

                                    // The first failing frame ends the whole entry, after its
                                    // quality figures were already counted by SetQualityValues.
                                    if (ret != 0)
                                    {
                                        throw new TesterAlgoException(ret);
                                    }
                                }
                                else
                                {
                                    // Frames with a negative calibration point are not passed to
                                    // the algorithm, so the counter is stepped back to count only
                                    // frames that were added.
                                    frameCounterForCalibration--;
                                }
                            }
                            else
                            {
                                // The per-point counter is stepped back before the throw, but
                                // calibrationTaskFrameCount keeps the frame.
                                frameCounterForCalibration--;
                                throw new System.Exception(Properties.Resources.webCamException);
                            }
                        }
                    }
                    // The counter advances only after a complete entry. An exception skips this
                    // line, so the same entry would be used again.
                    calibrationOnVideoCounter++;
                }
                else
                {
                    // When every entry has been used, the webcam exception resource message is
                    // raised, so an extra screen ends with an error alert.
                    throw new System.Exception(Properties.Resources.webCamException);
                }
            }
            catch (TesterAlgoException e)
            {
                // Messages are appended, so several failures within one task all appear in the
                // alert. An algorithm error becomes a warning and anything else becomes an error.
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.WarningMessage;
                alert.StackTrace = e.StackTrace;
            }
            catch (Exception e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.ErrorMessage;
                alert.StackTrace = e.StackTrace;
            }
            finally
            {
                // Nothing in these threads clears the alert between screens, so once one screen
                // fails, every later screen of the task also takes the mid-task branch below: the
                // task is finished and logged again and the callback is told again. Calibration
                // threads never raise attemptCount, so that branch depends only on the stored
                // count and a pending alert. Without an alert, only the last screen finishes the
                // task, and then without the callback.
                AnalysisStartedSync = false;

                // Check that we can still do calibration first
                if (attemptCount <= Properties.Settings.Default.max_attempt_count && alert.Message != "")
                {
                    // and then finish with output
                    taskStopTime = DateTime.Now;
                    FinishCalibrationTask(taskOutput, taskStartTime, taskStopTime);
                    DoRecalibrateIfHeadMovedAction(alert, "");
                }
                else if (isLastScreenInTask == true)
                {
                    taskStopTime = DateTime.Now;
                    FinishCalibrationTask(taskOutput, taskStartTime, taskStopTime);
                }
            }
        }

        private void CalibrateOnlineOnVideo(string[] videosFolderPath, string[] midPeriodGazesFolderPath, int logErrors, string taskOutput, bool isFirstScreenInTask, bool isLastScreenInTask)
        {
            int ret = 0;
            int frameCounterForCalibration = 0;
            AnalysisStartedSync = true;

            //Log
            double currImageQ = 0;
            double currHeadMov = 0;
            double currFaceRelSize = 0;

            IntPtr imagePtr = IntPtr.Zero;
            try
            {
                if (isFirstScreenInTask == true)
                {
                    ResetTaskFields();
                    // As in the frame replay, the task start is taken from the clock.
                    taskStartTime = DateTime.Now;
                    if (Properties.Settings.Default.debug_mode)
                    {
                        File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Calibration " + taskOutput + " started..." + Environment.NewLine);
                    }
                }

                // calibrationOnVideoCounter indexes the array of videos; once every video has been
                // used, the next call fails with the webcam exception resource message.
                if (calibrationOnVideoCounter < videosFolderPath.Length)
                {
                    string currCalibVideoFilePath = videosFolderPath[calibrationOnVideoCounter];

                    // Find which serialized file contains mid period gaze indexes
                    string midPeriodGazesPath = "";
                    List<int> midPeriodFrameIndexes = null;
                    for (int i = 0; i < midPeriodGazesFolderPath.Length; i++)
                    {
                        // Index files are matched to the video by file name without extension; the
                        // first match is used and any later ones are ignored.
                        if (Path.GetFileNameWithoutExtension(midPeriodGazesFolderPath[i]) == Path.GetFileNameWithoutExtension(currCalibVideoFilePath))
                        {
                            midPeriodGazesPath = midPeriodGazesFolderPath[i];
                            break;
                        }                        
                    }
                    // With no match the indexes stay null and the middle-third rule below decides
                    // the flag.
                    if (midPeriodGazesPath != "")
                    {                        
                        // The index file holds one List<int> for this video, unlike the dictionary
                        // that the frame replay loads.
                        midPeriodFrameIndexes = (List<int>)Helper.DeserializeObjectFromFile(midPeriodGazesPath);
                    }                    
                    // The point is parsed from the video path, so a video named with a negative
                    // coordinate adds no frames to the algorithm.
                    Point calibPoint = Helper.GetCoordsFromVideoName(videosFolderPath[calibrationOnVideoCounter]);

                    using (VideoFileReader videoFileReader = new VideoFileReader())
                    {
                        videoFileReader.Open(videosFolderPath[calibrationOnVideoCounter]);
                        // The loop runs up to FrameCount as reported by the reader; a null frame
                        // is skipped but still uses up its index i, the value compared with the
                        // saved positions.
                        for (int i = 0; i < videoFileReader.FrameCount; i++)
                        {
                            Bitmap tempFrame = videoFileReader.ReadVideoFrame();
                            if (tempFrame != null)
                            {
                                // Decoded frames are rotated 180 degrees and flipped on X before
                                // conversion, the same treatment the check frame gets.
                                tempFrame.RotateFlip(RotateFlipType.Rotate180FlipX); 
                                imagePtr = Helper.ByteArrayToIntPtr(Helper.BitmapToBytes(tempFrame), true);//Rotated because we are reading video
                                tempFrame.Dispose();
                                // As in the frame replay, the per-point counter restarts with each
                                // call while the task counter keeps growing.
                                frameCounterForCalibration++;
                                calibrationTaskFrameCount++;

                                if (imagePtr != IntPtr.Zero)
                                {
                                    if (calibPoint.X >= 0 && calibPoint.Y >= 0)
                                    {
                                        int currMidPeriodFrameIndex = 0;
                                        if (midPeriodFrameIndexes != null)
                                        {
                                            currMidPeriodFrameIndex = ((midPeriodFrameIndexes.Contains(i)) ? 1 : 0);
                                        }
                                        else
                                        {
                                            // Without saved indexes, the middle third of the
                                            // video's frames is used instead, with both bounds
                                            // exclusive. For 90 frames, indexes 31 to 59 get flag
                                            // 1.
                                            currMidPeriodFrameIndex = ((i > ((double)videoFileReader.FrameCount / 3) && i < (((double)videoFileReader.FrameCount * 2) / 3)) ? 1 : 0);
                                        }                                        
                                        ret = TesterAlgo.addCalibrationPoint(imagePtr, calibPoint.X, calibPoint.Y, frameCounterForCalibration, currMidPeriodFrameIndex, 1, logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize);
                                        SetQualityValues(currImageQ, currHeadMov, currFaceRelSize);

                                        if (ret != 0)
                                        {
                                            throw new TesterAlgoException(ret);
                                        }
                                    }
                                    else
                                    {
                                        frameCounterForCalibration--;
                                    }
                                }
                                else
                                {
                                    frameCounterForCalibration--;
                                    throw new System.Exception(Properties.Resources.webCamException);
                                }
                            }
                        }
                    }
                    // The video index advances only when the video was read to the end without an
                    // exception, so a failed video is read again on the next call.
                    calibrationOnVideoCounter++;
                }
                else
                {
                    throw new System.Exception(Properties.Resources.webCamException);
                }
            }
            catch (TesterAlgoException e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.WarningMessage;
                alert.StackTrace = e.StackTrace;
            }
            catch (Exception e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.ErrorMessage;
                alert.StackTrace = e.StackTrace;
            }
            finally
            {
                AnalysisStartedSync = false;

                // Check that we can still do calibration first
                if (attemptCount <= Properties.Settings.Default.max_attempt_count && alert.Message != "")
                {
                    // and then finish with output
                    taskStopTime = DateTime.Now;
                    FinishCalibrationTask(taskOutput, taskStartTime, taskStopTime);
                    DoRecalibrateIfHeadMovedAction(alert, "");
                }
                else if (isLastScreenInTask == true)
                {
                    taskStopTime = DateTime.Now;
                    FinishCalibrationTask(taskOutput, taskStartTime, taskStopTime);
                }
            }
        }

        private void CalibrateOnline(int logErrors, int calibPointX, int calibPointY, int timeout, DateTime stimuliStartTime, string taskOutput, bool isFirstScreenInTask, bool isLastScreenInTask)
        {
            // Frames and mid-period positions for this point are collected locally and moved into
            // the shared dictionaries in the finally block.
            List<byte[]> calibFrames = new List<byte[]>();
            List<int> midPeriodFrameIndexes = new List<int>();
            // The key embeds the point coordinates in brackets, and replay reads the calibration
            // point back from the name.
            string calibVideoFilePathName = "calibVideo[" + calibPointX + ", " + calibPointY + "]";
            // The recording size from settings fixes how many bytes are copied from each webcam
            // frame.
            int imageWidth = Properties.Settings.Default.rec_image_width;
            int imageHeight = Properties.Settings.Default.rec_image_height;

            int ret = 0;
            // frameCounter numbers the frames passed to the algorithm and is stepped back for
            // skipped ones; frameCounterForAddingArray numbers only stored frames and so gives
            // their list positions.
            int frameCounter = 0;
            int frameCounterForAddingArray = 0;
            AnalysisStartedSync = true;
            //Log
            double currImageQ = 0;
            double currHeadMov = 0;
            double currFaceRelSize = 0;

            IntPtr imagePtr = IntPtr.Zero;
            try
            {
                if (isFirstScreenInTask == true)
                {
                    ResetTaskFields();
                    taskStartTime = stimuliStartTime;
                    if (Properties.Settings.Default.debug_mode)
                    {
                        File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Calibration " + taskOutput + " started..." + Environment.NewLine);
                    }

                    // Fresh dictionaries are created only on the first screen, so later screens
                    // add their points to the same ones until the last screen writes them out.
                    if(Properties.Settings.Default.writeImagesToVideo || Properties.Settings.Default.writeImagesToSerializedFile)
                    {
                        videoFilesAndFrames = new Dictionary<string, List<byte[]>>();
                        videoFilesAndMidPeriodFrameIndexes = new Dictionary<string, List<int>>();
                    }
                }

                // This is one third of the stimulus timeout in milliseconds, computed in integer
                // arithmetic before it is stored as a double. A timeout of 9 gives 3000 and a
                // timeout of 10 gives 3333.
                double oneThirdTimeoutMs = timeout * 1000 / 3;
                // The loop has no end of its own; it stops when the flag is cleared from outside
                // or when a frame throws.
                while (AnalysisStartedSync)
                {
                    // nextImage is called before reading CurrentImagePtr, so each pass works on
                    // the frame it just fetched.
                    webCamReader.nextImage();
                    frameCounter++;
                    imagePtr = webCamReader.CurrentImagePtr;
                    // Every fetched frame counts toward the task rate, including frames skipped
                    // below.
                    calibrationTaskFrameCount++;

                    if (imagePtr != IntPtr.Zero)
                    {
                        if (calibPointX >= 0 && calibPointY >= 0)
                        {
                            // Elapsed time is measured per frame from the stimulus start, not from
                            // the start of this thread.
                            double stimuliElapsedTime = DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds;                            

                            // A frame is flagged as mid-period only when it arrives strictly
                            // inside the middle third of the stimulus. With a 9 s timeout that is
                            // after 3000 ms and before 6000 ms. Frames in the first and last
                            // thirds are still passed in, but with flag 0.
                            int midPeriodFrameIndex = ((stimuliElapsedTime > oneThirdTimeoutMs && stimuliElapsedTime < 2 * oneThirdTimeoutMs) ? 1 : 0);
                            ret = TesterAlgo.addCalibrationPoint(imagePtr, calibPointX, calibPointY, frameCounter, midPeriodFrameIndex, 1, logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize);
                            SetQualityValues(currImageQ, currHeadMov, currFaceRelSize);

                            if ((Properties.Settings.Default.writeImagesToVideo || Properties.Settings.Default.writeImagesToSerializedFile))
                            {
                                // The byte count assumes a 3-bytes-per-pixel frame at the
                                // recording size. For example, 640 x 480 gives 921600 bytes.
                                byte[] imageByteArray = Helper.IntPtrToByteArray(imagePtr, imageWidth * imageHeight * 3);
                                calibFrames.Add(imageByteArray);
                                if (midPeriodFrameIndex == 1)
                                {
                                    // The index stored here is this frame's position in
                                    // calibFrames. It is not frameCounter, which also counts
                                    // frames that were never stored. This keeps the saved
                                    // mid-period indexes valid when the frames are replayed by
                                    // list position.
                                    midPeriodFrameIndexes.Add(frameCounterForAddingArray);
                                }
                                frameCounterForAddingArray++;
                            }

                            // ret is checked only after the frame was stored, so a frame the
                            // algorithm rejected is still kept in the recording.
                            if (ret != 0)
                            {
                                throw new TesterAlgoException(ret);
                            }
                        }
                        else
                        {
                            // For a negative point nothing is analysed or stored and the counter
                            // steps back, while the loop keeps running until the flag clears.
                            frameCounter--;
                        }
                    }
                    else
                    {
                        frameCounter--;
                        throw new System.Exception(Properties.Resources.webCamException);
                    }
                }
            }
            catch (TesterAlgoException e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.WarningMessage;
                alert.StackTrace = e.StackTrace;
            }
            catch (Exception e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.ErrorMessage;
                alert.StackTrace = e.StackTrace;
            }
            finally
            {
                AnalysisStartedSync = false;
                // The frames are stored in finally so a screen that fails partway still keeps what
                // it captured. Dictionary.Add throws if the same calibration point name occurs
                // twice in one task.
                if (Properties.Settings.Default.writeImagesToVideo || Properties.Settings.Default.writeImagesToSerializedFile)
                {
                    if (calibFrames.Count > 0)
                    {
                        videoFilesAndFrames.Add(calibVideoFilePathName, calibFrames);
                    }
                    if (midPeriodFrameIndexes.Count > 0)
                    {
                        videoFilesAndMidPeriodFrameIndexes.Add(calibVideoFilePathName, midPeriodFrameIndexes);
                    }
                }

                // Check that we can still do calibration first
                if (attemptCount <= Properties.Settings.Default.max_attempt_count && alert.Message != "")
                {
                    // and then finish with output
                    taskStopTime = DateTime.Now;
                    FinishCalibrationTask(taskOutput, taskStartTime, taskStopTime);
                    DoRecalibrateIfHeadMovedAction(alert, "");
                }
                else if (isLastScreenInTask == true)
                {
                    taskStopTime = DateTime.Now;
                    FinishCalibrationTask(taskOutput, taskStartTime, taskStopTime);
                    if (Properties.Settings.Default.writeImagesToVideo)
                    {
                        // Videos and serialized frames are written only after the last screen of
                        // the task, and only on the branch without a pending recalibration.
                        Helper.CreateVideos(videoFilesAndFrames, videoFilesAndMidPeriodFrameIndexes, imageWidth, imageHeight, recVideoFps);
                    }
                    if (Properties.Settings.Default.writeImagesToSerializedFile)
                    {
                        // taskOutput names the serialized output; the replay starters look for
                        // taskOutput with a .bin ending in the input folder.
                        Helper.CreateSerializedImages(videoFilesAndFrames, videoFilesAndMidPeriodFrameIndexes, taskOutput);
                    }
                }
            }
        }

        /// <summary>
        /// In debug mode this appends the pass or fail result to TestCalibration_Success.log before
        /// writing the main log.
        /// </summary>
        public bool FinishTestCalibrationTask(string testCalibName, DateTime start, DateTime stop)
        {
            if (Properties.Settings.Default.debug_mode)
            {
                string str = "";
                if (errorRegularPoint == true)
                {
                    str = "TEST CALIBRATION WASN'T SUCCESSFUL!";
                }
                else
                {
                    str = "Test calibration was successful!";
                }
                // The success log is opened in append mode and closed by the using block; each
                // call adds one framed summary block.
                using (StreamWriter successLog = new StreamWriter(MainWindow.localResultsPath + "\\TestCalibration_Success.log", true))
                {
                    successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                    successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                    successLog.WriteLine(Helper.GetUnixTimestamp());
                    successLog.WriteLine(str);
                    successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                    successLog.WriteLine("-*-*-*-*-*-*-*-*-*-*-*-*-*-*-*-");
                }
                if (isTaskOk() == false)
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Calibration test " + testCalibName + " failed!" + Environment.NewLine);

                }
                else
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Calibration test " + testCalibName + " succeeded!" + Environment.NewLine);
                }
            }
            // LogTestCalibration runs in every mode, after the debug outputs, and the return value
            // repeats isTaskOk.
            LogTestCalibration(MainWindow.mainLogPath, testCalibName, start, stop);

            return isTaskOk();
        }

        private void TestCalibrateOnline(int logErrors, int calibPointX, int calibPointY, DateTime stimuliStartTime, string csvFilePath, string taskOutput, bool isFirstScreenInTask, bool isLastScreenInTask)
        {
            int ret = 0;
            int frameCounter = 0;
            AnalysisStartedSync = true;
            //Log
            int gazeX = -1;
            int gazeY = -1;
            // gazeX and headMovementCode are the two algorithm outputs written to the CSV; the
            // emotion values are received but not written.
            int headMovementCode = -1;
            int headPoseCode = -1;
            // webCamX and webCamY receive the heat-map point that getHeatMap reports after the
            // loop.
            int webCamX = 0;
            int webCamY = 0;

            double currImageQ = 0;
            double currHeadMov = 0;
            double currFaceRelSize = 0;

            IntPtr imagePtr = IntPtr.Zero;

            double feat11 = 0;
            double feat12 = 0;
            double feat13 = 0;
            double feat14 = 0;
            double feat31 = 0;
            double feat32 = 0;
            double feat38 = 0;
            try
            {
                if (isFirstScreenInTask == true)
                {
                    // ResetTaskFields also clears the screenshot and heat-map lists, so they hold
                    // only this task's points.
                    ResetTaskFields();
                    taskStartTime = stimuliStartTime;
                    if (Properties.Settings.Default.debug_mode)
                    {
                        File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Test calibration " + taskOutput + " started..." + Environment.NewLine);
                    }
                }

                // In debug mode each point opens a new block in TestCalibration_Success.log before
                // its screenshot; FinishTestCalibrationTask later adds the summary block.
                if (Properties.Settings.Default.debug_mode)
                {
                    using (StreamWriter sw = new StreamWriter(MainWindow.localResultsPath + "\\TestCalibration_Success.log", true))
                    {
                        sw.WriteLine("********************************************");
                        sw.WriteLine("New test calibration:");
                        sw.WriteLine("-----------------------------");
                    }
                }

                // A blank 24-bit bitmap of the configured screen size serves only as the byte
                // buffer the heat map is written into.
                Bitmap imagesFromTestCalibrationScreen = new Bitmap(screenWidth, screenHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                // The 500 ms pause comes before the screen capture and before the first webcam
                // frame of the point.
                Thread.Sleep(500);
                double left = System.Windows.SystemParameters.VirtualScreenLeft;
                double top = System.Windows.SystemParameters.VirtualScreenTop;
                double width = System.Windows.SystemParameters.PrimaryScreenWidth;
                double height = System.Windows.SystemParameters.PrimaryScreenHeight;
                Bitmap fromScreen;
                fromScreen = new Bitmap((int)width, (int)height);
                Graphics gfx = Graphics.FromImage(fromScreen);
                // The capture takes the primary screen size starting at the virtual screen origin.
                gfx.CopyFromScreen((int)left, (int)top, 0, 0, fromScreen.Size);
                // One screenshot is stored per point and one heat map per point.
                // SaveTestCalibrationImagesAndHeatmaps pairs them by position.
                testCalibtationScreens.Add(new Bitmap(fromScreen));
                // The stored screenshot is a copy, so disposing the Graphics and fromScreen here
                // leaves it intact.
                gfx.Dispose();
                fromScreen.Dispose();
                // Frames are analysed until the flag is cleared from outside; this loop has no
                // time limit of its own.
                while (AnalysisStartedSync)
                {
                    webCamReader.nextImage();
                    frameCounter++;
                    imagePtr = webCamReader.CurrentImagePtr;
                    if (imagePtr != IntPtr.Zero)
                    {
                        ret = TesterAlgo.analyzeImageEmo(imagePtr, 1, 0, 1, ref gazeX, ref gazeY, ref headMovementCode, ref headPoseCode, logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize, ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                        SetQualityValues(currImageQ, currHeadMov, currFaceRelSize);
                        if (ret == 0)
                        {
                            // The lock on this keeps the CSV append from overlapping other
                            // sections that take the same lock.
                            lock (this)
                            {
                                // Each row holds milliseconds since the stimulus started, then the
                                // two integer outputs of the algorithm.
                                File.AppendAllText(csvFilePath, ((int)(DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds)) + ";" + gazeX + ";" + headMovementCode + Environment.NewLine);
                            }
                        }
                        else
                        {
                            // The first algorithm error ends the point before any heat map is
                            // taken.
                            throw new TesterAlgoException(ret);
                        }
                    }
                    else
                    {
                        frameCounter--;
                        throw new System.Exception(Properties.Resources.webCamException);
                    }
                }
                // The heat map is built only if the camera is still reported as working once the
                // loop ends. Otherwise a disconnection error is raised.
                if (webCamReader.CamOk)
                {
                    // The blank bitmap is encoded to bytes here; the array, not the bitmap, is
                    // what the native call fills.
                    byte[] testBytesFromWebCam = Helper.BitmapToBytes(imagesFromTestCalibrationScreen);
                    // The element at index 54 is passed by ref, so the native call receives a
                    // pointer into the buffer starting at that offset and writes the heat map into
                    // the array in place. The buffer is then decoded as an image.
                    TesterAlgo.getHeatMap(ref testBytesFromWebCam[54], ref webCamX, ref webCamY);
                    string heatMapDistMessage = "";
                    // This is the Euclidean distance in pixels between the heat-map point and the
                    // calibration point. For example, an offset of (3, 4) gives 5.
                    double dist = Math.Sqrt((webCamX - calibPointX) * (webCamX - calibPointX) + (webCamY - calibPointY) * (webCamY - calibPointY));
                    // The maximum is kept across all points of the test calibration and is reset
                    // only by ResetTaskFields.
                    if (calibMaxDist < dist)
                    {
                        calibMaxDist = dist;
                    }
                    // The point fails when the distance exceeds this fraction of the screen
                    // height. For example, a height of 1080 with a fraction of 0.05 allows up to
                    // 54 px. One failed point makes errorRegularPoint true for the rest of the
                    // task, until ResetTaskFields runs.
                    if (dist > screenHeight * Properties.Settings.Default.test_calibration_screen_height_percent_th)
                    {
                        errorRegularPoint = true;
                        heatMapDistMessage = "CALIBRATION POINT WASN'T SUCCESSFUL";
                    }
                    else
                    {
                        heatMapDistMessage = "Calibration point was successful";
                    }
                    // The filled buffer is decoded back into a Bitmap over a MemoryStream and kept
                    // in the list until the images are saved or the lists cleared.
                    Bitmap testImageFromWebCam = new Bitmap(new MemoryStream(testBytesFromWebCam));
                    testCalibrationHeatMasks.Add(testImageFromWebCam);
                    // The heat map is reset after each point, so the next point's heat map starts
                    // empty.
                    TesterAlgo.resetHeatMap();

                    if (Properties.Settings.Default.debug_mode)
                    {
                        using (StreamWriter successLog = new StreamWriter(MainWindow.localResultsPath + "\\TestCalibration_Success.log", true))
                        {
                            successLog.WriteLine("-----------------------------");
                            successLog.WriteLine(Helper.GetUnixTimestamp());
                            successLog.WriteLine("dist: " + dist);
                            successLog.WriteLine(heatMapDistMessage);
                            successLog.WriteLine("-----------------------------");
                        }
                    }
                }
                else
                {
                    throw new System.Exception(Properties.Resources.cameraDisconnectedError);
                }
            }
            catch (TesterAlgoException e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.WarningMessage;
                alert.StackTrace = e.StackTrace;
                // Only algorithm errors count as attempts. Webcam and other exceptions set an
                // error alert without increasing attemptCount.
                attemptCount++;
            }
            catch (Exception e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.ErrorMessage;
                alert.StackTrace = e.StackTrace;
            }
            finally
            {
                // An algorithm error here raises attemptCount, so the error that takes it past
                // max_attempt_count skips the mid-task finish and the callback below, and is then
                // logged only if this is the last screen.
                AnalysisStartedSync = false;

                // Check that we can still do calibration first
                if (attemptCount <= Properties.Settings.Default.max_attempt_count && alert.Message != "")
                {
                    // and then finish with output
                    taskStopTime = DateTime.Now;
                    FinishTestCalibrationTask(taskOutput, taskStartTime, taskStopTime);
                    DoRecalibrateIfHeadMovedAction(alert, "");
                }
                else if (isLastScreenInTask == true)
                {
                    taskStopTime = DateTime.Now;
                    FinishTestCalibrationTask(taskOutput, taskStartTime, taskStopTime);
                }
            }
        }

        /// <summary>
        /// Used by all task analysis threads; unlike the calibration finishes it computes no rate
        /// and writes no calibration folder or success log.
        /// </summary>
        public bool FinishTask(string taskName, string taskOutputName, DateTime start, DateTime stop)
        {
            if (Properties.Settings.Default.debug_mode)
            {
                if (isTaskOk() == false)
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";" + taskName + " " + taskOutputName + " failed!" + Environment.NewLine);
                }
                else
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";" + taskName + " " + taskOutputName + " succeeded!" + Environment.NewLine);
                }
            }
            // LogTask runs in every mode, after the debug sequence entry.
            LogTask(MainWindow.mainLogPath, taskName, taskOutputName, start, stop);

            return isTaskOk();
        }

        /// <summary>
        /// Replays one recorded entry per call through the same three branches as AnalyzeOnline,
        /// with the list position as the time column.
        /// </summary>
        private void AnalyzeOnlineOnRecFrames(int logErrors, int eyeGaze, int emotionDetection, string csvGazesFilePath, string csvEmotionsFilePath, DateTime stimuliStartTime, int scrollable,
            int scrollImgW, int scrollImgH, int scrollImgX, bool isVideoTask, string taskName, int stimulusId, string stimulusName,
            string taskOutput, bool isFirstScreenInTask, bool isLastScreenInTask, JSBound jsBound = null)
        {
            int ret = 0;
            int frameCounter = 0;
            AnalysisStartedSync = true;

            int gazeX = -1;
            int gazeY = -1;
            int headMovement = -1;
            int headPoseCode = -1;

            //Log
            double currImageQ = 0;
            double currHeadMov = 0;
            double currFaceRelSize = 0;
            double feat11 = 0;
            double feat12 = 0;
            double feat13 = 0;
            double feat14 = 0;
            double feat31 = 0;
            double feat32 = 0;
            double feat38 = 0;

            IntPtr imagePtr = IntPtr.Zero;
            // Starts at (0, 0) and is replaced by each branch's scaled gaze before any row is
            // written.
            Point currGazePoint = new Point(0, 0);
            try
            {
                if (isFirstScreenInTask == true)
                {
                    ResetTaskFields();
                    taskStartTime = stimuliStartTime;
                    if (Properties.Settings.Default.debug_mode)
                    {
                        File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";" + taskName + " " + taskOutput + " started..." + Environment.NewLine);
                    }
                }

                if (Properties.Settings.Default.debug_mode)
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Stimulus " + stimulusName + " started" + Environment.NewLine);
                }

                // Watch replay uses its own counter, so watch entries and calibration entries are
                // consumed independently.
                if (watchOnVideoCounter < videoFilesAndFrames.Keys.Count)
                {
                    string currWatchVideoFilePath = videoFilesAndFrames.Keys.ElementAt(watchOnVideoCounter);
                    if (videoFilesAndFrames.ContainsKey(currWatchVideoFilePath))
                    {
                        // Frame dimensions come from the key, which AnalyzeOnline builds from the
                        // stimulus image size, so gazes are scaled from the same size as in the
                        // live run.
                        Size originalFrameSize = Helper.GetDimensionsFromVideoName(currWatchVideoFilePath);
                        int originalFrameWidth = originalFrameSize.Width;
                        int originalFrameHeight = originalFrameSize.Height;

                        List<byte[]> watchFrames = videoFilesAndFrames[currWatchVideoFilePath];

                        for (int i = 0; i < watchFrames.Count; i++)
                        {
                            File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + " NAPREDAK[" + i + "/" + watchFrames.Count + "]: " + currWatchVideoFilePath);

                            // A null entry is skipped without advancing frameCounter, while i
                            // still advances.
                            if (watchFrames[i] != null)
                            {
                                frameCounter++;
                                int currentFrameCounter = i;

                                // After attempts are exhausted, the remaining frames are only
                                // paced with a 10 ms sleep and are not analysed.
                                if (attemptCount <= Properties.Settings.Default.max_attempt_count)
                                {
                                    //eye emotion
                                    if (eyeGaze == 1 || emotionDetection == 1)
                                    {
                                        // Recorded frames use false here, as in the calibration
                                        // replay.
                                        imagePtr = Helper.ByteArrayToIntPtr(watchFrames[currentFrameCounter], false); //Record frames need to be rotated
                                        if (imagePtr != IntPtr.Zero)
                                        {
                                            // The scroll branch reads jsBound, which the watch
                                            // starters leave null; it is reached only when
                                            // scrollable is positive.
                                            if (scrollable > 0)
                                            {
                                                //scrollable is 1 for web task. Notice that we are sending real scrollImgW and scrollImgH                                            
                                                ret = TesterAlgo.analyzeImageScrollEmo(imagePtr, eyeGaze, emotionDetection, 0, ref gazeX, ref gazeY, ref headMovement, ref headPoseCode,
                                                    scrollImgW, scrollImgH, Math.Abs(scrollImgX), Math.Abs(jsBound.ScrollYSync), logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize,
                                                    ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                                                // A gaze on a scrolling page is scaled from the
                                                // frame size to the full scroll image, not to the
                                                // screen.
                                                currGazePoint = Helper.ScaleGaze(new Point(gazeX, gazeY), originalFrameWidth, originalFrameHeight, scrollImgW, scrollImgH);
                                            }
                                            else if (isVideoTask)
                                            {
                                                ret = TesterAlgo.analyzeImageEmo(imagePtr, eyeGaze, emotionDetection, 0, ref gazeX, ref gazeY, ref headMovement, ref headPoseCode, logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize, ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                                                // The video branch scales from the player's video
                                                // size and so also reads jsBound.
                                                currGazePoint = Helper.ScaleGaze(new Point(gazeX, gazeY), jsBound.VideoWidth, jsBound.VideoHeight, screenWidth, screenHeight);
                                            }
                                            else
                                            {
                                                ret = TesterAlgo.analyzeImageEmo(imagePtr, eyeGaze, emotionDetection, 0, ref gazeX, ref gazeY, ref headMovement, ref headPoseCode, logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize, ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                                                currGazePoint = Helper.ScaleGaze(new Point(gazeX, gazeY), originalFrameWidth, originalFrameHeight, screenWidth, screenHeight);
                                            }
                                            // Quality figures are recorded before ret is checked,
                                            // so a failing frame still counts toward the
                                            // statistics.
                                            SetQualityValues(currImageQ, currHeadMov, currFaceRelSize);
                                            if (ret == 0)
                                            {
                                                if (eyeGaze == 1)
                                                {
                                                    // Here the first column is the frame's index in the
                                                    // recorded list, not a time.
                                                    File.AppendAllText(csvGazesFilePath, currentFrameCounter + ";" + currGazePoint.X + ";" + currGazePoint.Y + Environment.NewLine);
                                                }
                                                if (emotionDetection == 1)
                                                {
                                                    File.AppendAllText(csvEmotionsFilePath, currentFrameCounter + ";" + feat11.ToString("0.000") + ";" + feat12.ToString("0.000") + ";" + feat13.ToString("0.000") + ";" + feat14.ToString("0.000") + ";" + feat31.ToString("0.000") + ";" + feat32.ToString("0.000") + ";" + feat38.ToString("0.000") + ";" + Environment.NewLine);
                                                }
                                            }
                                            else
                                            {
                                                // On an algorithm error the partial CSVs are deleted
                                                // before the exception is thrown. Delete failures
                                                // are ignored so they cannot hide the original
                                                // error.
                                                try
                                                {
                                                    lock (this)
                                                    {
                                                        File.Delete(csvGazesFilePath);
                                                        File.Delete(csvEmotionsFilePath);
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                                throw new TesterAlgoException(ret);
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                lock (this)
                                                {
                                                    File.Delete(csvGazesFilePath);
                                                    File.Delete(csvEmotionsFilePath);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            frameCounter--;
                                            throw new System.Exception(Properties.Resources.webCamException);
                                        }
                                    }
                                }
                                else
                                {
                                    Thread.Sleep(10);
                                }
                            }
                        }
                    }
                    // The entry counter advances even when no frame was analysed, for example when
                    // attempts were exhausted and the frames were only paced.
                    watchOnVideoCounter++;
                }
                else
                {
                    throw new System.Exception(Properties.Resources.webCamException);
                }

                if (Properties.Settings.Default.debug_mode)
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Stimulus " + stimulusName + " finished" + Environment.NewLine);
                }
            }
            catch (TesterAlgoException e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.WarningMessage;
                alert.StackTrace = e.StackTrace;
                // Algorithm errors during replay use up an attempt exactly as in live analysis.
                attemptCount++;
            }
            catch (Exception e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.ErrorMessage;
                alert.StackTrace = e.StackTrace;
            }
            finally
            {
                // The flag is cleared, unused CSVs are deleted and a dummy stimulus is set before
                // the finish decision. An error that takes attemptCount past the limit skips the
                // mid-task finish and the callback, so the task is logged only on its last screen.
                AnalysisStartedSync = false;
                try
                {
                    lock (this)
                    {
                        // A CSV for a disabled measure (value 0) is deleted so that only the
                        // requested outputs remain.
                        if (eyeGaze == 0)
                        {
                            File.Delete(csvGazesFilePath);
                        }
                        if (emotionDetection == 0)
                        {
                            File.Delete(csvEmotionsFilePath);
                        }
                    }
                }
                catch
                {
                }
                // Once attempts are exhausted, a stimulus with a positive id is replaced by a
                // dummy through DataManager.
                if (attemptCount > Properties.Settings.Default.max_attempt_count && stimulusId > 0)
                {
                    dataManager.SetDummyStimuli(stimulusId);
                }
                // Check that we can still do calibration first
                if (attemptCount <= Properties.Settings.Default.max_attempt_count && alert.Message != "")
                {
                    // and then finish with output
                    taskStopTime = DateTime.Now;
                    FinishTask(taskName, taskOutput, taskStartTime, taskStopTime);
                    DoRecalibrateIfHeadMovedAction(alert, "");
                }
                else if (isLastScreenInTask == true)
                {
                    taskStopTime = DateTime.Now;
                    FinishTask(taskName, taskOutput, taskStartTime, taskStopTime);
                }
            }
        }

        private void AnalyzeOnlineOnVideo(string videoPath, int logErrors, int eyeGaze, int emotionDetection, string csvGazesFilePath, string csvEmotionsFilePath, DateTime stimuliStartTime, int scrollable,
            int scrollImgW, int scrollImgH, int scrollImgX, bool isVideoTask, string taskName, int stimulusId, string stimulusName,
            string taskOutput, bool isFirstScreenInTask, bool isLastScreenInTask, JSBound jsBound = null)
        {
            File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Task inside 1!");

            int ret = 0;
            int frameCounter = 0;
            AnalysisStartedSync = true;

            int gazeX = -1;
            int gazeY = -1;
            int headMovement = -1;
            int headPoseCode = -1;

            //Log
            double currImageQ = 0;
            double currHeadMov = 0;
            double currFaceRelSize = 0;
            double feat11 = 0;
            double feat12 = 0;
            double feat13 = 0;
            double feat14 = 0;
            double feat31 = 0;
            double feat32 = 0;
            double feat38 = 0;

            IntPtr imagePtr = IntPtr.Zero;
            Point currGazePoint = new Point(0, 0);
            try
            {
                if (isFirstScreenInTask == true)
                {
                    ResetTaskFields();
                    taskStartTime = stimuliStartTime;
                    if (Properties.Settings.Default.debug_mode)
                    {
                        File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";" + taskName + " " + taskOutput + " started..." + Environment.NewLine);
                    }
                }

                if (Properties.Settings.Default.debug_mode)
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Stimulus " + stimulusName + " started" + Environment.NewLine);
                }
                using (VideoFileReader videoFileReader = new VideoFileReader())
                {
                    videoFileReader.Open(videoPath);

                    // The original frame size is read from the video file name and used as the
                    // source size for gaze scaling.
                    Size originalFrameSize = Helper.GetDimensionsFromVideoName(videoPath);
                    int originalFrameWidth = originalFrameSize.Width;
                    int originalFrameHeight = originalFrameSize.Height;
                    // Every frame the reader returns is passed through, paced by a 10 ms sleep
                    // when attempts are exhausted.
                    for (int i = 0; i < videoFileReader.FrameCount; i++)
                    {
                        Bitmap tempFrame = videoFileReader.ReadVideoFrame();
                        if (tempFrame != null)
                        {
                            frameCounter++;
                            // The row timestamp is the frame's time in milliseconds, taken from
                            // its index and the video frame rate. For example, frame 45 at 30 fps
                            // gives 1500.
                            int currentFrameCounter = (int)((i / (double)videoFileReader.FrameRate) * 1000);

                            if (attemptCount <= Properties.Settings.Default.max_attempt_count)
                            {
                                //eye emotion
                                if (eyeGaze == 1 || emotionDetection == 1)
                                {
                                    // Frames are rotated and converted only when gaze or emotion
                                    // output is requested.
                                    tempFrame.RotateFlip(RotateFlipType.Rotate180FlipX);
                                    imagePtr = Helper.ByteArrayToIntPtr(Helper.BitmapToBytes(tempFrame), true); //Rotated because we are reading video
                                    tempFrame.Dispose();

                                    if (imagePtr != IntPtr.Zero)
                                    {
                                        if (scrollable > 0)
                                        {
                                            //scrollable is 1 for web task. Notice that we are sending real scrollImgW and scrollImgH                                            
                                            ret = TesterAlgo.analyzeImageScrollEmo(imagePtr, eyeGaze, emotionDetection, 0, ref gazeX, ref gazeY, ref headMovement, ref headPoseCode,
                                                scrollImgW, scrollImgH, Math.Abs(scrollImgX), Math.Abs(jsBound.ScrollYSync), logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize,
                                                ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                                            // Scroll gazes are scaled from the size in the video
                                            // name to the scroll image size, as in the frame
                                            // replay.
                                            currGazePoint = Helper.ScaleGaze(new Point(gazeX, gazeY), originalFrameWidth, originalFrameHeight, scrollImgW, scrollImgH);
                                        }
                                        else if (isVideoTask)
                                        {
                                            ret = TesterAlgo.analyzeImageEmo(imagePtr, eyeGaze, emotionDetection, 0, ref gazeX, ref gazeY, ref headMovement, ref headPoseCode, logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize, ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                                            currGazePoint = Helper.ScaleGaze(new Point(gazeX, gazeY), jsBound.VideoWidth, jsBound.VideoHeight, screenWidth, screenHeight);
                                        }
                                        else
                                        {
                                            ret = TesterAlgo.analyzeImageEmo(imagePtr, eyeGaze, emotionDetection, 0, ref gazeX, ref gazeY, ref headMovement, ref headPoseCode, logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize, ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                                            currGazePoint = Helper.ScaleGaze(new Point(gazeX, gazeY), originalFrameWidth, originalFrameHeight, screenWidth, screenHeight);
                                        }
                                        SetQualityValues(currImageQ, currHeadMov, currFaceRelSize);
                                        if (ret == 0)
                                        {
                                            if (eyeGaze == 1)
                                            {
                                                File.AppendAllText(csvGazesFilePath, currentFrameCounter + ";" + currGazePoint.X + ";" + currGazePoint.Y + Environment.NewLine);
                                            }
                                            if (emotionDetection == 1)
                                            {
                                                File.AppendAllText(csvEmotionsFilePath, currentFrameCounter + ";" + feat11.ToString("0.000") + ";" + feat12.ToString("0.000") + ";" + feat13.ToString("0.000") + ";" + feat14.ToString("0.000") + ";" + feat31.ToString("0.000") + ";" + feat32.ToString("0.000") + ";" + feat38.ToString("0.000") + ";" + Environment.NewLine);
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                lock (this)
                                                {
                                                    File.Delete(csvGazesFilePath);
                                                    File.Delete(csvEmotionsFilePath);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            throw new TesterAlgoException(ret);
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            lock (this)
                                            {
                                                File.Delete(csvGazesFilePath);
                                                File.Delete(csvEmotionsFilePath);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        frameCounter--;
                                        throw new System.Exception(Properties.Resources.webCamException);
                                    }
                                }
                            }
                            else
                            {
                                Thread.Sleep(10);
                            }
                        }
                    }
                }

                if (Properties.Settings.Default.debug_mode)
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Stimulus " + stimulusName + " finished" + Environment.NewLine);
                }
            }
            catch (TesterAlgoException e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.WarningMessage;
                alert.StackTrace = e.StackTrace;
                attemptCount++;
            }
            catch (Exception e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.ErrorMessage;
                alert.StackTrace = e.StackTrace;
            }
            finally
            {
                AnalysisStartedSync = false;
                try
                {
                    lock (this)
                    {
                        if (eyeGaze == 0)
                        {
                            File.Delete(csvGazesFilePath);
                        }
                        if (emotionDetection == 0)
                        {
                            File.Delete(csvEmotionsFilePath);
                        }
                    }
                }
                catch
                {
                }
                // Same rule as the other task threads: exhausted attempts replace a stimulus with
                // a positive id by a dummy, before the finish decision below.
                if (attemptCount > Properties.Settings.Default.max_attempt_count && stimulusId > 0)
                {
                    dataManager.SetDummyStimuli(stimulusId);
                }
                // Check that we can still do calibration first
                if (attemptCount <= Properties.Settings.Default.max_attempt_count && alert.Message != "")
                {
                    // and then finish with output
                    taskStopTime = DateTime.Now;
                    FinishTask(taskName, taskOutput, taskStartTime, taskStopTime);
                    DoRecalibrateIfHeadMovedAction(alert, "");
                }
                else if (isLastScreenInTask == true)
                {
                    taskStopTime = DateTime.Now;
                    FinishTask(taskName, taskOutput, taskStartTime, taskStopTime);
                }
            }
        }

        private void AnalyzeOnline(int logErrors, int eyeGaze, int emotionDetection, string csvGazesFilePath, string csvEmotionsFilePath, DateTime stimuliStartTime, int imageWidth, int imageHeight, int scrollable,
            int scrollImgW, int scrollImgH, int scrollImgX, bool isVideoTask, string taskName, int stimulusId, string stimulusName,
            string taskOutput, bool isFirstScreenInTask, bool isLastScreenInTask, JSBound jsBound = null)
        {
            File.AppendAllText("LOG_TEST_DEBUG.txt", Environment.NewLine + DateTime.Now.ToString("dd MM yyyy HH:mm:ss:fff") + "  Task inside 1!");

            // Frames of this stimulus are collected locally and added to the shared dictionary in
            // the finally block.
            List<byte[]> frames = new List<byte[]>();
            // The key is the gaze CSV file name followed by the stimulus size in brackets.
            string videoFilePathName = Path.GetFileNameWithoutExtension(csvGazesFilePath) + "[" + imageWidth + ", " + imageHeight + "]";
            int recImageWidth = Properties.Settings.Default.rec_image_width;
            int recImageHeight = Properties.Settings.Default.rec_image_height;
            // Holds the player's current timestamp in seconds, read after each frame that the
            // algorithm accepted in a video task.
            double scrollVideoTimestamp = 0;

            int ret = 0;
            int frameCounter = 0;
            AnalysisStartedSync = true;

            int gazeX = -1;
            int gazeY = -1;
            int headMovement = -1;
            int headPoseCode = -1;

            //Log
            double currImageQ = 0;
            double currHeadMov = 0;
            double currFaceRelSize = 0;
            double feat11 = 0;
            double feat12 = 0;
            double feat13 = 0;
            double feat14 = 0;
            double feat31 = 0;
            double feat32 = 0;
            double feat38 = 0;

            IntPtr imagePtr = IntPtr.Zero;
            Point currGazePoint = new Point(0, 0);
            try
            {
                if (isFirstScreenInTask == true)
                {
                    ResetTaskFields();
                    taskStartTime = stimuliStartTime;
                    if (Properties.Settings.Default.debug_mode)
                    {
                        File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";" + taskName + " " + taskOutput + " started..." + Environment.NewLine);
                    }

                    // Only the frame dictionary is recreated; task recordings keep no mid-period
                    // indexes.
                    if(Properties.Settings.Default.writeImagesToVideo || Properties.Settings.Default.writeImagesToSerializedFile)
                    {
                        videoFilesAndFrames = new Dictionary<string, List<byte[]>>();
                    }
                }

                if (Properties.Settings.Default.debug_mode)
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Stimulus " + stimulusName + " started" + Environment.NewLine);
                }

                bool doOnceStartWritingFramesToVideoWriters = false;

                while (AnalysisStartedSync)
                {
                    webCamReader.nextImage();
                    frameCounter++;
                    // Elapsed stimulus time is computed on every pass, before the attempt check,
                    // and becomes the time column of rows for tasks other than video.
                    int stimulusCurrent = (int)(DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds);

                    // The loop keeps running until the flag is cleared even when attempts are
                    // exhausted; it only stops analysing.
                    if (attemptCount <= Properties.Settings.Default.max_attempt_count)
                    {
                        //eye emotion
                        if (eyeGaze == 1 || emotionDetection == 1)
                        {
                            imagePtr = webCamReader.CurrentImagePtr;

                            if (imagePtr != IntPtr.Zero)
                            {
                                // The frame is stored before analysis, so frames the algorithm
                                // rejects still reach the recording; only frames with a non-zero
                                // pointer and an enabled output are stored.
                                if (Properties.Settings.Default.writeImagesToVideo || Properties.Settings.Default.writeImagesToSerializedFile)
                                {
                                    byte[] imageByteArray = Helper.IntPtrToByteArray(imagePtr, recImageWidth * recImageHeight * 3);
                                    frames.Add(imageByteArray);
                                }

                                if (scrollable > 0)
                                {
                                    //scrollable is 1 for web task. Notice that we are sending real scrollImgW and scrollImgH                                            
                                    ret = TesterAlgo.analyzeImageScrollEmo(imagePtr, eyeGaze, emotionDetection, 0, ref gazeX, ref gazeY, ref headMovement, ref headPoseCode,
                                        scrollImgW, scrollImgH, Math.Abs(scrollImgX), Math.Abs(jsBound.ScrollYSync), logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize,
                                        ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                                    // Scroll gazes are scaled from the stimulus size to the full
                                    // scroll image size.
                                    currGazePoint = Helper.ScaleGaze(new Point(gazeX, gazeY), imageWidth, imageHeight, scrollImgW, scrollImgH);
                                }
                                else if (isVideoTask)
                                {
                                    ret = TesterAlgo.analyzeImageEmo(imagePtr, eyeGaze, emotionDetection, 0, ref gazeX, ref gazeY, ref headMovement, ref headPoseCode,
                                        logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize, ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                                    // In a video task the gaze is scaled from the player's video
                                    // size to the screen. In AnalyzeOnline, rows are written only
                                    // when that size is positive.
                                    currGazePoint = Helper.ScaleGaze(new Point(gazeX, gazeY), jsBound.VideoWidth, jsBound.VideoHeight, screenWidth, screenHeight);
                                }
                                else
                                {
                                    ret = TesterAlgo.analyzeImageEmo(imagePtr, eyeGaze, emotionDetection, 0, ref gazeX, ref gazeY, ref headMovement, ref headPoseCode,
                                        logErrors, ref currImageQ, ref currHeadMov, ref currFaceRelSize, ref feat11, ref feat12, ref feat13, ref feat14, ref feat31, ref feat32, ref feat38);
                                    currGazePoint = Helper.ScaleGaze(new Point(gazeX, gazeY), imageWidth, imageHeight, screenWidth, screenHeight);
                                }
                                SetQualityValues(currImageQ, currHeadMov, currFaceRelSize);
                                if (ret == 0)
                                {
                                    if (isVideoTask)
                                    {
                                        // A 5 ms pause comes before the player timestamp is read
                                        // through jsBound.
                                        Thread.Sleep(5);
                                        scrollVideoTimestamp = jsBound.executeJsToGetVideoTimestamp();
                                        // A row is written only for a non-zero player timestamp
                                        // that has not been seen before. Repeated timestamps, for
                                        // instance while the video is not advancing, add nothing
                                        // to the CSVs or to videoTaskEyeGazes.
                                        if (scrollVideoTimestamp != 0)
                                        {
                                            // The inner test repeats the non-zero check and adds
                                            // the duplicate check on videoTaskEyeGazes.
                                            if (scrollVideoTimestamp != 0 && videoTaskEyeGazes.ContainsKey(scrollVideoTimestamp) == false)
                                            {
                                                // The video writers are started once per stimulus,
                                                // at the first frame the algorithm analysed
                                                // successfully. The flag is local, so each new
                                                // stimulus thread starts them again.
                                                if (doOnceStartWritingFramesToVideoWriters == false)
                                                {
                                                    OpenCVCamera.StartWritingFramesToVideoWriters();
                                                    doOnceStartWritingFramesToVideoWriters = true;

                                                    File.AppendAllText(MainWindow.debugVideoLogPath, Helper.GetUnixTimestamp() + " - OpenCVCamera.StartWritingFramesToVideoWriters() - VideoTask;" + Environment.NewLine);
                                                }
                                                lock (this)
                                                {
                                                    // The raw gaze from the algorithm is stored in the
                                                    // dictionary, while the CSV row gets the scaled
                                                    // point.
                                                    videoTaskEyeGazes.Add(scrollVideoTimestamp, new Point(gazeX, gazeY));
                                                    // The player timestamp is in seconds and is written
                                                    // in milliseconds, truncated. For example, 12.3456
                                                    // gives 12345.
                                                    int currentFrameCounter = (int)(scrollVideoTimestamp * 1000);
                                                    if (eyeGaze == 1 && jsBound.VideoWidth > 0 && jsBound.VideoHeight > 0)
                                                    {
                                                        File.AppendAllText(csvGazesFilePath, currentFrameCounter + ";" + currGazePoint.X + ";" + currGazePoint.Y + Environment.NewLine);
                                                    }
                                                    if (emotionDetection == 1)
                                                    {
                                                        File.AppendAllText(csvEmotionsFilePath, currentFrameCounter + ";" + feat11.ToString("0.000") + ";" + feat12.ToString("0.000") + ";" + feat13.ToString("0.000") + ";" + feat14.ToString("0.000") + ";" + feat31.ToString("0.000") + ";" + feat32.ToString("0.000") + ";" + feat38.ToString("0.000") + ";" + Environment.NewLine);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // For non-video tasks the writers start at the first
                                        // successful frame, with no wait for a player timestamp.
                                        if (doOnceStartWritingFramesToVideoWriters == false)
                                        {
                                            OpenCVCamera.StartWritingFramesToVideoWriters();
                                            doOnceStartWritingFramesToVideoWriters = true;

                                            File.AppendAllText(MainWindow.debugVideoLogPath, Helper.GetUnixTimestamp() + " - OpenCVCamera.StartWritingFramesToVideoWriters() - non VideoTask;" + Environment.NewLine);
                                        }
                                        if (eyeGaze == 1)
                                        {
                                            // In live tasks the first column is milliseconds since
                                            // the stimulus started. In replay from recorded frames
                                            // it is the frame index, and in replay from video it
                                            // is milliseconds from the frame rate.
                                            File.AppendAllText(csvGazesFilePath, stimulusCurrent + ";" + currGazePoint.X + ";" + currGazePoint.Y + Environment.NewLine);
                                        }
                                        if (emotionDetection == 1)
                                        {
                                            File.AppendAllText(csvEmotionsFilePath, stimulusCurrent + ";" + feat11.ToString("0.000") + ";" + feat12.ToString("0.000") + ";" + feat13.ToString("0.000") + ";" + feat14.ToString("0.000") + ";" + feat31.ToString("0.000") + ";" + feat32.ToString("0.000") + ";" + feat38.ToString("0.000") + ";" + Environment.NewLine);
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        lock (this)
                                        {
                                            File.Delete(csvGazesFilePath);
                                            File.Delete(csvEmotionsFilePath);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    // On an algorithm error both CSVs are removed before the
                                    // throw, whichever outputs were enabled.
                                    throw new TesterAlgoException(ret);
                                }
                            }
                            else
                            {
                                try
                                {
                                    lock (this)
                                    {
                                        File.Delete(csvGazesFilePath);
                                        File.Delete(csvEmotionsFilePath);
                                    }
                                }
                                catch
                                {
                                }
                                frameCounter--;
                                throw new System.Exception(Properties.Resources.webCamException);
                            }
                        }
                    }
                    else
                    {
                        // With attempts exhausted, frames are still fetched but only paced at 10
                        // ms.
                        Thread.Sleep(10);
                    }
                }

                if (Properties.Settings.Default.debug_mode)
                {
                    File.AppendAllText(MainWindow.sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Stimulus " + stimulusName + " finished" + Environment.NewLine);
                }
            }
            catch (TesterAlgoException e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.WarningMessage;
                alert.StackTrace = e.StackTrace;
                attemptCount++;
            }
            catch (Exception e)
            {
                alert.Message += Environment.NewLine + e.Message;
                alert.AlertType = AlertType.ErrorMessage;
                alert.StackTrace = e.StackTrace;
            }
            finally
            {
                AnalysisStartedSync = false;
                if (Properties.Settings.Default.writeImagesToVideo || Properties.Settings.Default.writeImagesToSerializedFile)
                {
                    if (frames.Count > 0)
                    {
                        // Add throws if the same gaze file name and size occur twice within a
                        // task, just as for calibration points.
                        videoFilesAndFrames.Add(videoFilePathName, frames);
                    }
                }
                try
                {
                    lock (this)
                    {
                        if (eyeGaze == 0)
                        {
                            File.Delete(csvGazesFilePath);
                        }
                        if (emotionDetection == 0)
                        {
                            File.Delete(csvEmotionsFilePath);
                        }
                    }
                }
                catch
                {
                }
                // An error that takes attemptCount past the limit swaps the stimulus here and
                // skips the mid-task finish below; the task is then logged only on its last
                // screen.
                if (attemptCount > Properties.Settings.Default.max_attempt_count && stimulusId > 0)
                {
                    dataManager.SetDummyStimuli(stimulusId);
                }
                // Check that we can still do emotion first
                if (attemptCount <= Properties.Settings.Default.max_attempt_count && alert.Message != "")
                {
                    // and then finish with output
                    taskStopTime = DateTime.Now;
                    FinishTask(taskName, taskOutput, taskStartTime, taskStopTime);
                    DoRecalibrateIfHeadMovedAction(alert, "");
                }
                else if (isLastScreenInTask == true)
                {
                    taskStopTime = DateTime.Now;
                    FinishTask(taskName, taskOutput, taskStartTime, taskStopTime);
                    if (Properties.Settings.Default.writeImagesToVideo)
                    {
                        // Task recordings pass null for the mid-period indexes because only
                        // calibration uses them.
                        Helper.CreateVideos(videoFilesAndFrames, null, recImageWidth, recImageHeight, recVideoFps);
                    }
                    if (Properties.Settings.Default.writeImagesToSerializedFile)
                    {
                        Helper.CreateSerializedImages(videoFilesAndFrames, null, taskOutput);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one block per finish call, so a task that finishes mid-task and again on its last
        /// screen gets several blocks with the same start time.
        /// </summary>
        private void LogCalibration(string filePath, string calibOutput, DateTime startTime, DateTime endTime)
        {
            // The conditional yields alert.Message in both cases, so an empty message prints an
            // empty Error line.
            string logMessage = (alert.Message != "" ? alert.Message : "");
            double qualityMean = 0;
            // The means stay 0 when no sample was taken, which avoids dividing by zero.
            if (imageQualityCount > 0)
            {
                qualityMean = imageQualitySum / imageQualityCount;
            }
            double headMovMean = 0;
            if (headMovementCount > 0)
            {
                headMovMean = headMovementSum / headMovementCount;
            }
            double headSizeRatioMean = 0;
            if (headSizeRatioCount > 0)
            {
                headSizeRatioMean = headSizeRatioSum / headSizeRatioCount;
            }

            // Times are written as Unix timestamps through Helper.GetUnixTimestamp.
            File.AppendAllText(filePath, Environment.NewLine + "CALIBRATION: " + calibOutput + Environment.NewLine
                + "Start time: " + Helper.GetUnixTimestamp(startTime) + Environment.NewLine
                + "End time: " + Helper.GetUnixTimestamp(endTime) + Environment.NewLine
                + "Image quality on start: " + imageQualityStart + Environment.NewLine
                + "Image quality minimum value: " + imageQualityMin + Environment.NewLine
                + "Image quality mean value: " + qualityMean + Environment.NewLine
                + "Head movement maximum value: " + headMovementMax + Environment.NewLine
                + "Head movement mean value: " + headMovMean + Environment.NewLine
                + "Head size ratio maximum value: " + headSizeRatioMax + Environment.NewLine
                + "Head size ratio mean value: " + headSizeRatioMean + Environment.NewLine
                + "Calibration reprojection error mean value: " + calibReMean + Environment.NewLine
                + "Calibration reprojection error outliers count: " + calibReOutliersCount + Environment.NewLine
                + "Error: " + logMessage + Environment.NewLine);
        }

        /// <summary>
        /// Compared with LogCalibration it drops the start quality and the reprojection figures and
        /// adds the maximum heat-map distance and the pass flag, the inverse of errorRegularPoint,
        /// so one failed point prints False.
        /// </summary>
        private void LogTestCalibration(string filePath, string testCalibOutput, DateTime startTime, DateTime endTime)
        {
            string logMessage = (alert.Message != "" ? alert.Message : "");
            double qualityMean = 0;
            if (imageQualityCount > 0)
            {
                qualityMean = imageQualitySum / imageQualityCount;
            }
            double headMovMean = 0;
            if (headMovementCount > 0)
            {
                headMovMean = headMovementSum / headMovementCount;
            }
            double headSizeRatioMean = 0;
            if (headSizeRatioCount > 0)
            {
                headSizeRatioMean = headSizeRatioSum / headSizeRatioCount;
            }
            File.AppendAllText(filePath, Environment.NewLine + "TEST CALIBRATION: " + testCalibOutput + Environment.NewLine
                 + "Start time: " + Helper.GetUnixTimestamp(startTime) + Environment.NewLine
                 + "End time: " + Helper.GetUnixTimestamp(endTime) + Environment.NewLine
                 + "Image quality minimum value: " + imageQualityMin + Environment.NewLine
                 + "Image quality mean value: " + qualityMean + Environment.NewLine
                 + "Head movement maximum value: " + headMovementMax + Environment.NewLine
                 + "Head movement mean value: " + headMovMean + Environment.NewLine
                 + "Head size ratio maximum value: " + headSizeRatioMax + Environment.NewLine
                 + "Head size ratio mean value: " + headSizeRatioMean + Environment.NewLine
                 + "Calibration maximum distance: " + calibMaxDist + Environment.NewLine
                + "Calibration test successful: " + (!errorRegularPoint) + Environment.NewLine
                 + "Error: " + logMessage + Environment.NewLine);
        }

        /// <summary>
        /// saveDirPath is joined to the file names by plain concatenation, so it must end with a
        /// path separator.
        /// </summary>
        private void SaveTestCalibrationImagesAndHeatmaps(string saveDirPath)
        {
            // The images are saved only when the two lists are the same length. Both lists are
            // cleared in every case.
            if (testCalibtationScreens.Count == testCalibrationHeatMasks.Count)
            {
                for (int i = 0; i < testCalibtationScreens.Count; i++)
                {
                    // Files are numbered by list position from 0; the third point, for example,
                    // gives screen_2.jpg and heatMap_2.jpg.
                    testCalibtationScreens[i].Save(saveDirPath + "screen_" + i + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                    testCalibrationHeatMasks[i].Save(saveDirPath + "heatMap_" + i + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                testCalibtationScreens.Clear();
                testCalibrationHeatMasks.Clear();
            }
            else
            {
                testCalibtationScreens.Clear();
                testCalibrationHeatMasks.Clear();                
            }            
        }

        /// <summary>
        /// The header names the task type in brackets, then the output name; no calibration figures
        /// are written.
        /// </summary>
        private void LogTask(string filePath, string taskName, string taskOutput, DateTime startTime, DateTime endTime)
        {
            string logMessage = (alert.Message != "" ? alert.Message : "");
            double qualityMean = 0;
            if (imageQualityCount > 0)
            {
                qualityMean = imageQualitySum / imageQualityCount;
            }
            double headMovMean = 0;
            if (headMovementCount > 0)
            {
                headMovMean = headMovementSum / headMovementCount;
            }
            double headSizeRatioMean = 0;
            if (headSizeRatioCount > 0)
            {
                headSizeRatioMean = headSizeRatioSum / headSizeRatioCount;
            }
            File.AppendAllText(filePath, Environment.NewLine + "TASK [" + taskName + "]: " + taskOutput + Environment.NewLine
                + "Start time: " + Helper.GetUnixTimestamp(startTime) + Environment.NewLine
                + "End time: " + Helper.GetUnixTimestamp(endTime) + Environment.NewLine
                + "Image quality minimum value: " + imageQualityMin + Environment.NewLine
                + "Image quality mean value: " + qualityMean + Environment.NewLine
                + "Head movement maximum value: " + headMovementMax + Environment.NewLine
                + "Head movement mean value: " + headMovMean + Environment.NewLine
                + "Head size ratio maximum value: " + headSizeRatioMax + Environment.NewLine
                + "Head size ratio mean value: " + headSizeRatioMean + Environment.NewLine
                + "Error: " + logMessage + Environment.NewLine);
        }
    }

}
