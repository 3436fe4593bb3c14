/*
 * Runs the tools' service under mono-service and checks the shared-folders state it writes to
 * shared-folders.txt in the tools folder, which the tray reports to DrataFen. Other tests make a
 * ToolsService in this process, to check how it relays lines between DrataFen and the tray while
 * holding back update and GPU lines, and how a saved state becomes a note.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Win32;
using Xunit;

namespace DrataFen {
    public class ServiceTests {
        private readonly Guest guest = Guest.Shared;
        private readonly string state = Path.Combine(Guest.Shared.Tools, "shared-folders.txt");

        /// <summary>
        /// -l names mono-service's lock file, one under Root for each test that starts the service.
        /// </summary>
        private Process StartService(string lockFile) {
            return guest.Start("/usr/lib/mono/4.5/mono-service.exe",
                "-l:\"" + Path.Combine(guest.Root, lockFile) + "\" \"" + Path.Combine(guest.Tools, "DrataFenTools.exe") + "\" --service");
        }

        // The first shared folders' state that the service writes.
        private string FirstState() {
            // Waits up to 30 seconds, 300 tries 100 ms apart, then reads the file, which throws if
            // it still isn't there.
            for (int i = 0; i < 300 && !File.Exists(state); i++) System.Threading.Thread.Sleep(100);
            return File.ReadAllText(state);
        }

        [Fact]
        public void TheServiceSaysTheSharedFoldersStateThatTheTrayReports() {
            Process service = StartService("service.lock");
            try {
                // Without WinFsp the state begins "waiting none".
                Assert.StartsWith("waiting none ", FirstState());
                guest.Port.Send("hello");
                // On hello the tray sends the state file's text as it stands.
                Assert.Equal("shared-folders " + File.ReadAllText(state), guest.Port.Expect(line => line.StartsWith("shared-folders ")));
            } finally {
                service.Kill();
            }
        }

        [Fact]
        public void WithWinFspThereTheServiceStartsTheSharedFoldersDrive() {
            // WinFsp as its installer leaves it: its folder in the registry, and its DLL's file version.
            string winFsp = Path.Combine(guest.Root, "WinFsp");
            // An empty assembly saved as winfsp-x64.dll, whose version resource carries the file
            // version WinFsp's DLL would have.
            AssemblyBuilder dll = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("winfsp-x64"),
                AssemblyBuilderAccess.Save, Directory.CreateDirectory(Path.Combine(winFsp, "bin")).FullName);
            dll.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "2.2.26286" }));
            dll.DefineDynamicModule("winfsp-x64.dll");
            dll.DefineVersionInfoResource();
            dll.Save("winfsp-x64.dll");
            RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using (RegistryKey key = machine.CreateSubKey(@"SOFTWARE\WinFsp"))
                key.SetValue("InstallDir", winFsp);
            // The drive's service, registered and not running.
            Process.Start(new ProcessStartInfo("sc.exe", "create VirtioFsSvc start= auto") { UseShellExecute = false }).WaitForExit();
            // Deleting the earlier state makes FirstState wait for the one this service writes.
            File.Delete(state);
            Process service = StartService("drive.lock");
            try {
                // The DLL's file version comes back in the state.
                Assert.Equal("ready 2.2.26286", FirstState());
                guest.Recorded("sc.exe start VirtioFsSvc");
            } finally {
                // WinFsp's key and the state are removed, so later tests see no WinFsp.
                service.Kill();
                machine.DeleteSubKeyTree(@"SOFTWARE\WinFsp");
                File.Delete(state);
            }
        }

        [Fact]
        public void TheNoteForAMissingWinFspAsksForTheInternetOnce() {
            // A state left while offline, which Note turns into the advice to connect once.
            File.WriteAllText(Path.Combine(ToolsService.Folder, "shared-folders.txt"), "waiting none " + Guest.B64("offline"));
            Assert.StartsWith("Shared folders need an internet connection once", SharedFoldersDrive.Note());
        }

        [Fact]
        public void TheRelayKeepsUpdatesAndTheGpuAndPassesTheRest() {
            ToolsService service = new ToolsService();
            // Ordinary lines pass unchanged both ways.
            Assert.Equal("poll", service.FromDrataFen("poll"));
            Assert.Equal("hello 1.0", service.FromTray("hello 1.0"));
            // Update lines are held back, null meaning nothing goes on, until update-end hands the
            // files over as "service update" and their folder in base64.
            Assert.Null(service.FromDrataFen("update-begin"));
            Assert.Null(service.FromDrataFen("update-file " + Guest.B64("install.cmd") + " " + Guest.B64("echo relayed\n")));
            string update = service.FromDrataFen("update-end");
            Assert.StartsWith("service update ", update);
            // Substring(15) skips "service update " to the folder.
            Assert.True(File.Exists(Path.Combine(Guest.Text(update.Substring(15)), "install.cmd")));
            // A second update-end, with nothing begun, passes nothing on.
            Assert.Null(service.FromDrataFen("update-end"));
            Directory.CreateDirectory(Path.Combine(ToolsService.Folder, "drivers", "gpu-2d"));
            // The switch needs the 2D driver's inf file in the drivers folder.
            File.WriteAllText(Path.Combine(ToolsService.Folder, "drivers", "gpu-2d", "viogpudo.inf"), "[Version]\n");
            string[] switched = service.FromDrataFen("gpu 2d").Split(' ');
            Assert.Equal(new[] { "service", "gpu-switched", "2d" }, new[] { switched[0], switched[1], switched[2] });
            // The last field is a UTC time in ticks, checked to fall within the past minute.
            Assert.InRange(new DateTime(long.Parse(switched[3]), DateTimeKind.Utc), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Null(service.FromTray("service gpu-settled " + Guest.B64("; the 2D display shows after 1 s")));
            Assert.Null(service.FromTray("service restart-desktop"));
            // By the end the GPU device has been restarted with pnputil.
            guest.Recorded(@"pnputil.exe /restart-device PCI\ven_1af4&dev_1050");
        }
    }
}
