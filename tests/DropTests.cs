/*
 * Checks that dropped items land on the guest's desktop and that dropping the same names again
 * gives numbered names. Drop sends one drop transfer holding note.txt with 4 bytes and an album
 * folder with a.txt inside, and asserts ok for every line.
 */
using System.IO;
using Xunit;

namespace DrataFen {
    public class DropTests {
        private readonly Guest guest = Guest.Shared;

        private void Drop(string id) {
            foreach (string line in new[] { "put-begin " + id + " drop - 10", "put-file " + Guest.B64("note.txt") + " 4",
                "put-data " + Guest.B64("note"), "put-dir " + Guest.B64("album"), "put-file " + Guest.B64("album/a.txt") + " 1",
                "put-data " + Guest.B64("a"), "put-end" }) {
                guest.Port.Send(line);
                Assert.Equal("ok", guest.Port.Expect(l => l == "ok" || l.StartsWith("no ")));
            }
        }

        [Fact]
        public void DroppedItemsLandOnTheDesktopUnderFreeNames() {
            string desktop = Path.Combine(guest.Home, "Desktop");
            Drop("p1");
            Assert.Equal("note", File.ReadAllText(Path.Combine(desktop, "note.txt")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(desktop, "album", "a.txt")));
            // After the first drop, Explorer is started with /select on the dropped file.
            guest.Recorded("explorer.exe /select," + Path.Combine(desktop, "note.txt"));
            Drop("p2");
            // The number is placed before the extension for a file and after the name for a
            // folder.
            Assert.Equal("note", File.ReadAllText(Path.Combine(desktop, "note (2).txt")));
            Assert.True(File.Exists(Path.Combine(desktop, "album (2)", "a.txt")));
        }
    }
}
