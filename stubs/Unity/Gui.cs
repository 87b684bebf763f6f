// Stand-in for Unity's immediate-mode GUI (UnityEngine GUI and GUILayout): calls made in OnGUI are recorded as text
// lines for the host, and a button answers true in the frame after the host clicks its text.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // Nothing to drag without a pointer.
        public static void DragWindow()
        {
        }
    }

    public static class GUILayout
    {
        internal static readonly List<string> PendingClicks = new List<string>();
        private static readonly List<string> _clicks = new List<string>();

        /// <summary>The lines of the running OnGUI pass; null outside it.</summary>
        internal static List<string> Lines;

        internal static void BeginFrame()
        {
            _clicks.AddRange(PendingClicks);
            PendingClicks.Clear();
        }

        internal static void EndFrame() => _clicks.Clear();

        /// <summary>Draws the window at once: records its title and calls its function.</summary>
        public static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, string text)
        {
            Lines?.Add("== " + text + " ==");
            func?.Invoke(id);
            return clientRect;
        }

        public static void Label(string text) => Lines?.Add(text);

        /// <summary>True once for a pending click on this text.</summary>
        public static bool Button(string text)
        {
            Lines?.Add("[" + text + "]");
            return _clicks.Remove(text);
        }

    }
}
