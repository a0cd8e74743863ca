using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace XCompose.Tests
{
    [Collection("desktop")]
    public class ConsoleTests
    {
        static bool HasPayDialog()
        {
            foreach (Form f in Application.OpenForms) if (f is PayDialog) return true;
            return false;
        }

        static void Send(string json) { File.AppendAllText(Desk.Messages, json + "\n"); }

        [Fact]
        public void ConsoleShowsTheStateAndSavesAToggle()
        {
            Environment.SetEnvironmentVariable("XCOMPOSE_WEBVIEW_MESSAGES", Desk.Messages);
            Desk.Reset();
            using (Tray t = new Tray())
            {
                Tray.Run(() => Desk.Call(t.App, "ShowConsole"));
                ConsoleWindow console = Tray.Run(() => (ConsoleWindow)Desk.Get(t.App, "consoleWnd"));
                Func<string> shown = () => Tray.Run(() => ((WebView2)Desk.Get(console, "webView")).CoreWebView2?.LastScript ?? "");
                Desk.WaitFor(() => shown().Contains("\"statusTitle\":\"免费版 · 剩 3/3 次\""), 5000, "the state on the page");
                Assert.Contains("\"hotkey\":\"Ctrl+Alt+T\"", shown());
                Tray.Run(() => Desk.Call(t.App, "ShowConsole"));
                // A second ShowConsole reuses the open window instead of making another.
                Assert.Same(console, Tray.Run(() => Desk.Get(t.App, "consoleWnd")));

                Send("{\"t\":\"toggle\",\"k\":\"topMost\",\"v\":false}");
                Desk.WaitFor(() => shown().Contains("\"topMost\":false"), 5000, "the state pushed back");
                Assert.False(Config.Load(Config.Path).AlwaysOnTop);
                Assert.False(Tray.Run(() => ((ToolStripMenuItem)Desk.Get(t.App, "miTopMost")).Checked));
                // The tray writes its config after this click, so the console's top-most change
                // must survive that save.
                t.Click("发帖后自动关闭窗口"); // the tray saves its config, the console's change kept
                Assert.False(Config.Load(Config.Path).AlwaysOnTop);

                // An unknown key and a non-object message come before a valid toggle; seeing that
                // toggle applied, with no failure logged, shows the two were passed over.
                Send("{\"t\":\"toggle\",\"k\":\"bogus\",\"v\":true}");
                Send("[\"toggle\"]");
                Send("{\"t\":\"toggle\",\"k\":\"autoClose\",\"v\":false}");
                Desk.WaitFor(() => shown().Contains("\"autoClose\":false"), 5000, "the last toggle");
                Assert.DoesNotContain("bogus", Desk.Log());
                Assert.DoesNotContain("控制台消息处理失败", Desk.Log());
                Assert.False(Config.Load(Config.Path).AlwaysOnTop);

                Send("{\"t\":\"upgrade\"}");
                Desk.WaitFor(() => Tray.Run(() => HasPayDialog()), 5000, "the pay dialog");
                Tray.Run(delegate { foreach (Form f in Application.OpenForms) if (f is PayDialog) { f.Close(); break; } });
                Tray.Run(() => console.Close());
            }
        }
    }
}
