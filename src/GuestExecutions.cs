using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace DrataFen {
    /// <summary>
    /// Runs the commands DrataFen sends (exec, exec-admin) with cmd.exe, several at once and with
    /// no time limit, and queues their output as it comes and then their exit code, for poll.
    /// </summary>
    internal sealed class GuestExecutions {
        /// <summary>
        /// 48 KiB of output a line, 64 KiB of base64: a poll answer stays small however much a
        /// command writes.
        /// </summary>
        private const int Chunk = 48 * 1024;

        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private readonly Dictionary<string, Process> running = new Dictionary<string, Process>();
        /// <summary>
        /// Bumped by Reset. A command started under an older value queues nothing more.
        /// </summary>
        private long generation;

        public static bool HasAdministratorToken {
            get {
                try {
                    // Without elevation an administrator's token leaves the Administrators group
                    // out, so this is true only for an elevated process.
                    return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                } catch (Exception) {
                    return false;
                }
            }
        }

        // '<id> <base64 JSON>': command, and optionally directory and arch.
        public void Submit(string payload, bool admin) {
            string[] parts = payload.Split(' ');
            string id = parts[0];
            long started = Interlocked.Read(ref generation);
            Process process;
            try {
                if (admin && !HasAdministratorToken)
                    throw new InvalidOperationException("DrataFen Tools run without an administrator token here");
                if (parts.Length != 2) throw new FormatException("a bad request");
                Dictionary<string, object> request = MCPWire.Decode(parts[1]);
                string command = MCPWire.Member(request, "command");
                if (String.IsNullOrEmpty(command)) throw new FormatException("the request has no command");
                string directory = MCPWire.Member(request, "directory");
                // x86 asks for the 32-bit cmd.exe, which lives in SysWOW64 on 64-bit Windows.
                string system = MCPWire.Member(request, "arch") == "x86"
                    ? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) : Environment.SystemDirectory;
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(system, "cmd.exe"), "/d /c " + command) {
                    WorkingDirectory = String.IsNullOrEmpty(directory)
                        ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : directory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                process = Process.Start(info);
            } catch (Exception failure) {
                lines.Enqueue("exec-result " + id + " failed " + MCPWire.Base64(failure.Message));
                return;
            }
            // Nothing is typed into a command; a closed input ends one that waits for it.
            process.StandardInput.Close();
            lock (running) running[id] = process;
            new Thread(delegate() { Follow(id, process, started); }) { IsBackground = true, Name = "DrataFen exec " + id }.Start();
        }

        // Ends the command with the processes it started; an unknown id does nothing.
        public void Cancel(string id) {
            Process process;
            lock (running) {
                if (!running.TryGetValue(id, out process)) return;
                running.Remove(id);
            }
            End(process);
            lines.Enqueue("exec-result " + id + " cancelled");
        }

        public string Next() {
            string line;
            return lines.TryDequeue(out line) ? line : null;
        }

        public void Reset() {
            Interlocked.Increment(ref generation);
            List<Process> ended;
            lock (running) {
                ended = new List<Process>(running.Values);
                running.Clear();
            }
            foreach (Process process in ended) End(process);
            string stale;
            while (lines.TryDequeue(out stale)) {
            }
        }

        private void Follow(string id, Process process, long started) {
            Thread error = new Thread(delegate() { Forward(id, process.StandardError.BaseStream, started); }) { IsBackground = true };
            error.Start();
            Forward(id, process.StandardOutput.BaseStream, started);
            error.Join();
            process.WaitForExit();
            bool mine;
            lock (running) {
                // A cancelled command is no longer listed, and has been answered already.
                mine = running.Remove(id);
            }
            if (mine && started == Interlocked.Read(ref generation))
                lines.Enqueue("exec-result " + id + " " + process.ExitCode);
            process.Dispose();
        }

        private void Forward(string id, Stream output, long started) {
            byte[] buffer = new byte[Chunk];
            int count;
            try {
                while ((count = output.Read(buffer, 0, buffer.Length)) > 0) {
                    bool listed;
                    lock (running) listed = running.ContainsKey(id);
                    if (listed && started == Interlocked.Read(ref generation))
                        lines.Enqueue("exec-output " + id + " " + Convert.ToBase64String(buffer, 0, count));
                }
            } catch (IOException) {
                // The command was ended.
            }
        }

        private static void End(Process process) {
            try {
                // taskkill's /t takes the processes the command started, which Process.Kill leaves
                // running.
                using (Process kill = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
                    "/t /f /pid " + process.Id) { UseShellExecute = false, CreateNoWindow = true })) {
                    kill.WaitForExit();
                }
            } catch (Exception failure) {
                Log.Write("exec: can't end a command: " + failure.Message);
            }
        }
    }
}
