using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace PromoTester
{
    /// <summary>
    /// Watch task: shows the task's images and keeps a heat mask per image.
    /// </summary>
    public partial class ImageMediaDialog : Form
    {
        private List<Bitmap> heatMasks = new List<Bitmap>();
        private List<Image> images = new List<Image>();
        private List<string> imageNames = new List<string>();

        public List<Bitmap> HeatMasks { get { return this.heatMasks; } }
        public List<Image> Images { get { return this.images; } }
        public List<string> ImageNames { get { return this.imageNames; } }

        private string errMessage = "";
        private string warnMessage = "";

        public string errorMessage
        {
            get { lock (this) { return this.errMessage; } }
            set { lock (this) { this.errMessage = value; } }
        }

        public string warningMessage
        {
            get { lock (this) { return this.warnMessage; } }
            set { lock (this) { this.warnMessage = value; } }
        }

        /// <summary>
        /// Form is created synchronously in main thread and shown with ShowDialog(infoMediaDialog)
        /// </summary>
        /// <param name="imageElements">List of watchscreen XML elements</param>
        /// <param name="path">Absolute task root directory path</param>
        /// <param name="resultsPath">Absolute results directory path</param>
        /// <param name="startIndex">Watchscreen XML element list start index</param>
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
        public ImageMediaDialog(List<XmlElement> imageElements, string path, string resultsPath, int startIndex,
               string outputName, WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze,
               bool emotionDetection, bool faceLandmarks, int _screenWidth, int _screenHeight, bool _showCursor)
        {
        }
    }
}
