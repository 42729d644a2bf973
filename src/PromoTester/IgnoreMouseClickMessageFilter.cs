/*
 * Logs each left-button press, while installed as a Windows Forms message filter, as a CSV line of
 * player position in milliseconds and screen cursor X and Y, and swallows left double-clicks.
 * SetValues supplies the player and the file path; before that call, reading the position fails
 * and the click passes on unlogged.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Media;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.XPath;

namespace PromoTester
{
    public class IgnoreMouseClickMessageFilter : IMessageFilter
    {
        private AxWMPLib.AxWindowsMediaPlayer _axWMP = null;
        private string _csvClickFilePath = "";

        public IgnoreMouseClickMessageFilter()
        {
        }

        public void SetValues(ref AxWMPLib.AxWindowsMediaPlayer axWMP, string csvClickFilePath)
        {
            _axWMP = axWMP;
            _csvClickFilePath = csvClickFilePath;
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == 0x201) //0x201 = WM_LBUTTONDOWN = 513
            {
                lock (this)
                {
                    double player_position = 0f;
                    try
                    {
                        player_position = _axWMP.Ctlcontrols.currentPosition;
                    }
                    catch (Exception) { return false; }

                    // An empty path turns logging off but still lets the click through.
                    if (_csvClickFilePath != "")
					{
                        // A position of 12.3456 seconds is written as 12345, truncated toward
                        // zero.
                        File.AppendAllText(_csvClickFilePath, ((int)(player_position * 1000)).ToString() + ";" + Cursor.Position.X.ToString() + ";" + Cursor.Position.Y.ToString() + Environment.NewLine);
                    }   
                }
                return false;
            }
            else if (m.Msg == 0x203) // WM_LBUTTONDBLCLK = 515
            {
                // Returning true drops the double-click before any control sees it.
                return true;
            }
            


            return false;
        }
    }
}
