/*
 * Runs one long job on a background thread behind an uncloseable marquee dialog, then closes the
 * dialog with OK on success or Abort on failure. Each constructor stores the inputs for one kind
 * of job and sets progressBarType and the label. When the form is shown, ProgressBarDialog_Shown
 * opens the shared named mutex and starts runProgress on a worker thread, in the test's culture
 * when a reader is given. runProgress branches on the type: the free-browsing branch splits
 * recorded .csv result files per visited URL through splitGazeFilesAndWriteFreeBrowsingStimuli,
 * writeToNewFiles and getLastNormalizedTimestampInFile, and the heat map branches render masks
 * with createHeatMap and getScaledRectangle. Callers read results through DialogResult and public
 * fields such as calib_RE_mean.
 */
using PromoTester.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PromoTester
{
    public partial class ProgressBarDialog : Form
    {
        /// <summary>
        /// Win32 class style bit ORed into CreateParams below; it removes the close command from
        /// the window menu and disables the title bar close button, so the user cannot dismiss the
        /// dialog while the worker runs.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;

        /// <summary>
        /// Codes for the kind of job; each constructor stores one in progressBarType and
        /// runProgress branches on it. UPLOAD_PROGRESS_BAR and UPLOAD_LOGS_PROGRESS_BAR have no
        /// branch there, so those dialogs only run the shared closing steps.
        /// </summary>
        public const int DOWNLOAD_PROGRESS_BAR = 0;
        public const int UPLOAD_PROGRESS_BAR = 1;
        public const int UPLOAD_LOGS_PROGRESS_BAR = 2;
        public const int CALIBRATION_PROGRESS_BAR = 3;
        public const int WATCHTASK_HEATMAP_PROGRESS_BAR = 4;
        public const int CLICKTASK_HEATMAP_PROGRESS_BAR = 5;
        public const int CALIBTEST_HEATMAP_PROGRESS_BAR = 6;
        public const int CHROMIUM_PROGRESS_BAR = 7;
        public const int FREEBROWSING_UPLOAD_PROGRESS_BAR = 8;
        public const int FINISHING_TEST_PROGRESS_BAR = 9;

        /// <summary>
        /// Captured on the constructing thread and used by the worker thread to run Close back on
        /// that thread, so every constructor has to run on the UI thread.
        /// </summary>
        private SynchronizationContext synchronizationContext;
        private int progressBarType;

        /// <summary>
        /// Inputs for the individual job kinds; each constructor fills only the ones its branch in
        /// runProgress reads, and the rest stay null or zero.
        /// </summary>
        private UniversalTestReader universalTestReader;
        private string serverPath;
        private string localPath;
        private int selectedTestIndex;
        private string activeDir;
        private ImageMediaDialog imd;
        private ClickableImageMediaDialog cimd;
        private TestCalibrationMediaDialog tcmd;
        private WebTaskMediaDialog wtmd;
        private bool isChromiumLoading;
        /// <summary>
        /// Named mutex opened or created in ProgressBarDialog_Shown; only the download branch waits
        /// on it.
        /// </summary>
        private Mutex ftpMutex;
        private int imageStartIndex;

        /// <summary>
        /// Calibration outputs, written by runProgress before the result code is checked, so they
        /// hold the values reported by TesterAlgo.doCalibrate even when the dialog ends with Abort.
        /// </summary>
        public double calib_RE_mean;
        public int calib_RE_outliers_count;
        /// <summary>
        /// Free-browsing inputs: errorsLog is the file the split appends its own errors to,
        /// outputName is passed on as the task name, and dir is the results directory the split
        /// files go into.
        /// </summary>
        public string errorsLog;
        public string outputName;
        public string dir;
        /// <summary>
        /// Results directory names handed to SetAllStimuliResultsPaths by the finishing branch.
        /// </summary>
        public string[] localResultsDirNames;

        /// <summary>
        /// Returns a handle to the system-wide mutex of this name: an existing one is opened, and
        /// if opening throws for any reason a new one is created without initial ownership, so
        /// every dialog and process passing the same name waits on one lock.
        /// </summary>
        private Mutex createMutex(string mutexName)
        {
            try
            {
                // Attempt to open the named mutex.
                return Mutex.OpenExisting(mutexName);
            }
            catch
            {
                // If the mutex doesn't exist, create a new mutex.
                return new Mutex(false, mutexName);
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // The no-close style is added on top of the base parameters each time the window
                // handle is created.
                CreateParams createParams = base.CreateParams;
                createParams.ClassStyle |= CP_NOCLOSE_BUTTON;
                return createParams;
            }
        }

        /// <summary>
        /// Calibration mode: no inputs are stored, and the output fields start at zero until
        /// runProgress fills them.
        /// </summary>
        public ProgressBarDialog()
        {
            InitializeComponent();
            label1.Text = Resources.progressBarDialog_calibrating_label;
            synchronizationContext = SynchronizationContext.Current;
            progressBarType = CALIBRATION_PROGRESS_BAR;
            calib_RE_mean = 0;
            calib_RE_outliers_count = 0;
        }

        /// <summary>
        /// Watch-task heat map mode: runProgress saves one .jpg per mask in im.HeatMasks into dir.
        /// </summary>
        public ProgressBarDialog(ImageMediaDialog im, string dir, int startIndex)
        {
            InitializeComponent();
            label1.Text = Resources.progressBarDialog_analysing_label;
            imd = im;
            activeDir = dir;
            imageStartIndex = startIndex;
            synchronizationContext = SynchronizationContext.Current;
            progressBarType = WATCHTASK_HEATMAP_PROGRESS_BAR;
        }

        /// <summary>
        /// Click-task heat map mode: runProgress saves one .jpg per mask in ci.HeatMasks into dir.
        /// </summary>
        public ProgressBarDialog(ClickableImageMediaDialog ci, string dir, int startIndex)
        {
            InitializeComponent();
            label1.Text = Resources.progressBarDialog_analysing_label;
            cimd = ci;
            activeDir = dir;
            imageStartIndex = startIndex;
            synchronizationContext = SynchronizationContext.Current;
            progressBarType = CLICKTASK_HEATMAP_PROGRESS_BAR;
        }

        /// <summary>
        /// Calibration-test mode: runProgress marks every mask of tc and saves it as
        /// img_&lt;index&gt;.jpg in dir.
        /// </summary>
        public ProgressBarDialog(TestCalibrationMediaDialog tc, string dir)
        {
            InitializeComponent();
            label1.Text = Resources.progressBarDialog_analysing_label;
            tcmd = tc;
            activeDir = dir;
            synchronizationContext = SynchronizationContext.Current;
            progressBarType = CALIBTEST_HEATMAP_PROGRESS_BAR;
        }

        /// <summary>
        /// Download mode: runProgress fetches test selectedIndex of reader into locPath while
        /// holding the FTP mutex.
        /// </summary>
        public ProgressBarDialog(int selectedIndex, UniversalTestReader reader, string serPath, string locPath)
        {
            InitializeComponent();
            label1.Text = Resources.progressBarDialog_downloading_label;
            universalTestReader = reader;
            serverPath = serPath;
            localPath = locPath;
            selectedTestIndex = selectedIndex;
            synchronizationContext = SynchronizationContext.Current;
            progressBarType = DOWNLOAD_PROGRESS_BAR;
        }

        /// <summary>
        /// Upload mode with serverPath left null; isTestComplete only picks the label and the type
        /// code.
        /// </summary>
        public ProgressBarDialog(int selectedIndex, UniversalTestReader reader, string locPath, bool isTestComplete)
        {
            InitializeComponent();
            universalTestReader = reader;
            localPath = locPath;
            serverPath = null;
            selectedTestIndex = selectedIndex;
            synchronizationContext = SynchronizationContext.Current;
            if (isTestComplete)
            {
                label1.Text = Resources.progressBarDialog_uploading_label;
                progressBarType = UPLOAD_PROGRESS_BAR;
            }
            else
            {
                label1.Text = Resources.progressBarDialog_uploading_log_label;
                progressBarType = UPLOAD_LOGS_PROGRESS_BAR;
            }
        }

        /// <summary>
        /// Browser mode: webTaskLoading true makes runProgress wait until webTask reports its first
        /// page loaded, false makes it wait until the browser is disposed.
        /// </summary>
        public ProgressBarDialog(WebTaskMediaDialog webTask, bool webTaskLoading)
        {
            InitializeComponent();
            isChromiumLoading = webTaskLoading;
            if (isChromiumLoading)
            {
                label1.Text = Resources.chromium_load_text;
            }
            else
            {
                label1.Text = Resources.chromium_closing_text;
            }
            wtmd = webTask;
            synchronizationContext = SynchronizationContext.Current;
            progressBarType = CHROMIUM_PROGRESS_BAR;
        }

        /// <summary>
        /// Free-browsing mode: runProgress splits webTask's recorded .csv files per visited URL
        /// into dir and gets each URL's results file name from reader.
        /// </summary>
        public ProgressBarDialog(UniversalTestReader reader, WebTaskMediaDialog webTask, string output, string dir, string errLog)
        {
            InitializeComponent();
            label1.Text = Resources.progressBarDialog_freebrowsing_upload_label;
            universalTestReader = reader;
            wtmd = webTask;
            errorsLog = errLog;
            outputName = output;
            this.dir = dir;
            synchronizationContext = SynchronizationContext.Current;
            progressBarType = FREEBROWSING_UPLOAD_PROGRESS_BAR;
        }

        /// <summary>
        /// Finishing mode: runProgress stores dirNames as the results paths of test selectedIndex.
        /// </summary>
        public ProgressBarDialog(int selectedIndex, UniversalTestReader reader, string[] dirNames)
        {
            InitializeComponent();
            label1.Text = Resources.progressBarDialog_finishing_test_label;
            universalTestReader = reader;
            selectedTestIndex = selectedIndex;
            localResultsDirNames = dirNames;
            synchronizationContext = SynchronizationContext.Current;
            progressBarType = FINISHING_TEST_PROGRESS_BAR;
        }

        /// <summary>
        /// Starts the job only once the form is visible, so the marquee is on screen while it runs.
        /// The thread is a background thread, so it does not keep the process alive if the
        /// application exits first.
        /// </summary>
        private void ProgressBarDialog_Shown(object sender, EventArgs e)
        {
            // Shared by name with any other code that opens "FTP_MUTEX".
            ftpMutex = createMutex("FTP_MUTEX");
            Thread _bgThread = new Thread(runProgress);
            _bgThread.IsBackground = true;
            // With a reader whose language key is anything other than "default", the worker gets
            // that culture, so resource strings looked up on it, such as message box captions,
            // come out in the test's language. CultureInfo throws for an unknown name, and that
            // would happen here on the UI thread before the worker starts.
            if (universalTestReader != null)
            {
                string testLanguageKey = universalTestReader.GetLanguage();
                if(testLanguageKey.CompareTo("default") != 0)
                {
                    System.Globalization.CultureInfo testCultureInfo = new System.Globalization.CultureInfo(testLanguageKey);
                    _bgThread.CurrentCulture = testCultureInfo;
                    _bgThread.CurrentUICulture = testCultureInfo;
                }
            }
            _bgThread.Start();
        }

        /// <summary>
        /// Returns the largest rectangle with the image's aspect ratio that fits in w by h, centred
        /// along the axis with slack. oh and ow are the scale factors that make the height or the
        /// width fit; the smaller one wins. Example: a 400x200 image in 800x600 gives oh = 3 and ow
        /// = 2, so the width fits and the result is (0, 100, 800, 400), with padY = (600 - 400) /
        /// 2.
        /// </summary>
        private System.Drawing.Rectangle getScaledRectangle(System.Drawing.Image img, int w, int h)
        {
            double oh = (double)h / (double)img.Height;
            double ow = (double)w / (double)img.Width;

            System.Drawing.Rectangle r;

            // Both paddings are computed, but only the one for the chosen branch is used; the int
            // casts truncate, so odd slack leaves the extra pixel at the far edge.
            int padY = (int)((h - (img.Height * ow)) / 2.0);
            int padX = (int)((w - (img.Width * oh)) / 2.0);

            if (ow < oh)
            {
                // Padding y arleady good.
                r = new System.Drawing.Rectangle(0, padY, w, (int)(img.Height * ow));
            }
            else
            {
                // Padding x already good.
                r = new System.Drawing.Rectangle(padX, 0, (int)(img.Width * oh), h);
            }

            return r;
        }

        /// <summary>
        /// Returns a new bitmap of the mask's size: the image drawn fitted into it, then every
        /// non-black mask pixel painted over in the mask colour at alpha 160 of 255, so black means
        /// no heat and the picture shows through there. The caller owns and disposes the result;
        /// mask and img are only read.
        /// </summary>
        private Bitmap createHeatMap(Bitmap mask, System.Drawing.Image img, int index)
        {
            /* 
            * Creates the heat map overlay image by color coding the mask.
            */
            Bitmap ret_img = new Bitmap(mask.Width, mask.Height);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(ret_img);
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(img, getScaledRectangle(img, mask.Width, mask.Height));
            // One GetPixel and one 1x1 fill per pixel, so the cost grows with mask width times
            // height.
            for (int x = 0; x < mask.Width; x++)
            {
                for (int y = 0; y < mask.Height; y++)
                {
                    Color pixel = mask.GetPixel(x, y);
                    if (pixel.R != 0 || pixel.G != 0 || pixel.B != 0) {
                        SolidBrush sb = new SolidBrush(Color.FromArgb(160, pixel));
                        g.FillRectangle(sb, x, y, 1, 1);
                        sb.Dispose();
                    }
                }
            }
            // An index other than -1 adds a 7x7 black square centred on the corrected homography
            // point TesterAlgo returns for that index; hx and hy start at 3, so a pair the call
            // leaves unchanged puts the square in the top-left corner.
            if(index != -1) {
                int hx = 3, hy = 3;
                TesterAlgo.returnCorrectedHomographyPoints(index, ref hx, ref hy);
                g.FillRectangle(Brushes.Black, hx - 3, hy - 3, 7, 7);
            }
            // Only the Graphics object is disposed here; ret_img goes to the caller.
            g.Dispose();
            return ret_img;
        }

        /// <summary>
        /// Returns the number before the first semicolon of the last line that has one, raised to
        /// normalizedStartTimestamp if lower, or 0 when no line has a semicolon. Example: a last
        /// line "850;..." with normalizedStartTimestamp 1000 gives 1000, and "1200;..." gives 1200.
        /// Int32.Parse throws on a first field that is not an integer, and the catch in
        /// splitGazeFilesAndWriteFreeBrowsingStimuli reports it.
        /// </summary>
        private int getLastNormalizedTimestampInFile(int normalizedStartTimestamp, string newFilePath) {
            int ret = 0;
            // The whole file is read because only its last matching line counts.
            StreamReader streamReader = new StreamReader(File.OpenRead(newFilePath));
            string line = streamReader.ReadLine();
            string lastLineWithSemicolon = null;
            while(line != null) {
                if(line.IndexOf(";") >= 0) {
                    lastLineWithSemicolon = line;
                }
                line = streamReader.ReadLine();
            }
            if(lastLineWithSemicolon != null) {
                int semicolonIndex = lastLineWithSemicolon.IndexOf(";");
                ret = Int32.Parse(lastLineWithSemicolon.Substring(0, semicolonIndex));
                if(ret < normalizedStartTimestamp) {
                    ret = normalizedStartTimestamp;
                }
            }
            streamReader.Close();
            return ret;
        }

        /// <summary>
        /// Copies lines from streamReader, starting with the already read line, into newFilePath
        /// until it meets a line stamped above maxTimestamp; that line is returned unwritten so the
        /// next call starts with it, and null comes back once the reader is exhausted or when there
        /// is no reader. Written stamps are rebased as currTimestamp - lastTimestamp +
        /// lastTimestampInFile, where lastTimestamp is the first stamp past the previous boundary,
        /// so each segment starts where its target file ends.
        /// </summary>
        private string writeToNewFiles(bool isVirtualShopping, StreamReader streamReader, string line, string newFilePath, int maxTimestamp, int normalizedStartTimestamp, ref int lastTimestamp) {
            if(streamReader != null) {
                bool isLessThanMaxTimestamp = true;
                int lastTimestampInFile = 0;
                int iter = 1;
                string auxNewFilePath = "";
                // In virtual shopping mode an existing target gets a new companion file: the loop
                // walks a.csv, a_1.csv, a_1_2.csv and so on, reading each name's last timestamp
                // and appending "_" plus the counter before its extension, until a name is free.
                // The segment then goes to both the original target and that free name, rebased on
                // the last existing file in the chain.
                if(isVirtualShopping) {
                    if(File.Exists(newFilePath)) {
                        auxNewFilePath = newFilePath;
                        do {
                            lastTimestampInFile = getLastNormalizedTimestampInFile(normalizedStartTimestamp, auxNewFilePath);
                            int lastIndexOfLastDot = auxNewFilePath.LastIndexOf(".");
                            if(lastIndexOfLastDot > 0) {
                                string extension = auxNewFilePath.Substring(lastIndexOfLastDot);
                                string withoutExtension = auxNewFilePath.Substring(0, lastIndexOfLastDot);
                                auxNewFilePath = withoutExtension + "_" + iter.ToString() + extension;
                                iter++;
                            }
                        } while(File.Exists(auxNewFilePath));
                    }
                } else if(File.Exists(newFilePath)) {
                    // Outside virtual shopping an existing target is simply continued, rebased on
                    // its own last timestamp.
                    lastTimestampInFile = getLastNormalizedTimestampInFile(normalizedStartTimestamp, newFilePath);
                }
                // Example: lastTimestamp 0, lastTimestampInFile 0, maxTimestamp 5000: "4200;a" is
                // written unchanged, then "5300;b" stops the loop, sets lastTimestamp to 5300 and
                // is returned. The next call writes it as "0;b" into an empty target, or as
                // "1200;b" into a target ending at 1200.
                while(line != null && isLessThanMaxTimestamp) {
                    // A line with no semicolon gives -1 here and Substring throws, which ends the
                    // whole split.
                    int semicolonIndex = line.IndexOf(";");
                    /* Assume first column of every file is the timestamp */
                    int currTimestamp = Int32.Parse(line.Substring(0, semicolonIndex));
                    // The boundary is inclusive: a line stamped exactly maxTimestamp stays in the
                    // current segment.
                    if(currTimestamp <= maxTimestamp) {
                        line = (currTimestamp - lastTimestamp + lastTimestampInFile).ToString() + line.Substring(semicolonIndex);
                        File.AppendAllText(newFilePath, line + Environment.NewLine);
                        if (auxNewFilePath != "") {
                            File.AppendAllText(auxNewFilePath, line + Environment.NewLine);
                        }
                        line = streamReader.ReadLine();
                    } else {
                        isLessThanMaxTimestamp = false;
                        lastTimestamp = currTimestamp;
                    }
                }
                return line;
            }
            return null;
        }

        /* This methods receives all the timestamps+URLs of the web task in .free_browsing file, normalized start timestamps,
         * the results output directory and the respective .csv results file paths;
        */
        public void splitGazeFilesAndWriteFreeBrowsingStimuli(List<int> timestamps, List<string> urls, List<int> normalizedStartTimestamps, string resultsDir, string gazeFilePath, string correctedGazeFilePath, string emotionsFilePath, string clicksFilePath, string faceLandmarksFilePath, string taskName, bool isVirtualShopping) {
            /* Appends the "_old" suffix to every .csv results file path; */
            string oldGazeFilePath = resultsDir + "\\" + Path.GetFileNameWithoutExtension(gazeFilePath) + "_old.csv";
            string oldCorrectedGazeFilePath = resultsDir + "\\" + Path.GetFileNameWithoutExtension(correctedGazeFilePath) + "_old.csv";
            string oldEmotionsFilePath = resultsDir + "\\" + Path.GetFileNameWithoutExtension(emotionsFilePath) + "_old.csv";
            string oldClicksFilePath = resultsDir + "\\" + Path.GetFileNameWithoutExtension(clicksFilePath) + "_old.csv";
            string oldFaceLandmarksFilePath = resultsDir + "\\" + Path.GetFileNameWithoutExtension(faceLandmarksFilePath) + "_old.csv";

            StreamReader gazeStreamReader = null, correctedGazeStreamReader = null, emotionsStreamReader = null, clicksStreamReader = null, faceLandmarksStreamReader = null;

            // Each of the five result files that exists is moved to <name>_old.csv in resultsDir
            // and read back segment by segment: lines up to timestamps[0] return to the original
            // path, lines after timestamps[i - 1] up to timestamps[i] go to the files of the
            // stimulus for urls[i - 1], and all lines after the last timestamp go to the stimulus
            // for the last URL. A file that does not exist keeps a null reader, and
            // writeToNewFiles then writes nothing for it. urls and normalizedStartTimestamps need
            // at least timestamps.Count entries.
            try {
                /*
                 * The string at the beginning of the while cycle is always the first to be written on the new file
                */
                string gazeLine = null, correctedGazeLine = null, emotionLine = null, clickLine = null, faceLandmarksLine = null;

                // Per file, the first timestamp of the segment being written; writeToNewFiles
                // moves it forward each time it stops at a boundary.
                int gazeLastTimestamp = 0, correctedGazeLastTimestamp = 0, emotionLastTimestamp = 0, clickLastTimestamp = 0, faceLandmarksLastTimestamp = 0;

                // With no timestamps nothing is moved or written and the files stay as recorded.
                if(timestamps.Count > 0) {
                    /* Prepare file changing for first url */
                    if(File.Exists(gazeFilePath)) {
                        // A leftover _old file is deleted first because File.Move throws when the
                        // destination exists; the move then frees the original name to receive the
                        // first segment.
                        if(File.Exists(oldGazeFilePath)) {
                            File.Delete(oldGazeFilePath);
                        }
                        File.Move(gazeFilePath, oldGazeFilePath);
                        gazeStreamReader = new StreamReader(oldGazeFilePath);
                        gazeLine = gazeStreamReader.ReadLine();
                        gazeLine = writeToNewFiles(isVirtualShopping, gazeStreamReader, gazeLine, gazeFilePath, timestamps[0], normalizedStartTimestamps[0], ref gazeLastTimestamp);
                    }
                    if(File.Exists(correctedGazeFilePath)) {
                        if(File.Exists(oldCorrectedGazeFilePath)) {
                            File.Delete(oldCorrectedGazeFilePath);
                        }
                        File.Move(correctedGazeFilePath, oldCorrectedGazeFilePath);
                        correctedGazeStreamReader = new StreamReader(oldCorrectedGazeFilePath);
                        correctedGazeLine = correctedGazeStreamReader.ReadLine();
                        correctedGazeLine = writeToNewFiles(isVirtualShopping, correctedGazeStreamReader, correctedGazeLine, correctedGazeFilePath, timestamps[0], normalizedStartTimestamps[0], ref correctedGazeLastTimestamp);
                    }
                    if(File.Exists(emotionsFilePath)) {
                        if(File.Exists(oldEmotionsFilePath)) {
                            File.Delete(oldEmotionsFilePath);
                        }
                        File.Move(emotionsFilePath, oldEmotionsFilePath);
                        emotionsStreamReader = new StreamReader(oldEmotionsFilePath);
                        emotionLine = emotionsStreamReader.ReadLine();
                        emotionLine = writeToNewFiles(isVirtualShopping, emotionsStreamReader, emotionLine, emotionsFilePath, timestamps[0], normalizedStartTimestamps[0], ref emotionLastTimestamp);
                    }
                    if(File.Exists(clicksFilePath)) {
                        if(File.Exists(oldClicksFilePath)) {
                            File.Delete(oldClicksFilePath);
                        }
                        File.Move(clicksFilePath, oldClicksFilePath);
                        clicksStreamReader = new StreamReader(oldClicksFilePath);
                        clickLine = clicksStreamReader.ReadLine();
                        clickLine = writeToNewFiles(isVirtualShopping, clicksStreamReader, clickLine, clicksFilePath, timestamps[0], normalizedStartTimestamps[0], ref clickLastTimestamp);
                    }
                    if(File.Exists(faceLandmarksFilePath)) {
                        if(File.Exists(oldFaceLandmarksFilePath)) {
                            File.Delete(oldFaceLandmarksFilePath);
                        }
                        File.Move(faceLandmarksFilePath, oldFaceLandmarksFilePath);
                        faceLandmarksStreamReader = new StreamReader(oldFaceLandmarksFilePath);
                        faceLandmarksLine = faceLandmarksStreamReader.ReadLine();
                        faceLandmarksLine = writeToNewFiles(isVirtualShopping, faceLandmarksStreamReader, faceLandmarksLine, faceLandmarksFilePath, timestamps[0], normalizedStartTimestamps[0], ref faceLandmarksLastTimestamp);
                    }
                    string gazeNewFilePath = "", correctedGazeNewFilePath = "", emotionNewFilePath = "", clickNewFilePath = "", faceLandmarksNewFilePath = "";
                    /* For every task URL starting from second */
                    string stimuliResultsFileName = "";
                    for(int i = 1; i < (timestamps.Count); i++) {
                        // The reader returns the results file name for the stimulus of urls[i - 1]
                        // at position i. An empty name skips writing, so the held lines stay in
                        // the readers and that segment's data lands in the next stimulus that gets
                        // a name.
                        stimuliResultsFileName = universalTestReader.InsertOrSpliceFreeBrowsingStimuli(0, urls[i - 1], i, taskName);
                        if(stimuliResultsFileName != "") {
                            gazeNewFilePath = resultsDir + "\\" + stimuliResultsFileName + ".csv";
                            correctedGazeNewFilePath = resultsDir + "\\" + stimuliResultsFileName + "_corrected.csv";
                            emotionNewFilePath = resultsDir + "\\" + stimuliResultsFileName + "_emotions.csv";
                            clickNewFilePath = resultsDir + "\\" + stimuliResultsFileName + "_click.csv";
                            faceLandmarksNewFilePath = resultsDir + "\\" + stimuliResultsFileName + "_faceLandmarks.csv";
                            gazeLine = writeToNewFiles(isVirtualShopping, gazeStreamReader, gazeLine, gazeNewFilePath, timestamps[i], normalizedStartTimestamps[i], ref gazeLastTimestamp);
                            correctedGazeLine = writeToNewFiles(isVirtualShopping, correctedGazeStreamReader, correctedGazeLine, correctedGazeNewFilePath, timestamps[i], normalizedStartTimestamps[i], ref correctedGazeLastTimestamp);
                            emotionLine = writeToNewFiles(isVirtualShopping, emotionsStreamReader, emotionLine, emotionNewFilePath, timestamps[i], normalizedStartTimestamps[i], ref emotionLastTimestamp);
                            clickLine = writeToNewFiles(isVirtualShopping, clicksStreamReader, clickLine, clickNewFilePath, timestamps[i], normalizedStartTimestamps[i], ref clickLastTimestamp);
                            faceLandmarksLine = writeToNewFiles(isVirtualShopping, faceLandmarksStreamReader, faceLandmarksLine, faceLandmarksNewFilePath, timestamps[i], normalizedStartTimestamps[i], ref faceLandmarksLastTimestamp);
                        }
                    }

                    /* For latest web task URL, create the lastest new files */
                    stimuliResultsFileName = universalTestReader.InsertOrSpliceFreeBrowsingStimuli(0, urls[timestamps.Count - 1], timestamps.Count, taskName);
                    if(stimuliResultsFileName != "") {
                        gazeNewFilePath = resultsDir + "\\" + stimuliResultsFileName + ".csv";
                        correctedGazeNewFilePath = resultsDir + "\\" + stimuliResultsFileName + "_corrected.csv";
                        emotionNewFilePath = resultsDir + "\\" + stimuliResultsFileName + "_emotions.csv";
                        clickNewFilePath = resultsDir + "\\" + stimuliResultsFileName + "_click.csv";
                        faceLandmarksNewFilePath = resultsDir + "\\" + stimuliResultsFileName + "_faceLandmarks.csv";
                        // Int32.MaxValue as the bound copies every remaining line, and the
                        // returned lines are no longer needed.
                        writeToNewFiles(isVirtualShopping, gazeStreamReader, gazeLine, gazeNewFilePath, Int32.MaxValue, normalizedStartTimestamps[timestamps.Count - 1], ref gazeLastTimestamp);
                        writeToNewFiles(isVirtualShopping, correctedGazeStreamReader, correctedGazeLine, correctedGazeNewFilePath, Int32.MaxValue, normalizedStartTimestamps[timestamps.Count - 1], ref correctedGazeLastTimestamp);
                        writeToNewFiles(isVirtualShopping, emotionsStreamReader, emotionLine, emotionNewFilePath, Int32.MaxValue, normalizedStartTimestamps[timestamps.Count - 1], ref emotionLastTimestamp);
                        writeToNewFiles(isVirtualShopping, clicksStreamReader, clickLine, clickNewFilePath, Int32.MaxValue, normalizedStartTimestamps[timestamps.Count - 1], ref clickLastTimestamp);
                        writeToNewFiles(isVirtualShopping, faceLandmarksStreamReader, faceLandmarksLine, faceLandmarksNewFilePath, Int32.MaxValue, normalizedStartTimestamps[timestamps.Count - 1], ref faceLandmarksLastTimestamp);
                    }
                }
            } catch(Exception temp_exception) {
                // The failure is shown and appended to errorsLog but not rethrown, so runProgress
                // still ends this dialog with OK; files already moved to _old stay there.
                MessageBox.Show(this, temp_exception.Message, Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                File.AppendAllText(errorsLog, Form1.getUnixTimestamp().ToString() + " " + temp_exception.Message + Environment.NewLine + temp_exception.StackTrace + Environment.NewLine);
            } finally {
                // The readers are closed whether or not the split finished, which releases the
                // _old files.
                if(gazeStreamReader != null) {
                    gazeStreamReader.Close();
                }
                if(correctedGazeStreamReader != null) {
                    correctedGazeStreamReader.Close();
                }
                if(emotionsStreamReader != null) {
                    emotionsStreamReader.Close();
                }
                if(clicksStreamReader != null) {
                    clicksStreamReader.Close();
                }
                if(faceLandmarksStreamReader != null) {
                    faceLandmarksStreamReader.Close();
                }
            }
        }

        /// <summary>
        /// Worker-thread body: runs the branch for progressBarType, then sets DialogResult and
        /// closes the form on the UI thread through synchronizationContext. A TesterAlgoException
        /// ends with a warning and Abort, any other exception with an error and Abort; both are
        /// logged to the errors log file with a Unix timestamp and the stack trace.
        /// </summary>
        private void runProgress()
        {
            try {
                if (progressBarType == DOWNLOAD_PROGRESS_BAR)
                {
                    // Serializes the download with any other holder of the named "FTP_MUTEX", which
                    // is released whether the download ends or throws. The log lines on either side
                    // show whether the call returned.
                    ftpMutex.WaitOne();
                    try
                    {
                        File.AppendAllText(Settings.Default.errorsLogFileName, "DIALOG STARTED" + Environment.NewLine);
                        universalTestReader.downloadTestFile(selectedTestIndex, localPath);
                        File.AppendAllText(Settings.Default.errorsLogFileName, "DIALOG FINISHED" + Environment.NewLine);
                    }
                    finally
                    {
                        ftpMutex.ReleaseMutex();
                    }
                }
                else if (progressBarType == CALIBRATION_PROGRESS_BAR)
                {
                    Thread.Sleep(1000);
                    // debug_mode becomes the integer flag that doCalibrate takes for error
                    // logging.
                    int logErrors = Settings.Default.debug_mode ? 1 : 0;
                    double mean = 0;
                    int outliers = 0;
                    // The outlier count and mean are copied out before the result check, and a
                    // non-zero result code becomes a TesterAlgoException, handled by the warning
                    // path below.
                    int algoResult = TesterAlgo.doCalibrate(1, logErrors, ref outliers, ref mean);
                    calib_RE_mean = mean;
                    calib_RE_outliers_count = outliers;
                    if (algoResult != 0)
                    {
                        throw new TesterAlgoException(algoResult);
                    }
                }
                else if (progressBarType == WATCHTASK_HEATMAP_PROGRESS_BAR)
                {
                    // HeatMasks, Images and ImageNames are read as parallel lists by index, and
                    // each output overwrites <name>.jpg in activeDir. createHeatMaps takes
                    // precedence over createOnlyHeatMaps, which saves the raw mask; with neither
                    // set nothing is saved.
                    for (int i = 0; i < imd.HeatMasks.Count; i++)
                    {
                        if (Settings.Default.createHeatMaps)
                        {
                            using (Bitmap heatMap = createHeatMap(imd.HeatMasks[i], imd.Images[i], -1))
                                heatMap.Save(activeDir + "\\" + imd.ImageNames[i] + ".jpg", ImageFormat.Jpeg);
                        }
                        else if (Settings.Default.createOnlyHeatMaps)
                        {
                            imd.HeatMasks[i].Save(activeDir + "\\" + imd.ImageNames[i] + ".jpg", ImageFormat.Jpeg);
                        }
                    }
                }
                else if (progressBarType == CLICKTASK_HEATMAP_PROGRESS_BAR)
                {
                    // Same steps as the watch-task branch, over the clickable-image dialog's
                    // lists.
                    for (int i = 0; i < cimd.HeatMasks.Count; i++)
                    {
                        if (Settings.Default.createHeatMaps)
                        {
                            using (Bitmap heatMap = createHeatMap(cimd.HeatMasks[i], cimd.Images[i], -1))
                                heatMap.Save(activeDir + "\\" + cimd.ImageNames[i] + ".jpg", ImageFormat.Jpeg);
                        }
                        else if (Settings.Default.createOnlyHeatMaps)
                        {
                            cimd.HeatMasks[i].Save(activeDir + "\\" + cimd.ImageNames[i] + ".jpg", ImageFormat.Jpeg);
                        }
                    }
                }
                else if (progressBarType == CALIBTEST_HEATMAP_PROGRESS_BAR)
                {
                    // hx and hy carry over between iterations, so a point the call leaves
                    // unchanged reuses the previous mask's point.
                    int hx = 3, hy = 3;
                    /* Writes center marker on heat map */
                    for (int i = 0; i < tcmd.HeatMasks.Count; i++)
                    {
                        TesterAlgo.returnCorrectedHomographyPoints(i, ref hx, ref hy);
                        // The gray marker is drawn into the dialog's own mask bitmap, so that mask
                        // stays marked after saving.
                        System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(tcmd.HeatMasks[i]);
                        g.FillRectangle(Brushes.Gray, hx - 3, hy - 3, 7, 7);
                        tcmd.HeatMasks[i].Save(activeDir + "\\img_" + i.ToString() + ".jpg", ImageFormat.Jpeg);
                        g.Dispose();
                    }
                }
                else if (progressBarType == CHROMIUM_PROGRESS_BAR)
                {
                    // Polls every 10 ms; the dialog stays open for as long as the awaited browser
                    // state is not reached.
                    if (isChromiumLoading)
                    {
                        while (!wtmd.firstPageLoaded())
                        {
                            Thread.Sleep(10);
                        }
                    }
                    else
                    {
                        while (!wtmd.isBrowserDisposed())
                        {
                            Thread.Sleep(10);
                        }
                    }
                }
                else if (progressBarType == FREEBROWSING_UPLOAD_PROGRESS_BAR)
                {
                    // Passes the web task's URL timestamps, URLs and recorded file paths, with
                    // outputName as the task name.
                    splitGazeFilesAndWriteFreeBrowsingStimuli(
                        wtmd.UrlTimestamps,
                        wtmd.Urls,
                        wtmd.UrlNormalizedStartTimestamps,
                        dir,
                        wtmd.CsvFilePath,
                        wtmd.CsvCorrectedFilePath,
                        wtmd.CsvEmotionFilePath,
                        wtmd.CsvClickFilePath,
                        wtmd.CsvFaceLandmarksFilePath,
                        outputName,
                        wtmd.isVirtualShopping
                    );
                }
                else if (progressBarType == FINISHING_TEST_PROGRESS_BAR) {
                    universalTestReader.SetAllStimuliResultsPaths(selectedTestIndex, localResultsDirNames);
                }

                /* Give some time for async upload to start */
                Thread.Sleep(10);
                // Reached only when the branch finished without throwing.
                File.AppendAllText(Settings.Default.errorsLogFileName, "DIALOG OK INSIDE " + Environment.NewLine);
                DialogResult = DialogResult.OK;
                // Send blocks until Close has run on the UI thread, so the worker finishes only
                // after the form has been closed.
                synchronizationContext.Send(new SendOrPostCallback(delegate (object state) {
                    Close();
                }), null);
            } catch(TesterAlgoException temp_exception) {
                // A throwaway TopMost form owns the message box so it shows above other windows
                // from this worker thread; it is disposed right after.
                Form topTmpForm = new Form() { TopMost = true };
                MessageBox.Show(topTmpForm, temp_exception.Message, Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                topTmpForm.Dispose();
                File.AppendAllText(Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + temp_exception.Message + " " + temp_exception.StackTrace + Environment.NewLine);
                File.AppendAllText(Settings.Default.errorsLogFileName, "DIALOG ERR " + temp_exception.Message + Environment.NewLine);
                // Abort tells the caller the job failed; in the calibration case the public fields
                // still hold what doCalibrate reported.
                DialogResult = DialogResult.Abort;
                synchronizationContext.Send(new SendOrPostCallback(delegate (object state) {
                    Close();
                }), null);
            }
            catch (Exception temp_exception)
            {
                // Any other exception takes the same steps with an error icon and caption.
                Form topTmpForm = new Form() { TopMost = true };
                MessageBox.Show(topTmpForm, temp_exception.Message, Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                topTmpForm.Dispose();
                File.AppendAllText(Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + temp_exception.Message + " " + temp_exception.StackTrace + Environment.NewLine);
                File.AppendAllText(Settings.Default.errorsLogFileName, "DIALOG ERR " + temp_exception.Message + Environment.NewLine);
                DialogResult = DialogResult.Abort;
                synchronizationContext.Send(new SendOrPostCallback(delegate (object state) {
                    Close();
                }), null);
            }
        }
    }
}
