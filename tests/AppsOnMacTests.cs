using System;
using System.IO;
using System.Threading;
using Xunit;

namespace DrataFen {
    public class AppsOnMacTests {
        private readonly Guest guest = Guest.Shared;

        private static void Until(Func<bool> done, string what) {
            for (DateTime until = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(100))
                if (DateTime.UtcNow > until) throw new Xunit.Sdk.XunitException("never: " + what);
        }

        // Without the two ports the serial driver is restarted once the connection has closed, and
        // the next connection says how that went; then the ports come and Windows' windows follow.
        [Fact]
        public void PortsAreRestartedThenOpenAndCarryWindowsAndCommands() {
            guest.Port.Send("apps-on-mac-ports");
            guest.Port.Expect(line => line == "apps-on-mac-ports restarting");
            string failed = guest.Port.Expect(line => line.StartsWith("apps-on-mac-ports failed "));
            Assert.Equal("the serial driver restarted without the new ports", Guest.Text(failed.Substring(25)));
            guest.Recorded(@"pnputil.exe /restart-device PCI\ven_1af4&dev_1043");

            Pty events = new Pty(Path.Combine(guest.Devices, "com.melsavel.dratafen.apps-on-mac.events"));
            Pty commands = new Pty(Path.Combine(guest.Devices, "com.melsavel.dratafen.apps-on-mac.commands"));
            // The stand-in has no windows; the first batch still says the focus.
            Assert.Equal("focus 0", events.Expect(line => line.StartsWith("focus ")));
            guest.Port.Send("apps-on-mac-ports");
            guest.Port.Expect(line => line == "apps-on-mac-ports open");

            string undo = Path.Combine(guest.Home, ".local/share/DrataFen Tools/apps-on-mac-undo.txt");
            commands.Send("enter");
            Until(() => File.Exists(undo) && File.ReadAllText(undo).Trim() == "taskbar", "entered");
            commands.Send("leave");
            Until(() => !File.Exists(undo), "left");
            commands.Send("move 12 nowhere");
            guest.Logged("apps on Mac: an unknown command: move 12 nowhere");
            Assert.False(AppsOnMac.SessionLocked());
        }

        [Fact]
        public void StartUndoesWhatARunLeft() {
            Until(() => !File.Exists(guest.LeftOverUndo), "undone");
        }
    }
}
