/*
 * Wraps three separate recordings behind one object. The first is the camera library's face and
 * screen writers, started by ScreenRecord and stopped by StopRecorder or StopScreenRecord. The
 * second is a background thread that encodes WebCam frames with ffmpeg, and the third is MCI sound
 * capture. On the parameterless recorder every public method returns at once, so callers can use
 * either kind the same way. The camera-library flags change under a lock on the instance, while
 * the ffmpeg flag is shared between the caller and the encoding thread.
 */
using Accord.Video.FFMPEG;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BelriBex
{
    /// <summary>
    /// Recordings of one screen: the face and the screen video through the camera library (its
    /// writers are initialised by XmlAttributes), the face video from a WebCam through ffmpeg and
    /// the sound to a WAV file (winmm). The no-camera recorder records nothing.
    /// </summary>
    public class Recorder
    {
        /// <summary>
        /// Set only by the constructors; when true, every method returns without doing anything.
        /// </summary>
        private bool isDummyRecorder;
        private int webCamId;

        /// <summary>
        /// StopRecorder checks this flag before telling the camera library to stop.
        /// </summary>
        private bool recStarted;

        /// <summary>
        /// The encoding thread's loop reads this flag; clearing it ends the loop after the current
        /// frame, and then the file is closed.
        /// </summary>
        private bool ffmpegRecStarted;
        private Thread ffmpegRecThread;

        private bool audioRecStarted;
        private string audioFilePath = "";

        private bool screenRecStarted;

        /// <summary>
        /// The winmm MCI command interface; the commands below address the open waveaudio device by
        /// the alias recsound.
        /// </summary>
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

        /// <summary>
        /// Only marks the recording as started, which StopRecorder needs before it calls the camera
        /// library.
        /// </summary>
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
            // Falls back to the configured minimum when the tested rate is 0 or less. For example,
            // 25 fps gives a 40 ms pause per frame below.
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
                        // The pause does not subtract the time spent grabbing and writing the
                        // frame.
                        Thread.Sleep(1000 / fps);
                    }
                    writer.Close();
                }
            });
            // As a background thread, it does not keep the process alive if StopFFMpegRecorder is
            // never called.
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
            // Join waits for the loop to write its last frame, so the file is closed when this
            // returns.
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
            // The device must be opened under the alias before record; a new waveaudio device
            // keeps the sound in memory until save.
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
            // Save must come before close, because closing a new device drops what it recorded.
            // The quotes let the path contain spaces.
            mciSendString("save recsound \"" + audioFilePath + "\"", null, 0, IntPtr.Zero);
            mciSendString("close recsound", null, 0, IntPtr.Zero);
            audioRecStarted = false;
        }

        /// <summary>
        /// Starts the camera library's screen writer that XmlAttributes initialised for mp4FilePath.
        /// </summary>
        public void ScreenRecord(string mp4FilePath)
        {
            if (isDummyRecorder)
            {
                return;
            }
            // The lock orders starting the writers with StopRecorder and StopScreenRecord, which
            // may run on other threads.
            lock (this)
            {
                OpenCVCamera.StartWritingFramesToVideoWriters();
                screenRecStarted = true;
            }
        }

        public void StopScreenRecord()
        {
            if (isDummyRecorder)
            {
                return;
            }
            lock (this)
            {
                if (screenRecStarted)
                {
                    OpenCVCamera.StopVideoRecording();
                    screenRecStarted = false;
                }
            }
        }
    }
}
