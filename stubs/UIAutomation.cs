// Stand-in for UI Automation (UIAutomationClient/UIAutomationTypes) off Windows, where there is none:
// the members that UiaProbe calls. A window's tree is the window itself, named by its own text,
// read through user32 (the X11 stand-in in stubs/user32), so the probe computes from the real window.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Windows.Automation
{
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4 }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();
    }

    public class AutomationElement
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);

        readonly IntPtr hwnd;
        AutomationElement(IntPtr hwnd) { this.hwnd = hwnd; }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (!IsWindow(hwnd)) throw new ElementNotAvailableException();
            return new AutomationElement(hwnd);
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            // Ignores the scope and condition and returns only this element, whereas real UI
            // Automation's FindAll with TreeScope.Children or Descendants returns matching
            // children or descendants and not the element itself.
            return new AutomationElementCollection(new List<AutomationElement> { this });
        }

        public AutomationElementInformation Current
        {
            get
            {
                if (!IsWindow(hwnd)) throw new ElementNotAvailableException();
                StringBuilder sb = new StringBuilder(512);
                GetWindowText(hwnd, sb, sb.Capacity);
                return new AutomationElementInformation(sb.ToString(), !IsWindowVisible(hwnd));
            }
        }

        public struct AutomationElementInformation
        {
            public AutomationElementInformation(string name, bool offscreen) { Name = name; IsOffscreen = offscreen; }
            public string Name { get; }
            public bool IsOffscreen { get; }
        }
    }

    public class AutomationElementCollection
    {
        readonly List<AutomationElement> items;
        internal AutomationElementCollection(List<AutomationElement> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public AutomationElement this[int index] { get { return items[index]; } }
    }

    public class ElementNotAvailableException : Exception
    {
        public ElementNotAvailableException() : base("元素不可用") { }
    }
}
