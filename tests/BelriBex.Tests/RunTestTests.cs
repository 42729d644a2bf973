using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using BelriBex;
using Xunit;

// DataManager appends to its logs in the working folder: the tests of this project run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Running the test and finishing it: the WPF-free parts, against the server stand-in.</summary>
    public class RunTestTests
    {
        /// <summary>The pages of the downloaded seeded package, written as XmlNavigator has HtmlGenerator
        /// write them (its own constructor reads MainWindow). The click task is left out through a group's
        /// task list (DataManager.GetGroupTasks): its target areas are scaled to WPF's screen size. Info,
        /// calibration, test calibration and survey stay without being listed.</summary>
        [Fact]
        public void PagesForEveryScreen()
        {
            var t = TestEnv.NewTester("bxp", (int)TestStatus.WaitingForDownload);
            var dm = new DataManager(t.User, "pass");
            string localPath = TestEnv.NewDir("belribex") + "\\" + t.User + "\\" + t.TestName + "_" + t.TestId + "\\";
            Directory.CreateDirectory(localPath);
            Assert.True(dm.DownloadTestFile(localPath.TrimEnd('\\') + ".zip"));
            Helper.UnzipFile(localPath.TrimEnd('\\') + ".zip");
            string pages = localPath + "test_generated_pages\\";

            var doc = new XmlDocument();
            doc.Load(localPath + "definition.xml");
            var elements = Helper.ReadAllXmlElements(doc.DocumentElement, true);
            var groupTasks = elements.Where(e => e.Name.EndsWith("task") && e.Name != "clicktask" && e.Name != "surveytask").Select(e => e.GetAttribute("id")).ToList();
            int count = elements.Count;
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = TestEnv.BinDir; // the program runs in its install folder (HtmlTemplates\)
            elements = new HtmlGenerator(elements, pages, localPath + "results\\", dm.DbData.testerSurveyArgs, dm.User)
                .GenerateEverythingForTest(elements, new List<int>(), groupTasks);
            Environment.CurrentDirectory = cwd;

            // The names XmlNavigator and MainWindow load: a page per main element (info, task intro), one per screen.
            Assert.Equal(count - 1, elements.Count);
            Assert.Equal("info", elements[2].Name);
            for (int i = 0; i < elements.Count; i++)
            {
                Assert.True(File.Exists(pages + i.ToString("000") + "CalneLia_" + elements[i].Name + ".html"), elements[i].Name);
                for (int j = 0; j < elements[i].ChildNodes.Count; j++)
                    Assert.True(File.Exists(pages + i.ToString("000") + j.ToString("000") + "CalneLia_" + elements[i].Name + ".html"));
                if (!elements[i].Name.Contains("info"))
                    Assert.True(Directory.Exists(localPath + "results\\" + elements[i].GetAttribute("output")));
            }
            Assert.True(File.Exists(pages + "css_files\\pages.css") && File.Exists(pages + "js_files\\pages.js"));

            // Every placeholder is filled; every page linked and every image or video shown exists.
            string[] placeholders = { "[imgName]", "[nextBtnLink]", "[hiddenParameters]", "[colorTemplate]", "[calibPointXTemplate]",
                "[calibPointYTemplate]", "[calibGridDimensionXTemplate]", "[calibGridDimensionYTemplate]", "[videoTemplate]", "[bool]", "[pageLink]" };
            foreach (string page in Directory.GetFiles(pages, "*.html"))
            {
                string html = File.ReadAllText(page);
                Assert.DoesNotContain(placeholders, p => html.Contains(p));
                foreach (Match m in Regex.Matches(html, "(?:href|action)=\"file:///([^\"]+)\""))
                    Assert.True(File.Exists(m.Groups[1].Value), m.Value);
                foreach (Match m in Regex.Matches(html, "src=\"\\.\\./([^\"]+)\""))
                    Assert.True(File.Exists(localPath + m.Groups[1].Value), m.Value);
            }
        }

        /// <summary>A task group: XmlNavigator (as MainWindow makes it) filters the group by stimuli (a group task's
        /// own id among them), writes its pages and walks them.</summary>
        [Fact]
        public void TaskGroupPagesAndNavigation()
        {
            string dir = TestEnv.NewDir("bxgroup") + "/";
            string pages = dir + "test_generated_pages/";
            string Screens(int id, string output, string kind, string screen) => "<" + kind + " id='" + id + "' output='" + output + "' info='stimuli/i.png'>" +
                "<" + screen + " id='" + (id + 1) + "' output='" + output + "1' src='stimuli/" + output + "1.jpg' timeout='1' />" +
                "<" + screen + " id='" + (id + 2) + "' output='" + output + "2' src='stimuli/" + output + "2.jpg' timeout='1' /></" + kind + ">";
            File.WriteAllText(dir + "definition.xml", "<test><info src='stimuli/a.png' /><taskgroup id='60' output='group'>" + Screens(61, "gw", "watchtask", "watchscreen") +
                Screens(64, "gx", "watchtask", "watchscreen") + Screens(67, "gv", "videotask", "videoscreen") + "</taskgroup><info src='stimuli/b.png' /></test>");
            Type navigatorType = typeof(DataManager).Assembly.GetType("BelriBex.XmlNavigator");
            object Call(object o, string name, params object[] args) => navigatorType.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                args.Select(a => a == null ? typeof(string) : a.GetType()).ToArray(), null).Invoke(o, args);

            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = TestEnv.BinDir;
            var making = System.Threading.Tasks.Task.Run(() => Activator.CreateInstance(navigatorType, dir + "definition.xml", pages, dir + "results/",
                new List<int> { 63, 61 }, new List<string>(), "", "user"));
            Assert.True(making.Wait(30000), "the stimuli filter did not end");
            Environment.CurrentDirectory = cwd;
            object navigator = making.Result;

            // The first task keeps its screen 63, the others all theirs; a back link goes to the task before in the group.
            Assert.True(File.Exists(pages + "001000000CalneLia_taskgroup_watchtask.html"));
            Assert.False(File.Exists(pages + "001000001CalneLia_taskgroup_watchtask.html"));
            foreach (string page in new[] { "001001", "001002" })
            {
                string html = File.ReadAllText(Directory.GetFiles(pages, page + "CalneLia_*.html").Single());
                string back = Regex.Match(html, "href=\"file:///([^\"]+)\"").Groups[1].Value;
                Assert.True(File.Exists(back), page + " -> " + back);
            }
            Assert.True(File.Exists(pages + "001002000CalneLia_taskgroup_videotask.html"));

            // The page of a task in the group comes before its first screen; its screens don't.
            Call(navigator, "SetCurrentPositionFromUrl", "file:///" + pages + "001000CalneLia_taskgroup_watchtask.html");
            Assert.True((bool)Call(navigator, "CheckIfFirstScreenInTask", null, null));
            Call(navigator, "SetCurrentPositionFromUrl", "file:///" + pages + "001000000CalneLia_taskgroup_watchtask.html");
            Assert.False((bool)Call(navigator, "CheckIfFirstScreenInTask", null, null));
            // Nothing comes after the closing page.
            Call(navigator, "SetCurrentPositionFromUrl", "file:///" + pages + "002CalneLia_info.html");
            Assert.Equal("", Call(navigator, "GetNextPageUrl"));
        }

        /// <summary>A dummy camera (nowebcam.pt) measures its frame rate without failing.</summary>
        [Fact]
        public void DummyCameraMeasuresItsFrameRate()
        {
            new WebCam().testRecordSpeed(out int fps);
            Assert.True(fps > 0);
        }

        /// <summary>A watch task's screen recording, its writer initialised in the camera library as
        /// XmlAttributes.StartRecordings does, then started and stopped through Recorder, leaves a playable video.</summary>
        [Fact]
        public void ScreenRecordedThroughTheCameraLibrary()
        {
            string dir = TestEnv.NewDir("bxscreen");
            Assert.Equal(0, OpenCVCamera.InitializeScreenVideoWriter(1280, 720, XmlAttributes.videoWidth, dir + "\\watch.mp4", Helper.GetCodecFourccCode()));
            var recorder = new Recorder(0);
            recorder.ScreenRecord(dir + "\\watch.mp4");
            Thread.Sleep(2000);
            recorder.StopScreenRecord();

            var psi = new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + dir + "/watch.mp4\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process ffprobe = Process.Start(psi))
            {
                string duration = ffprobe.StandardOutput.ReadToEnd().Trim();
                ffprobe.WaitForExit();
                Assert.True(double.Parse(duration, System.Globalization.CultureInfo.InvariantCulture) > 1, duration);
            }
        }

        /// <summary>What CloseTest(true) writes through DataManager, in its order, and the completed list post.</summary>
        [Fact]
        public void FinishTest()
        {
            var t = TestEnv.NewTester("bxf", (int)TestStatus.DownloadedNotStarted);
            int[] stimuli = new int[2];
            for (int i = 0; i < 2; i++)
            {
                stimuli[i] = Convert.ToInt32(TestEnv.Sql("INSERT INTO stimuli (name) VALUES (@0); SELECT LAST_INSERT_ID()", t.User + "_s" + i));
                TestEnv.Sql("INSERT INTO test_has_stimuli (test_id, stimuli_id) VALUES (@0, @1); INSERT INTO tester_has_stimuli (tester_username, stimuli_id) VALUES (@2, @1)", t.TestId, stimuli[i], t.User);
            }
            string results = TestEnv.NewDir("bxresults");
            Directory.CreateDirectory(results + "/watch");
            File.WriteAllText(results + "/watch/" + t.User + "_s1.csv", "0;960;540");

            var dm = new DataManager(t.User, "pass");
            dm.SetAttemptCount(1);
            dm.SetCurrentTask("survey");
            dm.SetTestResultsPath();
            dm.SetAllStimuliResultsPaths(Directory.GetDirectories(results));
            dm.IncTotalTestsDone();
            dm.SetTestEndDate();
            dm.SetTestStatus((int)TestStatus.TestCompleted);
            dm.SetStimuliOrder(new[] { stimuli[1], stimuli[0] });
            dm.SendUserAndTestToCompletedList();

            string row = "FROM tester_has_test WHERE tester_username = @0";
            Assert.Equal(3, Convert.ToInt32(TestEnv.Sql("SELECT aux_test_status_id " + row, t.User)));
            Assert.Equal(1, Convert.ToInt32(TestEnv.Sql("SELECT attempt_count " + row, t.User)));
            Assert.Equal("survey", TestEnv.Sql("SELECT current_task " + row, t.User));
            string path = "results/" + dm.YearFolder + "/" + dm.MonthFolder + "/" + t.User + "/" + t.TestName + "_" + t.TestId + "/";
            Assert.Equal(path, TestEnv.Sql("SELECT results_path " + row, t.User));
            Assert.NotEqual(DBNull.Value, TestEnv.Sql("SELECT end_date " + row, t.User));
            Assert.Equal(1, Convert.ToInt32(TestEnv.Sql("SELECT total_tests_done FROM tester WHERE username = @0", t.User)));
            Assert.Equal(path + t.User + "_s1.csv", TestEnv.Sql("SELECT stimuli_results_path FROM tester_has_stimuli WHERE stimuli_id = @0", stimuli[1]));
            Assert.Equal("", TestEnv.Sql("SELECT stimuli_results_path FROM tester_has_stimuli WHERE stimuli_id = @0", stimuli[0]));
            Assert.Equal(1, Convert.ToInt32(TestEnv.Sql("SELECT ordinal_no FROM tester_has_stimuli WHERE stimuli_id = @0", stimuli[0])));
            Assert.Equal(1, Convert.ToInt32(TestEnv.Sql("SELECT COUNT(*) FROM completed_testers WHERE tester_id = @0 AND test_id = @1 AND test_completed = 1", t.User, t.TestId)));
        }
    }
}
