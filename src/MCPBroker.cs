/*
 * Lets several MCP bridges share DrataFen through one named pipe: Listen accepts each bridge on
 * its own pipe instance and numbers it, and Serve reads its lines. While DrataFen is connected,
 * each line is queued for Next to hand out, tagged with its session number; otherwise a request
 * gets an error at once. Receive uses the session number to find the bridge's writer in sessions,
 * so an answer reaches only the bridge that asked. Start must run once before any bridge can
 * connect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace DrataFen {
    /// <summary>
    /// Carries MCP's JSON-RPC lines between the bridges that coding agents start (--mcp) and
    /// DrataFen: a bridge's lines go out on poll as mcp-request, DrataFen's mcp-response lines go
    /// back to that bridge.
    /// </summary>
    internal sealed class MCPBroker {
        /// <summary>
        /// No byte-order mark, so nothing comes before the first JSON line a bridge reads.
        /// </summary>
        private readonly UTF8Encoding utf8 = new UTF8Encoding(false);
        private readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
        private readonly ConcurrentDictionary<int, StreamWriter> sessions = new ConcurrentDictionary<int, StreamWriter>();
        /// <summary>
        /// Incremented with Interlocked, so the first session is 1 and no two bridges share a
        /// number.
        /// </summary>
        private int lastSession;
        /// <summary>
        /// Read by each Serve thread without a lock.
        /// </summary>
        private volatile bool connected;

        public void Start() {
            new Thread(Listen) { IsBackground = true, Name = "DrataFen MCP" }.Start();
        }

        public void SetConnected(bool value) {
            connected = value;
            // What waits for DrataFen is dropped; its bridges were answered when it came.
            string stale;
            if (!value) while (requests.TryDequeue(out stale)) {
            }
        }

        public string Next() {
            string request;
            return requests.TryDequeue(out request) ? request : null;
        }

        // '<session> <base64 JSON>' from DrataFen, for that session's bridge.
        public void Receive(string payload) {
            string[] parts = payload.Split(' ');
            int session;
            StreamWriter bridge;
            // A malformed payload, or one for a bridge that has already gone, is dropped without a
            // word.
            if (parts.Length != 2 || !int.TryParse(parts[0], out session)
                || !sessions.TryGetValue(session, out bridge)) return;
            try {
                Send(bridge, utf8.GetString(Convert.FromBase64String(parts[1])));
            } catch (Exception failure) {
                Log.Write("mcp: session " + session + ": " + failure.Message);
            }
        }

        private void Listen() {
            while (true) {
                NamedPipeServerStream pipe;
                try {
                    // A fresh instance each time round: one waits for the next bridge while the
                    // earlier ones are served on their own threads.
                    pipe = new NamedPipeServerStream(MCPWire.Pipe, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
                    pipe.WaitForConnection();
                } catch (Exception failure) {
                    Log.Write("mcp: the broker can't listen: " + failure.Message);
                    // Five seconds between tries, so a pipe that can't be made is not retried in a
                    // tight loop.
                    Thread.Sleep(5000);
                    continue;
                }
                int session = Interlocked.Increment(ref lastSession);
                new Thread(delegate() { Serve(session, pipe); }) { IsBackground = true, Name = "DrataFen MCP " + session }.Start();
            }
        }

        private void Serve(int session, NamedPipeServerStream pipe) {
            StreamWriter bridge = new StreamWriter(pipe, utf8) { AutoFlush = true };
            // Registered before any line is read, so an answer can't arrive for a session that
            // Receive doesn't know.
            sessions[session] = bridge;
            try {
                StreamReader reader = new StreamReader(pipe, utf8);
                string line;
                while ((line = reader.ReadLine()) != null) {
                    if (line.Trim().Length == 0) continue;
                    if (connected) {
                        // Base64 keeps the line one token, whatever spaces it holds.
                        requests.Enqueue("mcp-request " + session + " " + Convert.ToBase64String(utf8.GetBytes(line)));
                    } else {
                        string refusal = Refusal(line);
                        if (refusal != null) Send(bridge, refusal);
                    }
                }
            } catch (IOException) {
                // The bridge went away.
            } finally {
                sessions.TryRemove(session, out bridge);
                pipe.Dispose();
            }
        }

        // A JSON-RPC error for a request that expects an answer; notifications and answers get
        // none.
        private static string Refusal(string line) {
            Dictionary<string, object> message;
            try {
                message = MCPWire.JSON().DeserializeObject(line) as Dictionary<string, object>;
            } catch (ArgumentException) {
                return null;
            }
            // For example, {"id":7,"method":"tools/list"} gets an error with id 7, while a
            // notification with no id gets nothing; -32000 lies in JSON-RPC's range for server
            // errors.
            if (message == null || !message.ContainsKey("id") || !message.ContainsKey("method")) return null;
            return MCPWire.JSON().Serialize(new Dictionary<string, object> {
                { "jsonrpc", "2.0" },
                { "id", message["id"] },
                { "error", new Dictionary<string, object> {
                    { "code", -32000 },
                    { "message", "DrataFen isn't connected to this Windows: open the VM's window in DrataFen on your Mac" }
                } }
            });
        }

        private static void Send(StreamWriter bridge, string line) {
            // Answers from DrataFen and refusals may meet on one bridge.
            lock (bridge) bridge.WriteLine(line);
        }
    }
}
