/*
 * Wraps a native capture device, reached through OpenCVCamera, that serves webcam frames and
 * records them to a file. The constructor picks a camera: the given id, one found by search, or
 * one the user chooses in a dialog. It then opens the camera at the configured size. nextImage
 * stores the latest frame pointer, getWebCamShot copies that frame into a managed bitmap, and
 * record loops nextImage and writeToAvi until another caller runs stopRec. Flags and the frame
 * pointer are shared under lock(this), and the parameterless constructor makes a dummy reader
 * whose methods mostly return at once.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Text;

using PromoTester.Properties;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;
using Accord.Video.FFMPEG;
using System.Runtime.InteropServices;

namespace PromoTester
{
  public class WebCamReader
  {
    private bool isDummyWebCam;
    private int webCamId;
    /// <summary>
    /// Holds the frame from the last queryFrame call, or IntPtr.Zero when that query returned a
    /// nonzero code.
    /// </summary>
    private IntPtr currentImagePtr;
    private bool webCamStarted;
    private bool recStarted;
    private bool camCheckStarted;
    private bool camOk;
    /// <summary>
    /// Kept between 0 and 4 by zoomIn and zoomOut and passed to every queryFrame call.
    /// </summary>
    private int zoom;
    /// <summary>
    /// Encodes the whole bitmap in BMP format; a null bitmap gives an empty array rather than an
    /// exception.
    /// </summary>
    public static byte[] BitmapToBytes(Bitmap bmp)
    {
      if (bmp != null)
      {
        MemoryStream memStrm = new MemoryStream();
        bmp.Save(memStrm, ImageFormat.Bmp);
        return memStrm.ToArray();
      }
      return new byte[0];
    }

    public static IntPtr ByteArrayToIntPtr(byte[] bytes)
    {
      // Copies everything after the first 54 bytes, so a 100-byte array gives a 46-byte block;
      // memory from AllocHGlobal must later be freed with Marshal.FreeHGlobal.
      IntPtr ptr = Marshal.AllocHGlobal(bytes.Length - 54);
      Marshal.Copy(bytes, 54, ptr, bytes.Length - 54);
      return ptr;
    }

    public static unsafe byte[] IntPtrToByteArray(IntPtr buffer, int length)
    {
      try
      {
        MemoryStream ms = new MemoryStream(length);
        // Reads exactly length bytes from the raw buffer into a new managed array; any failure,
        // such as a bad pointer, yields null instead of throwing.
        UnmanagedMemoryStream umem = new UnmanagedMemoryStream((byte*)buffer.ToPointer(), length);
        umem.CopyTo(ms);
        umem.Close();
        byte[] bitmapData = ms.ToArray();
        ms.Close();
        return bitmapData;
      }
      catch (Exception e)
      {
        return null;
      }

    }

    public static Bitmap getBitmapFromIntptr(IntPtr imgPtr)
    {
      // create a Bitmap
      int width = Settings.Default.rec_image_width;
      int height = Settings.Default.rec_image_height;
      // The stride is width * 3 with no row padding, and the pixel memory at imgPtr must stay
      // valid as long as the bitmap is used.
      return new Bitmap(width, height, width * 3, PixelFormat.Format24bppRgb, imgPtr);
    }

    public IntPtr CurrentImagePtr
    {
      get
      {
        // Every getter takes the same lock as the writers, so a value set on the recording thread
        // is seen consistently by other threads.
        lock (this)
        {
          return this.currentImagePtr;
        }
      }
    }

    public bool WebCamStarted
    {
      get
      {
        lock (this)
        {
          return this.webCamStarted;
        }
      }
    }

    public bool RecStarted
    {
      get
      {
        lock (this)
        {
          return this.recStarted;
        }
      }
    }

    public bool CamCheckStarted
    {
      get
      {
        lock (this)
        {
          return this.camCheckStarted;
        }
      }
    }

    public bool CamOk
    {
      get
      {
        lock (this)
        {
          return this.camOk;
        }
      }
    }
    public int TestedRecFps { get; set; }

    public void zoomIn()
    {
      if (this.zoom < 4)
        ++this.zoom;
    }

    public void zoomOut()
    {
      if (this.zoom <= 0)
        return;
      --this.zoom;
    }

    public WebCamReader()
    {
      this.isDummyWebCam = true;
      // No device is opened; camOk is true so the dummy reader counts as working.
      this.camOk = true;
    }

    public WebCamReader(int camId)
    {
      this.isDummyWebCam = false;
      this.currentImagePtr = IntPtr.Zero;
      this.recStarted = false;
      this.zoom = 0;
      StringBuilder camNames = new StringBuilder(1000);
      // A negative id asks OpenCVCamera to search, filling camNames with '|'-separated device
      // names; a negative result then leads to the selection dialog.
      if (camId >= 0)
      {
        this.webCamId = camId;
      }
      else
      {
        this.webCamId = OpenCVCamera.FindVideoInputandList(camNames);
      }
      if (this.webCamId < 0)
      {
        // For example "A|B|" yields two choices; an empty list, or a cancelled dialog, throws an
        // error of message type 1.
        string[] resultCamNames = camNames.ToString().Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        if (resultCamNames.Length > 0)
        {
          WebCamSelectDialog camSelect = new WebCamSelectDialog(resultCamNames);
          if (camSelect.ShowDialog() == DialogResult.OK)
          {
            this.webCamId = camSelect.SelectedWebcamId;
          }
          else
          {
            throw new WebCamReaderException(Resources.noWebcamError, 1);
          }
        }
        else
        {
          throw new WebCamReaderException(Resources.noWebcamError, 1);
        }
      }
      int rc = OpenCVCamera.createCaptureDevice(this.webCamId, Settings.Default.rec_image_width, Settings.Default.rec_image_height);
      // A code of 0 means the device opened. Code 1 releases the device and throws a type 0
      // warning, and any other code throws a type 1 error.
      if (rc == 0)
      {
        lock (this)
        {
          this.webCamStarted = true;
          this.camCheckStarted = false;
          camOk = true;

          // The minimum acceptable rate is the starting value until a speed test measures a real
          // one.
          TestedRecFps = Settings.Default.min_rec_video_fps;
        }
      }
      else if (rc == 1)
      {
        OpenCVCamera.disposeCapture();
        this.webCamStarted = false;
        throw new WebCamReaderException(Resources.webcamReader_resolutionWarning, 0);
      }
      else
        throw new WebCamReaderException(Resources.cameraDisconnectedError, 1);
    }

    public void testRecordSpeed(out int recVideoFps)
    {
      System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
      for (int iter = 0; iter < 15; iter++)
      {
        this.nextImage();
      }
      // Integer division on 15 frames, e.g. 750 ms gives 20 fps. The span is at least 1 ms (a
      // dummy camera takes no time).
      recVideoFps = 15000 / Math.Max(1, (int)elapsed.ElapsedMilliseconds);
      // A rate below the minimum clears camOk, so every later nextImage call throws the
      // disconnected error.
      if (recVideoFps < Settings.Default.min_rec_video_fps)
      {
        this.camOk = false;
        throw new WebCamReaderException(Resources.webcamReader_fpsWarning, 0);
      }
    }

    public void nextImage()
    {
      if (this.isDummyWebCam)
        return;
      if (this.CamOk)
      {

        int rc = 0;
        lock (this)
        {
          IntPtr newImage = OpenCVCamera.queryFrame(ref rc, this.zoom);
          // A failed query leaves the pointer at zero rather than keeping the previous frame.
          this.currentImagePtr = (rc == 0) ? newImage : IntPtr.Zero;
        }
      }
      else
      {
        throw new WebCamReaderException(Resources.cameraDisconnectedError, 1);
      }
    }

    public void writeToAvi()
    {
      if (this.isDummyWebCam)
        return;
      int width = Settings.Default.rec_image_width;
      int heigh = Settings.Default.rec_image_height;
      lock (this)
      {
        // Frames are written only while recording; a nonzero write code becomes a plain Exception,
        // which record's general handler reports.
        if (this.recStarted && OpenCVCamera.writeFrame() != 0)
        {
          throw new Exception(Resources.recordingError);
        }
      }
    }

    public Bitmap getWebCamShot()
    {
      if (this.isDummyWebCam)
      {
        int width = Settings.Default.rec_image_width;
        int heigh = Settings.Default.rec_image_height;
        // The dummy reader returns a blank bitmap of the configured size.
        return new Bitmap(width, heigh);
      }
      else
      {
        int width = Settings.Default.rec_image_width;
        int heigh = Settings.Default.rec_image_height;
        Bitmap shot;
        lock (this)
        {
          // The frame is copied into a bitmap of its own: libgdiplus (Mono) draws nothing of a
          // 24 bpp bitmap that wraps an outside buffer.
          shot = new Bitmap(width, heigh, PixelFormat.Format24bppRgb);
          BitmapData data = shot.LockBits(new Rectangle(0, 0, width, heigh), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
          byte[] row = new byte[width * 3];
          for (int y = 0; y < heigh; y++)
          {
            // Source rows are packed at width * 3 bytes, but GDI+ rows are padded to 4 bytes.
            // Width 641 gives 1923 bytes of pixels and a stride of 1924, so each row is placed by
            // data.Stride.
            Marshal.Copy(this.currentImagePtr + y * width * 3, row, 0, row.Length);
            Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
          }
          shot.UnlockBits(data);
        }
        return shot;
      }
    }

    private string getFilePath(string filePath)
    {
      string path = filePath;
      FileInfo fileInfo = new FileInfo(filePath);
      int lastDotIndex = filePath.LastIndexOf(".");
      // The counter is inserted before the last dot of the original name, so if "rec.avi" exists
      // it tries "rec1.avi", then "rec2.avi", until a name is free.
      for (int counter = 1; fileInfo.Exists; ++counter)
      {
        path = filePath.Insert(lastDotIndex, counter.ToString());
        fileInfo = new FileInfo(path);
      }
      return path;
    }

    public void startRec(string recPath)
    {
      if (this.isDummyWebCam)
        return;
      int codecFourccCode = Form1.getCodecFourccCode();
      // A codec code of zero or less refuses to start recording.
      if (codecFourccCode > 0)
      {
        OpenCVCamera.RecordVideo(this.webCamId, Settings.Default.rec_image_width,
            Settings.Default.rec_image_height, recPath, codecFourccCode);
        lock (this)
        {
          this.recStarted = true;
        }
      }
      else
      {
        throw new Exception(Resources.badCodecException);
      }
    }

    public void stopRec()
    {
      if (this.isDummyWebCam)
        return;
      OpenCVCamera.StopVideoRecording();
      lock (this)
      {
        this.recStarted = false;
      }
    }

    /// <summary>
    /// The path arrives as an object and is turned into a string. The loop runs until another
    /// thread calls stopRec, and calling this while already recording throws.
    /// </summary>
    public void record(object filePath)
    {
      if (this.isDummyWebCam)
        return;
      try
      {
        if (!this.RecStarted)
        {
          this.startRec(filePath.ToString());
          do
          {
            this.nextImage();
            this.writeToAvi();
          }
          while (this.RecStarted);


        }
        else
          throw new Exception(Resources.webCamReader_recordingError);
      }
      catch (WebCamReaderException wcException)
      {
        // Either handler clears camOk, shows the message above a topmost owner form and appends
        // the timestamp, message and stack trace to the error log.
        lock (this)
        {
          this.camOk = false;
        }
        Form f = new Form();
        f.TopMost = true;
        // Type 0 is shown as a warning, and any other type as an error.
        if (wcException.MessageType == 0)
        {
          MessageBox.Show(f, wcException.Message, Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        else
        {
          MessageBox.Show(f, wcException.Message, Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        File.AppendAllText(Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + wcException.Message + " " + wcException.StackTrace + Environment.NewLine);
      }
      catch (Exception ex)
      {
        lock (this)
        {
          this.camOk = false;
        }
        Form f = new Form();
        f.TopMost = true;
        MessageBox.Show(f, ex.Message, Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        File.AppendAllText(Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + ex.Message + " " + ex.StackTrace + Environment.NewLine);
      }
    }

    public void camCheckForever()
    {
      if (this.isDummyWebCam)
        return;
      lock (this)
      {
        this.camCheckStarted = true;
      }
      // Blocks the calling thread, polling every 10 ms, until stopCamCheck clears the flag.
      while (this.CamCheckStarted)
      {
        Thread.Sleep(10);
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
      if (this.isDummyWebCam)
        return;
      // Releasing the device under the lock keeps it from overlapping a frame query in nextImage
      // or a write in writeToAvi.
      lock (this)
      {
        OpenCVCamera.disposeCapture();
        this.webCamStarted = false;
      }
    }
  }
}
