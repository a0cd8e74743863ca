/*
 * Test helpers shared by the desktop tests. Desk resets the program folder's files and config,
 * reads the log, polls conditions with a timeout, writes a Chromium wrapper and a compose page
 * into a temp folder, starts the program under Mono, kills Chrome and reaches private members by
 * reflection. Tray hosts TrayApp on one UI thread kept for the whole test run and runs every call
 * on that thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace XCompose.Tests
{
    // The program's folder as a user leaves it: a config, the log, the free quota untouched.
    internal static class Desk
    {
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "xcompose-tests");
        /// <summary>
        /// Named by the test process id, so two test runs do not share a message file.
        /// </summary>
        public static readonly string Messages = Path.Combine(Temp, "console-messages-" + Process.GetCurrentProcess().Id);

        public static Config Reset(Action<Config> edit = null)
        {
            Directory.CreateDirectory(Temp);
            foreach (string f in new[] { "usage.dat", "XCompose.config.json", "XCompose.log" })
                File.Delete(Path.Combine(Program.BaseDir, f));
            Program.Quiet = true;
            Config c = Config.Load(Config.Path);
            // This path does not exist, so a test that needs Chrome sets ChromePath in edit; the
            // result is saved so child processes read the same config.
            c.ChromePath = Path.Combine(Temp, "no-such-chrome");
            if (edit != null) edit(c);
            c.Save();
            return c;
        }

        public static string Log()
        {
            return File.Exists(XCompose.Log.LogFile) ? File.ReadAllText(XCompose.Log.LogFile) : "";
        }

        public static void WaitFor(Func<bool> done, int ms, string what)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The condition is checked before the clock, so even ms = 0 gets one check; polling is
            // every 50 ms, and a timeout fails with the whole log attached.
            while (!done())
            {
                if (sw.ElapsedMilliseconds > ms) throw new Xunit.Sdk.XunitException("timed out waiting for " + what + "\n" + Log());
                Thread.Sleep(50);
            }
        }

        // Debian's Chromium under the name chrome (see the README), with its own profile folder.
        public static string Chrome()
        {
            string p = Path.Combine(Temp, "chrome");
            // exec replaces the shell with Chromium's binary, itself named chrome, so ChromePids
            // finds it; the profile lives in a folder under Temp.
            File.WriteAllText(p, "#!/bin/sh\nexec /usr/lib/chromium/chrome --no-sandbox --no-first-run --disable-background-networking " +
                "--disable-component-update --disable-sync --user-data-dir=" + Path.Combine(Temp, "profile") + " \"$@\"\n");
            Process.Start("chmod", "+x " + p).WaitForExit();
            return p;
        }

        // A compose page whose title turns to a sent text after sentAfterMs (never when negative).
        public static void Page(int sentAfterMs)
        {
            string p = Path.Combine(Temp, "compose.html");
            File.WriteAllText(p, "<!doctype html><title>Compose new post</title><textarea></textarea>" +
                (sentAfterMs < 0 ? "" : "<script>setTimeout(function(){document.title='Your post was sent'}," + sentAfterMs + ")</script>"));
            // Set on this process, so the in-process program and any child started later see it.
            Environment.SetEnvironmentVariable("XCOMPOSE_URL", new Uri(p).AbsoluteUri);
        }

        // the program itself, as a user starts it
        public static Process StartProgram(string args)
        {
            // Runs the built assembly under mono with the given arguments, quoting the path for
            // spaces.
            return Process.Start(new ProcessStartInfo("mono", "\"" + typeof(TrayApp).Assembly.Location + "\" " + args) { UseShellExecute = false });
        }

        public static void KillChrome()
        {
            foreach (int pid in Win32.ChromePids())
                try { Process.GetProcessById(pid).Kill(); } catch { }
            WaitFor(() => Win32.ChromePids().Count == 0, 5000, "chrome to end");
        }

        public static long ComposeWindow()
        {
            var wins = Win32.ListChromeTopWindows(Win32.ChromePids());
            // The top-most Chrome window in Z order, or 0 when there is none.
            return wins.Count == 0 ? 0 : wins[0];
        }

        public static object Get(object o, string field)
        {
            // Finds non-public instance fields only; an unknown name gives a
            // NullReferenceException because GetField returns null.
            return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            // An overloaded name makes GetMethod throw AmbiguousMatchException; exceptions from
            // the method come wrapped in TargetInvocationException.
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);
        }
    }

    // TrayApp made on the test run's one UI thread (Mono runs no second message loop once one has
    // ended); Dispose releases what 退出 releases, short of ending that loop.
    internal sealed class Tray : IDisposable
    {
        /// <summary>
        /// Created once per run on a background STA thread. Its handle is forced so that Invoke
        /// works, and Application.Run keeps that thread's message loop alive for later Tray
        /// instances.
        /// </summary>
        static Control ui;
        public readonly TrayApp App;

        public Tray()
        {
            if (ui == null)
            {
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread thread = new Thread(delegate()
                {
                    ui = new Control();
                    ui.CreateControl();
                    IntPtr unused = ui.Handle;
                    ready.Set();
                    Application.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.WaitOne();
            }
            App = Run(() => new TrayApp(Config.Load(Config.Path)));
        }

        public static T Run<T>(Func<T> f)
        {
            T result = default(T);
            Exception failed = null;
            // Invoke runs f on the UI thread and waits; an exception there is caught and thrown
            // again on the calling thread.
            ui.Invoke((Action)delegate { try { result = f(); } catch (Exception e) { failed = e; } });
            if (failed != null) throw failed;
            return result;
        }

        public static void Run(Action a) { Run(delegate { a(); return 0; }); }

        public NotifyIcon Icon { get { return (NotifyIcon)Desk.Get(App, "tray"); } }

        // a click on the tray menu's item whose text starts with text
        public void Click(string text)
        {
            Run(delegate
            {
                // Searches only the menu's top-level items and clicks the first whose text begins
                // with the given text.
                foreach (ToolStripItem i in Icon.ContextMenuStrip.Items)
                    if (i.Text.StartsWith(text)) { i.PerformClick(); return; }
                throw new InvalidOperationException("no menu item " + text);
            });
        }

        public void Dispose()
        {
            Run(delegate
            {
                TopMostGuard.Stop();
                // Hotkey id 1 on the hotkey window is unregistered here, along with the guard and
                // the icon, before the next TrayApp is made.
                Win32.UnregisterHotKey(((NativeWindow)Desk.Get(App, "hotkeyWnd")).Handle, 1);
                Icon.Dispose();
            });
        }
    }
}
