// Stand-in for Accord.Video.FFMPEG (VideoFileWriter, VideoFileReader): a working replacement that hands the work on to
// the ffmpeg and ffprobe programs (Debian's ffmpeg package), the frames piped to and from them as raw bgr24.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Accord.Video.FFMPEG
{
    public enum VideoCodec
    {
        H264
    }

    public class VideoFileWriter : IDisposable
    {
        private Process ffmpeg;
        private int width;
        private int height;

        /// <summary>
        /// Unlike Accord, which encodes with the codec passed in, this stub ignores the codec
        /// argument and always encodes H.264 with libx264 through the ffmpeg program.
        /// </summary>
        public void Open(string fileName, int width, int height, int frameRate, VideoCodec codec)
        {
            this.width = width;
            this.height = height;
            this.ffmpeg = VideoFileReader.Start("ffmpeg", string.Format(CultureInfo.InvariantCulture,
                "-y -v error -f rawvideo -pix_fmt bgr24 -s {0}x{1} -r {2} -i - -c:v libx264 -pix_fmt yuv420p \"{3}\"",
                width, height, frameRate, VideoFileReader.LocalPath(fileName)), true);
        }

        public void WriteVideoFrame(Bitmap frame)
        {
            if (frame.Width != width || frame.Height != height)
            {
                throw new ArgumentException("Bitmap size must be of the same as video size, which was specified on opening video file.");
            }
            BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte[] row = new byte[width * 3];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    ffmpeg.StandardInput.BaseStream.Write(row, 0, row.Length);
                }
            }
            finally
            {
                frame.UnlockBits(data);
            }
        }

        public void Close()
        {
            if (ffmpeg == null)
            {
                return;
            }
            ffmpeg.StandardInput.Close();
            ffmpeg.WaitForExit();
            int exitCode = ffmpeg.ExitCode;
            ffmpeg.Dispose();
            ffmpeg = null;
            if (exitCode != 0)
            {
                throw new IOException("ffmpeg could not write the video file (exit code " + exitCode + ").");
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class VideoFileReader : IDisposable
    {
        private Process ffmpeg;
        private byte[] frameBytes;
        private int width;
        private int height;

        public long FrameCount { get; private set; }
        public double FrameRate { get; private set; }

        public void Open(string fileName)
        {
            string path = LocalPath(fileName);
            Dictionary<string, string> info = new Dictionary<string, string>();
            using (Process ffprobe = Start("ffprobe", "-v error -select_streams v:0 -count_packets -show_entries stream=width,height,r_frame_rate,nb_read_packets -of default=nw=1 \"" + path + "\"", false))
            {
                string line;
                while ((line = ffprobe.StandardOutput.ReadLine()) != null)
                {
                    int i = line.IndexOf('=');
                    if (i > 0)
                    {
                        info[line.Substring(0, i)] = line.Substring(i + 1);
                    }
                }
                ffprobe.WaitForExit();
            }
            if (!info.ContainsKey("width"))
            {
                throw new IOException("Cannot open video file: " + fileName);
            }
            width = int.Parse(info["width"], CultureInfo.InvariantCulture);
            height = int.Parse(info["height"], CultureInfo.InvariantCulture);
            FrameCount = long.Parse(info["nb_read_packets"], CultureInfo.InvariantCulture);
            string[] rate = info["r_frame_rate"].Split('/');
            FrameRate = double.Parse(rate[0], CultureInfo.InvariantCulture) / double.Parse(rate[1], CultureInfo.InvariantCulture);
            frameBytes = new byte[width * height * 3];
            ffmpeg = Start("ffmpeg", "-nostdin -v error -i \"" + path + "\" -vsync passthrough -f rawvideo -pix_fmt bgr24 -", false);
        }

        /// <summary>The next frame, or null after the last one.</summary>
        public Bitmap ReadVideoFrame()
        {
            Stream stream = ffmpeg.StandardOutput.BaseStream;
            int count = 0;
            int read;
            while (count < frameBytes.Length && (read = stream.Read(frameBytes, count, frameBytes.Length - count)) > 0)
            {
                count += read;
            }
            if (count < frameBytes.Length)
            {
                return null;
            }
            Bitmap frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData data = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(frameBytes, y * width * 3, data.Scan0 + y * data.Stride, width * 3);
            }
            frame.UnlockBits(data);
            return frame;
        }

        public void Close()
        {
            if (ffmpeg == null)
            {
                return;
            }
            if (!ffmpeg.HasExited)
            {
                ffmpeg.Kill();
            }
            ffmpeg.Dispose();
            ffmpeg = null;
        }

        public void Dispose()
        {
            Close();
        }

        internal static Process Start(string program, string arguments, bool input)
        {
            return Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = input,
                RedirectStandardOutput = !input
            });
        }

        /// <summary>The program's paths are Windows paths; on Linux the tools get them with '/'.</summary>
        internal static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
