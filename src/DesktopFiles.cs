using System;
using System.Diagnostics;
using System.IO;

namespace DrataFen {
    // Items dropped from the Mac on Windows' desktop.
    internal static class DesktopFiles {
        // Moves each item onto the desktop under its own name, or 'name (2).ext' when that is
        // taken; where they landed.
        public static string[] Place(string[] paths) {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string[] placed = new string[paths.Length];
            for (int i = 0; i < paths.Length; i++) {
                string name = Path.GetFileName(paths[i].TrimEnd('\\'));
                string target = Path.Combine(desktop, name);
                for (int n = 2; File.Exists(target) || Directory.Exists(target); n++)
                    target = Path.Combine(desktop, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
                if (Directory.Exists(paths[i])) Directory.Move(paths[i], target);
                else File.Move(paths[i], target);
                placed[i] = target;
            }
            return placed;
        }

        // Explorer, with the first placed item selected.
        public static void Show(string[] placed) {
            if (placed.Length > 0) Process.Start("explorer.exe", "/select,\"" + placed[0] + "\"");
        }
    }
}
