using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace PromoTester
{
    /// <summary>
    /// Autostart login: logs in without asking, with the user and password lines
    /// ("user=...", "password=...") the installer leaves in inSightSettings.ini in the working
    /// folder. OK once the login succeeded, Abort when the file or a line is missing or the login
    /// is refused.
    /// </summary>
    public partial class LoginAutoDialog : Form
    {
        private const string settingsFile = "inSightSettings.ini";

        public UniversalTestReader universalTestReader;

        public LoginAutoDialog()
        {
            InitializeComponent();
        }

        private void LoginAutoDialog_Shown(object sender, EventArgs e)
        {
            try
            {
                Dictionary<string, string> values = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(settingsFile))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
                this.universalTestReader = new UniversalTestReader(values["user"], values["password"]);
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception exc)
            {
                File.AppendAllText(Properties.Settings.Default.errorsLogFileName, Form1.getUnixTimestamp().ToString() + " " + exc.Message + " " + exc.StackTrace + Environment.NewLine);
                this.DialogResult = DialogResult.Abort;
            }
        }
    }
}
