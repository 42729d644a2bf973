using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using PromoTester;
using Xunit;

namespace Tests
{
    /// <summary>Downloading, running and finishing a test from Form1's list, run from the install folder.</summary>
    public partial class PromoTesterTests
    {
        /// <summary>Logs the tester in through Form1, answering what comes up while it runs: the welcome and message
        /// boxes are closed (their texts go to messages), each info screen goes on unless closeAt says to close it.</summary>
        static Form1 LogInToMainWindow(string user, List<string> messages, Func<InfoMediaDialog, bool> closeAt)
        {
            Directory.SetCurrentDirectory(TestEnv.BinDir);
            var seen = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                {
                    var next = f is InfoMediaDialog ? (Button)Get(f, "nextButton") : null;
                    if (next != null && next.Enabled)
                    {
                        if (closeAt((InfoMediaDialog)f)) f.Close(); else next.PerformClick();
                    }
                    else if (!seen.Add(f)) { }
                    else if (f is LoginDialog)
                    {
                        ((TextBox)Get(f, "userNameTextBox")).Text = user;
                        ((TextBox)Get(f, "passwordTextBox")).Text = "pass";
                        Click(f, "loginButton_Click");
                    }
                    else if (f is StartupDialog) f.Close();
                    else if (f.GetType().Name == "MessageBoxForm") { messages.Add((string)Get(f, "msgbox_text")); f.Close(); }
                    else if (f is BrowserDialog) { messages.Add(f.Text); f.Close(); }
                }
            };
            timer.Start();
            var form1 = new Form1();
            form1.Disposed += (s, e) => timer.Dispose();
            form1.Show();
            while (seen.All(f => !(f is StartupDialog)))
                Application.DoEvents();
            return form1;
        }

        static void OpenTest(Form1 form1)
        {
            TestEnv.WaitForUploaders();
            ((ListView)Get(form1, "testListView")).Items[0].Selected = true;
            Click(form1, "testListView_DoubleClick");
        }

        /// <summary>The tester's test folder holding the seeded package, its definition cut to info, calibration,
        /// test-calibration, watch and video elements.</summary>
        static string Unpacked(Form1 form1, (string User, int TestId, string TestName) t)
        {
            string zip = Path.Combine(TestEnv.BinDir, "repository", t.User, t.TestName + "_" + t.TestId + ".zip");
            File.Copy(Path.Combine(TestEnv.RepoRoot, ".run", "server", "packages", "test_package.zip"), zip);
            form1.UniversalTestReadr.UnzipFile(zip);
            string definition = Path.Combine(Path.ChangeExtension(zip, null), "definition.xml");
            XDocument doc = XDocument.Load(definition);
            doc.Root.Elements().Where(e => e.Name.LocalName.EndsWith("task") && e.Name.LocalName != "videotask" && e.Name.LocalName != "watchtask").Remove();
            doc.Save(definition);
            return Path.GetDirectoryName(definition);
        }

        static bool AtLastScreen(InfoMediaDialog d) => (int)Get(d, "elementIndex") == ((List<System.Xml.XmlElement>)Get(d, "mainElements")).Count - 1;

        static object Row(string column, string user) => TestEnv.Sql("SELECT " + column + " FROM tester_has_test WHERE tester_username = @0", user);

        [Fact]
        public void DownloadsANewTestIntoTheRepository() => OnOwnThread(() =>
        {
            var t = TestEnv.NewTester("ptdownload", 0);
            var messages = new List<string>();
            var form1 = LogInToMainWindow(t.User, messages, d => true);
            OpenTest(form1);
            var row = ((ListView)Get(form1, "testListView")).Items[0];
            form1.Close();

            Assert.Empty(messages);
            Assert.True(File.Exists(Path.Combine(TestEnv.BinDir, "repository", t.User, t.TestName + "_" + t.TestId, "stimuli", "video1.mp4")));
            Assert.Equal(1, Row("aux_test_status_id", t.User));
            Assert.IsType<DateTime>(Row("start_date", t.User));
            Assert.Equal("downloaded", row.SubItems[1].Text);
        });

        /// <summary>Downloading a package the server doesn't have: the error is shown, the test stays new and the download lock is free.</summary>
        [Fact]
        public void DownloadErrorLeavesTheTestNew() => OnOwnThread(() =>
        {
            var t = TestEnv.NewTester("ptdownloaderr", 0);
            TestEnv.Sql("UPDATE test SET test_path = 'packages/none.zip' WHERE id = @0", t.TestId);
            var messages = new List<string>();
            var form1 = LogInToMainWindow(t.User, messages, d => true);
            OpenTest(form1);
            form1.Close();
            Assert.Single(messages);
            Assert.Equal(0, Row("aux_test_status_id", t.User));
            using (var ftp = System.Threading.Mutex.OpenExisting("FTP_MUTEX"))
            {
                Assert.True(ftp.WaitOne(0));
                ftp.ReleaseMutex();
            }
        });

        [Fact]
        public void RunsEachTaskIntoAFolderOfItsOwn() => OnOwnThread(() =>
        {
            var t = TestEnv.NewTester("ptrun", 1);
            var messages = new List<string>();
            bool uploaderRan = false;
            // Left at the last info screen, after the tasks: the run is unfinished and resumes at the video task.
            var form1 = LogInToMainWindow(t.User, messages, d =>
            {
                uploaderRan |= Directory.GetDirectories("/proc").Any(p => TestEnv.Cmdline(p).Contains("SyncUploader.exe") && TestEnv.Cmdline(p).Contains(t.User));
                return AtLastScreen(d);
            });
            string recordings = Path.Combine(Unpacked(form1, t), "recordings");
            OpenTest(form1);
            form1.Close();

            Assert.Equal(new[] { "The test was not finished. You can continue it later." }, messages);
            Assert.True(uploaderRan);
            foreach (string file in new[] { "testcalibration/img_0.csv", "testcalibration/testcalibration.avi", "watch/watch1.csv", "watch/watch2.jpg",
                "video/video1.csv", "video/video1_emotions.csv", "video/video1_out.avi" })
                Assert.True(new FileInfo(Path.Combine(recordings, file)).Length > 0, file);
            // The video task empties its repackVideo.info when it starts: the watch task's lines stay in their folder.
            Assert.Equal(new[] { "watch1", "watch2" }, File.ReadAllLines(Path.Combine(recordings, "watch", "repackVideo.info")).Select(l => l.Split(';')[0]));
            Assert.Equal(new[] { "video1" }, File.ReadAllLines(Path.Combine(recordings, "video", "repackVideo.info")).Select(l => l.Split(';')[0]));
            Assert.Contains("VIDEOTASK: video", File.ReadAllText(Path.Combine(recordings, "sequence.log")));
            Assert.Equal(1, Row("attempt_count", t.User));
            Assert.Equal("video", Row("current_task", t.User));
        });

        /// <summary>A tester whose group holds the watch task and one of its screens runs only that screen; the video task,
        /// outside the group, is left out; info, calibration and test calibration stay.</summary>
        [Fact]
        public void GroupRunsOnlyItsTasksAndScreens() => OnOwnThread(() =>
        {
            var t = TestEnv.NewTester("ptgrp", 1);
            int group = Convert.ToInt32(TestEnv.Sql("INSERT INTO `group` (id) SELECT COALESCE(MAX(id), 0) + 1 FROM `group`; SELECT MAX(id) FROM `group`"));
            TestEnv.Sql("INSERT INTO group_has_task (group_id, task_name) VALUES (@0, '10'); INSERT INTO group_has_stimuli (group_id, stimuli_id) VALUES (@0, 12); " +
                "UPDATE tester_has_test SET group_id = @0 WHERE tester_username = @1", group, t.User);
            var messages = new List<string>();
            string recordings = null;
            string[] sequence = null, folders = null;
            // Read at the last screen: once the test is done, SyncUploader may delete the folder.
            var form1 = LogInToMainWindow(t.User, messages, d =>
            {
                if (AtLastScreen(d))
                {
                    sequence = File.ReadAllLines(Path.Combine(recordings, "sequence.csv"));
                    folders = Directory.GetDirectories(recordings).Select(Path.GetFileName).OrderBy(n => n).ToArray();
                }
                return false;
            });
            recordings = Path.Combine(Unpacked(form1, t), "recordings");
            OpenTest(form1);
            form1.Close();

            Assert.Equal(new[] { "Thank you! You have completed this test." }, messages);
            Assert.Equal(new[] { "/watch2" }, sequence);
            Assert.Equal(new[] { "calibration", "testcalibration", "watch" }, folders);
        });

        [Fact]
        public void FinishesTheTestOnceAllTasksRan() => OnOwnThread(() =>
        {
            var t = TestEnv.NewTester("ptfinish", 1);
            TestEnv.Sql("UPDATE test SET send_screen_video = 0 WHERE id = @0", t.TestId);
            TestEnv.Sql("UPDATE tester SET panel_link = 'http://127.0.0.1:8765/www/panel.html' WHERE username = @0", t.User);
            TestEnv.Sql("INSERT INTO tester_has_stimuli (tester_username, stimuli_id, ordinal_no) VALUES (@0, 31, 5)", t.User);
            // The browser the panel link goes to: a stand-in that writes down what it was given.
            string browserDir = TestEnv.NewDir("ptbrowser");
            File.WriteAllText(Path.Combine(browserDir, "chrome"), "#!/bin/sh\necho \"$@\" > \"" + browserDir + "/opened\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(browserDir, "chrome") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", browserDir + ":" + Environment.GetEnvironmentVariable("PATH"));
            string stimuliIdsFile = Path.Combine(TestEnv.BinDir, "stimuliIds_" + t.TestId + ".bin");
            var messages = new List<string>();
            bool closeRun = true;
            var form1 = LogInToMainWindow(t.User, messages, d => closeRun && AtLastScreen(d));
            Unpacked(form1, t);

            // Closed at the last info screen: partial results, status unchanged; the finishing run resumes at the video task.
            OpenTest(form1);
            Assert.True(File.Exists(stimuliIdsFile));
            Assert.Equal(1, Row("aux_test_status_id", t.User));
            Assert.Equal("results/" + DateTime.Now.ToString("yyyy/MM") + "/" + t.User + "/" + t.TestName + "_" + t.TestId + "/", Row("results_path", t.User));

            closeRun = false;
            OpenTest(form1);
            Assert.False(File.Exists(stimuliIdsFile));
            Assert.Equal(3, Row("aux_test_status_id", t.User));
            Assert.IsType<DateTime>(Row("end_date", t.User));
            Assert.Equal(1, TestEnv.Sql("SELECT total_tests_done FROM tester WHERE username = @0", t.User));
            Assert.Equal(0, TestEnv.Sql("SELECT ordinal_no FROM tester_has_stimuli WHERE tester_username = @0", t.User));
            Assert.EndsWith(t.TestName + "_" + t.TestId + "/video1.csv", (string)TestEnv.Sql("SELECT stimuli_results_path FROM tester_has_stimuli WHERE tester_username = @0", t.User));
            Assert.Equal(1L, TestEnv.Sql("SELECT COUNT(*) FROM completed_testers WHERE tester_id = @0 AND test_id = @1", t.User, t.TestId));
            // The browser is started, not waited for; Form1 shows the link in its own BrowserDialog instead
            // when reading the process names throws (the last task's uploader may end meanwhile).
            string link = "http://127.0.0.1:8765/www/panel.html?pt_user=" + t.User, opened = Path.Combine(browserDir, "opened");
            for (int i = 0; i < 40 && !messages.Contains(link) && !(File.Exists(opened) && new FileInfo(opened).Length > 0); i++)
                System.Threading.Thread.Sleep(250);
            if (!messages.Remove(link))
                Assert.Equal(link, File.ReadAllText(opened).Trim());

            // Each task's files reach the server through a TaskUploader of its own, given the test's face and screen flags;
            // the test calibration goes as a zip, the watch task's sound as MP3.
            string server = Path.Combine(TestEnv.ServerResults, DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM"), t.User, t.TestName + "_" + t.TestId);
            string[] uploaded = { "testcalibration.zip", "watch1.csv", "watch2.jpg", "watch1_audio.mp3", "video1.csv", "video1_emotions.csv", "video1_out.avi" };
            for (int i = 0; i < 120 && !uploaded.All(f => File.Exists(Path.Combine(server, f))); i++)
                System.Threading.Thread.Sleep(500);
            Assert.All(uploaded, f => Assert.True(File.Exists(Path.Combine(server, f)), f));
            var started = File.ReadAllLines(Path.Combine(TestEnv.BinDir, "taskUploader_info.log"))
                .Where(l => l.StartsWith("FOLDER: ") && l.Contains(t.TestName + "_" + t.TestId)).Select(l => l.Substring(l.LastIndexOf('\\') + 1));
            Assert.Contains("testcalibration ZIP AND UPLOAD: 1 Send face video: 1 Send screen video: 0", started);
            Assert.Contains("watch ZIP AND UPLOAD: 0 Send face video: 1 Send screen video: 0", started);

            OpenTest(form1);
            TestEnv.Sql("UPDATE tester_has_test SET deadline = DATE_SUB(NOW(), INTERVAL 1 DAY) WHERE tester_username = @0", t.User);
            OpenTest(form1);
            form1.Close();
            Assert.Equal(new[] { "The test was not finished. You can continue it later.", "Thank you! You have completed this test.",
                "Thank you! You have completed this test.", "The deadline of this test has passed." }, messages);
        });
    }
}
