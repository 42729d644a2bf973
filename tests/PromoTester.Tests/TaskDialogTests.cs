/*
 * Runs PromoTester's task dialogs end to end. Each test writes a one-task definition and two blank
 * 400×300 JPEGs into a new folder. RunTask then opens InfoMediaDialog on a thread of its own,
 * where a 100 ms timer answers login, camera-select and message-box forms and hands the visible
 * forms to the test's step callback. Reflection reaches private fields and handlers, so clicks and
 * buttons fire without real input. Afterwards the tests check the dialog result, the stimulus ids,
 * sequence.csv, the result files and, for web tasks, the database rows; the split test calls
 * ProgressBarDialog's splitter directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using PromoTester;
using Xunit;

// The dialogs share the process's one stand-in camera and working folder: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The watch, click and web tasks run by InfoMediaDialog (owned by a logged-in Form1) from a definition of one task.</summary>
    public class TaskDialogTests
    {
        /// <summary>
        /// Includes private members, since the dialogs' controls and handlers are private; static
        /// members are not matched.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The field is looked up on t, which may be a base class of o's type (ImageMediaDialog for
        /// a ClickableImageMediaDialog), because a derived type's GetField does not return a base
        /// class's private fields.
        /// </summary>
        static object Get(object o, Type t, string field) => t.GetField(field, Any).GetValue(o);

        /// <summary>
        /// Holds what one RunTask call leaves behind: the run folder, its results subfolder, the
        /// tester, the dialog's result and the texts of the message boxes that were closed.
        /// </summary>
        class Run
        {
            public string Dir, Results, User;
            public int TestId;
            public DialogResult Result;
            public InfoMediaDialog Info;
            public List<string> Messages = new List<string>();
            /// <summary>
            /// Reads a file of the task's output subfolder, one string per line.
            /// </summary>
            public string[] Rows(string file) => File.ReadAllLines(Path.Combine(Results, file));
        }

        /// <summary>Runs the task in InfoMediaDialog on a thread of its own; step is called every 100 ms with the open forms until it returns true.</summary>
        static Run RunTask(string prefix, string taskXml, Func<Form[], bool> step)
        {
            // Each run gets a new folder and a new tester with one assigned test, so runs never
            // share files or database rows.
            var run = new Run { Dir = TestEnv.NewDir(prefix) };
            var t = TestEnv.NewTester(prefix, 1);
            run.User = t.User;
            run.TestId = t.TestId;
            // Results land in a subfolder named by the task's output attribute, e.g. 'watch' for
            // the watch task.
            run.Results = Path.Combine(run.Dir, XElement.Parse(taskXml).Attribute("output").Value);
            Directory.SetCurrentDirectory(TestEnv.BinDir); // the program's folder, where TaskUploader.exe is
            // Wraps the one task in a test element; definition.xml sits in the folder later passed
            // to InfoMediaDialog.
            File.WriteAllText(Path.Combine(run.Dir, "definition.xml"), "<test>" + taskXml + "</test>");
            // The screens refer to a.jpg and b.jpg; ClickAt relies on their 400×300 size.
            foreach (string image in new[] { "a.jpg", "b.jpg" })
                using (var bmp = new Bitmap(400, 300))
                    bmp.Save(Path.Combine(run.Dir, image), ImageFormat.Jpeg);
            // An exception on the dialog thread is kept and rethrown on the test thread after
            // Join; otherwise it would not fail the test.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // Mono's WindowsFormsSynchronizationContext sends to one static control made on the
                    // process's first UI thread; this test's thread takes it over while it runs.
                    var invokeControl = new Control();
                    invokeControl.CreateControl();
                    // The field is looked up by name; if it is absent, ?. skips the assignment.
                    typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, invokeControl);
                    // Once step returns true it is not called again, but the form answering goes
                    // on until the dialog closes.
                    bool stepsDone = false;
                    // A Forms timer ticks on this thread's message loop, the one ShowDialog pumps,
                    // so the handler can touch the forms directly.
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (s, e) =>
                    {
                        Form[] forms = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray();
                        foreach (Form f in forms)
                            if (f is LoginDialog && f.Tag == null)
                            {
                                // The Tag marks the dialog as answered, so a login dialog still
                                // open on the next tick is not filled and submitted twice.
                                f.Tag = "answered";
                                ((TextBox)Get(f, typeof(LoginDialog), "userNameTextBox")).Text = t.User;
                                ((TextBox)Get(f, typeof(LoginDialog), "passwordTextBox")).Text = "pass";
                                // Logs in as the run's own tester with password 'pass' by invoking
                                // the button handler.
                                typeof(LoginDialog).GetMethod("loginButton_Click", Any).Invoke(f, new object[] { null, EventArgs.Empty });
                            }
                            else if (f is WebCamSelectDialog)
                                typeof(WebCamSelectDialog).GetMethod("okButton_Click", Any).Invoke(f, new object[] { null, EventArgs.Empty });
                            else if (f.GetType().Name.Contains("MessageBox"))
                            {
                                // Keeps the box's first nonempty control text, its message, so
                                // that tests can assert no message was shown.
                                run.Messages.Add(f.Controls.Cast<Control>().Select(c => c.Text).FirstOrDefault(x => x.Length > 0));
                                f.Close();
                            }
                        if (!stepsDone)
                            stepsDone = step(forms);
                    };
                    // The timer starts before any dialog is built, so forms that open during
                    // construction or ShowDialog are answered too.
                    timer.Start();
                    // Form1 only owns the modal InfoMediaDialog; it is never shown.
                    var form1 = new Form1();
                    run.Info = new InfoMediaDialog(run.Dir, run.Dir, "", t.TestId, t.TestName, 0, 0, "", new int[0], new string[0], true, true);
                    // Blocks while the task's dialogs run, pumping messages so the timer keeps
                    // ticking, and returns when InfoMediaDialog closes.
                    run.Result = run.Info.ShowDialog(form1);
                    timer.Stop();
                }
                catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            // The dialog thread's exception becomes the inner exception, keeping its stack trace.
            if (error != null)
                throw new Exception(error.Message, error);
            return run;
        }

        /// <summary>
        /// Each row must be three semicolon-separated integers with the first in 0..maxMs; e.g.
        /// with maxMs 2000, '150;10;20' passes, while '150;10' or '2500;1;1' fails.
        /// </summary>
        static void AssertGazeRows(string[] rows, int maxMs)
        {
            Assert.NotEmpty(rows);
            foreach (string row in rows)
            {
                int[] cols = row.Split(';').Select(int.Parse).ToArray();
                Assert.Equal(3, cols.Length);
                Assert.InRange(cols[0], 0, maxMs);
            }
        }

        /// <summary>
        /// Two one-second watch screens. The step only records each distinct image shown and never
        /// returns true, so the task has to end by its own timeouts.
        /// </summary>
        [Fact]
        public void WatchTaskShowsItsImagesInTurnWithGazeCsvsAndHeatMaps()
        {
            var shown = new List<Image>();
            var run = RunTask("ptwatch", "<watchtask id='10' output='watch' eye_gaze='true' emotion_detection='true'>" +
                "<watchscreen id='11' output='watch1' src='a.jpg' timeout='1' /><watchscreen id='12' output='watch2' src='b.jpg' timeout='1' /></watchtask>",
                forms =>
                {
                    // On a given tick the dialog may not be open yet or may be between images.
                    var dialog = forms.OfType<ImageMediaDialog>().FirstOrDefault();
                    var image = dialog == null ? null : ((PictureBox)Get(dialog, typeof(ImageMediaDialog), "pictureBox1")).Image;
                    if (image != null && !shown.Contains(image))
                        shown.Add(image);
                    return false;
                });

            Assert.Equal(DialogResult.OK, run.Result);
            Assert.Empty(run.Messages);
            // Images are compared by reference, so a count of two means each screen set its own
            // image.
            Assert.Equal(2, shown.Count);
            Assert.Equal(new[] { 11, 12 }, run.Info.AllStimuliIds);
            // sequence.csv in the run folder lists the screens in the order shown, each output
            // name led by a slash.
            Assert.Equal(new[] { "/watch1", "/watch2" }, File.ReadAllLines(Path.Combine(run.Dir, "sequence.csv")));
            foreach (string name in new[] { "watch1", "watch2" })
            {
                AssertGazeRows(run.Rows(name + ".csv"), 2000);
                AssertGazeRows(run.Rows(name + "_corrected.csv"), 2000);
                // Each emotions row is an integer followed by seven 0.000 values, each value
                // ending in a semicolon, e.g. '120;0.000;…;0.000;'.
                Assert.All(run.Rows(name + "_emotions.csv"), row => Assert.Matches(@"^\d+;(0\.000;){7}$", row));
                using (var heatMap = Image.FromFile(Path.Combine(run.Results, name + ".jpg")))
                    Assert.Equal(Screen.PrimaryScreen.Bounds.Size, heatMap.Size);
            }
        }

        /// <summary>
        /// The first screen's target covers image points 100..200 on both axes. A miss at (300,
        /// 250) is logged and the screen stays; a hit at (150, 150) a second later moves to click2,
        /// whose one-second timeout ends the task.
        /// </summary>
        [Fact]
        public void ClickTaskLogsClicksAndMovesOnWhenTheTargetIsClicked()
        {
            int state = 0;
            DateTime missed = DateTime.MinValue;
            int namesAfterMiss = -1;
            var run = RunTask("ptclick", "<clicktask id='20' output='click' eye_gaze='true'>" +
                "<clickscreen id='21' output='click1' src='a.jpg' timeout='20'><target targetX='100' targetY='100' targetW='100' targetH='100' target_clickscreen_output='click2' /></clickscreen>" +
                "<clickscreen id='22' output='click2' src='b.jpg' timeout='1'><target targetX='0' targetY='0' targetW='10' targetH='10' /></clickscreen></clicktask>",
                forms =>
                {
                    var dialog = forms.OfType<ClickableImageMediaDialog>().FirstOrDefault();
                    // Clicks wait until the dialog has a current image, so none is sent before the
                    // screen is shown.
                    if (dialog == null || Get(dialog, typeof(ImageMediaDialog), "currentImage") == null)
                        return false;
                    if (state == 0)
                    {
                        // Outside the 100..200 target on both axes, so this click is only logged.
                        ClickAt(dialog, 300, 250);
                        missed = DateTime.Now;
                        state = 1;
                    }
                    else if (DateTime.Now.Subtract(missed).TotalMilliseconds > 1000)
                    {
                        namesAfterMiss = dialog.ImageNames.Count;
                        ClickAt(dialog, 150, 150);
                        // Stops the step calls; the dialog closes by itself after click2's
                        // timeout.
                        return true;
                    }
                    return false;
                });

            Assert.Equal(DialogResult.OK, run.Result);
            Assert.Empty(run.Messages);
            Assert.Equal(0, namesAfterMiss);
            Assert.Equal(new[] { 21, 22 }, run.Info.AllStimuliIds);
            Assert.Equal(new[] { "/click1", "/click2" }, File.ReadAllLines(Path.Combine(run.Dir, "sequence.csv")));
            // Each row is three integers: a time first, then the click's x and y in image
            // coordinates, within 2 of the points given to ClickAt because of the rounding in
            // ClickAt.
            var clicks = run.Rows("click1_click.csv").Select(r => r.Split(';').Select(int.Parse).ToArray()).ToArray();
            Assert.Equal(2, clicks.Length);
            Assert.InRange(clicks[0][1], 298, 302);
            Assert.InRange(clicks[0][2], 248, 252);
            Assert.InRange(clicks[1][0], 1000, 10000);
            Assert.InRange(clicks[1][1], 148, 152);
            Assert.InRange(clicks[1][2], 148, 152);
            // click2 got no click, so its file exists but is empty.
            Assert.Empty(run.Rows("click2_click.csv"));
            // click1's gaze rows may run up to a second past the hit's time.
            AssertGazeRows(run.Rows("click1.csv"), clicks[1][0] + 1000);
            Assert.True(File.Exists(Path.Combine(run.Results, "click1.jpg")));
            Assert.True(File.Exists(Path.Combine(run.Results, "click2.jpg")));
        }

        /// <summary>Clicks the picture box where the image point (x, y) is shown (the image zoomed into it).</summary>
        static void ClickAt(ClickableImageMediaDialog dialog, int x, int y)
        {
            var box = (PictureBox)Get(dialog, typeof(ImageMediaDialog), "pictureBox1");
            // The box zooms the 400×300 image to fit while keeping its aspect, so the scale is the
            // smaller ratio; e.g. an 800×500 box gives min(2, 1.667) = 1.667.
            double ratio = Math.Min(box.Width / 400.0, box.Height / 300.0);
            // The image is centered, so the spare room on the axis it does not fill is split in
            // half. For that 800×500 box, x offset = (800 − 666.7) / 2 = 66.7, and the image point
            // (150, 150) maps to (66.7 + 250 → 317, 0 + 250 = 250).
            var at = new Point((int)Math.Round((box.Width - 400 * ratio) / 2 + x * ratio), (int)Math.Round((box.Height - 300 * ratio) / 2 + y * ratio));
            // Calls the private click handler with a left click at that box point.
            typeof(ClickableImageMediaDialog).GetMethod("pictureBox1_MouseClick", Any).Invoke(dialog, new object[] { box, new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
        }

        /// <summary>
        /// A video task with no video screens must end by itself. If its dialog is still open after
        /// 20 s, the step closes it and sets hung, so the test fails instead of waiting forever.
        /// </summary>
        [Fact]
        public void VideoTaskWithNoVideoLeftCloses()
        {
            DateTime start = DateTime.Now;
            bool hung = false;
            var run = RunTask("ptvideo", "<videotask id='30' output='video' eye_gaze='true' />", forms =>
            {
                var dialog = forms.OfType<VideoMediaDialog>().FirstOrDefault();
                if (dialog == null || DateTime.Now.Subtract(start).TotalSeconds < 20)
                    return false;
                hung = true;
                dialog.Close();
                return true;
            });
            Assert.False(hung);
            Assert.Equal(DialogResult.OK, run.Result);
        }

        /// <summary>The free-browsing split gives each visited URL's stimulus the rows of every result file after its visit.</summary>
        [Fact]
        public void FreeBrowsingSplitMovesTheRowsOfEveryFile()
        {
            var t = TestEnv.NewTester("ptsplit", 1);
            string dir = TestEnv.NewDir("ptsplit");
            // Every file gets the same two rows, at times 100 and 300.
            string[] files = { "web.csv", "web_corrected.csv", "web_emotions.csv", "web_click.csv", "web_faceLandmarks.csv" };
            foreach (string file in files)
                File.WriteAllText(Path.Combine(dir, file), "100;1;1\n300;2;2\n");
            string[] paths = files.Select(f => dir + "\\" + f).ToArray();
            // One visit at time 200 to one URL. The row at 100 stays in each file; the row at 300
            // moves to the stimulus's file, written with time 0.
            new ProgressBarDialog(new UniversalTestReader(t.User, "pass"), null, "web", dir, Path.Combine(dir, "errors.log")).splitGazeFilesAndWriteFreeBrowsingStimuli(
                new List<int> { 200 }, new List<string> { "http://127.0.0.1/a" }, new List<int> { 0 }, dir, paths[0], paths[1], paths[2], paths[3], paths[4], "web", false);

            // Finds the stimulus made for the URL in this test. Its name replaces 'web' in the
            // split file names, e.g. web_click.csv becomes <name>_click.csv.
            string stimulus = (string)TestEnv.Sql("SELECT s.name FROM stimuli s JOIN test_has_stimuli t ON t.stimuli_id = s.id WHERE t.test_id = @0 AND s.url = 'http://127.0.0.1/a'", t.TestId);
            foreach (string file in files)
            {
                Assert.Equal(new[] { "100;1;1" }, File.ReadAllLines(Path.Combine(dir, file)));
                Assert.Equal(new[] { "0;2;2" }, File.ReadAllLines(Path.Combine(dir, file.Replace("web", stimulus))));
            }
        }

        [Fact]
        public void WebTaskLogsTheVisitedUrlsAndSplitsTheGazeFilesIntoFreeBrowsingStimuli()
        {
            // The shop page is served by the test server; item is another page of the same shop.
            string shop = TestEnv.ServerAddr + "www/shop.html";
            string item = shop + "?item=2";
            int state = 0;
            DateTime mark = DateTime.MinValue;
            string loaded = null;
            var run = RunTask("ptweb", "<webtask id='40' output='web' eye_gaze='true' speedsterTimeout='30'>" +
                "<webscreen id='41' output='shop' src='" + shop + "' timeout='60' helpMessage='Buy' /></webtask>",
                forms =>
                {
                    var dialog = forms.OfType<WebTaskMediaDialog>().FirstOrDefault();
                    // The step acts at most once a second and only after the first page has
                    // loaded.
                    if (dialog == null || !dialog.firstPageLoaded() || DateTime.Now.Subtract(mark).TotalMilliseconds < 1000)
                        return false;
                    var browser = (CefSharp.WinForms.ChromiumWebBrowser)Get(dialog, typeof(WebTaskMediaDialog), "chromiumWebBrowser1");
                    mark = DateTime.Now;
                    // On the first tick the first page's address is noted; on the second the item
                    // page is loaded; on the third done is pressed.
                    if (state++ < 2)
                    {
                        // The first page for a second, then a link to another page of the shop for a second.
                        loaded = loaded ?? browser.Address;
                        if (state == 2)
                            browser.Load(item);
                        return false;
                    }
                    typeof(WebTaskMediaDialog).GetMethod("doneButton_Click", Any).Invoke(dialog, new object[] { null, EventArgs.Empty });
                    return true;
                });

            Assert.Equal(DialogResult.OK, run.Result);
            Assert.Empty(run.Messages);
            Assert.Equal(shop, loaded);
            Assert.Equal(new[] { 41 }, run.Info.AllStimuliIds);
            Assert.Equal(1, run.Info.WebTaskCounter);
            Assert.Equal(0, run.Info.NonSpeedsterCounter);
            // shop.free_browsing holds one row, for the item page: its visit time and its URL.
            string[] visit = run.Rows("shop.free_browsing").Single().Split(';');
            Assert.Equal(item, visit[1]);
            int visitedAt = int.Parse(visit[0]);
            // The item page is loaded about a second after the first page; the range leaves room
            // for slow loads.
            Assert.InRange(visitedAt, 900, 5000);

            // The free-browsing stimulus: a new stimuli row for the URL, joined to the test and the tester.
            int id = Convert.ToInt32(TestEnv.Sql("SELECT s.id FROM stimuli s JOIN test_has_stimuli t ON t.stimuli_id = s.id " +
                "WHERE t.test_id = @0 AND t.task_name = 'web' AND s.url = @1 AND s.freebrowsing_generated = 1", run.TestId, item));
            // The new stimulus is assigned to the tester with ordinal 1.
            Assert.Equal(1, Convert.ToInt32(TestEnv.Sql("SELECT ordinal_no FROM tester_has_stimuli WHERE tester_username = @0 AND stimuli_id = @1", run.User, id)));
            // The gaze rows up to the visit stay the page's, the later ones go to the stimulus's files.
            AssertGazeRows(run.Rows("shop.csv"), visitedAt);
            // The split files are named by the new stimulus's id.
            AssertGazeRows(run.Rows(id + ".csv"), 5000);
            AssertGazeRows(run.Rows(id + "_corrected.csv"), 5000);
        }
    }
}
