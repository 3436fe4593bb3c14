/*
 * Keeps a pair of named device ports open, writing event text to one and reading command lines
 * from the other. A reader thread opens both ports, hands each command line to AppsOnMac, and
 * reopens them after they close. A writer thread drains a queue of outgoing text and writes each
 * entry only if it was queued for the connection that is still open. The event stream, connection
 * count and last open error are shared under one lock. RestartDriver pauses the reader, cancels
 * its blocked read and restarts the serial PCI device, and PortsAnswer reports the ports' state.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DrataFen {
    internal sealed class AppsOnMacPorts {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint QueryDosDeviceW(string name, char[] target, uint size);
        [DllImport("kernel32.dll")]
        static extern IntPtr OpenThread(uint access, bool inherit, uint thread);
        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll")]
        static extern bool CancelSynchronousIo(IntPtr thread);

        internal const string EventsDevice = "com.melsavel.dratafen.apps-on-mac.events";
        internal const string CommandsDevice = "com.melsavel.dratafen.apps-on-mac.commands";

        /// <summary>
        /// Single shared instance; Start must be called once before anything is queued, because
        /// Write uses the apps object and its threads.
        /// </summary>
        public static readonly AppsOnMacPorts Shared = new AppsOnMacPorts();

        private readonly UTF8Encoding utf8 = new UTF8Encoding(false);
        private readonly object gate = new object();
        /// <summary>
        /// Unbounded queue filled by Write from any thread and drained only by the writer thread.
        /// </summary>
        private readonly BlockingCollection<Outgoing> outgoing = new BlockingCollection<Outgoing>();
        /// <summary>
        /// Gate for the reader loop: RestartDriver resets it so the reader can't reopen the ports
        /// while the driver restarts.
        /// </summary>
        private readonly ManualResetEvent allowed = new ManualResetEvent(true);
        /// <summary>
        /// Cuts short the reader's retry pauses so it reopens the ports at once after a restart.
        /// </summary>
        private readonly AutoResetEvent retry = new AutoResetEvent(false);

        private AppsOnMac apps;
        private FileStream events;
        /// <summary>
        /// Incremented on each successful open; queued lines stamped with an older value are
        /// dropped rather than sent to a newer connection.
        /// </summary>
        private long connection;
        /// <summary>
        /// Handle to the reader thread, opened with thread-terminate access as CancelSynchronousIo
        /// needs.
        /// </summary>
        private IntPtr reader;
        private int openError;
        /// <summary>
        /// Stopwatch timestamp of the last slow-write log; used only by the writer thread.
        /// </summary>
        private long slowSaid;

        public void Start() {
            // Created before the threads start, since the reader calls Connected and Command on
            // it.
            apps = new AppsOnMac(Write, AppsOnMac.UndoPath());
            apps.Start();
            new Thread(Read) { IsBackground = true, Name = "DrataFen apps on Mac commands", Priority = ThreadPriority.AboveNormal }.Start();
            new Thread(WriteLines) { IsBackground = true, Name = "DrataFen apps on Mac events", Priority = ThreadPriority.Highest }.Start();
        }

        internal bool IsOpen { get { lock (gate) return events != null; } }

        /// <summary>
        /// Stamps the text with the current connection and the queue time; text queued while the
        /// ports are closed is later dropped by WriteLines.
        /// </summary>
        void Write(string text) {
            outgoing.Add(new Outgoing {
                Connection = Interlocked.Read(ref connection),
                Queued = System.Diagnostics.Stopwatch.GetTimestamp(),
                Text = text
            });
        }

        void WriteLines() {
            foreach (var line in outgoing.GetConsumingEnumerable()) {
                long begin = System.Diagnostics.Stopwatch.GetTimestamp();
                lock (gate) {
                    // Skips the line if the ports are closed or were reopened since it was queued;
                    // continue releases the lock.
                    if (events == null || line.Connection != connection) continue;
                    try {
                        byte[] bytes = utf8.GetBytes(line.Text);
                        events.Write(bytes, 0, bytes.Length);
                        events.Flush();
                    } catch (Exception e) {
                        Log.Write("apps on Mac: can't write: " + e.Message);
                    }
                }

                long done = System.Diagnostics.Stopwatch.GetTimestamp();
                long frequency = System.Diagnostics.Stopwatch.Frequency;
                // Logs when a line spent 250 ms or more between queueing and the end of its write:
                // with a frequency of 10,000,000 ticks per second, 3,000,000 ticks is 300 ms and
                // is logged.
                if ((done - line.Queued) * 1000 / frequency >= 250) {
                    // Throttles the slow-write message to at most one per 60 seconds.
                    if (slowSaid == 0 || (done - slowSaid) / frequency >= 60) {
                        slowSaid = done;
                        Log.Write("apps on Mac: a batch waited " + (begin - line.Queued) * 1000 / frequency + " ms to be written, and its write took " + (done - begin) * 1000 / frequency + " ms");
                    }
                }
            }
        }

        void Read() {
            reader = OpenThread(0x0001, false, GetCurrentThreadId());
            // Last error logged, so a repeated failure is logged once; -1 means none.
            int said = -1;

            while (true) {
                // Blocks here while RestartDriver has the gate closed.
                allowed.WaitOne();

                int error;
                // The events port is opened for writing and the commands port for reading; if the
                // second open fails, the first is released so no half-open pair is kept.
                var receive = Open(EventsDevice, 0x40000000, out error);
                SafeFileHandle send = null;
                if (receive != null) {
                    send = Open(CommandsDevice, 0x80000000, out error);
                    if (send == null) receive.Dispose();
                } else if (error == 5 && !GuestExecutions.HasAdministratorToken) {
                    ServiceLink.OpenAppsOnMac(out receive, out send, out error);
                }
                if (send == null) {
                    lock (gate) openError = error;
                    if (error != said) Log.Write("apps on Mac: no ports (error " + error + ")");
                    said = error;
                    // Waits up to 5 seconds, or until RestartDriver sets retry, before trying
                    // again.
                    retry.WaitOne(5000);
                    continue;
                }
                said = -1;
                lock (gate) {
                    // Stream, open error and new connection number are set together under the
                    // lock, so the writer never sees the stream with a stale number.
                    events = new FileStream(receive, FileAccess.Write, 1, false);
                    openError = 0;
                    Interlocked.Increment(ref connection);
                }
                Log.Write("apps on Mac: ports open");
                apps.Connected();

                try {
                    // ReadLine returns null when the port reports its end, and throws when the
                    // read is cancelled or fails.
                    using (var stream = new FileStream(send, FileAccess.Read, 4096, false)) {
                        var lines = new StreamReader(stream, utf8);
                        string line;
                        while ((line = lines.ReadLine()) != null) apps.Command(line);
                    }
                    Log.Write("apps on Mac: DrataFen closed the ports");
                } catch (Exception e) {
                    Log.Write("apps on Mac: the ports closed: " + e.Message);
                } finally {
                    // Disposing the stream and clearing it under the lock keeps the writer from
                    // using a disposed stream and makes IsOpen false, which RestartDriver polls.
                    apps.Disconnected();
                    lock (gate) {
                        events.Dispose();
                        events = null;
                    }
                    send.Dispose();
                }

                // Pauses a second before reopening, unless retry is set.
                retry.WaitOne(1000);
            }
        }

        internal static SafeFileHandle Open(string device, uint access, out int error) {
            // Opens the global device name for an existing device with no sharing; on failure
            // returns null and the Win32 error code.
            var handle = CreateFileW(@"\\.\Global\" + device, access, 0, IntPtr.Zero, /* OPEN_EXISTING */ 3, 0, IntPtr.Zero);
            error = handle.IsInvalid ? Marshal.GetLastWin32Error() : 0;
            if (!handle.IsInvalid) return handle;
            handle.Dispose();
            return null;
        }

        /// <summary>
        /// Answers "open", "locked", "restarting" or "failed" followed by a Base64 message; the
        /// checks run from the open stream down to the missing serial device.
        /// </summary>
        public string PortsAnswer() {
            int error;
            lock (gate) {
                if (events != null) return "open";
                error = openError;
            }
            // Both device names exist but the ports aren't held here: -1 is read as the service
            // not running, 5 as another program holding the ports, and any other error still
            // answers "open".
            if (DeviceExists(EventsDevice) && DeviceExists(CommandsDevice)) {
                if (error == -1) return "failed " + Text("DrataFen Tools' service isn't running, which opens the apps on Mac ports for a Windows user without administrator rights");
                return error == 5 ? "failed " + Text("another program has the apps on Mac ports") : "open";
            }
            if (AppsOnMac.SessionLocked()) return "locked";
            if (SerialInstance() == null) return "failed " + Text("Windows' serial device wasn't found");
            return "restarting";
        }

        public string RestartDriver() {
            // Closed first so that, once the read is cancelled, the reader waits instead of
            // reopening the ports.
            allowed.Reset();
            try {
                // the reader's thread is inside ReadFile: closing its handle doesn't unblock it,
                // cancelling the I/O does.
                for (int i = 0; i < 40 && IsOpen; i++) {
                    // Retried up to 40 times 50 ms apart, about two seconds, until the reader has
                    // closed the ports.
                    CancelSynchronousIo(reader);
                    Thread.Sleep(50);
                }
                if (IsOpen) return "the apps on Mac ports didn't close";
                // With administrator rights pnputil runs here; otherwise the service restarts the
                // driver.
                return GuestExecutions.HasAdministratorToken ? RestartSerialDriver() : ServiceLink.RestartSerialDriver();
            } catch (Exception e) {
                return e.Message;
            } finally {
                // Reopens the gate and wakes the reader from its retry pause, whether the restart
                // worked or not.
                allowed.Set();
                retry.Set();
            }
        }

        internal static string RestartSerialDriver() {
            try {
                string device = SerialInstance();
                if (device == null) return "Windows' serial device wasn't found";
                int exit; string output;
                // Restarts the device instance found in the registry; standard output is kept for
                // the error message.
                using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pnputil.exe", "/restart-device \"" + device + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    exit = process.ExitCode;
                }
                // Waits up to 50 × 200 ms, ten seconds, for the agent device name to appear after
                // the restart.
                for (int i = 0; i < 50 && !DeviceExists("com.melsavel.dratafen.agent"); i++) Thread.Sleep(200);
                bool open = DeviceExists(EventsDevice) && DeviceExists(CommandsDevice);
                Log.Write("apps on Mac: Windows' serial driver restarted (pnputil " + exit + "), " + (open ? "with the new ports" : "without the new ports"));
                // Null means success; otherwise the error names the pnputil exit code, with its
                // output joined onto one line.
                return open ? null : exit == 0 ? "the serial driver restarted without the new ports" : "pnputil " + exit + ": " + output.Trim().Replace("\r", " ").Replace("\n", " ");
            } catch (Exception e) {
                return e.Message;
            }
        }

        static string SerialInstance() {
            return PciInstance("VEN_1AF4&DEV_1043", "VEN_1AF4&DEV_1003");
        }

        // The instance of a PCI device whose id starts with one of the given prefixes, or null.
        internal static string PciInstance(params string[] prefixes) {
            using (var pci = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI")) {
                if (pci == null) return null;
                // Returns the first instance of the first matching device, in the order the
                // registry lists them.
                foreach (string device in pci.GetSubKeyNames())
                    if (Array.Exists(prefixes, prefix => device.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                        using (var instances = pci.OpenSubKey(device))
                            if (instances != null)
                                foreach (string instance in instances.GetSubKeyNames())
                                    return "PCI\\" + device + @"\" + instance;
            }
            return null;
        }

        static bool DeviceExists(string name) {
            var target = new char[1024];
            // A nonzero return means the name is defined; a name whose target overflows the
            // 1024-character buffer also gets zero and is counted as missing.
            return QueryDosDeviceW(name, target, (uint)target.Length) != 0;
        }

        /// <summary>
        /// Failure messages in PortsAnswer are sent as Base64 of their UTF-8 bytes.
        /// </summary>
        static string Text(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        /// <summary>
        /// A queued line of event text with the connection it belongs to and its queue timestamp.
        /// </summary>
        sealed class Outgoing {
            public long Connection;
            public long Queued;
            public string Text;
        }
    }
}
