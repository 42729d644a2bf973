using System;
using System.IO;
using System.Windows.Forms;

namespace PromoTester
{
    /// <summary>
    /// Asks for the user name (suggested from the login history file) and password. OK once the
    /// login succeeded, Cancel when the user gives up, Abort when the server could not be asked.
    /// </summary>
    public partial class LoginDialog : Form
    {
        private const string historySerializationFile = "usersHistory.his";

        public UniversalTestReader universalTestReader;

        public LoginDialog()
        {
            InitializeComponent();

            if (!File.Exists(historySerializationFile))
            {
                File.Create(historySerializationFile).Close();
            }
            this.userNameTextBox.AutoCompleteCustomSource.AddRange(File.ReadAllLines(historySerializationFile));
        }

        /// <summary>
        /// Adds the logged-in user to the history file unless it is there already.
        /// </summary>
        public void addUserToAutoCompleteList()
        {
            string user = this.userNameTextBox.Text.Trim();
            if (Array.IndexOf(File.ReadAllLines(historySerializationFile), user) < 0)
            {
                File.AppendAllText(historySerializationFile, user + Environment.NewLine);
            }
        }

        private void loginButton_Click(object sender, EventArgs e)
        {
            string user = this.userNameTextBox.Text.Trim();
            if (user.Length == 0)
            {
                MessageBox.Show(this, Properties.Resources.loginDialog_emptyUserName, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                this.universalTestReader = new UniversalTestReader(user, this.passwordTextBox.Text);
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception exc) when (exc is LoginException || exc is Newtonsoft.Json.JsonException)
            {
                // Wrong password (counted in the database by the reader) or unknown user: try again.
                MessageBox.Show(this, exc.Message, Properties.Resources.error_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.passwordTextBox.Clear();
            }
            catch (Exception exc)
            {
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + exc.Message + " " + exc.StackTrace + Environment.NewLine);
                this.DialogResult = DialogResult.Abort;
            }
        }
    }
}
