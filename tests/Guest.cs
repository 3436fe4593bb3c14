using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrataFen {
    // A serial port as DrataFen holds it: a pty whose other end is linked as the device.
    internal sealed class Pty {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int symlink(string target, string link);

        private readonly int master;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly List<string> Seen = new List<string>();

        public Pty(string link) {
            master = posix_openpt(2 | 0x100 /* O_RDWR | O_NOCTTY */);
            grantpt(master);
            unlockpt(master);
            string slave = Marshal.PtrToStringAnsi(ptsname(master));
            // Held open here too, so that the tray closing its end never hangs the pty up.
            int held = open(slave, 2 | 0x100);
            byte[] termios = new byte[256];
            tcgetattr(held, termios);
            cfmakeraw(termios);
            tcsetattr(held, 0, termios);
            symlink(slave, link);
            new Thread(Read) { IsBackground = true }.Start();
        }

        private void Read() {
            byte[] buffer = new byte[65536];
            List<byte> line = new List<byte>();
            while (true) {
                int count = (int)read(master, buffer, new IntPtr(buffer.Length));
                if (count <= 0) { Thread.Sleep(50); continue; }
                for (int i = 0; i < count; i++) {
                    if (buffer[i] != '\n') { line.Add(buffer[i]); continue; }
                    lines.Add(Encoding.UTF8.GetString(line.ToArray()));
                    line.Clear();
                }
            }
        }

        public void Send(string line) {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            write(master, bytes, new IntPtr(bytes.Length));
        }

        // The next line within the time, or null.
        public string Next(int milliseconds) {
            string line;
            if (!lines.TryTake(out line, milliseconds)) return null;
            lock (Seen) Seen.Add(line);
            return line;
        }

        // Reads on until a line matches; fails with what came instead.
        public string Expect(Func<string, bool> match, int seconds = 20) {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            int from = Seen.Count;
            while (DateTime.UtcNow < until) {
                string line = Next(200);
                if (line != null && match(line)) return line;
            }
            throw new Xunit.Sdk.XunitException("no line matched; came: " + Shown(from));
        }

        private string Shown(int from) {
            lock (Seen) return string.Join(" | ", Seen.GetRange(from, Seen.Count - from).ConvertAll(l => l.Length > 120 ? l.Substring(0, 120) + "…" : l));
        }
    }

    /// <summary>
    /// Windows with DrataFen Tools in it, as DrataFen meets it: the tools copied to a folder of
    /// their own and the tray started once as Main starts it, under the stand-in, with the agent
    /// and apps on Mac ports made here and a home, temporary folder and registry of its own.
    /// </summary>
    internal sealed class Guest {
        public static readonly Guest Shared = new Guest();
        public const string Account = "maria:correct horse";

        public readonly string Root = Path.Combine(Path.GetTempPath(), "dratafen-tests-" + Process.GetCurrentProcess().Id);
        public readonly string Devices, Home, Tools, Temp, Registry;
        public readonly Pty Port;
        public readonly string LeftOverUndo;

        private Guest() {
            Devices = Folder("devices");
            Home = Folder("home");
            Tools = Folder("tools");
            Temp = Folder("temp");
            Registry = Folder("registry");
            Folder("home/Desktop");
            // Classes tested here directly share the tray's registry and devices.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            Environment.SetEnvironmentVariable("DRATAFEN_DEVICES", Devices);
            // The virtio GPU and serial devices, as Windows lists them.
            foreach (string device in new[] { "VEN_1AF4&DEV_1050&SUBSYS_11001AF4&REV_01", "VEN_1AF4&DEV_1043&SUBSYS_11001AF4&REV_01" })
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(
                    @"SYSTEM\CurrentControlSet\Enum\PCI\" + device + @"\3&267a616a&0&10"))
                    key.SetValue("Service", "device");
            string built = Path.GetDirectoryName(typeof(Connection).Assembly.Location);
            foreach (string file in new[] { "DrataFenTools.exe", "version.txt" })
                File.Copy(Path.Combine(built, file), Path.Combine(Tools, file));
            // Start finds this left by a run that ended without undoing.
            LeftOverUndo = Path.Combine(Home, ".local/share/DrataFen Tools/apps-on-mac-undo.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(LeftOverUndo));
            File.WriteAllText(LeftOverUndo, "taskbar\n");
            Port = new Pty(Path.Combine(Devices, "com.melsavel.dratafen.agent"));
            Start(Path.Combine(Tools, "DrataFenTools.exe"));
            Port.Expect(line => line.StartsWith("hostname "), 60);
        }

        private string Folder(string name) {
            return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        }

        // A program of the tools under Mono, in this Windows' environment.
        public Process Start(string program, string arguments = "", bool redirect = false) {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) {
                UseShellExecute = false,
                RedirectStandardInput = redirect,
                RedirectStandardOutput = redirect,
                RedirectStandardError = redirect
            };
            info.EnvironmentVariables["DRATAFEN_DEVICES"] = Devices;
            info.EnvironmentVariables["DRATAFEN_ACCOUNT"] = Account;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["TMPDIR"] = Temp;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            Process process = Process.Start(info);
            AppDomain.CurrentDomain.ProcessExit += delegate { try { process.Kill(); } catch (Exception) { } };
            return process;
        }

        // Polls until an answer matches.
        public string Poll(Func<string, bool> match, int seconds = 20) {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            int from = Port.Seen.Count;
            while (DateTime.UtcNow < until) {
                Port.Send("poll");
                string line;
                while ((line = Port.Next(500)) != null) {
                    if (match(line)) return line;
                    if (line == "idle") break;
                }
                Thread.Sleep(100);
            }
            lock (Port.Seen) throw new Xunit.Sdk.XunitException("no answer matched; came: "
                + string.Join(" | ", Port.Seen.GetRange(from, Port.Seen.Count - from).FindAll(l => l != "idle")));
        }

        public string Poll(string prefix, int seconds = 20) {
            return Poll(line => line.StartsWith(prefix, StringComparison.Ordinal), seconds);
        }

        // A diagnostic that reaches DrataFen as a log line.
        public string Logged(string text, int seconds = 20) {
            return Poll(line => line.StartsWith("log ") && line.Contains(text), seconds);
        }

        // Waits for a stand-in Windows program to record a command line with this in it.
        public string Recorded(string text, int seconds = 20) {
            string file = Path.Combine(Devices, "commands.log");
            string log = "";
            for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(100)) {
                log = File.Exists(file) ? File.ReadAllText(file) : "";
                if (log.Contains(text)) return log;
            }
            throw new Xunit.Sdk.XunitException("not recorded: " + text + "; recorded: " + log);
        }

        // Another Windows program, which holds the clipboard and shows windows: one thread of this
        // process with a message loop, so that it can answer the tray.
        public T OnUI<T>(Func<T> work) {
            lock (this) {
                if (clipboard == null) {
                    ManualResetEvent ready = new ManualResetEvent(false);
                    Thread thread = new Thread(delegate() {
                        clipboard = new System.Windows.Forms.Control();
                        IntPtr handle = clipboard.Handle;
                        ready.Set();
                        System.Windows.Forms.Application.Run();
                    }) { IsBackground = true };
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                    ready.WaitOne();
                }
            }
            return (T)clipboard.Invoke(work);
        }

        private System.Windows.Forms.Control clipboard;

        public static string B64(string text) {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string Text(string base64) {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
