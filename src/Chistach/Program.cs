/*
 * Polls every five seconds until no process with one of the listed names is running, then deletes
 * a settings file and, if autostart.pt holds "true", starts the uninstaller silently. Main runs
 * this on a thread and joins it, so the process exits only after the work finishes.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace Chistach
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Thread cleanupThread = new Thread(Pochisti);
                cleanupThread.IsBackground = true;
                cleanupThread.Start();
                // Join blocks Main until Pochisti returns, so Environment.Exit cannot cut the
                // cleanup short.
                cleanupThread.Join();
                // The exit code is 0 on both the success and error paths.
                Environment.Exit(0);
            }
            catch (Exception e)
            { 
                Console.WriteLine("ERROR! " + e.Message + " " + e.StackTrace);
                Environment.Exit(0);
            }
        }
        static void Pochisti()
        {
            bool listedProgramRuns = true;
            try
            {
                while (listedProgramRuns)
                {
                    // The sleep comes before the first scan, so even with no listed program
                    // running there is at least a five-second delay.
                    Thread.Sleep(5000);
                    foreach (Process proc in Process.GetProcesses())
                    {
                        // listedProgramRuns is overwritten for every process and the loop breaks
                        // on the first match, so it stays true while any listed program runs. If
                        // none match, the last process sets it false and the polling ends. An empty
                        // process list leaves it true and polling continues.
                        listedProgramRuns = (proc.ProcessName.CompareTo("SyncUploader.exe") == 0 || proc.ProcessName.CompareTo("SyncUploader") == 0 || proc.ProcessName.CompareTo("TaskUploader.exe") == 0 || proc.ProcessName.CompareTo("TaskUploader") == 0 || proc.ProcessName.CompareTo("BelriBex.exe") == 0 || proc.ProcessName.CompareTo("BelriBex") == 0 || proc.ProcessName.CompareTo("SyncUploader *32") == 0 || proc.ProcessName.CompareTo("TaskUploader *32") == 0 || proc.ProcessName.CompareTo("BelriBex *32") == 0 || proc.ProcessName.CompareTo("SyncUploader.exe *32") == 0 || proc.ProcessName.CompareTo("TaskUploader.exe *32") == 0 || proc.ProcessName.CompareTo("BelriBex.exe *32") == 0);
                        if (listedProgramRuns)
                        {
                            break;
                        }
                    }
                }

                // Relative paths resolve against the current working directory, not necessarily
                // the executable's folder.
                if (File.Exists("inSightSettings.ini"))
                {
                    File.Delete("inSightSettings.ini");
                }

                // The comparison is case-sensitive after trimming, so "true\n" matches but "True"
                // does not.
                if (File.Exists("autostart.pt") && File.ReadAllText("autostart.pt").Trim().CompareTo("true") == 0)
                {
                    try
                    {
                        Process proc = new Process();
                        proc.StartInfo.FileName = "unins000.exe";
                        proc.StartInfo.Arguments = " /VERYSILENT /NORESTART";
                        // The uninstaller is started without waiting, so Main exits while it may
                        // still be running.
                        proc.Start();
                    }
                    catch (Exception e)
                    {
                        // A failed start is appended with a timestamp to the log instead of
                        // reaching the outer handler.
                        File.AppendAllText("AppErrorLog.log", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " Can't uninstall CalneLia Test automatically, try manually!  " + e.Message + Environment.NewLine);
                    }
                }
                
            }
            catch (Exception e)
            {
                // If deleting or reading a file throws, the uninstall step is skipped.
                Console.WriteLine("ERROR! " + e.Message + " " + e.StackTrace);
            }
        }
    }
}
