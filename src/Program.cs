using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DrataFen {
    /// <summary>
    /// The one executable's modes: the tray with no argument, the drag companion (--drag), the
    /// update's progress window (--watch), the service (--service) and the MCP bridge (--mcp).
    /// </summary>
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            string mode = args.Length > 0 ? args[0] : "";
            if (mode == "--drag") {
                // The companion runs beside the tray, so it keeps a log of its own.
                Log.UseFile("DrataFen Tools drag.log");
                Application.Run(new DragCompanion());
            } else if (mode == "--watch") {
                ToolsUpdate.Watch(args.Length > 1 ? args[1] : "");
            } else if (mode == "--service") {
                Log.UseFile("DrataFen Tools service.log");
                ServiceBase.Run(new ToolsService());
            } else if (mode == "--mcp") {
                return Bridge();
            } else {
                Application.Run(new TrayContext());
            }
            return 0;
        }

        // The MCP server a coding agent starts: its standard input and output, one JSON-RPC
        // message a line, joined to the tray's broker until either side ends.
        private static int Bridge() {
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", MCPWire.Pipe, PipeDirection.InOut);
            try {
                pipe.Connect(2000);
            } catch (Exception failure) {
                Console.Error.WriteLine("DrataFen's MCP server can't be reached: DrataFen Tools don't run "
                    + "in this Windows session (" + failure.Message + ")");
                return 1;
            }
            UTF8Encoding utf8 = new UTF8Encoding(false);
            ManualResetEvent ended = new ManualResetEvent(false);
            StreamWriter toAgent = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
            StreamWriter toBroker = new StreamWriter(pipe, utf8) { AutoFlush = true };
            new Thread(delegate() { Copy(new StreamReader(pipe, utf8), toAgent); ended.Set(); }) { IsBackground = true }.Start();
            new Thread(delegate() { Copy(new StreamReader(Console.OpenStandardInput(), utf8), toBroker); ended.Set(); }) { IsBackground = true }.Start();
            ended.WaitOne();
            return 0;
        }

        private static void Copy(StreamReader from, StreamWriter to) {
            try {
                string line;
                while ((line = from.ReadLine()) != null) to.WriteLine(line);
            } catch (IOException) {
                // A side that went away ends the bridge like one that closed.
            }
        }
    }
}
