using System;
using System.Threading.Tasks;
using System.Windows;

namespace BelriBex
{
    public partial class ProgressBarWindow : Window
    {
        private Func<Task> startTaskFunc;
        public ProgressBarWindow(Func<Task> startTaskFunc, string progressBarMessage)
        {
            InitializeComponent();
            this.startTaskFunc = startTaskFunc;
            textblockMessage.Text = progressBarMessage;
            if (startTaskFunc == null) throw new ArgumentException();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only work that ran to its end counts as done; a failed or cancelled task (or a download
            // that returned false) gives false.
            startTaskFunc().ContinueWith(t => { this.DialogResult = t.Status == TaskStatus.RanToCompletion && !(t is Task<bool> done && !done.Result); this.Close(); },
                TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
