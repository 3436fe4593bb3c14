/*
 * Sends account commands to the shared guest over its port and checks both the answers and the
 * Winlogon values they leave in the guest's registry folder. Each request carries its own id (c1,
 * s1 and so on), and the test polls for the result line that starts with that id. Winlogon reads
 * that key's values.xml. When the file is missing it returns "", so the Matches asserts fail and
 * the DoesNotContain assert passes.
 */
using System.IO;
using Xunit;

namespace DrataFen {
    public class AccountTests {
        private readonly Guest guest = Guest.Shared;

        private string Winlogon() {
            string values = Path.Combine(guest.Registry, "LocalMachine/software/microsoft/windows nt/currentversion/winlogon/values.xml");
            return File.Exists(values) ? File.ReadAllText(values) : "";
        }

        [Fact]
        public void ThePasswordIsCheckedByWindows() {
            guest.Port.Send("account-check c1 " + Guest.B64("maria") + " " + Guest.B64("correct horse"));
            // The right password is answered with a bare ok. The wrong one is answered with
            // "failed" followed by an encoded reason.
            Assert.Equal("account-check-result c1 ok", guest.Poll("account-check-result c1 "));
            guest.Port.Send("account-check c2 " + Guest.B64("maria") + " " + Guest.B64("battery staple"));
            string failed = guest.Poll("account-check-result c2 ");
            Assert.StartsWith("account-check-result c2 failed ", failed);
            // The prefix "account-check-result c2 failed " is 31 characters long, so Substring(31)
            // is the encoded reason, which must decode to non-empty text.
            Assert.NotEmpty(Guest.Text(failed.Substring(31)));
        }

        [Fact]
        public void AutomaticSignInGoesOnAndOff() {
            guest.Port.Send("auto-sign-in s1 " + Guest.B64("maria") + " " + Guest.B64("correct horse"));
            Assert.Equal("auto-sign-in-result s1 ok", guest.Poll("auto-sign-in-result s1 "));
            Assert.Matches("name=\"AutoAdminLogon\"\\s+type=\"string\">1<", Winlogon());
            Assert.Matches("name=\"DefaultUserName\"\\s+type=\"string\">maria<", Winlogon());
            Assert.Matches("name=\"DefaultPassword\"\\s+type=\"string\">correct horse<", Winlogon());
            // Two trailing spaces leave the name and password fields empty. This turns automatic
            // sign-in off: AutoAdminLogon goes back to 0 and DefaultPassword is removed.
            guest.Port.Send("auto-sign-in s2  ");
            Assert.Equal("auto-sign-in-result s2 ok", guest.Poll("auto-sign-in-result s2 "));
            Assert.Matches("name=\"AutoAdminLogon\"\\s+type=\"string\">0<", Winlogon());
            Assert.DoesNotContain("DefaultPassword", Winlogon());
        }

        [Fact]
        public void AMalformedPayloadIsNotAnswered() {
            guest.Port.Send("account-check c3 " + Guest.B64("maria"));
            guest.Port.Send("auto-sign-in s3 not/base64! x");
            // Neither malformed request gets any result line. Poll stops at idle or at a c3 or s3
            // result, whichever comes first, and idle must win.
            Assert.Equal("idle", guest.Poll(line => line == "idle" || line.Contains("-result c3") || line.Contains("-result s3")));
        }
    }
}
