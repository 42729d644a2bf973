using Accord.Video.FFMPEG;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BelriBex
{
    /// <summary>
    /// Recordings of one screen: the face video through the camera library (its writer is
    /// initialised by XmlAttributes), the face video from a WebCam through ffmpeg, the sound to a
    /// WAV file (winmm) and the screen to an MP4 file (ffmpeg). The no-camera recorder records
    /// nothing.
    /// </summary>
    public class Recorder
    {
        private bool isDummyRecorder;
        private int webCamId;

        private bool recStarted;

        private bool ffmpegRecStarted;
        private Thread ffmpegRecThread;

        private bool audioRecStarted;
        private string audioFilePath = "";

        private Process screenRecProcess;

        [DllImport("winmm.dll")]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

        public Recorder()
        {
            isDummyRecorder = true;
        }

        public Recorder(int webCamId)
        {
            isDummyRecorder = false;
            this.webCamId = webCamId;
        }

        public void StartRecorder(string filePath)
        {
            if (isDummyRecorder)
            {
                return;
            }
            lock (this)
            {
                recStarted = true;
            }
        }

        public void StopRecorder()
        {
            if (isDummyRecorder)
            {
                return;
            }
            lock (this)
            {
                if (recStarted)
                {
                    OpenCVCamera.StopVideoRecording();
                    recStarted = false;
                }
            }
        }

        /// <summary>
        /// Writes the camera's current frame to filePath at the camera's tested rate until
        /// StopFFMpegRecorder.
        /// </summary>
        public void StartFFMpegRecorder(string filePath, WebCam webCam)
        {
            if (isDummyRecorder || ffmpegRecStarted)
            {
                return;
            }
            int fps = webCam.TestedRecFps > 0 ? webCam.TestedRecFps : Properties.Settings.Default.min_rec_video_fps;
            ffmpegRecStarted = true;
            ffmpegRecThread = new Thread(() =>
            {
                using (VideoFileWriter writer = new VideoFileWriter())
                {
                    writer.Open(filePath, Properties.Settings.Default.rec_image_width, Properties.Settings.Default.rec_image_height, fps, VideoCodec.H264);
                    while (ffmpegRecStarted)
                    {
                        using (Bitmap shot = webCam.getWebCamShot())
                        {
                            writer.WriteVideoFrame(shot);
                        }
                        Thread.Sleep(1000 / fps);
                    }
                    writer.Close();
                }
            });
            ffmpegRecThread.IsBackground = true;
            ffmpegRecThread.Start();
        }

        public void StopFFMpegRecorder()
        {
            if (isDummyRecorder || !ffmpegRecStarted)
            {
                return;
            }
            ffmpegRecStarted = false;
            ffmpegRecThread.Join();
            ffmpegRecThread = null;
        }

        public void StartAudioRecording(string wavFilePath)
        {
            if (isDummyRecorder)
            {
                return;
            }
            audioFilePath = wavFilePath;
            mciSendString("open new Type waveaudio Alias recsound", null, 0, IntPtr.Zero);
            mciSendString("record recsound", null, 0, IntPtr.Zero);
            audioRecStarted = true;
        }

        public void StopAudioRecording()
        {
            if (isDummyRecorder || !audioRecStarted)
            {
                return;
            }
            mciSendString("save recsound \"" + audioFilePath + "\"", null, 0, IntPtr.Zero);
            mciSendString("close recsound", null, 0, IntPtr.Zero);
            audioRecStarted = false;
        }

        /// <summary>
        /// Records the screen (the X display) with ffmpeg until StopScreenRecord.
        /// </summary>
        public void ScreenRecord(string mp4FilePath)
        {
            if (isDummyRecorder || screenRecProcess != null)
            {
                return;
            }
            string display = Environment.GetEnvironmentVariable("DISPLAY") ?? ":0";
            screenRecProcess = new Process();
            screenRecProcess.StartInfo.FileName = "ffmpeg";
            screenRecProcess.StartInfo.Arguments = "-loglevel error -y -f x11grab -framerate 15 -i " + display + " -pix_fmt yuv420p \"" + mp4FilePath.Replace('\\', '/') + "\"";
            screenRecProcess.StartInfo.UseShellExecute = false;
            screenRecProcess.StartInfo.RedirectStandardInput = true;
            screenRecProcess.StartInfo.CreateNoWindow = true;
            screenRecProcess.Start();
        }

        public void StopScreenRecord()
        {
            if (isDummyRecorder || screenRecProcess == null)
            {
                return;
            }
            try
            {
                // "q" ends ffmpeg cleanly, so the MP4 is finished.
                screenRecProcess.StandardInput.Write("q");
                screenRecProcess.StandardInput.Close();
                if (!screenRecProcess.WaitForExit(10000))
                {
                    screenRecProcess.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
            screenRecProcess.Dispose();
            screenRecProcess = null;
        }
    }
}
