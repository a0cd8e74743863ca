/*
 * Starts the program in one of four modes chosen from the command line: a UI Automation probe
 * child that only writes one log line, a self-test, a single licence-gated compose run, or the
 * tray application's message loop. Every mode except the probe first loads Config from the JSON
 * file beside the executable, and writes the defaults when that file is missing. Log appends
 * timestamped lines to one shared file under a lock with retries, so the tray process and probe
 * children can write to it at the same time. HotKeyParser turns the configured hotkey text into
 * RegisterHotKey values, and ChromeResolver finds chrome.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace XCompose
{
    internal static class Program
    {
        public static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static bool Quiet;

        [STAThread]
        static int Main(string[] args)
        {
            List<string> a = new List<string>(args);
            Quiet = a.Contains("--quiet");
            try
            {
                // The probe branch runs before visual styles and config loading, so a probe child
                // touches neither; it always exits 0, and its outcome is only in the log.
                if (a.Contains("--uia-probe"))
                {
                    ProbeMain(a);
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // This is inside the try, so a config file that fails to parse throws here, is
                // logged as a start failure and gives exit code 1.
                Config cfg = Config.Load(Config.Path);
                if (a.Contains("--selftest"))
                {
                    SelfTest.Run(cfg);
                }
                else if (a.Contains("--compose"))
                {
                    // The licence is checked before Chrome is involved; a refused run shows the
                    // pay dialog modally and exits 1 once the dialog closes.
                    if (!License.CanOpen())
                    {
                        Log.Info("--compose 拒绝: 免费额度已用尽且未激活 → 弹出付费窗");
                        new PayDialog().ShowDialog();
                        return 1;
                    }
                    bool composed = new ComposeAction(cfg, null).Run(true);
                    // A use is consumed only when Run reports a composed window, so a failed
                    // compose costs nothing.
                    if (composed) License.ConsumeOne();
                    return composed ? 0 : 1;
                }
                else
                {
                    // Blocks in the message loop until the application ends; the --selftest branch
                    // falls through to the same exit code 0.
                    Application.Run(new TrayApp(cfg));
                }
                return 0;
            }
            catch (Exception e)
            {
                Log.Error("启动失败: " + e);
                return 1;
            }
        }

        // --uia-probe --hwnd=<hex> --tag=<tag>:探测结果写一行日志,由 PostWatch 按 tag 读回
        static void ProbeMain(List<string> a)
        {
            // Both values come from --name=value arguments; an absent one is the empty string.
            string hex = Arg(a, "--hwnd="), tag = Arg(a, "--tag=");
            List<string> samples = new List<string>();
            string hit = null, err = "";
            // The text is read as a base-16 handle, so --hwnd=1a2b gives 0x1A2B; a non-hex value
            // throws and is reported as err= in place of a hit.
            try { hit = UiaProbe.ProbeTexts((IntPtr)Convert.ToInt64(hex, 16), 8, samples); }
            catch (Exception e) { err = " err=" + e.Message; }
            // The bracketed tag is what picks this child's line out of the shared log; a null hit
            // prints as (无).
            Log.Info(string.Format("UIA-PROBE-RESULT [{0}] hwnd=0x{1} texts={2}{3} hit={4}",
                tag, hex, string.Join(" | ", samples.ToArray()), err, hit ?? "(无)"));
        }

        static string Arg(List<string> a, string prefix)
        {
            // The first argument with the prefix wins, so a repeated --tag= keeps its first value.
            foreach (string s in a) if (s.StartsWith(prefix)) return s.Substring(prefix.Length);
            return "";
        }
    }

    // XCompose.config.json(程序目录下)
    internal class Config
    {
        /// <summary>
        /// These are public fields with initializers. JavaScriptSerializer sets only the keys
        /// present in the file, so a key that is left out keeps the default shown here.
        /// </summary>
        public string HotKey = "Ctrl+Alt+T";
        public string ChromePath = "";
        public int WindowLeft = 100;
        public int WindowTop = 80;
        public int WindowWidth = 600;
        public int WindowHeight = 700;
        public int SizeTolerancePx = 40;
        public int PollTimeoutMs = 8000;
        public bool AlwaysOnTop = true;
        public bool AutoCloseAfterPost = true; // 默认开启:发帖成功后自动关闭撰写窗
        public int PostWatchTimeoutSec = 600;

        public static string Path { get { return System.IO.Path.Combine(Program.BaseDir, "XCompose.config.json"); } }

        // 文件缺失时写出默认值,供用户编辑
        public static Config Load(string path)
        {
            if (!File.Exists(path))
            {
                Config d = new Config();
                // A failed write is only logged; the defaults are still returned so startup
                // continues.
                try { d.SaveTo(path); } catch (Exception e) { Log.Error("写出默认配置失败: " + e.Message); }
                return d;
            }
            // A file holding just null deserializes to null and falls back to the defaults;
            // malformed JSON throws to the caller.
            return new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(path, Encoding.UTF8)) ?? new Config();
        }

        public void Save() { SaveTo(Path); }

        void SaveTo(string path)
        {
            // Written without a byte order mark; Load reads it back as UTF-8 either way.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
        }
    }

    // 日志:程序目录下 XCompose.log,主进程与探针子进程共用
    internal static class Log
    {
        static readonly object gate = new object();
        public static string LogFile { get { return Path.Combine(Program.BaseDir, "XCompose.log"); } }

        public static void Info(string msg) { Write("INFO", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }

        static void Write(string level, string msg)
        {
            // Uses local time with milliseconds; the line is encoded outside the lock, so the lock
            // covers only the file write.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg + Environment.NewLine;
            byte[] data = Encoding.UTF8.GetBytes(line);
            lock (gate)
            {
                // Makes up to five attempts 20 ms apart when the file is held by another writer;
                // any other exception, or a fifth failure, drops the line silently instead of
                // throwing to the caller.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        // FileShare.ReadWrite lets the probe child and readers of the log keep it
                        // open while this process appends.
                        using (FileStream fs = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                            fs.Write(data, 0, data.Length);
                        return;
                    }
                    catch (IOException) { System.Threading.Thread.Sleep(20); }
                    catch { return; }
                }
            }
        }
    }

    // "Ctrl+Alt+T" → RegisterHotKey 的修饰键与虚拟键码
    internal static class HotKeyParser
    {
        /// <summary>
        /// These are RegisterHotKey modifier flags, not the Keys modifier values.
        /// </summary>
        const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8;

        /// <summary>
        /// Example: "Ctrl+Alt+T" gives mods 0x3 and vk 0x54, the character code of T; "F5" gives vk
        /// 0x74 through Keys.F5. Modifier names are case-insensitive and may repeat harmlessly.
        /// </summary>
        public static void Parse(string text, out uint mods, out uint vk)
        {
            mods = 0; vk = 0;
            if (string.IsNullOrWhiteSpace(text)) throw new FormatException("热键为空");
            foreach (string raw in text.Split('+'))
            {
                string p = raw.Trim();
                switch (p.ToLowerInvariant())
                {
                    case "ctrl": case "control": mods |= MOD_CONTROL; continue;
                    case "alt": mods |= MOD_ALT; continue;
                    case "shift": mods |= MOD_SHIFT; continue;
                    case "win": mods |= MOD_WIN; continue;
                }
                // A second non-modifier part, as in "Ctrl+A+B", is rejected here before it is
                // parsed.
                if (vk != 0) throw new FormatException("只能有一个主键: " + text);
                // Multi-character parts go through the Keys enum. A leading letter and no comma
                // stop Enum.TryParse from accepting numbers or comma-joined flag lists, the range
                // keeps single virtual keys, and modifier keys are refused as the main key. An
                // empty part, as in "Ctrl+", ends in the error.
                Keys k;
                // For A-Z and 0-9 the virtual key code equals the uppercase ASCII code; a
                // one-character non-ASCII part falls through to the error.
                if (p.Length == 1 && char.IsLetterOrDigit(p[0]) && p[0] < 128) vk = char.ToUpperInvariant(p[0]);
                else if (p.Length > 1 && char.IsLetter(p[0]) && p.IndexOf(',') < 0 && Enum.TryParse(p, true, out k)
                         && (int)k >= 8 && (int)k <= 0xFE && Array.IndexOf(ModifierKeys, k) < 0) vk = (uint)k;
                else throw new FormatException("无法识别的键 \"" + p + "\"");
            }
            // Modifiers alone, as in "Ctrl+Alt", leave vk at 0.
            if (vk == 0) throw new FormatException("缺少主键: " + text);
        }

        /// <summary>
        /// The modifier keys themselves, which are refused as the main key.
        /// </summary>
        static readonly Keys[] ModifierKeys = { Keys.ShiftKey, Keys.ControlKey, Keys.Menu, Keys.LWin, Keys.RWin,
            Keys.LShiftKey, Keys.RShiftKey, Keys.LControlKey, Keys.RControlKey, Keys.LMenu, Keys.RMenu };
    }

    // chrome.exe 定位:配置路径优先,否则 Chrome 的常见安装位置
    internal static class ChromeResolver
    {
        public static string Resolve(string configuredPath)
        {
            // A configured path is used only if the file exists. Otherwise the standard install
            // folders are tried in order, skipping any missing environment variable, and null
            // means none was found.
            if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath)) return configuredPath;
            string[] roots =
            {
                Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            };
            foreach (string r in roots)
            {
                if (string.IsNullOrEmpty(r)) continue;
                string p = Path.Combine(r, "Google", "Chrome", "Application", "chrome.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }
    }
}
