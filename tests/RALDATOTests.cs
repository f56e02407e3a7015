/*
 * Runs the RALDATO form against a local portal site, all on one shared UI thread. Each test first
 * points the desktop at its own temporary folder, then calls Start, which shows the form there and
 * waits for it to reach the portal root. The form's private webView is read by reflection so tests
 * can navigate it and poll its Source. Documents served for a test are written into the site
 * folder with a test- prefix, so Dispose can delete them along with the temporary desktop.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WindowsFormsApp1
{
    // Needs a display (xvfb-run) and the stand-in portal of stubs/portal (start.sh).
    public class RALDATOTests : IDisposable
    {
        private const string Portal = "https://apps.careportal.example";
        /// <summary>
        /// Four levels up from the test binaries' folder to the repository, then into the portal's
        /// site folder.
        /// </summary>
        private static readonly string Site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "portal", "site");
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own desktop and CAREPLAN
        /// folder.
        /// </summary>
        private readonly string Desktop = Path.Combine(Path.GetTempPath(), "raldato-" + Guid.NewGuid());
        private string CarePlan => Path.Combine(Desktop, "CAREPLAN");
        private RALDATO form;
        private WebView2 webView;

        public RALDATOTests()
        {
            // Set before Start creates the form, so the form's desktop path resolves to this
            // test's folder.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop); // Mono's Desktop folder
        }

        // One UI thread for all tests: Mono's WinForms posts every await's continuation to the first one.
        private static readonly Control ui = StartUi();

        private static Control StartUi()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            // Application.Run with no form pumps messages until the process ends. Marking the
            // thread as background keeps it from holding the test run open.
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until the control's handle exists, because Invoke on it needs a handle.
            ready.Wait();
            return control;
        }

        // Shows the form as Application.Run does in Program, and waits for the portal.
        private void Start()
        {
            // Creating and showing the form on the UI thread puts its handle and every later event
            // there.
            ui.Invoke((Action)(() =>
            {
                form = new RALDATO();
                form.Show();
            }));
            // GetField returns null if the field is renamed, so GetValue would then throw a
            // NullReferenceException here.
            webView = (WebView2)typeof(RALDATO).GetField("webView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            WaitFor(Portal);
        }

        private void Open(string address)
        {
            // Navigate has to run on the UI thread so its continuations and events stay there.
            form.Invoke((Action)(() => webView.CoreWebView2.Navigate(address)));
        }

        private void WaitFor(string address)
        {
            // Polls at most 600 times 50 ms, about 30 s. Uri equality means the portal root with
            // or without its trailing slash both match.
            for (int i = 0; i < 600 && webView.Source != new Uri(address); i++)
                Thread.Sleep(50);
            // Source is set just before the response event is raised in the same UI callback, so
            // this empty Invoke returns only after that callback finishes.
            form.Invoke((Action)(() => { })); // the page's handlers have run on the UI thread
            Assert.Equal(new Uri(address), webView.Source);
        }

        private string ServeDocument(string name)
        {
            // The test- prefix lets Dispose delete these files. The returned name is what goes
            // into the page's query string.
            File.WriteAllText(Path.Combine(Site, name), "held by the document server: " + name);
            return name;
        }

        public void Dispose()
        {
            // Null when Start was never reached, and then there is no form to close.
            form?.Invoke((Action)form.Close);
            foreach (string file in Directory.GetFiles(Site, "test-*"))
                File.Delete(file);
            if (Directory.Exists(Desktop))
                Directory.Delete(Desktop, true);
        }

        [Fact]
        public void OpensOnTheRightEdgeOfThePrimaryScreen()
        {
            Start();
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // With a 1920-pixel-wide screen the width is 480 + 40 = 520, so the form spans x 1400
            // to 1920 at full height.
            int width = screen.Width / 4 + 40;
            Assert.Equal(new Rectangle(screen.Right - width, screen.Top, width, screen.Height), form.Bounds);
            Assert.True(form.TopMost);
            Assert.Equal(FormBorderStyle.FixedSingle, form.FormBorderStyle);
            Assert.False(form.MaximizeBox);
        }

        [Fact]
        public void StartDeletesCarePlanFilesWrittenBeforeToday()
        {
            Directory.CreateDirectory(CarePlan);
            string old = Path.Combine(CarePlan, "old.docx"), today = Path.Combine(CarePlan, "today.docx");
            File.WriteAllText(old, "old");
            File.WriteAllText(today, "today");
            // Two days back is before today even right after midnight. The today.docx file keeps
            // the current time.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
            Start();
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(today));
        }

        [Fact]
        public void CarePlanPageDownloadsBothDocuments()
        {
            string plan = ServeDocument("test-plan-" + Guid.NewGuid() + ".docx");
            string other = ServeDocument("test-other-" + Guid.NewGuid() + ".docx");
            Start();
            // The l and t parameters name the two documents the page should have downloaded into
            // CAREPLAN under the same names.
            string page = Portal + "/plan.html?l=" + plan + "&t=" + other;
            Open(page);
            WaitFor(page);
            Assert.Equal(File.ReadAllText(Path.Combine(Site, plan)), File.ReadAllText(Path.Combine(CarePlan, plan)));
            Assert.Equal(File.ReadAllText(Path.Combine(Site, other)), File.ReadAllText(Path.Combine(CarePlan, other)));
        }

        [Fact]
        public void DownloadsNothingWithoutDocOrOutsideCarePlan()
        {
            string text = ServeDocument("test-" + Guid.NewGuid() + ".txt");
            string outside = ServeDocument("test-" + Guid.NewGuid() + ".docx");
            Start();
            // The first page names only a .txt file and the second climbs out of the site with
            // ../. Neither should end up in CAREPLAN or on the desktop.
            foreach (string page in new[] { Portal + "/plan.html?l=" + text + "&t=" + text, Portal + "/plan.html?l=../" + outside + "&t=../" + outside })
            {
                Open(page);
                WaitFor(page);
            }
            // GetFiles throws if CAREPLAN does not exist, so this also requires the form to have
            // created it.
            Assert.Empty(Directory.GetFiles(CarePlan));
            Assert.False(File.Exists(Path.Combine(Desktop, outside)));
        }

        [Fact]
        public void AfterAPageHasLoadedHttpIsCancelled()
        {
            Start();
            Open("http://apps.careportal.example/");
            // A fixed wait, since a cancelled navigation never changes Source and so leaves
            // nothing for WaitFor to poll on.
            Thread.Sleep(2000);
            form.Invoke((Action)(() => { }));
            Assert.Equal(new Uri(Portal), webView.Source);
        }
    }
}
