using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PromoTester;
using Xunit;

namespace Tests
{
    public partial class PromoTesterTests
    {
        /// <summary>
        /// Public and non-public instance members, so private controls and event handlers can be
        /// found by name.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static object Get(object o, string field) => o.GetType().GetField(field, Any).GetValue(o);
        /// <summary>
        /// Calls the handler as its control would, with a null sender and EventArgs.Empty.
        /// </summary>
        static void Click(object o, string handler) => o.GetType().GetMethod(handler, Any).Invoke(o, new object[] { null, EventArgs.Empty });
        /// <summary>
        /// The settings class is looked up by name in Form1's assembly. Default is a static
        /// property, hence GetValue(null).
        /// </summary>
        static object Settings => typeof(Form1).Assembly.GetType("PromoTester.Properties.Settings").GetProperty("Default").GetValue(null);
        static int FailedLogins(string user) => Convert.ToInt32(TestEnv.Sql("SELECT pt_login_failed_count FROM tester WHERE username = @0", user));

        /// <summary>Runs the dialogs of a test on a thread of their own (Form1 ends its thread's message loops when it closes).
        /// Mono's WindowsFormsSynchronizationContext sends to one static control made on the process's first UI thread:
        /// the test's thread takes it over.</summary>
        static void OnOwnThread(Action body)
        {
            // An exception on the worker thread would never reach xUnit. It is kept here and
            // thrown again after Join, with the original as the inner exception.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // The control is created on this thread and stored in the static
                    // invoke_control field. Work the synchronization context sends then runs on
                    // this thread, not on the first UI thread.
                    var invokeControl = new Control();
                    invokeControl.CreateControl();
                    typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, invokeControl);
                    body();
                }
                catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                throw new Exception(error.Message, error);
        }

        /// <summary>While a dialog of this thread runs, hands each form that comes up (message boxes too) once to answer.</summary>
        static System.Windows.Forms.Timer Answer(Action<Form> answer)
        {
            // The timer ticks every 200 ms while a form stays open. The set makes sure each form
            // reaches answer only once.
            var seen = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // OpenForms is copied first, because answer may close forms and change the
                // collection during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Visible && seen.Add(f))
                        answer(f);
            };
            // A WinForms timer only ticks while this thread pumps messages, such as inside a modal
            // dialog or message box. Callers dispose it with using to stop it.
            timer.Start();
            return timer;
        }

        /// <summary>The login dialog with the given name and password after Log in, and the messages it showed.</summary>
        static (LoginDialog Dialog, List<string> Messages) LogIn(string user, string password)
        {
            var dialog = new LoginDialog();
            var messages = new List<string>();
            ((TextBox)Get(dialog, "userNameTextBox")).Text = user;
            ((TextBox)Get(dialog, "passwordTextBox")).Text = password;
            // Every form that comes up during the click is a message box. Its text is recorded and
            // it is closed, so the click handler can return.
            using (Answer(f => { messages.Add((string)Get(f, "msgbox_text")); f.Close(); }))
                Click(dialog, "loginButton_Click");
            return (dialog, messages);
        }

        [Fact]
        public void LogsInWithTheLoginDialogsOnlyWithTheRightPassword() => OnOwnThread(() =>
        {
            Directory.SetCurrentDirectory(TestEnv.NewDir("ptlogin"));
            var t = TestEnv.NewTester("ptlogin", 0);

            // A name of only spaces counts as empty. DialogResult stays None, so the dialog would
            // stay open.
            var empty = LogIn("  ", "pass");
            Assert.Equal(DialogResult.None, empty.Dialog.DialogResult);
            Assert.Equal(new[] { "Please enter your user name." }, empty.Messages);

            var wrong = LogIn(t.User, "wrong");
            Assert.Equal(DialogResult.None, wrong.Dialog.DialogResult);
            Assert.Equal(new[] { "Wrong user name or password." }, wrong.Messages);
            // Only the wrong-password attempt is counted; the empty-name attempt never reaches the
            // database.
            Assert.Equal(1, FailedLogins(t.User));

            var right = LogIn(t.User, "pass");
            Assert.Equal(DialogResult.OK, right.Dialog.DialogResult);
            Assert.Equal(t.TestName, right.Dialog.universalTestReader.DbData.Single().name);
            // The saved name must appear in the autocomplete source of the first TextBox of a
            // freshly made LoginDialog.
            right.Dialog.addUserToAutoCompleteList();
            Assert.Contains(t.User, new LoginDialog().Controls.OfType<TextBox>().First().AutoCompleteCustomSource.Cast<string>());

            // Autostart: the credentials the installer leaves in inSightSettings.ini.
            File.WriteAllText("inSightSettings.ini", "user=" + t.User + "\npassword=pass\n");
            // LoginAutoDialog reads inSightSettings.ini from the current folder set above. With
            // the right password it returns OK.
            var auto = new LoginAutoDialog();
            Assert.Equal(DialogResult.OK, auto.ShowDialog());
            Assert.Equal(t.User, auto.universalTestReader.User);
            File.WriteAllText("inSightSettings.ini", "user=" + t.User + "\npassword=bad\n");
            // A bad stored password returns Abort and raises the failed-login count to two.
            Assert.Equal(DialogResult.Abort, new LoginAutoDialog().ShowDialog());
            Assert.Equal(2, FailedLogins(t.User));

            // The tester's FTP password is stored encrypted and read back as it was set.
            var db = new DatabaseConnector(TestEnv.ServerAddr);
            // ftp_user is set to the username, so getFtpCredentials is expected to return it as
            // the first element.
            TestEnv.Sql("UPDATE tester SET ftp_user = @0 WHERE username = @0", t.User);
            Assert.True(db.setFtpPass(t.User, "ftp pass ü"));
            // The stored value must differ from the plain text, yet read back exactly, including
            // the non-ASCII ü.
            Assert.NotEqual("ftp pass ü", TestEnv.Sql("SELECT ftp_pass FROM tester WHERE username = @0", t.User));
            Assert.Equal(new[] { t.User, "ftp pass ü" }, db.getFtpCredentials(t.User));
        });

        [Fact]
        public void MainWindowListsTheAssignedTestAndSavesTheChosenWebcam() => OnOwnThread(() =>
        {
            Directory.SetCurrentDirectory(TestEnv.NewDir("ptmain"));
            var t = TestEnv.NewTester("ptmain", 1);
            TestEnv.Sql("UPDATE test SET duration = '7 min', aux_test_type_id = 2 WHERE id = @0", t.TestId);
            DateTime deadline = (DateTime)TestEnv.Sql("SELECT deadline FROM tester_has_test WHERE test_id = @0", t.TestId);
            // webCamId is reset to -1 and saved. The 0 checked later can then only come from the
            // select dialog's OK.
            Settings.GetType().GetProperty("webCamId").SetValue(Settings, -1);
            Settings.GetType().GetMethod("Save").Invoke(Settings, null);
            var shown = new List<string>();
            bool cameraClosedAfterStop = false;

            // Logs in, confirms the webcam selection, runs the webcam test and closes any other
            // form except Form1. The names of the forms are recorded in order.
            using (Answer(f =>
            {
                shown.Add(f.GetType().Name);
                if (f is LoginDialog)
                {
                    ((TextBox)Get(f, "userNameTextBox")).Text = t.User;
                    ((TextBox)Get(f, "passwordTextBox")).Text = "pass";
                    Click(f, "loginButton_Click");
                }
                else if (f is WebCamSelectDialog)
                    Click(f, "okButton_Click");
                else if (f is WebCamTestDialog)
                {
                    // Play, Stop a second later, then a look at the camera before the dialog is closed.
                    Click(f, "playButton_Click");
                    // Tag marks the first tick. The first tick presses Stop; the second checks the
                    // camera and closes the dialog.
                    var steps = new System.Windows.Forms.Timer { Interval = 1000 };
                    steps.Tick += (s, e) =>
                    {
                        if (steps.Tag == null)
                        {
                            steps.Tag = "stopped";
                            Click(f, "stopButton_Click");
                            return;
                        }
                        steps.Stop();
                        int rc = 0;
                        OpenCVCamera.queryFrame(ref rc, 0);
                        // A nonzero return code from queryFrame on camera 0 after Stop is taken to
                        // mean the camera was closed.
                        cameraClosedAfterStop = rc != 0;
                        f.Close();
                    };
                    steps.Start();
                }
                else if (!(f is Form1))
                    f.Close();
            }))
            {
                var form1 = new Form1();
                form1.Show();
                // Pumps messages, so the Answer timer can tick, for at most 100 × 50 ms = 5 s,
                // until StartupDialog has been seen.
                for (int i = 0; i < 100 && !shown.Contains("StartupDialog"); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                // Exactly one row is expected. Its columns are name, status, type, duration and
                // deadline, with status 1 shown as "downloaded" and type 2 as "click".
                var row = ((ListView)Get(form1, "testListView")).Items.Cast<ListViewItem>().Single();
                Assert.Equal(new[] { t.TestName, "downloaded", "click", "7 min", deadline.ToShortDateString() },
                    row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

                Click(form1, "selectWebcamManualyToolStripMenuItem_Click");
                // Reload rereads the saved settings, so the assertion sees what the handler saved
                // and not a cached value.
                Settings.GetType().GetMethod("Reload").Invoke(Settings, null);
                Assert.Equal(0, Settings.GetType().GetProperty("webCamId").GetValue(Settings));

                Click(form1, "testWebcamToolStripMenuItem_Click");
                Assert.True(cameraClosedAfterStop);

                Click(form1, "exitToolStripMenuItem_Click");
                // Exit must dispose Form1, which also ends this thread's message loops.
                Assert.True(form1.IsDisposed);
            }
            Assert.Equal(new[] { "LoginDialog", "Form1", "StartupDialog", "WebCamSelectDialog", "WebCamTestDialog" }, shown);
        });

        [Fact]
        public void WebCamReaderRecordsTheStandInCameraIntoAVideoFile()
        {
            string file = Path.Combine(TestEnv.NewDir("ptcam"), "rec.avi");
            var reader = new WebCamReader(-1);
            reader.startRec(file);
            Assert.True(reader.RecStarted);
            for (int i = 0; i < 25; i++)
                reader.nextImage();
            reader.stopRec();
            reader.closeWebCamStream();
            Assert.False(reader.RecStarted);
            Assert.Equal("640,480,25", Probe(file));
        }

        static string Probe(string file)
        {
            // -count_frames decodes the stream to count its frames. The CSV output gives
            // "width,height,frames" with no header.
            var psi = new ProcessStartInfo("ffprobe", "-v error -count_frames -show_entries stream=width,height,nb_read_frames -of csv=p=0 \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
                return p.StandardOutput.ReadToEnd().Trim();
        }

        [Fact]
        public void PlayRecordedVideoDialogPlaysTheFileAndCloses() => OnOwnThread(() =>
        {
            string file = Path.Combine(TestEnv.NewDir("ptplay"), "rec.avi");
            // ffmpeg makes a two-second grey 320x240 clip for the dialog to play.
            Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -f lavfi -i color=gray:s=320x240:d=2 -c:v mpeg4 \"" + file + "\"") { UseShellExecute = false }).WaitForExit();
            var dialog = new PlayRecordedVideoDialog(file);
            // The guard closes the dialog after 20 s if it hangs. The 1.9 to 15 s range checks
            // that the whole clip played and the dialog closed by itself.
            var guard = new System.Windows.Forms.Timer { Interval = 20000 };
            guard.Tick += (s, e) => dialog.Close();
            guard.Start();
            var clock = Stopwatch.StartNew();
            dialog.ShowDialog();
            Assert.InRange(clock.Elapsed.TotalSeconds, 1.9, 15);
        });
    }
}
