/*
 * Shows a screen-sized message while a supplied piece of work runs, then closes itself when that
 * work ends. Each constructor stores either an async function or a plain action, and Window_Loaded
 * starts whichever is set and chains Close onto it. The continuation runs on the UI context
 * whether the work succeeds or faults.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BelriBex
{
    /// <summary>
    /// Custom message window
    /// </summary>
    public partial class CustomMessageWindow : Window
    {
        private System.Func<System.Threading.Tasks.Task> startTaskFunc;

        private System.Action startTaskAction;

        public CustomMessageWindow(System.Func<System.Threading.Tasks.Task> startTaskFunc, string messageToShow)
        {
            InitializeComponent();
            this.startTaskFunc = startTaskFunc;
            // Sizing to the primary screen makes the window cover it while the work runs.
            this.Width = SystemParameters.PrimaryScreenWidth;
            this.Height = SystemParameters.PrimaryScreenHeight;
            textBlockDontMoveHead.Text = messageToShow;
        }

        public CustomMessageWindow(System.Action startTaskAction, string messageToShow)
        {
            InitializeComponent();
            this.startTaskAction = startTaskAction;
            this.Width = SystemParameters.PrimaryScreenWidth;
            this.Height = SystemParameters.PrimaryScreenHeight;
            textBlockDontMoveHead.Text = messageToShow;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (startTaskFunc != null) {
                // The function is invoked on the UI thread, and Close is scheduled back onto that
                // thread because window calls must run there.
                startTaskFunc().ContinueWith(t => {
                    this.Close();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }

            if (startTaskAction != null) {
                // The action runs as a separate task so Loaded can return and the message can
                // render before the work finishes.
                Task.Factory.StartNew(() => startTaskAction()).ContinueWith(t => {
                    Close();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
    }
}
