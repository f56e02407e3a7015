/*
 * Hosts a web portal in a WebView2 panel docked along the right edge of the primary screen and
 * saves documents the portal points to into a CAREPLAN folder on the Desktop. On load the form
 * creates that folder, deletes files in it last written before today, starts the browser and
 * navigates to the portal. After each 200 response, if the page address contains ".doc", two file
 * names are taken from its query and both are fetched from a fixed document host. ResolveInFolder
 * gates every download so that a name resolving outside the folder is skipped.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WindowsFormsApp1
{
    public class RALDATO : Form
    {
        private static Random rand = new Random();
        public RALDATO()
        {
            InitializeComponent();

        }

        private string Url = string.Empty;
        
        
        private async void RALDATO_Load(object sender, EventArgs e)
        {

            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            // Created before deletefiles runs, so Directory.GetFiles has a folder to list on first
            // start.
            System.IO.Directory.CreateDirectory(Path.Combine(path, "CAREPLAN"));

            FormBorderStyle = FormBorderStyle.FixedDialog;
            try
            {
                // A failure here is only printed, so the browser still starts.
                deletefiles();
            }
            catch(Exception eq)
            {
                Console.WriteLine(eq.Message);
            }

            string tempWebCacheDir = "";

            // The string is always empty here, so the system temp folder becomes the WebView2 user
            // data folder.
            if (String.IsNullOrEmpty(tempWebCacheDir))
            tempWebCacheDir = Path.GetTempPath();

            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions("--allow - insecure - localhost", null, null, false, null);
            Console.WriteLine(Environment.CurrentDirectory);
            // The first argument is the folder holding the browser runtime, and navigation can
            // only start once EnsureCoreWebView2Async has finished with this environment.
            var environment = await CoreWebView2Environment.CreateAsync("C:\\coddgpwebview\\coddgpwebview", tempWebCacheDir, options);
            await webView.EnsureCoreWebView2Async(environment);
            webView.CoreWebView2.WebResourceResponseReceived += WebView_WebResourceResponseReceived;
            webView.CoreWebView2.Navigate("https://apps.careportal.example");

            MaximizeBox = false;
            MinimizeBox = true;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            this.TopMost = true;


            // A 1920-pixel-wide screen gives a 520-pixel form, and the browser inside is 510
            // pixels wide and 80 pixels shorter than the screen.
            this.Size = new Size((Screen.PrimaryScreen.Bounds.Width / 4)+40, Screen.PrimaryScreen.Bounds.Height);

            this.Location = new Point(Screen.PrimaryScreen.Bounds.Right - this.Width, Screen.PrimaryScreen.Bounds.Top);

            this.webView.Size = new Size((Screen.PrimaryScreen.Bounds.Width / 4) + 30, Screen.PrimaryScreen.Bounds.Height - 80);

        }

        private void EnsureHttps(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            
            String uri = args.Uri;
            Console.WriteLine("zx---"+uri);
            if (!uri.StartsWith("https://"))
            {
                args.Cancel = true;
            }
        }

        private async  void WebView_WebResourceResponseReceived(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
               
                if (e.Response.StatusCode == 200)
                {

                    // The body is read to the end and the text is not kept.
                    Stream content = await e.Response.GetContentAsync();
                    TextReader tr = new StreamReader(content);
                    tr.ReadToEnd();

                    webView.NavigationStarting += EnsureHttps;

                    // Uses the page address in webView.Source, not the address of the response
                    // that raised the event.
                    string sURL = webView.Source.ToString();
                    

                    if (sURL.Contains(".doc")) {

                        string[] arr = sURL.Split(new string[] { "&t=" }, StringSplitOptions.None);

                        Console.WriteLine(sURL);

                        Console.WriteLine("---2" + arr[1]);
                        
                        Uri myUri = new Uri(arr[0]);

                        string Finaldoc = myUri.Query.Replace("?l=", "");

                        Console.WriteLine("---1"+ Finaldoc);
                        downloaddoc(Finaldoc);
                        downloaddoc2(arr[1]);
                        
                    }
                }
            }
            catch (COMException ex)
            {
                Console.WriteLine("[WebResourceResponseReceived] EX:" + ex.Message);
            }

        }

        private void webView_Click(object sender, EventArgs e)
        {
            Console.WriteLine("-----" + e);
        }

       

        public struct JsonObject
        {
            public string Key;
            public string Value;
        }


        public void deletefiles()
        {
            string docfilepath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), "CAREPLAN");
            string[] files = System.IO.Directory.GetFiles(docfilepath);

            foreach (string t in files)
            {
                System.IO.FileInfo file = new System.IO.FileInfo(t);
                System.Console.WriteLine(file.LastWriteTime.ToShortDateString()+"--"+ DateTime.Now.AddDays(0).ToShortDateString());


                // Comparison is by calendar date only, so a file written yesterday at 23:59 is
                // deleted and one written earlier today is kept.
                if (System.DateTime.Parse(file.LastWriteTime.ToShortDateString()) < System.DateTime.Parse(DateTime.Now.AddDays(0).ToShortDateString()))
                    file.Delete();
                    

                System.Console.WriteLine(file.LastWriteTime.ToShortDateString()+ "----------" + DateTime.Now.AddDays(0).ToShortDateString());

            }
        }




        public void downloaddoc(string url)
        {
            string Url = "https://docx.documents.example/" + url;
            string docfilepath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), "CAREPLAN");

            // The name is used both in the remote URL and as the local file name; a null target
            // means the name escaped the folder and nothing is downloaded.
            string target = ResolveInFolder(docfilepath, url);
            if (target == null)
                return;

            using (var client = new WebClient())
            {
                client.DownloadFile(Url, target);
            }
        }

        /// <summary>
        /// The trailing separator stops a sibling such as "CAREPLAN2" from passing the prefix test,
        /// and GetFullPath collapses "..", so "../x.doc" resolves onto the Desktop itself and
        /// returns null.
        /// </summary>
        private static string ResolveInFolder(string folder, string name)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(root + name);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Same steps as downloaddoc, used for the name taken after "&amp;t=".
        /// </summary>
        public void downloaddoc2(string url)
        {
            string Url = "https://docx.documents.example/" + url;
            string docfilepath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), "CAREPLAN");

            string target = ResolveInFolder(docfilepath, url);
            if (target == null)
                return;

            using (var client = new WebClient())
            {
                client.DownloadFile(Url, target);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// The browser starts at zero size and the form off-screen at (-100, -100) until the Load
        /// handler sizes and places them.
        /// </summary>
        private void InitializeComponent()

        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RALDATO));
            this.webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).BeginInit();
            this.SuspendLayout();
            // 
            // webView
            // 
            this.webView.AllowExternalDrop = true;
            this.webView.CreationProperties = null;
            this.webView.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView.Location = new System.Drawing.Point(0, 0);
            this.webView.Name = "webView";
            this.webView.Size = new System.Drawing.Size(0, 0);
            this.webView.TabIndex = 0;
            this.webView.ZoomFactor = 1D;
            this.webView.Click += new System.EventHandler(this.webView_Click);
            // 
            // RALDATO
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(124, 0);
            this.Controls.Add(this.webView);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(-100, -100);
            this.Name = "RALDATO";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "RALDATO";
            this.Load += new System.EventHandler(this.RALDATO_Load);
            ((System.ComponentModel.ISupportInitialize)(this.webView)).EndInit();
            this.ResumeLayout(false);

        }

        private WebView2 webView;
        
        
        private IContainer components = null;
    }
}
