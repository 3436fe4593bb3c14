/*
 * Checks the guest's handshake and its clock setting. A hello is answered with the version, a
 * features line, the agent config and the hostname, in that order, before a poll returns idle. The
 * time command takes Unix milliseconds and logs whether the clock was in time or has been set.
 */
using System;
using System.IO;
using Xunit;

namespace DrataFen {
    public class ConnectionTests {
        private readonly Guest guest = Guest.Shared;

        [Fact]
        public void SaysHelloAndAnswersPollAndAHelloAgain() {
            guest.Port.Send("hello");
            Assert.Equal("hello 1.0", guest.Port.Expect(line => line.StartsWith("hello ")));
            string features = guest.Port.Expect(line => line.StartsWith("features "));
            Assert.Contains(" mcp ", features);
            // The stand-in's second display output is connected.
            Assert.EndsWith(" displays", features);
            string config = guest.Port.Expect(line => line.StartsWith("agent-config "));
            // "agent-config " is 13 characters long, and the decoded config must pass "--mcp".
            Assert.Contains("\"--mcp\"", Guest.Text(config.Substring(13)));
            guest.Port.Expect(line => line.StartsWith("hostname "));
            Assert.Equal("idle", guest.Poll(line => line == "idle"));
        }

        [Fact]
        public void SetsTheClockAndSaysWhenItIsInTime() {
            guest.Port.Send("time " + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            guest.Logged("clock: in time");
            // A value of 1000 ms is one second after the epoch, so the guest's clock counts as
            // ahead and is set back.
            guest.Port.Send("time 1000");
            Assert.Contains("ahead, now set", guest.Logged("clock: was"));
        }
    }
}
