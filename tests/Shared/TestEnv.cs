using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
#if TESTDB
using MySqlConnector;
#endif

namespace Tests
{
    /// <summary>Where the built programs are and how a test starts one of them under Mono.</summary>
    public static class TestEnv
    {
        public static readonly string RepoRoot = FindRoot();
        public static readonly string BinDir = Path.Combine(RepoRoot, "bin");
        public static readonly string ServerAddr = Environment.GetEnvironmentVariable("SERVER_ADDR") ?? "http://127.0.0.1:8765/";
        /// <summary>Where the server stand-in stores uploads (results/&lt;destFolder&gt;&lt;fileName&gt;).</summary>
        public static readonly string ServerResults = Path.Combine(RepoRoot, ".run", "server", "results");

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Clients.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>A new empty folder under the run folder.</summary>
        public static string NewDir(string name)
        {
            string dir = Path.Combine(RepoRoot, ".run", "tests", name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Starts bin/&lt;exe&gt; under Mono in the given working folder.</summary>
        public static Process Start(string exe, string args, string workDir)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, exe) + "\" " + args)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (File.Exists(Path.Combine(BinDir, "libwinpaths.so")))
                psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(BinDir, "libwinpaths.so");
            return Process.Start(psi);
        }

        /// <summary>Runs bin/&lt;exe&gt; to its end (or the timeout) and returns its output.</summary>
        public static string Run(string exe, string args, string workDir, int timeoutMs = 120000)
        {
            using (Process p = Start(exe, args, workDir))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    throw new TimeoutException(exe + " did not end");
                }
                return output + err.Result;
            }
        }

        public static string Cmdline(string proc)
        {
            try { return File.ReadAllText(proc + "/cmdline"); } catch { return ""; }
        }

        /// <summary>Lets the uploaders that earlier tests started end first: the programs read the name of every
        /// process, which throws when one ends meanwhile.</summary>
        public static void WaitForUploaders()
        {
            for (int i = 0; i < 240 && Directory.GetDirectories("/proc").Any(p => Cmdline(p).Contains("Uploader.exe")); i++)
                System.Threading.Thread.Sleep(500);
        }
#if TESTDB
        /// <summary>The stand-in server's MariaDB (a project defines TESTDB and references MySqlConnector to use it).</summary>
        public static readonly string DbConn = "Server=127.0.0.1;Port=3307;User ID=server;Password=server;Database=clients;TreatTinyAsBoolean=false";

        /// <summary>Runs SQL with the values as parameters @0, @1, ... and returns the first column of the first row.</summary>
        public static object Sql(string sql, params object[] values)
        {
            using (var conn = new MySqlConnection(DbConn))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    for (int i = 0; i < values.Length; i++)
                        cmd.Parameters.AddWithValue("@" + i, values[i]);
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>A new tester of its own (password "pass") with one new test assigned (package of the
        /// seed, deadline a year ahead, both flags 1) in the given status. Returns the user and the test.</summary>
        public static (string User, int TestId, string TestName) NewTester(string prefix, int status)
        {
            string user = prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            Sql("INSERT INTO tester (username, password, salt) VALUES (@0, UPPER(SHA2(CONCAT('pass', @1), 512)), @1)", user, "salt");
            int testId = Convert.ToInt32(Sql("INSERT INTO test (name, test_path, use_web_emoviewer, send_screen_video) VALUES (@0, 'packages/test_package.zip', 1, 1); SELECT LAST_INSERT_ID()", user + "Test"));
            Sql("INSERT INTO tester_has_test (tester_username, test_id, aux_test_status_id, deadline) VALUES (@0, @1, @2, DATE_ADD(NOW(), INTERVAL 1 YEAR))", user, testId, status);
            return (user, testId, user + "Test");
        }
#endif
    }
}
