/*
 * Checks an update server for a new Topicbot version and, if the downloaded version text differs
 * from the one in the registry, stops the running bot, downloads each listed file into the
 * application folder and records the new version. All of this runs in the constructor, before the
 * message loop starts. GetVersions fills s_version, which the later registry write stores, and
 * GetFiles sends each target path through GetLocalPath.
 */
using System;
using System.Collections.Generic;
using Updater;
using System.Windows.Forms;
using System.Net;
using System.Diagnostics;



namespace FenleZa
{
    public class updater : Form
    {
        private System.ComponentModel.IContainer components = null;

        private string[] s_filesdl;
        /// <summary>
        /// Base URL of the update server; every request appends a relative path to it, so the value
        /// must end with a slash.
        /// </summary>
        private string s_page = Environment.GetEnvironmentVariable("TOPICBOT_PAGE") ?? "http://203.0.113.10/portal/tv/";
        private string VerTopicbot = "1.0.0.0";
        private string VerUpdater = "1.0.0.6";
        private bool b_upd = false;
        Microsoft.Win32.RegistryKey Options = Microsoft.Win32.Registry.LocalMachine;
        /// <summary>
        /// Removes the trailing 11-character "Updater.exe" from the executable's path and keeps the
        /// separator, e.g. C:\Tools\Updater.exe becomes C:\Tools\.
        /// </summary>
        private string s_AppPath = System.Reflection.Assembly.GetExecutingAssembly().Location.Remove(System.Reflection.Assembly.GetExecutingAssembly().Location.LastIndexOf("Updater.exe"), 11);

        string s_version = "";

        public updater()
        {
            InitializeComponent();


         
            #region reg

            Microsoft.Win32.RegistryKey reg;

            
            // Records the updater's own version; any failure here is ignored.
            try
            {
                reg = Microsoft.Win32.Registry.LocalMachine;
                
                reg = reg.OpenSubKey("SOFTWARE", true);
                reg.CreateSubKey("SyraTor");
                reg.CreateSubKey("SyraTor\\Topicbot");
                reg = reg.OpenSubKey("SyraTor\\Topicbot", true);

                reg.SetValue("UpdaterVer", VerUpdater);
               
            }
            catch
            {
            
            }

            // Reopens the same key as writable for the later version write; exceptions from these
            // calls are not caught here.
            Options = Options.OpenSubKey("SOFTWARE", true);
            Options.CreateSubKey("SyraTor");
            Options.CreateSubKey("SyraTor\\Topicbot");
            Options = Options.OpenSubKey("SyraTor\\Topicbot", true);

            try
            {
                VerTopicbot = Options.GetValue("VerTopicbot").ToString();
            }
            catch
            {
            
            }

            #endregion reg



           MessageBox.Show("Please wait while checking for updates!!!", "Updater");
            
                                    
          
                // Exact string comparison of the whole server text, not version ordering: any
                // difference, including a lower server version or extra whitespace, triggers an
                // update.
                if (VerTopicbot != GetVersions("vertopicbot"))
                    b_upd = true;
                else
                    b_upd = false;


            if (b_upd)
            {

                #region Closeit


                // Kills only the first process named Topic Bot; when none runs, indexing the empty
                // array throws and the exception is ignored.
                try
                {
                    Process[] proc = Process.GetProcessesByName("Topic Bot");
                    proc[0].Kill();
                }
                catch
                {
                }
                // The pause lets the stopped process end before its files are overwritten.
                System.Threading.Thread.Sleep(2000);


                MessageBox.Show("Updater starts to download the needed files!!!\n(After this the viewer restarts automaticly!)", "Updater");

                GetFiles();

                MessageBox.Show("All files have been downloaded!!!\nThe updater is closing now! Enjoy the game!", "Updater");

                #endregion Closeit


                #region regwrite

                try
                {
                    // Stores the server text held in s_version so the next run compares equal;
                    // this runs even if single file downloads failed in GetFiles.
                    Options.SetValue("VerTopicbot", s_version);

                }
                catch
                {
                
                }


                #endregion regwrite



                #region changelog

                Updater.Updatelog Changelog = new Updater.Updatelog(s_AppPath);
                Changelog.Show();
                this.Enabled = false;
                this.Visible = false;
                this.Hide();

                #endregion changelog
            }
            else
            {
                MessageBox.Show("There are no new files!", "Updater");
                Environment.Exit(0);
            }
        }

        protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
        #region Vom Windows Form-Designer generierter Code
        private void InitializeComponent() {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Updater";
            this.ResumeLayout(false);

        }
        #endregion


        public void GetFiles()
        {

            WebClient webClient = new WebClient();
            // Files.txt lists one file name per line, relative to downloads/Topicbot/ on the
            // server and to the application folder locally.
            webClient.DownloadFile(s_page + "downloads/Topicbot/Files.txt", s_AppPath + "/Files.txt");
            s_filesdl = System.IO.File.ReadAllLines(s_AppPath + "/Files.txt");



            for (int i = 0; i < s_filesdl.Length; i++)
            {
                try
                {
                    // Example: the line plugins/a.dll is fetched from s_page +
                    // downloads/Topicbot/plugins/a.dll and ends up as <app>\plugins\a.dll.
                    string s_local = GetLocalPath(s_filesdl[i]);

                    // Downloading to a .new file first leaves the existing file untouched if the
                    // transfer fails.
                    webClient.DownloadFile(s_page + "downloads/Topicbot/" + s_filesdl[i], s_local + ".new");

                    // File.Move throws when the destination exists, so the old file is removed
                    // first.
                    if (System.IO.File.Exists(s_local))
                        System.IO.File.Delete(s_local);

                    System.IO.File.Move(s_local + ".new", s_local);

                }
                catch
                {
                    // Errors, including a path rejected by GetLocalPath, are reported per file,
                    // and the loop goes on with the next entry.
                    MessageBox.Show("Couldnt download file:"+ s_filesdl[i], "Error!");                
                }

            }

            if (System.IO.File.Exists(s_AppPath + "/Files.txt"))
                System.IO.File.Delete(s_AppPath + "/Files.txt");
        }

        private string GetLocalPath(string s_name)
        {
            // The trailing separator keeps C:\App\ from being a prefix of C:\AppOther\x.dll.
            string s_base = System.IO.Path.GetFullPath(s_AppPath + "/");
            if (!s_base.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                s_base += System.IO.Path.DirectorySeparatorChar;

            // GetFullPath resolves .. segments, so a name such as ..\x.dll ends up outside the
            // base and is rejected.
            string s_full = System.IO.Path.GetFullPath(s_AppPath + "/" + s_name);
            if (!s_full.StartsWith(s_base, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("File name points outside the application folder: " + s_name);

            return s_full;
        }

        public string GetVersions(string s_file)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                using (System.IO.Stream dataStream = webClient.OpenRead(s_page + "downloads/Topicbot/version.txt"))
                using (System.IO.StreamReader reader = new System.IO.StreamReader(dataStream))
                {
                    // The whole response body, including any trailing newline, becomes the version
                    // text.
                    s_version = reader.ReadToEnd();

                    return s_version;
                }
            }
            catch
            {
                MessageBox.Show("Error while checking!", "Error!");
                // Environment.Exit does not return, so the return below is never reached.
                Environment.Exit(1);
                return s_version;
            }

        }


    }
}
