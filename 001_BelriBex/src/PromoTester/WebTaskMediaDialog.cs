using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;

namespace PromoTester
{
    /// <summary>
    /// Web task: the task's page in the in-app browser, with the visited URLs and the result files.
    /// </summary>
    public partial class WebTaskMediaDialog : Form
    {
        public bool isVirtualShopping;

        public List<int> UrlTimestamps { get; private set; }
        public List<string> Urls { get; private set; }
        public List<int> UrlNormalizedStartTimestamps { get; private set; }
        public string CsvFilePath { get; private set; }
        public string CsvCorrectedFilePath { get; private set; }
        public string CsvEmotionFilePath { get; private set; }
        public string CsvClickFilePath { get; private set; }
        public string CsvFaceLandmarksFilePath { get; private set; }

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
        /// <param name="webscreenElement">The web task's first webscreen XML element (id, output, timeout, helpMessage)</param>
        /// <param name="resultsPath">Absolute results directory path</param>
        /// <param name="url">URL the browser opens (the webscreen's src)</param>
        /// <param name="speedsterTimeout">Seconds within which a finished web task counts as speedster (task's speedsterTimeout)</param>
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
        public WebTaskMediaDialog(XmlElement webscreenElement, string resultsPath, string url, int speedsterTimeout,
               string outputName, WebCamReader camReader, bool recordVideo, bool recordAudio, bool eyeGaze,
               bool emotionDetection, bool faceLandmarks, int _screenWidth, int _screenHeight, bool _showCursor)
        {
        }

        public bool firstPageLoaded()
        {
            return false;
        }

        public bool isBrowserDisposed()
        {
            return this.IsDisposed;
        }
    }
}
