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
            startTaskFunc().ContinueWith(t => { this.DialogResult = true; this.Close(); },
                TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
