/*
 * A preview dialog for testing the camera. Play starts a background thread that opens a
 * WebCamReader and loops, reading a frame, copying it into a bitmap and handing it to the picture
 * box. The loop runs until the shared isWebCameraStreaming flag is cleared under lock(this) by
 * Stop or by closing the form. stopClicked tells the worker's cleanup whether to close the dialog
 * as well. Rec toggles recording on the same reader and starts a threading timer that swaps the
 * button image.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using PromoTester.Properties;
using System.Globalization;

namespace PromoTester
{
  /// <summary>
  /// Lets the user preview the camera and record a test clip. Frames are read on a background
  /// thread and shown through Invoke.
  /// </summary>
  public class WebCamTestDialog : Form
  {
    /// <summary>
    /// The worker sets this from the reader once it opens, and Stop and FormClosing clear it. Every
    /// access is under lock(this).
    /// </summary>
    private bool isWebCameraStreaming;
    private bool blink;
    /// <summary>
    /// A new timer is made at each recording start and disposed when recording stops, so at most
    /// one blinks at a time.
    /// </summary>
    private System.Threading.Timer recBlinkTimer;
    private Thread webCamVideoThread;
    /// <summary>
    /// Assigned on the worker thread, so UI handlers may run before it is set; their null checks
    /// cover that gap.
    /// </summary>
    private WebCamReader webCamReader;
    /// <summary>
    /// Read by the worker's finally: true keeps the dialog open after the stream ends, false closes
    /// it.
    /// </summary>
    private bool stopClicked;
    private System.ComponentModel.IContainer components;
    private Button recButton;
    private Button stopButton;
    private Button playButton;
    private PictureBox webCamPictureBox;

    public WebCamTestDialog()
    {
      this.InitializeComponent();
      this.isWebCameraStreaming = false;
      this.stopButton.Enabled = false;
      this.recButton.Enabled = false;
      this.stopClicked = false;
    }

    /// <summary>
    /// Takes the same lock the writers use, so the UI thread sees the worker's latest value.
    /// </summary>
    private bool isWebCameraStreamingSync
    {
      get
      {
        lock (this)
        {
          return this.isWebCameraStreaming;
        }
      }
    }

    private bool stopClickedSync
    {
      get
      {
        lock (this)
        {
          return this.stopClicked;
        }
      }
    }

    /// <summary>
    /// Invoke blocks the worker until the UI thread has shown the frame.
    /// </summary>
    private void setImage(PictureBox picBox, Image image)
    {
      if (picBox.InvokeRequired)
        this.Invoke(new WebCamTestDialog.SetImageDelegate(
            this.setImage), picBox, image);
      else
      {
        picBox.Image = image;
        picBox.Refresh();
      }
    }

    /// <summary>
    /// Runs on a threading-timer thread every 500 ms and switches between two images.
    /// </summary>
    private void recButtonBlink(object o)
    {
      if (this.recButton.InvokeRequired)
        this.Invoke(new WebCamTestDialog.recButtonBlinkDelegate(
            this.recButtonBlink), o);
      else
      {
        if (this.blink)
        {
          this.recButton.Image = Resources.rec;
          this.blink = false;
        }
        else
        {
          this.recButton.Image = Resources.rec_1;
          this.blink = true;
        }
        this.recButton.Refresh();
      }
    }

    /// <summary>
    /// Called from the worker's finally, so it has to move to the UI thread.
    /// </summary>
    private void disposeDialog()
    {
      if (this.InvokeRequired)
        this.Invoke(new WebCamTestDialog.DisposeDialogDelegate(
            this.disposeDialog));
      else
        this.Close();
    }

    /// <summary>
    /// Loops until isWebCameraStreaming is cleared by Stop or by closing the form.
    /// </summary>
    private void playWebCam()
    {
      try
      {
        this.webCamReader = new WebCamReader(Settings.Default.webCamId);
        // 20 overrides the configured minimum set by the constructor.
        this.webCamReader.TestedRecFps = 20;
        Bitmap wcImage = null;
        // The local copy is refreshed under the lock once per frame, so the loop condition needs
        // no lock of its own.
        bool isWwebCamStreaming = webCamReader.WebCamStarted;
        lock (this)
        {
          this.isWebCameraStreaming = this.webCamReader.WebCamStarted;
        }
        while (isWwebCamStreaming)
        {
          // nextImage throws if the reader has marked the camera bad, which ends the loop through
          // the catch blocks.
          webCamReader.nextImage();
          wcImage = webCamReader.getWebCamShot();
          if (wcImage != null)
          {
            setImage(webCamPictureBox, wcImage);

          }

          lock (this)
          {
            isWwebCamStreaming = this.isWebCameraStreaming;
          }
        }

        return;
      }
      catch (ThreadAbortException ex)
      {
        return;
      }
      catch (WebCamReaderException ex)
      {
        // Type 0 from the reader is a warning, such as a refused resolution, and gets the warning
        // caption and icon. Anything else is shown as an error.
        if (ex.MessageType == WebCamReaderException.WARNING_MESSAGE)
        {
          MessageBox.Show(ex.Message, Resources.warning_caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        else
        {
          MessageBox.Show(ex.Message, Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        return;
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        return;
      }
      finally
      {
        // The stream is closed whenever the loop ends; Play opens a new one. When the loop ends
        // without Stop, e.g. on close or error, the dialog is closed here too. After Stop the
        // dialog stays open.
        if (webCamReader != null)
          this.webCamReader.closeWebCamStream();
        if (!this.stopClickedSync)
        {
          this.disposeDialog();
        }
      }
    }
    #region Event Handlers

    /// <summary>
    /// Each Play makes a new thread and a new reader, because the previous worker's finally already
    /// closed its stream.
    /// </summary>
    private void playButton_Click(object sender, System.EventArgs e)
    {
      this.webCamVideoThread = new Thread(new ThreadStart(this.playWebCam));
      this.webCamVideoThread.IsBackground = true;
      // The cast needs the dialog to be shown with a Form1 owner; without one this line throws
      // before the thread starts.
      string lang = ((Form1)this.Owner).UniversalTestReadr.GetLanguage();
      // Gives the worker thread the test language so its messages match. "default" keeps the
      // system culture.
      if (lang.CompareTo("default") != 0)
      {
        CultureInfo testCultureInfo = new CultureInfo(lang);
        this.webCamVideoThread.CurrentCulture = testCultureInfo;
        this.webCamVideoThread.CurrentUICulture = testCultureInfo;
      }



      // Cleared before the worker starts, which may end at once and read it.
      lock (this)
      {
        this.stopClicked = false;
      }
      this.webCamVideoThread.Start();
      this.playButton.Enabled = false;
      this.stopButton.Enabled = true;
      this.recButton.Enabled = true;
    }

    /// <summary>
    /// Recording is stopped first, then the worker is signalled. stopClicked true keeps the dialog
    /// open once the worker ends.
    /// </summary>
    private void stopButton_Click(object sender, System.EventArgs e)
    {

      if (this.webCamReader != null)
      {
        if (this.webCamReader.RecStarted)
        {
          this.webCamReader.stopRec();
          // Null only if recording was started without this dialog's Rec button.
          if (this.recBlinkTimer != null)
          {
            this.recBlinkTimer.Dispose();
          }
          this.recButton.Image = Resources.rec_0;
          this.recButton.Refresh();
        }
        if (this.isWebCameraStreamingSync)
        {
          lock (this)
          {
            this.isWebCameraStreaming = false;
            this.stopClicked = true;
          }
          // The worker is not joined. It may still be finishing a frame when the buttons change.
          Thread.Sleep(10);
          this.playButton.Enabled = true;
          this.recButton.Enabled = false;
          this.stopButton.Enabled = false;
        }
      }

    }

    /// <summary>
    /// Does nothing while nothing is streaming, apart from disposing the unused save dialog.
    /// </summary>
    private void recButton_Click(object sender, System.EventArgs e)
    {
      SaveFileDialog saveFileDialog = new SaveFileDialog();
      // Acts as a toggle: stop if recording, otherwise ask for a file and start.
      if (this.webCamReader != null && this.isWebCameraStreamingSync)
      {
        if (this.webCamReader.RecStarted)
        {
          this.webCamReader.stopRec();
          // No null check is needed: RecStarted is true here only after this handler created the
          // timer below.
          this.recBlinkTimer.Dispose();
          this.recButton.Image = Resources.rec_0;
          this.recButton.Refresh();
        }
        else
        {

          saveFileDialog.FileName = "testVideo.avi";
          saveFileDialog.OverwritePrompt = true;
          saveFileDialog.Filter = "AVI files (*.avi)|*.avi|All files (*.*)|*.*";

          if (saveFileDialog.ShowDialog() == DialogResult.OK)
          {
            // If the codec is refused, startRec throws before recStarted is set, so the timer is
            // not created.
            this.webCamReader.startRec(saveFileDialog.FileName);
            this.recButton.Image = Resources.rec;
            // Due time 0 makes the first blink immediate.
            this.recBlinkTimer = new System.Threading.Timer(
                                new TimerCallback(recButtonBlink), null, 0, 500);
          }
        }
      }
      saveFileDialog.Dispose();
    }

    /// <summary>
    /// Ends any recording, then, if still streaming, defers the close to the worker thread.
    /// </summary>
    private void WebCamTestDialog_FormClosing(object sender, FormClosingEventArgs e)
    {

      if (this.webCamReader != null)
      {
        if (this.webCamReader.RecStarted)
        {
          this.webCamReader.stopRec();

          if (this.recBlinkTimer != null)
          {
            this.recBlinkTimer.Dispose();
          }
        }

        // When not streaming, nothing is cancelled and the form closes normally.
        if (this.isWebCameraStreamingSync)
        {
          // Closing is cancelled while streaming. stopClicked false lets the worker's finally
          // close the stream and the form.
          e.Cancel = true;

          lock (this)
          {
            this.isWebCameraStreaming = false;
            // Closing can follow an earlier Stop that set this to true; it is reset here so the
            // worker's finally closes the form.
            this.stopClicked = false;
          }
        }
      }
    }
    #endregion

    protected override void Dispose(bool disposing)
    {
      if (disposing && (this.components != null))
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebCamTestDialog));
      this.recButton = new Button();
      this.stopButton = new Button();
      this.playButton = new Button();
      this.webCamPictureBox = new PictureBox();
      ((System.ComponentModel.ISupportInitialize)(this.webCamPictureBox)).BeginInit();
      this.SuspendLayout();
      // 
      // recButton
      // 
      this.recButton.AccessibleDescription = null;
      this.recButton.AccessibleName = null;
      resources.ApplyResources(this.recButton, "recButton");
      this.recButton.BackgroundImage = null;
      this.recButton.Font = null;
      this.recButton.Image = (Image)Resources.rec_0;
      this.recButton.Name = "recButton";
      this.recButton.UseVisualStyleBackColor = true;
      this.recButton.Click += new System.EventHandler(this.recButton_Click);
      // 
      // stopButton
      // 
      this.stopButton.AccessibleDescription = null;
      this.stopButton.AccessibleName = null;
      resources.ApplyResources(this.stopButton, "stopButton");
      this.stopButton.BackgroundImage = null;
      this.stopButton.Font = null;
      this.stopButton.Image = (Image)Resources.stop;
      this.stopButton.Name = "stopButton";
      this.stopButton.UseVisualStyleBackColor = true;
      this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
      // 
      // playButton
      // 
      this.playButton.AccessibleDescription = null;
      this.playButton.AccessibleName = null;
      resources.ApplyResources(this.playButton, "playButton");
      this.playButton.BackgroundImage = null;
      this.playButton.Font = null;
      this.playButton.Image = (Image)Resources.play;
      this.playButton.Name = "playButton";
      this.playButton.UseVisualStyleBackColor = true;
      this.playButton.Click += new System.EventHandler(this.playButton_Click);
      // 
      // webCamPictureBox
      // 
      this.webCamPictureBox.AccessibleDescription = null;
      this.webCamPictureBox.AccessibleName = null;
      resources.ApplyResources(this.webCamPictureBox, "webCamPictureBox");
      this.webCamPictureBox.BackgroundImage = null;
      this.webCamPictureBox.BorderStyle = BorderStyle.FixedSingle;
      this.webCamPictureBox.Font = null;
      this.webCamPictureBox.ImageLocation = null;
      this.webCamPictureBox.Name = "webCamPictureBox";
      this.webCamPictureBox.TabStop = false;
      // 
      // WebCamTestDialog
      // 
      this.AccessibleDescription = null;
      this.AccessibleName = null;
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = AutoScaleMode.Font;
      this.BackgroundImage = null;
      this.Controls.Add(this.recButton);
      this.Controls.Add(this.stopButton);
      this.Controls.Add(this.playButton);
      this.Controls.Add(this.webCamPictureBox);
      this.Font = null;
      this.Icon = null;
      this.Name = "WebCamTestDialog";
      this.FormClosing += new FormClosingEventHandler(this.WebCamTestDialog_FormClosing);
      ((System.ComponentModel.ISupportInitialize)(this.webCamPictureBox)).EndInit();
      this.ResumeLayout(false);
    }

    /// <summary>
    /// Used only with Invoke to rerun the method on the UI thread.
    /// </summary>
    private delegate void DisposeDialogDelegate();

    private delegate void SetImageDelegate(PictureBox picBox, Image image);

    private delegate void recButtonBlinkDelegate(object o);
  }
}
