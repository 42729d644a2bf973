/*
 * Watches a local folder while any of a set of named processes runs, collects the files created or
 * changed there, and uploads them after those processes have exited. Main reads the settings from
 * the command line and waits on a thread running Synchronize. The watcher handler OnChanged fills
 * the shared changedFiles list under its lock. Each upload attempt holds a named system mutex, so
 * it does not overlap with another holder of the same name. When the server reports the test done,
 * the folder above the watched path is deleted, and errors are appended to syncUploader_err.log.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Diagnostics;

namespace SyncUploader
{
    class Program
    {
        /// <summary>
        /// Named mutex shared across processes. mutexAquired tells the finally block in Synchronize
        /// whether this thread owns it, so the mutex is released only after a successful or
        /// abandoned wait.
        /// </summary>
        static Mutex ftpMutex;
        static bool mutexAquired = false;

        /// <summary>
        /// Opens the mutex if another process already created it, and otherwise creates it unowned;
        /// ownership is taken separately for each upload attempt.
        /// </summary>
        static Mutex createMutex(string mutexName)
        {
            try
            {
                return Mutex.OpenExisting(mutexName);
            }
            catch
            {
                return new Mutex(false, mutexName);
            }
        }

        /// <summary>
        /// Set once from the command line. The upload URL is built by appending a path directly to
        /// serverAddr, so serverAddr needs a trailing slash.
        /// </summary>
        static string serverAddr = "";
        static string localPath = "";
        static string destFolder = "";
        static int testId = 0;

        static UniversalTestReader universalTestReader;

        /// <summary>
        /// Holds the full paths reported by the watcher, each once, in order of first report. It is
        /// filled on watcher threads and read by Synchronize, so every access locks the list.
        /// </summary>
        static List<String> changedFiles = new List<string>();

        /// <summary>
        /// Expects five arguments in order: server address, watched folder, uploader name,
        /// destination folder and numeric test id. Missing arguments or a non-numeric id throw, are
        /// logged, and still exit with code 0.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                ftpMutex = createMutex("FTP_MUTEX");

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                serverAddr = args[0];
                localPath = args[1];
                string uploaderName = args[2];
                destFolder = args[3];
                testId = Int32.Parse(args[4]);

                universalTestReader = new UniversalTestReader(serverAddr, uploaderName);

                // The thread is joined at once, so Main blocks until Synchronize returns before it
                // exits.
                Thread synchThread = new Thread(new ThreadStart(Synchronize));
                synchThread.IsBackground = true;
                synchThread.Start();
                synchThread.Join();

                Environment.Exit(0);
            }
            catch (Exception e)
            {
                File.AppendAllText("syncUploader_err.log", Environment.NewLine + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ":  ERROR! " + e.Message + " " + e.StackTrace);
                Environment.Exit(0);
            }
        }

        static void Synchronize()
        {
            bool taskInProgress = true;
            try
            {
                File.WriteAllText("syncUploader_info.log", "");

                FileSystemWatcher filewatch = new FileSystemWatcher();
                filewatch.Path = localPath;
                filewatch.IncludeSubdirectories = false;
                filewatch.Changed += new FileSystemEventHandler(OnChanged);
                filewatch.Created += new FileSystemEventHandler(OnChanged);
                filewatch.EnableRaisingEvents = true;

                // The check follows each 5-second sleep, so the folder is watched for at least one
                // interval even if no listed process is running.
                while (taskInProgress)
                {
                    Thread.Sleep(5000);

                    // taskInProgress is overwritten for each process and the loop breaks on the
                    // first match. It therefore ends true when some process has a listed name, and
                    // false when none matches.
                    foreach (Process p in Process.GetProcesses())
                    {
                        taskInProgress = (p.ProcessName.CompareTo("BelriBex.exe") == 0) || (p.ProcessName.CompareTo("BelriBex") == 0) ||
                                        (p.ProcessName.CompareTo("TaskUploader.exe") == 0) || (p.ProcessName.CompareTo("TaskUploader") == 0) ||
                                        (p.ProcessName.CompareTo("TaskUploader *32") == 0) || (p.ProcessName.CompareTo("BelriBex *32") == 0) ||
                                        (p.ProcessName.CompareTo("TaskUploader.exe *32") == 0) || (p.ProcessName.CompareTo("BelriBex.exe *32") == 0);
                        if (taskInProgress) break;
                    }
                }

                // Events are stopped and the list is copied under its lock before it is walked: a
                // callback already queued may still add to it.
                filewatch.EnableRaisingEvents = false;
                string[] filesToUpload;
                lock (changedFiles) filesToUpload = changedFiles.ToArray();

                bool resultOK = false;
                foreach (string filePath in filesToUpload)
                {
                    // A path removed since it was reported is skipped, though it is still written
                    // to the info log below.
                    if (File.Exists(filePath))
                    {
                        resultOK = false;
                        int uploadAttempts = 0;
                                             
                        // uploadAttempts grows only after a failure, so each file gets at most
                        // three attempts before the loop moves to the next path.
                        while (!resultOK & uploadAttempts < 3)
                        {
                            try
                            {
                                ftpMutex.WaitOne();
                                mutexAquired = true;

                                // Any result other than FILE_UPLOADED arrives as an exception, so
                                // failures go through the catch block, which logs the attempt
                                // number.
                                resultOK = universalTestReader.uploadTestFile(serverAddr, filePath, destFolder);
                            }
                            catch (Exception e)
                            {
                                File.AppendAllText("syncUploader_err.log", Environment.NewLine + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ": ERROR (attempt " + uploadAttempts + ")! " + e.Message + " " + e.StackTrace);
                                // WaitOne gives an abandoned mutex to this thread with the exception.
                                mutexAquired |= e is AbandonedMutexException;
                                resultOK = false;
                            }
                            finally
                            {
                                if (mutexAquired)
                                {
                                    ftpMutex.ReleaseMutex();
                                    mutexAquired = false;
                                }
                            }

                            if (!resultOK)
                            {
                                uploadAttempts++;
                                // The pause comes after finally has released the mutex, so other
                                // holders can use it meanwhile.
                                Thread.Sleep(2000);
                            }
                        }
                    }
                    File.AppendAllText("syncUploader_info.log", Environment.NewLine + "file to upload: " + Path.GetFileName(filePath));
                }

                // Deletion depends only on the server's status for testId, not on the upload
                // results above.
                if (universalTestReader.isTestDone(testId))
                {
                    // The task folder is the parent of localPath. For example,
                    // "C:\tasks\17\results" or "C:\tasks\17\results\" gives "C:\tasks\17". A path with
                    // no backslash deletes nothing.
                    int pos = localPath.TrimEnd('\\').LastIndexOf("\\");
                    if (pos >= 0)
                    {
                        string taskPath = localPath.Remove(pos);
                        universalTestReader.DeleteFile(taskPath);
                    }
                }
            }
            catch (Exception e)
            {
                File.AppendAllText("syncUploader_err.log", Environment.NewLine + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ": ERROR! " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Mails syncUploader_err.log and taskUploader_err.log, whichever exist, over SMTP on port
        /// 587 with SSL, naming universalTestReader.User in the body, so the reader must already be
        /// built. Returns false on any failure. Disposing the attachments in finally releases the
        /// log files.
        /// </summary>
        static bool sendErrLogMail()
        {
            Attachment attachment1 = null;
            Attachment attachment2 = null;
            try
            {
                SmtpClient client = new SmtpClient("smtp.gmail.com");
                MailMessage mail = new MailMessage();
                mail.From = new MailAddress("uploader@mail.example");
                mail.To.Add("uploader@mail.example");

                mail.Subject = "Promotester upload error logs";
                mail.Body = "--- log files from tester: " + universalTestReader.User + " ---";

                if (File.Exists("syncUploader_err.log"))
                {
                    attachment1 = new Attachment("syncUploader_err.log");
                    mail.Attachments.Add(attachment1);
                }

                if (File.Exists("taskUploader_err.log"))
                {
                    attachment2 = new Attachment("taskUploader_err.log");
                    mail.Attachments.Add(attachment2);
                }

                client.Port = 587;
                client.Credentials = new NetworkCredential("<SMTP_USER>", "<SMTP_PASSWORD>");
                client.EnableSsl = true;

                client.Send(mail);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (attachment1 != null)
                    attachment1.Dispose();
                if (attachment2 != null)
                    attachment2.Dispose();
            }
        }      

        /// <summary>
        /// Runs on watcher threads. One save can raise several Created and Changed events for a
        /// path, and the Contains check keeps a single entry per full path.
        /// </summary>
        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            try
            {
                string filePath = e.FullPath;
                lock (changedFiles)
                {
                    if (!changedFiles.Contains(filePath))
                    {
                        changedFiles.Add(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText("syncUploader_err.log", Environment.NewLine + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + ": ERROR! " + ex.Message + " " + ex.StackTrace);
            }
        }
    }
}
