using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DrataFen {
    public class ScreenTests {
        private readonly Guest guest = Guest.Shared;

        /// <summary>
        /// The answer carries the screen's size, here 1280 by 1024, then the PNG in base64, whose
        /// own size is returned.
        /// </summary>
        private Size Shot(string maxWidth) {
            guest.Port.Send("screenshot " + maxWidth);
            string[] parts = guest.Port.Expect(line => line.StartsWith("screenshot ")).Split(' ');
            Assert.Equal(new[] { "1280", "1024" }, new[] { parts[1], parts[2] });
            using (Image png = Image.FromStream(new MemoryStream(Convert.FromBase64String(parts[3]))))
                return png.Size;
        }

        [Fact]
        public void ScreenshotsAreScaledDownOnlyWhenAsked() {
            // 640 is half the width, so the height halves too, to 512.
            Assert.Equal(new Size(640, 512), Shot("640"));
            // A width beyond the screen's, like one that isn't a number, leaves the shot at full
            // size.
            Assert.Equal(new Size(1280, 1024), Shot("4000"));
            Assert.Equal(new Size(1280, 1024), Shot("wide"));
        }

        [Fact]
        public void ThePointerMovesAndInputIsSent() {
            guest.Port.Send("pointer 321 123");
            guest.Port.Send("input " + Guest.B64("{\"action\":\"click\",\"x\":10,\"y\":20}"));
            // A good pointer line gets no answer, so the first reply is the input's.
            Assert.Equal("input ok", guest.Port.Expect(line => line.StartsWith("input ") || line.StartsWith("pointer ")));
            Assert.Equal(new Point(321, 123), Cursor.Position);
            // An absolute move counts 0 to 65535 across the 1280x1024 screen.
            guest.Recorded("SendInput mouse 0xc001 512 1281 0\nSendInput mouse 0x2 0 0 0\nSendInput mouse 0x4 0 0 0\n");
            guest.Port.Send("input " + Guest.B64("{\"action\":\"key\",\"key\":\"ControlKey+C\"}"));
            Assert.Equal("input ok", guest.Port.Expect(line => line.StartsWith("input ")));
            // Keys go down in the order named and come up in reverse.
            guest.Recorded("SendInput key 0x0 17 0\nSendInput key 0x0 67 0\nSendInput key 0x2 67 0\nSendInput key 0x2 17 0\n");
        }

        [Fact]
        public void BadInputAndPointerAreAnsweredFailed() {
            guest.Port.Send("input " + Guest.B64("{\"action\":\"key\",\"key\":\"ControlKey+Banana\"}"));
            // Substring(13) skips "input failed " to the reason in base64.
            Assert.Equal("no key is named Banana", Guest.Text(guest.Port.Expect(line => line.StartsWith("input ")).Substring(13)));
            guest.Port.Send("input " + Guest.B64("{\"action\":\"click\"}"));
            Assert.StartsWith("input failed ", guest.Port.Expect(line => line.StartsWith("input ")));
            guest.Port.Send("pointer 12");
            Assert.StartsWith("pointer failed ", guest.Port.Expect(line => line.StartsWith("pointer ")));
        }

        [Fact]
        public void CursorIsAnswered() {
            guest.Port.Send("cursor");
            Assert.Equal("cursor shown free", guest.Port.Expect(line => line.StartsWith("cursor ")));
        }
    }
}
