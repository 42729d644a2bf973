/*
 * Runs SyncUploader.exe under Mono as the clients start it and checks what reaches the server's
 * results folder. In the first test, three uploaders (a finished test, an open test and an unknown
 * user) run while a copy of bash carrying the client's process name blocks on a FIFO. Files
 * written meanwhile must not reach the server until that process turns into sleep; then both known
 * sessions upload them, and only the finished session's task folder is removed. The second test
 * posts two packages by hand, lets UniversalTestReader resume from the third, and checks the login
 * answers and a refused destination.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SyncUploader;
using Xunit;

namespace Tests
{
    public class SyncUploaderTests
    {
        /// <summary>
        /// The server's upload endpoint, used by PostUpload and the login checks.
        /// </summary>
        static readonly string UploadUrl = TestEnv.ServerAddr + "promoTesterUpDownload/request.php";

        // SyncUploader.exe as the clients start it, watching <dir>\task\results.
        static (string Dir, string Dest, Process Proc) Session(string user, int testId, string testName)
        {
            // Each session watches its own folder's task\results; the path is passed with
            // backslashes, as the clients pass it.
            string dir = TestEnv.NewDir("sync");
            Directory.CreateDirectory(Path.Combine(dir, "task", "results"));
            string dest = "2026/12/" + user + "/" + testName + "_" + testId + "/";
            var proc = TestEnv.Start("SyncUploader.exe", "\"" + TestEnv.ServerAddr + "\" \"" + dir + "\\task\\results\" \"" + user + "\" \"" + dest + "\" \"" + testId + "\"", dir);
            return (dir, dest, proc);
        }

        [Fact]
        public void UploadsFilesCreatedWhileAClientRuns()
        {
            TestEnv.WaitForUploaders();
            // Status 3 and status 1 differ in the outcome: only the status-3 session's task folder
            // is expected to be deleted.
            var done = TestEnv.NewTester("syncdone", 3);
            var open = TestEnv.NewTester("syncopen", 1);
            // A process Mono names BelriBex stands for the running client (a copy of bash). It "ends" by becoming sleep,
            // so no process goes away while the uploaders read the process names (which throws under Mono).
            string clientDir = TestEnv.NewDir("client");
            File.Copy("/bin/bash", Path.Combine(clientDir, "BelriBex"));
            // The FIFO makes read block until the test writes to it, which keeps the client
            // process up.
            Process.Start("mkfifo", Path.Combine(clientDir, "end")).WaitForExit();
            Process client = Process.Start(new ProcessStartInfo(Path.Combine(clientDir, "BelriBex"), "-c \"read x < end; exec sleep 120\"") { WorkingDirectory = clientDir, UseShellExecute = false });
            var sessions = new[] { Session(done.User, done.TestId, done.TestName), Session(open.User, open.TestId, open.TestName) };
            // An unknown user with a real test: its uploader must fail at getUserType and upload
            // nothing.
            var unknown = Session("nobody" + Guid.NewGuid().ToString("N").Substring(0, 8), done.TestId, done.TestName);

            // Random bytes, so any lost or reordered byte shows in the final compare.
            byte[] big = new byte[1200000];
            new Random().NextBytes(big);
            foreach (var s in sessions)
            {
                // Waits up to 30 s (300 × 100 ms) for the info log, the sign that the uploader has
                // started, plus one more second, so the files are created while it watches.
                for (int i = 0; i < 300 && !File.Exists(Path.Combine(s.Dir, "syncUploader_info.log")); i++)
                    Thread.Sleep(100);
                Thread.Sleep(1000);
                File.WriteAllBytes(Path.Combine(s.Dir, "task", "results", "big.bin"), big);
                File.WriteAllText(Path.Combine(s.Dir, "task", "results", "gaze.csv"), "1;2;3");
            }
            // After six seconds with the client still up, the finished session's big.bin must not
            // be on the server yet.
            Thread.Sleep(6000);
            Assert.False(File.Exists(Path.Combine(TestEnv.ServerResults, sessions[0].Dest, "big.bin")));
            // The write lets read return and bash exec sleep, so the client's name disappears
            // without any process ending.
            File.WriteAllText(Path.Combine(clientDir, "end"), "end\n");

            foreach (var s in sessions.Concat(new[] { unknown }))
                Assert.True(s.Proc.WaitForExit(120000));
            client.Kill();
            foreach (var s in sessions)
            {
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(TestEnv.ServerResults, s.Dest, "big.bin")));
                Assert.Equal("1;2;3", File.ReadAllText(Path.Combine(TestEnv.ServerResults, s.Dest, "gaze.csv")));
                Assert.Contains("file to upload: big.bin", File.ReadAllText(Path.Combine(s.Dir, "syncUploader_info.log")));
            }
            Assert.False(Directory.Exists(Path.Combine(sessions[0].Dir, "task")));
            Assert.True(Directory.Exists(Path.Combine(sessions[1].Dir, "task")));
            Assert.False(Directory.Exists(Path.Combine(TestEnv.ServerResults, unknown.Dest)));
            Assert.Contains("getUserType", File.ReadAllText(Path.Combine(unknown.Dir, "syncUploader_err.log")));
        }

        /// <summary>
        /// Builds an upload request by hand: a boundary from the current ticks, the UPLOAD command
        /// and the fields, all separated by that boundary, then the raw chunk. Returns the server's
        /// text reply.
        /// </summary>
        static string PostUpload(byte[] chunk, params object[] fields)
        {
            string d = "\r\n-----" + DateTime.Now.Ticks + "-----\r\n";
            byte[] head = Encoding.UTF8.GetBytes(d + "UPLOAD" + d + string.Join(d, fields) + d);
            using (var wc = new WebClient())
                return Encoding.UTF8.GetString(wc.UploadData(UploadUrl, head.Concat(chunk).ToArray()));
        }

        [Fact]
        public void UploadGoesOnFromThePackageTheServerAsksFor()
        {
            var t = TestEnv.NewTester("syncresume", 1);
            var reader = new UniversalTestReader(TestEnv.ServerAddr, t.User);
            // The password hash the server keeps, used as the credential in the posts and the
            // login.
            string hash = new PromoTester.DatabaseConnector(TestEnv.ServerAddr).getSha512Pass(t.User);
            string dir = TestEnv.NewDir("resume");
            string file = Path.Combine(dir, "video.avi");
            byte[] data = new byte[1200000];
            new Random().NextBytes(data);
            File.WriteAllBytes(file, data);
            string dest = "2026/12/" + t.User + "/";

            // An earlier try left packages 1 and 2 on the server (here zeros, to see what is resent).
            string lastModified = File.GetLastWriteTime(file).ToString();
            // Packages 1 and 2 of 3, each 512,000 zeros, so the first 1,024,000 bytes on the
            // server are zeros.
            for (int pkg = 1; pkg <= 2; pkg++)
                Assert.Contains("PACKAGE_RECEIVED", PostUpload(new byte[512000], t.User, hash, "video.avi", dest, lastModified, pkg, 3));

            Assert.True(reader.uploadTestFile(TestEnv.ServerAddr, file, dest));
            // The file is let go after the upload: it opens unshared (Mono checks sharing within the process).
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            byte[] stored = File.ReadAllBytes(Path.Combine(TestEnv.ServerResults, dest, "video.avi"));
            // If only package 3 was sent, the stored file is 1,024,000 zeros followed by the
            // file's last 176,000 bytes.
            Assert.Equal(new byte[1024000].Concat(data.Skip(1024000)), stored);

            Assert.Equal("LOGIN_OK", reader.login(UploadUrl, t.User, hash));
            Assert.Equal("LOGIN_FAILED", reader.login(UploadUrl, t.User, "0"));
            // A destination that climbs out of the results folder is refused; the call throws with
            // the server's answer as its message.
            Assert.Equal("NO_PACKAGE_RECEIVED!", Assert.ThrowsAny<Exception>(() => reader.uploadTestFile(TestEnv.ServerAddr, file, "../../")).Message);
            // The file must be let go after the failed upload as well.
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
