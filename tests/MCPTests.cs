/*
 * Checks the MCP bridge started with --mcp: a request on its standard input reaches DrataFen
 * through the tray, and the answer sent back over the port comes out on its standard output. With
 * DrataFen disconnected the broker answers requests itself with an error, and a bridge that can't
 * reach the broker says so and exits with 1.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace DrataFen {
    public class MCPTests {
        private readonly Guest guest = Guest.Shared;

        [Fact]
        public void AnAgentsRequestReachesDrataFenAndTheAnswerComesBack() {
            var bridge = guest.Start(Path.Combine(guest.Tools, "DrataFenTools.exe"), "--mcp", true);
            string request = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}";
            bridge.StandardInput.WriteLine(request);
            bridge.StandardInput.Flush();
            // The request arrives as "mcp-request", a number and the request in base64; the number
            // goes back with the answer.
            string[] asked = guest.Poll("mcp-request ").Split(' ');
            Assert.Equal(request, Guest.Text(asked[2]));
            string answer = "{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"tools\":[]}}";
            guest.Port.Send("mcp-response " + asked[1] + " " + Guest.B64(answer));
            Assert.Equal(answer, bridge.StandardOutput.ReadLine());
            // Closing standard input ends the bridge, with exit code 0.
            bridge.StandardInput.Close();
            Assert.True(bridge.WaitForExit(10000));
            Assert.Equal(0, bridge.ExitCode);
        }

        [Fact]
        public void WithoutDrataFenARequestIsAnsweredWithAnError() {
            MCPBroker broker = new MCPBroker();
            broker.Start();
            broker.SetConnected(false);
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", MCPWire.Pipe, PipeDirection.InOut)) {
                pipe.Connect(10000);
                StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                // A notification has no id and gets no answer, so the first line read is the
                // refusal of request "a".
                writer.WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
                writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":\"a\",\"method\":\"initialize\"}");
                var refusal = (System.Collections.Generic.Dictionary<string, object>)MCPWire.JSON().DeserializeObject(new StreamReader(pipe).ReadLine());
                Assert.Equal("a", refusal["id"]);
                var error = (System.Collections.Generic.Dictionary<string, object>)refusal["error"];
                Assert.StartsWith("DrataFen isn't connected", (string)error["message"]);
            }
            // Nothing was queued for DrataFen while it was away.
            Assert.Null(broker.Next());
        }

        [Fact]
        public void TheBridgeSaysWhyWithoutATray() {
            var bridge = new System.Diagnostics.Process { StartInfo = new System.Diagnostics.ProcessStartInfo("mono",
                "\"" + Path.Combine(guest.Tools, "DrataFenTools.exe") + "\" --mcp") {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true } };
            // The bridge is pointed at a new empty temporary folder rather than the Guest's Temp.
            bridge.StartInfo.EnvironmentVariables["TMPDIR"] = Path.Combine(guest.Root, "nowhere");
            Directory.CreateDirectory(bridge.StartInfo.EnvironmentVariables["TMPDIR"]);
            bridge.Start();
            Assert.Contains("DrataFen's MCP server can't be reached", bridge.StandardError.ReadToEnd());
            bridge.WaitForExit();
            Assert.Equal(1, bridge.ExitCode);
        }
    }
}
