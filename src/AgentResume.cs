using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DrataFen {
    /// <summary>
    /// Resumes a coding agent's session, started on the Mac in a shared folder, in a console
    /// window in Windows, in the same folder on the shared folders' drive.
    /// </summary>
    internal static class AgentResume {
        // The root of the shared folders' drive, or null when there is none.
        public static string SharedDrive() {
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                try {
                    if (drive.IsReady && drive.DriveFormat.Equals("virtiofs", StringComparison.OrdinalIgnoreCase))
                        return drive.RootDirectory.FullName;
                } catch (Exception) {
                    // A drive that went away while we asked.
                }
            }
            return null;
        }

        // '<base64 JSON>' with agent, session and path.
        public static void Start(string payload) {
            try {
                Dictionary<string, object> request = MCPWire.Decode(payload);
                string agent = MCPWire.Member(request, "agent"), session = MCPWire.Member(request, "session"), path = MCPWire.Member(request, "path") ?? "";
                // The session goes on a command line, so only a plain token is taken.
                if (session == null || !Regex.IsMatch(session, "^[A-Za-z0-9_.-]+$"))
                    throw new FormatException("the session id isn't a plain token");
                string command = agent == "claude" ? "claude --resume " + session
                    : agent == "codex" ? "codex resume " + session : null;
                if (command == null) throw new FormatException("DrataFen Tools don't know the coding agent " + agent);
                string drive = SharedDrive();
                if (drive == null) throw new DirectoryNotFoundException("there is no shared folders' drive");
                string folder = Path.Combine(drive, path.Replace('/', '\\'));
                if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder + " isn't there");
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/k " + command) {
                    WorkingDirectory = folder,
                    UseShellExecute = false
                });
                Log.Write("agent resume: " + agent + " resumes " + session + " in " + folder);
            } catch (Exception failure) {
                Log.Write("agent resume: " + failure.Message);
            }
        }
    }
}
