/*
 * Opens a Chrome app window on a compose URL, finds the top-level window that launch produced,
 * moves and sizes it in physical pixels, then optionally keeps it topmost and closes it after a
 * successful post. ComposeAction records the Chrome top-level windows that exist before launch as
 * a baseline and polls until a handle outside that set appears. It then rechecks the window's
 * geometry at fixed times and hands the final handle to TopMostGuard and PostWatch. TopMostGuard
 * is a single static background loop whose handle and run flag are shared under a lock. Both loops
 * reload the config file every round, so switching a setting off stops them while they run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace XCompose
{
    // 一次“发帖窗口”动作:拉起 Chrome 新窗口 → 等窗口出现 → 移动到指定尺寸/位置 → 激活置顶。
    internal class ComposeAction
    {
        /// <summary>
        /// Standard Win32 values. NOSIZE, NOMOVE and NOACTIVATE combined make SetWindowPos change
        /// only the Z-order, without moving the window or taking focus.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        private Config cfg;
        /// <summary>
        /// Always non-null after construction. Every call goes through Notify, which also swallows
        /// exceptions thrown by the callback.
        /// </summary>
        private Action<string, string, bool> notify; // (title, text, isError)

        public ComposeAction(Config cfg, Action<string, string, bool> notify)
        {
            this.cfg = cfg;
            // A null callback becomes a no-op, so Notify never needs a null check.
            this.notify = notify ?? ((t, m, e) => { });
        }

        // 返回 true/false 表示成功与否;异常不冒泡。syncWatch=true 时发帖监视在当前线程同步执行。
        public bool Run(bool syncWatch)
        {
            // Any exception from the whole launch, find and pin sequence becomes a false return, a
            // log entry and an error balloon.
            try { return RunInternal(syncWatch); }
            catch (Exception ex)
            {
                Log.Error("执行异常: " + ex);
                // 运行中任意异常都弹错气泡 + 写日志,让用户第一时间看到提示。
                Notify("X 快速发帖:出错了", ex.Message, true);
                return false;
            }
        }

        public bool Run()
        {
            // The parameterless overload queues post watching on the thread pool instead of
            // blocking the caller.
            return Run(false);
        }

        private bool RunInternal(bool syncWatch)
        {
            // A null result means no executable was found. The method stops before anything is
            // launched.
            string chrome = ChromeResolver.Resolve(cfg.ChromePath);
            if (chrome == null)
            {
                string msg = "找不到 chrome.exe。请在 XCompose.config.json 的 ChromePath 填入 chrome.exe 完整路径。";
                Log.Error(msg);
                Notify("X 快速发帖:找不到 Chrome", msg, true);
                return false;
            }

            // 是否已有 Chrome 在运行(仅用于日志与首次提示)。无论是否运行,都显式拉起 chrome.exe。
            bool chromeWasRunning = Win32.ChromePids().Count > 0;
            // The running state is checked before launch and only decides whether the
            // informational balloon is shown. Chrome is started either way.
            Log.Info(string.Format("chrome={0} 已运行={1}", chrome, chromeWasRunning));

            if (!chromeWasRunning)
            {
                Log.Info("Chrome 未在运行,将用默认用户目录拉起 Chrome");
                Notify("X 快速发帖", "Chrome 未在运行,已用默认用户目录启动 Chrome 并打开发帖窗口。", false);
            }

            // 基线:启动前已存在的 Chrome 顶层窗口句柄;之后只认本次新出现的窗口。
            var baseline = new HashSet<long>(Win32.ListChromeTopWindows(Win32.ChromePids()));
            // The foreground window before launch, used by the third fallback to detect a
            // foreground change caused by the launch.
            long fgBefore = Win32.GetForegroundWindow().ToInt64();

            // 弹出窗口目标 URL:默认 X 的发推页,可经环境变量 XCOMPOSE_URL 覆盖。
            string targetUrl = "https://x.com/intent/tweet";
            string envUrl = Environment.GetEnvironmentVariable("XCOMPOSE_URL");
            // A blank or whitespace-only variable is ignored, and the x.com intent URL stays in
            // use.
            if (!string.IsNullOrWhiteSpace(envUrl)) targetUrl = envUrl;

            // 显式拉起新窗口。
            var psi = new ProcessStartInfo();
            psi.FileName = chrome;
            // --app opens the URL in a chromeless app window. --new-window keeps it from reusing
            // an existing window.
            psi.Arguments = "--new-window --app=\"" + targetUrl + "\"";
            // The process is started directly from the resolved path, not through the shell.
            psi.UseShellExecute = false;
            Process.Start(psi);
            Log.Info("已启动 Chrome,参数: " + psi.Arguments);

            // 等待本次新出现的 Chrome 顶层窗口,最长 PollTimeoutMs。
            long target = 0;
            // The first new handle seen that was not in the foreground. It is kept across rounds
            // so the 800ms fallback can pick it.
            long firstOther = 0;
            var sw = Stopwatch.StartNew();
            // A negative PollTimeoutMs is clamped to 0. The loop then never runs, target stays 0,
            // and the method reports failure.
            int timeout = Math.Max(0, cfg.PollTimeoutMs);
            while (sw.ElapsedMilliseconds < timeout)
            {
                // Each round sleeps before scanning, so Chrome gets at least 100ms to create its
                // window.
                Thread.Sleep(100);
                var pids = Win32.ChromePids();
                var tops = Win32.ListChromeTopWindows(pids);
                long fgNow = Win32.GetForegroundWindow().ToInt64();

                for (int k = 0; k < tops.Count; k++)
                {
                    long h = tops[k];
                    if (baseline.Contains(h)) continue;     // 弹出前就存在(如主窗),不是新窗口
                    if (h == fgNow) { target = h; break; }  // 前台窗是本次新窗口 → 立即采用
                    if (firstOther == 0) firstOther = h;    // 本次新出现的首个非前台窗口作兜底
                }
                // A match in the inner loop only breaks that loop, so this check ends the outer
                // polling as well.
                if (target != 0) break;

                // 兜底:新窗口已在前台,或出现约 800ms 后 → 采用。
                if (firstOther != 0 && (fgNow == firstOther || sw.ElapsedMilliseconds >= 800))
                {
                    // Example: if a new background window was first seen at 300ms, it is adopted
                    // on the first round at or after 800ms, unless it reaches the foreground
                    // sooner.
                    target = firstOther;
                    break;
                }
                // 兜底:未扫到新窗口,但前台已换成一个不在基线内的 Chrome 顶层窗 → 采用前台窗。
                if (firstOther == 0 && fgNow != fgBefore && fgNow != 0 && !baseline.Contains(fgNow) && Win32.IsChromeTopWindow((IntPtr)fgNow, pids))
                {
                    // This covers a new window that came to the foreground but was missed by the
                    // enumeration this round.
                    target = fgNow;
                    break;
                }
            }
            // Captured once so the failure check, the log and the final summary all report the
            // same wait time.
            long elapsedMs = sw.ElapsedMilliseconds;

            // Reached on timeout with no candidate. The launched window, if any, is left as Chrome
            // opened it.
            if (target == 0)
            {
                string msg = "没抓到新窗口(页面可能已在 Chrome 打开,或加载较慢)。已尝试直接打开 " + targetUrl;
                Log.Error(msg);
                Notify("X 快速发帖:没抓到新窗口", msg, true);
                return false;
            }

            // 配置为逻辑像素,按系统缩放换算成物理像素。
            double scale = Win32.SystemScale();
            // Example: WindowLeft 100 at a 150% system scale gives 150 physical pixels.
            int left = (int)Math.Round(cfg.WindowLeft * scale);
            int top = (int)Math.Round(cfg.WindowTop * scale);
            int width = (int)Math.Round(cfg.WindowWidth * scale);
            int height = (int)Math.Round(cfg.WindowHeight * scale);
            // The size tolerance comes from config. The position tolerance is fixed at 80 logical
            // pixels, so at 150% it is 120 physical pixels.
            int sizeTol = (int)Math.Round(cfg.SizeTolerancePx * scale);
            int posTol = (int)Math.Round(80d * scale);

            // The initial rectangle is read only for the log, so Chrome's own placement can be
            // compared with the target.
            Win32.RECT initial = Win32.GetWindowRectS((IntPtr)target);
            Log.Info(string.Format("新窗口 0x{0:X} 出现,耗时 {1}ms,初始 {2}x{3}(物理);系统缩放 {4:P0},目标物理 {5}x{6}@({7},{8})",
                target, elapsedMs, initial.Width, initial.Height, scale, width, height, left, top));

            // SW_RESTORE takes the window out of a minimized or maximized state before the move
            // sets its rectangle.
            Win32.ShowWindow((IntPtr)target, SW_RESTORE);
            Win32.MoveWindow((IntPtr)target, left, top, width, height, true);

            // 钉住后在几个时间点复查几何;被 Chrome 改动则补钉,最多 3 次。
            long current = target;
            // Milliseconds after pinning at which geometry is rechecked. Each checkpoint is
            // consumed once, in order.
            int[] checkpoints = { 900, 2200, 3600 };
            int idx = 0;
            int fixes = 0;
            Stopwatch pinSw = Stopwatch.StartNew();
            while (idx < checkpoints.Length)
            {
                int due = checkpoints[idx];
                int nowMs = (int)pinSw.ElapsedMilliseconds;
                if (nowMs < due)
                {
                    // Sleeps in slices of 10 to 200ms toward the next checkpoint. Example: due 900
                    // and now 850 gives a 50ms sleep.
                    Thread.Sleep(Math.Max(10, Math.Min(200, due - nowMs)));
                    continue;
                }
                idx++;

                // A nonzero handle from FindNewChromeWindow becomes the window checked and pinned
                // from here on.
                long newer = Win32.FindNewChromeWindow(baseline, target);
                if (newer != 0) current = newer;
                Win32.RECT r = Win32.GetWindowRectS((IntPtr)current);
                // Drift means width or height is off by more than sizeTol, or left or top is off
                // by more than posTol. Example: target width 900 with tolerance 10 accepts 905 and
                // repins at 915.
                bool drifted = !(Math.Abs(r.Width - width) <= sizeTol && Math.Abs(r.Height - height) <= sizeTol && Math.Abs(r.Left - left) <= posTol)
                    || Math.Abs(r.Top - top) > posTol;
                if (!drifted) continue;
                if (fixes >= 3) break;

                Win32.ShowWindow((IntPtr)current, SW_RESTORE);
                Win32.MoveWindow((IntPtr)current, left, top, width, height, true);
                // Chrome may reset the Z-order along with the geometry, so topmost is reapplied
                // with each repin.
                if (cfg.AlwaysOnTop) Win32.SetWindowPos((IntPtr)current, Win32.HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
                fixes++;
                Log.Info(string.Format("窗口几何被改动({0}x{1} @ {2},{3} 物理),补钉第 {4} 次(钉住后 {5}ms)",
                    r.Width, r.Height, r.Left, r.Top, fixes, (int)pinSw.ElapsedMilliseconds));
                // Later steps (final log, foreground, topmost, watcher) act on the last handle
                // that was pinned.
                target = current;
            }

            Win32.RECT final = Win32.GetWindowRectS((IntPtr)target);
            // Logical values are the physical ones divided by the same scale used to derive the
            // target, so they can be compared with the config directly.
            Log.Info(string.Format("完成:物理 ({0},{1}) {2}x{3} / 逻辑 {4}x{5} @ ({6},{7});热键到窗口出现 {8}ms",
                final.Left, final.Top, final.Width, final.Height,
                (int)Math.Round(final.Width / scale), (int)Math.Round(final.Height / scale),
                (int)Math.Round(final.Left / scale), (int)Math.Round(final.Top / scale), elapsedMs));

            // Failure to take the foreground is ignored. Positioning has already succeeded.
            try { Win32.SetForegroundWindow((IntPtr)target); } catch { }

            // Topmost is applied once here. The guard then maintains it, or Stop clears it from
            // whichever handle the guard last held.
            ApplyTopMost((IntPtr)target, cfg.AlwaysOnTop);
            if (cfg.AlwaysOnTop) TopMostGuard.Start(target);
            else TopMostGuard.Stop();

            // 发布监视:帖子发送成功后自动关闭该窗口(设 AutoCloseAfterPost=false 禁用)。
            if (cfg.AutoCloseAfterPost)
            {
                var watcher = new PostWatch(cfg, target);
                // With syncWatch the caller blocks for up to the watch timeout. Otherwise the
                // watch runs on a thread-pool thread.
                if (syncWatch) watcher.Run();
                else ThreadPool.QueueUserWorkItem(_ => watcher.Run());
            }

            return true;
        }

        // 按设置开/闭窗口置顶:显式 SetWindowPos(HWND_TOPMOST / HWND_NOTOPMOST)。
        public static void ApplyTopMost(IntPtr hwnd, bool on)
        {
            try
            {
                // HWND_NOTOPMOST removes a topmost state set earlier. Failures are only logged, so
                // callers are never interrupted.
                Win32.SetWindowPos(hwnd, on ? Win32.HWND_TOPMOST : Win32.HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
                Log.Info("窗口置顶: " + (on ? "已开启" : "已取消") + " (hwnd=0x" + hwnd.ToInt64().ToString("X") + ")");
            }
            catch (Exception ex) { Log.Error("置顶设置失败: " + ex.Message); }
        }

        private void Notify(string title, string msg, bool error)
        {
            // Exceptions from the notify callback are swallowed, so a broken UI never fails the
            // action.
            try { notify(title, msg, error); } catch { }
        }
    }

    // 发布成功监视:轮询发帖窗的标题,标题未命中时定期起 UIA 探针子进程;
    // 同一成功信号持续 1.5s 即自动关闭该窗口。窗口被关、开关被关闭或超时则结束,超时保留窗口供核查。
    internal class PostWatch
    {
        private Config cfg;
        private long hwnd;
        /// <summary>
        /// The handle is stored as a long and cast back to IntPtr for each Win32 call.
        /// </summary>
        public PostWatch(Config cfg, long hwnd) { this.cfg = cfg; this.hwnd = hwnd; }

        public void Run()
        {
            try { RunInternal(); }
            catch (Exception ex) { Log.Error("发帖监视异常: " + ex.Message); }
        }

        private void RunInternal()
        {
            IntPtr w = (IntPtr)hwnd;
            // The starting title is only logged. It is not compared against later titles.
            string baseTitle = Win32.GetTitle(w);
            Log.Info(string.Format("发帖监视启动: hwnd=0x{0:X} 初始标题=\"{1}\" (检测通道: 标题+UIA)", hwnd, baseTitle));

            Stopwatch sw = Stopwatch.StartNew();
            // The timeout has a floor of 30 seconds. Example: PostWatchTimeoutSec 10 still watches
            // for 30000ms.
            long deadline = Math.Max(30, cfg.PostWatchTimeoutSec) * 1000L;
            // The pending success signal and when it first appeared. They are reset to null and -1
            // whenever a round yields no signal.
            string lastSignal = null;
            long signalSince = -1;
            // Counts rounds where the title had no success text. Only every fourth miss triggers a
            // probe.
            int misses = 0;

            while (sw.ElapsedMilliseconds < deadline)
            {
                Thread.Sleep(500);
                if (!Win32.IsWindow(w))
                {
                    Log.Info("发帖监视结束: 窗口已被关闭(用户手动)");
                    return;
                }
                // Reloading every round lets the user turn auto-close off mid-watch, with effect
                // within about 500ms.
                Config now = Config.Load(Config.Path);
                if (!now.AutoCloseAfterPost)
                {
                    Log.Info("发帖监视结束: AutoCloseAfterPost 开关已关闭");
                    return;
                }

                string title = Win32.GetTitle(w);
                // An empty title skips the round without changing misses or the pending signal.
                if (string.IsNullOrEmpty(title)) continue;

                string signal = null;
                if (TitleLooksSent(title)) signal = "标题:" + title;

                if (signal == null)
                {
                    misses++;
                    // 标题未命中时每 4 轮起一次 UIA 探针子进程,结果按 tag 从日志文件末尾读回。
                    if (misses % 4 == 0)
                    {
                        // Eight hex characters of a fresh GUID, so the probe's result line can be
                        // told apart from earlier probes in the shared log.
                        string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
                        try
                        {
                            // The probe is this same executable, started with --uia-probe and the
                            // handle in hex, and it reports through the log file.
                            Process probe = Process.Start(new ProcessStartInfo
                            {
                                FileName = Assembly.GetExecutingAssembly().Location,
                                Arguments = "--uia-probe --hwnd=" + hwnd.ToString("X") + " --tag=" + tag,
                                UseShellExecute = false
                            });
                            // A probe that runs longer than 3.5s is killed, and the round counts
                            // as no signal.
                            if (!probe.WaitForExit(3500))
                            {
                                try { probe.Kill(); } catch { }
                                Log.Info("UIA 探针超时(>3.5s),本轮放弃");
                            }
                            else
                            {
                                string resultLine = null;
                                try
                                {
                                    string[] lines = File.ReadAllLines(Log.LogFile);
                                    // Scans at most the last 40 log lines, newest first, for this
                                    // round's tag.
                                    for (int i = lines.Length - 1; i >= 0 && i >= lines.Length - 40; i--)
                                    {
                                        if (lines[i].Contains("UIA-PROBE-RESULT [" + tag + "]"))
                                        {
                                            resultLine = lines[i];
                                            break;
                                        }
                                    }
                                }
                                catch { }

                                if (resultLine != null && resultLine.Contains("hit="))
                                {
                                    // Everything after "hit=" becomes the signal text. A value
                                    // starting with "(无)" means nothing was found.
                                    string hit = resultLine.Substring(resultLine.IndexOf("hit=") + 4);
                                    if (!hit.StartsWith("(无)")) signal = "UIA:" + hit.Trim();
                                }
                            }
                            probe.Dispose();
                        }
                        catch (Exception ex)
                        {
                            // A probe that fails to start only costs this round. Title checks
                            // continue.
                            Log.Info("UIA 探针启动失败(降级仅标题通道): " + ex.Message);
                        }
                    }
                    // 非探针轮读不到 UIA,保留待确认的 UIA 信号,由下一次探针确认或清除。
                    else if (lastSignal != null && lastSignal.StartsWith("UIA:")) continue;
                }

                if (signal != null)
                {
                    // The close needs the identical signal string on consecutive rounds for at
                    // least 1500ms. Because rounds are 500ms apart, that takes at least four
                    // matching title observations, or two consecutive UIA probes. Any change in the
                    // text restarts the timer, and a miss clears it.
                    if (lastSignal != signal)
                    {
                        // A new or changed signal restarts the 1500ms hold.
                        lastSignal = signal;
                        signalSince = sw.ElapsedMilliseconds;
                    }
                    else if (sw.ElapsedMilliseconds - signalSince >= 1500)
                    {
                        Log.Info(string.Format("发帖成功判定: [{0}] (耗时 {1}ms) → 自动关闭窗口", signal, sw.ElapsedMilliseconds));
                        // The window is closed only after the same signal has held for at least
                        // 1500ms.
                        Win32.CloseWindowGracefully(w);
                        Log.Info("自动关闭完成");
                        return;
                    }
                }
                else
                {
                    // A round with no signal clears the pending one, so a short-lived success
                    // title never closes the window.
                    lastSignal = null;
                    signalSince = -1;
                }
            }

            // On timeout the window stays open and no notification is raised.
            Log.Info("发帖监视超时(未检测到成功信号),窗口保留");
        }

        // 发布成功判定:窗口标题出现"已发送"/"已发布"/"sent"/"posted"等字样(不区分大小写)。
        private bool TitleLooksSent(string t)
        {
            string[] sent = { "已发送", "已发布", "帖子已发送", "你的帖子已发送", "sent", "posted" };
            foreach (string s in sent)
                if (t.ToLowerInvariant().Contains(s.ToLowerInvariant())) return true;
            return false;
        }
    }

    // 置顶守卫:每 500ms 按 Win32 扩展样式复查发帖窗置顶,一旦丢失即时恢复。
    // 配置关闭 AlwaysOnTop 即停止并取消置顶;窗口句柄失效时重新定位最新的发帖窗。
    internal static class TopMostGuard
    {
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// The WS_EX_TOPMOST bit of the extended window style, read through GWL_EXSTYLE.
        /// </summary>
        private const int WS_EX_TOPMOST = 0x0008;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// Guards _hwnd and _running, which are shared by Start, Stop and the guard thread.
        /// </summary>
        private static readonly object _lock = new object();
        private static Thread _worker;
        private static long _hwnd;
        private static bool _running;

        // 注册该 hwnd 并启动守卫(AlwaysOnTop 开启时调用;已在运行时仅更换 hwnd)。
        public static void Start(long hwnd)
        {
            lock (_lock)
            {
                _hwnd = hwnd;
                // If a guard is already running, only the handle is swapped, so there is never
                // more than one guard thread.
                if (_running) return;
                _running = true;
                // An exception inside the loop is logged and ends the thread.
                _worker = new Thread(() => { try { GuardLoop(); } catch (Exception ex) { Log.Error("置顶守卫异常: " + ex.Message); } });
                // A background thread, so the guard never keeps the process alive on exit.
                _worker.IsBackground = true;
                _worker.Start();
                Log.Info("置顶守卫启动: hwnd=0x" + hwnd.ToString("X"));
            }
        }

        // 停止守卫并取消置顶。
        public static void Stop()
        {
            long h;
            // Only the flag is cleared. The loop notices within one 500ms sleep, and Stop is also
            // called from inside the loop itself.
            lock (_lock) { h = _hwnd; _running = false; }
            if (h != 0 && Win32.IsWindow((IntPtr)h))
            {
                try { Win32.SetWindowPos((IntPtr)h, Win32.HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE); }
                catch { }
            }
            Log.Info("置顶守卫停止并取消置顶");
        }

        private static void GuardLoop()
        {
            // Starts as true so the first loss is logged.
            bool wasTopped = true;
            while (true)
            {
                Thread.Sleep(500);
                bool run;
                long h;
                // Handle and run flag are copied under the lock, then used unlocked for the rest
                // of the round.
                lock (_lock) { run = _running; h = _hwnd; }
                if (!run) return;

                // 每轮先读配置:AlwaysOnTop 已关闭则停止守卫。
                try
                {
                    Config cc = Config.Load(Config.Path);
                    // Config load errors are swallowed, so an unreadable file keeps the guard
                    // running.
                    if (!cc.AlwaysOnTop) { Stop(); return; }
                }
                catch { }

                if (!Win32.IsWindow((IntPtr)h))
                {
                    // 窗口句柄失效 → 重新定位最新的发帖窗。
                    long latest = FindLatestComposeWindow();
                    // If no compose window is found, the round is skipped and the search repeats
                    // 500ms later.
                    if (latest == 0) { continue; }
                    lock (_lock) { _hwnd = latest; h = latest; }
                    Log.Info("置顶守卫: 窗口句柄失效，重新定位到 0x" + latest.ToString("X"));
                    // A re-found window counts as previously topped, so a loss on it is logged
                    // once.
                    wasTopped = true;
                }

                try
                {
                    int exStyle = Win32.GetWindowLong((IntPtr)h, GWL_EXSTYLE);
                    bool isTopped = (exStyle & WS_EX_TOPMOST) != 0;
                    if (!isTopped)
                    {
                        // The style is read back afterward, because SetWindowPos can return
                        // without the window actually becoming topmost.
                        Win32.SetWindowPos((IntPtr)h, Win32.HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);

                        // 复验：回读扩展样式确认置顶已生效。
                        int exStyleAfter = Win32.GetWindowLong((IntPtr)h, GWL_EXSTYLE);
                        bool retopped = (exStyleAfter & WS_EX_TOPMOST) != 0;
                        if (wasTopped) Log.Info("置顶守卫: 检测到 TOPMOST 丢失(hwnd=0x" + h.ToString("X") + ")，已即时恢复" + (retopped ? "" : "(未生效，下轮重试)"));
                        // wasTopped tracks whether topmost was held before. The "lost" message is
                        // logged only on the first loss after a held state, which avoids repeating
                        // it every 500ms.
                        wasTopped = retopped;
                    }
                    else
                    {
                        // Topmost is held, so the next loss will be logged again.
                        wasTopped = true;
                    }
                }
                catch { }
            }
        }

        // 在 Chrome 顶层窗口中按标题关键字查找发帖窗,取列表中最后一个匹配者。
        private static long FindLatestComposeWindow()
        {
            List<long> tops = Win32.ListChromeTopWindows(Win32.ChromePids());
            long best = 0;
            foreach (long h in tops)
            {
                // A null title is treated as empty, so the keyword checks never see null.
                string t = Win32.GetTitle((IntPtr)h) ?? "";
                // A title ending in the site name X (e.g. "... / X") matches, as do the other
                // keywords. The last match in enumeration order wins.
                if (t.EndsWith("X", StringComparison.Ordinal) || t.IndexOf("撰写", StringComparison.Ordinal) >= 0 ||
                    t.IndexOf("Post", StringComparison.OrdinalIgnoreCase) >= 0 || t.IndexOf("intent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.IndexOf("已发送", StringComparison.Ordinal) >= 0 || t.IndexOf("发布失败", StringComparison.Ordinal) >= 0)
                {
                    best = h;
                }
            }
            // Returns 0 when no Chrome top-level window matches.
            return best;
        }
    }
}
