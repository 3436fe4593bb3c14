/*
 * Runs commands through exec requests: an id and an encoded JSON body that holds command and,
 * optionally, directory. Output arrives as exec-output lines. The end arrives as exec-result with
 * the exit code, "failed" and a reason, or "cancelled".
 */
using System;
using System.Diagnostics;
using Xunit;

namespace DrataFen {
    public class ExecutionsTests {
        private readonly Guest guest = Guest.Shared;

        private void Exec(string id, string json) {
            guest.Port.Send("exec " + id + " " + Guest.B64(json));
        }

        [Fact]
        public void OutputStreamsThenTheExitCode() {
            Exec("e1", "{\"command\":\"echo streamed here\"}");
            // "exec-output e1 " is 15 characters long, so the rest is the encoded output, newline
            // included.
            Assert.Equal("streamed here\n", Guest.Text(guest.Poll("exec-output e1 ").Substring(15)));
            Assert.Equal("exec-result e1 0", guest.Poll("exec-result e1 "));
            Exec("e2", "{\"command\":\"exit 7\",\"directory\":\"" + guest.Root + "\"}");
            Assert.Equal("exec-result e2 7", guest.Poll("exec-result e2 "));
        }

        [Fact]
        public void BadRequestsFailAtOnce() {
            Exec("e3", "{not json");
            Assert.StartsWith("exec-result e3 failed ", guest.Poll("exec-result e3 "));
            Exec("e4", "{\"directory\":\"C:\\\\\"}");
            // "exec-result e4 failed " is 22 characters long. A body without a command fails at
            // once with this reason.
            Assert.Equal("the request has no command", Guest.Text(guest.Poll("exec-result e4 ").Substring(22)));
        }

        [Fact]
        public void CancelEndsTheCommandAndWhatItStarted() {
            Exec("e5", "{\"command\":\"sleep 4321\"}");
            // pgrep -f matches against full command lines and exits with 0 when some process
            // matches "sleep 4321".
            Func<bool> sleeping = () => {
                using (Process pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f \"sleep 4321\"") { UseShellExecute = false, RedirectStandardOutput = true })) {
                    pgrep.WaitForExit();
                    return pgrep.ExitCode == 0;
                }
            };
            // Waits up to 100 checks of 100 ms each for the command to start.
            for (int i = 0; i < 100 && !sleeping(); i++) System.Threading.Thread.Sleep(100);
            Assert.True(sleeping());
            guest.Port.Send("exec-cancel e5");
            Assert.Equal("exec-result e5 cancelled", guest.Poll("exec-result e5 "));
            // Once "cancelled" comes back, no process matches any more, so the sleep that the
            // command started was ended too.
            Assert.False(sleeping());
            guest.Port.Send("exec-cancel nobody");
            // Cancelling an id that isn't running gives no result line, so idle comes first.
            Assert.Equal("idle", guest.Poll(line => line == "idle" || line.StartsWith("exec-result")));
        }
    }
}
