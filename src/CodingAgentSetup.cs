using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace DrataFen {
    /// <summary>
    /// Registers DrataFen's MCP server, reached through this guest's --mcp bridge, with the coding
    /// agents installed in Windows, each in its own configuration file in the user's profile.
    /// </summary>
    internal static class CodingAgentSetup {
        private const string Entry = "dratafen";
        private const string CodexTable = "[mcp_servers." + Entry + "]";

        // What Run did, as DrataFen reads it: the member names are the JSON's.
        internal sealed class Result {
            public string agent;
            public bool registered;
            public string error;
        }

        // The MCP server entry an agent needs: this executable, started as the bridge.
        public static string Configuration {
            get { return MCPWire.JSON().Serialize(Server()); }
        }

        public static string StatusLine() {
            Dictionary<string, object> status = new Dictionary<string, object>();
            foreach (string agent in new string[] { "claude", "codex" }) {
                bool registered;
                try { registered = Registered(agent); } catch (Exception) { registered = false; }
                status[agent] = new Dictionary<string, object> {
                    { "installed", File.Exists(Settings(agent)) || Directory.Exists(Folder(agent)) },
                    { "registered", registered }
                };
            }
            return "agent-status " + MCPWire.Base64(MCPWire.JSON().Serialize(status));
        }

        public static Result Run(string agent, bool remove) {
            Result result = new Result { agent = agent };
            try {
                if (agent == "claude") WriteClaude(remove);
                else if (agent == "codex") WriteCodex(remove);
                else throw new ArgumentException("DrataFen Tools don't know the coding agent " + agent);
                result.registered = Registered(agent);
            } catch (Exception failure) {
                result.error = failure.Message;
                try { result.registered = Registered(agent); } catch (Exception) { }
            }
            return result;
        }

        private static Dictionary<string, object> Server() {
            return new Dictionary<string, object> {
                { "command", Application.ExecutablePath },
                { "args", new string[] { "--mcp" } }
            };
        }

        private static string Profile {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
        }

        private static string Folder(string agent) {
            return Path.Combine(Profile, agent == "claude" ? ".claude" : ".codex");
        }

        private static string Settings(string agent) {
            return agent == "claude" ? Path.Combine(Profile, ".claude.json") : Path.Combine(Folder(agent), "config.toml");
        }

        private static bool Registered(string agent) {
            string file = Settings(agent);
            if (!File.Exists(file)) return false;
            if (agent == "codex") return new List<string>(File.ReadAllLines(file)).Exists(line => line.Trim() == CodexTable);
            Dictionary<string, object> servers;
            return Claude(file).TryGetValue("mcpServers", out object value)
                && (servers = value as Dictionary<string, object>) != null && servers.ContainsKey(Entry);
        }

        private static Dictionary<string, object> Claude(string file) {
            if (!File.Exists(file)) return new Dictionary<string, object>();
            Dictionary<string, object> settings = MCPWire.JSON().DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object>;
            if (settings == null) throw new InvalidDataException(file + " doesn't hold a JSON object");
            return settings;
        }

        private static void WriteClaude(bool remove) {
            string file = Settings("claude");
            Dictionary<string, object> settings = Claude(file);
            Dictionary<string, object> servers = settings.TryGetValue("mcpServers", out object value)
                ? value as Dictionary<string, object> : null;
            if (servers == null) servers = new Dictionary<string, object>();
            if (remove) servers.Remove(Entry);
            else servers[Entry] = Server();
            settings["mcpServers"] = servers;
            File.WriteAllText(file, MCPWire.JSON().Serialize(settings));
        }

        private static void WriteCodex(bool remove) {
            string file = Settings("codex");
            List<string> kept = new List<string>();
            bool ours = false;
            if (File.Exists(file)) {
                foreach (string line in File.ReadAllLines(file)) {
                    // Our table runs from its header to the next one.
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("[")) ours = trimmed == CodexTable;
                    if (!ours) kept.Add(line);
                }
            }
            while (kept.Count > 0 && kept[kept.Count - 1].Trim().Length == 0) kept.RemoveAt(kept.Count - 1);
            if (!remove) {
                if (kept.Count > 0) kept.Add("");
                kept.Add(CodexTable);
                kept.Add("command = " + Toml(Application.ExecutablePath));
                kept.Add("args = [" + Toml("--mcp") + "]");
            }
            Directory.CreateDirectory(Folder("codex"));
            File.WriteAllLines(file, kept.ToArray());
        }

        private static string Toml(string text) {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
