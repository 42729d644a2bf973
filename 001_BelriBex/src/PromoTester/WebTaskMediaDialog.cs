using System.Collections.Generic;
using System.Windows.Forms;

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
