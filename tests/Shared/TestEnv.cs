using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Where the built programs are and how a test starts one of them under Mono.</summary>
    public static class TestEnv
    {
        public static readonly string RepoRoot = FindRoot();
        public static readonly string BinDir = Path.Combine(RepoRoot, "bin");
        public static readonly string ServerAddr = Environment.GetEnvironmentVariable("SERVER_ADDR") ?? "http://127.0.0.1:8765/";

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
    }
}
