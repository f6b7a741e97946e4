/*
 * Shows the changelog text fetched from the update server in a text box. On Close, it launches
 * Topic Bot.exe from the folder passed to the constructor and ends the process.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using FenleZa;

namespace Updater
{
    public class Updatelog : System.Windows.Forms.Form
    {
        private System.Windows.Forms.RichTextBox rich_up;
        private System.Windows.Forms.Button b_quit;
        public Updatelog(string AppPath)
        {

            // The path is joined directly to the file name, so it must end with a separator, as
            // the updater's folder path does.
            s_Path = AppPath;

            InitializeComponent();
            // Runs after InitializeComponent because it writes into rich_up.
            LoadLog();
        }
        private System.ComponentModel.IContainer components = null;
        protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
        #region Vom Windows Form-Designer generierter Code
        private void InitializeComponent() {
            this.rich_up = new System.Windows.Forms.RichTextBox();
            this.b_quit = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // rich_up
            // 
            this.rich_up.Dock = System.Windows.Forms.DockStyle.Top;
            this.rich_up.Location = new System.Drawing.Point(0, 0);
            this.rich_up.Name = "rich_up";
            this.rich_up.Size = new System.Drawing.Size(431, 171);
            this.rich_up.TabIndex = 0;
            this.rich_up.Text = "";
            // 
            // b_quit
            // 
            this.b_quit.Location = new System.Drawing.Point(174, 177);
            this.b_quit.Name = "b_quit";
            this.b_quit.Size = new System.Drawing.Size(75, 23);
            this.b_quit.TabIndex = 1;
            this.b_quit.Text = "Close";
            this.b_quit.UseVisualStyleBackColor = true;
            this.b_quit.Click += new System.EventHandler(this.b_quit_Click);
            // 
            // Updatelog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(431, 212);
            this.Controls.Add(this.b_quit);
            this.Controls.Add(this.rich_up);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Updatelog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Changes to Topicbot";
            this.ResumeLayout(false);

        }
        #endregion

        private string s_Path;

        private void LoadLog()
        {
            try
            {
                // Reads the same TOPICBOT_PAGE variable as the updater but has its own fallback
                // address.
                using (WebClient webClient = new WebClient())
                using (System.IO.Stream dataStream = webClient.OpenRead((Environment.GetEnvironmentVariable("TOPICBOT_PAGE") ?? "http://updates.example/") + "downloads/Topicbot/Changelog.txt"))
                using (System.IO.StreamReader reader = new System.IO.StreamReader(dataStream))
                {
                    rich_up.Text = reader.ReadToEnd();
                }
            }
            catch
            {
                MessageBox.Show("Error while loading the changelog!", "Error!");
            }
        }

        private void b_quit_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(s_Path + "Topic Bot.exe");

            }
            catch
            {
                MessageBox.Show("Error: 'Topic Bot.exe' was not found!", "Updater");

            }
            // The process ends whether or not the bot could be started.
            Environment.Exit(0);
        }



    }
}
