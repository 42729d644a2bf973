/*
 * Checks DataManager's login and test download against the seeded server. TestEnv.NewTester
 * creates a tester assigned to one test in the given status, and that tester logs in with "pass".
 * Each test then compares DataManager's DbData with the rows that TestEnv.Sql reads back from the
 * database.
 */
using System;
using System.IO;
using BelriBex;
using Xunit;

namespace Tests
{
    /// <summary>Logging in and opening the test, through DataManager against the server stand-in.</summary>
    public class DataManagerTests
    {
        [Fact]
        public void LogIn()
        {
            var t = TestEnv.NewTester("bx", (int)TestStatus.WaitingForDownload);

            // A wrong password throws LoginException, and the tester row must then show exactly
            // one failed login.
            Assert.Throws<LoginException>(() => new DataManager(t.User, "wrong"));
            Assert.Equal(1, Convert.ToInt32(TestEnv.Sql("SELECT pt_login_failed_count FROM tester WHERE username = @0", t.User)));

            var dm = new DataManager(t.User, "pass");
            Assert.Equal(t.TestId, dm.DbData.testId);
            Assert.Equal(t.TestName, dm.DbData.testName);
            Assert.Equal((int)TestStatus.WaitingForDownload, dm.DbData.testingStatus);
            // MainWindow.OpenTest reads the deadline in this form.
            Assert.True(DateTime.ParseExact(dm.DbData.deadline, "yyyy-MM-dd HH:mm:ss", null) > DateTime.Now);
            // A successful login stamps pt_last_login, so the column is no longer NULL.
            Assert.NotEqual(DBNull.Value, TestEnv.Sql("SELECT pt_last_login FROM tester WHERE username = @0", t.User));
        }

        [Fact]
        public void OpenTest()
        {
            var t = TestEnv.NewTester("bx", (int)TestStatus.WaitingForDownload);
            var dm = new DataManager(t.User, "pass");
            // MainWindow's layout: <repository>\<user>\<test>_<id>.zip, unzipped into <test>_<id>\
            string zip = TestEnv.NewDir("belribex") + "\\" + t.User + "\\" + t.TestName + "_" + t.TestId + ".zip";
            // DownloadTestFile writes into this folder, so the folder has to exist before the
            // download.
            Directory.CreateDirectory(Path.GetDirectoryName(zip));

            Assert.True(dm.DownloadTestFile(zip));
            Helper.UnzipFile(zip);
            // UnzipFile extracts next to the zip, into a folder named after it without ".zip".
            // That is why the Replace gives the path of definition.xml.
            Assert.True(File.Exists(zip.Replace(".zip", "\\definition.xml")));

            dm.SetTestStatus((int)TestStatus.DownloadedNotStarted);
            dm.SetTestStartDate();
            Assert.Equal((int)TestStatus.DownloadedNotStarted, dm.DbData.testingStatus);
            // The status DownloadedNotStarted is stored in the database as aux_test_status_id 1.
            Assert.Equal(1, Convert.ToInt32(TestEnv.Sql("SELECT aux_test_status_id FROM tester_has_test WHERE tester_username = @0", t.User)));
            Assert.NotEqual(DBNull.Value, TestEnv.Sql("SELECT start_date FROM tester_has_test WHERE tester_username = @0", t.User));
        }
    }
}
