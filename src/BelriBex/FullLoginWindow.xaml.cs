/*
 * Login dialog that reads a user name and password, tries to build a DataManager from them, and
 * reports the outcome through DialogResult. Past user names are kept one per line in a local text
 * file. That file is loaded into the autocomplete box at construction, appended to after a
 * successful login, and deleted when history is cleared. DialogResult becomes true only once
 * DataManager is built without throwing, and callers then read dataManager; Exit and Escape set it
 * false.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace BelriBex
{
    /// <summary>
    /// Interaction logic for FullLoginWindow.xaml
    /// </summary>
    public partial class FullLoginWindow : Window
    {
        /// <summary>
        /// Stays null until a login succeeds.
        /// </summary>
        DataManager utr;

        /// <summary>
        /// A relative path, so it resolves against the process's current directory.
        /// </summary>
        private const string historySerializationFile = "usersHistory.his";
        
        public DataManager dataManager
        {
            get
            {
                return utr;
            }
        }

        private string user;

        public FullLoginWindow()
        {
            InitializeComponent();

            textBlockUserName.Text = BelriBex.Properties.Resources.user_name;
            textBlockPassword.Text = BelriBex.Properties.Resources.password;
            textBlockIncorrectLoginData.Text = BelriBex.Properties.Resources.incorrect_login_data;
            buttonClearLoginHistory.Content = BelriBex.Properties.Resources.clear_login_history;
            buttonLoginIn.Content = BelriBex.Properties.Resources.logIn;
            buttonExit.Content = BelriBex.Properties.Resources.exit;

            userNameAutoCompleteBox.FilterMode = System.Windows.Controls.AutoCompleteFilterMode.Contains;

            // Creating an empty file first lets the reader below open it without a missing-file
            // error; Close releases the handle File.Create returns.
            String serFile = historySerializationFile;
            if(!File.Exists(serFile))
            {
                File.Create(serFile).Close();
            }
            
            StreamReader sr = new StreamReader(serFile);
            List<string> userNames = new List<string>();
            // Reads to end of stream, one suggestion per line; blank lines become empty entries.
            while(sr.Peek() >= 0)
            {
                userNames.Add(sr.ReadLine());
            }
            sr.Close();
            userNameAutoCompleteBox.ItemsSource = userNames;
            

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.DialogResult = null;
        }

        /// <summary>
        /// Returns without writing when the file is absent, so after clearing history no name is
        /// recorded until the window is built again and recreates the file.
        /// </summary>
        public void AddUserToAutoCompleteList() {
            if(!File.Exists(historySerializationFile)) {
                return;
            }
            // The second argument lets the reader detect the encoding from a byte order mark.
            StreamReader srr = new StreamReader(historySerializationFile, true);
            string fileContent = srr.ReadToEnd();
            srr.Close();
            
            // Each line is one stored name; the name is added unless a line holds exactly it.
            if (Array.IndexOf(fileContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), userNameAutoCompleteBox.Text) < 0) {
                // Opened in append mode, so earlier names are kept.
                StreamWriter sw = new StreamWriter(historySerializationFile, true);
                // The box text is written as typed, not trimmed: entering " bob" stores " bob",
                // which later matches only that exact line.
                sw.WriteLine(userNameAutoCompleteBox.Text);
                sw.Close();
            }
            
            
        }

        private void buttonClearLoginHistory_Click(object sender, RoutedEventArgs e)
        {
            clearAutoCompleteList();
        }

        /// <summary>
        /// Deletes the history file and empties the suggestion list.
        /// </summary>
        private void clearAutoCompleteList()
        {
            userNameAutoCompleteBox.Text = "";
            // A fresh empty list drops the suggestions already loaded from the file.
            userNameAutoCompleteBox.ItemsSource = new List<string>();
            if(File.Exists(historySerializationFile))
            {
                File.Delete(historySerializationFile);
            }
            
        }

        private void buttonLoginIn_Click(object sender, RoutedEventArgs e)
        {
            DoLogin();
        }

        private void buttonExit_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        private void LoginWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                DoLogin();
            }
            if (e.Key == Key.Escape)
            {
                this.DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Shared by the login button and the Return key.
        /// </summary>
        private void DoLogin()
        {

            // The user name is trimmed, so a name made only of whitespace counts as empty and is
            // rejected below. The password is taken as typed.
            user = userNameAutoCompleteBox.Text.Trim();
            string pass = textBoxPassword.Password;

           
            // Some simple verification to check for correct input:
			if(user.Length > 0 && pass.Length > 0)
			{
                try
                {
                    // The DataManager constructor performs the login; history is written and the
                    // dialog closed only if it returns.
                    utr = new DataManager(user, pass);
                    AddUserToAutoCompleteList();
                    this.DialogResult = true;
                    Close();
                }
                catch(LoginException)   {

                    // Rejected credentials show the error label and clear both fields, leaving the
                    // dialog open for another try.
                    textBlockIncorrectLoginData.Visibility = Visibility.Visible;

                    userNameAutoCompleteBox.Text = "";
                    this.textBoxPassword.Clear();

                }
                catch (Newtonsoft.Json.JsonException ex)
                {
                    // Catch order matters: LoginException and JSON errors are handled first, and
                    // the general catch must stay last to report everything else with the
                    // connection-error prefix.
                    MessageBox.Show(ex.Message, BelriBex.Properties.Resources.error_caption, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(BelriBex.Properties.Resources.connectionError + ex.Message, BelriBex.Properties.Resources.error_caption, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, System.Windows.MessageBoxOptions.DefaultDesktopOnly);
                }
			}
			else
			{
                // Reached when the trimmed name or the password is empty.
                MessageBox.Show(BelriBex.Properties.Resources.userPassInfo,
                                    BelriBex.Properties.Resources.error_caption, 
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error,
                                    MessageBoxResult.OK,
                                    System.Windows.MessageBoxOptions.DefaultDesktopOnly);
			}
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Dragging from any point of the window moves it.
            this.DragMove();
        }

        private void textBoxPassword_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void textBoxPassword_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void userNameAutoCompleteBox_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void userNameAutoCompleteBox_MouseEnter(object sender, MouseEventArgs e)
        {
        }
    }
}
