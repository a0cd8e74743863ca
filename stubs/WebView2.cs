// Stand-in for the WebView2 control (NuGet Microsoft.Web.WebView2) off Windows, where no WebView2
// runtime exists: the members that ConsoleWindow calls. It renders no page and runs no script: it takes
// the page, reports the navigation as completed, and draws the last script it was given, so the state
// pushed to the page is seen on screen. The page's messages come from the file named by the environment
// variable XCOMPOSE_WEBVIEW_MESSAGES, one JSON message a line, each raised once as WebMessageReceived
// on the UI thread.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    /// <summary>
    /// These are plain stored values with no effect in this stub; the real settings change the
    /// browser's behaviour.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsScriptEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Always true here; the real property reports whether the navigation succeeded.
        /// </summary>
        public bool IsSuccess { get { return true; } }
    }

    public class CoreWebView2
    {
        readonly Control host;
        internal string LastScript = "";
        internal CoreWebView2(Control host) { this.host = host; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void NavigateToString(string html)
        {
            host.BeginInvoke((Action)delegate
            {
                EventHandler<CoreWebView2NavigationCompletedEventArgs> h = NavigationCompleted;
                if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs());
            });
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            LastScript = script;
            host.Invalidate();
            // Always completes with the JSON text null; the real call completes with the script's
            // result serialized as JSON.
            return Task.FromResult("null");
        }

        internal void RaiseWebMessage(string json)
        {
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> h = WebMessageReceived;
            if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        static long consumed; // bytes of the message file already raised, for the whole process
        Timer poll;

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored here, unlike the real control, which initializes
        /// from it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            poll = new Timer { Interval = 200 };
            poll.Tick += delegate { ReadMessages(); };
            poll.Start();
            return Task.FromResult(0);
        }

        void ReadMessages()
        {
            string path = Environment.GetEnvironmentVariable("XCOMPOSE_WEBVIEW_MESSAGES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            string text;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length <= consumed) return;
                fs.Seek(consumed, SeekOrigin.Begin);
                byte[] buf = new byte[fs.Length - consumed];
                int n = fs.Read(buf, 0, buf.Length);
                int end = Array.LastIndexOf(buf, (byte)'\n', n - 1);
                if (end < 0) return; // only whole lines
                consumed += end + 1;
                text = Encoding.UTF8.GetString(buf, 0, end + 1);
            }
            foreach (string line in text.Split('\n'))
                if (line.Trim().Length > 0) CoreWebView2.RaiseWebMessage(line.Trim());
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string shown = "WebView2 stand-in: ui/console.html\n\n" + (CoreWebView2 == null ? "" : CoreWebView2.LastScript);
            TextRenderer.DrawText(e.Graphics, shown, Font, new Rectangle(12, 12, Width - 24, Height - 24), Color.Black,
                TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && poll != null) poll.Dispose();
            base.Dispose(disposing);
        }
    }
}
