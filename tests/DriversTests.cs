/*
 * Covers driver packages sent by transfer, which are installed, listed and pruned, along with
 * switching the GPU driver, repairing the display and reporting the GPU timeout. Put sends
 * put-begin, put-dir, put-file, put-data and put-end for one file. After each line it waits for ok
 * or a "no …" answer. It returns the first refusal, or else the answer to put-end. The tests also
 * check the pnputil command lines the guest recorded and its log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DrataFen {
    public class DriversTests {
        private readonly Guest guest = Guest.Shared;

        private string Put(string id, string folder, string file, string text) {
            foreach (string line in new[] { "put-begin " + id + " drivers - 100", "put-dir " + Guest.B64(folder),
                "put-file " + Guest.B64(folder + "/" + file) + " 1", "put-data " + Guest.B64(text), "put-end" }) {
                guest.Port.Send(line);
                string answer = guest.Port.Expect(l => l == "ok" || l.StartsWith("no "));
                if (answer != "ok" || line == "put-end") return answer;
            }
            return null;
        }

        [Fact]
        public void DriversFromTheHostAreInstalledListedAndPruned() {
            Assert.Equal("ok", Put("d1", "vioser", "vioser.inf", "[Version]\nClass=Ports\nProvider=\"Red Hat, Inc.\"\nDriverVer=08/30/2021,100.85.104.20800\n"));
            guest.Port.Send("host-drivers");
            // "host-drivers " is 13 characters long. The last package in the decoded list is the
            // one just installed.
            var listed = (object[])MCPWire.JSON().DeserializeObject(Guest.Text(guest.Port.Expect(l => l.StartsWith("host-drivers ")).Substring(13)));
            var package = (Dictionary<string, object>)listed[listed.Length - 1];
            Assert.Equal("vioser.inf", package["original"]);
            Assert.Equal("Red Hat, Inc.", package["provider"]);
            Assert.Equal("Ports", package["class"]);
            // The INF's DriverVer date and version come back joined by a space instead of a comma.
            Assert.Equal("08/30/2021 100.85.104.20800", package["version"]);
            string published = (string)package["published"];
            // Three names are pruned: the package just published, an oem name that pnputil refuses
            // with 2, and a name that isn't a package's name. Each gets its own entry in the
            // result map.
            guest.Port.Send("host-drivers-prune " + published + " oem404.inf notes.txt");
            // "host-drivers-prune-result " is 26 characters long.
            var pruned = (Dictionary<string, object>)MCPWire.JSON().DeserializeObject(Guest.Text(guest.Port.Expect(l => l.StartsWith("host-drivers-prune-result ")).Substring(26)));
            Assert.Equal("ok", pruned[published]);
            Assert.StartsWith("pnputil ended with 2", (string)pruned["oem404.inf"]);
            Assert.Equal("not a third-party driver package's name", pruned["notes.txt"]);
            // A transfer that holds no INF is refused at put-end with this answer.
            Assert.Equal("no the transfer held no driver", Put("d2", "notes", "readme.txt", "no driver here"));
        }

        [Fact]
        public void TheGpuDriverIsSwitchedAndTheDesktopRestartedWhenItsDisplayDoesNotShow() {
            // A display INF under the tools' drivers\gpu-3d folder is what "gpu 3d" installs, with
            // pnputil /add-driver … /install.
            string package = Directory.CreateDirectory(Path.Combine(guest.Tools, "drivers", "gpu-3d")).FullName;
            File.WriteAllText(Path.Combine(package, "triton.inf"), "[Version]\nClass=Display\nDriverDesc=\"Triton VirtIO GPU 3D\"\n");
            guest.Port.Send("gpu 3d");
            Assert.Matches("the 3D driver is installed; the 3D display shows after [0-9]+ s; ", guest.Logged("gpu: ", 30));
            guest.Recorded("pnputil.exe /add-driver " + Path.Combine(package, "triton.inf") + " /install");
            guest.Port.Send("gpu 2d");
            // Without a gpu-2d folder, the 2D switch fails and logs the folder it searched.
            Assert.StartsWith("log gpu: the 2D driver wasn't installed: no driver package in ", guest.Logged("gpu: "));
            // A package that names no display driver leaves the 3D one running.
            package = Directory.CreateDirectory(Path.Combine(guest.Tools, "drivers", "gpu-2d")).FullName;
            File.WriteAllText(Path.Combine(package, "viogpudo.inf"), "[Version]\nClass=Display\n");
            guest.Port.Send("gpu 2d");
            Assert.Contains("the 2D driver is installed; the 2D display didn't show, even with the desktop restarted; ",
                guest.Logged("gpu: ", 30));
            // When the 2D display does not show, the desktop restart is recorded as a pnputil
            // device restart.
            guest.Recorded(@"pnputil.exe /restart-device PCI\ven_1af4&dev_1050");
        }

        [Fact]
        public void RepairPutsTheLastSizeBackOnAShownDisplay() {
            guest.Port.Send("repair-display");
            Assert.StartsWith("repair-display-result the last size: ", guest.Poll("repair-display-result "));
        }

        [Fact]
        public void TheGpuTimeoutIsSaidWhenItIsSet() {
            // Lines seen from here on are the answers to this hello. Seen is read under its lock.
            int from = guest.Port.Seen.Count;
            guest.Port.Send("hello");
            guest.Poll("agent-status ");
            // With no TdrDelay set, no gpu-timeout line comes before agent-status.
            lock (guest.Port.Seen) Assert.DoesNotContain(guest.Port.Seen.GetRange(from, guest.Port.Seen.Count - from), line => line.StartsWith("gpu-timeout"));
            // Writes TdrDelay 8 into the machine's real GraphicsDrivers key.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers"))
                key.SetValue("TdrDelay", 8);
            guest.Port.Send("hello");
            // Expect stops at the first gpu-timeout or agent-status line, so "gpu-timeout 8" must
            // arrive before agent-status.
            Assert.Equal("gpu-timeout 8", guest.Port.Expect(line => line.StartsWith("gpu-timeout ") || line.StartsWith("agent-status")));
        }
    }
}
