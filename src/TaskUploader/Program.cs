/*
 * Uploads the contents of one local results folder to a remote server as a short-lived console
 * process. Main reads seven positional arguments into static fields, builds a UniversalTestReader
 * for the server and user, then runs Upload on a background thread and waits for it. Upload first
 * repacks recorded videos through a native library. It then either zips the folder and sends one
 * archive, or sends each file separately, encoding WAV audio to MP3 first and notifying a web app
 * after face or screen videos. Each send holds the system-wide FTP_MUTEX so uploader processes
 * take turns, and each send is tried up to three times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace TaskUploader
{   
    class Program
    {
        /// <summary>
        /// Entry point in a native library loaded from the opencvCamera subfolder, called Cdecl;
        /// with no CharSet given, the path strings are marshalled as ANSI. Callers pass a source
        /// path, a target path, a code from getVideoCodec and a duration read from
        /// repackVideo.info, and do not check the int result.
        /// </summary>
        [DllImport("opencvCamera\\OpenCVCameradll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int repackVideo(string fileName, string fileNameCorrected, int fourcc, int realDuration);
               
        /// <summary>
        /// Web app endpoints notified after a face or screen video upload, read from application
        /// settings when the class is first used.
        /// </summary>
        private static string emovUrl = Properties.Settings.Default.emovUrl;
        private static string screenUrl = Properties.Settings.Default.screenUrl;
        /// <summary>
        /// Named mutex shared with other uploading processes; Main sets it before Upload runs.
        /// </summary>
        private static Mutex ftpMutex = null;
        /// <summary>
        /// True only while this thread owns ftpMutex, so the finally blocks in Upload release it
        /// only when it is held; releasing a mutex the thread does not own throws.
        /// </summary>
        private static bool mutexAquired = false;
        /// <summary>
        /// Positive means zip the whole folder and send one archive; zero or less means send the
        /// files one by one.
        /// </summary>
        private static int zipAndUpload = 0;
        private static string serverAddr = "";
        private static string localPath = "";
        private static string destFolder = "";        
        /// <summary>
        /// Only the value 1 enables the web app notification for the matching video kind;
        /// sendScreenVideo is also passed on as the stimuli_viewed flag.
        /// </summary>
        private static int sendFaceVideo = 0;
        private static int sendScreenVideo = 0;
        private static UniversalTestReader universalTestReader = null;
        private static List<string> changedFiles = new List<string>();

        /// <summary>
        /// Opens the named mutex if another process already created it, otherwise creates it
        /// without taking ownership; ownership is taken later with WaitOne around each upload.
        /// </summary>
        private static Mutex createMutex(string mutexName)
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

        static void Main(string[] args)
        {
            try
            {
                // The mutex must exist before the upload thread starts, since Upload waits on it
                // without a null check.
                ftpMutex = createMutex("FTP_MUTEX");                
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Arguments in order: server base address, local folder, user name, remote
                // destination folder, zip flag, face video flag, screen video flag. Fewer than
                // seven arguments, or a flag that is not an integer, throws here and ends in the
                // error log.
                serverAddr = args[0];
                localPath = args[1];
                string usr = args[2];
                destFolder = args[3];
                zipAndUpload = Int32.Parse(args[4]);
                sendFaceVideo = Int32.Parse(args[5]);
                sendScreenVideo = Int32.Parse(args[6]);
                // The reader loads the user's database records in its constructor, so a connection
                // failure also lands in the catch below before any upload starts.
                universalTestReader = new UniversalTestReader(serverAddr, usr);

                // Main blocks on Join, so the background flag does not cut the upload short;
                // Exit(0) runs once Upload returns, and the catch path also exits with 0.
                Thread thr = new Thread(Upload);
                thr.IsBackground = true;
                thr.Start();
                thr.Join();
                Environment.Exit(0);
            }
            catch (Exception exc)
            {
                File.AppendAllText("taskUploader_err.log", Environment.NewLine + "ERROR! " + exc.Message + " " + exc.StackTrace);
                Environment.Exit(0);
            }
        }
            
        /// <summary>
        /// Maps a codec name from repackVideo.info to the integer passed to repackVideo, ignoring
        /// case. Unrecognised names fall back to the same value as mpeg4, and a null name throws.
        /// </summary>
        public static int getVideoCodec(string videoType)
        {
            int codec = 0x464D534D;  //MPEG4
            if (videoType.ToLower().CompareTo("mpeg4") == 0)
            {
                codec = 0x464D534D;  //MPEG4
            }
            else if (videoType.ToLower().CompareTo("divx") == 0)
            {
                codec = 0x58564944;  //DIVX
            }
            else if (videoType.ToLower().CompareTo("xvid") == 0)
            {
                codec = 0x44495658;  //XVID
            }

            return codec;
        }

        /// <summary>
        /// Reads each line of repackVideo.info as name;codec;duration. For a line clip1;xvid;42 it
        /// repacks clip1_out.mp4 into clip1_face.mp4 with the xvid code and 42, and skips the line
        /// if clip1_out.mp4 is absent. A malformed line throws, and because the try wraps the whole
        /// loop, the remaining lines are not processed; the error is logged and the method returns
        /// normally.
        /// </summary>
        public static void repackFaceVideos(string rootPath)
        {
            try
            {                
                string repackInfoFilePath = rootPath + "\\repackVideo.info";
                if (File.Exists(repackInfoFilePath))
                {
                    string[] lines = File.ReadAllLines(repackInfoFilePath);
                    foreach (string line in lines)
                    {
                        string[] lineData = line.Split(';');
                        string uncompressedFile = rootPath + "\\" + lineData[0] + "_out.mp4";
                        string compressedFile = rootPath + "\\" + lineData[0] + "_face.mp4";
                        int vCodec = getVideoCodec(lineData[1]);
                        int vDur = Int32.Parse(lineData[2]);
                        if (File.Exists(uncompressedFile))
                        {
                            repackVideo(uncompressedFile, compressedFile, vCodec, vDur);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                File.AppendAllText("taskUploader_err.log", Environment.NewLine + "FACE VIDEO REPACK ERROR! " + exc.Message + " " + exc.StackTrace);
            }
        }

        /// <summary>
        /// Walks repackVideo.info the same way as repackFaceVideos, but the source is name.mp4 and
        /// the target name_screen.mp4. Each repack is logged first with its duration and codec
        /// code.
        /// </summary>
        public static void repackScreenVideos(string rootPath)
        {
            try
            {
                string repackInfoFilePath = rootPath + "\\repackVideo.info";                                
                if (File.Exists(repackInfoFilePath))
                {
                    string[] lines = File.ReadAllLines(repackInfoFilePath);                                        
                    foreach (string line in lines)
                    {
                        string[] lineData = line.Split(';');
                        string uncompressedFile = rootPath + "\\" + lineData[0] + ".mp4";
                        string compressedFile = rootPath + "\\" + lineData[0] + "_screen.mp4";
                        int vCodec = getVideoCodec(lineData[1]);
                        int vDur = Int32.Parse(lineData[2]);
                        if (File.Exists(uncompressedFile))
                        {
                            File.AppendAllText("taskUploader_info.log", Environment.NewLine + "###" + Environment.NewLine + uncompressedFile + " , " + vDur.ToString() + " , " + vCodec.ToString() + Environment.NewLine + "###" + Environment.NewLine);
                            repackVideo(uncompressedFile, compressedFile, vCodec, vDur);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                File.AppendAllText("taskUploader_err.log", Environment.NewLine + "SCREEN VIDEO REPACK ERROR! " + exc.Message + " " + exc.StackTrace);
            }
        }

        /// <summary>
        /// Runs on the worker thread started by Main and reads only the static fields Main set.
        /// </summary>
        private static void Upload()
        {
            try
            {                
                Thread.Sleep(1000);
                File.AppendAllText("taskUploader_info.log", Environment.NewLine + "FOLDER: " + localPath + " ZIP AND UPLOAD: " + zipAndUpload.ToString() + " Send face video: " + sendFaceVideo.ToString() + " Send screen video: " + sendScreenVideo.ToString());
                bool sent = false;
                if (Directory.Exists(localPath))
                {
                    // Repacking comes first so the _face.mp4 and _screen.mp4 files it writes are
                    // in the folder when it is zipped or listed below.
                    repackFaceVideos(localPath);                    
                    repackScreenVideos(localPath);                                       
                    if (zipAndUpload > 0)
                    {
                        // The archive is written beside the folder, not inside it, so it is never
                        // packed into itself. ZipFile throws on a missing folder, which the outer
                        // catch logs.
                        string zipFName = localPath + ".zip";
                        universalTestReader.ZipFile(localPath, zipFName);
                        int curAttempt = 0;
                        // Up to three attempts with a two-second pause after each failure;
                        // uploadTestFile either returns true or throws, so failures arrive through
                        // the catch.
                        while (!sent && curAttempt < 3)
                        {
                            try
                            {
                                // Holding the mutex for the whole transfer keeps other processes
                                // that use FTP_MUTEX from uploading at the same time.
                                ftpMutex.WaitOne();
                                mutexAquired = true;
                                sent = universalTestReader.uploadTestFile(serverAddr, zipFName, destFolder);
                            }
                            catch (Exception exc)
                            {
                                File.AppendAllText("taskUploader_err.log", Environment.NewLine + "UPLOAD ERROR(attempt " + curAttempt.ToString() + ")! File: " + zipFName + Environment.NewLine + exc.Message + " " + exc.StackTrace);
                                // WaitOne gives an abandoned mutex to this thread with the exception.
                                mutexAquired |= exc is AbandonedMutexException;
                                sent = false;
                            }
                            finally
                            {
                                // Release only if WaitOne succeeded or handed over an abandoned
                                // mutex, then clear the flag so the next attempt starts unowned.
                                if (mutexAquired)
                                {
                                    ftpMutex.ReleaseMutex();
                                    mutexAquired = false;
                                }
                            }
                            if (!sent)
                            {
                                curAttempt++;
                                Thread.Sleep(2000);
                            }
                        }
                    }
                    else
                    {                        
                        // GetFiles takes a snapshot of the top-level files, so MP3 files created
                        // during the loop are not visited again; subfolders are not uploaded.
                        foreach (string filePath in Directory.GetFiles(localPath))
                        {
                            // Each file gets its own three attempts; sent is reset so a success on
                            // the previous file does not skip this one.
                            sent = false;
                            int curAttempt = 0;
                            while (!sent && curAttempt < 3)
                            {
                                try
                                {                                
                                    // A WAV file is encoded to an MP3 beside it, and the WAV is
                                    // deleted before the MP3 is sent. If no MP3 appears, the
                                    // attempt counts as failed and the next attempt runs the
                                    // encoder again.
                                    if (getFileExtension(filePath).ToLower().CompareTo(".wav") == 0)
                                    {
                                        string mp3File = getPathWithoutExtension(filePath) + ".mp3";
                                        lameWavToMp3(filePath, mp3File);
                                        if (File.Exists(mp3File))
                                        {
                                            File.Delete(filePath);
                                            // The mutex is taken only after encoding, so the
                                            // encoder does not block other uploaders.
                                            ftpMutex.WaitOne();
                                            mutexAquired = true;
                                            sent = universalTestReader.uploadTestFile(serverAddr, mp3File, destFolder);                                            
                                        }
                                        else
                                        {
                                            File.AppendAllText("taskUploader_err.log", Environment.NewLine + "File not found: " + mp3File + Environment.NewLine + "Lame mp3 conversion failed!");
                                        }
                                    }
                                    else
                                    {
                                        ftpMutex.WaitOne();
                                        mutexAquired = true;
                                        File.AppendAllText("taskUploader_info.log", Environment.NewLine + "UPLOAD started(attempt " + curAttempt.ToString() + ")! File: " + filePath);
                                        sent = universalTestReader.uploadTestFile(serverAddr, filePath, destFolder);                                        
                                        if (sent)
                                        {
                                            File.AppendAllText("taskUploader_info.log", Environment.NewLine + "UPLOAD ended(attempt " + curAttempt.ToString() + ")! File: " + filePath);
                                            // Notification runs only after a successful upload,
                                            // and the face suffix is tested first. The remote path
                                            // joins the results root, destFolder and the file
                                            // name, with no separator added between destFolder and
                                            // the name.
                                            if (sendFaceVideo == 1 && filePath.Trim().ToLower().EndsWith("_face.mp4"))
                                            {
                                                // The last argument is the screen flag in both
                                                // branches; sendDataToWebApp turns it into the
                                                // stimuli_viewed field.
                                                universalTestReader.sendDataToWebApp(emovUrl, getStimuliNameFromVideoFile(filePath, "_face.mp4"), "/public_ftp/tester/results/" + destFolder + getFileName(filePath), sendScreenVideo == 1);
                                            }
                                            else if (sendScreenVideo == 1 && filePath.Trim().ToLower().EndsWith("_screen.mp4"))
                                            {
                                                universalTestReader.sendDataToWebApp(screenUrl, getStimuliNameFromVideoFile(filePath, "_screen.mp4"), "/public_ftp/tester/results/" + destFolder + getFileName(filePath), sendScreenVideo == 1);
                                            }
                                        }
                                        else
                                        {
                                            File.AppendAllText("taskUploader_info.log", Environment.NewLine + "UPLOAD failed(attempt " + curAttempt.ToString() + ")! File: " + filePath);
                                        }
                                    }                                                                           
                                }
                                catch (Exception exc)
                                {
                                    File.AppendAllText("taskUploader_err.log", Environment.NewLine + "UPLOAD ERROR(attempt " + curAttempt.ToString() + ")! File: " + filePath + Environment.NewLine + exc.Message + " " + exc.StackTrace);
                                    // WaitOne gives an abandoned mutex to this thread with the exception.
                                    mutexAquired |= exc is AbandonedMutexException;
                                    sent = false;
                                }
                                finally
                                {
                                    if (mutexAquired)
                                    {
                                        ftpMutex.ReleaseMutex();
                                        mutexAquired = false;
                                    }
                                }
                                if (!sent)
                                {
                                    curAttempt++;
                                    Thread.Sleep(2000);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions not caught per attempt, such as those from ZipFile or the directory
                // listing, end the whole upload with one log entry.
                File.AppendAllText("taskUploader_err.log", Environment.NewLine + "ERROR! " + exc.Message + " " + exc.StackTrace);
            }
        }

        /// <summary>
        /// Returns the text from the last dot in the whole path, so a dot in a folder name counts
        /// too: C:\a.b\file gives .b\file. No dot, or a dot at index 0, gives an empty string.
        /// </summary>
        static string getFileExtension(string path)
        {
            int extPos = path.LastIndexOf(".");
            if (extPos > 0)
                return path.Substring(extPos);
            else
                return "";
        }

        /// <summary>
        /// Cuts the path at its last dot by the same rule as getFileExtension, so C:\rec\t1.wav
        /// becomes C:\rec\t1.
        /// </summary>
        static string getPathWithoutExtension(string path)
        {
            int extPos = path.LastIndexOf(".");
            if (extPos > 0)
                return path.Remove(extPos);
            else
                return path;
        }

        /// <summary>
        /// Strips the folder and the suffix to get the stimulus name: C:\res\clip1_face.mp4 with
        /// _face.mp4 gives clip1. The suffix search is case-sensitive and uses the last occurrence;
        /// if the suffix is absent or at index 0, the result is empty.
        /// </summary>
        static string getStimuliNameFromVideoFile(string path, string suffix)
        {
            int slashPos = path.LastIndexOf(Path.DirectorySeparatorChar);
            int extPos = path.LastIndexOf(suffix);
            if (extPos > 0)
            {
                string stim = path.Remove(extPos);
                if (slashPos > -1)
                    return stim.Substring(slashPos + 1);
                else
                    return stim;
            }    
            else
                return "";

        }
        /// <summary>
        /// Returns the text after the last platform directory separator, or the whole path if there
        /// is none.
        /// </summary>
        static string getFileName(string path)
        {
            int slashPos = path.LastIndexOf(Path.DirectorySeparatorChar);            
            if (slashPos > -1)
                return path.Substring(slashPos + 1);
            else
                return path;
        }

        /// <summary>
        /// Starts the encoder executable hidden, with -V2 and both paths quoted, and blocks until
        /// it exits. The exit code is not read; Upload instead checks that the MP3 file exists.
        /// </summary>
        static void lameWavToMp3(string wavFile, string outmp3File)
        {
            var proc = new Process();
            proc.StartInfo.FileName = "lame.exe";
            proc.StartInfo.Arguments = "-V2 \"" + wavFile + "\" \"" + outmp3File + "\"";            
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.EnableRaisingEvents = true;
            proc.Start();
            proc.WaitForExit();
            proc.Dispose();
        }
    }
}
