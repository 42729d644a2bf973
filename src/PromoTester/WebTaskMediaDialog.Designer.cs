namespace PromoTester
{
    partial class WebTaskMediaDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.chromiumWebBrowser1 = new CefSharp.WinForms.ChromiumWebBrowser();
            this.helpPanel = new System.Windows.Forms.Panel();
            this.helpLabel = new System.Windows.Forms.Label();
            this.doneButton = new System.Windows.Forms.Button();
            this.timeoutTimer = new System.Windows.Forms.Timer(this.components);
            this.helpPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // chromiumWebBrowser1
            // 
            this.chromiumWebBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chromiumWebBrowser1.Location = new System.Drawing.Point(0, 0);
            this.chromiumWebBrowser1.Name = "chromiumWebBrowser1";
            this.chromiumWebBrowser1.Size = new System.Drawing.Size(500, 600);
            this.chromiumWebBrowser1.TabIndex = 0;
            this.chromiumWebBrowser1.FrameLoadEnd += new System.EventHandler<CefSharp.FrameLoadEndEventArgs>(this.chromiumWebBrowser1_FrameLoadEnd);
            this.chromiumWebBrowser1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.chromiumWebBrowser1_MouseClick);
            // 
            // helpPanel
            // 
            this.helpPanel.Controls.Add(this.helpLabel);
            this.helpPanel.Controls.Add(this.doneButton);
            this.helpPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this.helpPanel.Location = new System.Drawing.Point(500, 0);
            this.helpPanel.Name = "helpPanel";
            this.helpPanel.Padding = new System.Windows.Forms.Padding(10);
            this.helpPanel.Size = new System.Drawing.Size(300, 600);
            this.helpPanel.TabIndex = 1;
            // 
            // helpLabel
            // 
            this.helpLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.helpLabel.Location = new System.Drawing.Point(10, 10);
            this.helpLabel.Name = "helpLabel";
            this.helpLabel.Size = new System.Drawing.Size(280, 547);
            this.helpLabel.TabIndex = 0;
            // 
            // doneButton
            // 
            this.doneButton.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.doneButton.Location = new System.Drawing.Point(10, 557);
            this.doneButton.Name = "doneButton";
            this.doneButton.Size = new System.Drawing.Size(280, 33);
            this.doneButton.TabIndex = 1;
            this.doneButton.Text = "Done";
            this.doneButton.UseVisualStyleBackColor = true;
            this.doneButton.Click += new System.EventHandler(this.doneButton_Click);
            // 
            // timeoutTimer
            // 
            this.timeoutTimer.Tick += new System.EventHandler(this.timeoutTimer_Tick);
            // 
            // WebTaskMediaDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.chromiumWebBrowser1);
            this.Controls.Add(this.helpPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "WebTaskMediaDialog";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WebTaskMediaDialog_FormClosing);
            this.Shown += new System.EventHandler(this.WebTaskMediaDialog_Shown);
            this.helpPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private CefSharp.WinForms.ChromiumWebBrowser chromiumWebBrowser1;
        private System.Windows.Forms.Panel helpPanel;
        private System.Windows.Forms.Label helpLabel;
        private System.Windows.Forms.Button doneButton;
        private System.Windows.Forms.Timer timeoutTimer;
    }
}
