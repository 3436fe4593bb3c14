/*
 * Reads the cursor's state through user32's GetCursorInfo and the Windows Forms clip rectangle,
 * and folds both into one answer line.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DrataFen {
    // Whether a game holds the mouse: its cursor hidden, or kept inside part of the screen.
    internal static class GameCursor {
        private const int Showing = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct CursorInfo {
            public int Size;
            public int Flags;
            public IntPtr Cursor;
            public int X;
            public int Y;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetCursorInfo(ref CursorInfo info);

        // 'cursor <shown|hidden> <free|clipped>'.
        public static string Answer() {
            CursorInfo info = new CursorInfo();
            info.Size = Marshal.SizeOf(typeof(CursorInfo));
            // A failed GetCursorInfo counts as shown, so hidden is reported only when Windows says
            // so.
            bool shown = !GetCursorInfo(ref info) || (info.Flags & Showing) != 0;
            // Clipped means the clip rectangle no longer covers the whole virtual screen, all
            // monitors together.
            bool clipped = !Cursor.Clip.Contains(SystemInformation.VirtualScreen);
            return "cursor " + (shown ? "shown" : "hidden") + " " + (clipped ? "clipped" : "free");
        }
    }
}
