/*
 * Reads visible text from a window's UI Automation tree to detect a post-sent confirmation.
 * ProbeTexts walks every descendant once and skips offscreen or nameless elements. It collects up
 * to sampleCount distinct trimmed names into the caller's list and returns the first name
 * LooksLikeSuccess accepts, or null.
 */
using System;
using System.Windows.Automation;

namespace XCompose
{
    // 投递结果校验：通过 UI Automation 读取窗口内可见文本，匹配发送成功提示。
    internal static class UiaProbe
    {
        /// <summary>
        /// Patterns must be lowercase, because input is lowercased and matched with a
        /// case-sensitive Contains. For example, "Your post was sent." matches "your post was
        /// sent".
        /// </summary>
        public static readonly string[] SuccessPatterns = new string[]
        {
            "你的帖子已发送", "帖子已发送", "已发送", "your post was sent", "post sent", "posts sent"
        };

        public static bool LooksLikeSuccess(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string lower = text.ToLowerInvariant();
            foreach (var pattern in SuccessPatterns)
            {
                if (lower.Contains(pattern)) return true;
            }
            return false;
        }

        public static string ProbeTexts(IntPtr hwnd, int sampleCount, System.Collections.Generic.List<string> sampleOut)
        {
            try
            {
                AutomationElement root = AutomationElement.FromHandle(hwnd);
                if (root == null) return null;
                // TrueCondition with Descendants takes a snapshot of the whole subtree up front,
                // before any filtering.
                AutomationElementCollection all = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
                string firstHit = null;
                int count = all.Count;
                for (int i = 0; i < count; i++)
                {
                    AutomationElement el;
                    // Elements can disappear between the snapshot and access, so an error here
                    // skips only that element.
                    try { el = all[i]; } catch { continue; }
                    bool offscreen;
                    try { offscreen = el.Current.IsOffscreen; } catch { continue; }
                    if (offscreen) continue;
                    string name;
                    try { name = el.Current.Name; } catch { continue; }
                    if (string.IsNullOrEmpty(name)) continue;
                    string t = name.Trim();
                    // Samples are distinct, at most 120 characters long, and capped at
                    // sampleCount. A null list or a sampleCount of 0 or less collects nothing.
                    if (t.Length > 0 && t.Length <= 120 && sampleOut != null && sampleOut.Count < sampleCount)
                    {
                        bool dup = false;
                        foreach (var existing in sampleOut)
                        {
                            if (existing == t) { dup = true; break; }
                        }
                        if (!dup) sampleOut.Add(t);
                    }
                    if (firstHit == null && LooksLikeSuccess(t)) firstHit = t;
                    // The loop stops early only once there is a hit and the list is full. With
                    // sampleCount 5, a hit at element 3 and a fifth sample at element 8 stop the
                    // loop at element 8. With a null list, it scans every element.
                    if (firstHit != null && sampleOut != null && sampleOut.Count >= sampleCount) break;
                }
                return firstHit;
            }
            catch (Exception ex)
            {
                // Callers get a plain Exception that carries only the original message text.
                throw new Exception("UIA 探测失败: " + ex.Message);
            }
        }
    }
}
