/*
 * Tests for the TaskUploader program. End-to-end tests build a task folder of ffmpeg-made media
 * and text files, run TaskUploader.exe on it against the test server, then check the stored files,
 * database rows and logs. Other tests call static helpers of TaskUploader.Program through
 * reflection, and call UniversalTestReader's upload and unzip directly. TestEnv supplies the
 * shared pieces: fresh testers and directories, the server address, the server results folder and
 * SQL queries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using TaskUploader;
using Xunit;

namespace Tests
{
    public class TaskUploaderTests
    {
        static void Ffmpeg(string args)
        {
            // The prefix keeps ffmpeg quiet except for errors and lets it overwrite outputs;
            // waiting for exit makes sure the file exists before the next step uses it.
            using (var p = Process.Start("ffmpeg", "-loglevel error -y " + args))
                p.WaitForExit();
        }

        // A task folder as BelriBex leaves it, and TaskUploader.exe run on it as BelriBex starts it.
        static (string Dir, string Task, string Dest, string User, string TestName) RunOnTaskFolder(string zip)
        {
            var t = TestEnv.NewTester("task", 1);
            string dir = TestEnv.NewDir("task");
            string task = Path.Combine(dir, "task1");
            Directory.CreateDirectory(task);
            // lame.exe is placed beside the task folder, not inside it; the first test expects
            // a.wav to become a.mp3.
            File.Copy(Path.Combine(TestEnv.BinDir, "lame.exe"), Path.Combine(dir, "lame.exe"));
            // This makes a one-second 320x240 test pattern at 25 fps; the copy below puts the same
            // video under both names.
            Ffmpeg("-f lavfi -i testsrc=size=320x240:rate=25 -t 1 -c:v mpeg4 " + Path.Combine(task, "clip1_out.mp4"));
            File.Copy(Path.Combine(task, "clip1_out.mp4"), Path.Combine(task, "clip1.mp4"));
            Ffmpeg("-f lavfi -i sine=duration=1 " + Path.Combine(task, "a.wav"));
            File.WriteAllText(Path.Combine(task, "b.csv"), "t;x;y\n1;2;3\n");
            // The first line names clip1 and the second is malformed; the first test expects a
            // face video repack error in the error log.
            File.WriteAllText(Path.Combine(task, "repackVideo.info"), "clip1;divx;10\nbroken\n");
            // For user "u", test "t" and id 5 this gives "2026/12/u/t_5/".
            string dest = "2026/12/" + t.User + "/" + t.TestName + "_" + t.TestId + "/";
            // The working directory is the parent folder, so both logs land there. Arguments in
            // order: server, task folder, user, destination, zip flag, then two "1" values.
            TestEnv.Run("TaskUploader.exe", "\"" + TestEnv.ServerAddr + "\" \"" + dir + "\\task1\" \"" + t.User + "\" \"" + dest + "\" \"" + zip + "\" \"1\" \"1\"", dir);
            return (dir, task, dest, t.User, t.TestName);
        }

        [Fact]
        public void UploadsEachFileAndReportsTheVideos()
        {
            // Zip flag "0" uploads the files one by one.
            var r = RunOnTaskFolder("0");
            string stored = Path.Combine(TestEnv.ServerResults, r.Dest);
            Assert.True(File.Exists(Path.Combine(stored, "clip1_face.mp4")));
            Assert.True(File.Exists(Path.Combine(stored, "clip1_screen.mp4")));
            Assert.False(File.Exists(Path.Combine(r.Task, "a.wav")));
            byte[] mp3 = File.ReadAllBytes(Path.Combine(stored, "a.mp3"));
            // Accepts either an MPEG frame sync (0xFF followed by the top three bits set) or an
            // ID3 tag header.
            Assert.True(mp3[0] == 0xFF && (mp3[1] & 0xE0) == 0xE0 || mp3[0] == 'I' && mp3[1] == 'D' && mp3[2] == '3');
            Assert.Equal(File.ReadAllBytes(Path.Combine(r.Task, "b.csv")), File.ReadAllBytes(Path.Combine(stored, "b.csv")));
            // Each pair maps an endpoint prefix to a file suffix; for example "emo:face" expects
            // endpoint "/emo/pt/new" and clip1_face.mp4.
            foreach (string kind in new[] { "emo:face", "scr:screen" })
            {
                string[] k = kind.Split(':');
                Assert.Equal(r.TestName + "|clip1|0|/public_ftp/tester/results/" + r.Dest + "clip1_" + k[1] + ".mp4",
                    TestEnv.Sql("SELECT CONCAT_WS('|', test_name, stimuli_name, stimuli_viewed, video_url_full_path) FROM emotion_posts WHERE user_id = @0 AND endpoint = @1", r.User, "/" + k[0] + "/pt/new"));
            }
            Assert.Contains("FACE VIDEO REPACK ERROR", File.ReadAllText(Path.Combine(r.Dir, "taskUploader_err.log")));
            // The expected path mixes a backslash and a forward slash, matching the log text.
            Assert.Contains("UPLOAD ended(attempt 0)! File: " + r.Dir + "\\task1/b.csv", File.ReadAllText(Path.Combine(r.Dir, "taskUploader_info.log")));

            string noArgs = TestEnv.NewDir("taskargs");
            // Called with only the server address, the program still exits with 0 and logs
            // "ERROR!".
            using (Process p = TestEnv.Start("TaskUploader.exe", "\"" + TestEnv.ServerAddr + "\"", noArgs))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            Assert.Contains("ERROR!", File.ReadAllText(Path.Combine(noArgs, "taskUploader_err.log")));
        }

        [Fact]
        public void ZipsTheFolderAndUploadsTheZip()
        {
            var r = RunOnTaskFolder("1");
            // Zip flag "1" leaves task1.zip beside the folder; the uploaded copy must hold exactly
            // one entry per folder file, with equal bytes.
            Assert.True(File.Exists(r.Task + ".zip"));
            string[] files = Directory.GetFiles(r.Task);
            using (var zip = new ZipFile(Path.Combine(TestEnv.ServerResults, r.Dest, "task1.zip")))
            {
                Assert.Equal(files.Length, (int)zip.Count);
                foreach (string f in files)
                {
                    var bytes = new MemoryStream();
                    zip.GetInputStream(zip.GetEntry(Path.GetFileName(f))).CopyTo(bytes);
                    Assert.Equal(File.ReadAllBytes(f), bytes.ToArray());
                }
            }
        }

        static object Call(string name, params object[] args)
        {
            // Looks up static members, public or not, on TaskUploader.Program in the assembly that
            // holds UniversalTestReader.
            return typeof(UniversalTestReader).Assembly.GetType("TaskUploader.Program")
                .GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);
        }

        [Fact]
        public void CodecAndStimuliNameRules()
        {
            Assert.Equal(0x464D534D, Call("getVideoCodec", "mpeg4"));
            Assert.Equal(0x58564944, Call("getVideoCodec", "DivX"));
            Assert.Equal(0x44495658, Call("getVideoCodec", "xvid"));
            // h264 yields the same value as mpeg4.
            Assert.Equal(0x464D534D, Call("getVideoCodec", "h264"));

            // The name is what precedes the suffix after stripping directories of either
            // separator; the suffix match is case-sensitive, and an empty remainder gives "".
            Assert.Equal("clip1", Call("getStimuliNameFromVideoFile", "/s/run\\x/clip1_face.mp4", "_face.mp4"));
            Assert.Equal("clip1", Call("getStimuliNameFromVideoFile", "clip1_screen.mp4", "_screen.mp4"));
            Assert.Equal("", Call("getStimuliNameFromVideoFile", "/s/CLIP1_FACE.MP4", "_face.mp4"));
            Assert.Equal("", Call("getStimuliNameFromVideoFile", "_face.mp4", "_face.mp4"));
        }

        [Fact]
        public void UploadLetsTheFileGoWhetherItSucceedsOrNot()
        {
            var reader = new UniversalTestReader(TestEnv.ServerAddr, TestEnv.NewTester("taskfile", 1).User);
            string file = Path.Combine(TestEnv.NewDir("taskfile"), "a.csv");
            File.WriteAllText(file, "1;2;3");
            Assert.True(reader.uploadTestFile(TestEnv.ServerAddr, file, "2026/12/taskfile/"));
            // Mono checks sharing within the process: the file opens unshared only once the upload let it go.
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            // A destination of "../../" makes the upload throw "NO_PACKAGE_RECEIVED!", and the
            // file must still be released afterwards.
            Assert.Equal("NO_PACKAGE_RECEIVED!", Assert.ThrowsAny<Exception>(() => reader.uploadTestFile(TestEnv.ServerAddr, file, "../../")).Message);
            File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        /// <summary>
        /// Writes a zip holding a single entry with the bytes 1, 2, 3.
        /// </summary>
        static string MakeZip(string dir, string name, string entry)
        {
            string path = Path.Combine(dir, name + ".zip");
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                zip.PutNextEntry(new ZipEntry(entry));
                zip.Write(new byte[] { 1, 2, 3 }, 0, 3);
            }
            return path;
        }

        [Fact]
        public void UnzipRefusesEntriesOutsideTheFolder()
        {
            var reader = new UniversalTestReader(TestEnv.ServerAddr, TestEnv.NewTester("unzip", 1).User);
            string dir = TestEnv.NewDir("unzip");
            // Extraction goes into a folder named after the zip, beside it.
            reader.UnzipFile(MakeZip(dir, "good", "sub/b.bin"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(dir, "good", "sub", "b.bin")));

            // The entry "../evil.bin" would land in dir itself; it is refused with "Zip error!"
            // and nothing is written there.
            Assert.Equal("Zip error!", Assert.ThrowsAny<Exception>(() => reader.UnzipFile(MakeZip(dir, "evil", "../evil.bin"))).Message);
            Assert.False(File.Exists(Path.Combine(dir, "evil.bin")));
        }
    }
}
