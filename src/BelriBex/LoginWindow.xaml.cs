/*
 * On load, the window reads the credentials from the settings file in the working directory,
 * builds a DataManager with them and closes with DialogResult true. Any exception while reading
 * the file or building the DataManager appends a timestamped line to the error log instead, and
 * the window closes without a result.
 */
using System;
using System.IO;
using System.Windows;

namespace BelriBex
{
    /// <summary>
    /// Autostart login: logs in without asking, with the user and password of
    /// inSightSettings.ini ("user=..." and "password=..." lines).
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Stays null until Window_Loaded succeeds; dataManager hands it to whoever showed the
        /// window.
        /// </summary>
        DataManager utr;

        private const string settingsFile = "inSightSettings.ini";

        public DataManager dataManager
        {
            get
            {
                return utr;
            }
        }

        public LoginWindow()
        {
            InitializeComponent();
            textBlockLogIn.Text = BelriBex.Properties.Resources.logIn;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string user = "";
            string pass = "";
            try
            {
                foreach (string line in File.ReadAllLines(settingsFile))
                {
                    int index = line.IndexOf('=');
                    // Lines without '=' or starting with '=' are skipped. Only the first '='
                    // splits a line, so "password = a=b" gives a=b. A repeated key keeps its last
                    // value.
                    if (index > 0)
                    {
                        string key = line.Substring(0, index).Trim();
                        if (key == "user")
                        {
                            user = line.Substring(index + 1).Trim();
                        }
                        else if (key == "password")
                        {
                            pass = line.Substring(index + 1).Trim();
                        }
                    }
                }
                // A missing key leaves its value empty, and the DataManager is still built with
                // it.
                utr = new DataManager(user, pass);
                // Setting DialogResult on a window shown by ShowDialog also closes it.
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                // Without a result MainWindow shows main_loginError and logs it.
                File.AppendAllText(BelriBex.Properties.Settings.Default.errors_log_file_name, Helper.GetUnixTimestamp() + " " + ex.Message + Environment.NewLine);
                Close();
            }
        }
    }
}
