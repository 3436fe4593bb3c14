using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DrataFen {
    /// <summary>
    /// A new version of these tools that DrataFen sends: its files land in a folder of their own,
    /// then its install.cmd replaces the tools, while --watch shows how that goes.
    /// </summary>
    internal static class ToolsUpdate {
        private const string Ended = "The installer ended with exit code ";

        public static string Begin() {
            string folder = Path.Combine(Path.GetTempPath(), "DrataFen Tools update " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // 'update-file <base64 relative path> <base64 bytes>', appended to that file.
        public static void Write(string folder, string line) {
            if (folder == null) return;
            try {
                string[] parts = line.Split(' ');
                if (parts.Length != 3) throw new IOException("a bad line");
                string[] names = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])).Split('/', '\\');
                // As in a put: no empty, "." or ".." part, so nothing lands outside the folder.
                if (Array.Exists(names, name => name.Length == 0 || name == "." || name == ".."))
                    throw new IOException("a bad path");
                string file = Path.Combine(folder, string.Join("\\", names));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                byte[] bytes = Convert.FromBase64String(parts[2]);
                using (FileStream stream = new FileStream(file, FileMode.Append, FileAccess.Write))
                    stream.Write(bytes, 0, bytes.Length);
            } catch (Exception failure) {
                Log.Write("update: " + failure.Message);
            }
        }

        // Starts install.cmd without waiting: it replaces these tools and starts them again. Its
        // output, and at its end its exit code, go to install.log beside it.
        public static void Install(string folder) {
            // Delayed expansion reads the exit code once install.cmd has ended, not as the line is
            // read.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                "/d /v:on /c call install.cmd > install.log 2>&1 & echo " + Ended + "!ERRORLEVEL!>> install.log") {
                WorkingDirectory = folder,
                UseShellExecute = false,
                CreateNoWindow = true
            }).Dispose();
        }

        // --watch: a small window with install.log's last line, closing once the installer ended.
        public static void Watch(string folder) {
            Form window = new Form {
                Text = "DrataFen Tools",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(420, 110),
                TopMost = true
            };
            Label heading = new Label { Text = "DrataFen Tools are being updated…", Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
                Location = new Point(16, 16), Size = new Size(388, 24) };
            Label last = new Label { Location = new Point(16, 48), Size = new Size(388, 48), AutoEllipsis = true };
            window.Controls.Add(heading);
            window.Controls.Add(last);
            Timer timer = new Timer { Interval = 500 };
            timer.Tick += delegate {
                string line = LastLine(Path.Combine(folder, "install.log"));
                if (line == null) return;
                last.Text = line;
                if (line.StartsWith(Ended, StringComparison.Ordinal)) {
                    timer.Stop();
                    window.Close();
                }
            };
            timer.Start();
            Application.Run(window);
        }

        private static string LastLine(string log) {
            try {
                // The installer is still writing the log, so it is read shared.
                using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream)) {
                    string[] lines = reader.ReadToEnd().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    return lines.Length > 0 ? lines[lines.Length - 1].Trim() : null;
                }
            } catch (IOException) {
                return null;
            }
        }
    }
}
