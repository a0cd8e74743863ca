/*
 * Hosts a local HTML console page in a WebView2 control and keeps it in sync with licence status
 * and two config toggles. Setup runs on Load in this order: create the environment, lock down the
 * settings, attach handlers, then navigate. Native-to-page traffic is a JSON snapshot built from
 * Config and License and injected by a script call. Page-to-native messages either save a toggle
 * and re-push state, or raise the open or upgrade callbacks. Config is read and written through
 * the injected delegates when they are set, and directly through Config otherwise.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace XCompose
{
    // 控制台：WebView2 承载 ui\console.html，WinForms 壳子管窗口与配置保存。
    // 两边通过 WebMessage 通信：
    //   web→原生: {t:"open"}  /  {t:"upgrade"}  /  {t:"toggle", k:"autoClose"|"topMost", v:bool}
    //   原生→web: __setState(json)（见 BuildStateJson）
    public class ConsoleWindow : Form
    {
        private WebView2 webView;
        /// <summary>
        /// Becomes true only when a navigation completes. Before that, PushState drops updates, and
        /// the NavigationCompleted handler rebuilds and pushes a fresh snapshot, so state requested
        /// early is not lost.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Holds the latest snapshot. It starts as an empty object so it is always valid JSON to
        /// splice into a script, and each RefreshState replaces it.
        /// </summary>
        private string lastStateJson = "{}";

        /// <summary>点击「开始投影发帖」时触发，由 Program 弹 compose。</summary>
        public Action OpenCompose;

        /// <summary>开关修改由 Program 注入的统一读取/保存入口；未注入时 ConsoleWindow 自己读写配置。</summary>
        internal Func<Config> CfgProvider;
        /// <summary>
        /// When this is null, PersistToggle calls Save on the Config instance it just loaded.
        /// </summary>
        internal Action<Config> CfgSaver;

        public ConsoleWindow()
        {
            Text = "X 快速发帖";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(460, 560);
            BackColor = Color.FromArgb(248, 247, 244);
            StartPosition = FormStartPosition.CenterScreen;

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = Color.FromArgb(248, 247, 244);
            Controls.Add(webView);

            // Initialisation waits for Load so the control is already parented. InitAsync catches
            // and logs its own exceptions, so this async handler has nothing left to surface.
            Load += async delegate { await InitAsync(); };
        }

        private async System.Threading.Tasks.Task InitAsync()
        {
            try
            {
                // WebView2 用户数据目录显式放到 %LOCALAPPDATA%\XCompose\webview2，保证可写。
                var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XCompose", "webview2");
                // Passing null as the browser folder makes WebView2 use the installed runtime, and
                // null options means default options.
                var env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                await webView.EnsureCoreWebView2Async(env);
                var s = webView.CoreWebView2.Settings;
                s.AreDefaultContextMenusEnabled = false;
                s.AreDevToolsEnabled = false;
                s.IsStatusBarEnabled = false;
                s.IsZoomControlEnabled = false;
                s.AreHostObjectsAllowed = false;
                s.IsScriptEnabled = true;
                // Handlers are attached before NavigateToString so the completion of the first
                // navigation is not missed.
                webView.CoreWebView2.WebMessageReceived += OnWebMessage;
                // This fires on every completed navigation, so state is re-pushed each time the
                // page loads.
                webView.CoreWebView2.NavigationCompleted += delegate { ready = true; RefreshState(); };
                // ReadHtml never throws and falls back to an inline message page, so the control
                // always gets something to show.
                webView.CoreWebView2.NavigateToString(ReadHtml());
            }
            catch (Exception ex)
            {
                Log.Error("控制台 WebView2 初始化失败: " + ex.Message);
            }
        }

        private string ReadHtml()
        {
            try
            {
                var p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "console.html");
                // A missing file falls through to the inline message. A read error is logged and
                // then falls through the same way.
                if (File.Exists(p)) return File.ReadAllText(p, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.Error("读取 console.html 失败: " + ex.Message);
            }
            return "<html><body style='font-family:sans-serif;padding:40px;color:#666'>界面资源缺失(ui\\console.html)</body></html>";
        }

        /// <summary>
        /// Owners can call this whenever the licence or config changes. Before the page is ready,
        /// it only updates lastStateJson.
        /// </summary>
        public void RefreshState()
        {
            lastStateJson = BuildStateJson();
            PushState();
        }

        private void PushState()
        {
            if (!ready || webView.CoreWebView2 == null) return;
            try
            {
                // The JSON is spliced in as a JavaScript object literal, so the page must define
                // window.__setState. The returned task is not awaited, so only a synchronous
                // failure of the call itself reaches this catch.
                webView.CoreWebView2.ExecuteScriptAsync("window.__setState(" + lastStateJson + ")");
            }
            catch (Exception ex)
            {
                Log.Error("控制台推送状态失败: " + ex.Message);
            }
        }

        private string BuildStateJson()
        {
            // Config is re-read on every build, so the snapshot reflects changes saved elsewhere.
            var cfg = CfgProvider != null ? CfgProvider() : Config.Load(Config.Path);
            var licensed = License.IsLicensed();
            var admin = License.IsAdminMachine();
            string title, sub, badge, tone;
            if (licensed) { title = "已解锁 · 永久版"; sub = "不限次数使用"; badge = "永久有效"; tone = "gold"; }
            else if (admin) { title = "管理员模式"; sub = "本机不设额度"; badge = "不限次数"; tone = "gold"; }
            else
            {
                int left = License.Remaining();
                // e.g. "免费版 · 剩 2/3 次". A licence takes precedence over admin mode, and admin
                // over the free quota.
                title = left > 0 ? string.Format("免费版 · 剩 {0}/{1} 次", left, License.FreeUses) : "免费额度已用完";
                sub = "¥9.9 解锁永久不限次";
                badge = left > 0 ? string.Format("剩 {0} 次", left) : "已用完";
                tone = left > 0 ? "muted" : "red";
            }
            // These keys must match the names the page reads in __setState. Bool values serialize
            // as JSON true or false.
            var dict = new System.Collections.Generic.Dictionary<string, object>();
            dict["statusTitle"] = title;
            dict["statusSub"] = sub;
            dict["hotkey"] = cfg.HotKey;
            dict["badge"] = badge;
            dict["badgeTone"] = tone;
            dict["autoClose"] = cfg.AutoCloseAfterPost;
            dict["topMost"] = cfg.AlwaysOnTop;
            dict["licensed"] = licensed;
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(dict);
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A posted object deserializes to a Dictionary. A posted plain string or array
                // yields null from the cast and is ignored.
                var dict = ser.DeserializeObject(e.WebMessageAsJson) as System.Collections.Generic.Dictionary<string, object>;
                if (dict == null || !dict.ContainsKey("t")) return;
                string t = Convert.ToString(dict["t"]);
                if (t == "toggle")
                {
                    // A missing "k" throws KeyNotFoundException, which the catch below logs.
                    string key = Convert.ToString(dict["k"]);
                    // A missing "v" counts as false. A bool or the string "true"/"false" converts,
                    // and any other value throws and is logged.
                    bool v = dict.ContainsKey("v") && Convert.ToBoolean(dict["v"]);
                    PersistToggle(key, v);
                    // Re-pushing makes the page show the stored value. For an unknown key nothing
                    // is saved, so the page snaps back to the old state.
                    RefreshState();
                }
                else if (t == "open")
                {
                    if (OpenCompose != null) OpenCompose();
                }
                else if (t == "upgrade")
                {
                    // Any other "t" value falls through and is ignored.
                    if (UpgradeRequested != null) UpgradeRequested();
                }
            }
            catch (Exception ex)
            {
                Log.Error("控制台消息处理失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the current config and changes one field, so every other setting keeps its stored
        /// value. Unknown keys return before both saving and logging.
        /// </summary>
        private void PersistToggle(string key, bool value)
        {
            try
            {
                var cfg = CfgProvider != null ? CfgProvider() : Config.Load(Config.Path);
                if (key == "autoClose") cfg.AutoCloseAfterPost = value;
                else if (key == "topMost") cfg.AlwaysOnTop = value;
                else return;
                if (CfgSaver != null) CfgSaver(cfg); else cfg.Save();
                Log.Info("控制台: 开关保存 " + key + "=" + value);
            }
            catch (Exception ex)
            {
                Log.Error("控制台开关保存失败: " + ex.Message);
            }
        }

        public event Action UpgradeRequested;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // WebView2 持有非托管资源，必须在窗口销毁前释放
            try { if (webView != null) webView.Dispose(); } catch { }
            base.OnFormClosed(e);
        }
    }
}
