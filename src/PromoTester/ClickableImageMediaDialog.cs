using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace PromoTester
{
    /// <summary>
    /// Click task: shows the task's click screens as the watch task shows its images, logs the clicks
    /// and moves on when a target is clicked (or the timeout passes).
    /// </summary>
    public partial class ClickableImageMediaDialog : ImageMediaDialog
    {
        private string csvClickFilePath;
        private XmlNodeList targetElements;
        private XmlElement clickedTarget;

        /// <summary>
        /// Form is created synchronously in main thread and shown with ShowDialog(infoMediaDialog)
        /// </summary>
        /// <param name="imageElements">List of clickscreen XML elements</param>
        /// <param name="path">Absolute task root directory path</param>
        /// <param name="resultsPath">Absolute results directory path</param>
        /// <param name="startIndex">Clickscreen XML element list start index</param>
        /// <param name="outputName">Output name</param>
        /// <param name="camReader">WebCamReader object</param>
        /// <param name="recordVideo">Flag whether recording video is enabled</param>
        /// <param name="recordAudio">Flag whether recording audio is enabled</param>
        /// <param name="eyeGaze">Flag whether eyegaze is enabled</param>
        /// <param name="emotionDetection">Flag whether emotion detection is enabled</param>
        /// <param name="faceLandmarks">Flag whether face landmarks detection is enabled</param>
        /// <param name="_screenWidth">Screen width</param>
        /// <param name="_screenHeight">Screen height</param>
        /// <param name="_showCursor">Flag whether cusor should be shown</param>
        public ClickableImageMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, int startIndex,
               string outputName, WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze,
               bool emotionDetection, bool faceLandmarks, int _screenWidth, int _screenHeight, bool _showCursor)
            : base(imageElements, path, resultsPath, startIndex, outputName, camReader, recordVideo, recordAudio, eyeGaze,
                   emotionDetection, faceLandmarks, _screenWidth, _screenHeight, _showCursor)
        {
            InitializeComponent();
        }

        protected override string screenElementName
        {
            get { return "clickscreen"; }
        }

        protected override void screenStarted(XmlElement screenElement, string output)
        {
            this.csvClickFilePath = this.csvFilePrefix + output + "_click.csv";
            File.WriteAllText(this.csvClickFilePath, "");
            this.targetElements = screenElement.GetElementsByTagName("target");
            this.clickedTarget = null;
        }

        protected override bool screenEnded()
        {
            lock (this)
            {
                return this.clickedTarget != null;
            }
        }

        /// <summary>
        /// After a target click the screen stays wait_after_click seconds, then the screen named by the
        /// target's target_clickscreen_output follows (else the next one)
        /// </summary>
        protected override int nextScreenIndex(List<XmlElement> xmlElements, int curImageIndex)
        {
            XmlElement target;
            lock (this)
            {
                target = this.clickedTarget;
            }
            if (target != null)
            {
                int waitAfterClick = 0;
                Int32.TryParse(xmlElements[curImageIndex].GetAttribute("wait_after_click"), out waitAfterClick);
                Thread.Sleep(waitAfterClick * 1000);
                string targetOutput = target.GetAttribute("target_clickscreen_output");
                for (int i = 0; i < xmlElements.Count; i++)
                {
                    if (targetOutput != "" && xmlElements[i].GetAttribute("output") == targetOutput)
                    {
                        return i;
                    }
                }
            }
            return curImageIndex + 1;
        }

        /// <summary>
        /// Logs the click as "ms since the screen was shown;x;y" in image pixels; a click inside a
        /// target (image pixels too) ends the screen
        /// </summary>
        private void pictureBox1_MouseClick(object sender, MouseEventArgs e)
        {
            lock (this)
            {
                if (this.currentImage == null)
                {
                    return;
                }
                Point clickPoint = VideoMediaDialog.scaleGaze(e.Location, this.currentImage.Width, this.currentImage.Height, this.pictureBox1.Width, this.pictureBox1.Height);
                File.AppendAllText(this.csvClickFilePath, ((int)DateTime.Now.Subtract(this.stimuliStartTime).TotalMilliseconds).ToString() + ";" + clickPoint.X.ToString() + ";" + clickPoint.Y.ToString() + Environment.NewLine);
                foreach (XmlElement target in this.targetElements)
                {
                    Rectangle targetRectangle = new Rectangle(Int32.Parse(target.GetAttribute("targetX")), Int32.Parse(target.GetAttribute("targetY")),
                        Int32.Parse(target.GetAttribute("targetW")), Int32.Parse(target.GetAttribute("targetH")));
                    if (this.clickedTarget == null && targetRectangle.Contains(clickPoint))
                    {
                        this.clickedTarget = target;
                    }
                }
            }
        }
    }
}
