/*
 * Desktop tests that drive the tray app end to end: they reset shared state through Desk, start a
 * Tray or the whole program, send real key and mouse input with xdotool, and check the shared log,
 * the license counters and the open forms. Tests depend on one display, one hotkey and one set of
 * config and license files, so the desktop collection runs them one at a time. The last few cover
 * the self-test report, autostart, config round-trips and hotkey parsing directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace XCompose.Tests
{
    /// <summary>
    /// Every test here shares the global hotkey, the log and the files under the program folder, so
    /// parallel runs would collide.
    /// </summary>
    [Collection("desktop")]
    public class TrayTests
    {
        /// <summary>
        /// Sends the default hotkey through the X server and waits for xdotool to finish, not for
        /// the app to react, so callers poll the log afterwards.
        /// </summary>
        static void PressHotkey() { Process.Start("xdotool", "key ctrl+alt+t").WaitForExit(); }

        [Fact]
        public void StartRegistersHotkeyAndBuildsTheMenu()
        {
            Desk.Reset();
            using (Tray t = new Tray())
            {
                Assert.Contains("全局热键已注册: Ctrl+Alt+T", Desk.Log());
                // Separator entries have empty text and are dropped, so the expected list holds
                // only the labelled items in menu order.
                string[] items = Tray.Run(() => t.Icon.ContextMenuStrip.Items
                    .Cast<ToolStripItem>().Select(i => i.Text).Where(s => s != "").ToArray());
                Assert.Equal(new[] { "授权: 免费版(剩 3/3 次)", "升级永久版(¥9.9)", "控制台", "打开发帖窗口(Ctrl+Alt+T)",
                    "发帖后自动关闭窗口", "发帖窗口置顶", "开机自启", "退出" }, items);
            }
        }

        [Fact]
        public void UnreadableHotKeyFallsBackAndTakenHotKeyIsReported()
        {
            // An unparsable hotkey in the config must not stop startup: the log shows the fallback
            // and then a normal registration of the default.
            Desk.Reset(c => c.HotKey = "Ctrl+Alt+Nope");
            using (new Tray())
            {
                Assert.Contains("已回退默认 Ctrl+Alt+T", Desk.Log());
                Assert.Contains("全局热键已注册: Ctrl+Alt+T", Desk.Log());
                // A second Tray started while the first still holds Ctrl+Alt+T cannot register the
                // same hotkey, so its failure is logged.
                using (new Tray()) Assert.Contains("全局热键 Ctrl+Alt+T 注册失败", Desk.Log());
            }
        }

        [Fact]
        public void EachHotkeyPressRunsComposeAndMissingChromeUsesNoFreeUse()
        {
            Desk.Reset();
            using (new Tray())
            {
                for (int press = 1; press <= 2; press++)
                {
                    PressHotkey();
                    // Counts log lines rather than checking for one, so each press must add its
                    // own missing-Chrome line before the next press is sent.
                    Desk.WaitFor(() => Desk.Log().Split('\n').Count(l => l.Contains("找不到 chrome.exe")) == press, 5000, "compose " + press);
                }
                // Both presses failed to find Chrome, and the free quota is still full, so a
                // failed launch does not use up a free open.
                Assert.Equal(3, License.Remaining());
            }
        }

        [Fact]
        public void SpentQuotaTurnsTheHotkeyIntoThePayDialog()
        {
            Desk.Reset();
            // Uses up exactly FreeUses opens before any Tray exists, so the tray starts already
            // out of quota.
            for (int i = 0; i < License.FreeUses; i++) { Assert.True(License.CanOpen()); License.ConsumeOne(); }
            Assert.False(License.CanOpen());
            Assert.Equal(0, License.Remaining());
            using (Tray t = new Tray())
            {
                Assert.Equal("授权: 免费额度已用完", Tray.Run(() => (string)Desk.Call(t.App, "LicenseMenuText")));
                PressHotkey();
                Desk.WaitFor(() => Tray.Run(() => Application.OpenForms.OfType<PayDialog>().Any()), 5000, "the pay dialog");
                Assert.Contains("热键拒绝", Desk.Log());
                // With no quota left, the hotkey shows the pay dialog in place of a compose
                // attempt, so nothing about Chrome is logged.
                Assert.DoesNotContain("chrome", Desk.Log());
                // Closes the dialog here so it does not stay in Application.OpenForms for later
                // tests.
                Tray.Run(() => Application.OpenForms.OfType<PayDialog>().First().Close());
            }
        }

        [Fact]
        public void ExitFromTheTrayMenuEndsTheProgram()
        {
            Desk.Reset();
            Process search = Process.Start("xdotool", "search --class trayer");
            search.WaitForExit();
            // A tray panel is needed for the icon to be clickable; trayer is started only when
            // xdotool finds none, and only a panel started here is killed at the end.
            Process panel = search.ExitCode == 0 ? null // this display has its tray already
                : Process.Start("trayer", "--edge top --align right --widthtype pixel --width 100 --height 24");
            Process app = Desk.StartProgram("--quiet");
            try
            {
                Desk.WaitFor(() => Desk.Log().Contains("全局热键已注册"), 15000, "the start");
                // Registration is logged before the icon is sure to be shown in the panel, so this
                // pause gives it time to appear.
                System.Threading.Thread.Sleep(2000);
                Process size = Process.Start(new ProcessStartInfo("xdotool", "getdisplaygeometry") { RedirectStandardOutput = true, UseShellExecute = false });
                int width = int.Parse(size.StandardOutput.ReadToEnd().Split(' ')[0]);
                // The panel is 100 pixels wide at the top right, so x = width - 14 and y = 12 land
                // inside it; a right click opens the menu, and Up then Return picks the bottom
                // item, Exit.
                Process.Start("xdotool", "mousemove " + (width - 14) + " 12 sleep 1 click 3 sleep 1 key Up sleep 0.5 key Return").WaitForExit();
                Assert.True(app.WaitForExit(5000), "the program did not end");
                // Exiting through the menu must also stop the always-on-top guard, which logs this
                // line.
                Assert.Contains("置顶守卫停止", Desk.Log());
            }
            finally
            {
                // Cleanup runs even on a failed assertion, so no stray app or panel is left behind
                // for later tests.
                if (!app.HasExited) app.Kill();
                if (panel != null && !panel.HasExited) panel.Kill();
            }
        }

        [Fact]
        public void SelfTestWritesItsReport()
        {
            Config c = Desk.Reset();
            SelfTest.Run(c);
            string log = Desk.Log();
            Assert.Contains("[1] 配置读取: HotKey=Ctrl+Alt+T 窗口=600x700@(100,80)", log);
            // Ctrl+Alt+T gives mods 0x3 and vk 0x54, the same values HotKeyParserRules checks.
            Assert.Contains("[2] 热键解析: OK (mods=0x3 vk=0x54)", log);
            Assert.Contains("[3] 热键占用检测: OK", log);
            Assert.Contains("[4] Chrome 检测: 未找到", log);
            Assert.Contains("[5] Chrome 进程", log);
            Assert.Contains("[6] DPI 缩放 100", log);
        }

        [Fact]
        public void PayDialogChecksTheEmailAndRefusesACodeNotSignedForThisMachine()
        {
            Desk.Reset();
            using (Tray t = new Tray())
            {
                Tray.Run(delegate
                {
                    using (PayDialog pay = new PayDialog())
                    {
                        Label result = (Label)Desk.Get(pay, "lbResult");
                        // A blank address and one with nothing before the @ are both refused with
                        // the same message.
                        foreach (string mail in new[] { " ", "@example.com" })
                        {
                            ((TextBox)Desk.Get(pay, "tbEmail")).Text = mail;
                            Desk.Call(pay, "DoMailTo");
                            Assert.Equal("请先填写你的邮箱，再点击通知开发者", result.Text);
                        }
                        // The payload names this machine, but the signature part is 256 zero
                        // bytes, so activation must fail.
                        string forged = License.B64UrlEncode(System.Text.Encoding.UTF8.GetBytes("XCL1|lifetime|" + License.MachineId()))
                            + "." + License.B64UrlEncode(new byte[256]);
                        ((TextBox)Desk.Get(pay, "tbCode")).Text = forged;
                        Desk.Call(pay, "DoActivate");
                        Assert.StartsWith("激活码无效或不属于本机", result.Text);
                        Assert.False(pay.ActivatedNow);
                    }
                });
            }
            // A refused code must leave no license file behind and no licensed state.
            Assert.False(File.Exists(Path.Combine(Program.BaseDir, "license.dat")));
            Assert.False(License.IsLicensed());
        }

        [Fact]
        public void AutostartSwitchWritesAndRemovesTheRunValue()
        {
            Desk.Reset();
            // Autostart changes machine-wide state, so the state found before the test is put back
            // in finally.
            bool before = Autostart.IsEnabled();
            try
            {
                Autostart.SetEnabled(true);
                Assert.True(Autostart.IsEnabled());
                Autostart.SetEnabled(false);
                Assert.False(Autostart.IsEnabled());
            }
            finally { Autostart.SetEnabled(before); }
        }

        [Fact]
        public void ConfigDefaultsAreWrittenOutAndRoundTrip()
        {
            // With no file on disk, Load writes the defaults out and returns them.
            File.Delete(Config.Path);
            Config c = Config.Load(Config.Path);
            Assert.True(File.Exists(Config.Path));
            Assert.Equal("Ctrl+Alt+T", c.HotKey);
            Assert.True(c.AutoCloseAfterPost);
            c.HotKey = "Shift+F5"; c.WindowWidth = 777; c.AlwaysOnTop = false;
            c.Save();
            Config back = Config.Load(Config.Path);
            Assert.Equal("Shift+F5", back.HotKey);
            Assert.Equal(777, back.WindowWidth);
            Assert.False(back.AlwaysOnTop);
        }

        [Fact]
        public void HotKeyParserRules()
        {
            uint mods, vk;
            HotKeyParser.Parse("Ctrl+Alt+T", out mods, out vk);
            Assert.Equal(3u, mods); Assert.Equal(0x54u, vk);
            HotKeyParser.Parse(" shift + win + f5 ", out mods, out vk);
            // Case and spaces are ignored; Shift plus Win gives 0xC, and F5 is vk 0x74.
            Assert.Equal(0xCu, mods); Assert.Equal(0x74u, vk);
            HotKeyParser.Parse("Control+7", out mods, out vk);
            Assert.Equal(2u, mods); Assert.Equal((uint)'7', vk);
            // Each of these must throw: an empty string, no key, an unknown key, two keys, a
            // modifier used as the key, or a number given as text in place of a key name.
            foreach (string bad in new[] { "", "Ctrl+Alt", "Ctrl+Nope", "Ctrl+A+B", "Ctrl+ShiftKey", "Ctrl+65" })
                Assert.ThrowsAny<FormatException>(() => HotKeyParser.Parse(bad, out mods, out vk));
        }
    }

    /// <summary>
    /// DisableParallelization also stops this collection from running alongside other collections.
    /// </summary>
    [CollectionDefinition("desktop", DisableParallelization = true)]
    public class DesktopCollection { }
}
