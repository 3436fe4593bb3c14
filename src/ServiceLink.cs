using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DrataFen {
    /// <summary>
    /// The tray's side of the link to DrataFen Tools' service, for a Windows user without
    /// administrator rights: the service opens the ports and the tray reaches them through its
    /// pipes.
    /// </summary>
    internal static class ServiceLink {
        internal const string AgentPipe = "com.melsavel.dratafen.tools.agent";
        internal const string EventsPipe = "com.melsavel.dratafen.tools.apps-on-mac.events";
        internal const string CommandsPipe = "com.melsavel.dratafen.tools.apps-on-mac.commands";
        internal const string ControlPipe = "com.melsavel.dratafen.tools.control";

        // The agent port, relayed by the service; throws with why when it can't be had.
        public static SafeFileHandle OpenAgent() {
            int error;
            SafeFileHandle handle = Port.Open(@"\\.\pipe\" + AgentPipe, out error);
            if (handle == null) throw new IOException("DrataFen Tools' service can't be reached (error " + error + ")");
            return handle;
        }

        // The two apps on Mac ports through the service's pipes. error is -1 when the service
        // isn't there, or the error the service met opening the ports.
        public static void OpenAppsOnMac(out SafeFileHandle receive, out SafeFileHandle send, out int error) {
            receive = null;
            send = Port.Open(@"\\.\pipe\" + CommandsPipe, out error);
            if (send == null) {
                error = -1;
                return;
            }
            // The service's first line says whether it has the ports: 0, or the ports' error.
            FileStream status = new FileStream(send, FileAccess.Read, 1, false);
            StringBuilder line = new StringBuilder();
            int next;
            while ((next = status.ReadByte()) >= 0 && next != '\n') line.Append((char)next);
            // The stream must not close the handle, which AppsOnMacPorts goes on reading.
            GC.SuppressFinalize(status);
            if (!int.TryParse(line.ToString(), out error)) error = -1;
            if (error == 0) receive = Port.Open(@"\\.\pipe\" + EventsPipe, out error);
            if (receive == null) {
                send.Dispose();
                send = null;
                if (error == 2) error = -1;
            }
        }

        // Asks the service to restart Windows' serial driver; null, or why not.
        public static string RestartSerialDriver() {
            try {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", ControlPipe, PipeDirection.InOut)) {
                    pipe.Connect(5000);
                    StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                    writer.WriteLine("restart-serial-driver");
                    string answer = new StreamReader(pipe, Encoding.UTF8).ReadLine();
                    if (answer == null) return "DrataFen Tools' service didn't answer";
                    return answer.Length == 0 ? null : answer;
                }
            } catch (Exception failure) {
                return "DrataFen Tools' service can't be reached: " + failure.Message;
            }
        }
    }
}
