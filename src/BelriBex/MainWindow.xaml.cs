using CefSharp;
using CefSharp.Wpf;
using BelriBex.Helpers;
using BelriBex.Properties;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

namespace BelriBex
{
    public partial class MainWindow : Window
    {

        public static string repositoryPath = Environment.CurrentDirectory;
        public static string localZipPath = "";
        public static string localPath = "";
        public static string localResultsPath = "";
        public static string generatedPagesPath = "";
        public static string errorsLogPath = "";
        public static string warningsLogPath = "";
        public static string sequenceFilePath = "";
        public static string sequenceLogFilePath = "";
        public static string dataCleaningPath = "";
        public static string mainLogPath = "";
        public static string debugVideoLogPath = "";

        public static int nonScaledScreenWidth = (int)SystemParameters.PrimaryScreenWidth;
        public static int nonScaledScreenHeight = (int)SystemParameters.PrimaryScreenHeight;

        public CalneLiaChromiumWebBrowser chromiumBrowser;

        private IKeyboardHandler defaultKeyboardHandler;

        public SynchronizationContext synchronizationContext;

        private XmlDocument xmlDoc;
        private XmlNavigator xmlNavigator;
        private XmlAttributes currentElementWithAttributes;

        private bool isFirstPage = true;

        string currentUrl = "";
        private string currentTaskName = "";
        private string currentTaskOutput = "";
        private bool noWebCam;

        private WebCam webCamReader;
        private Thread webCamCheckThread;
        DispatcherTimer timer = null;
        DispatcherTimer waitAfterClickTimer = null;
        private BasicMessageBox customMessageBox;
        private bool customMessageBoxShown;

        private JSBound jsBound;

        private TaskAnalysis taskAnalysis;
        private Recorder recorder;

        bool isAlgoInitNeeded; //initial model
        object jsonReplacementsData;

        DateTime screenStartTime = DateTime.MinValue;

        bool isExceptionThrown = false;
        bool isLastScreenInTask = false;
        bool isTimeline = false;
        string exceptionThrownAtUrl = "";
        internal bool isTestClosedOnCloseButton = false;

        string closingMessage = "";
        int speedsterCount = 0;
        int webtaskCount = 0;
        string freeBrowsingCurrentUrl = "";
        private bool isAutoStart;
        private Window loginDialog;
        private DataManager dataManager;
        private bool isFirstScreenInTask;
        private bool isNextPageLoadBlocked;
        List<int> groupStimuliIds;
        int backCounter;
        private List<int> allStimuliIds;
        private Button closeSurveyButton;
        private object sleeper;
        private bool isPageLoaded;
        private ProgressBarWindow frameLoadProgressDialog;

        #region Input

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetCursorPos(int x, int y);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int ShowCursor(bool bShow);

        const int MOUSEEVENTF_LEFTDOWN = 0x02;
        const int MOUSEEVENTF_LEFTUP = 0x04;

        public static void LeftMouseClick(int Xposition, int Yposition)
        {
            // Set the Current cursor position.
            SetCursorPos(Xposition, Yposition);
            mouse_event(MOUSEEVENTF_LEFTDOWN, Xposition, Yposition, 0, 0);
            mouse_event(MOUSEEVENTF_LEFTUP, Xposition, Yposition, 0, 0);
        }
        #endregion

        private void SetNonScaledScreenWidthAndHeight()
        {
            var mainWindowPresentationSource = PresentationSource.FromVisual(this);
            if (mainWindowPresentationSource != null)
            {
                double dpiScaleX = mainWindowPresentationSource.CompositionTarget.TransformToDevice.M11;
                double dpiScaleY = mainWindowPresentationSource.CompositionTarget.TransformToDevice.M22;
                nonScaledScreenWidth = (int)(SystemParameters.PrimaryScreenWidth * dpiScaleX);
                nonScaledScreenHeight = (int)(SystemParameters.PrimaryScreenHeight * dpiScaleY);
            }
        }

        public MainWindow()
        {
            if (File.Exists("autostart.pt"))
            {
                if (File.ReadAllText("autostart.pt").Trim().CompareTo("true") == 0)
                {
                    isAutoStart = true;
                    loginDialog = new LoginWindow();
                }
                else
                {
                    isAutoStart = false;
                    loginDialog = new FullLoginWindow();
                }
            }
            else
            {
                isAutoStart = false;
                loginDialog = new FullLoginWindow();
            }
            if (loginDialog.ShowDialog() == true)
            {
                CefSettings settings = new CefSettings();
                settings.BrowserSubprocessPath = System.IO.Path.GetFullPath("CefSharp.BrowserSubprocess.exe");

                //Enable Remote Debugging (debug builds only: the port lets any local process drive the browser)
#if DEBUG
                settings.RemoteDebuggingPort = 8088;
#endif
                settings.CachePath = System.IO.Path.GetFullPath(@"cache");

                Cef.EnableHighDPISupport();
                Cef.Initialize(settings);

                if (isAutoStart)
                {
                    dataManager = ((LoginWindow)loginDialog).dataManager;
                }
                else
                {
                    ((FullLoginWindow)loginDialog).AddUserToAutoCompleteList();
                    dataManager = ((FullLoginWindow)loginDialog).dataManager;
                }

                chromiumBrowser = new CalneLiaChromiumWebBrowser();

                SetLanguage();
                InitializeComponent();
                closingMessage = Properties.Resources.main_info2;
                gridForChroium.Children.Add(chromiumBrowser);
                repositoryPath = repositoryPath + "\\" + Settings.Default.repository_name + "\\";

                if (!Directory.Exists(repositoryPath))
                {
                    Directory.CreateDirectory(repositoryPath);
                }

                string repositoryUserPath = repositoryPath + dataManager.User + "\\";
                if (!Directory.Exists(repositoryUserPath))
                {
                    Directory.CreateDirectory(repositoryUserPath);
                }

                string testFolder = dataManager.DbData.testName + "_" + dataManager.DbData.testId;

                localPath = repositoryUserPath + testFolder + "\\";
                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath);
                }

                localResultsPath = localPath + Settings.Default.results_folder_name + "\\";
                if (!Directory.Exists(localResultsPath))
                {
                    Directory.CreateDirectory(localResultsPath);
                }
                OpenCVCamera.SetLocalResultsPath(localResultsPath);

                generatedPagesPath = localPath + "test_generated_pages\\";
                if (!Directory.Exists(generatedPagesPath))
                {
                    Directory.CreateDirectory(generatedPagesPath);
                }

                localZipPath = repositoryUserPath + testFolder + ".zip";

                errorsLogPath = localResultsPath + Settings.Default.errors_log_file_name;
                warningsLogPath = localResultsPath + Settings.Default.warnings_log_file_name;
                sequenceFilePath = localResultsPath + Settings.Default.sequence_csv_file_name;
                sequenceLogFilePath = localResultsPath + Settings.Default.sequence_log_file_name;
                dataCleaningPath = localResultsPath + Settings.Default.data_cleaning_path;
                mainLogPath = localResultsPath + Settings.Default.main_log_file_name;
                debugVideoLogPath = localResultsPath + "debug_video_log.log";

                synchronizationContext = SynchronizationContext.Current;
                timer = new DispatcherTimer();
                waitAfterClickTimer = new DispatcherTimer();

                jsBound = new JSBound(this);
                chromiumBrowser.JavascriptObjectRepository.Register("boundAsync", jsBound, isAsync: true, options: null);
                allStimuliIds = new List<int>();

                isAlgoInitNeeded = false;
            }
            else
            {
                if (loginDialog.DialogResult == false)
                {
                    if (dataManager != null)
                    {
                        dataManager.CloseDbConnection();
                    }
                    dataManager = null;
                    Close();
                    return;
                }

                MessageBox.Show(Properties.Resources.main_loginError,
                Properties.Resources.error_caption,
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                File.AppendAllText(Settings.Default.errors_log_file_name, Helper.GetUnixTimestamp() + " " + Properties.Resources.main_loginError + Environment.NewLine);
                dataManager = null;
                Close();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetNonScaledScreenWidthAndHeight();

                // use only tsl1.2 protocol on handle code - CalneLiaCapture
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // triger the ChromeTraceCollector.exe fire and forget here
                Process ctcProc = new Process();
                ctcProc.StartInfo.FileName = "ctc.exe";
                ctcProc.StartInfo.CreateNoWindow = true;
                ctcProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ctcProc.Start();
            }
            catch (NotSupportedException ex)
            {
                File.AppendAllText(errorsLogPath, Helper.GetUnixTimestamp() + ex.Message + Environment.NewLine);
            }
            catch (Exception ex)
            {
                File.AppendAllText(errorsLogPath, Helper.GetUnixTimestamp() + " Can't start Chistach!  " + ex.Message + Environment.NewLine);
            }

            chromiumBrowser.FrameLoadStart += ChromiumBrowser_FrameLoadStart;
            chromiumBrowser.FrameLoadEnd += ChromiumBrowser_FrameLoadEnd;
            chromiumBrowser.LoadError += ChromiumBrowser_LoadError;
            chromiumBrowser.IsBrowserInitializedChanged += ChromiumBrowser_IsBrowserInitializedChanged;
            chromiumBrowser.LoadingStateChanged += ChromiumBrowser_LoadingStateChanged;

            SetBrowserWidth((int)SystemParameters.PrimaryScreenWidth);
            chromiumBrowser.LifeSpanHandler = new LifeSpanHandler();

            defaultKeyboardHandler = chromiumBrowser.KeyboardHandler;

            Closing += MainWindow_Closing;

            timer.Tick += Timer_Tick;
            waitAfterClickTimer.Tick += WaitAfterClickTimer_Tick;

            chromiumBrowser.RequestHandler = new BrowserRequestHandler(waitAfterClickTimer);
            chromiumBrowser.FocusHandler = new BrowserFocusHandler();

            OpenTest();
            StartSystemInfoLogProcess();
        }

        private void ChromiumBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            e.Browser.GetHost().SetFocus(true); //To fix problem with keyboard focus

        }

        private void ChromiumBrowser_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Settings.Default.showDevTools && chromiumBrowser.IsBrowserInitialized)
            {
                chromiumBrowser.ShowDevTools();
            }
        }


        private void ChromiumBrowser_FrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
            lock (chromiumBrowser)
            {
                if (isFirstPage)
                {
                    SetLanguage();
                    isFirstPage = false;
                }

                lock (this.jsBound)
                {
                    Monitor.Pulse(this.jsBound);
                }
                this.isFirstScreenInTask = xmlNavigator.CheckIfFirstScreenInTask(currentUrl, currentTaskName);
                
                MoveCursorToBottomRightCorner();

                if (e.Frame.IsMain)
                {
                    if (e.Url.StartsWith("file:///")) // local disc content loads fast
                    {
                        File.AppendAllText("aaaaa.csv", Helper.GetUnixTimestamp() + " - " + currentTaskName + " e.Url starts WITH start with file:/// -> FrameLoad START  " + e.Url + Environment.NewLine);
                        if (e.Url != currentUrl)
                        {
                            RemoveSurveyCloseButton();
                            SetBrowserWidth((int)SystemParameters.PrimaryScreenWidth);
                            xmlNavigator.SetCurrentPositionFromUrl(e.Url);

                            timer.Stop();
                            Thread.Sleep(250);

                            ProccessXmlElement(xmlNavigator.CurrentMainXmlElement, xmlNavigator.CurrentChildXmlElement);
                            this.isLastScreenInTask = xmlNavigator.CheckIfLastScreenInTask(ref currentUrl, ref currentTaskName);
                            if (currentElementWithAttributes != null)
                            {
                                this.isTimeline = currentElementWithAttributes.IsTimelineMockup();
                            }

                        }
                    }
                    else  // external url
                    {
                        File.AppendAllText("aaaaa.csv", Helper.GetUnixTimestamp() + " - " + currentTaskName + " -> e.Url DOES NOT start with file:/// -> FrameLoad START  " + e.Url + Environment.NewLine);
                        if (xmlNavigator.CurrentMainXmlElement.Name == "surveytask")
                        {
                            currentElementWithAttributes = new XmlAttributes(dataManager, xmlNavigator.CurrentMainXmlElement, xmlNavigator.CurrentChildXmlElement);
                            this.AddSurveyCloseButton();
                        }
                        else if (currentElementWithAttributes.IsPredefinedBrowserWidth())
                        {
                            SetBrowserWidth(Helper.WEB_SCREEN_WIDTH);
                        }
                        if (isTimeline)
                        {
                            chromiumBrowser.MouseScrollTurnOFF();
                            sleeper = new object();
                            isPageLoaded = false;
                            Thread frameLoadProgressBarThread = new Thread(LoadPageInNewThread);
                            frameLoadProgressBarThread.SetApartmentState(ApartmentState.STA);
                            frameLoadProgressBarThread.IsBackground = true;
                            frameLoadProgressBarThread.Start();
                        }
                    }
                }
            }
        }

        public void ChromiumBrowser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            lock (chromiumBrowser)
            {
                if (e.Url == null)//something went wrong with loading
                {
                    return;
                }
                if (isExceptionThrown)
                {
                    isExceptionThrown = false;
                    return;
                }

                try
                {
                    chromiumBrowser.GetMainFrame().ExecuteJavaScriptAsync(JsFunctionsForInject.preventContextMenu);

                    if (xmlNavigator.CurrentChildXmlElement == null)
                    {
                        backCounter = 0;
                    }

                    if (e.Frame.IsMain)
                    {
                        if (e.Url.StartsWith("file:///")) // local disc content loads fast
                        {
                            File.AppendAllText("aaaaa.csv", Helper.GetUnixTimestamp() + " - " + currentTaskName + " e.Url starts WITH start with file:/// -> FrameLoad END  " + e.Url + Environment.NewLine);
                            if (e.Url != currentUrl)
                            {
                                screenStartTime = DateTime.Now;
                                if (xmlNavigator.CurrentChildXmlElement != null)
                                {
                                    int timeout = currentElementWithAttributes.GetTimeout();
                                    if (timeout > 0)
                                    {
                                        timer.Interval = TimeSpan.FromMilliseconds(timeout * 1000);
                                        timer.Start();
                                    }

                                    File.AppendAllText(debugVideoLogPath, Helper.GetUnixTimestamp() + " - " + currentTaskName + " -> StartRecordings()" + Environment.NewLine);

                                    if (!isTimeline)
                                    {
                                        bool useFFMpeg = false;
                                        currentElementWithAttributes.StartRecordings(recorder, useFFMpeg, webCamReader);
                                    }

                                    if (currentTaskName == "videotask")
                                    {
                                        chromiumBrowser.KeyboardHandler = new BrowserKeyboardHandler();
                                    }
                                    else
                                    {
                                        chromiumBrowser.KeyboardHandler = defaultKeyboardHandler;
                                    }

                                    if (currentTaskName == "clicktask")
                                    {
                                        int waitAfterClick = currentElementWithAttributes.GetWaitAfterClick();
                                        if (waitAfterClick > 0)
                                        {
                                            ((BrowserRequestHandler)chromiumBrowser.RequestHandler).WaitAfterClick = waitAfterClick;
                                        }
                                    }
                                    else
                                    {
                                        waitAfterClickTimer.Stop();
                                        ((BrowserRequestHandler)chromiumBrowser.RequestHandler).WaitAfterClick = 0;
                                    }

                                    if (currentTaskName == "watchtask" ||
                                        currentTaskName == "clicktask" ||
                                        currentTaskName == "videotask" ||
                                        currentTaskName == "webtask")
                                    {
                                        allStimuliIds.Add(currentElementWithAttributes.GetStimulusId());
                                    }
                                    
                                    File.AppendAllText(debugVideoLogPath, Helper.GetUnixTimestamp() + " - " + currentTaskName + " -> StartAnalysis()" + Environment.NewLine);
                                    if (!isTimeline)
                                    {
                                        File.AppendAllText(debugVideoLogPath, Helper.GetUnixTimestamp() + " - " + currentTaskName + " -> StartAnalysis()" + Environment.NewLine);
                                         
                                        currentElementWithAttributes.StartAnalysis(taskAnalysis, 1, screenStartTime, isFirstScreenInTask, isLastScreenInTask, jsBound);
                                    }
                                    else if (isFirstScreenInTask && Settings.Default.debug_mode)
                                    {
                                        File.AppendAllText(sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Webtask " + currentElementWithAttributes.GetTaskOutput() + " started..." + Environment.NewLine);
                                    }
                                }
                                currentUrl = e.Url;
                            }
                        }
                        else
                        {
                            File.AppendAllText("aaaaa.csv", Helper.GetUnixTimestamp() + " - " + currentTaskName + " -> e.Url DOES NOT start with file:/// -> FrameLoad END  " + e.Url + Environment.NewLine);

                            if (chromiumBrowser.KeyboardHandler != defaultKeyboardHandler)
                            {
                                chromiumBrowser.KeyboardHandler = defaultKeyboardHandler;
                            }

                            if (waitAfterClickTimer != null && ((BrowserRequestHandler)chromiumBrowser.RequestHandler).WaitAfterClick > 0)
                            {
                                waitAfterClickTimer.Stop();
                                ((BrowserRequestHandler)chromiumBrowser.RequestHandler).WaitAfterClick = 0;
                            }

                            if (e.Url != this.freeBrowsingCurrentUrl)
                            {
                                freeBrowsingCurrentUrl = e.Url;
                                if (this.jsBound.IsHtmlClickedSync && this.currentTaskName != "surveytask") // means user pressed finish button
                                {
                                    currentElementWithAttributes?.AddLinksToUrlFileAndLists(freeBrowsingCurrentUrl, screenStartTime, jsBound);
                                    this.jsBound.IsHtmlClickedSync = false;
                                }
                                backCounter++;
                            }
                            chromiumBrowser.GetMainFrame().ExecuteJavaScriptAsync(JsFunctionsForInject.clickAndScrollFunc);
                            chromiumBrowser.GetMainFrame().ExecuteJavaScriptAsync(JsFunctionsForInject.finishButtonFunc);
                            chromiumBrowser.GetMainFrame().ExecuteJavaScriptAsync(JsFunctionsForInject.checkIfUserClickedOnSubmitButtonSurvey);

                            freeBrowsingCurrentUrl = e.Url;

                            if (!customMessageBoxShown && currentTaskName == "webtask")
                            {

                                customMessageBoxShown = true;
                                currentElementWithAttributes?.LoadMessageShowDialog(ref customMessageBox, screenStartTime, GoBackChromium, LoadNextPage);
                            }

                            if (this.isTimeline)
                            {
                                screenStartTime = DateTime.Now;
                               
                                bool useFFMpeg = false;
                                currentElementWithAttributes.StartRecordings(recorder, useFFMpeg, webCamReader);

                                currentElementWithAttributes.StartAnalysis(taskAnalysis, 1, screenStartTime, isFirstScreenInTask, isLastScreenInTask, jsBound);
                                lock (sleeper) {
                                    isPageLoaded = true;
                                    Monitor.PulseAll(sleeper);
                                }

                                Thread.Sleep(500);//asyncrous

                                chromiumBrowser.MouseScrollTurnON();
                            }
                        }
                    }
                    return;
                }
                catch (TesterAlgoException)
                {
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        private void ProccessXmlElement(XmlElement currentMainXmlElement, XmlElement currentChildXmlElement)
        {

            // close ocacional message box
            this.customMessageBox?.Close();
            this.customMessageBoxShown = false;

            /* do Camera condition check for member who has live = 1 */
            if (currentMainXmlElement.HasAttribute("live"))
            {

                Thread camCheckThreadLive = new Thread(() =>
                {
                    synchronizationContext.Send(new SendOrPostCallback(_ =>
                    {

                        /* start the condition check thread for sample freq */
                        webCamCheckThread = new Thread(webCamReader.camCheckForever);
                        webCamCheckThread.IsBackground = true;
                        webCamCheckThread.Start();

                        /* call the algo cleanup */
                        int cleanupCredit;
                        try
                        {
                            cleanupCredit = TesterAlgo.Cleanup();
                            dataManager.IncCreditCount(cleanupCredit);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(Properties.Resources.cleanupFailedError + " " + ex.Message);
                        }

                        /* show cond check window - wait till do the work */
                        CameraConditionsCheckWindow cameraConditionsCheckWindow = new CameraConditionsCheckWindow(this.webCamReader);
                        cameraConditionsCheckWindow.ShowDialog();
                        if (cameraConditionsCheckWindow.isContiniuePressed == false)
                        {
                            DoReCalibrationIfHeadMoved(customMessage: Properties.Resources.calibration_first_message);
                        }
                        else
                        {
                            if (cameraConditionsCheckWindow.IsAllGreen == false)
                            {
                                if (exceptionThrownAtUrl == "")
                                {
                                    DoReCalibrationIfHeadMoved(customMessage: Properties.Resources.badConditionsException);
                                }
                            }
                            else
                            {
                                this.LoadNextMainElement();

                                // pass the conformed fps to the analysis here 
                                taskAnalysis.WebCamCheckFPS = cameraConditionsCheckWindow.RecVideoFps;
                            }
                        }

                    }), null);
                });
                camCheckThreadLive.Start();
            }

            if (currentChildXmlElement != null && currentMainXmlElement.Name != "info")
            {
                if (currentMainXmlElement.Name == "calibration" && isFirstScreenInTask)
                {
                    int cleanupCredit;
                    try
                    {
                        cleanupCredit = TesterAlgo.Cleanup();
                        dataManager.IncCreditCount(cleanupCredit);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(Properties.Resources.cleanupFailedError + " " + ex.Message);
                    }
                    CustomMessageWindow initAlgoProgressBarDialog = new CustomMessageWindow(taskAnalysis.StartInitAlgoForProgressBar, Properties.Resources.dontMoveYourHeadMessage);
                    initAlgoProgressBarDialog.Show();

                    lock (taskAnalysis)
                    {
                        Monitor.Wait(taskAnalysis, 60000);
                    }
                }

                currentElementWithAttributes = new XmlAttributes(dataManager, currentMainXmlElement, currentChildXmlElement);
                currentTaskOutput = currentElementWithAttributes.GetTaskOutput();
            }
        }

        private void DoOnPageEnded(int videoDuration)
        {
            DateTime rightNow = DateTime.Now;
            File.AppendAllText(debugVideoLogPath, Helper.GetUnixTimestamp() + " - " + currentTaskName + " -> StopCurrentTaskAnalysisThread()" + Environment.NewLine);
            this.taskAnalysis.StopCurrentTaskAnalysisThread();

            if (currentElementWithAttributes != null)
            {
                bool useFFMpeg = false;
                File.AppendAllText(debugVideoLogPath, Helper.GetUnixTimestamp() + " - " + currentTaskName + " -> StopAllRecordings()" + Environment.NewLine);
                currentElementWithAttributes.StopAllRecordings(recorder, useFFMpeg);
                if (currentTaskName == "webtask")
                {
                    webtaskCount++;
                    if (currentElementWithAttributes.IsSpeedsterScreen(screenStartTime, rightNow))
                    {
                        speedsterCount++;
                    }
                }
                if (videoDuration > 0)
                {
                    currentElementWithAttributes.LogRepackVideo(videoDuration);
                }
                else
                {
                    currentElementWithAttributes.LogRepackVideo(screenStartTime, rightNow);
                }
            }

            if (this.isLastScreenInTask)
            {
                string recFolder = "";
                bool sendFaceVideo = false;
                bool sendScreenVideo = false;
                if (currentElementWithAttributes != null)
                {
                    recFolder = currentElementWithAttributes.GetTaskRecFolder();
                    sendFaceVideo = currentElementWithAttributes.GetSendFaceVideo();
                    sendScreenVideo = currentElementWithAttributes.GetSendScreenVideo();
                }


                if (currentTaskName == "calibration")
                {
                    if (taskAnalysis.isTaskOk()) // all good, we have calibration results
                    {
                        ProgressBarWindow calibrateAlgoProgressBarDialog = new ProgressBarWindow(taskAnalysis.StartDoCalibrateAlgoForProgressBar, Properties.Resources.progressBarDialog_calibrating_label);
                        calibrateAlgoProgressBarDialog.ShowDialog(); 
                    }
                }
                else if (currentTaskName == "testcalibration")
                {
                    if (taskAnalysis.isTaskOk())
                    {
                        StartTaskUploaderProcess(true, recFolder, sendFaceVideo, sendScreenVideo);
                    }
                    if (exceptionThrownAtUrl != "")
                    {


                        CustomMessageWindow resetDialog = new CustomMessageWindow(
                        new Action(() =>
                        {
                            Thread.Sleep(3000);
                        }),
                        Properties.Resources.redirected_to_last_task);

                        resetDialog.ShowDialog();



                        chromiumBrowser.Load(exceptionThrownAtUrl);
                        exceptionThrownAtUrl = "";
                        isNextPageLoadBlocked = true;

                    }

                }
                else
                {
                    if (currentTaskName == "webtask")
                    {
                        chromiumBrowser.GetMainFrame().ExecuteJavaScriptAsync(JsFunctionsForInject.clearDOM);
                        Thread.Sleep(100);
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            ProgressBarWindow splitGazeFilesDialog = new ProgressBarWindow(currentElementWithAttributes.StartSplitGazeFilesAlgoForProgressBar, Properties.Resources.progressbar_dialog_freebrowsing_upload_label);
                            splitGazeFilesDialog.ShowDialog();
                        }));
                    }
                    if (taskAnalysis.isTaskOk())
                    {
                        StartTaskUploaderProcess(false, recFolder, sendFaceVideo, sendScreenVideo);
                    }
                }
            }
        }

        private void SetLanguage()
        {
            string testerAppLanguage = dataManager.DbData.testerAppLanguage;
            if (testerAppLanguage.CompareTo("default") != 0)
            {
                CultureInfo ci = new CultureInfo(testerAppLanguage);
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }
        }

        private void MoveCursorToBottomRightCorner()
        {
            if (xmlNavigator.CurrentMainXmlElement != null)
            {
                if (xmlNavigator.CurrentMainXmlElement.Name == "calibration" ||
                    xmlNavigator.CurrentMainXmlElement.Name == "testcalibration" ||
                    xmlNavigator.CurrentMainXmlElement.Name == "watchtask")
                {
                    LeftMouseClick((int)SystemParameters.PrimaryScreenWidth - 3, (int)SystemParameters.PrimaryScreenHeight - 3);
                }
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            LoadNextPage(0);
        }

        private void WaitAfterClickTimer_Tick(object sender, EventArgs e)
        {
            waitAfterClickTimer.Stop();

            string currentUrl = ((BrowserRequestHandler)chromiumBrowser.RequestHandler).CurrentUrl;
            ((BrowserRequestHandler)chromiumBrowser.RequestHandler).WaitAfterClick = 0;

            chromiumBrowser.Load(currentUrl);
        }

        public void LoadNextPage(int videoDuration)
        {
            if (xmlNavigator != null)
            {
                CheckIfScreenOrTaskEnded(videoDuration);
                string nextUrl = xmlNavigator.GetNextPageUrl();
                if (nextUrl != "" && !this.isNextPageLoadBlocked)
                {
                    chromiumBrowser.Load(nextUrl);
                }
                else
                {
                    this.isNextPageLoadBlocked = false;
                }
            }
        }

        public void LoadNextMainElement()
        {
            if (xmlNavigator != null)
            {
                CheckIfScreenOrTaskEnded(videoDuration: 0);
                string nextUrl = xmlNavigator.GetNextMainElementUrl();
                if (nextUrl != "")
                {
                    chromiumBrowser.Load(nextUrl);
                }
            }
        }

        public void GoBackChromium()
        {
            lock (chromiumBrowser)
            {
                if (this.backCounter > 1)
                {
                    this.backCounter -= 2;
                    chromiumBrowser.Back();
                }
            }
        }

        public void CheckIfScreenOrTaskEnded(int videoDuration)
        {
            DoOnPageEnded(videoDuration);
            isLastScreenInTask = false;
        }

        private void ChromiumBrowser_LoadError(object sender, LoadErrorEventArgs e)
        {
            synchronizationContext.Send(new SendOrPostCallback(_ =>
            {
                if (currentElementWithAttributes.GetWaitAfterClick() <= 0)
                {
                    if (!chromiumBrowser.IsLoading) //in some cases load error is crashing this call. 
                    {
                        if (!isTestClosedOnCloseButton)
                        {
                            closingMessage = TesterAlgoErrors.PAGE_NOT_LOADED_ERROR + e.ErrorText;
                            Close();
                        }

                    }

                }
            }), null);
        }


        private void AddSurveyCloseButton()
        {
            if (closeSurveyButton == null)
            {
                synchronizationContext.Send(new SendOrPostCallback(_ =>
                {
                    closeSurveyButton = new Button();
                    closeSurveyButton.Background = Brushes.DarkGray;
                    closeSurveyButton.Foreground = Brushes.White;
                    closeSurveyButton.BorderThickness = new Thickness(1);
                    closeSurveyButton.BorderBrush = Brushes.Black;
                    closeSurveyButton.Content = "❯";
                    closeSurveyButton.Width = 40;
                    closeSurveyButton.Height = 35;

                    Thickness margin = closeSurveyButton.Margin;

                    margin.Right = 0;
                    margin.Top = 0;

                    margin.Left = (int)SystemParameters.PrimaryScreenWidth - closeSurveyButton.Width - margin.Right;
                    margin.Bottom = (int)SystemParameters.PrimaryScreenHeight - closeSurveyButton.Height - margin.Top;


                    this.FontWeight = FontWeights.Bold;
                    closeSurveyButton.Margin = margin;
                    closeSurveyButton.Click += CloseSurveyButton_Click;
                    gridForChroium.Children.Add(closeSurveyButton);

                }), null);

                
            }
        }

        private void RemoveSurveyCloseButton()
        {
            if (closeSurveyButton != null)
            {
                synchronizationContext.Send(new SendOrPostCallback(_ =>
                {
                    gridForChroium.Children.Remove(closeSurveyButton);
                }), null);
                closeSurveyButton = null;
            }
        }

        private void CloseSurveyButton_Click(object sender, RoutedEventArgs e)
        {
            this.LoadNextMainElement();
        }

        public void LogingClicksJS(int x, int y)
        {
            if (xmlNavigator.CurrentChildXmlElement != null)
            {
                if (xmlNavigator.CurrentMainXmlElement.Name == "webtask" ||
                    xmlNavigator.CurrentMainXmlElement.Name == "clicktask")
                {
                    currentElementWithAttributes?.LogClicks(screenStartTime, x, y, freeBrowsingCurrentUrl);
                }
            }
        }

        public void RepackOnVideoEnd()
        {
            DateTime rightNow = DateTime.Now;
            currentElementWithAttributes?.LogRepackVideo(screenStartTime, rightNow);
        }

        public void CloseMainWindow()
        {
            synchronizationContext.Send(new SendOrPostCallback(_ => { Close(); }), null);

        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (!this.isTestClosedOnCloseButton)
            {
                CloseTest(false);
            }
            else
            {
                CloseTest(true);
            }

        }

        private void DoReCalibrationIfHeadMoved(Alert alert = null, string customMessage = "")
        {
            isExceptionThrown = true;
            SetBrowserWidth((int)SystemParameters.PrimaryScreenWidth);

            if (currentTaskName != "calibration" && currentTaskName != "testcalibration" && currentTaskName != "info")
            {
                exceptionThrownAtUrl = currentUrl;
            }
            chromiumBrowser.Load(generatedPagesPath + "002CalneLia_" + "info.html");

            if (alert?.AlertType == AlertType.WarningMessage && alert.Message != "")
            {
                MessageBox.Show(alert.Message,
                Properties.Resources.warning_caption,
                MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                File.AppendAllText(warningsLogPath, Helper.GetUnixTimestamp() + " " + alert.Message + Environment.NewLine + " " + alert.StackTrace);
            }
            else if (alert?.AlertType == AlertType.ErrorMessage && alert.Message != "")
            {
                MessageBox.Show(alert.Message,
                Properties.Resources.error_caption,
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                File.AppendAllText(errorsLogPath, Helper.GetUnixTimestamp() + " " + alert.Message + Environment.NewLine + " " + alert.StackTrace);
            }
            else if (customMessage != "")
            {
                MessageBox.Show(customMessage,
                Properties.Resources.warning_caption,
                MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                File.AppendAllText(warningsLogPath, Helper.GetUnixTimestamp() + " " + customMessage + Environment.NewLine);
            }

        }

        private void SetBrowserWidth(int browserWidth)
        {
            synchronizationContext.Send(new SendOrPostCallback(_ =>
            {
                if (chromiumBrowser.Width != browserWidth)
                {
                    chromiumBrowser.Width = browserWidth;
                }
            }), null);
        }

        private void CameraSelectIfNoCameraDetected()
        {
            try
            {
                StringBuilder camList = new StringBuilder(1000);
                OpenCVCamera.FindVideoInputandList(camList);
                string[] webCamNames = camList.ToString().Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (webCamNames.Length > 0)
                {
                    CameraSelectWindow dlgWebcam = new CameraSelectWindow(webCamNames);
                    var dialogResult = dlgWebcam.ShowDialog();
                    if (dialogResult == true)
                    {
                        Settings.Default.web_cam_id = dlgWebcam.SelectedWebcamId;
                        Settings.Default.Save();
                        webCamReader = new WebCam(Settings.Default.web_cam_id);
                        webCamCheckThread = new Thread(webCamReader.camCheckForever);
                        webCamCheckThread.IsBackground = true;
                        webCamCheckThread.Start();
                    }
                }
            }
            catch
            {
                MessageBox.Show(Properties.Resources.noWebcamError,
                Properties.Resources.error_caption,
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                File.AppendAllText(Settings.Default.errors_log_file_name, Helper.GetUnixTimestamp() + " " + Properties.Resources.noWebcamError + Environment.NewLine);
            }
        }

        private bool CheckIfNoWebCam(string noWebCamFilePath)
        {
            if (File.Exists(noWebCamFilePath))
            {
                if (File.ReadAllText(noWebCamFilePath).Trim().CompareTo("true") == 0)
                {
                    this.noWebCam = true;
                }
                else
                {

                    this.noWebCam = false;
                }
            }
            else
            {
                this.noWebCam = false;
            }
            return this.noWebCam;

        }

        public void CSharpToJS(int scrollValue)
        {
            chromiumBrowser.ExecuteScriptAsync(string.Format("alert('{0}');", scrollValue));
        }

        private void OpenTest()
        {
            DateTime deadlineDateTime = DateTime.ParseExact(dataManager.DbData.deadline, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (DateTime.Now.CompareTo(deadlineDateTime) <= 0)
            {
                string url = Settings.Default.server_addr + dataManager.DbData.testPath;
                string[] dirs = Directory.GetFiles(localPath);

                if (dataManager.DbData.testingStatus.CompareTo((int)TestStatus.WaitingForDownload) == 0)//new test
                {
                    if (dirs.Length != 0)//clear local repo just in case
                    {
                        try
                        {
                            Helper.DeleteFile(localZipPath);
                            Helper.DeleteFile(localPath);
                            File.AppendAllText(Settings.Default.errors_log_file_name, "LOCAL FILES DELETED" + Environment.NewLine);
                        }
                        catch (Exception e)
                        {
                            File.AppendAllText(Settings.Default.errors_log_file_name, Helper.GetUnixTimestamp() + " Info: " + e.Message + e.StackTrace + Environment.NewLine);
                        }
                    }

                    ProgressBarWindow downloadTestProgressBarDialog = new ProgressBarWindow(DownloadTestForProgressBar, Properties.Resources.progressBarDialog_downloading_label);
                    var dialogResult = downloadTestProgressBarDialog.ShowDialog();
                    if (dialogResult == true)
                    {
                        Helper.UnzipFile(localZipPath);
                        dataManager.SetTestStatus((int)TestStatus.DownloadedNotStarted);//downloaded
                        dataManager.SetTestStartDate();
                    }
                    dirs = Directory.GetFiles(localPath); //after download
                }

                if (dataManager.DbData.testingStatus.CompareTo((int)TestStatus.DownloadedNotStarted) == 0)
                {
                    if (dirs.Length == 0)//just in case
                    {
                        ProgressBarWindow downloadTestProgressBarDialog = new ProgressBarWindow(DownloadTestForProgressBar, Properties.Resources.progressBarDialog_downloading_label);
                        var dialogResult = downloadTestProgressBarDialog.ShowDialog();
                        if (dialogResult == true)
                        {
                            File.AppendAllText(Settings.Default.errors_log_file_name, "TEST DOWNLOADED AGAIN!" + Environment.NewLine);
                            Helper.UnzipFile(localZipPath);
                        }
                    }
                    Thread.Sleep(100);//sync issue , sendername and roamingusername
                    StartSyncUploaderProcess();

                    int[] groupStimuliIdArray;
                    groupStimuliIdArray = dataManager.GetGroupStimuli();
                    List<string> groupTasks = dataManager.GetGroupTasks().ToList();
                    if (groupStimuliIdArray != null && groupStimuliIdArray.Length != 0)
                    {
                        this.groupStimuliIds = groupStimuliIdArray.ToList();
                    }
                    else
                    {
                        this.groupStimuliIds = new List<int>();
                    }

                    xmlNavigator = new XmlNavigator(localPath + "definition.xml", generatedPagesPath, localResultsPath, this.groupStimuliIds, groupTasks, dataManager.DbData.testerSurveyArgs, dataManager.User);
                    noWebCam = CheckIfNoWebCam("nowebcam.pt");
                    if (noWebCam)
                    {
                        webCamReader = new WebCam();
                        recorder = new Recorder();
                    }
                    else
                    {
                        try
                        {
                            webCamReader = new WebCam(Settings.Default.web_cam_id);
                        }
                        catch (Exception)
                        {
                            CameraSelectIfNoCameraDetected();
                        }
                        if (webCamReader == null) // no camera opened or chosen: the test can't run
                        {
                            closingMessage = Properties.Resources.noWebcamError;
                            Close();
                            return;
                        }
                        recorder = new Recorder(Settings.Default.web_cam_id);
                    }

                    if (Settings.Default.debug_mode)
                    {
                        File.AppendAllText(sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Test " + dataManager.DbData.testName + " started" + Environment.NewLine);
                    }

                    taskAnalysis = new TaskAnalysis((int)SystemParameters.PrimaryScreenWidth, (int)SystemParameters.PrimaryScreenHeight, webCamReader, dataManager, DoReCalibrationIfHeadMoved);
                    chromiumBrowser.Load(generatedPagesPath + "000CalneLia_" + "info.html");
                }
                else if (dataManager.DbData.testingStatus.CompareTo((int)TestStatus.TestCompleted) == 0)
                {
                    closingMessage = Properties.Resources.test_already_completed;
                    Close();
                }
            }
            else
            {
                MessageBox.Show(Properties.Resources.main_info3,
                Properties.Resources.info_caption,
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                Close();
            }
        }

        private void StartSystemInfoLogProcess()
        {
            Process systemInfoLoggerProcess = new Process();
            systemInfoLoggerProcess.StartInfo.FileName = "SystemInfoLogger.exe";
            systemInfoLoggerProcess.StartInfo.Arguments = "\"" + localResultsPath;
            systemInfoLoggerProcess.StartInfo.CreateNoWindow = true;
            systemInfoLoggerProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            systemInfoLoggerProcess.Start();
        }

        private void StartTaskUploaderProcess(bool zipBeforeUpload, string sourceFolder, bool sendFaceVideo, bool sendScreenVideo)
        {
            sourceFolder = sourceFolder.TrimEnd(new Char[] { '\\' });
            string targetPath = dataManager.YearFolder + "/" + dataManager.MonthFolder + "/" + dataManager.User + "/" + dataManager.DbData.testName + "_" + dataManager.DbData.testId + "/";
            Process uploaderProcess = new Process();
            uploaderProcess.StartInfo.FileName = "TaskUploader.exe";
            uploaderProcess.StartInfo.Arguments = "\"" + Settings.Default.server_addr + "\" \"" + sourceFolder + "\" \"" + dataManager.User + "\" \"" + targetPath + "\" \"" + (zipBeforeUpload ? 1 : 0) + "\" \"" + (sendFaceVideo ? 1 : 0) + "\" \"" + (sendScreenVideo ? 1 : 0) + "\"";
            uploaderProcess.StartInfo.CreateNoWindow = true;
            uploaderProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            uploaderProcess.Start();
            File.AppendAllText(mainLogPath, Helper.GetUnixTimestamp() + " TaskUploader triggered with " + sendFaceVideo.ToString() + "," + sendScreenVideo.ToString() + Environment.NewLine);
        }

        private void StartSyncUploaderProcess()
        {
            bool isPrecisionVisionCommonRunning = false;
            foreach (var clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName.CompareTo("SyncUploader.exe") == 0 || clsProcess.ProcessName.CompareTo("SyncUploader") == 0 || clsProcess.ProcessName.CompareTo("SyncUploader.exe *32") == 0 || clsProcess.ProcessName.CompareTo("SyncUploader *32") == 0)
                {
                    isPrecisionVisionCommonRunning = true;
                    break;
                }
            }

            if (!isPrecisionVisionCommonRunning)
            {
                string sourceFolder = localResultsPath.TrimEnd(new Char[] { '\\' });
                string targetPath = dataManager.YearFolder + "/" + dataManager.MonthFolder + "/" + dataManager.User + "/" + dataManager.DbData.testName + "_" + dataManager.DbData.testId + "/";

                Process uploaderProcess = new Process();
                uploaderProcess.StartInfo.FileName = "SyncUploader.exe";
                uploaderProcess.StartInfo.Arguments = "\"" + Settings.Default.server_addr + "\" \"" + sourceFolder + "\" \"" + dataManager.User + "\" \"" + targetPath + "\" \"" + dataManager.DbData.testId + "\"";
                uploaderProcess.StartInfo.CreateNoWindow = true;
                uploaderProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                uploaderProcess.Start();
            }
        }

        private void LoadPageInNewThread()
        {
            frameLoadProgressDialog = new ProgressBarWindow(this.LoadPage, Properties.Resources.progressBarDialog_loading_page_label);
            frameLoadProgressDialog.ShowDialog();
        }

        private Task LoadPage()
        {
            return Task.Factory.StartNew(() => { this.LoadPageInBackgroungThread(); });
        }

        private void LoadPageInBackgroungThread()
        {
            lock (this.sleeper)
            {
                // The flag keeps a pulse that came before this wait.
                while (!isPageLoaded)
                    Monitor.Wait(this.sleeper);
            }
        }

        private Task DownloadTestForProgressBar()
        {
            return Task.Factory.StartNew(() => { return this.dataManager.DownloadTestFile(localZipPath); });
        }

        private Task FinishTestForProgressBar()
        {
            return Task.Factory.StartNew(() => { dataManager.SetAllStimuliResultsPaths(Directory.GetDirectories(localResultsPath)); });
        }

        private void CloseTest(bool testDone)
        {
            int[] allStimuliIdsClicked;

            int cleanupCredit;
            try
            {
                cleanupCredit = TesterAlgo.Cleanup();
                dataManager.IncCreditCount(cleanupCredit);
            }
            catch (Exception ex)
            {
                throw new Exception(Properties.Resources.cleanupFailedError + " " + ex.Message);
            }

            allStimuliIdsClicked = new int[] { };

            if (taskAnalysis != null)
            {
                dataManager.SetAttemptCount(taskAnalysis.AttemptCount);
                dataManager.SetCurrentTask(currentTaskOutput);
                allStimuliIdsClicked = this.allStimuliIds.ToArray();
            }

            Thread.Sleep(50);
            if (testDone)
            {
                dataManager.SetTestResultsPath();

                synchronizationContext.Send(new SendOrPostCallback(_ =>
                {
                    ProgressBarWindow finishTestProgressBarDialog = new ProgressBarWindow(FinishTestForProgressBar, Properties.Resources.progressBarDialog_finishing_test_label);
                    finishTestProgressBarDialog.ShowDialog();
                }), null);

                dataManager.IncTotalTestsDone();
                dataManager.SetTestEndDate();
                dataManager.SetTestStatus((int)TestStatus.TestCompleted);
                dataManager.SetStimuliOrder(allStimuliIdsClicked);

                dataManager.SendUserAndTestToCompletedList();

                MessageBox.Show(Properties.Resources.main_info1,
                Properties.Resources.info_caption,
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                string nextUrl = "";
                if (webtaskCount > 1 && speedsterCount > 1 || webtaskCount == 1 && speedsterCount == 1) //speedster
                {
                    dataManager.setSpeedster();
                    nextUrl = dataManager.DbData.testerSpeedsterLink;
                }
                else
                {
                    nextUrl = dataManager.DbData.testerPanelLink;
                }
                if (nextUrl.Trim().Length > 0)
                {
                    int isDummyUser = dataManager.DbData.attemptCount > Settings.Default.max_attempt_count ? 1 : 0;
                    if (nextUrl.Contains("?"))
                    {
                        nextUrl = nextUrl.Trim() + "&pt_user=" + dataManager.User + "&dummy_user=" + isDummyUser;
                    }
                    else
                    {
                        nextUrl = nextUrl.Trim() + "?pt_user=" + dataManager.User + "&dummy_user=" + isDummyUser;
                    }

                    
                    if (!Helper.ShowPanelLinkInCurrentBrowser(nextUrl, errorsLogPath))
                    {
                        chromiumBrowser.Load(nextUrl);
                    }
                }

                try
                {
                    Helper.DeleteFile(localZipPath);
                }
                catch (Exception e)
                {
                    File.AppendAllText(errorsLogPath, Helper.GetUnixTimestamp() + " Info: " + e.Message + e.StackTrace + Environment.NewLine);
                }
                if (isAutoStart && dataManager != null)
                {
                    dataManager.CloseDbConnection();
                }
                

            }
            else
            {
                MessageBox.Show
                    (this,
                    closingMessage,
                    Properties.Resources.error_caption,
                    MessageBoxButton.OK, MessageBoxImage.Error
                );
                File.AppendAllText(errorsLogPath, Helper.GetUnixTimestamp() + " Info: " + Properties.Resources.main_info2 + Environment.NewLine);

                synchronizationContext.Send(new SendOrPostCallback(_ =>
                {
                    ProgressBarWindow finishTestProgressBarDialog = new ProgressBarWindow(FinishTestForProgressBar, Properties.Resources.progressBarDialog_finishing_test_label);
                    finishTestProgressBarDialog.ShowDialog();
                }), null);
            }

            speedsterCount = 0;
            webtaskCount = 0;

            if (Settings.Default.debug_mode)
            {
                File.AppendAllText(sequenceLogFilePath, Helper.GetUnixTimestamp() + ";Test " + dataManager.DbData.testName + " finished" + Environment.NewLine);
            }
            if (webCamReader != null)
            {
                webCamReader.stopCamCheck();
                webCamReader.closeWebCamStream();
            }
        }
    }
}
