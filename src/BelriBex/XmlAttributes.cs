/*
 * Reads one task element and an optional stimulus child element from the study XML, turns their
 * attributes into settings, and drives the work for each screen: starting and stopping recordings,
 * starting the analysis thread that matches the task element's name, logging clicks and visited
 * URLs as semicolon-separated CSV lines, and showing a help box. The constructor parses the
 * attributes first and then builds the task's results folder and file paths, which the other
 * methods rely on. During free browsing, URL changes build up in two parallel lists. A background
 * task later cuts the gaze, emotion and click CSVs into one set of files per page, with timestamps
 * rebased to each page's start.
 */
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.IO;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;

namespace BelriBex {
	public class XmlAttributes {
		private DataManager dataManager;



		/// <summary>
		/// The task element; its Name picks the branch in SetRequiredFieldsForAnalysis, LogClicks,
		/// IsSpeedsterScreen and StartAnalysis, and its attributes are read only when it has an
		/// "output" attribute.
		/// </summary>
		private XmlElement currentMainXmlElement;
		/// <summary>
		/// The stimulus element, which may be null; when it is null, all child-level fields keep
		/// their initial values and no bitmap is loaded.
		/// </summary>
		private XmlElement currentChildXmlElement;
		private int id = -1;
		protected string output = "";
		private int childId = -1;
		private string childOutput = "";
		protected string src = "";
		private Bitmap bitmap;
		private bool onlineAnalysis;
		private bool recordVideo;
		private bool recordAudio;
		private bool recordScreen;
		private bool sendFaceVideo;
		private bool sendScreenVideo;
		/// <summary>
		/// Stored as 1 when the attribute is "true" and 0 otherwise, because the analysis start
		/// methods take it as an int flag; emotionDetection follows the same rule.
		/// </summary>
		private int eyeGaze;
		private int emotionDetection;
		private int waitAfterClick;

		public const int videoWidth = 800;
		private double period;

		/// <summary>
		/// Used only when the task element has no "output" attribute; otherwise the parse below
		/// replaces it, and a missing or non-numeric value gives 0.
		/// </summary>
		private int speedsterTimeout = 3;
		private bool predefinedBrowserWidth;

		private bool sendUserId;
		private bool showHelpWindow;
		private bool isTimeline;
		/// <summary>
		/// A value of -1 means no position was given; LoadMessageShowDialog then falls back to a
		/// fixed box near the top-right corner.
		/// </summary>
		private int helpStartPositionX;
		private int helpStartPositionY;
		private int helpWidth;
		private int helpHeight;
		private string helpMessage = "";

		private string csvGazesFilePath = "";
		private string csvEmotionsFilePath = "";
		private string csvClicksFilePath = "";
		private string urlsFilePath = "";
		private string repackVideoInfoPath = "";
		/// <summary>
		/// Milliseconds since stimulus start of the most recent URL change or click; 0 means
		/// nothing has been recorded yet, so the next URL is not written.
		/// </summary>
		private int lastUrlTimestamp;
	
		protected int timeout;

		/// <summary>
		/// Parallel to urls: entry k is the time paired with urls[k] in the _urls.csv file, and
		/// both lists are later used to split the recording files.
		/// </summary>
		private List<int> urlTimestamps;
		private List<string> urls;
		private string taskRecFolder = "";

		private int calibPointX;
		private int calibPointY;
		private int screenWidth;
		private int screenHeight;

		/// <summary>
		/// 1 when the child's scrollable attribute is exactly "vertical" (case-sensitive),
		/// otherwise 0; passed as an int to the click-task analysis.
		/// </summary>
		private int scrollable;
		private string scrollableString = "";

		private int gridW;
		private int gridH;

		public XmlAttributes(DataManager dataManager, XmlElement currentMainXmlElement, XmlElement currentChildXmlElement) {
			this.currentMainXmlElement = currentMainXmlElement;
			this.currentChildXmlElement = currentChildXmlElement;
			screenWidth = (int)SystemParameters.PrimaryScreenWidth;
			screenHeight = (int)SystemParameters.PrimaryScreenHeight;


			// Attribute parsing must come first, because SetRequiredFieldsForAnalysis builds paths
			// from output, childOutput and src and loads the bitmap from src.
			ProccessAttributes();
			SetRequiredFieldsForAnalysis();
			lastUrlTimestamp = 0;

			urls = new List<string>();
			urlTimestamps = new List<int>();

			this.dataManager = dataManager;
		}

		private void ProccessAttributes() {
			// Every Int32.TryParse below writes 0 to its field when the text is not a number, so a
			// bad value such as id="abc" gives 0 rather than the -1 default.
			if (this.currentMainXmlElement.HasAttribute("output")) {
				Int32.TryParse(currentMainXmlElement.HasAttribute("id") ? currentMainXmlElement.GetAttribute("id") : "-1", out this.id);
				this.output = currentMainXmlElement.HasAttribute("output") ? currentMainXmlElement.GetAttribute("output") : "";
				this.onlineAnalysis = currentMainXmlElement.HasAttribute("online_analysis") && currentMainXmlElement.GetAttribute("online_analysis").Trim().ToLower() == "true";
				Int32.TryParse(currentMainXmlElement.HasAttribute("gridW") ? currentMainXmlElement.GetAttribute("gridW") : "0", out this.gridW);
				Int32.TryParse(currentMainXmlElement.HasAttribute("gridH") ? currentMainXmlElement.GetAttribute("gridH") : "0", out this.gridH);
				this.recordVideo = currentMainXmlElement.HasAttribute("record_video") && currentMainXmlElement.GetAttribute("record_video").Trim().ToLower() == "true";
				this.recordAudio = currentMainXmlElement.HasAttribute("record_audio") && currentMainXmlElement.GetAttribute("record_audio").Trim().ToLower() == "true";
				this.recordScreen = currentMainXmlElement.HasAttribute("record_screen") && currentMainXmlElement.GetAttribute("record_screen").Trim().ToLower() == "true";
				this.eyeGaze = currentMainXmlElement.HasAttribute("eye_gaze") && currentMainXmlElement.GetAttribute("eye_gaze").Trim().ToLower() == "true" ? 1 : 0;
				this.emotionDetection = currentMainXmlElement.HasAttribute("emotion_detection") && currentMainXmlElement.GetAttribute("emotion_detection").Trim().ToLower() == "true" ? 1 : 0;
				this.sendFaceVideo = currentMainXmlElement.HasAttribute("send_face_video") && currentMainXmlElement.GetAttribute("send_face_video").Trim().ToLower() == "true";
				this.sendScreenVideo = currentMainXmlElement.HasAttribute("send_screen_video") && currentMainXmlElement.GetAttribute("send_screen_video").Trim().ToLower() == "true";
				this.predefinedBrowserWidth = currentMainXmlElement.HasAttribute("predefinedBrowserWidth") && currentMainXmlElement.GetAttribute("predefinedBrowserWidth").Trim().ToLower() == "true";
				this.sendUserId = currentMainXmlElement.HasAttribute("sendUserId") && currentMainXmlElement.GetAttribute("sendUserId").Trim().ToLower() == "true";
				// An explicit loadPageInProgressBar attribute decides isTimeline; only when it is
				// missing is the flag derived from the child's src below.
				bool hasLoadPageInProgressBar = currentMainXmlElement.HasAttribute("loadPageInProgressBar");
				if(hasLoadPageInProgressBar) {
					this.isTimeline = currentMainXmlElement.GetAttribute("loadPageInProgressBar").Trim().ToLower() == "true";
				}

				this.showHelpWindow = currentMainXmlElement.HasAttribute("showHelpWindow") && currentMainXmlElement.GetAttribute("showHelpWindow").Trim().ToLower() == "true";
				Int32.TryParse(currentMainXmlElement.HasAttribute("speedsterTimeout") ? currentMainXmlElement.GetAttribute("speedsterTimeout") : "0", out this.speedsterTimeout);

				if (this.currentChildXmlElement != null) {
					Int32.TryParse(currentChildXmlElement.HasAttribute("id") ? currentChildXmlElement.GetAttribute("id") : "-1", out this.childId);
					this.childOutput = currentChildXmlElement.HasAttribute("output") ? currentChildXmlElement.GetAttribute("output") : "";
					this.src = currentChildXmlElement.HasAttribute("src") ? currentChildXmlElement.GetAttribute("src") : "";
					// Example: with no loadPageInProgressBar attribute, a src of
					// "pages/timeline/a.png" sets isTimeline to true.
					if(!hasLoadPageInProgressBar) {
						this.isTimeline = (src.Contains("/timeline/"));
					}
					Int32.TryParse(currentChildXmlElement.HasAttribute("timeout") ? currentChildXmlElement.GetAttribute("timeout") : "0", out this.timeout);

					Int32.TryParse(currentChildXmlElement.HasAttribute("calibPointX") ? currentChildXmlElement.GetAttribute("calibPointX") : "0", out this.calibPointX);
					Int32.TryParse(currentChildXmlElement.HasAttribute("calibPointY") ? currentChildXmlElement.GetAttribute("calibPointY") : "0", out this.calibPointY);

					this.scrollableString = currentChildXmlElement.HasAttribute("scrollable") ? currentChildXmlElement.GetAttribute("scrollable") : "";
					if (scrollableString == "vertical") {
						this.scrollable = 1;
					} else {
						this.scrollable = 0;
					}

					Int32.TryParse(currentChildXmlElement.HasAttribute("wait_after_click") ? currentChildXmlElement.GetAttribute("wait_after_click") : "0", out this.waitAfterClick);

					Int32.TryParse(currentChildXmlElement.HasAttribute("helpStartPositionX") ? currentChildXmlElement.GetAttribute("helpStartPositionX") : "-1", out this.helpStartPositionX);
					Int32.TryParse(currentChildXmlElement.HasAttribute("helpStartPositionY") ? currentChildXmlElement.GetAttribute("helpStartPositionY") : "-1", out this.helpStartPositionY);
					Int32.TryParse(currentChildXmlElement.HasAttribute("helpWidth") ? currentChildXmlElement.GetAttribute("helpWidth") : "0", out this.helpWidth);
					Int32.TryParse(currentChildXmlElement.HasAttribute("helpHeight") ? currentChildXmlElement.GetAttribute("helpHeight") : "0", out this.helpHeight);
					this.helpMessage = currentChildXmlElement.HasAttribute("helpMessage") ? currentChildXmlElement.GetAttribute("helpMessage") : "";
				}


			}
		}

		private void SetRequiredFieldsForAnalysis() {
			if (this.currentMainXmlElement.Name == "watchtask" || this.currentMainXmlElement.Name == "clicktask") {
				if (this.currentChildXmlElement != null) {
					// The stimulus image is loaded only for watch and click tasks; its width and
					// height are later passed to the analysis threads and used to scale clicks, so
					// those code paths need it to exist.
					this.bitmap = new System.Drawing.Bitmap(MainWindow.localPath + src);
				}
			}



			// All result files for the task go into a folder named after the task's output
			// attribute under the results path; it is created here if missing, so later appends
			// have somewhere to write.
			this.taskRecFolder = MainWindow.localResultsPath + output + "\\";
			if (!Directory.Exists(taskRecFolder)) {
				Directory.CreateDirectory(taskRecFolder);
			}
			//set current task timing files' names
			this.csvGazesFilePath = taskRecFolder + childOutput + ".csv";
			// All per-stimulus files share the child's output as a base name and differ only by
			// suffix, for example "s1.csv", "s1_emotions.csv", "s1_click.csv" and "s1_urls.csv".
			this.csvEmotionsFilePath = taskRecFolder + childOutput + "_emotions.csv";
			this.csvClicksFilePath = taskRecFolder + childOutput + "_click.csv";
			this.urlsFilePath = taskRecFolder + childOutput + "_urls.csv";
			this.repackVideoInfoPath = taskRecFolder + "repackVideo.info";

		}

		/// <summary>
		/// Starts the recorders the task attributes ask for, in a fixed order: the screen video
		/// writer, then face video, then audio, and finally the screen recording itself. If the
		/// codec code is not positive, an exception is thrown before the matching writer is set up.
		/// When the screen check throws, nothing has been started yet. useFFMpeg must have the same
		/// value here and in StopAllRecordings so that the same face recorder is stopped.
		/// </summary>
		public void StartRecordings(Recorder recorder, bool useFFMpeg, WebCam webCamReader) {
			if (this.recordScreen) {
				string newRecFilePath = taskRecFolder + childOutput + ".mp4";
				if (Helper.GetCodecFourccCode() > 0) {
					OpenCVCamera.InitializeScreenVideoWriter(MainWindow.nonScaledScreenWidth, MainWindow.nonScaledScreenHeight, videoWidth, newRecFilePath, Helper.GetCodecFourccCode());
				} else {
					throw new Exception(Properties.Resources.badCodecException);
				}
			}
			if (this.recordVideo) {
				// With FFmpeg, the recorder writes the face video itself; otherwise an OpenCV face
				// writer at the configured size is set up before StartRecorder is called.
				if (useFFMpeg) {
					recorder.StartFFMpegRecorder(taskRecFolder + childOutput + "_out.mp4", webCamReader);
				} else {
					string newRecFilePath = taskRecFolder + childOutput + "_out.mp4";
					int fourccCode = Helper.GetCodecFourccCode();
					if (fourccCode > 0) {
						OpenCVCamera.InitializeFaceVideoWriter(Properties.Settings.Default.rec_image_width, Properties.Settings.Default.rec_image_height, newRecFilePath, fourccCode);
					} else {
						throw new Exception(Properties.Resources.badCodecException);
					}
					File.AppendAllText(MainWindow.debugVideoLogPath, Helper.GetUnixTimestamp() + " - recorder.StartRecorder()" + Environment.NewLine);
					recorder.StartRecorder(newRecFilePath);
				}
			}

			if (this.recordAudio) {
				recorder.StartAudioRecording(taskRecFolder + childOutput + "_audio.wav");
			}
			if (this.recordScreen) {
				File.AppendAllText(MainWindow.debugVideoLogPath, Helper.GetUnixTimestamp() + " - recorder.ScreenRecord()" + Environment.NewLine);
				recorder.ScreenRecord(taskRecFolder + childOutput + ".mp4");
			}
		}

		/// <summary>
		/// Stops the screen, then the audio, then the face recording, choosing each by the same
		/// flags that StartRecordings used.
		/// </summary>
		public void StopAllRecordings(Recorder recorder, bool useFFMpeg) {
			if (this.recordScreen) {
				File.AppendAllText(MainWindow.debugVideoLogPath, Helper.GetUnixTimestamp() + " - recorder.StopScreenRecord()" + Environment.NewLine);
				recorder.StopScreenRecord();
			}
			if (this.recordAudio) {
				recorder.StopAudioRecording();
			}
			if (this.recordVideo) {
				if (useFFMpeg) {
					recorder.StopFFMpegRecorder();
				} else {
					File.AppendAllText(MainWindow.debugVideoLogPath, Helper.GetUnixTimestamp() + " - recorder.StopRecorder()" + Environment.NewLine);
					recorder.StopRecorder();
				}
			}
		}

		/// <summary>
		/// Writes the previous event's time paired with the new URL, then starts timing from now.
		/// Example: a first call at 1200 ms writes nothing and stores 1200; a click at 3000 ms
		/// stores 3000; a URL call at 3500 ms writes "3000;url" and adds both values to the lists.
		/// The jsBound parameter is not used here.
		/// </summary>
		public void AddLinksToUrlFileAndLists(string url, DateTime stimuliStartTime, JSBound jsBound = null) {
			if (lastUrlTimestamp > 0) {
				File.AppendAllText(urlsFilePath, lastUrlTimestamp + ";" + url + Environment.NewLine);
				urlTimestamps.Add(lastUrlTimestamp);
				urls.Add(url);
			}
			lastUrlTimestamp = (int)DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds;
		}

		public void LogClicks(DateTime stimuliStartTime, int x, int y, string url="")
		{
		
			// Updating the shared timestamp here means a URL that loads after a click is logged at
			// the click's time.
			lastUrlTimestamp = (int)DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds;
			if (this.currentMainXmlElement.Name == "clicktask")
			{
				// For scrollable stimuli, the screen height is replaced by the value
				// Helper.CheckForScrollImageHeight returns for the bitmap. Helper.ScaleGaze then
				// gets that height with the bitmap size and screen width, and its returned point
				// is logged.
				int screenHeightTemp = screenHeight;
				//upewnij się, że zapisane współrzędne kliknięcia nie różnią się w czasie native i cefa
				string currentScrollable = this.currentChildXmlElement.HasAttribute("scrollable") ? this.currentChildXmlElement.GetAttribute("scrollable") : "";
				if (currentScrollable == "vertical")
				{
					screenHeightTemp = Helper.CheckForScrollImageHeight(this.screenWidth, this.screenHeight, bitmap);
				}
				var newManualClickXY = Helper.ScaleGaze(new System.Drawing.Point(x, y), bitmap.Width, bitmap.Height, this.screenWidth, screenHeightTemp);
				File.AppendAllText(csvClicksFilePath, lastUrlTimestamp + ";" + newManualClickXY.X + ";" + newManualClickXY.Y + Environment.NewLine);
			} else if (this.currentMainXmlElement.Name == "webtask")
			{
				// Web task clicks are logged as raw browser coordinates, without scaling.
				File.AppendAllText(csvClicksFilePath, lastUrlTimestamp + ";" + x + ";" + y + Environment.NewLine);
			}
		}

		/// <summary>
		/// Only web tasks can be speedster screens: true when the screen lasted no more than
		/// speedsterTimeout seconds. Example: with a limit of 3, a 2.5 s screen gives true and a
		/// 3.2 s screen gives false. The measured period is also kept in the field.
		/// </summary>
		public bool IsSpeedsterScreen(DateTime startTime, DateTime endTime) {
			if (this.currentMainXmlElement.Name == "webtask") {
				period = endTime.Subtract(startTime).TotalSeconds;
				if (period <= speedsterTimeout) {
					return true;
				} else {
					return false;
				}
			} else {
				return false;
			}
		}

		/// <summary>
		/// Appends "childOutput;codec;milliseconds" to repackVideo.info in the task folder; this
		/// overload works out the milliseconds from the two times.
		/// </summary>
		public void LogRepackVideo(DateTime startTime, DateTime endTime) {
			int videoRealTime = (int)endTime.Subtract(startTime).TotalMilliseconds;
			File.AppendAllText(repackVideoInfoPath, childOutput + ";" + Properties.Settings.Default.rec_video_fourcc_codec + ";" + videoRealTime + Environment.NewLine);
		}

		public void LogRepackVideo(int videoRealTime) {
			File.AppendAllText(repackVideoInfoPath, childOutput + ";" + Properties.Settings.Default.rec_video_fourcc_codec + ";" + videoRealTime + Environment.NewLine);
		}

		/// <summary>
		/// Chooses the analysis thread by task element name. Each branch passes the CSV paths built
		/// in the constructor. Calibration and watch tasks may read frames from test videos, from
		/// serialized frames or from the live camera, depending on settings. Test calibration runs
		/// only in live mode, and names without a branch do nothing. Click tasks call
		/// jsBound.RestartScroll, so jsBound must not be null for them.
		/// </summary>
		public void StartAnalysis(TaskAnalysis taskAnalysis, int logErrors, DateTime stimuliStartTime, bool isFirstScreenInTask, bool isLastScreenInTask, JSBound jsBound) {
			if (this.currentMainXmlElement.Name == "calibration") {
				// Appending an empty string creates the sequence file if it is missing, so the
				// ReadAllText below does not throw; the CALIBRATION header is then written only
				// once.
				File.AppendAllText(MainWindow.sequenceFilePath, "");
				if (!File.ReadAllText(MainWindow.sequenceFilePath).Contains("CALIBRATION")) {
					File.AppendAllText(MainWindow.sequenceFilePath, "CALIBRATION" + Environment.NewLine);
				}
				if (Properties.Settings.Default.readImagesFromVideo) {
					string[] calibVideos = System.IO.Directory.GetFiles(MainWindow.localPath + "\\" + Properties.Settings.Default.testModeInputFolderName + "\\calibration");
					string[] calibMiddlePeriodsVideos = System.IO.Directory.GetFiles(MainWindow.localPath + "\\" + Properties.Settings.Default.testModeInputFolderName + "\\" + "calibration_midPeriodGazes");
					taskAnalysis.StartCalibrationAnalysisThreadOnVideo(calibVideos, calibMiddlePeriodsVideos, this.output, isFirstScreenInTask, isLastScreenInTask);
				} else if (Properties.Settings.Default.readImagesFromSerializedFile) {
					taskAnalysis.StartCalibrationAnalysisThreadOnRecFrames(this.output, isFirstScreenInTask, isLastScreenInTask);
				} else {
					// The calibration target on screen is computed by
					// Helper.CalculateCalibrationPoint from the child's grid cell, the screen size
					// and the grid size read from the task element.
					System.Drawing.Point calibPoint = Helper.CalculateCalibrationPoint(this.calibPointX, this.calibPointY, this.screenWidth, this.screenHeight, this.gridW, this.gridH);
					taskAnalysis.StartCalibrationAnalysisThread(1, calibPoint.X, calibPoint.Y, this.timeout, stimuliStartTime, this.output, isFirstScreenInTask, isLastScreenInTask);
				}
			} else if (this.currentMainXmlElement.Name == "testcalibration") {
				if (!Properties.Settings.Default.readImagesFromVideo && !Properties.Settings.Default.readImagesFromSerializedFile) {
					System.Drawing.Point calibPoint = Helper.CalculateCalibrationPoint(this.calibPointX, this.calibPointY, this.screenWidth, this.screenHeight, this.gridW, this.gridH);
					string testCalibrationRecFransCsv = taskRecFolder + childOutput + ".csv";
					taskAnalysis.StartTestCalibrationAnalysisThread(logErrors, calibPoint.X, calibPoint.Y, stimuliStartTime, testCalibrationRecFransCsv, this.output, isFirstScreenInTask, isLastScreenInTask);
				}
			} else if (this.currentMainXmlElement.Name == "watchtask") {
				File.AppendAllText(MainWindow.sequenceFilePath, "/" + childOutput + Environment.NewLine);
				if (Properties.Settings.Default.readImagesFromVideo) {
					string[] stimuliFiles = Directory.GetFiles(MainWindow.localPath + "\\" + Properties.Settings.Default.testModeInputFolderName + "\\watch");
					// The test-mode video for this stimulus is looked up among the watch folder's
					// files by the child's output name.
					string videoFilePath = Helper.GetVideoPathFromStimuliName(stimuliFiles, childOutput);
					taskAnalysis.StartWatchTaskAnalysisThreadOnVideo(videoFilePath, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, this.childId, this.childOutput, this.output, isFirstScreenInTask, isLastScreenInTask);
				} else if (Properties.Settings.Default.readImagesFromSerializedFile) {
					taskAnalysis.StartWatchTaskAnalysisThreadOnRecFrames(eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, this.childId, this.childOutput, this.output, isFirstScreenInTask, isLastScreenInTask);
				} else {
					taskAnalysis.StartWatchTaskAnalysisThread(logErrors, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, this.bitmap.Width, this.bitmap.Height, this.childId, this.childOutput, this.output, isFirstScreenInTask, isLastScreenInTask);
				}
			} else if (this.currentMainXmlElement.Name == "clicktask") {
				File.AppendAllText(MainWindow.sequenceFilePath, "/" + this.childOutput + Environment.NewLine);
				// The effective screen height for scrollable images is computed here and passed
				// with the scrollable flag so the thread can map gazes onto the full image.
				int temporaryScreenHeight = Helper.CheckForScrollImageHeight(this.screenWidth, this.screenHeight, bitmap);
				taskAnalysis.StartClickTaskAnalysisThread(logErrors, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, this.bitmap.Width, this.bitmap.Height, this.scrollable, this.screenWidth, temporaryScreenHeight, this.childId, this.childOutput, this.output, isFirstScreenInTask, isLastScreenInTask, jsBound);
				Thread.Sleep(250); // the program needs about 200 ms to calculate; (BASE)
				jsBound.RestartScroll();
			} else if (this.currentMainXmlElement.Name == "videotask") {
				File.AppendAllText(MainWindow.sequenceFilePath, "/" + this.childOutput + Environment.NewLine);
				// Video tasks have no stimulus image, so 0 is passed for the image width and
				// height.
				taskAnalysis.StartVideoTaskAnalysisThread(logErrors, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, 0, 0, this.childId, this.childOutput, this.output, isFirstScreenInTask, isLastScreenInTask, jsBound);
			} else if (this.currentMainXmlElement.Name == "webtask") {
				File.AppendAllText(MainWindow.sequenceFilePath, "/" + this.childOutput + Environment.NewLine);
				// Web pages are analysed as a stimulus WEB_SCREEN_WIDTH wide and as tall as the
				// screen.
				taskAnalysis.StartWebTaskAnalysisThread(logErrors, eyeGaze, emotionDetection, csvGazesFilePath, csvEmotionsFilePath, stimuliStartTime, Helper.WEB_SCREEN_WIDTH, screenHeight, this.screenWidth, this.screenHeight, this.childId, this.childOutput, this.output, isFirstScreenInTask, isLastScreenInTask, jsBound);
			}
		}
		/// <summary>
		/// Returns the child element's id, which is -1 without a child element and 0 when the
		/// attribute is not a number.
		/// </summary>
		public int GetStimulusId() {
			return childId;
		}

		public int GetTimeout() {
			return this.timeout;
		}

		public int GetWaitAfterClick() {
			return this.waitAfterClick;
		}

		public string GetTaskOutput() {
			return this.output;
		}

		public bool GetSendScreenVideo() {
			return this.sendScreenVideo;
		}

		public bool GetSendFaceVideo() {
			return this.sendFaceVideo;
		}

		public string GetSrcLink() {
			return this.src;
		}

		public string GetTaskRecFolder() {
			return this.taskRecFolder;
		}

		public void CloseDialog(BasicMessageBox customMessageBox) {
			if (customMessageBox != null) {
				customMessageBox.Close();
			}
		}

		/// <summary>
		/// Shows a help box only when showHelpWindow is set, and hands the new box back through the
		/// ref parameter so the caller can close it later with CloseDialog. The given position and
		/// size are used only when all four values are above -1. Width and height default to 0, so
		/// a box with a position but no size gets zero size. Otherwise the box is 290×240 at 300 px
		/// from the right edge, for example x = 1620 on a 1920-wide screen.
		/// </summary>
		public void LoadMessageShowDialog(ref BasicMessageBox customMessageBox, DateTime stimuliStartTime, Action goBackChromium, Action<int> loadNextTask) {

			if (showHelpWindow) {
				if (this.helpStartPositionX > -1 && helpStartPositionY > -1 && helpWidth > -1 && helpHeight > -1) {
					customMessageBox = new BasicMessageBox(this.helpStartPositionX, this.helpStartPositionY, this.helpWidth, this.helpHeight, this.helpMessage, this.urlsFilePath, stimuliStartTime, this.output, goBackChromium, loadNextTask);
					customMessageBox.Show();
				} else {
					customMessageBox = new BasicMessageBox(this.screenWidth - 300, 10, 290, 240, this.helpMessage, this.urlsFilePath, stimuliStartTime, this.output, goBackChromium, loadNextTask);
					customMessageBox.Show();

				}
			}
		}

		/// <summary>
		/// Returns the leading timestamp of the last line in the file that has a ";", or 0 if there
		/// is no such line. Negative values are clamped to 0. WriteToNewFiles uses this value as an
		/// offset, so data appended to an existing page file carries on from where that file ended.
		/// </summary>
		private int getLastNormalizedTimestampInFile(string newFilePath) {
			int returnTimestamp = 0;
			StreamReader streamReader = new StreamReader(File.OpenRead(newFilePath));
			string line = streamReader.ReadLine();
			string lastNotEmptyLine = null;
			while (line != null) {
				if (line.IndexOf(";") >= 0) {
					lastNotEmptyLine = line;
				}
				line = streamReader.ReadLine();
			}
			if (lastNotEmptyLine != null) {
				int index = lastNotEmptyLine.IndexOf(";");
				returnTimestamp = int.Parse(lastNotEmptyLine.Substring(0, index));
				if (returnTimestamp < 0) {
					returnTimestamp = 0;
				}
			}
			streamReader.Close();
			return returnTimestamp;
		}

		/// <summary>
		/// Copies lines from the reader into newFilePath while their leading timestamp is at most
		/// maxTimestamp. Each copied timestamp becomes timestamp - lastTimestamp + projection. At
		/// the first later line it stops, stores that line's timestamp in lastTimestamp and returns
		/// the line unwritten so the next segment starts with it. It returns null at the end of the
		/// file or when there is no reader. Example: lastTimestamp 1200, projection 0 and a line
		/// "4800;x" give "3600;x".
		/// </summary>
		private string writeToNewFiles(StreamReader streamReader, string line, string newFilePath, int maxTimestamp, ref int lastTimestamp) {
			if (streamReader == null) {
				return null;
			}

			bool keepWriting = true;
			int projection = 0;
			string testProjectionPath = "";
			// When the target file already exists, rebased timestamps are shifted by its last
			// timestamp so the appended lines do not restart at 0.
			if (File.Exists(newFilePath)) {
				projection = getLastNormalizedTimestampInFile(newFilePath);
			}

			while (line != null && keepWriting) {
				int index = line.IndexOf(";");
				int timestamp = int.Parse(line.Substring(0, index));
				if (timestamp <= maxTimestamp) {
					line = (timestamp - lastTimestamp + projection) + line.Substring(index);
					File.AppendAllText(newFilePath, line + Environment.NewLine);
					if (testProjectionPath != "") {
						File.AppendAllText(testProjectionPath, line + Environment.NewLine);
					}
					line = streamReader.ReadLine();
				} else {
					keepWriting = false;
					lastTimestamp = timestamp;
				}
			}
			return line;
		}

		public bool IsTimelineMockup()
		{
			return this.isTimeline;
		}

		public bool IsPredefinedBrowserWidth()
		{
			return this.predefinedBrowserWidth;
		}

		/// <summary>
		/// Moves each existing gaze, emotion and click CSV to a "_old.csv" copy in resultsDir and
		/// reads it back in one pass. The old "_old" copy is deleted first because File.Move throws
		/// when the target exists. Lines up to timestamps[0] go back to the original path. Each
		/// later segment, up to timestamps[i], goes to the page file returned for urls[i-1], and
		/// the rest goes to the file for the last URL. With an empty timestamps list, nothing is
		/// touched.
		/// </summary>
		public void SplitGazeFilesAndWriteFreeBrowsingStimuli(DataManager dataManager, List<int> timestamps, List<string> urls, string resultsDir, string gazeFilePath, string emotionsFilePath, string clicksFilePath, string taskName) {
			string newGazesFilePath = resultsDir + Path.GetFileNameWithoutExtension(gazeFilePath) + "_old.csv";
			string newEmotionsFilePath = resultsDir + Path.GetFileNameWithoutExtension(emotionsFilePath) + "_old.csv";
			string newClicksFilePath = resultsDir + Path.GetFileNameWithoutExtension(clicksFilePath) + "_old.csv";

			StreamReader streamReaderGaze = null;
			StreamReader streamReaderEmotion = null;
			StreamReader streamReaderClick = null;

			try {
				string line = null;
				string lineE = null;
				string lineC = null;
				int lastGazeTimestamp = 0;
				int lastEmotionTimestamp = 0;
				int lastClickTimestamp = 0;
				if (timestamps.Count > 0) {
					if (File.Exists(gazeFilePath)) {
						if (File.Exists(newGazesFilePath)) {
							File.Delete(newGazesFilePath);
						}
						File.Move(gazeFilePath, newGazesFilePath);
						streamReaderGaze = new StreamReader(newGazesFilePath);
						line = streamReaderGaze.ReadLine();
						line = writeToNewFiles(streamReaderGaze, line, gazeFilePath, timestamps[0], ref lastGazeTimestamp);
					}

					if (File.Exists(emotionsFilePath)) {
						if (File.Exists(newEmotionsFilePath)) {
							File.Delete(newEmotionsFilePath);
						}
						File.Move(emotionsFilePath, newEmotionsFilePath);
						streamReaderEmotion = new StreamReader(newEmotionsFilePath);
						lineE = streamReaderEmotion.ReadLine();
						lineE = writeToNewFiles(streamReaderEmotion, lineE, emotionsFilePath, timestamps[0], ref lastEmotionTimestamp);
					}

					if (File.Exists(clicksFilePath)) {
						if (File.Exists(newClicksFilePath)) {
							File.Delete(newClicksFilePath);
						}
						File.Move(clicksFilePath, newClicksFilePath);
						streamReaderClick = new StreamReader(newClicksFilePath);
						lineC = streamReaderClick.ReadLine();
						lineC = writeToNewFiles(streamReaderClick, lineC, clicksFilePath, timestamps[0], ref lastClickTimestamp);
					}

					string newRecFilePath = "";
					string newEmotionFilePath = "";
					string newClickFilePath = "";
					string page = "";
					string pageFile;
					int urlsCount = timestamps.Count;
					int i;

					// When InsertOrSpliceFreeBrowsingStimuli returns an empty name, that segment
					// is skipped and the readers do not advance. Those lines then go into the next
					// page that is written, with timestamps still rebased to the earlier boundary.
					for (i = 1; i < urlsCount; i++) {
						pageFile = dataManager.InsertOrSpliceFreeBrowsingStimuli(urls[i - 1], i, taskName);
						if (pageFile != "") {
							newRecFilePath = resultsDir + pageFile + ".csv";
							newEmotionFilePath = resultsDir + pageFile + "_emotions.csv";
							newClickFilePath = resultsDir + pageFile + "_click.csv";
							line = writeToNewFiles(streamReaderGaze, line, newRecFilePath, timestamps[i], ref lastGazeTimestamp);
							lineE = writeToNewFiles(streamReaderEmotion, lineE, newEmotionFilePath, timestamps[i], ref lastEmotionTimestamp);
							lineC = writeToNewFiles(streamReaderClick, lineC, newClickFilePath, timestamps[i], ref lastClickTimestamp);
						}
					}
					// The last URL takes every remaining line, since Int32.MaxValue is above any
					// timestamp.
					pageFile = dataManager.InsertOrSpliceFreeBrowsingStimuli(urls[urlsCount - 1], urlsCount, taskName);
					if (pageFile != "") {
						newRecFilePath = resultsDir + "\\" + pageFile + ".csv";
						newEmotionFilePath = resultsDir + "\\" + pageFile + "_emotions.csv";
						newClickFilePath = resultsDir + "\\" + pageFile + "_click.csv";
						writeToNewFiles(streamReaderGaze, line, newRecFilePath, Int32.MaxValue, ref lastGazeTimestamp);
						writeToNewFiles(streamReaderEmotion, lineE, newEmotionFilePath, Int32.MaxValue, ref lastEmotionTimestamp);
						writeToNewFiles(streamReaderClick, lineC, newClickFilePath, Int32.MaxValue, ref lastClickTimestamp);
					}

				}
			} catch (Exception e) {
				// Any failure while splitting is shown in a desktop message box and appended with
				// its stack trace to the errors log, so the task returned by
				// StartSplitGazeFilesAlgoForProgressBar does not fault.
				MessageBox.Show(e.Message, Properties.Resources.error_caption, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
				File.AppendAllText(MainWindow.errorsLogPath, Helper.GetUnixTimestamp() + " " + e.Message + Environment.NewLine + e.StackTrace + Environment.NewLine);
			} finally {
				// The readers hold the "_old" files open, so they are closed here whether or not
				// the split finished.
				if (streamReaderGaze != null) {
					streamReaderGaze.Close();
				}
				if (streamReaderEmotion != null) {
					streamReaderEmotion.Close();
				}
				if (streamReaderClick != null) {
					streamReaderClick.Close();
				}
			}
		}

		/// <summary>
		/// Runs the split on a thread-pool task using this instance's collected URLs and
		/// timestamps, its results folder and CSV paths, and the task output as the task name.
		/// Callers await the returned task; errors are handled inside and not rethrown.
		/// </summary>
		public Task StartSplitGazeFilesAlgoForProgressBar() {
			return Task.Factory.StartNew(() => {
				
					SplitGazeFilesAndWriteFreeBrowsingStimuli(dataManager, urlTimestamps, urls, taskRecFolder, csvGazesFilePath, csvEmotionsFilePath, csvClicksFilePath, output);
				
			});
		}
	}


}
