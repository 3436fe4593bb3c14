/*
 * Checks that the tool is added to, and removed from, the coding agents' settings files under the
 * guest's home as an MCP server named dratafen, and that foreign content in those files survives
 * both steps. Register sends a verb with a fresh Guid as the request id, waits for the matching
 * agent-register-result line and decodes its third field as JSON. Unregistering answers on the
 * same result line. Status sends agent-status and returns one agent's entry from the decoded map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DrataFen {
    public class AgentsTests {
        private readonly Guest guest = Guest.Shared;

        private Dictionary<string, object> Register(string verb, string agent) {
            string request = Guid.NewGuid().ToString();
            guest.Port.Send(verb + " " + request + " " + agent);
            string result = guest.Poll("agent-register-result " + request + " ");
            return (Dictionary<string, object>)MCPWire.JSON().DeserializeObject(Guest.Text(result.Split(' ')[2]));
        }

        private Dictionary<string, object> Status(string agent) {
            guest.Port.Send("agent-status");
            // "agent-status " is 13 characters long. The JSON left after it maps each agent's name
            // to an object of flags.
            var status = (Dictionary<string, object>)MCPWire.JSON().DeserializeObject(Guest.Text(guest.Poll("agent-status ").Substring(13)));
            return (Dictionary<string, object>)status[agent];
        }

        [Fact]
        public void ClaudeIsRegisteredBesideItsSettingsAndUnregistered() {
            string settings = Path.Combine(guest.Home, ".claude.json");
            File.WriteAllText(settings, "{\"theme\":\"dark\",\"mcpServers\":{\"other\":{\"command\":\"x\"}}}");
            Assert.Equal(true, Register("agent-register", "claude")["registered"]);
            Assert.Equal(true, Status("claude")["registered"]);
            var file = (Dictionary<string, object>)MCPWire.JSON().DeserializeObject(File.ReadAllText(settings));
            Assert.Equal("dark", file["theme"]);
            var servers = (Dictionary<string, object>)file["mcpServers"];
            Assert.True(servers.ContainsKey("other"));
            // The new server sits beside "other", and its args come back from JSON as an object
            // array holding just "--mcp".
            Assert.Equal(new object[] { "--mcp" }, ((Dictionary<string, object>)servers["dratafen"])["args"]);
            Assert.Equal(false, Register("agent-unregister", "claude")["registered"]);
            // Only the dratafen entry is removed; the other server and the theme stay.
            Assert.DoesNotContain("dratafen", File.ReadAllText(settings));
            Assert.Contains("other", File.ReadAllText(settings));
        }

        [Fact]
        public void CodexGetsItsTableAndLosesItAgain() {
            string config = Path.Combine(guest.Home, ".codex", "config.toml");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "model = \"o3\"\n\n[mcp_servers.other]\ncommand = \"x\"\n");
            Assert.Equal(true, Register("agent-register", "codex")["registered"]);
            // The codex entry holds exactly two keys, installed and registered, and both are true.
            Assert.Equal(new Dictionary<string, object> { { "installed", true }, { "registered", true } }, Status("codex"));
            string text = File.ReadAllText(config);
            // The existing TOML text is kept unchanged. The new table is appended after one blank
            // line, and its command is a path ending in DrataFenTools.exe.
            Assert.StartsWith("model = \"o3\"\n\n[mcp_servers.other]\ncommand = \"x\"\n\n[mcp_servers.dratafen]\ncommand = \"", text);
            Assert.EndsWith("DrataFenTools.exe\"\nargs = [\"--mcp\"]\n", text);
            Assert.Equal(false, Register("agent-unregister", "codex")["registered"]);
            // Unregistering gives back the file exactly as it was seeded.
            Assert.Equal("model = \"o3\"\n\n[mcp_servers.other]\ncommand = \"x\"\n", File.ReadAllText(config));
        }

        [Fact]
        public void AnUnknownAgentComesBackWithItsError() {
            var result = Register("agent-register", "gemini");
            Assert.Equal(false, result["registered"]);
            Assert.Equal("DrataFen Tools don't know the coding agent gemini", result["error"]);
        }

        [Fact]
        public void ResumeWantsAPlainSessionAndTheSharedDrive() {
            // A session id containing "&" is refused as not a plain token. A plain id passes that
            // check and then fails because there is no shared folders' drive. guest.Logged waits
            // for each log line in turn.
            guest.Port.Send("agent-resume " + Guest.B64("{\"agent\":\"claude\",\"session\":\"a&calc\",\"path\":\"src\"}"));
            guest.Logged("agent resume: the session id isn't a plain token");
            guest.Port.Send("agent-resume " + Guest.B64("{\"agent\":\"claude\",\"session\":\"0b5e-41\",\"path\":\"src\"}"));
            guest.Logged("agent resume: there is no shared folders' drive");
        }
    }
}
