/*
 * Drives one test run on the UI thread. The Shown handler and the Continue button both call
 * runElements, which walks mainElements from elementIndex and hands each task to runTask. runTask
 * opens the matching task dialog modally, then any follow-up ProgressBarDialog, collects its error
 * and warning text, and starts an uploader process for the task folder when both are empty.
 * elementIndex and startTaskName carry the position between calls. One WebCamReader is created on
 * first use, passed to every task dialog and closed when this form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace PromoTester
{
    /// <summary>
    /// Runs a downloaded test: the main elements of its definition.xml in order, from the task named
    /// startTaskName on (empty or unknown: from the first), each task in its dialog with this one as
    /// owner. An info element shows its image until the tester goes on. DialogResult is OK once every
    /// element ran, Cancel when a task ended with an error or the tester closed the dialog;
    /// StartTaskName is then the task to resume at. Each task writes into a folder of its own, named
    /// by its output, under the recording folder; TaskUploader.exe uploads it once the task ended
    /// well. Only the tester's group of tasks and screens runs (empty lists: all of them).
    /// </summary>
    public partial class InfoMediaDialog : Form
    {
        public struct StimuliInfo
        {
            public string csvOutput;
            public int width;
            public int height;
        }

        private string localPath;
        /// <summary>
        /// Stored one higher than the count passed in, for the attempt now running;
        /// BasicUserAttemptCount keeps the passed value. For example 2 gives AttemptCount 3 and
        /// BasicUserAttemptCount 2, which ImageMediaDialog compares to the limit.
        /// </summary>
        private int attemptCount;
        private string startTaskName;
        private List<int> allStimuliIds;
        private List<XmlElement> mainElements;
        /// <summary>
        /// Position in mainElements of the element to run next; runElements advances it after each
        /// task and nextButton_Click after an info screen.
        /// </summary>
        private int elementIndex;
        private WebCamReader webCamReader;
        private string testFolderName;
        private int[] groupStimuli;
        private bool useWebEmoviewer;
        private bool sendScreenVideo;

        public int AttemptCount { get { return this.attemptCount; } }
        public string StartTaskName { get { return this.startTaskName; } }
        public List<int> AllStimuliIds { get { return this.allStimuliIds; } }
        public int WebTaskCounter { get; set; }
        public int NonSpeedsterCounter { get; set; }
        /// <summary>
        /// Valid only while this dialog has a Form1 owner; task dialogs reach the test reader
        /// through this property.
        /// </summary>
        public UniversalTestReader UniversalTestRdr { get { return ((Form1)this.Owner).UniversalTestReadr; } }
        public TesterType TesterType { get; private set; }
        public int BasicUserAttemptCount { get; private set; }
        public string SequenceFilePath { get; private set; }
        public string SequenceLogFilePath { get; private set; }
        public string LocalResultsPath { get; private set; }
        public string HLog { get; private set; }

        public InfoMediaDialog(string localPath, string webVideoPath, string insightCode, int testId, string name, int attemptCount, int userType, string startTaskName, int[] groupStimuli, string[] groupTasks, bool useWebEmoviewer, bool sendScreenVideo)
        {
            InitializeComponent();
            this.Text = name;
            this.localPath = localPath;
            this.attemptCount = attemptCount + 1;
            this.startTaskName = startTaskName;
            this.allStimuliIds = new List<int>();
            this.TesterType = (TesterType)userType;
            this.BasicUserAttemptCount = attemptCount;
            // For example name Promo and testId 12 give Promo_12, the last folder of the remote
            // upload path.
            this.testFolderName = name + "_" + testId;
            this.groupStimuli = groupStimuli;
            this.useWebEmoviewer = useWebEmoviewer;
            this.sendScreenVideo = sendScreenVideo;

            // The task folders are made in the recording folder; Form1 hands them to the finishing upload.
            this.LocalResultsPath = webVideoPath;
            this.SequenceFilePath = this.LocalResultsPath + "\\sequence.csv";
            this.SequenceLogFilePath = this.LocalResultsPath + "\\sequence.log";
            this.HLog = this.LocalResultsPath + "\\homography.log";

            XmlDocument definition = new XmlDocument();
            using (FileStream definitionStream = File.OpenRead(localPath + "\\definition.xml"))
            {
                definition.Load(definitionStream);
            }
            this.mainElements = VideoMediaDialog.readXmlElements(definition.DocumentElement);
            // As BelriBex's HtmlGenerator.GroupTaskCheck: tasks by their id; info, calibration and survey always stay.
            if (groupTasks.Length > 0)
            {
                // A task stays only if its id attribute is one of groupTasks, compared as exact
                // strings, so "07" does not match "7".
                this.mainElements.RemoveAll(element => Array.IndexOf(groupTasks, element.GetAttribute("id")) < 0 && element.Name != "info"
                    && element.Name != "calibration" && element.Name != "testcalibration" && element.Name != "surveytask");
            }
            // With startTaskName null or empty, or no element whose output equals it, FindIndex
            // returns -1 and the run starts at the first element.
            this.elementIndex = this.mainElements.FindIndex(element => (startTaskName != null) && (startTaskName.Length > 0) && (element.GetAttribute("output") == startTaskName));
            if (this.elementIndex < 0)
            {
                this.elementIndex = 0;
            }
        }

        public void addStimuliId(int stimuliId)
        {
            this.allStimuliIds.Add(stimuliId);
        }

        /// <summary>
        /// A task flag is on when its attribute is "true".
        /// </summary>
        private bool isSet(XmlElement taskElement, string flagName)
        {
            // Case and surrounding spaces are ignored, so " True " is on; a missing attribute
            // reads as "" and is off, as are "1" and "yes".
            return taskElement.GetAttribute(flagName).Trim().ToLower() == "true";
        }

        private void InfoMediaDialog_Shown(object sender, EventArgs e)
        {
            this.runElements();
        }

        private void nextButton_Click(object sender, EventArgs e)
        {
            // Disabled before advancing, so a second click cannot skip an element; runElements
            // enables it again at the next info element.
            this.nextButton.Enabled = false;
            this.elementIndex++;
            this.runElements();
        }

        /// <summary>
        /// Runs the elements from elementIndex on until an info element waits for the tester, a task
        /// is left unfinished (Cancel) or the test ends (OK).
        /// </summary>
        private void runElements()
        {
            try
            {
                // Tasks run one after another inside this loop, each blocking in its own
                // ShowDialog, until an info element, a failure or the end.
                while (this.elementIndex < this.mainElements.Count)
                {
                    XmlElement element = this.mainElements[this.elementIndex];
                    if (element.Name == "info")
                    {
                        this.infoPictureBox.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(this.localPath + "\\" + element.GetAttribute("src"))));
                        this.nextButton.Enabled = true;
                        this.nextButton.Focus();
                        // Returning leaves the dialog open with the info image shown; the Continue
                        // click resumes the walk from the next element.
                        return;
                    }
                    if (!this.runTask(element))
                    {
                        // Setting DialogResult on a modal form closes it; startTaskName still
                        // holds the failed task's output, set in runTask, as the resume point.
                        this.DialogResult = DialogResult.Cancel;
                        return;
                    }
                    this.elementIndex++;
                }
                // Cleared so the caller sees no task to resume at after a complete run.
                this.startTaskName = "";
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception exc)
            {
                // Any exception, for example an unreadable info image, a non-numeric grid size or
                // a web task without screens, is shown, logged with its stack trace, and cancels
                // the run.
                MessageBox.Show(this, exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + exc.Message + " " + exc.StackTrace + Environment.NewLine);
                this.DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Runs one task element in its dialog. Returns false when it ended with an error or warning,
        /// which is shown; the task then stays the one to resume at.
        /// </summary>
        private bool runTask(XmlElement taskElement)
        {
            // The output attribute names the task folder under the recording folder and is also
            // the resume name.
            string output = taskElement.GetAttribute("output");
            string taskResultsPath = this.LocalResultsPath + "\\" + output;
            Directory.CreateDirectory(taskResultsPath);
            List<XmlElement> screens = VideoMediaDialog.readXmlElements(taskElement);
            // As BelriBex's HtmlGenerator.GroupStimuliCheck: a task with screens of the group shows only those.
            List<XmlElement> groupScreens = screens.FindAll(screenElement =>
            {
                int id;
                // An id that does not parse becomes 0 and is kept only if groupStimuli contains 0.
                Int32.TryParse(screenElement.GetAttribute("id"), out id);
                return Array.IndexOf(this.groupStimuli, id) >= 0;
            });
            // When no screen belongs to the group all screens stay; for example groupStimuli {4,
            // 5} with screens 1 and 2 shows both.
            if (groupScreens.Count > 0)
            {
                screens = groupScreens;
            }
            // The primary screen size is passed to each task dialog as the heat mask and gaze
            // scaling size.
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            bool recordVideo = this.isSet(taskElement, "record_video");
            bool recordAudio = this.isSet(taskElement, "record_audio");
            bool eyeGaze = this.isSet(taskElement, "eye_gaze");
            bool emotionDetection = this.isSet(taskElement, "emotion_detection");
            bool faceLandmarks = this.isSet(taskElement, "face_landmarks");
            bool showCursor = this.isSet(taskElement, "showCursor");
            string errorMessage = "";
            string warningMessage = "";
            // Set before the task runs so a failure, or an exception thrown while running it,
            // leaves this task as the resume point.
            this.startTaskName = output;
            if (this.webCamReader == null)
            {
                this.webCamReader = new WebCamReader(Properties.Settings.Default.webCamId);
            }

            // Calibration returns straight from its dialog's result, so it skips the message
            // checks and is never uploaded.
            if (taskElement.Name == "calibration")
            {
                ProgressBarDialog calibrationDialog = new ProgressBarDialog();
                DialogResult calibrationResult = calibrationDialog.ShowDialog(this);
                calibrationDialog.Dispose();
                return calibrationResult == DialogResult.OK;
            }
            else if (taskElement.Name == "testcalibration")
            {
                // gridW and gridH must be integers; otherwise Int32.Parse throws and runElements
                // cancels the run.
                Point grid = new Point(Int32.Parse(taskElement.GetAttribute("gridW")), Int32.Parse(taskElement.GetAttribute("gridH")));
                TestCalibrationMediaDialog t = new TestCalibrationMediaDialog(screens, this.localPath, taskResultsPath, output, grid, this.webCamReader, (int)this.TesterType,
                    recordVideo, recordAudio, eyeGaze, emotionDetection, screen.Width, screen.Height);
                t.ShowDialog(this);
                // The follow-up dialog gets the finished task dialog and its folder, before the
                // calibration figures are logged and the dialog disposed.
                ProgressBarDialog heatMapDialog = new ProgressBarDialog(t, taskResultsPath);
                heatMapDialog.ShowDialog(this);
                heatMapDialog.Dispose();
                t.logTestCalibration(this.SequenceLogFilePath, output, t.start_time, t.image_quality_min, t.image_quality_sum, t.image_quality_count, t.head_movement_max, t.head_movement_sum, t.head_movement_count,
                    t.head_size_ratio_max, t.head_size_ratio_sum, t.head_size_ratio_count, t.calib_max_dist_non_corrected, t.calib_max_dist_corrected, t.calib_success_non_corrected, t.calib_success_corrected, t.errorMessage + t.warningMessage);
                errorMessage = t.errorMessage;
                warningMessage = t.warningMessage;
                t.Dispose();
            }
            else if (taskElement.Name == "videotask")
            {
                VideoMediaDialog v = new VideoMediaDialog(screens, this.localPath, taskResultsPath, 0, output, this.webCamReader,
                    recordVideo, recordAudio, eyeGaze, emotionDetection, faceLandmarks, screen.Width, screen.Height, showCursor);
                v.ShowDialog(this);
                v.logVideoTask(this.SequenceLogFilePath, output, v.start_time, v.image_quality_min, v.image_quality_sum, v.image_quality_count, v.head_movement_max, v.head_movement_sum, v.head_movement_count,
                    v.head_size_ratio_max, v.head_size_ratio_sum, v.head_size_ratio_count, v.errorMessage + v.warningMessage);
                errorMessage = v.errorMessage;
                warningMessage = v.warningMessage;
                v.Dispose();
            }
            else if (taskElement.Name == "watchtask")
            {
                ImageMediaDialog imageDialog = new ImageMediaDialog(screens, this.localPath, taskResultsPath, 0, output, this.webCamReader,
                    recordVideo, recordAudio, eyeGaze, emotionDetection, faceLandmarks, screen.Width, screen.Height, showCursor);
                imageDialog.ShowDialog(this);
                // Built with the finished ImageMediaDialog so it can read the HeatMasks, Images
                // and ImageNames lists before the dialog is disposed.
                ProgressBarDialog heatMapDialog = new ProgressBarDialog(imageDialog, taskResultsPath, 0);
                heatMapDialog.ShowDialog(this);
                heatMapDialog.Dispose();
                errorMessage = imageDialog.errorMessage;
                warningMessage = imageDialog.warningMessage;
                imageDialog.Dispose();
            }
            else if (taskElement.Name == "clicktask")
            {
                ClickableImageMediaDialog clickDialog = new ClickableImageMediaDialog(screens, this.localPath, taskResultsPath, 0, output, this.webCamReader,
                    recordVideo, recordAudio, eyeGaze, emotionDetection, faceLandmarks, screen.Width, screen.Height, showCursor);
                clickDialog.ShowDialog(this);
                ProgressBarDialog heatMapDialog = new ProgressBarDialog(clickDialog, taskResultsPath, 0);
                heatMapDialog.ShowDialog(this);
                heatMapDialog.Dispose();
                errorMessage = clickDialog.errorMessage;
                warningMessage = clickDialog.warningMessage;
                clickDialog.Dispose();
            }
            else if (taskElement.Name == "webtask")
            {
                // A missing or non-numeric speedsterTimeout leaves 0.
                int speedsterTimeout = 0;
                Int32.TryParse(taskElement.GetAttribute("speedsterTimeout"), out speedsterTimeout);
                // Only the first screen is used, its src as the page to open; an empty screen list
                // throws and cancels the run.
                WebTaskMediaDialog webDialog = new WebTaskMediaDialog(screens[0], taskResultsPath, screens[0].GetAttribute("src"), speedsterTimeout, output, this.webCamReader,
                    recordVideo, recordAudio, eyeGaze, emotionDetection, faceLandmarks, screen.Width, screen.Height, showCursor);
                webDialog.ShowDialog(this);
                // Two follow-up dialogs run after the web task, the second with the test reader,
                // output, folder and error log file name.
                ProgressBarDialog closingDialog = new ProgressBarDialog(webDialog, false);
                closingDialog.ShowDialog(this);
                closingDialog.Dispose();
                ProgressBarDialog freeBrowsingDialog = new ProgressBarDialog(this.UniversalTestRdr, webDialog, output, taskResultsPath, Properties.Settings.Default.errorsLogFileName);
                freeBrowsingDialog.ShowDialog(this);
                freeBrowsingDialog.Dispose();
                errorMessage = webDialog.errorMessage;
                warningMessage = webDialog.warningMessage;
                webDialog.Dispose();
            }

            // An element whose name matches none of the branches reaches this point with both
            // messages empty and counts as finished. An error wins over a warning; only errors go
            // to the error log file.
            if (errorMessage.Trim().Length > 0)
            {
                MessageBox.Show(this, errorMessage.Trim(), Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + errorMessage.Trim() + Environment.NewLine);
                return false;
            }
            if (warningMessage.Trim().Length > 0)
            {
                MessageBox.Show(this, warningMessage.Trim(), Properties.Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // A warning also stops the run with Cancel, leaving this task to be resumed.
                return false;
            }
            // Only a task that ended without any message is uploaded; the test calibration folder
            // is zipped first.
            this.startTaskUploader(taskResultsPath, taskElement.Name == "testcalibration");
            return true;
        }

        /// <summary>
        /// Starts TaskUploader.exe for a task's folder as BelriBex's MainWindow.StartTaskUploaderProcess
        /// does: server, folder, user, remote folder, zip (the test calibration), face and screen flags.
        /// </summary>
        private void startTaskUploader(string taskResultsPath, bool zipBeforeUpload)
        {
            UniversalTestReader reader = this.UniversalTestRdr;
            // Remote folder is year/month/user/test folder, each part from the test reader, with a
            // trailing slash.
            string targetPath = reader.YearFolder + "/" + reader.MonthFolder + "/" + reader.User + "/" + this.testFolderName + "/";
            Process uploaderProcess = new Process();
            uploaderProcess.StartInfo.FileName = "TaskUploader.exe";
            // Seven quoted arguments in fixed order; the three flags are passed as 1 or 0.
            uploaderProcess.StartInfo.Arguments = "\"" + Properties.Settings.Default.server_addr + "\" \"" + taskResultsPath + "\" \"" + reader.User + "\" \"" + targetPath + "\" \""
                + (zipBeforeUpload ? 1 : 0) + "\" \"" + (this.useWebEmoviewer ? 1 : 0) + "\" \"" + (this.sendScreenVideo ? 1 : 0) + "\"";
            uploaderProcess.StartInfo.CreateNoWindow = true;
            uploaderProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Start does not wait, so the upload runs alongside the next task.
            uploaderProcess.Start();
        }

        private void InfoMediaDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Null when no task ran, because the camera is only created by runTask.
            if (this.webCamReader != null)
            {
                this.webCamReader.closeWebCamStream();
            }
        }
    }
}
