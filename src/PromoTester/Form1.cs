using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpAESCrypt;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Globalization;

namespace PromoTester
{
    public partial class Form1 : Form
    {
        private UniversalTestReader universalTestReader;
        private static string repositoryPath;
        private Form loginDialog;
        private bool autoStart;
        private bool isSpeedster;

        public UniversalTestReader UniversalTestReadr
        {
            get { return universalTestReader; }
        }

        public static string RepositoryPath
        {
            get { return Form1.repositoryPath; }
        }

        /// <summary>
        /// Despite the name, the value is in milliseconds since 1970-01-01 UTC, not seconds. For
        /// example, one second after the epoch gives 1000.
        /// </summary>
        public static double getUnixTimestamp()
        {
            return DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// ToUniversalTime treats a DateTime of Unspecified kind as local time, so such a date is
        /// shifted by the local offset before the milliseconds are taken.
        /// </summary>
        public static double getUnixTimestamp(DateTime date)
        {
            return date.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// Maps the rec_video_fourcc_codec setting to the codec code used for recording. The match
        /// is case-sensitive, and any value other than "divx" or "xvid" gives -1.
        /// </summary>
        public static int getCodecFourccCode()
        {
            int fourccRes = -1;
            if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("divx") == 0)
            {
                fourccRes = 1482049860;
            }
            else if (Properties.Settings.Default.rec_video_fourcc_codec.CompareTo("xvid") == 0)
            {
                fourccRes = 1145656920;
            }
            return fourccRes;
        }

        /// <summary>
        /// The login dialog runs before the form is built. universalTestReader stays null unless
        /// login returns OK, and Form1_Shown then does nothing.
        /// </summary>
        public Form1()
        {
            isSpeedster = false;
            // Autostart applies only when autostart.pt, trimmed, is exactly "true"
            // (case-sensitive). Any other content falls back to the normal login dialog.
            if (File.Exists("autostart.pt"))
            {
                string parsedString = File.ReadAllText("autostart.pt").Trim();
                if (parsedString.CompareTo("true") == 0)
                {
                    this.autoStart = true;
                    // In autostart the DLLs are decrypted before login. In normal mode this
                    // happens on each test open instead.
                    this.decryptDlls();
                    this.loginDialog = new LoginAutoDialog();
                }
                else
                {
                    this.autoStart = false;
                    this.loginDialog = new LoginDialog();
                }
            }
            else
            {
                this.autoStart = false;
                this.loginDialog = new LoginDialog();
            }

            DialogResult dlgRes = this.loginDialog.ShowDialog(this);

            if (dlgRes == DialogResult.OK)
            {
                //Initialize Cef Browser web engine - called only once during application lifetime!
                CefSettings cefSettings = new CefSettings();
                cefSettings.BrowserSubprocessPath = "x86\\CefSharp.BrowserSubprocess.exe";
#if DEBUG
                cefSettings.RemoteDebuggingPort = 8088;
#endif
                cefSettings.CachePath = "cache";
                CefSharp.Cef.EnableHighDPISupport();
                // Cef.Initialize may run only once per process, which is why it sits in the
                // constructor after a successful login.
                CefSharp.Cef.Initialize(cefSettings);

                if (this.autoStart)
                {
                    this.universalTestReader = ((LoginAutoDialog)this.loginDialog).universalTestReader;
                }
                else
                {
                    ((LoginDialog)this.loginDialog).addUserToAutoCompleteList();
                    this.universalTestReader = ((LoginDialog)this.loginDialog).universalTestReader;
                }

                //Set app language
                string appLanguage = this.universalTestReader.GetLanguage();
                // The culture must be set before InitializeComponent, because the designer loads
                // its localized resources with the current UI culture.
                if (appLanguage.CompareTo("default") != 0)
                {
                    CultureInfo ci = new CultureInfo(appLanguage);
                    System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                    System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
                }
                InitializeComponent();
                this.testListView.FullRowSelect = true;

                // The repository is relative to the current working directory, not the
                // executable's folder. RepositoryPath is null until a login succeeds.
                Form1.repositoryPath = System.IO.Directory.GetCurrentDirectory();
                Form1.repositoryPath = Form1.repositoryPath + "\\" + Properties.Settings.Default.repository_name;

                if (!Directory.Exists(Form1.repositoryPath))
                {
                    System.IO.Directory.CreateDirectory(Form1.repositoryPath);
                }

                string currentUserFolder = Form1.repositoryPath + "\\" + this.universalTestReader.User;

                if (!Directory.Exists(currentUserFolder))
                {
                    System.IO.Directory.CreateDirectory(currentUserFolder);
                }
            }
            else if (dlgRes == DialogResult.Cancel)
            {
                this.loginDialog.Dispose();
                if (this.universalTestReader != null)
                {
                    this.universalTestReader.closeDbConnection();
                }
                this.universalTestReader = null;
                this.Close();
            }
            else
            {
                this.loginDialog.Dispose();
                MessageBox.Show(Properties.Resources.form1_loginError, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + Properties.Resources.form1_loginError + Environment.NewLine);
                this.universalTestReader = null;
                this.Close();
            }
        }

        /// <summary>
        /// Decrypts the two .aes files in opencvTmp into DLLs and hides them. Decryption errors are
        /// ignored, and whatever DLL files exist afterwards are still hidden.
        /// </summary>
        private void decryptDlls()
        {
            try
            {
                SharpAESCrypt.SharpAESCrypt.Decrypt("<aes-password>", Path.GetFullPath("opencvTmp\\tst.aes"), Path.GetFullPath("opencvTmp\\insight.dll"));
                SharpAESCrypt.SharpAESCrypt.Decrypt("<aes-password>", Path.GetFullPath("opencvTmp\\pmt.aes"), Path.GetFullPath("opencvTmp\\PromoTesterAlgo.dll"));
            }
            catch
            {
            }

            if (File.Exists("opencvTmp\\insight.dll"))
            {
                // SetAttributes replaces all attributes, so Hidden ends up as the only one set.
                File.SetAttributes("opencvTmp\\insight.dll", FileAttributes.Hidden);
            }
            if (File.Exists("opencvTmp\\PromoTesterAlgo.dll"))
            {
                File.SetAttributes("opencvTmp\\PromoTesterAlgo.dll", FileAttributes.Hidden);
            }
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            try
            {
                if (this.universalTestReader != null)
                {
                    foreach (DataRecord dataRecord in this.universalTestReader.DbData)
                    {
                        // The second argument is an image index into imageList1: 0 mixed, 1 watch,
                        // 2 click task icon.
                        ListViewItem lvi = new ListViewItem(dataRecord.name, dataRecord.type);

                        Font f = new Font(lvi.Font, FontStyle.Bold);
                        lvi.SubItems[0].Font = f;

                        // Subitem order must match the indexes used in refreshListView: 1 status,
                        // 2 type, 3 duration, 4 deadline.
                        lvi.SubItems.Add(this.universalTestReader.GetTestStatusString(dataRecord.status));
                        lvi.SubItems.Add(this.universalTestReader.GetTestTypeString(dataRecord.type));

                        lvi.SubItems.Add(dataRecord.duration);
                        lvi.SubItems.Add(dataRecord.deadline);
                        this.testListView.Items.Add(lvi);
                    }

                    System.IO.Directory.CreateDirectory(Form1.repositoryPath + "\\" + this.universalTestReader.User);

                    if (this.autoStart)
                    {
                        // Autostart always opens the first record in DbData.
                        this.openTest(0);
                    }
                    else if (Properties.Settings.Default.welcomeDialogShow)
                    {
                        StartupDialog startupDialog = new StartupDialog();
                        startupDialog.StartPosition = FormStartPosition.CenterParent;
                        startupDialog.ShowDialog(this);
                        startupDialog.Dispose();
                    }
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                MessageBox.Show(Properties.Resources.directory_error, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                if (this.universalTestReader != null)
                {
                    this.universalTestReader.closeDbConnection();
                }
                this.Close();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + exc.Message + " " + exc.StackTrace + Environment.NewLine);
                if (this.universalTestReader != null)
                {
                    this.universalTestReader.closeDbConnection();
                }
                this.Close();
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void testWebcamToolStripMenuItem_Click(object sender, EventArgs e)
        {
            WebCamTestDialog webCamTestDialog = new WebCamTestDialog();
            webCamTestDialog.ShowDialog(this);
        }

        private void playRecordedVideoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string selectedVideoPath;

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = Form1.repositoryPath + "\\" + this.universalTestReader.User + "\\" + Properties.Settings.Default.rec_video_folder_name;
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "AVI files (*.avi)|*.avi|All files (*.*)|*.*";

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                selectedVideoPath = openFileDialog.FileName;

            }
            else
            {
                selectedVideoPath = null;
            }

            if (selectedVideoPath != null)
            {
                PlayRecordedVideoDialog vidPlayDialog = new PlayRecordedVideoDialog(selectedVideoPath);
                vidPlayDialog.ShowDialog();

            }
        }

        private void selectWebcamManualyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                //otvori dijalog za izbor na web kamera
                StringBuilder webcamNamesBuilder = new StringBuilder(1000);
                OpenCVCamera.FindVideoInputandList(webcamNamesBuilder);

                // Camera names arrive as one '|'-separated string, and empty entries are dropped.
                // No names, or an exception, shows noWebcamError.
                string[] camNames = webcamNamesBuilder.ToString().Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                if (camNames.Length > 0)
                {
                    WebCamSelectDialog webCamSelectDialog = new WebCamSelectDialog(camNames);
                    if (webCamSelectDialog.ShowDialog(this) == DialogResult.OK)
                    {
                        Properties.Settings.Default.webCamId = webCamSelectDialog.SelectedWebcamId;
                        Properties.Settings.Default.Save();
                    }
                }
                else
                {
                    MessageBox.Show(PromoTester.Properties.Resources.noWebcamError, PromoTester.Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + PromoTester.Properties.Resources.noWebcamError + Environment.NewLine);
                }
            }
            catch
            {
                MessageBox.Show(PromoTester.Properties.Resources.noWebcamError, PromoTester.Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + PromoTester.Properties.Resources.noWebcamError + Environment.NewLine);
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBox1 aboutBox = new AboutBox1();
            aboutBox.ShowDialog(this);
        }

        /// <summary>
        /// Shell execute lets a bare name such as "chrome" be resolved by Windows. The URL is
        /// quoted so '?' and '&amp;' reach the browser as one argument. Throws when the browser
        /// cannot be started, which the callers rely on.
        /// </summary>
        private void startBrowserProccess(string browser, string url)
        {
            ProcessStartInfo psi = new ProcessStartInfo { UseShellExecute = true, FileName = browser, WorkingDirectory = Path.GetDirectoryName(browser), Arguments = "\"" + url + "\"" };
            Process.Start(psi);
        }

        /// <summary>
        /// Tells the server the user finished test_id. The call blocks the calling thread until the
        /// reply arrives. Returns the reply body, or an empty string on any error.
        /// </summary>
        private string writeToCompletedList(int test_id, string username)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    String requestUri = Properties.Settings.Default.server_addr + "track/completed_testers.php";
                    FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string> { { "tester_id", username }, { "test_id", test_id.ToString() }, { "test_completed", "1" } });
                    return client.PostAsync(requestUri, content).Result.Content.ReadAsStringAsync().Result;
                }

            }
            catch (Exception exc)
            {
                return "";
            }
        }

        /// <summary>
        /// Opens the test at selectedIndex according to its status: 0 downloads it, 1 runs it and
        /// uploads the results, 3 only repeats the completion message. Any other status does
        /// nothing. selectedIndex must be a valid index into DbData.
        /// </summary>
        private void openTest(int selectedIndex)
        {
            // The deadline is inclusive: a test can still be opened at the exact deadline instant.
            // Later than that, only form1_info3 is shown.
            if (DateTime.Now.CompareTo(this.universalTestReader.GetDeadline(selectedIndex)) <= 0)
            {
                int status = this.universalTestReader.DbData[selectedIndex].status;
                string remotePathURL = Properties.Settings.Default.server_addr + this.universalTestReader.DbData[selectedIndex].path;

                string localQmecTestFile = this.universalTestReader.DbData[selectedIndex].name + "_" + this.universalTestReader.DbData[selectedIndex].test_id.ToString();
                string localPath = Form1.repositoryPath + "\\" + this.universalTestReader.User + "\\" + localQmecTestFile;

                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath); //ako ne postojat folderite da se napravat
                }

                string recVideoDir = localPath + "\\" + Properties.Settings.Default.rec_video_folder_name;
                if (!Directory.Exists(recVideoDir))
                {
                    Directory.CreateDirectory(recVideoDir);
                }

                string zipFilePath = Form1.repositoryPath + "\\" + this.universalTestReader.User + "\\" + localQmecTestFile + ".zip";

                // Only files directly in the test folder are counted. The recording subfolder
                // created above does not make a folder look non-empty.
                string[] testFiles = Directory.GetFiles(localPath);

                string tstErrorLog = recVideoDir + "\\" + Properties.Settings.Default.errorsLogFileName;

                // Status 0 means the test has not been downloaded yet. Files already in the test
                // folder are treated as a damaged earlier download and removed first. This branch
                // only downloads; the test itself runs on the next open, once status is 1.
                if (status == UniversalTestReader.STATUS_NEW) //preuzmi go testot od the cloud
                {
                    File.AppendAllText(Properties.Settings.Default.errorsLogFileName, "STATUS_NEW" + Environment.NewLine);
                    if (testFiles.Length != 0)
                    {
                        //ako damage, da se izbrisat prethodnite fajlovi
                        try
                        {
                            this.universalTestReader.DeleteFile(zipFilePath);
                            this.universalTestReader.DeleteFile(localPath);
                        }
                        catch (Exception exc)
                        {
                            File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " Info: " + exc.Message + exc.StackTrace + Environment.NewLine);
                        }
                    }
                    ProgressBarDialog downloadProgressBarDlg = new ProgressBarDialog(selectedIndex, this.universalTestReader, remotePathURL, zipFilePath);
                    DialogResult downloadDialogResult = downloadProgressBarDlg.ShowDialog(this);
                    if (downloadDialogResult == DialogResult.OK)
                    {
                        this.universalTestReader.UnzipFile(zipFilePath);
                        this.universalTestReader.SetTestStatus(selectedIndex, UniversalTestReader.STATUS_READY);
                        this.refreshListView(selectedIndex);
                        this.universalTestReader.SetTestStartDate(selectedIndex); //za real cas stavi go samo pocetniot datum
                    }
                    downloadProgressBarDlg.Dispose();
                }
                else if (status == UniversalTestReader.STATUS_READY)
                {
                    File.AppendAllText(Properties.Settings.Default.errorsLogFileName, "STATUS_READY" + Environment.NewLine);
                    if (testFiles.Length == 0)
                    {
                        File.AppendAllText(Properties.Settings.Default.errorsLogFileName, "LOCAL FILES OK" + Environment.NewLine);
                        ProgressBarDialog downloadProgressBarDlg = new ProgressBarDialog(selectedIndex, this.universalTestReader, remotePathURL, zipFilePath);
                        DialogResult downloadDialogResult = downloadProgressBarDlg.ShowDialog(this);
                        if (downloadDialogResult == DialogResult.OK)
                        {
                            File.AppendAllText(Properties.Settings.Default.errorsLogFileName, "DIALOG OK" + Environment.NewLine);
                            this.universalTestReader.UnzipFile(zipFilePath);
                        }
                        downloadProgressBarDlg.Dispose();
                    }

                    bool isAccomplished = false;

                    System.Threading.Thread.Sleep(100);

                    string webVideoPath = this.universalTestReader.getRecPath(recVideoDir);

                    // Replaced by the dialog's stimulus ids once it returns. Under
                    // TYPE_WEB_AND_REC these ids are stored with SetStimuliOrder on completion, or
                    // serialized to stimIdsFileName when the run is left unfinished.
                    int[] allImageStimuliIds = { };

                    // Relative path, so the file lands in the process working directory rather
                    // than in the test folder. The test id keeps files of different tests apart.
                    string stimIdsFileName = "stimuliIds_" + this.universalTestReader.DbData[selectedIndex].test_id.ToString() + ".bin";

                    //Start our C# uploader if is not running already
                    bool syncUploaderIsStarted = false;
                    // Only one SyncUploader runs at a time. If one is already running, no new
                    // instance is started, so the arguments below are passed only when none
                    // exists.
                    foreach (var potentiallyRunningProcess in Process.GetProcesses())
                    {
                        // Process.ProcessName normally has no ".exe", but both forms and the "
                        // *32" variants are compared so any of these spellings counts as running.
                        syncUploaderIsStarted = (potentiallyRunningProcess.ProcessName.CompareTo("SyncUploader.exe") == 0) || (potentiallyRunningProcess.ProcessName.CompareTo("SyncUploader") == 0) || (potentiallyRunningProcess.ProcessName.CompareTo("SyncUploader.exe *32") == 0) || (potentiallyRunningProcess.ProcessName.CompareTo("SyncUploader *32") == 0);
                        if (syncUploaderIsStarted)
                        {
                            break;
                        }
                    }
                    if (!syncUploaderIsStarted)
                    {
                        // Remote folder in the form YearFolder/MonthFolder/User/name_testid/, for
                        // example "2/5/bob/Promo_17/". The trailing slash is part of the argument.
                        string folderZaBazata = this.universalTestReader.YearFolder + "/" + this.universalTestReader.MonthFolder + "/" + this.universalTestReader.User + "/" + this.universalTestReader.DbData[selectedIndex].name + "_" + this.universalTestReader.DbData[selectedIndex].test_id.ToString() + "/";

                        Process proc = new Process();
                        proc.StartInfo.FileName = "SyncUploader.exe";
                        // Every argument is wrapped in quotes so paths and names containing spaces
                        // reach the uploader as single arguments. Order: server address, local
                        // recording folder, user, remote folder, test id.
                        proc.StartInfo.Arguments = "\"" + Properties.Settings.Default.server_addr + "\" " + "\"" + recVideoDir + "\" " + "\"" + this.universalTestReader.User + "\" " + "\"" + folderZaBazata + "\" " + "\"" + this.universalTestReader.DbData[selectedIndex].test_id.ToString() + "\"";
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                        proc.Start();
                    }

                    int[] allGroupStimuli = this.universalTestReader.GetGroupStimuli(selectedIndex);
                    string[] allGroupTasks = this.universalTestReader.GetGroupTasks(selectedIndex);

                    InfoMediaDialog infoMediaDialog = new InfoMediaDialog(localPath, webVideoPath, this.universalTestReader.InsightCode, this.universalTestReader.DbData[selectedIndex].test_id, this.universalTestReader.DbData[selectedIndex].name, this.universalTestReader.DbData[selectedIndex].attempt_count, this.universalTestReader.UserType, this.universalTestReader.DbData[selectedIndex].start_task_name, allGroupStimuli, allGroupTasks, this.universalTestReader.DbData[selectedIndex].use_web_emoviewer, this.universalTestReader.DbData[selectedIndex].send_screen_video);

                    DialogResult dlgRes = infoMediaDialog.ShowDialog(this);
                    if (dlgRes == DialogResult.OK)
                    {
                        // REC_ONLY users do not have the attempt count and start task written
                        // through the reader. The in-memory start_task_name below is updated for
                        // every user type.
                        if (this.universalTestReader.UserType != (int)UniversalTestReader.USER_TYPES.TYPE_REC_ONLY)
                        {
                            this.universalTestReader.SetAttemptCount(selectedIndex, infoMediaDialog.AttemptCount);
                            this.universalTestReader.SetStartTask(selectedIndex, infoMediaDialog.StartTaskName);
                        }
                        this.universalTestReader.DbData[selectedIndex].start_task_name = infoMediaDialog.StartTaskName;
                        isAccomplished = true;
                    }
                    else
                    {
                        if (this.universalTestReader.UserType != (int)UniversalTestReader.USER_TYPES.TYPE_REC_ONLY)
                        {
                            this.universalTestReader.SetAttemptCount(selectedIndex, infoMediaDialog.AttemptCount);
                            this.universalTestReader.SetStartTask(selectedIndex, infoMediaDialog.StartTaskName);
                        }
                        this.universalTestReader.DbData[selectedIndex].start_task_name = infoMediaDialog.StartTaskName;
                        isAccomplished = false;
                    }

                    // Read before the dialog is disposed below.
                    allImageStimuliIds = infoMediaDialog.AllStimuliIds.ToArray();

                    // Decides whether the speedster panel link is used. Example: 3 web tasks with
                    // 1 non-speedster task counts as speedster. 1 web task with 1 non-speedster
                    // task does not. 1 web task with none does.
                    if (infoMediaDialog.WebTaskCounter > 1)
                    {
                        if (infoMediaDialog.NonSpeedsterCounter <= 1)
                        {
                            this.isSpeedster = true;
                        }
                    }
                    else if ((infoMediaDialog.WebTaskCounter == 1) && (infoMediaDialog.NonSpeedsterCounter == 0))
                    {
                        this.isSpeedster = true;
                    }

                    infoMediaDialog.Dispose();

                    System.Threading.Thread.Sleep(100);

                    if (isAccomplished)
                    {
                        // Only TYPE_WEB_AND_REC users get results uploaded, status 3 set and the
                        // panel opened here. For other user types a finished run changes nothing
                        // further.
                        if (this.universalTestReader.UserType == (int)UniversalTestReader.USER_TYPES.TYPE_WEB_AND_REC)
                        {
                            System.Threading.Thread.Sleep(100);
                            //Set Path for test result
                            this.universalTestReader.SetTestResultsPath(selectedIndex);
                            ProgressBarDialog uploadResultsDialog = new ProgressBarDialog(selectedIndex, this.universalTestReader, Directory.GetDirectories(webVideoPath));
                            uploadResultsDialog.ShowDialog(this);
                            this.universalTestReader.IncTotalTestsDone();
                            this.universalTestReader.SetTestEndDate(selectedIndex);
                            this.universalTestReader.SetTestStatus(selectedIndex, UniversalTestReader.STATUS_DONE);
                            this.refreshListView(selectedIndex);
                            this.universalTestReader.SetStimuliOrder(allImageStimuliIds);
                            //Delete Stimuli Ids file if exists
                            if (File.Exists(stimIdsFileName))
                            {
                                File.Delete(stimIdsFileName);
                            }
                            //mark test completed
                            this.writeToCompletedList(this.universalTestReader.DbData[selectedIndex].test_id, this.universalTestReader.User);

                            MessageBox.Show(this, Properties.Resources.form1_info1, Properties.Resources.info_caption, MessageBoxButtons.OK, MessageBoxIcon.Information);

                            string remote_panel_link = "";

                            if (this.isSpeedster)
                            {
                                this.universalTestReader.setSpeedster(selectedIndex);
                                remote_panel_link = this.universalTestReader.GetSpeedsterLink();
                            }
                            else
                            {
                                remote_panel_link = this.universalTestReader.GetPanelLink();
                            }

                            int aux_panel_id = this.universalTestReader.GetAuxPanelId();

                            // An empty or blank panel link skips opening a browser altogether.
                            if (remote_panel_link.Trim().Length > 0)
                            {
                                // pt_user is appended as a further query parameter. Example:
                                // "panel.php?a=1" becomes "panel.php?a=1&pt_user=bob", and
                                // "panel.php" becomes "panel.php?pt_user=bob".
                                if (remote_panel_link.Contains("?"))
                                {
                                    remote_panel_link = remote_panel_link.Trim() + "&pt_user=" + this.universalTestReader.User;
                                }
                                else
                                {
                                    remote_panel_link = remote_panel_link.Trim() + "?pt_user=" + this.universalTestReader.User;
                                }

                                bool browserStarted = false;

                                //Fire up a page in a default browser
                                Dictionary<int, string> detectedBrowsers = new Dictionary<int, string>();
                                bool browserDetectedChrome = false;
                                bool browserDetecterFirefox = false;
                                bool browserDetectedOpera = false;
                                bool browserDetectedSafari = false;
                                bool browserDetectedMsie = false;
                                bool browserDetectedMsedge = false;
                                try
                                {
                                    foreach (var potentiallyRunningProcess in Process.GetProcesses())
                                    {
                                        //Chrome
                                        if ((potentiallyRunningProcess.ProcessName.CompareTo("chrome.exe") == 0) || (potentiallyRunningProcess.ProcessName.CompareTo("chrome") == 0))
                                        {
                                            if (!browserDetectedChrome)
                                            {
                                                detectedBrowsers.Add(1, "chrome");
                                                browserDetectedChrome = true;
                                                continue;
                                            }
                                        }
                                        //Firefox
                                        if ((potentiallyRunningProcess.ProcessName.CompareTo("firefox.exe") == 0) || (potentiallyRunningProcess.ProcessName.CompareTo("firefox") == 0))
                                        {
                                            if (!browserDetecterFirefox)
                                            {
                                                detectedBrowsers.Add(2, "firefox");
                                                browserDetecterFirefox = true;
                                                continue;
                                            }
                                        }
                                        //Opera
                                        if ((potentiallyRunningProcess.ProcessName.CompareTo("opera.exe") == 0) || (potentiallyRunningProcess.ProcessName.CompareTo("opera") == 0))
                                        {
                                            if (!browserDetectedOpera)
                                            {
                                                detectedBrowsers.Add(3, "opera");
                                                browserDetectedOpera = true;
                                                continue;
                                            }
                                        }
                                        //Safari
                                        if ((potentiallyRunningProcess.ProcessName.CompareTo("safari.exe") == 0) || (potentiallyRunningProcess.ProcessName.CompareTo("safari") == 0))
                                        {
                                            if (!browserDetectedSafari)
                                            {
                                                detectedBrowsers.Add(4, "safari");
                                                browserDetectedSafari = true;
                                                continue;
                                            }
                                        }
                                        //Msie
                                        if ((potentiallyRunningProcess.ProcessName.CompareTo("iexplore.exe") == 0) || (potentiallyRunningProcess.ProcessName.CompareTo("iexplore") == 0))
                                        {
                                            if (!browserDetectedMsie)
                                            {
                                                detectedBrowsers.Add(5, "iexplore");
                                                browserDetectedMsie = true;
                                                continue;
                                            }
                                        }
                                        //Edge
                                        if ((potentiallyRunningProcess.ProcessName.CompareTo("MicrosoftEdge.exe") == 0) || (potentiallyRunningProcess.ProcessName.CompareTo("MicrosoftEdge") == 0))
                                        {
                                            if (!browserDetectedMsedge)
                                            {
                                                // A running MicrosoftEdge process is started again
                                                // under the name msedge.
                                                detectedBrowsers.Add(6, "msedge");
                                                browserDetectedMsedge = true;
                                            }
                                        }
                                    }
                                    // An already running browser is preferred. Otherwise the
                                    // fallback order below is tried, moving to the next only when
                                    // starting the previous one throws.
                                    if (detectedBrowsers.Count > 0)
                                    {
                                        int firstBrowserKey = detectedBrowsers.Keys.Min();
                                        this.startBrowserProccess(detectedBrowsers[firstBrowserKey], remote_panel_link);
                                        browserStarted = true;
                                    }
                                    else
                                    {
                                        //Try to start the specified browsers
                                        //Try Chrome first
                                        try
                                        {
                                            this.startBrowserProccess("chrome", remote_panel_link);
                                            browserStarted = true;
                                        }
                                        catch
                                        { }
                                        if (!browserStarted)
                                        {
                                            try
                                            {
                                                this.startBrowserProccess("opera", remote_panel_link);
                                                browserStarted = true;
                                            }
                                            catch
                                            { }
                                        }

                                        if (!browserStarted)
                                        {
                                            try
                                            {
                                                this.startBrowserProccess("firefox", remote_panel_link);
                                                browserStarted = true;
                                            }
                                            catch
                                            { }
                                        }

                                        if (!browserStarted)
                                        {
                                            try
                                            {
                                                this.startBrowserProccess("opera", remote_panel_link);
                                                browserStarted = true;
                                            }
                                            catch
                                            { }
                                        }

                                        if (!browserStarted)
                                        {
                                            try
                                            {
                                                this.startBrowserProccess("safari", remote_panel_link);
                                                browserStarted = true;
                                            }
                                            catch
                                            { }
                                        }

                                        if (!browserStarted)
                                        {
                                            try
                                            {
                                                this.startBrowserProccess("iexplore", remote_panel_link);
                                                browserStarted = true;
                                            }
                                            catch
                                            { }
                                        }

                                        if (!browserStarted)
                                        {
                                            try
                                            {
                                                this.startBrowserProccess("msedge", remote_panel_link);
                                                browserStarted = true;
                                            }
                                            catch
                                            { }
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    File.AppendAllText(tstErrorLog, Form1.getUnixTimestamp().ToString() + " Info: " + exc.Message + exc.StackTrace + Environment.NewLine);
                                    // The in-app BrowserDialog is shown only when something
                                    // outside the individual start attempts throws, for example
                                    // reading a process name. Each start attempt swallows its own
                                    // failure.
                                    if (!browserStarted)
                                    {
                                        BrowserDialog browserDialog = new BrowserDialog(remote_panel_link);
                                        browserDialog.ShowDialog(this);
                                    }
                                }
                            }

                            //Perform cleanup
                            try
                            {
                                this.universalTestReader.DeleteFile(zipFilePath);
                            }
                            catch (Exception exc)
                            {
                                File.AppendAllText(tstErrorLog, Form1.getUnixTimestamp().ToString() + " Info: " + exc.Message + exc.StackTrace + Environment.NewLine);
                            }

                            // An autostart session covers a single test, so the application closes
                            // once that test is done.
                            if (this.autoStart)
                            {
                                if (this.universalTestReader != null)
                                {
                                    this.universalTestReader.closeDbConnection();
                                }
                                this.Close();
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, Properties.Resources.form1_info2, Properties.Resources.info_caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        File.AppendAllText(tstErrorLog, Form1.getUnixTimestamp().ToString() + " Info: " + Properties.Resources.form1_info2 + Environment.NewLine);

                        // An unfinished TYPE_WEB_AND_REC run still uploads its partial results.
                        // The stimulus order is kept on disk, and the status is left unchanged.
                        if (this.universalTestReader.UserType == (int)UniversalTestReader.USER_TYPES.TYPE_WEB_AND_REC)
                        {
                            //Save the sequence of stimuli ids to file
                            Stream fileStream = File.Open(stimIdsFileName, FileMode.Create);
                            BinaryFormatter binFormatter = new BinaryFormatter();
                            binFormatter.Serialize(fileStream, infoMediaDialog.AllStimuliIds);
                            fileStream.Close();

                            //Upload the local test results
                            //Set Path for test result
                            this.universalTestReader.SetTestResultsPath(selectedIndex);
                            ProgressBarDialog uploadResultsDialog = new ProgressBarDialog(selectedIndex, this.universalTestReader, Directory.GetDirectories(webVideoPath));
                            uploadResultsDialog.ShowDialog(this);
                            this.refreshListView(selectedIndex);
                        }
                    }
                }
                else if (status == UniversalTestReader.STATUS_DONE)
                {
                    MessageBox.Show(this, Properties.Resources.form1_info1, Properties.Resources.info_caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                MessageBox.Show(this, Properties.Resources.form1_info3, Properties.Resources.info_caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // isSpeedster is a field. Resetting it on every exit path keeps one test's result from
            // affecting the next open.
            this.isSpeedster = false;
        }

        /// <summary>
        /// Relies on list items being in the same order as DbData. Items are added in that order
        /// and the header is not clickable, so the list is never re-sorted. Out-of-range indexes
        /// are ignored.
        /// </summary>
        private void refreshListView(int selectedIndex)
        {
            if ((selectedIndex > -1) && (selectedIndex < this.testListView.Items.Count))
            {
                int status = this.universalTestReader.DbData[selectedIndex].status;

                this.testListView.Items[selectedIndex].SubItems[1].Text = this.universalTestReader.GetTestStatusString(status);

                int type = this.universalTestReader.DbData[selectedIndex].type;
                this.testListView.Items[selectedIndex].SubItems[2].Text = this.universalTestReader.GetTestTypeString(type);

                this.testListView.Items[selectedIndex].SubItems[3].Text = this.universalTestReader.DbData[selectedIndex].duration;

                this.testListView.Items[selectedIndex].SubItems[4].Text = this.universalTestReader.DbData[selectedIndex].deadline;
                this.testListView.Refresh();
            }
        }

        private void testListView_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                if (this.testListView.SelectedItems.Count > 0)
                {
                    int selectedIndex = this.testListView.SelectedIndices[0];
                    this.decryptDlls();
                    this.openTest(selectedIndex);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + exc.Message + " " + exc.StackTrace + Environment.NewLine);
            }
        }

        private void testListView_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                // 13 is the Enter key, which opens the selected test like a double click.
                if ((e.KeyChar == 13) && (this.testListView.SelectedItems.Count > 0))
                {
                    int selectedIndex = this.testListView.SelectedIndices[0];
                    this.decryptDlls();
                    this.openTest(selectedIndex);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + exc.Message + " " + exc.StackTrace + Environment.NewLine);
            }
        }

        private void testListView_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                try
                {
                    ListViewItem selected_item = this.testListView.GetItemAt(e.X, e.Y);
                    if (selected_item != null)
                    {
                        // Selecting the item under the cursor makes SelectedIndices[0] in
                        // popupMenuInfoItem_Click refer to the row that was right-clicked.
                        // MultiSelect is off.
                        selected_item.Selected = true;
                        this.popupMenu.Show(this.testListView, e.Location);
                    }
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + exc.Message + " " + exc.StackTrace + Environment.NewLine);
                }
            }
        }

        private string getTestInfo(int selectedIndex)
        {
            string desc = this.universalTestReader.DbData[selectedIndex].test_description;
            // A missing description is shown as an empty message.
            if (desc == null)
            {
                desc = "";
            }
            return desc;
        }

        private void popupMenuInfoItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (this.testListView.SelectedItems.Count > 0)
                {
                    int selectedIndex = this.testListView.SelectedIndices[0];
                    MessageBox.Show(this, this.getTestInfo(selectedIndex), Properties.Resources.info_caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + exc.Message + " " + exc.StackTrace + Environment.NewLine);
            }
        }

        private void killChromium()
        {
            foreach (Process proc in Process.GetProcesses())
            {
                bool isChromeProcess = (proc.ProcessName.CompareTo("CefSharp.BrowserSubprocess.exe") == 0) || (proc.ProcessName.CompareTo("CefSharp.BrowserSubprocess") == 0) || (proc.ProcessName.CompareTo("CefSharp.BrowserSubprocess *32") == 0) || (proc.ProcessName.CompareTo("CefSharp.BrowserSubprocess.exe *32") == 0);
                if (isChromeProcess)
                {
                    proc.Kill();
                }
            }
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.universalTestReader != null)
            {
                this.universalTestReader.closeDbConnection();
            }
            // CefSharp requires Shutdown on the same thread that called Initialize, which here is
            // the UI thread running the constructor.
            CefSharp.Cef.Shutdown();
            this.Dispose();
            Application.Exit();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // In autostart mode a close started by the user while the first test's status is not 3
            // (completed) needs a Yes to go through. Any other close reason, or a completed test,
            // closes without asking.
            if ((this.autoStart) && (this.universalTestReader != null) && (this.universalTestReader.DbData[0].status.CompareTo(UniversalTestReader.STATUS_DONE) != 0) && (e.CloseReason == CloseReason.UserClosing))
            {
                if (MessageBox.Show(Properties.Resources.form1CloseWarning, Properties.Resources.warning_caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

    }
}
