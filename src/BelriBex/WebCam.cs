/*
 * Wraps one camera, either a dummy with no device or a real one driven through the native
 * OpenCVCamera calls. The real constructor picks a device, asking the user through
 * CameraSelectWindow when none is given or found, and opens it at the configured size; failures
 * become WebCamReaderException. Callers then alternate nextImage, which stores the latest frame
 * pointer, with getWebCamShot or CurrentImagePtr to read it, and zoom is passed into every frame
 * query. Shared state is guarded by locking the WebCam instance, which also keeps frame queries
 * and closing the stream apart.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using BelriBex.Properties;

namespace BelriBex
{
    public class WebCam
    {
        #region constants

        #endregion
        #region private fields
        /// <summary>
        /// True for the parameterless constructor. Every device call below is then skipped, and
        /// frames stay empty or blank.
        /// </summary>
        private Boolean isDummyWebCam;

        private Int32 webCamId;
        private IntPtr currentImagePtr;
        private Boolean webCamStarted;
        private Boolean recStarted;
        private Boolean camCheckStarted;
        
        //Сопоставляет, была ли инициализация камеры выполнена успешно
        private Boolean camOk;        
        #endregion

        #region properties
        public IntPtr CurrentImagePtr
        {
            get
            {
                lock (this)
                {
                    return currentImagePtr;
                }
            }
        }
        
        public Boolean WebCamStarted
        {
            get
            {
                lock (this)
                {
                    return webCamStarted;
                }
            }
        }

        public Boolean RecStarted
        {
            get
            {
                lock (this)
                {
                    return recStarted;
                }
            }
        }

        public Boolean CamCheckStarted
        {
            get
            {
                lock (this)
                {
                    return camCheckStarted;
                }
            }
        }

        public Boolean CamOk
        {
            get
            {
                lock (this)
                {
                    return this.camOk;
                }
            }
        }

        public Int32 TestedRecFps
        {
            get;
            set;
        }
        #endregion

        #region constructors
        public WebCam()
        {
            // Dummy camera: no device is opened and camOk is true, so nextImage does nothing and
            // getWebCamShot returns blank bitmaps.
            isDummyWebCam = true;
            this.camOk = true;
        }

        /// <summary>
        /// Constructor for Real WebCamera
        /// </summary>
        public WebCam(int camId)
        {
            this.isDummyWebCam = false;
            this.currentImagePtr = IntPtr.Zero;
            this.recStarted = false;
            zoom = 0;

            // Filled by the native search with camera names separated by '|'. Empty entries are
            // dropped when it is split.
            StringBuilder webCamList = new StringBuilder(1000);

            // A non-negative id is used as given; a negative one asks the native search for a
            // usable camera.
            if (camId >= 0)
            {
                this.webCamId = camId;
            }
            else
            {
                this.webCamId = OpenCVCamera.FindVideoInputandList(webCamList);
            }

            // The search found none usable, so the user picks from the listed names. An empty list
            // or a canceled dialog throws a no-webcam error.
            if (this.webCamId < 0)
            {                
                String[] webCams = webCamList.ToString().Split(new Char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (webCams.Length > 0)
                {
                    CameraSelectWindow camSelWin = new CameraSelectWindow(webCams);
                    Boolean? dialogResult = camSelWin.ShowDialog();
                    if (dialogResult.HasValue && dialogResult.Value == true)
                    {
                        this.webCamId = camSelWin.SelectedWebcamId;
                    }
                    else
                    {
                        throw new WebCamReaderException(Properties.Resources.noWebcamError, WebCamReaderException.ERROR_MESSAGE);
                    }
                }
                else
                    throw new WebCamReaderException(Properties.Resources.noWebcamError, WebCamReaderException.ERROR_MESSAGE);
            }

            int retVal = OpenCVCamera.createCaptureDevice(webCamId, Settings.Default.rec_image_width, Settings.Default.rec_image_height);
            // Result 0 means the device opened. Result 1 releases the capture and throws the
            // resolution warning, and any other value throws the disconnected error.
            if (retVal == 0)
            {
                // Starts at the configured minimum rate.
                TestedRecFps = Settings.Default.min_rec_video_fps; //initialized to the minimal value
                lock (this)
                {
                    this.webCamStarted = true;
                    this.camCheckStarted = false;
                    this.camOk = true;
                }
            }
            else
            {
                if (retVal == 1)
                {
                    OpenCVCamera.disposeCapture();
                    this.webCamStarted = false;
                    throw new WebCamReaderException(Properties.Resources.webcamReader_resolutionWarning, WebCamReaderException.WARNING_MESSAGE);                                            
                }
                else
                    throw new WebCamReaderException(Properties.Resources.cameraDisconnectedError, WebCamReaderException.ERROR_MESSAGE);
            }
            
        }
        #endregion

        /// <summary>
        /// Zoom level passed to each frame query, kept between 0 and 4 by zoomIn and zoomOut.
        /// </summary>
        private int zoom;
        #region public functions
        public void zoomIn()
        {
            if (zoom < 4) zoom++;
        }

        public void zoomOut()
        {
            if (zoom > 0) zoom--;
        }

        public void testRecordSpeed(out int recVideoFps)
        {
            System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();

            for (int i = 0; i < 15; i++)
            {
                this.nextImage();
            }

            // Integer milliseconds, at least 1 (a dummy camera takes no time), for example 15 frames
            // in 500 ms gives 30.
            recVideoFps = (15000 / Math.Max(1, (int)elapsed.ElapsedMilliseconds));
            // A rate under the configured minimum marks the camera as not OK, so every later
            // nextImage on a real camera throws the disconnected error.
            if (recVideoFps < Settings.Default.min_rec_video_fps)
            {
                this.camOk = false;
                throw new WebCamReaderException(Properties.Resources.webcamReader_fpsWarning, WebCamReaderException.WARNING_MESSAGE);
            }
        }

        public void nextImage()
        {
            if (!isDummyWebCam)
            {
                if (this.CamOk)
                {
                    int retVal = 0;
                    lock (this)
                    {
                        IntPtr img = OpenCVCamera.queryFrame(ref retVal, this.zoom);
                        // A failed query leaves a zero pointer rather than the previous frame. The
                        // lock keeps CurrentImagePtr and getWebCamShot from reading mid-update.
                        this.currentImagePtr = retVal == 0 ? img : IntPtr.Zero;
                    }
                }
                else
                {
                    throw new WebCamReaderException(Properties.Resources.cameraDisconnectedError, WebCamReaderException.ERROR_MESSAGE);
                }                
            }
        }

        public Bitmap getWebCamShot()
        {
            if (isDummyWebCam)
            {
                return new Bitmap(Settings.Default.rec_image_width, Settings.Default.rec_image_height);
            }
            Bitmap webCamShot;

            Int32 imageWidth = Settings.Default.rec_image_width;
            Int32 imageHeight = Settings.Default.rec_image_height;

            lock (this)
            {
                // Builds the bitmap over the current frame pointer using the configured width and
                // height at three bytes per pixel; a 640-wide frame has rows of 1920 bytes.
                webCamShot = new Bitmap(imageWidth, imageHeight, imageWidth * 3, System.Drawing.Imaging.PixelFormat.Format24bppRgb, this.currentImagePtr);
            }

            return webCamShot;
        }

        private String getFilePath(String filePath)
        {
            String newFilePath = filePath;
            FileInfo fileInf = new FileInfo(filePath);
            // Inserts a counter before the last dot until a free name is found: with "rec.avi" and
            // "rec1.avi" present it returns "rec2.avi". Each try starts from the given path, so
            // counters do not pile up. A path without a dot gives -1 here, and Insert then throws
            // once the file exists.
            Int32 pointPos = filePath.LastIndexOf(".");
            Int32 i = 1;
            while (fileInf.Exists)
            {
                newFilePath = filePath.Insert(pointPos, i.ToString());
                fileInf = new FileInfo(newFilePath);
                i++;
            }

            return newFilePath;
        }

        public void stopRec()
        {
            if (!isDummyWebCam)
            {
                OpenCVCamera.StopVideoRecording();
            }
        }

        public void camCheckForever()
        {
            // Blocks the caller, polling every 10 ms, until stopCamCheck is called from another
            // thread. A dummy camera returns at once.
            if (!isDummyWebCam)
            {
                lock (this)
                {
                    this.camCheckStarted = true;
                }
                while (this.CamCheckStarted)
                {
                    Thread.Sleep(10);
                }
            }
        }

        public void stopCamCheck()
        {
            lock (this)
            {
                this.camCheckStarted = false;
            }
        }

        public void closeWebCamStream()
        {
            if (!isDummyWebCam)
            {
                // Holding the lock means disposal cannot overlap a frame query in nextImage, which
                // takes the same lock.
                lock (this)
                {
                    OpenCVCamera.disposeCapture();
                    this.webCamStarted = false;
                }
            }
        }
        #endregion
    }
}
