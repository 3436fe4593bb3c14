using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace DrataFen {
    /// <summary>
    /// The third-party driver packages in Windows' driver store, as pnputil lists, adds and deletes
    /// them: the host's drivers that DrataFen sends, and the old ones it prunes.
    /// </summary>
    internal static class HostDrivers {
        public static bool CanInstall {
            get { return GuestExecutions.HasAdministratorToken; }
        }

        // Every .inf among the received items, searched through their folders; 'ok' or 'no <why>'.
        public static string Install(string[] items) {
            List<string> packages = new List<string>();
            foreach (string item in items) {
                if (Directory.Exists(item)) packages.AddRange(Directory.GetFiles(item, "*.inf", SearchOption.AllDirectories));
                else if (item.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) packages.Add(item);
            }
            if (packages.Count == 0) return "no the transfer held no driver";
            foreach (string package in packages) {
                string output;
                int exit = Pnputil("/add-driver \"" + package + "\" /install", out output);
                // 3010 means installed, with a restart to come.
                if (exit != 0 && exit != 3010) return "no " + Path.GetFileName(package) + ": " + Failure(exit, output);
            }
            Log.Write("drivers: " + packages.Count + " package(s) from the Mac installed");
            return "ok";
        }

        // 'host-drivers <base64 JSON>': the packages pnputil /enum-drivers lists.
        public static string List() {
            List<Dictionary<string, object>> packages = new List<Dictionary<string, object>>();
            string output;
            Pnputil("/enum-drivers", out output);
            Dictionary<string, object> package = null;
            // Each package is a block of 'Name: value' lines, begun by its published name.
            foreach (string line in output.Split('\n')) {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (name == "Published Name") packages.Add(package = new Dictionary<string, object> { { "published", value } });
                else if (package == null) continue;
                else if (name == "Original Name") package["original"] = value;
                else if (name == "Provider Name") package["provider"] = value;
                else if (name == "Class Name") package["class"] = value;
                else if (name == "Driver Version") package["version"] = value;
            }
            return "host-drivers " + MCPWire.Base64(MCPWire.JSON().Serialize(packages));
        }

        // Deletes each named package, oemNN.inf, split by spaces; for each 'ok' or why not.
        public static string Prune(string names) {
            Dictionary<string, object> results = new Dictionary<string, object>();
            foreach (string name in names.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                if (!Regex.IsMatch(name, @"^oem\d+\.inf$", RegexOptions.IgnoreCase)) {
                    results[name] = "not a third-party driver package's name";
                    continue;
                }
                string output;
                int exit = Pnputil("/delete-driver " + name, out output);
                results[name] = exit == 0 ? "ok" : Failure(exit, output);
            }
            return "host-drivers-prune-result " + MCPWire.Base64(MCPWire.JSON().Serialize(results));
        }

        // Runs pnputil and gives its exit code, with what it wrote.
        internal static int Pnputil(string arguments, out string output) {
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), arguments) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        internal static string Failure(int exit, string output) {
            return "pnputil ended with " + exit + ": " + output.Trim().Replace("\r", " ").Replace("\n", " ");
        }
    }
}
