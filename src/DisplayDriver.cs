using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace DrataFen {
    /// <summary>
    /// The virtio GPU's two drivers, 3D (Triton) and 2D: switching between them, waiting for the
    /// new one's display, and restarting the device when the desktop doesn't come back.
    /// </summary>
    internal static class DisplayDriver {
        /// <summary>
        /// Seconds a display may take to show, once from the switch and once more after a restart
        /// of the desktop.
        /// </summary>
        private const int Settle = 5;

        // Windows' GPU timeout in seconds, TdrDelay, or null when it isn't set.
        public static string GpuTimeout() {
            try {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers")) {
                    object value = key != null ? key.GetValue("TdrDelay") : null;
                    return value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;
                }
            } catch (Exception) {
                return null;
            }
        }

        // Installs the wanted driver's package on the virtio GPU; null, or why not.
        public static string Switch(bool threeD) {
            string folder = Path.Combine(ToolsService.Folder, "drivers", threeD ? "gpu-3d" : "gpu-2d");
            string[] packages = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.inf") : new string[0];
            if (packages.Length == 0) return "no driver package in " + folder;
            string output;
            int exit = HostDrivers.Pnputil("/add-driver \"" + packages[0] + "\" /install", out output);
            return exit == 0 || exit == 3010 ? null : HostDrivers.Failure(exit, output);
        }

        // DrataFen's 'gpu 3d' or 'gpu 2d', done on the thread pool: a display takes seconds to
        // settle, and the port's lines go on meanwhile.
        public static void Request(bool threeD) {
            ThreadPool.QueueUserWorkItem(delegate {
                string name = threeD ? "3D" : "2D";
                try {
                    string failure = Switch(threeD);
                    Log.Write(failure != null ? "gpu: the " + name + " driver wasn't installed: " + failure
                        : "gpu: the " + name + " driver is installed" + SettleInSession(threeD, DateTime.UtcNow, RestartDesktop));
                } catch (Exception failure) {
                    Log.Write("gpu: the " + name + " driver: " + failure.Message);
                }
            });
        }

        // Restarts the virtio GPU device, so that the desktop is drawn afresh.
        public static void RestartDesktop() {
            string device = AppsOnMacPorts.PciInstance("VEN_1AF4&DEV_1050");
            if (device == null) {
                Log.Write("desktop: Windows' virtio GPU device wasn't found");
                return;
            }
            string output;
            int exit = HostDrivers.Pnputil("/restart-device \"" + device + "\"", out output);
            Log.Write("desktop: " + (exit == 0 ? "the virtio GPU restarted" : "the virtio GPU didn't restart: " + HostDrivers.Failure(exit, output)));
        }

        // Waits for the driver's display, restarting the desktop once when it doesn't show, then
        // puts back the last size and scale; what happened, starting "; ".
        public static string SettleInSession(bool threeD, DateTime since, Action restart) {
            string name = threeD ? "3D" : "2D";
            bool shows = WaitFor(threeD, since.AddSeconds(Settle));
            bool restarted = false;
            if (!shows) {
                restart();
                restarted = true;
                shows = WaitFor(threeD, DateTime.UtcNow.AddSeconds(Settle));
            }
            string shown = shows ? "; the " + name + " display shows after "
                + Math.Round((DateTime.UtcNow - since).TotalSeconds) + " s" + (restarted ? ", with the desktop restarted" : "")
                : "; the " + name + " display didn't show" + (restarted ? ", even with the desktop restarted" : "");
            return shown + "; " + Displays.ApplyLast();
        }

        private static bool WaitFor(bool threeD, DateTime until) {
            while (!Displays.ShowsGpuDisplay(threeD)) {
                if (DateTime.UtcNow >= until) return false;
                Thread.Sleep(250);
            }
            return true;
        }
    }
}
