// Stand-in for AxInterop.WMPLib (the Windows Media Player ActiveX control): a plain control. Setting URL opens the
// media (its size and duration read with ffprobe from Debian's ffmpeg) and raises OpenStateChange; play() raises
// PlayStateChange, currentPosition then runs in real time and the player reaches wmppsStopped at the media's end or on
// stop(). Calls from other threads are carried out on the control's thread, as COM does. It draws no video, only the
// file name and the position.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using WMPLib;

namespace AxWMPLib
{
    public delegate void _WMPOCXEvents_OpenStateChangeEventHandler(object sender, _WMPOCXEvents_OpenStateChangeEvent e);
    public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(object sender, _WMPOCXEvents_PlayStateChangeEvent e);
    public delegate void _WMPOCXEvents_ClickEventHandler(object sender, _WMPOCXEvents_ClickEvent e);

    public class _WMPOCXEvents_OpenStateChangeEvent
    {
        public int newState;

        public _WMPOCXEvents_OpenStateChangeEvent(int newState)
        {
            this.newState = newState;
        }
    }

    public class _WMPOCXEvents_PlayStateChangeEvent
    {
        public int newState;

        public _WMPOCXEvents_PlayStateChangeEvent(int newState)
        {
            this.newState = newState;
        }
    }

    public class _WMPOCXEvents_ClickEvent
    {
        public short nButton;
        public int fX;
        public int fY;

        public _WMPOCXEvents_ClickEvent(short nButton, int fX, int fY)
        {
            this.nButton = nButton;
            this.fX = fX;
            this.fY = fY;
        }
    }

    public class AxWindowsMediaPlayer : Control, ISupportInitialize, IWMPControls
    {
        private readonly Stopwatch clock = new Stopwatch();
        private readonly Timer timer = new Timer { Interval = 100 };
        private string url = "";
        private double duration;

        public AxWindowsMediaPlayer()
        {
            this.BackColor = System.Drawing.Color.Black;
            this.ForeColor = System.Drawing.Color.White;
            this.timer.Tick += this.timer_Tick;
        }

        public event _WMPOCXEvents_OpenStateChangeEventHandler OpenStateChange;
        public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange;
        public event _WMPOCXEvents_ClickEventHandler ClickEvent;

        /// <summary>
        /// OcxState is only stored here. In AxHost it carries the control's persisted state, which
        /// is applied when the control is created.
        /// </summary>
        public AxHost.State OcxState { get; set; }
        public bool enableContextMenu { get; set; }
        public bool fullScreen { get; set; }
        public WMPPlayState playState { get; private set; }
        public WMPOpenState openState { get; private set; }
        public IWMPMedia currentMedia { get; private set; }
        public IWMPControls Ctlcontrols { get { return this; } }

        /// <summary>
        /// Setting URL here only opens the media. The real control's default autoStart setting also
        /// starts playback, and PlayStateChange then reports wmppsPlaying.
        /// </summary>
        public string URL
        {
            get { return this.url; }
            set
            {
                this.url = value;
                this.onControlThread(() => this.open(value));
            }
        }

        /// <summary>
        /// This property is read-only in this stub. The real currentPosition can also be set, to
        /// seek within the media.
        /// </summary>
        public double currentPosition
        {
            get { return Math.Min(this.clock.Elapsed.TotalSeconds, this.duration); }
        }

        public void play()
        {
            this.onControlThread(() =>
            {
                if (this.playState != WMPPlayState.wmppsPlaying)
                {
                    this.clock.Start();
                    this.timer.Start();
                    this.setPlayState(WMPPlayState.wmppsPlaying);
                }
            });
        }

        public void stop()
        {
            this.onControlThread(() =>
            {
                this.timer.Stop();
                this.clock.Reset();
                this.setPlayState(WMPPlayState.wmppsStopped);
            });
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            short button = (short)(e.Button == MouseButtons.Right ? 2 : e.Button == MouseButtons.Middle ? 4 : 1);
            this.ClickEvent?.Invoke(this, new _WMPOCXEvents_ClickEvent(button, e.X, e.Y));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = Path.GetFileName(this.url) + "  " + this.currentPosition.ToString("0.0", CultureInfo.InvariantCulture) + " s";
            TextRenderer.DrawText(e.Graphics, text, this.Font, this.ClientRectangle, this.ForeColor);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.timer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void onControlThread(Action action)
        {
            if (this.IsHandleCreated && this.InvokeRequired)
            {
                this.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private void open(string path)
        {
            this.timer.Stop();
            this.clock.Reset();
            Dictionary<string, string> info = probe(path.Replace('\\', Path.DirectorySeparatorChar));
            this.duration = number(info, "duration");
            this.currentMedia = new Media((int)number(info, "width"), (int)number(info, "height"));
            this.Invalidate();
            // Only wmposMediaOpen is raised here, and only when ffprobe gives a duration. The real
            // control passes through several opening states before it reaches that one.
            if (info.ContainsKey("duration"))
            {
                this.openState = WMPOpenState.wmposMediaOpen;
                this.OpenStateChange?.Invoke(this, new _WMPOCXEvents_OpenStateChangeEvent((int)this.openState));
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            this.Invalidate();
            // At the end of the media the stub goes straight to wmppsStopped. The real player
            // first reports wmppsMediaEnded.
            if (this.clock.Elapsed.TotalSeconds >= this.duration)
            {
                this.stop();
            }
        }

        private void setPlayState(WMPPlayState state)
        {
            this.playState = state;
            this.Invalidate();
            this.PlayStateChange?.Invoke(this, new _WMPOCXEvents_PlayStateChangeEvent((int)state));
        }

        /// <summary>Size and duration of the media file, from ffprobe ("key=value" lines).</summary>
        private static Dictionary<string, string> probe(string path)
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            ProcessStartInfo psi = new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height:format=duration -of default=nw=1 \"" + path + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process ffprobe = Process.Start(psi))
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
            return info;
        }

        private static double number(Dictionary<string, string> info, string key)
        {
            string value;
            double result;
            return info.TryGetValue(key, out value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        private class Media : IWMPMedia
        {
            public Media(int width, int height)
            {
                this.imageSourceWidth = width;
                this.imageSourceHeight = height;
            }

            public int imageSourceWidth { get; private set; }
            public int imageSourceHeight { get; private set; }
        }
    }
}
