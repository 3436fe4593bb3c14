/*
 * Runs as a Windows service that starts the shared folders' drive and then serves three links to a
 * tray. The agent pipe relays lines between one tray and the agent port, and FromDrataFen and
 * FromTray keep the lines the service acts on itself: updates, GPU switches and desktop restarts.
 * The control pipe answers one request per connection. A third thread pairs the commands and
 * events pipes with the apps on Mac devices and copies bytes both ways. Every pipe instance is
 * made through Pipe and listed in listening until Closed removes it, so OnStop can dispose what is
 * left after setting stopping, which ends each loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DrataFen {
    /// <summary>
    /// DrataFen Tools' service, DrataFenService: it sets up the shared folders' drive, and opens
    /// the ports for a tray that runs without administrator rights, relaying them over named pipes
    /// (ServiceLink is the tray's side).
    /// </summary>
    internal sealed class ToolsService : ServiceBase {
        // The folder the tools run from.
        public static readonly string Folder = Path.GetDirectoryName(typeof(ToolsService).Assembly.Location);

        private readonly UTF8Encoding utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Each server pipe instance not yet closed; OnStop disposes all of them.
        /// </summary>
        private readonly List<NamedPipeServerStream> listening = new List<NamedPipeServerStream>();
        private volatile bool stopping;
        /// <summary>
        /// Set by update-begin, used by each update-file and cleared by update-end, so an
        /// update-end with no update-begin before it installs nothing.
        /// </summary>
        private string updateFolder;

        public ToolsService() {
            ServiceName = "DrataFenService";
        }

        protected override void OnStart(string[] args) {
            Log.Write("DrataFen Tools' service started");
            SharedFoldersDrive.Start();
            try {
                // Any signed-in user's tray may use the link; Windows itself has full control.
                PipeSecurity security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl, AccessControlType.Allow));
                // Listen makes its first instance here, on this thread, so a pipe that can't be
                // created is caught below; AppsOnMac makes its pipes on its own thread and retries
                // there.
                Listen(ServiceLink.AgentPipe, security, Relay);
                Listen(ServiceLink.ControlPipe, security, Control);
                new Thread(delegate() { AppsOnMac(security); }) { IsBackground = true, Name = "DrataFen link: apps on Mac" }.Start();
            } catch (Exception failure) {
                // The drive's work goes on without the link.
                Log.Write("link: the service's pipes can't be opened: " + failure.Message);
            }
        }

        protected override void OnStop() {
            // Set first, so any failure the listening threads meet while their pipes are disposed
            // goes unlogged, and no new instance is made.
            stopping = true;
            SharedFoldersDrive.Stop();
            lock (listening) foreach (NamedPipeServerStream pipe in listening) pipe.Dispose();
            Log.Write("DrataFen Tools' service stopped");
        }

        private NamedPipeServerStream Pipe(string name, PipeSecurity security) {
            // Only one instance of a name at a time, so each link serves a single tray until its
            // instance is closed and a new one is made.
            NamedPipeServerStream pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 4096, 4096, security);
            lock (listening) listening.Add(pipe);
            return pipe;
        }

        /// <summary>
        /// Accepts nulls, and streams that are not pipes, for which the cast gives null and Remove
        /// does nothing; an IOException from Dispose is ignored.
        /// </summary>
        private void Closed(params Stream[] streams) {
            foreach (Stream stream in streams) {
                if (stream == null) continue;
                lock (listening) listening.Remove(stream as NamedPipeServerStream);
                try { stream.Dispose(); } catch (IOException) { }
            }
        }

        // One client at a time on the named pipe, each served to its end.
        private void Listen(string name, PipeSecurity security, Action<NamedPipeServerStream> serve) {
            NamedPipeServerStream first = Pipe(name, security);
            new Thread(delegate() {
                NamedPipeServerStream pipe = first;
                while (!stopping) {
                    try {
                        pipe.WaitForConnection();
                        serve(pipe);
                    } catch (Exception failure) {
                        if (!stopping) Log.Write("link: " + name + ": " + failure.Message);
                    }
                    // Reached after a client ends and after a failure alike; the instance is
                    // always closed, and it is replaced unless the service is stopping.
                    Closed(pipe);
                    if (!stopping) pipe = Pipe(name, security);
                }
            }) { IsBackground = true, Name = "DrataFen link: " + name }.Start();
        }

        // The agent port for one tray, relayed line by line both ways.
        private void Relay(NamedPipeServerStream tray) {
            int error;
            SafeFileHandle port = Port.Open(Port.Agent, out error, true);
            if (port == null) throw new IOException("can't open the port (error " + error + ")");
            Log.Write("link: a tray is connected through the service");
            FileStream fromHost = new FileStream(port, FileAccess.Read, 4096, true);
            FileStream toHost = new FileStream(port, FileAccess.Write, 1, true);
            // One lock for both directions, so the two threads never write at the same time, even
            // to different streams.
            object sending = new object();
            Action<Stream, string> send = delegate(Stream to, string line) {
                byte[] bytes = utf8.GetBytes(line + "\n");
                lock (sending) {
                    to.Write(bytes, 0, bytes.Length);
                    to.Flush();
                }
            };
            Thread down = new Thread(delegate() {
                try {
                    StreamReader reader = new StreamReader(fromHost, utf8);
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        string passed = FromDrataFen(line);
                        if (passed != null) send(tray, passed);
                    }
                } catch (Exception) {
                    // DrataFen's end closed; the tray's side below ends with it.
                }
                Closed(tray);
            }) { IsBackground = true, Name = "DrataFen link: from DrataFen" };
            down.Start();
            try {
                StreamReader reader = new StreamReader(tray, utf8);
                string line;
                while ((line = reader.ReadLine()) != null) {
                    string passed = FromTray(line);
                    // What the service itself logged reaches DrataFen as the tray's own log does.
                    string diagnostic;
                    while (Log.Pending.TryDequeue(out diagnostic)) send(toHost, "log " + diagnostic);
                    if (passed != null) send(toHost, passed);
                }
            } finally {
                // The port is disposed before the Join, so the thread reading from DrataFen isn't
                // left waiting on a port that stays open.
                port.Dispose();
                down.Join();
                Log.Write("link: the tray's connection ended");
            }
        }

        // A line from DrataFen: what goes on to the tray, or null for one the service keeps.
        internal string FromDrataFen(string line) {
            if (line == "update-begin") {
                updateFolder = ToolsUpdate.Begin();
                return null;
            }
            if (line.StartsWith("update-file ", StringComparison.Ordinal)) {
                ToolsUpdate.Write(updateFolder, line);
                return null;
            }
            if (line == "update-end") {
                string folder = updateFolder;
                updateFolder = null;
                // An update with no folder, or whose files hold no install.cmd, is dropped, and
                // the tray hears nothing.
                if (folder == null || !File.Exists(Path.Combine(folder, "install.cmd"))) return null;
                Log.Write("updating DrataFen Tools");
                ToolsUpdate.Install(folder);
                // The folder goes as base64, so a path with spaces stays one token.
                return "service update " + MCPWire.Base64(folder);
            }
            if (line == "gpu 3d" || line == "gpu 2d") {
                bool threeD = line == "gpu 3d";
                string failure = DisplayDriver.Switch(threeD);
                // Only a successful switch reaches the tray, stamped with the current UTC ticks; a
                // failure is only logged.
                if (failure == null) return "service gpu-switched " + (threeD ? "3d " : "2d ") + DateTime.UtcNow.Ticks;
                Log.Write("gpu: the " + (threeD ? "3D" : "2D") + " driver wasn't installed: " + failure);
                return null;
            }
            // Any other line passes on unchanged.
            return line;
        }

        // A line from the tray: what goes on to DrataFen, or null for one the service keeps.
        internal string FromTray(string line) {
            if (line == "service restart-desktop") {
                DisplayDriver.RestartDesktop();
                return null;
            }
            if (line.StartsWith("service gpu-settled ", StringComparison.Ordinal)) {
                string detail;
                // 20 is the length of 'service gpu-settled ', so only the base64 remains. Its text
                // is appended as it is, and bad base64 logs 'the driver is switched; a bad
                // report'.
                try { detail = utf8.GetString(Convert.FromBase64String(line.Substring(20))); } catch (FormatException) { detail = "; a bad report"; }
                Log.Write("gpu: the driver is switched" + detail);
                return null;
            }
            return line;
        }

        // The two apps on Mac ports for a tray: the commands pipe first says whether the service
        // has them, 0 or the ports' error, then bytes are copied both ways.
        private void AppsOnMac(PipeSecurity security) {
            while (!stopping) {
                NamedPipeServerStream commands = null, events = null;
                SafeFileHandle receive = null, send = null;
                try {
                    commands = Pipe(ServiceLink.CommandsPipe, security);
                    // Both pipes exist before the tray is told the status, so the events pipe is
                    // there when the tray opens it after reading 0.
                    events = Pipe(ServiceLink.EventsPipe, security);
                    commands.WaitForConnection();
                    int error;
                    // The commands device is opened only if the events device was; the status line
                    // is 0 when both opened, or else the error of the open that failed.
                    receive = AppsOnMacPorts.Open(AppsOnMacPorts.EventsDevice, 0x40000000, out error);
                    if (receive != null) send = AppsOnMacPorts.Open(AppsOnMacPorts.CommandsDevice, 0x80000000, out error);
                    byte[] status = utf8.GetBytes((send != null ? 0 : error) + "\n");
                    commands.Write(status, 0, status.Length);
                    commands.Flush();
                    if (send != null) {
                        events.WaitForConnection();
                        FileStream toMac = new FileStream(receive, FileAccess.Write, 1, false);
                        FileStream fromMac = new FileStream(send, FileAccess.Read, 4096, false);
                        NamedPipeServerStream eventsPipe = events, commandsPipe = commands;
                        // Each copy, when it ends, closes the streams the other copy uses, so one
                        // side closing ends both directions before the Join.
                        Thread copy = new Thread(delegate() { Copy(eventsPipe, toMac); Closed(commandsPipe, fromMac); }) { IsBackground = true };
                        copy.Start();
                        Copy(fromMac, commands);
                        Closed(events, toMac);
                        copy.Join();
                    }
                } catch (Exception failure) {
                    if (!stopping) Log.Write("link: apps on Mac: " + failure.Message);
                    // A second's pause, so a failure that repeats doesn't spin.
                    Thread.Sleep(1000);
                } finally {
                    Closed(commands, events);
                    if (receive != null) receive.Dispose();
                    if (send != null) send.Dispose();
                }
            }
        }

        private static void Copy(Stream from, Stream to) {
            try {
                byte[] buffer = new byte[4096];
                int count;
                while ((count = from.Read(buffer, 0, buffer.Length)) > 0) {
                    to.Write(buffer, 0, count);
                    // Flushed after each read, so bytes pass on at once rather than when 4096 have
                    // gathered.
                    to.Flush();
                }
            } catch (Exception) {
                // Either end closed.
            }
        }

        // 'restart-serial-driver', answered with the restart's failure or an empty line.
        private void Control(NamedPipeServerStream pipe) {
            // One request per connection, since Listen closes the pipe once this returns.
            string request = new StreamReader(pipe, utf8).ReadLine();
            // A null from RestartSerialDriver becomes an empty line, which
            // ServiceLink.RestartSerialDriver turns back into null.
            string answer = request == "restart-serial-driver" ? AppsOnMacPorts.RestartSerialDriver() ?? "" : "an unknown request";
            // Newlines are replaced because the tray reads exactly one line.
            byte[] bytes = utf8.GetBytes(answer.Replace('\n', ' ') + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
        }
    }
}
