using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DrataFen {
    // The first commit's own jobs, reached through the port as DrataFen reaches them.
    public class JobsTests {
        private readonly Guest guest = Guest.Shared;

        /// <summary>
        /// Lines other than ok, a "no " refusal or a "get-" answer are read and dropped, and Expect
        /// fails after 20 seconds listing them.
        /// </summary>
        private string Answer(string line) {
            guest.Port.Send(line);
            return guest.Port.Expect(answer => answer == "ok" || answer.StartsWith("no ") || answer.StartsWith("get-"));
        }

        /// <summary>
        /// Counting from the lines already seen, this polls until the tray says idle and returns
        /// everything read meanwhile, so a test can check that some answer never came.
        /// </summary>
        private static string Idle(Guest guest) {
            int from = guest.Port.Seen.Count;
            guest.Poll(line => line == "idle");
            lock (guest.Port.Seen) return string.Join("\n", guest.Port.Seen.Skip(from));
        }

        [Fact]
        public void TextGoesBothWaysWithoutComingBack() {
            // Drains what earlier tests left, so the check below sees only what the Mac's text
            // causes.
            Idle(guest);
            guest.Port.Send("text " + Guest.B64("from the Mac ✓"));
            // Text set from the Mac must not be offered back to it as a new copy.
            Assert.DoesNotContain("text ", Idle(guest));
            // Read on the message-loop thread, as another Windows program would read it.
            Assert.Equal("from the Mac ✓", guest.OnUI(() => System.Windows.Forms.Clipboard.GetText()));
            guest.OnUI(() => { System.Windows.Forms.Clipboard.SetText("copied in Windows"); return 0; });
            // The poll answer is "text " and the base64 text, so Substring(5) leaves just the
            // base64.
            Assert.Equal("copied in Windows", Guest.Text(guest.Poll("text ").Substring(5)));
        }

        // Mono's clipboard carries no image from one process to another, so the image is seen here
        // only as what the tray offers, and a copy made in another program never reaches it.
        [Fact]
        public void ImageFromTheMacLandsOnTheClipboardWithoutComingBack() {
            guest.Port.Send("image " + Convert.ToBase64String(Png(Color.Red)));
            Assert.DoesNotContain("image ", Idle(guest));
            // TARGETS lists the formats the clipboard's owner offers; BITMAP among them shows the
            // tray put an image there.
            Assert.Contains("BITMAP", Clipboard("TARGETS"));
        }

        // What the clipboard's owner gives other programs for an X selection target.
        private static string Clipboard(string target) {
            // ReadToEnd returns once xclip exits, with whatever the owner gave for that target.
            using (Process xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t " + target + " -o") {
                UseShellExecute = false, RedirectStandardOutput = true })) {
                return xclip.StandardOutput.ReadToEnd();
            }
        }

        private static byte[] Png(Color color) {
            using (Bitmap bitmap = new Bitmap(4, 3))
            using (MemoryStream stream = new MemoryStream()) {
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        [Fact]
        public void FilesFromTheMacLandOnTheClipboard() {
            // Put 7 announces 11 bytes in all: the 5 of hello and the 6 of world!.
            Assert.Equal("ok", Answer("put-begin 7 clipboard - 11"));
            Assert.Equal("ok", Answer("put-dir " + Guest.B64("docs")));
            // The 86400 is the file's time in seconds since 1970, read back below as 2 January
            // 1970; b.txt is sent with no time.
            Assert.Equal("ok", Answer("put-file " + Guest.B64("docs/a.txt") + " 5 86400"));
            Assert.Equal("ok", Answer("put-data " + Guest.B64("hello")));
            Assert.Equal("ok", Answer("put-file " + Guest.B64("b.txt") + " 6"));
            Assert.Equal("ok", Answer("put-data " + Guest.B64("world!")));
            Assert.Equal("ok", Answer("put-end"));
            // The put lands in its own folder under the temporary folder, whose name ends with the
            // put's number.
            string put = Directory.GetDirectories(Path.Combine(guest.Temp, "DrataFen Transfers"), "* 7")[0];
            string[] files = { Path.Combine(put, "docs"), Path.Combine(put, "b.txt") };
            // Mono offers the list to other programs only as its own serialized form.
            string offered = Clipboard("FileDrop");
            // Only the top-level items are offered, docs before b.txt as they were sent; a.txt
            // rides inside docs.
            Assert.True(offered.IndexOf(files[0]) < offered.IndexOf(files[1]) && offered.IndexOf(files[0]) >= 0, offered);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(files[0], "a.txt")));
            Assert.Equal(new DateTime(1970, 1, 2), File.GetLastWriteTimeUtc(Path.Combine(files[0], "a.txt")));
            Assert.Equal("world!", File.ReadAllText(files[1]));
            Assert.DoesNotContain("files ", Idle(guest));
        }

        [Fact]
        public void BadPutsAreRefused() {
            Assert.Equal("ok", Answer("put-begin 8 clipboard - 1"));
            // A path climbing out of the put's folder is refused.
            Assert.Equal("no a bad path", Answer("put-file " + Guest.B64("../escape.txt") + " 1"));
            // The failed put was ended, so a file now comes before any put-begin.
            Assert.Equal("no files without put-begin", Answer("put-file " + Guest.B64("a.txt") + " 1"));
            Assert.Equal("ok", Answer("put-begin 9 clipboard - 1"));
            Assert.Equal("no data before a file", Answer("put-data " + Guest.B64("x")));
            // Half of long.MaxValue bytes fits on no disk, so the put is refused at put-begin,
            // before any file.
            Assert.Equal("no there isn't enough space on Windows' disk", Answer("put-begin 10 clipboard - " + long.MaxValue / 2));
        }

        // Mono's clipboard carries no file list from another program to the tray, so the offer is
        // made here as the tray makes it on poll, and fetched as DrataFen fetches it.
        [Fact]
        public void OfferedFilesAreFetchedFoldersIncluded() {
            // A folder holding a 5-byte file, and a 7-byte file beside it: 12 bytes in all.
            string folder = Directory.CreateDirectory(Path.Combine(guest.Root, "copied", "photos")).FullName;
            File.WriteAllText(Path.Combine(folder, "one.txt"), "first");
            string single = Path.Combine(guest.Root, "copied", "two.txt");
            File.WriteAllText(single, "second!");
            Transfers transfers = new Transfers();
            long total;
            // Offer returns the count of top-level items, and total adds the bytes of every file
            // under them.
            Assert.Equal(2, transfers.Offer("41", new[] { folder, single }, out total));
            Assert.Equal(12, total);
            // The folder comes first, then each file as get-file with path and size followed by
            // its data, then get-end with the offer's number.
            Assert.Equal("get-dir " + Guest.B64("photos"), transfers.Get("get-begin 41"));
            Assert.StartsWith("get-file " + Guest.B64("photos/one.txt") + " 5 ", transfers.Get("get-next"));
            Assert.Equal("get-data " + Guest.B64("first"), transfers.Get("get-next"));
            Assert.StartsWith("get-file " + Guest.B64("two.txt") + " 7 ", transfers.Get("get-next"));
            Assert.Equal("get-data " + Guest.B64("second!"), transfers.Get("get-next"));
            Assert.Equal("get-end 41", transfers.Get("get-next"));
            // Asking on past get-end is answered as a broken copy.
            Assert.Equal("get-fail the copy was interrupted", transfers.Get("get-next"));
            // The offer is still held after get-end, so a new get-begin starts from its first item
            // again.
            Assert.Equal("get-dir " + Guest.B64("photos"), transfers.Get("get-begin 41"));
            Assert.Equal("get-end", transfers.Get("get-cancel"));
            Assert.Equal("get-none 42", transfers.Get("get-begin 42"));
        }

        [Fact]
        public void GetsOfAnUnknownOfferAreAnswered() {
            // Through the port, an unknown offer is answered get-none with its number, and a
            // cancel with nothing running still gets get-end.
            Assert.Equal("get-none 12345", Answer("get-begin 12345"));
            Assert.Equal("get-end", Answer("get-cancel"));
        }

        [Fact]
        public void ShutdownAndRestartStartShutdown() {
            guest.Port.Send("shutdown");
            guest.Logged("shutting down, as DrataFen asked");
            guest.Port.Send("restart");
            guest.Logged("restarting, as DrataFen asked");
            // /s shuts down, /r restarts, and /t 0 does either at once.
            guest.Recorded("shutdown.exe /s /t 0");
            guest.Recorded("shutdown.exe /r /t 0");
        }

        [Fact]
        public void DisplaysAreSizedScaledAndArranged() {
            // The first number comes back as the first of displays-layout, the second is the count
            // of displays, then each display's width, height, scale and position.
            guest.Port.Send("displays 1 1 1920 1080 150 0 0");
            Assert.EndsWith("displays: now 1920x1080, scale 150%", guest.Logged("displays: now"));
            guest.Port.Send("display 1600 900");
            Assert.EndsWith("display: now 1600x900", guest.Logged("display: "));
            guest.Port.Send("displays 2 2 1920 1080 100 0 0 1280 720 100 1920 0");
            Assert.EndsWith("shown now: ok; placed; 1: scale 100%, 2: scale 100% already", guest.Logged("displays: shown"));
            // After the number and count, each display's index, position and size: the second sits
            // at 1920,0, right of the first.
            Assert.Equal("displays-layout 2 2 0 0 0 1920 1080 1 1920 0 1280 720", guest.Poll("displays-layout 2"));
            guest.Port.Send("display 1600 900");
            Assert.EndsWith("display: shown; placed; 2: scale 100% already", guest.Logged("display: "));
            // One display again: the second is switched off.
            guest.Port.Send("displays 3 1 1600 900 0 0 0");
            Assert.Equal("displays-layout 3 1 0 0 0 1600 900", guest.Poll("displays-layout 3"));
        }

        [Fact]
        public void DragCheckStartsTheCompanionAndDragEndAnswersNothing() {
            guest.Port.Send("drag-check");
            // No drag is under way, so the answer is drag-none, and the companion's task is still
            // run.
            guest.Port.Expect(line => line == "drag-none");
            guest.Recorded("schtasks.exe /run /tn DrataFen Tools Drag");
            guest.Port.Send("drag-end");
            Assert.DoesNotContain("drag-", Idle(guest));
        }
    }
}
