/*
 * Tests the apps-on-Mac ports, the window events and commands they carry, and the undo file. Until
 * calls a condition every 100 ms and throws an XunitException naming what never happened once 20 s
 * have passed. The main test runs one ordered sequence: the first port request fails while the
 * serial driver restarts, and the second finds the ports open. A real form is then moved,
 * minimized, brought back and closed through the commands port, and the events port reports each
 * change.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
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
            // "apps-on-mac-ports failed " is 25 characters long, so Substring(25) is the encoded
            // reason.
            Assert.Equal("the serial driver restarted without the new ports", Guest.Text(failed.Substring(25)));
            guest.Recorded(@"pnputil.exe /restart-device PCI\ven_1af4&dev_1043");

            // The two Pty device files under guest.Devices are opened only once the restart has
            // been seen.
            Pty events = new Pty(Path.Combine(guest.Devices, "com.melsavel.dratafen.apps-on-mac.events"));
            Pty commands = new Pty(Path.Combine(guest.Devices, "com.melsavel.dratafen.apps-on-mac.commands"));
            // No window has the focus yet; the first batch says so.
            Assert.Equal("focus 0", events.Expect(line => line.StartsWith("focus ")));
            guest.Port.Send("apps-on-mac-ports");
            guest.Port.Expect(line => line == "apps-on-mac-ports open");

            Form notes = guest.OnUI(() => {
                Form form = new Form { Text = "Notes ✓", StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(50, 60, 200, 200) };
                form.Show();
                return form;
            });
            // A window line reads "window <handle> <x> <y> … <encoded title>", so fields 2 and 3
            // are the form's position, 50 60.
            string[] shown = events.Expect(line => line.StartsWith("window ") && line.EndsWith(" " + Guest.B64("Notes ✓"))).Split(' ');
            string handle = shown[1];
            Assert.Equal("50 60", shown[2] + " " + shown[3]);
            commands.Send("activate " + handle);
            events.Expect(line => line == "focus " + handle);
            commands.Send("move " + handle + " 300 310 320 330");
            events.Expect(line => line == "window " + handle + " 300 310 320 330 " + Guest.B64("Notes ✓"));
            // Minimizing is reported as window-closed, and a later activate brings a window line
            // for the same handle back.
            commands.Send("minimize " + handle);
            events.Expect(line => line == "window-closed " + handle);
            commands.Send("activate " + handle);
            events.Expect(line => line.StartsWith("window " + handle + " "));
            commands.Send("close " + handle);
            events.Expect(line => line == "window-closed " + handle);
            // Closing through the commands port disposes the form itself.
            Until(() => notes.IsDisposed, "closed");

            string undo = Path.Combine(guest.Home, ".local/share/DrataFen Tools/apps-on-mac-undo.txt");
            commands.Send("enter");
            // "enter" writes the undo file holding "taskbar", and "leave" removes the file again.
            Until(() => File.Exists(undo) && File.ReadAllText(undo).Trim() == "taskbar", "entered");
            commands.Send("leave");
            Until(() => !File.Exists(undo), "left");
            // A command the guest does not know is only logged, with its text, and the session is
            // not reported locked.
            commands.Send("move 12 nowhere");
            guest.Logged("apps on Mac: an unknown command: move 12 nowhere");
            Assert.False(AppsOnMac.SessionLocked());
        }

        [Fact]
        public void StartUndoesWhatARunLeft() {
            // The file at guest.LeftOverUndo disappearing within 20 s shows that start undid what
            // an earlier run left.
            Until(() => !File.Exists(guest.LeftOverUndo), "undone");
        }
    }
}
