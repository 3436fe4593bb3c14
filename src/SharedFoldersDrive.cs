/*
 * Installs WinFsp on a background thread so the shared folders' drive service can run, then
 * registers and starts that service. Work loops over Step, which returns seconds to wait, or a
 * negative number to end: Step checks the installed version and github.com's reachability, then
 * Try downloads the MSI with curl, checks its SHA-256 and runs msiexec, stopping the service
 * around an update. Wait sleeps between passes and can be cut short by Stop, TryNow or a network
 * change. Say writes each state as one line to a file that Read, Line and Note parse for other
 * processes; the gate lock guards worker and download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DrataFen {
    internal static class SharedFoldersDrive {
        private const string Url = "https://github.com/winfsp/winfsp/releases/download/v2.2B5/winfsp-2.2.26286.msi";
        /// <summary>
        /// HasHash compares BitConverter's uppercase hex, with dashes removed, to this text, so it
        /// must stay uppercase with no separators.
        /// </summary>
        private const string Sha256 = "293FFB9BCC0B625C85079FE85FA77F8FE98170ABA51A02AC9C83D58F6C3B0E2F";
        /// <summary>
        /// Installed builds a three-part Version, so only major, minor and build are compared with
        /// this.
        /// </summary>
        private static readonly Version Needed = new Version(2, 2, 26286);
        private const string StateFile = "shared-folders.txt";
        /// <summary>
        /// Seconds to wait after the first, second, third, and fourth or later failure in a row;
        /// Failed clamps the index to the last entry.
        /// </summary>
        private static readonly int[] Backoff = new int[] { 60, 300, 1800, 3600 };
        /// <summary>
        /// Seconds: MayStopDrive lets an update stop the drive while every virtiofs process is at
        /// most this old.
        /// </summary>
        private const int UpdateWindow = 180;
        private const int StillRunning = int.MinValue;

        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne in Wait; Step resets it before a try so
        /// that earlier wakes don't shorten the next wait.
        /// </summary>
        private static readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset and never reset, so once Stop has set it, the 5-second settle at the end of
        /// Wait returns at once.
        /// </summary>
        private static readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private static readonly object gate = new object();
        private static readonly Stopwatch sinceTry = Stopwatch.StartNew();
        private static readonly NetworkAddressChangedEventHandler addressChanged =
            delegate { NetworkChanged(); };
        private static readonly NetworkAvailabilityChangedEventHandler availabilityChanged =
            delegate { NetworkChanged(); };

        private static Thread worker;
        private static Process download;          // the running curl.exe, so that Stop can end it
        private static int stopping;
        private static int networkChanged;        // Windows' network changed while we were between tries
        private static string said;               // what shared-folders.txt last said
        private static bool touchedDrive;         // we installed WinFsp, or stopped a service that ran

        /// <summary>
        /// At most one worker runs: Work clears worker under gate as it ends, so a later Start
        /// begins a new thread.
        /// </summary>
        public static void Start() {
            lock (gate) {
                if (worker != null) return;
                worker = new Thread(Work);
                worker.IsBackground = true;      // one WinFsp download, not something worth waiting out
                worker.Name = "TalviRo: WinFsp";
                worker.Start();
            }
        }

        public static void Stop() {
            // The flag is set first so loops released by the events below already see it; Stop
            // doesn't wait for the thread, and it ends curl only.
            Interlocked.Exchange(ref stopping, 1);
            stopped.Set();
            wake.Set();
            lock (gate) {
                if (download != null) {          // don't let a download hold the service
                    try { download.Kill(); } catch (Exception) { }
                }
            }
        }

        public static void TryNow() {
            wake.Set();
        }

        private static bool Stopping {
            get { return Interlocked.CompareExchange(ref stopping, 0, 0) != 0; }
        }

        /// <summary>
        /// Runs on NetworkChange's notification thread; the flag lets Wait tell a network change
        /// from TryNow.
        /// </summary>
        private static void NetworkChanged() {
            Interlocked.Exchange(ref networkChanged, 1);
            wake.Set();
        }

        private static void Work() {
            // Both counters live across passes, and Step updates them by reference, so backoff and
            // the offline wait grow over consecutive passes.
            int failures = 0;     // failed attempts in a row
            int offline = 0;      // consecutive checks that found no way to github.com
            try {
                NetworkChange.NetworkAddressChanged += addressChanged;
                NetworkChange.NetworkAvailabilityChanged += availabilityChanged;
                while (!Stopping) {
                    int wait;
                    bool wakes;     // whether a network change should try the download again now
                    try {
                        wait = Step(ref failures, ref offline, out wakes);
                    } catch (Exception e) {
                        failures++;
                        wakes = false;
                        wait = Failed("other", e.Message, failures, Installed());
                    }
                    if (wait < 0) return;
                    Wait(wait, wakes);
                }
            } catch (Exception e) {
                Log.Write("shared folders: WinFsp's thread ended: " + e.Message);
            } finally {
                try {
                    NetworkChange.NetworkAddressChanged -= addressChanged;
                    NetworkChange.NetworkAvailabilityChanged -= availabilityChanged;
                } catch (Exception) { }
                lock (gate) worker = null;
            }
        }

        // One pass; the seconds until the next.
        private static int Step(ref int failures, ref int offline, out bool wakes) {
            wakes = true;
            Version installed = Installed();
            string has = Name(installed);
            if (installed != null && installed >= Needed) {
                string drive = StartDrive();
                // drive is null once the service runs; logging only after this thread touched the
                // drive, or on a failure, keeps a routine start quiet.
                if (touchedDrive || drive != null)
                    Log.Write("shared folders: WinFsp " + has + " is installed; the drive " + (drive ?? "started"));
                Delete(Msi());
                Say("ready " + has + (drive != null ? " " + Base64("the drive's service " + drive) : ""));
                // The thread ends here even if the drive failed; the ready state carries that
                // reason in Base64.
                return -1;
            }
            // Cleared before the try so that only wakes and network changes from here on affect
            // the following Wait.
            wake.Reset();
            Interlocked.Exchange(ref networkChanged, 0);
            sinceTry.Restart();
            // A verified MSI from an earlier pass, as an installer failure leaves it, skips both
            // the download and the reachability check.
            bool downloaded = HasHash(Msi());
            string why = downloaded ? null : Unreachable();    // no network or no DNS: a try won't help
            if (why != null) {
                if (offline++ == 0)
                    Log.Write("shared folders: WinFsp waits for Windows to be online (" + why + ")");
                Say("waiting " + has + " " + Base64(why));
                // offline is counted before this test, so checks one through 60 in a row wait 60 s
                // and later ones 300 s; a reachable check resets it.
                return offline > 60 ? 300 : 60;
            }
            offline = 0;
            string problem = Try(installed, has, downloaded, out why);
            if (Stopping) return -1;
            // done means the version now suffices, so a wait of 0 sends the next pass straight
            // into the ready branch above.
            if (problem == "done") { failures = 0; return 0; }      // check again right away
            if (problem == "deferred") {
                failures = 0;
                // said holds the last state written, so this line is logged once per run of
                // deferred passes.
                if (said == null || !said.StartsWith("deferred ", StringComparison.Ordinal))
                    Log.Write("shared folders: WinFsp's update over " + has + " waits for Windows' next start, or for nobody to be signed in, as it stops the drive");
                Say("deferred " + has);
                wakes = false;
                return 60;                          // someone might sign out; that isn't a network change
            }
            if (problem == "restart") {
                Log.Write("shared folders: WinFsp's install finishes as Windows restarts (" + why + ")");
                Say("restart " + has + " " + Base64(why));
                return -1;
            }
            failures++;
            wakes = problem == "download" || problem == "checksum";     // their cause is the network, or what it served
            return Failed(problem, why, failures, Installed());
        }

        private static int Failed(string problem, string why, int failures, Version installed) {
            // failures is at least 1 here: 1 gives 60 s, 3 gives 1800 s, and 7 is clamped to the
            // last index, 3600 s.
            int wait = Backoff[Math.Min(failures, Backoff.Length) - 1];
            if (problem == "busy") wait = Math.Min(wait, 300);  // an installation elsewhere ends quickly
            // failed records are five words: version, problem, next try as UTC ticks, and the
            // Base64 reason, which holds no spaces; Resay, Line and NoteFor parse that layout.
            Say("failed " + Name(installed) + " " + problem + " " + DateTime.UtcNow.AddSeconds(wait).Ticks + " " + Base64(why));
            Log.Write("shared folders: WinFsp isn't set up (" + problem + ": " + why + "); the next try in " + (wait / 60)
                + " min" + (problem == "download" || problem == "checksum" ? ", or when Windows' network changes" : ""));
            return wait;
        }

        // One attempt.
        private static string Try(Version installed, string has, bool downloaded, out string why) {
            string msi = Msi();
            if (!downloaded) {
                Say("downloading " + has);
                Log.Write("shared folders: downloading WinFsp, " + Url);
                int got = Download(msi, out why);
                if (got != 0) { Delete(msi); return "download"; }
                if (!HasHash(msi)) { Delete(msi); why = "another file came, not WinFsp's release"; return "checksum"; }
            }
            // This check comes after the download, so a busy Windows Installer still leaves a
            // verified MSI for the next pass.
            if (InstallRunning()) { why = "another installation is running"; return "busy"; }
            why = null;
            // A fresh install, with installed null, skips this check and never stops the service.
            if (installed != null && !MayStopDrive()) return "deferred";   // that would stop somebody's share
            if (Stopping) return null;
            Say("installing " + has);
            int exit = 0;
            Version after = installed;
            try {
                if (installed != null) {
                    // Stop the drive so the installer can replace the WinFsp it runs on.
                    touchedDrive = true;
                    // net's exit code is ignored, so a service that wasn't running doesn't hold up
                    // the install.
                    Run("net.exe", "stop VirtioFsSvc");
                }
                Log.Write("shared folders: installing WinFsp" + (installed != null ? " over " + has : ""));
                exit = Install("/i");
                after = Installed();
                // An installer that exits 0 yet leaves the DLL older or missing gets one repair
                // run.
                if (exit == 0 && (after == null || after < Needed)) {
                    Log.Write("shared folders: WinFsp's installer changed nothing; repairing it");
                    exit = Install("/fvomus");      // reinstall every file, even unchanged ones
                    after = Installed();
                }
            } finally {
                // Start the drive again, unless the installer still runs.
                if (installed != null && exit != StillRunning) StartDrive();
            }
            // Success is judged by the DLL's version, not the exit code: exit 3010 with the needed
            // version counts as done and is logged.
            if (after != null && after >= Needed) {
                if (exit != 0) Log.Write("shared folders: WinFsp's installer ended with " + exit);
                touchedDrive = true;
                Delete(msi);
                Delete(InstallLog());
                return "done";
            }
            // 1618 is Windows Installer's code for another installation running, handled like
            // InstallRunning with busy's shorter backoff cap.
            if (exit == 1618) { why = "another installation was running (msiexec ended with 1618)"; return "busy"; }
            // 3010 and 1641 are the reboot-required and reboot-initiated codes; exit 0 arrives
            // here only when even the repair left the version short.
            if (exit == 0 || exit == 3010 || exit == 1641) {
                why = "WinFsp's installer ended with " + exit + ", and Windows has "
                    + (after != null ? "WinFsp " + Name(after) : "no WinFsp") + " until it restarts";
                return "restart";
            }
            // The MSI stays on disk, so the next pass retries the install without downloading
            // again.
            why = exit == StillRunning ? "WinFsp's installer still runs after half an hour"
                : "WinFsp's installer ended with " + exit + " (its log: " + InstallLog() + ")";
            return "installer";
        }

        // The MSI updates what's here; /fvomus repairs it even when it thinks nothing changed.
        private static int Install(string how) {
            // /qn runs without UI, /norestart keeps msiexec from rebooting, and /l*v writes the
            // verbose log that an installer failure's message points to.
            return Run("msiexec.exe", how + " \"" + Msi() + "\" /qn /norestart /l*v \"" + InstallLog() + "\"");
        }

        // Downloads with Windows' own curl; the checksum decides whether the file is WinFsp's.
        private static int Download(string msi, out string why) {
            // -f makes an HTTP error a nonzero exit, -L follows the release link's redirects, and
            // -sS hides progress but keeps error messages on stderr for CurlError.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "curl.exe"),
                "-sSfL --retry 2 --connect-timeout 30 --max-time 600 -o \"" + msi + "\" " + Url);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardError = true;
            Process curl;
            lock (gate) {
                // Stop may have run between the loop's check and here, and its own kill found nothing.
                if (Stopping) { why = "DrataFen Tools' service stopped"; return -1; }
                // Starting inside gate means Stop either finds this process to kill, or was
                // already seen by the check above.
                curl = download = Process.Start(info);
            }
            try {
                // stderr is read to its end before WaitForExit so a full pipe can't stall curl;
                // the file itself goes to -o, not stdout.
                string errors = curl.StandardError.ReadToEnd();
                curl.WaitForExit();
                int exit = curl.ExitCode;
                why = exit == 0 ? null : "curl ended with " + exit + CurlError(errors);
                return exit;
            } finally {
                lock (gate) download = null;
                curl.Dispose();
            }
        }

        // The first message curl wrote, without its "curl: (n) " prefix.
        private static string CurlError(string errors) {
            // "curl: (22) The requested URL returned error: 404" gives ": The requested URL
            // returned error: 404"; only the first non-empty line counts, and no text gives an
            // empty string.
            foreach (string line in errors.Split(new char[] { '\r', '\n' })) {
                string left = line.Trim();
                if (left.Length == 0) continue;
                if (left.StartsWith("curl: ", StringComparison.Ordinal)) left = left.Substring(6);
                int close = left.StartsWith("(", StringComparison.Ordinal) ? left.IndexOf(") ", StringComparison.Ordinal) : -1;
                if (close > 0) left = left.Substring(close + 2);
                if (left.Length > 200) left = left.Substring(0, 200);
                return left.Length > 0 ? ": " + left : "";
            }
            return "";
        }

        // Why github.com can't be reached, or null: Windows knows there's no network, or there's
        // no address and no DNS yet, or 443 can't be connected to in 15 seconds.
        private static string Unreachable() {
            if (!NetworkInterface.GetIsNetworkAvailable()) return "Windows has no network";
            IPAddress[] addresses;
            try {
                addresses = Dns.GetHostAddresses("github.com");
            } catch (Exception e) {
                return "github.com's address wasn't found: " + e.Message;
            }
            string last = "github.com has no address";
            Stopwatch limit = Stopwatch.StartNew();
            foreach (IPAddress address in addresses) {
                // The 15 seconds are shared by all addresses: if the first one times out, the loop
                // breaks before trying another.
                long left = 15000 - limit.ElapsedMilliseconds;
                if (left <= 0) break;
                try {
                    // Taking the address's family lets IPv6 addresses connect too; disposing the
                    // client ends the test connection.
                    using (TcpClient client = new TcpClient(address.AddressFamily)) {
                        IAsyncResult open = client.BeginConnect(address, 443, null, null);
                        if (!open.AsyncWaitHandle.WaitOne((int)left)) { last = "github.com didn't answer in 15 seconds"; continue; }
                        client.EndConnect(open);
                    }
                    return null;
                } catch (Exception e) {
                    last = "github.com can't be reached: " + e.Message;
                }
            }
            return last;
        }

        /// <summary>
        /// Waits up to seconds, returning at once for 0; with wakes false, a wake from TryNow or a
        /// network change is ignored. Example: a try begins at 0 s and fails at 8 s; a change at 10
        /// s leaves 10 s of quiet, so the wait ends 20 s after the try began.
        /// </summary>
        private static void Wait(int seconds, bool wakes) {
            Stopwatch wait = Stopwatch.StartNew();
            long until = seconds * 1000L;
            while (!Stopping) {
                long left = until - wait.ElapsedMilliseconds;
                if (left <= 0) break;
                if (!wake.WaitOne((int)Math.Min(left, 60 * 1000L))) {
                    // Every minute: stop once WinFsp is there, and keep the state file's countdown current.
                    Version now = Installed();
                    // If WinFsp appears by other means, the wait ends and the next Step takes the
                    // ready branch.
                    if (now != null && now >= Needed) return;
                    Resay(until - wait.ElapsedMilliseconds);
                    continue;
                }
                if (Stopping) return;
                if (!wakes) continue;               // only a network change shortens this wait
                long quiet = 20000 - sinceTry.ElapsedMilliseconds;
                if (quiet <= 0) break;              // the last try was 20 s ago or more: try now
                until = Math.Min(until, wait.ElapsedMilliseconds + quiet);  // else once 20 s have passed
            }
            // After a network change, give the network 5 s to settle.
            if (!Stopping && wakes && Interlocked.Exchange(ref networkChanged, 0) == 1)
                stopped.WaitOne(5000);
        }

        // A "failed" state again, with the next try's time moved to leftMilliseconds from now.
        private static void Resay(long leftMilliseconds) {
            // The time is rewritten only when it is 30 s or more off, as after a network change
            // shortened the wait, so the file isn't rewritten each minute.
            string at = said;
            if (at == null || !at.StartsWith("failed ", StringComparison.Ordinal)) return;
            string[] words = at.Split(' ');
            long old;
            if (words.Length != 5 || !long.TryParse(words[3], out old)) return;
            long now = DateTime.UtcNow.AddMilliseconds(Math.Max(0, leftMilliseconds)).Ticks;
            if (Math.Abs(now - old) < TimeSpan.TicksPerSecond * 30) return;     // close enough to what's written
            words[3] = now.ToString(CultureInfo.InvariantCulture);
            Say(string.Join(" ", words));
        }

        // Whether the drive may be stopped: every virtiofs started in the last three minutes,
        // or nobody is signed in.
        private static bool MayStopDrive() {
            Process[] drives = Process.GetProcessesByName("virtiofs");
            try {
                bool youngest = true;
                foreach (Process drive in drives) {
                    try {
                        if ((DateTime.Now - drive.StartTime).TotalSeconds > UpdateWindow) youngest = false;
                    } catch (Exception) { youngest = false; }      // access denied: one that isn't ours
                }
                if (youngest) return true;
            } finally {
                foreach (Process drive in drives) drive.Dispose();
            }
            Process[] explorers = Process.GetProcessesByName("explorer");
            foreach (Process explorer in explorers) explorer.Dispose();
            return explorers.Length == 0;
        }

        /// <summary>
        /// Windows Installer holds this mutex during an installation; it is opened only to test
        /// that it exists, and errors other than access denied count as not running.
        /// </summary>
        private static bool InstallRunning() {
            try {
                System.Threading.Mutex installing;
                if (!System.Threading.Mutex.TryOpenExisting(@"Global\_MSIExecute", System.Security.AccessControl.MutexRights.Synchronize, out installing))
                    return false;      // no installation is running
                installing.Dispose();
                return true;
            } catch (UnauthorizedAccessException) {
                return true;           // it exists, but can't be opened
            } catch (Exception) {
                return false;
            }
        }

        private static string Dll {
            get {
                // PROCESSOR_ARCHITEW6432 is set in a 32-bit process on 64-bit Windows and names
                // the native architecture; any value but ARM64, even none, picks the x64 DLL.
                string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")
                    ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
                return architecture.Equals("ARM64", StringComparison.OrdinalIgnoreCase) ? "winfsp-a64.dll" : "winfsp-x64.dll";
            }
        }

        /// <summary>
        /// The first directory whose bin holds the DLL gives its version; none found, or any
        /// exception, gives null, which Step treats as no WinFsp.
        /// </summary>
        private static Version Installed() {
            try {
                // WinFsp's directory from the 32-bit registry view, then its default one.
                List<string> dirs = new List<string>();
                using (Microsoft.Win32.RegistryKey machine = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32)) {
                    using (Microsoft.Win32.RegistryKey key = machine.OpenSubKey(@"SOFTWARE\WinFsp")) {
                        string dir = key != null ? key.GetValue("InstallDir") as string : null;
                        if (!String.IsNullOrEmpty(dir)) dirs.Add(dir);
                    }
                }
                dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WinFsp"));
                foreach (string dir in dirs) {
                    string dll = Path.Combine(Path.Combine(dir, "bin"), Dll);
                    if (File.Exists(dll)) {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(dll);
                        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
                    }
                }
                return null;
            } catch (Exception) {
                return null;
            }
        }

        private static string Msi() {
            return Path.Combine(ToolsService.Folder, "winfsp.msi");
        }

        private static string InstallLog() {
            return Path.Combine(ToolsService.Folder, "winfsp-install.log");
        }

        private static string Name(Version version) {
            return version != null ? version.ToString(3) : "none";
        }

        private static bool HasHash(string msi) {
            if (!File.Exists(msi)) return false;
            try {
                using (FileStream stream = File.OpenRead(msi))
                using (SHA256 hash = SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "") == Sha256;
            } catch (Exception) {
                return false;
            }
        }

        // Registers the drive's service when it's missing and starts it; null once it runs,
        // else what went wrong.
        private static string StartDrive() {
            try {
                // 1060 means the service doesn't exist, so it is created; sc wants a space after
                // each =, and the escaped quotes keep binPath one value even with spaces.
                if (Run("sc.exe", "query VirtioFsSvc") == 1060) {
                    int created = Run("sc.exe", "create VirtioFsSvc binPath= \"\\\""
                        + Path.Combine(ToolsService.Folder, "virtiofs.exe") + "\\\"\" start= auto depend= "
                        + (HyperVSocket.Here ? "WinFsp.Launcher" : "WinFsp.Launcher/VirtioFsDrv")
                        + " DisplayName= \"DrataFen Shared Folders\"");
                    if (created != 0) return "isn't registered (sc create ended with " + created + ")";
                }
                int started = Run("sc.exe", "start VirtioFsSvc");
                switch (started) {
                    case 0: case 1056: return null;     // started, or already running
                    default: return "didn't start (sc start ended with " + started + ")";
                }
            } catch (Exception e) {
                return "didn't start: " + e.Message;
            }
        }

        /// <summary>
        /// Returns the exit code, or StillRunning after 30 minutes; disposing then releases only
        /// the handle and leaves the program running.
        /// </summary>
        private static int Run(string file, string arguments) {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            using (Process program = Process.Start(info)) {
                if (!program.WaitForExit(30 * 60 * 1000))
                    return StillRunning;                // an installer can wait in somebody's dialog
                return program.ExitCode;
            }
        }

        private static void Delete(string file) {
            try { File.Delete(file); } catch (Exception) { }
        }

        private static string Base64(string text) {
            // Empty or null text becomes "-", so the encoded field is never empty and keeps its
            // place among the space-separated words.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(String.IsNullOrEmpty(text) ? "-" : text));
        }

        private static void Say(string state) {
            // said changes only after a write succeeds, so a state that couldn't be written is
            // tried again on the next Say with the same text.
            if (state == said) return;
            string file = Path.Combine(ToolsService.Folder, StateFile);
            for (int attempt = 1; ; attempt++) {
                try {
                    File.WriteAllText(file, state);
                    said = state;
                    return;
                } catch (Exception e) {
                    if (attempt >= 5) {
                        Log.Write("shared folders: " + StateFile + " can't be written: " + e.Message);
                        return;
                    }
                    Thread.Sleep(200);
                }
            }
        }

        // What the service said last, for other processes; null when nothing readable is there.
        public static string Read() {
            try {
                using (FileStream stream = new FileStream(Path.Combine(ToolsService.Folder, StateFile),
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    using (StreamReader reader = new StreamReader(stream)) {
                        string text = reader.ReadToEnd().Trim();
                        return text.Length > 0 && text.Length <= 2048 && text.IndexOf('\n') < 0 ? text : null;
                    }
                }
            } catch (Exception) {
                return null;        // missing or in use
            }
        }

        // The state as a line for the tools' CLI, with a failure's next try in seconds from now.
        public static string Line(string state) {
            if (state == null) return null;
            // Non-failed states of two or more words pass through with the prefix; a failed
            // record's ticks become seconds left, floored at 0, so a retry 90 s away shows as 90.
            string[] words = state.Split(' ');
            if (words[0] != "failed") return words.Length >= 2 ? "shared-folders " + state : null;
            long retry;
            if (words.Length != 5 || !long.TryParse(words[3], out retry)) return null;
            long wait = Math.Max(0, (retry - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerSecond);
            return "shared-folders failed " + words[1] + " " + words[2] + " " + wait + " " + words[4];
        }

        // A sentence for the user about the shared folders' drive, or null.
        public static string Note() {
            try {
                return NoteFor(Read());
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Only a pending restart or a missing WinFsp (version none) gets a sentence; ready,
        /// deferred and any older installed version give null, while waiting and an unparsable
        /// failed record keep the default sentence.
        /// </summary>
        private static string NoteFor(string state) {
            if (state == null) return null;
            string[] words = state.Split(' ');
            if (words.Length < 2) return null;
            if (words[0] == "restart")
                return "Restart Windows to finish installing WinFsp, which the shared folders' drive runs on.";
            if (words[0] == "ready" || words[0] == "deferred" || words[1] != "none") return null;
            string sentence = "Shared folders need an internet connection once: DrataFen Tools download WinFsp for their drive, and set it up by themselves, as soon as Windows is online.";
            if (words[0] == "downloading" || words[0] == "installing")
                sentence = "DrataFen Tools are " + words[0] + " WinFsp for the shared folders' drive. It shows up here in a moment.";
            long retry;
            if (words[0] == "failed" && words.Length == 5 && long.TryParse(words[3], out retry)) {
                string why;
                // A reason that isn't valid Base64 falls back to the problem word; the retry time
                // is shown in local time.
                try { why = Encoding.UTF8.GetString(Convert.FromBase64String(words[4])); }
                catch (FormatException) { why = words[2]; }
                sentence = "DrataFen Tools couldn't set up WinFsp for the shared folders' drive yet: " + why +
                    ". They try again at " + new DateTime(retry, DateTimeKind.Utc).ToLocalTime().ToShortTimeString() +
                    (words[2] == "download" || words[2] == "checksum" ? ", and as soon as Windows' network changes." : ".");
            }
            return sentence;
        }
    }
}
