using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace DrataFen {
    // Whether a password signs a Windows account in, asked of Windows itself.
    internal static class AccountCheck {
        private const int Interactive = 2;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password,
            int type, int provider, out IntPtr token);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

        // '<id> <base64 user name> <base64 password>'; null for anything else.
        public static string Run(string payload) {
            string id, user, password;
            if (!Parse(payload, out id, out user, out password)) return null;
            IntPtr token;
            if (!LogonUser(user, null, password, Interactive, 0, out token))
                return "account-check-result " + id + " failed " + MCPWire.Base64(new Win32Exception(Marshal.GetLastWin32Error()).Message);
            CloseHandle(token);
            return "account-check-result " + id + " ok";
        }

        // The payload that account-check and auto-sign-in share.
        internal static bool Parse(string payload, out string id, out string user, out string password) {
            string[] parts = payload.Split(' ');
            id = user = password = null;
            if (parts.Length != 3 || parts[0].Length == 0) return false;
            try {
                user = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                password = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
            } catch (FormatException) {
                return false;
            }
            id = parts[0];
            return true;
        }
    }
}
