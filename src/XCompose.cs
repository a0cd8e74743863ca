/*
 * Runs a tray program that registers a system-wide hotkey and, on each press or menu click, runs a
 * compose action on the thread pool against Chrome windows. A single Config instance is shared by
 * the tray menu, the console window and each compose run, and toggles are saved and pushed at once
 * to a compose window that is already open. A volatile busy flag lets only one compose run proceed
 * at a time. Balloon tips raised from worker threads are posted back through the UI
 * synchronization context captured at construction. Opening is gated by License, which checks an
 * RSA-signed code tied to a machine fingerprint or else counts free uses in a file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace XCompose
{
    // ====================================================================
    // 托盘应用:注册全局热键 + 触发发帖动作
    // ====================================================================
    internal class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Passed to RegisterHotKey and matched against WParam in HotkeyWindow.WndProc; the
        /// UnregisterHotKey call in ExitApp must use the same value.
        /// </summary>
        internal const int HOTKEY_ID = 1;

        Config cfg;
        NotifyIcon tray;
        HotkeyWindow hotkeyWnd;
        /// <summary>
        /// Set on the UI thread before a compose run is queued and cleared in the worker's finally,
        /// so a hotkey press during a run is dropped rather than queued; volatile makes the
        /// worker's reset visible to the UI thread.
        /// </summary>
        volatile bool busy;
        ToolStripMenuItem miAutoClose;
        ToolStripMenuItem miTopMost;
        ToolStripMenuItem miLicense;
        ConsoleWindow consoleWnd;
        SynchronizationContext ui; // 气泡在 UI 线程弹出(发帖动作在线程池里通知)

        #region 控制台窗口

        void ShowConsole()
        {
            try
            {
                // Reuses a live console instead of opening a second one; a form shown with Show is
                // disposed when closed, so IsDisposed tells when a new one is needed.
                if (consoleWnd != null && !consoleWnd.IsDisposed)
                {
                    consoleWnd.Activate();
                    return;
                }
                consoleWnd = new ConsoleWindow();
                consoleWnd.CfgProvider = delegate() { return cfg; }; // 与托盘菜单、发帖共用同一份配置
                // After saving and updating any open compose window, the two tray checkmarks are
                // synced so the menu reflects a change made from the console.
                consoleWnd.CfgSaver = delegate(Config c)
                {
                    c.Save();
                    // 控制台的开关能影响已打开的发帖窗,实时作用到该窗口
                    long hwnd = FindOpenComposeWindow();
                    if (hwnd != 0)
                    {
                        ComposeAction.ApplyTopMost((IntPtr)hwnd, c.AlwaysOnTop);
                        if (c.AlwaysOnTop) TopMostGuard.Start(hwnd);
                        else TopMostGuard.Stop();
                    }
                    if (miTopMost != null) miTopMost.Checked = c.AlwaysOnTop;
                    if (miAutoClose != null) miAutoClose.Checked = c.AutoCloseAfterPost;
                };
                consoleWnd.OpenCompose = delegate() { DoCompose(); };
                consoleWnd.UpgradeRequested += delegate() { ShowPayDialog(consoleWnd != null); };
                consoleWnd.Show();
            }
            catch (Exception e) { Log.Error("控制台打开失败: " + e.Message); }
        }

        #endregion

        /// <summary>
        /// Builds the text of the disabled first menu item. A license takes precedence over the
        /// free count, and Remaining is clamped at zero, so with FreeUses 3 and two used the text
        /// reads 剩 1/3.
        /// </summary>
        string LicenseMenuText()
        {
            if (License.IsLicensed()) return "授权: 永久版";
            int rem = License.Remaining();
            return rem > 0 ? ("授权: 免费版(剩 " + rem + "/" + License.FreeUses + " 次)")
                           : "授权: 免费额度已用完";
        }

        // 在 Chrome 顶层窗口中按标题识别撰写窗句柄
        internal long FindOpenComposeWindow()
        {
            // Every top-level window owned by a Chrome process is tested. A title matches if it
            // ends in "X" or contains "intent" or "Post" in any case, or contains 撰写. A result of
            // 0 means no match, and callers treat it as no open window.
            List<long> wins = Win32.ListChromeTopWindows(Win32.ChromePids());
            long found = 0;
            foreach (long h in wins)
            {
                // A null title is treated as empty so the string tests below cannot throw.
                string t = Win32.GetTitle((IntPtr)h) ?? "";
                if (t.EndsWith("X", StringComparison.Ordinal)
                    || t.IndexOf("intent", StringComparison.OrdinalIgnoreCase) >= 0
                    || t.IndexOf("撰写", StringComparison.Ordinal) >= 0
                    || t.IndexOf("Post", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found = h; // 继续循环 → 取最后一个(通常较新)
                }
            }
            return found;
        }

        public TrayApp(Config cfg)
        {
            this.cfg = cfg;
            // Keeps the UI thread's context so NotifyViaTray can post to it from pool threads; if
            // no WinForms context exists yet, one is created on this thread.
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

            hotkeyWnd = new HotkeyWindow();
            hotkeyWnd.HotkeyPressed += delegate() { DoCompose(); };

            ContextMenuStrip menu = new ContextMenuStrip();
            // Refreshes the license line each time the menu opens, because the used count and the
            // license can change after construction.
            menu.Opening += delegate { if (miLicense != null) miLicense.Text = LicenseMenuText(); };
            miLicense = new ToolStripMenuItem(LicenseMenuText());
            miLicense.Enabled = false;
            menu.Items.Add(miLicense);
            ToolStripMenuItem miUpgrade = new ToolStripMenuItem(
                License.IsLicensed() ? "已解锁永久版" : "升级永久版(" + License.PriceText + ")");
            miUpgrade.Click += delegate { ShowPayDialog(true); };
            menu.Items.Add(miUpgrade);
            ToolStripMenuItem miConsole = new ToolStripMenuItem("控制台");
            miConsole.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            miConsole.Click += delegate { ShowConsole(); };
            menu.Items.Add(miConsole);
            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem miOpen = new ToolStripMenuItem("打开发帖窗口(" + cfg.HotKey + ")");
            miOpen.Click += delegate { DoCompose(); };
            menu.Items.Add(miOpen);
            miAutoClose = new ToolStripMenuItem("发帖后自动关闭窗口");
            miAutoClose.CheckOnClick = true;
            miAutoClose.Checked = cfg.AutoCloseAfterPost;
            miAutoClose.ToolTipText = "开启后，检测到发帖成功即自动关闭撰写窗；发送失败时窗口保留，内容不丢";
            miAutoClose.Click += delegate
            {
                // CheckOnClick has already flipped Checked before Click fires, so the new state
                // goes straight into the shared config and is saved for the next compose run and
                // the console.
                cfg.AutoCloseAfterPost = miAutoClose.Checked; cfg.Save();
                Log.Info("开关变更: AutoCloseAfterPost=" + cfg.AutoCloseAfterPost);
                // 开启瞬间,若已有撰写窗存在,补挂发帖监视(否则等下次打开才生效)
                if (cfg.AutoCloseAfterPost)
                {
                    long openWin = FindOpenComposeWindow();
                    if (openWin != 0)
                    {
                        Log.Info(string.Format("开关开启时发现已打开的撰写窗(0x{0:X})，补挂发帖监视", openWin));
                        // Starts a watcher for the window that is already open on a pool thread,
                        // so the menu click returns at once.
                        PostWatch pw = new PostWatch(cfg, openWin);
                        ThreadPool.QueueUserWorkItem(delegate { pw.Run(); });
                    }
                }
            };
            menu.Items.Add(miAutoClose);
            miTopMost = new ToolStripMenuItem("发帖窗口置顶");
            miTopMost.CheckOnClick = true;
            miTopMost.Checked = cfg.AlwaysOnTop;
            miTopMost.ToolTipText = "开启后，撰写窗将始终显示在其他窗口之上；再次点击取消";
            miTopMost.Click += delegate {
                cfg.AlwaysOnTop = miTopMost.Checked; cfg.Save();
                Log.Info("开关变更: AlwaysOnTop=" + cfg.AlwaysOnTop);
                // The window is looked up before branching so the on case can apply top-most
                // immediately; when none is open, 0 is still passed to TopMostGuard.Start.
                long openWin = FindOpenComposeWindow();
                // 关→开:撰写窗已开时,立刻置顶并启动守护
                if (miTopMost.Checked)
                {
                    if (openWin != 0) ComposeAction.ApplyTopMost((IntPtr)openWin, true);
                    TopMostGuard.Start(openWin);
                }
                else
                {
                    TopMostGuard.Stop();
                }
            };
            menu.Items.Add(miTopMost);

            ToolStripMenuItem miAutostart = new ToolStripMenuItem("开机自启");
            miAutostart.CheckOnClick = true;
            // The initial check comes from the registry rather than the config, so it matches what
            // Windows will start at logon.
            miAutostart.Checked = Autostart.IsEnabled();
            miAutostart.Click += delegate
            {
                Autostart.SetEnabled(miAutostart.Checked);
            };
            menu.Items.Add(miAutostart);

            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem miExit = new ToolStripMenuItem("退出");
            miExit.Click += delegate { ExitApp(); };
            menu.Items.Add(miExit);

            tray = new NotifyIcon();
            tray.Icon = LoadAppIcon();
            tray.Text = "X 快速发帖 — " + cfg.HotKey;
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            tray.DoubleClick += delegate { ShowConsole(); };

            uint mods, vk;
            // An unparsable HotKey is replaced by Ctrl+Alt+T in memory only, without Save, and
            // parsed again; an exception from that second parse is not caught and leaves the
            // constructor.
            try { HotKeyParser.Parse(cfg.HotKey, out mods, out vk); }
            catch (Exception e)
            {
                cfg.HotKey = "Ctrl+Alt+T";
                HotKeyParser.Parse(cfg.HotKey, out mods, out vk);
                string warn = "热键配置无效(" + e.Message + "),已回退默认 Ctrl+Alt+T";
                Log.Error(warn);
                tray.ShowBalloonTip(5000, "X 快速发帖", warn, ToolTipIcon.Warning);
            }

            // MOD_NOREPEAT stops held keys from sending repeated WM_HOTKEY messages. If
            // registration fails, the tray keeps running and its menu still opens the compose
            // window.
            if (!Win32.RegisterHotKey(hotkeyWnd.Handle, HOTKEY_ID,
                mods | (uint)Win32.MOD_NOREPEAT, vk))
            {
                string err = "全局热键 " + cfg.HotKey + " 注册失败(可能已被其他程序占用)。请修改 XCompose.config.json 里的 HotKey 后重启本程序。";
                Log.Error(err);
                tray.ShowBalloonTip(5000, "X 快速发帖", err, ToolTipIcon.Error);
            }
            else
            {
                Log.Info("全局热键已注册: " + cfg.HotKey);
            }
            // Quiet suppresses only this startup balloon; the warning and error balloons above are
            // still shown.
            if (!Program.Quiet)
            {
                tray.ShowBalloonTip(3000, "X 快速发帖已启动",
                    "按 " + cfg.HotKey + " 随时打开发帖窗口。右键托盘图标可设置开机自启。",
                    ToolTipIcon.Info);
            }
        }

        void DoCompose()
        {
            // Both the busy check and the license check run on the UI thread before anything is
            // queued, so a rejected press never reaches the pool.
            if (busy)
            {
                Log.Info("上一次触发还在执行,忽略本次");
                return;
            }
            if (!License.CanOpen())
            {
                // 付费卡点:免费额度用尽 → 打开发帖窗之前先弹升级窗(必须激活才能继续)
                Log.Info("热键拒绝: 免费额度已用尽且未激活 → 弹出付费窗");
                ShowPayDialog(false);
                return;
            }
            // Set before queuing so that a second press arriving before the worker starts is
            // already rejected.
            busy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // NotifyViaTray is handed to the action so it can raise balloons from this
                    // worker thread through the UI context.
                    ComposeAction act = new ComposeAction(cfg, NotifyViaTray);
                    bool composed = act.Run();
                    if (composed) License.ConsumeOne(); // 仅成功发起发帖才计一次,失败不耗额度
                    // Example with FreeUses 3: after the third successful run UsedCount is 3 and
                    // Remaining is 0. The next DoCompose then fails CanOpen unless a license or
                    // admin.flag exists.
                    if (License.Remaining() == 0 && !License.IsLicensed())
                        Log.Info("免费额度已用完，下次热键将弹出付费窗");
                }
                finally { busy = false; }
            });
        }

        void ShowPayDialog(bool openedFromMenu)
        {
            try
            {
                PayDialog pay = new PayDialog();
                pay.StartPosition = FormStartPosition.CenterScreen;
                // ShowDialog blocks the caller until the dialog closes. When it is reached from
                // DoCompose the press ends here, so the user must trigger again after activating.
                pay.ShowDialog(); // 模态:激活前不能发帖
                if (pay.ActivatedNow)
                {
                    tray.ShowBalloonTip(4000, "已解锁永久版", "感谢支持！快捷键已不限次数。", ToolTipIcon.Info);
                }
            }
            catch (Exception e) { Log.Error("付费窗异常: " + e.Message); }
        }

        void NotifyViaTray(string title, string msg, bool error)
        {
            // Post is asynchronous, so the worker does not wait for the balloon; any exception
            // from showing it is swallowed on the UI thread.
            ui.Post(delegate
            {
                try { tray.ShowBalloonTip(5000, title, msg, error ? ToolTipIcon.Error : ToolTipIcon.Info); }
                catch { }
            }, null);
        }

        // 图标:优先程序目录下的 XCompose.ico;缺失或无法加载时回退系统图标
        Icon LoadAppIcon()
        {
            string p = Path.Combine(Program.BaseDir, "XCompose.ico");
            if (File.Exists(p))
            {
                // A corrupt or unreadable icon file falls through to the system icon instead of
                // failing startup.
                try { return new Icon(p); } catch { }
            }
            return SystemIcons.Application;
        }

        void ExitApp()
        {
            // Stops the top-most guard and releases the hotkey before hiding and disposing the
            // tray icon, so nothing is left registered or visible when the message loop ends.
            TopMostGuard.Stop();
            try { Win32.UnregisterHotKey(hotkeyWnd.Handle, HOTKEY_ID); } catch { }
            tray.Visible = false;
            tray.Dispose();
            Application.Exit();
        }
    }

    // 承接系统 WM_HOTKEY 消息的隐藏窗口
    internal class HotkeyWindow : NativeWindow
    {
        public event Action HotkeyPressed;
        public HotkeyWindow()
        {
            // A CreateParams with only a caption and no visible style gives an invisible window
            // whose only role is to receive WM_HOTKEY.
            CreateParams cp = new CreateParams();
            cp.Caption = "XComposeHotkey";
            CreateHandle(cp);
        }
        protected override void WndProc(ref Message m)
        {
            // Only WM_HOTKEY carrying this program's id raises the event; every message still goes
            // on to base.WndProc.
            if (m.Msg == Win32.WM_HOTKEY && m.WParam.ToInt32() == TrayApp.HOTKEY_ID)
            {
                // The delegate is copied to a local so an unsubscribe on another thread cannot
                // null it between the check and the call.
                Action h = HotkeyPressed;
                if (h != null) h();
            }
            base.WndProc(ref m);
        }
    }

    // HKCU\...\Run 开机自启
    internal static class Autostart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "XCompose";

        public static bool IsEnabled()
        {
            try
            {
                // A missing Run key or any registry error counts as disabled. Only the presence of
                // the value is checked, not whether its path points at this executable.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    if (k == null) return false;
                    object v = k.GetValue(ValueName);
                    return v != null;
                }
            }
            catch { return false; }
        }

        public static void SetEnabled(bool enable)
        {
            // CreateSubKey opens the Run key for writing and creates it if absent. The path is
            // quoted so a space in the folder name does not split it. Deletion is skipped when the
            // value is absent because DeleteValue would throw.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enable)
                    k.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
                else if (k.GetValue(ValueName) != null)
                    k.DeleteValue(ValueName);
            }
            Log.Info("开机自启: " + (enable ? "已启用" : "已关闭"));
        }
    }

    #region 自检
    // 打印/弹出一份检查清单
    internal static class SelfTest
    {
        /// <summary>
        /// Builds a numbered checklist of six entries, logs it, and shows it in a message box
        /// unless Quiet is set.
        /// </summary>
        public static void Run(Config cfg)
        {
            List<string> lines = new List<string>();
            lines.Add("[1] 配置读取: HotKey=" + cfg.HotKey + " 窗口=" + cfg.WindowWidth + "x" + cfg.WindowHeight +
                      "@(" + cfg.WindowLeft + "," + cfg.WindowTop + ")");

            uint mods = 0, vk = 0;
            bool parseOk = true;
            try { HotKeyParser.Parse(cfg.HotKey, out mods, out vk); }
            catch (Exception e) { parseOk = false; lines.Add("[2] 热键解析: 失败 — " + e.Message); }
            if (parseOk)
            {
                lines.Add("[2] 热键解析: OK (mods=0x" + mods.ToString("X") + " vk=0x" + vk.ToString("X") + ")");
                // 注册→注销 仅作占用检测
                HotkeyWindow probe = new HotkeyWindow();
                // Registers the parsed combination under id 99 on a throwaway window and
                // unregisters it at once. Success shows only that the combination was free at that
                // moment.
                bool reg = Win32.RegisterHotKey(probe.Handle, 99, mods | (uint)Win32.MOD_NOREPEAT, vk);
                if (reg)
                {
                    Win32.UnregisterHotKey(probe.Handle, 99);
                    lines.Add("[3] 热键占用检测: OK(" + cfg.HotKey + " 当前未被其他程序占用)");
                }
                else
                {
                    lines.Add("[3] 热键占用检测: " + cfg.HotKey + " 已被其他程序占用,请换键");
                }
                try { probe.DestroyHandle(); } catch { } // Mono 的 X11 驱动销毁非控件 NativeWindow 时抛 InvalidCastException
            }
            else
            {
                lines.Add("[3] 热键占用检测: 跳过(解析失败)");
            }

            string chrome = ChromeResolver.Resolve(cfg.ChromePath);
            lines.Add(chrome == null ? "[4] Chrome 检测: 未找到 chrome.exe(请配置 ChromePath)"
                                      : "[4] Chrome 检测: " + chrome);

            // Counts processes named chrome; the count changes only the message shown.
            int chromePids = Process.GetProcessesByName("chrome").Length;
            lines.Add(chromePids > 0 ? "[5] Chrome 进程: 正在运行"
                                     : "[5] Chrome 进程: 未运行(触发时会用默认用户目录拉起 Chrome)");

            // DPI 诊断
            double scale = Win32.SystemScale();
            // Multiplies the configured logical size and position by the system scale and rounds.
            // For example, 600x400 at (100,50) with scale 1.5 is reported as 900x600 at (150,75),
            // and {0:P0} prints the scale as a percentage.
            lines.Add(string.Format("[6] DPI 缩放 {0:P0}:逻辑 {1}x{2}@({3},{4}) → 物理 {5}x{6}@({7},{8})",
                scale, cfg.WindowWidth, cfg.WindowHeight, cfg.WindowLeft, cfg.WindowTop,
                (int)Math.Round(cfg.WindowWidth * scale), (int)Math.Round(cfg.WindowHeight * scale),
                (int)Math.Round(cfg.WindowLeft * scale), (int)Math.Round(cfg.WindowTop * scale)));

            string report = string.Join("\r\n", lines.ToArray());
            Log.Info("SELFTEST 报告:\r\n" + report);
            if (!Program.Quiet)
                MessageBox.Show(report, "XCompose 自检", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }
    #endregion

    #region 授权(RSA-2048,离线)

    /// <summary>
    /// All license state lives in files under Program.BaseDir and is re-read on every call, so
    /// nothing is cached between checks.
    /// </summary>
    public static class License
    {
        /// <summary>
        /// Holds only a modulus and exponent, so codes can be verified here but not produced.
        /// </summary>
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>qiHb9qRa0xlr45NNksBl+g8p/Yl902DQl8An823G4gtBoyNspkqPQePXpPKCEJKK3ijLBEtkjhHfFV4zHQh+Uwxxbcy4V7fahuyWsGf0dmIlCZwCozXZ+7dr2vOzD1iWGXEHgl32hbsTv9usFBbiGp3R9t0ZzwZomQzOBqj4G8QvefcKQJbaSzEGPyfkn5/FWg95QgZPU8iX3ji33Do6MW14SaVO72M6oMqcjfCUZQDFmLpGlZIqQ1boA8RU0eMHKp4X3xW+1B5qkSUrP3jmENjChNoKtKeTt9sj7s2nQSWJxV819DG37n2UnqGhoEb0xWG+RW+RuaM7z+V7/XGEVQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public const int FreeUses = 3;          // 免费额度:3 次
        public const string PriceText = "¥9.9";

        /// <summary>
        /// license.dat holds the full activation code text, and usage.dat holds a plain decimal
        /// count of successful compose runs.
        /// </summary>
        static string LicPath { get { return Path.Combine(Program.BaseDir, "license.dat"); } }
        static string CountPath { get { return Path.Combine(Program.BaseDir, "usage.dat"); } }

        // 设备指纹 = SHA256("XCompose|MachineGuid") 的前 16 位十六进制
        public static string MachineId()
        {
            string raw = "";
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (k != null) raw = Convert.ToString(k.GetValue("MachineGuid"));
                }
            }
            catch { }
            // Falls back to the machine name when the MachineGuid value is missing, empty or
            // unreadable.
            if (string.IsNullOrEmpty(raw)) raw = Environment.MachineName;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("XCompose|" + raw));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                // Keeps the first 16 hex characters, which are 8 of the 32 hash bytes. A code's
                // payload must contain this id right after a '|'.
                return sb.ToString(0, 16);
            }
        }

        public static bool IsLicensed()
        {
            try
            {
                if (!File.Exists(LicPath)) return false;
                string payload, sigB64;
                if (!ReadLicenseFile(out payload, out sigB64)) return false;
                // A license counts only if the signature verifies over the exact payload text and
                // the payload holds "|" plus this machine's id; any I/O or parse exception yields
                // false.
                return VerifyPayload(payload, sigB64) && payload.Contains("|" + MachineId());
            }
            catch { return false; }
        }

        public static bool Activate(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return false;
            // Removes surrounding whitespace and inner spaces and line breaks, so a code pasted
            // across several lines still parses.
            code = code.Trim().Replace(" ", "").Replace("\r", "").Replace("\n", "");
            string payload, sigB64;
            if (!ReadCode(code, out payload, out sigB64)) return false;           // 格式坏
            if (!VerifyPayload(payload, sigB64)) return false;                    // 签名不对
            if (!payload.Contains("|" + MachineId())) return false;               // 不是本机码
            // Only a code that passed all three checks is written, unchanged, so IsLicensed can
            // run the same checks on it later.
            File.WriteAllText(LicPath, code, new UTF8Encoding(false));            // XCL1 凭据:payload.签名
            try { File.SetAttributes(LicPath, FileAttributes.Hidden); } catch { }
            Log.Info("授权激活成功 (设备 " + MachineId() + ")");
            return true;
        }

        public static int UsedCount()
        {
            // A missing, empty or non-numeric usage file reads as 0 used.
            try { return int.Parse(File.ReadAllText(CountPath).Trim()); }
            catch { return 0; }
        }

        public static void ConsumeOne()
        {
            // Read, add one, then write the counter back. If the write fails, it is logged and the
            // use is not counted.
            try { File.WriteAllText(CountPath, (UsedCount() + 1).ToString(), new UTF8Encoding(false)); }
            catch (Exception e) { Log.Error("用量记录失败: " + e.Message); }
        }

        /// <summary>
        /// Clamped so that a count above FreeUses shows 0 rather than a negative number.
        /// </summary>
        public static int Remaining() { int n = FreeUses - UsedCount(); return n < 0 ? 0 : n; }
        /// <summary>
        /// Evaluated in order and short-circuited: license, then admin.flag, then the free count.
        /// For example, with 3 of 3 used and neither of the others present, it returns false.
        /// </summary>
        public static bool CanOpen() { return IsLicensed() || IsAdminMachine() || UsedCount() < FreeUses; }

        // 程序目录下存在 admin.flag → 不限次数
        public static bool IsAdminMachine()
        {
            try { return File.Exists(Path.Combine(Program.BaseDir, "admin.flag")); }
            catch { return false; }
        }

        public static string FormatCode(string code)
        {
            StringBuilder sb = new StringBuilder();
            // Puts a dash before every fifth character after the first, so "ABCDEFGHIJKL" becomes
            // "ABCDE-FGHIJ-KL".
            for (int i = 0; i < code.Length; i++)
            {
                if (i > 0 && i % 5 == 0) sb.Append('-');
                sb.Append(code[i]);
            }
            return sb.ToString();
        }

        // 内部:解包 "base64url(payload).base64url(sig)";只校验格式,不验签。
        static bool ReadCode(string code, out string payload, out string sigB64)
        {
            payload = null; sigB64 = null;
            int dot = code.IndexOf('.');
            // Splits at the first dot and rejects a code with no dot, a leading dot or a trailing
            // dot.
            if (dot <= 0 || dot == code.Length - 1) return false;
            try
            {
                payload = Encoding.UTF8.GetString(B64UrlDecode(code.Substring(0, dot)));
                sigB64 = code.Substring(dot + 1);
                // Bad base64 in the payload part throws and is turned into false; a payload
                // without the XCL1| prefix is also rejected.
                return payload.StartsWith("XCL1|");
            }
            catch { return false; }
        }

        // 从磁盘凭据读取并解包(license.dat 存的就是 XCL1 兑换码本体)。
        static bool ReadLicenseFile(out string payload, out string sigB64)
        {
            return ReadCode(File.ReadAllText(LicPath).Trim(), out payload, out sigB64);
        }

        static bool VerifyPayload(string payload, string sigB64)
        {
            try
            {
                // Importing the XML key replaces the 2048 key size given here. VerifyData hashes
                // the UTF-8 payload with SHA-256 and checks a PKCS#1 v1.5 signature; a signature
                // that fails to decode lands in the catch and gives false.
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
                {
                    rsa.FromXmlString(PublicKeyXml);
                    byte[] sig = B64UrlDecode(sigB64);
                    byte[] data = Encoding.UTF8.GetBytes(payload);
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch { return false; }
        }

        static byte[] B64UrlDecode(string s)
        {
            // Maps the URL-safe alphabet back to standard base64 and restores the padding. For
            // example, a 6-character input gets two '=' to reach 8.
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        public static string B64UrlEncode(byte[] b)
        {
            // Does the reverse of B64UrlDecode: it strips padding and swaps '+' and '/' for '-'
            // and '_' so the text fits in a URL-safe code.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    #endregion
}
