// Stand-in for the NuGet package Microsoft.Web.WebView2 where Edge's WebView2 runtime does not exist:
// the types and members that RALDATO.cs uses, no browser. It fetches each page for real and shows it
// as the list of its links; double-clicking a link navigates to it.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties { }

    public class WebView2 : ListBox, ISupportInitialize
    {
        public bool AllowExternalDrop { get; set; }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public double ZoomFactor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        /// <summary>
        /// The environment argument is ignored here and CoreWebView2 is set at once. The real
        /// control starts a browser process asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal bool Starting(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, args);
            return !args.Cancel;
        }

        internal void ShowPage(Uri source, string page)
        {
            Source = source;
            Items.Clear();
            foreach (Match link in Regex.Matches(page, "href=\"([^\"]*)\""))
                Items.Add(new Uri(source, link.Groups[1].Value));
            if (Items.Count == 0)
                Items.Add(page);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            if (SelectedItem is Uri link)
                CoreWebView2.Navigate(link.ToString());
        }

        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount, object customSchemeRegistrations)
        {
        }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// All three arguments are ignored here. The real CreateAsync uses the given folders and
        /// options.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly WebView2 view;

        internal CoreWebView2(WebView2 view)
        {
            this.view = view;
        }

        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;

        // Called on the UI thread, so the events after each await reach the form there too.
        public async void Navigate(string uri)
        {
            if (!view.Starting(uri))
                return;
            HttpResponseMessage response;
            try
            {
                response = await http.GetAsync(uri);
            }
            catch (HttpRequestException e)
            {
                view.ShowPage(new Uri(uri), "Can't reach " + uri + ": " + e.Message);
                return;
            }
            byte[] content = await response.Content.ReadAsByteArrayAsync();
            view.ShowPage(new Uri(uri), Encoding.UTF8.GetString(content));
            // Raised once per navigation with the page's bytes. The real event fires for every
            // resource a page requests.
            WebResourceResponseReceived?.Invoke(view, new CoreWebView2WebResourceResponseReceivedEventArgs
            {
                Response = new CoreWebView2WebResourceResponse { StatusCode = (int)response.StatusCode, content = content }
            });
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceResponse Response { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal byte[] content;
        public int StatusCode { get; internal set; }

        public Task<Stream> GetContentAsync()
        {
            return Task.FromResult<Stream>(new MemoryStream(content));
        }
    }
}
