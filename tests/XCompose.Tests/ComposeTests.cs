/*
 * Runs the compose flow end to end against Chromium and a local compose page in three ways:
 * through the tray menu, through the --compose command line in a separate process, and through
 * ComposeAction and PostWatch directly. The tests check outcomes from outside, by the log text,
 * the window's top-most extended style, the free-use count and whether the window handle still
 * exists. Every test starts and ends with no Chrome process, so the first Chrome window in Z order
 * is the one the test opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace XCompose.Tests
{
    // Jobs 3 to 8 with Debian's Chromium as Chrome.
    [Collection("desktop")]
    public class ComposeTests : IDisposable
    {
        /// <summary>
        /// The extended-style index and the top-most bit, tested against GetWindowLong's result.
        /// </summary>
        const int GWL_EXSTYLE = -20, WS_EX_TOPMOST = 0x8;

        public ComposeTests() { Desk.KillChrome(); }
        public void Dispose() { TopMostGuard.Stop(); Desk.KillChrome(); }

        static bool TopMost(long h) { return (Win32.GetWindowLong((IntPtr)h, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0; }

        static long OpenFromTray(Tray t)
        {
            t.Click("打开发帖窗口");
            Desk.WaitFor(() => Desk.Log().Contains("完成:"), 20000, "the compose window");
            return Desk.ComposeWindow();
        }

        [Fact]
        public void ComposeOpensPinsGuardsAndClosesOnceSent()
        {
            Desk.Reset(c => { c.ChromePath = Desk.Chrome(); c.WindowLeft = 120; c.WindowTop = 90; c.WindowWidth = 500; c.WindowHeight = 600; });
            Desk.Page(8000);
            using (Tray t = new Tray())
            {
                t.Click("打开发帖窗口");
                // The click on the line above starts a compose, and OpenFromTray clicks again
                // while it runs, so the log must show the second trigger ignored.
                long h = OpenFromTray(t);
                Assert.Contains("上一次触发还在执行,忽略本次", Desk.Log());
                Assert.Contains("完成:物理 (120,90) 500x600 / 逻辑 500x600 @ (120,90)", Desk.Log());
                // One use of three is spent once the compose succeeds, and the tray's licence menu
                // text shows the same count.
                Desk.WaitFor(() => License.Remaining() == 2, 2000, "one free use spent");
                Assert.Equal("授权: 免费版(剩 2/3 次)", Tray.Run(() => (string)Desk.Call(t.App, "LicenseMenuText")));

                Assert.True(TopMost(h));
                // xprop removes the window's state property, dropping the top-most state from
                // outside the program; the guard must put it back within 1.5 s.
                Process.Start("xprop", "-id " + h + " -remove _NET_WM_STATE").WaitForExit();
                Assert.False(TopMost(h));
                Desk.WaitFor(() => TopMost(h), 1500, "the guard to restore top-most");

                // The page retitles itself after 8 s. Within 20 s the post watch must notice, log
                // its probe and the title it judged a success, and close the window.
                Desk.WaitFor(() => !Win32.IsWindow((IntPtr)h), 20000, "the post watch to close the window");
                Assert.Contains("UIA-PROBE-RESULT", Desk.Log());
                Assert.Contains("hit=(无)", Desk.Log());
                Assert.Contains("发帖成功判定: [标题:Your post was sent]", Desk.Log());
            }
        }

        [Fact]
        public void TraySwitchesActOnTheOpenComposeWindow()
        {
            Desk.Reset(c => { c.ChromePath = Desk.Chrome(); c.AutoCloseAfterPost = false; });
            Desk.Page(-1);
            using (Tray t = new Tray())
            {
                long h = OpenFromTray(t);
                Assert.True(TopMost(h));
                // Turning the switch off saves the config and unpins the window at once; after 1.2
                // s the guard still has not re-pinned it.
                t.Click("发帖窗口置顶");
                Assert.False(Config.Load(Config.Path).AlwaysOnTop);
                Assert.False(TopMost(h));
                Thread.Sleep(1200);
                Assert.False(TopMost(h));

                t.Click("发帖后自动关闭窗口");
                Assert.True(Config.Load(Config.Path).AutoCloseAfterPost);
                // Switching auto-close on while a compose window is open attaches a watch to that
                // window; switching it off again ends the watch and leaves the window open.
                Desk.WaitFor(() => Desk.Log().Contains("发帖监视启动"), 3000, "the attached post watch");
                Assert.Contains("补挂发帖监视", Desk.Log());
                t.Click("发帖后自动关闭窗口");
                Desk.WaitFor(() => Desk.Log().Contains("发帖监视结束: AutoCloseAfterPost 开关已关闭"), 3000, "the watch to end");
                Assert.True(Win32.IsWindow((IntPtr)h));

                // another site's window, its title holding an x, is neither pinned nor adopted by the guard
                string other = Path.Combine(Desk.Temp, "inbox.html");
                File.WriteAllText(other, "<!doctype html><title>Inbox</title>");
                Process.Start(Desk.Chrome(), "--new-window --app=" + new Uri(other).AbsoluteUri);
                long inbox = 0;
                // Waits for a Chrome window other than the compose one whose title is Inbox, the
                // page just written.
                Desk.WaitFor(() => (inbox = Win32.ListChromeTopWindows(Win32.ChromePids()).FirstOrDefault(w => w != h)) != 0
                    && Win32.GetTitle((IntPtr)inbox) == "Inbox", 10000, "the other window");
                Win32.CloseWindowGracefully((IntPtr)h);
                Desk.WaitFor(() => !Win32.IsWindow((IntPtr)h), 5000, "the compose window to close");
                t.Click("发帖窗口置顶");
                Thread.Sleep(1200);
                // With the compose window closed, turning top-most back on must not pin the other
                // site's window.
                Assert.False(TopMost(inbox));
            }
        }

        [Fact]
        public void ComposeSwitchWatchesInTheForegroundAndUsesOneFreeUse()
        {
            Desk.Reset(c => c.ChromePath = Desk.Chrome());
            Desk.Page(5000);
            // The page reports sent after 5 s. Within 40 s the separate process must compose,
            // watch, auto-close and exit 0, spending one use.
            Process p = Desk.StartProgram("--compose --quiet");
            Assert.True(p.WaitForExit(40000), "--compose did not end");
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("自动关闭完成", Desk.Log());
            Assert.Equal(2, License.Remaining());

            // Using up the last two uses makes the next run refuse; that run is killed because the
            // pay dialog it opens waits for a user. Only one Chrome start in the log shows the
            // refused run never launched Chrome.
            License.ConsumeOne(); License.ConsumeOne();
            p = Desk.StartProgram("--compose --quiet");
            try { Desk.WaitFor(() => Desk.Log().Contains("--compose 拒绝"), 15000, "the licence gate"); }
            finally { p.Kill(); }
            Assert.Equal(1, Desk.Log().Split('\n').Count(l => l.Contains("已启动 Chrome")));
        }

        [Fact]
        public void NoNewWindowWithinPollTimeoutFails()
        {
            // A poll timeout of 0 leaves no time to see a new window, so Run returns false and
            // reports an error through the callback.
            Config cfg = Desk.Reset(c => { c.ChromePath = Desk.Chrome(); c.PollTimeoutMs = 0; });
            Desk.Page(-1);
            string told = null;
            Assert.False(new ComposeAction(cfg, (title, msg, error) => { if (error) told = title; }).Run());
            Assert.Equal("X 快速发帖:没抓到新窗口", told);
        }

        [Fact]
        public void PostWatchEndsWhenTheUserClosesTheWindow()
        {
            Config cfg = Desk.Reset(c => c.ChromePath = Desk.Chrome());
            cfg.AutoCloseAfterPost = false; // this compose starts no watch of its own
            Desk.Page(-1);
            Assert.True(new ComposeAction(cfg, null).Run());
            long h = Desk.ComposeWindow();
            // The watch is built from the saved config, where auto-close is still on, and the page
            // never reports sent, so only closing the window can end it.
            Thread watch = new Thread(new PostWatch(Config.Load(Config.Path), h).Run);
            watch.Start();
            Thread.Sleep(700);
            Win32.CloseWindowGracefully((IntPtr)h);
            // Join within 5 s shows the watch returns once the user closes the window.
            Assert.True(watch.Join(5000));
            Assert.Contains("发帖监视结束: 窗口已被关闭", Desk.Log());
        }
    }
}
