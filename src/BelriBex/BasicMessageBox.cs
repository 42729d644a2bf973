/*
 * Shows a movable help window for one stimulus task and, when it closes, records how long the task
 * ran and how it ended. The constructor places and sizes the window and stores the task's log file
 * path, start time and two callbacks from its owner. Go Back calls the first callback, while Tick
 * and Abort set a closing status and close the window. The Closing handler then advances to the
 * next task for Tick and Abort and appends the elapsed milliseconds with an outcome word to the
 * file.
 */
using System;
using System.IO;

namespace BelriBex
{
    public partial class BasicMessageBox : System.Windows.Window
    {
        #region stimuli status
        private const int FINISHED = 0;
        private const int ABANDONED = 1;
        private const int CANCELED = 2;
        #endregion

        #region private fields
        private string taskName = "";

        private string urlsFilePath = "";
        /// <summary>
        /// Starts as CANCELED, so a close that did not come through Tick or Abort is logged as
        /// canceled and does not load another task.
        /// </summary>
        private int closingStatus = CANCELED;
        
        /// <summary>
        /// Delegates for updating the browser navigation
        /// </summary>
        private Action GoBackChromium;
        private Action<int> LoadNextTask;

        private DateTime stimuliStartTime;
        #endregion

        public BasicMessageBox()
        {
            this.InitializeComponent();
        }

        public BasicMessageBox(int helpStartPositionX, int helpStartPositionY,
                                 int helpWidth, int helpHeight, string helpMessage,
                                 string urlsFilePath, DateTime stimuliStartTime,
                                 string taskName, Action goBackChromium,
                                 Action<int> loadNextTask)
            :this()
        {
            // Manual start location makes WPF use the Left and Top given here instead of its own
            // placement.
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            this.Left = helpStartPositionX;
            this.Top = helpStartPositionY;
            this.Width = helpWidth;
            this.Height = helpHeight;

            this.taskName = taskName;

            this.GoBackChromium = goBackChromium;
            this.LoadNextTask = loadNextTask;

            this.urlsFilePath = urlsFilePath;
            this.stimuliStartTime = stimuliStartTime;

            textBlockHelpMessage.Text = helpMessage;
        }

        #region override functions
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Lets the user move the window by dragging anywhere on it with the left button.
            this.DragMove();
        }
        #endregion

        #region private functions
        private void buttonGoBack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            GoBackChromium();
        }

        private void buttonTick_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.closingStatus = FINISHED;
            this.Close();
        }

        private void buttonAbort_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.closingStatus = ABANDONED;
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {        
            if (this.closingStatus == FINISHED)
            {
                this.LoadNextTask(FINISHED);
                // Elapsed time is cut to whole milliseconds: 12.5 s after stimuliStartTime writes
                // "12500;finished". The callback runs before the line is written.
                File.AppendAllText(this.urlsFilePath, ((int)DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds).ToString() + ";finished");
            }
            else if (this.closingStatus == ABANDONED)
            {
                this.LoadNextTask(FINISHED);
                File.AppendAllText(this.urlsFilePath, ((int)DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds).ToString() + ";abandoned");
            }
            else
                File.AppendAllText(this.urlsFilePath, ((int)DateTime.Now.Subtract(stimuliStartTime).TotalMilliseconds).ToString() + ";canceled");
        }
        #endregion
    }
}
