/*
 * Runs ctc.exe in a fresh folder that holds a settings file, an autostart flag and, if asked, a
 * copy of the uninstaller. It checks what is left behind afterwards. In all three sessions the
 * settings file is removed. The uninstaller is started silently only when autostart is true. A
 * missing uninstaller is logged as an error instead.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class ChistachTests
    {
        /// <summary>
        /// Writes the given autostart text as it stands, with no trimming, and returns the folder
        /// once ctc.exe has finished.
        /// </summary>
        static string Session(string autostart, bool withUninstaller)
        {
            string dir = TestEnv.NewDir("ctc");
            File.WriteAllText(Path.Combine(dir, "inSightSettings.ini"), "user=tester1");
            File.WriteAllText(Path.Combine(dir, "autostart.pt"), autostart);
            if (withUninstaller)
                File.Copy(Path.Combine(TestEnv.BinDir, "unins000.exe"), Path.Combine(dir, "unins000.exe"));
            TestEnv.Run("ctc.exe", "", dir);
            return dir;
        }

        [Fact]
        public void CleansUpAfterSession()
        {
            // The padded value " true\n" is still expected to count as true.
            string dir = Session(" true\n", true);
            Assert.False(File.Exists(Path.Combine(dir, "inSightSettings.ini")));
            // The uninstaller's log can appear after ctc.exe returns, so this polls up to 50 times
            // at 100 ms, about five seconds.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(dir, "unins000.log")); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Contains("/VERYSILENT /NORESTART", File.ReadAllText(Path.Combine(dir, "unins000.log")));

            dir = Session("false", true);
            Assert.False(File.Exists(Path.Combine(dir, "inSightSettings.ini")));
            Assert.False(File.Exists(Path.Combine(dir, "unins000.log")));

            dir = Session("true", false);
            Assert.False(File.Exists(Path.Combine(dir, "inSightSettings.ini")));
            Assert.Contains("Can't uninstall", File.ReadAllText(Path.Combine(dir, "AppErrorLog.log")));
        }
    }
}
