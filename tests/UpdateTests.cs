/*
 * Sends an update over the port as DrataFen would, and checks that its files land in a new folder
 * under Temp, that a path leaving it is refused, that install.cmd runs with its output and exit
 * code in install.log, and that --watch then exits by itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DrataFen {
    public class UpdateTests {
        private readonly Guest guest = Guest.Shared;

        /// <summary>
        /// One update-file line, with path and content both in base64.
        /// </summary>
        private string File(string path, string text) {
            return "update-file " + Guest.B64(path) + " " + Guest.B64(text);
        }

        [Fact]
        public void TheUpdatesFilesLandAndItsInstallerRunsIntoItsLog() {
            // install.cmd comes in two pieces, and the log shows both steps ran as one script.
            foreach (string line in new[] { "update-begin", File("install.cmd", "echo step one\n"), File("install.cmd", "echo step two\nexit 3\n"),
                File("tools/version.txt", "2.0"), File("../escaped.txt", "out"), "update-end" })
                guest.Port.Send(line);
            guest.Logged("update: a bad path");
            guest.Logged("updating DrataFen Tools");
            string folder = Directory.GetDirectories(guest.Temp, "DrataFen Tools update *")[0];
            Assert.Equal("2.0", System.IO.File.ReadAllText(Path.Combine(folder, "tools", "version.txt")));
            Assert.False(System.IO.File.Exists(Path.Combine(guest.Temp, "escaped.txt")));
            string log = Path.Combine(folder, "install.log");
            // Waits up to 10 seconds for the installer's ending line.
            for (int i = 0; i < 100 && !(System.IO.File.Exists(log) && System.IO.File.ReadAllText(log).Contains("ended")); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal("step one\nstep two\nThe installer ended with exit code 3\n", System.IO.File.ReadAllText(log));
            // The progress window closes by itself, as the installer has ended.
            Process watch = guest.Start(Path.Combine(guest.Tools, "DrataFenTools.exe"), "--watch \"" + folder + "\"");
            Assert.True(watch.WaitForExit(20000));
        }
    }
}
