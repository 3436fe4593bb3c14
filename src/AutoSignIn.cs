using System;
using Microsoft.Win32;

namespace DrataFen {
    // Windows' automatic sign-in, turned on for one account or off, in the Winlogon key.
    internal static class AutoSignIn {
        private const string Winlogon = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

        // '<id> <base64 user name> <base64 password>'; an empty user name turns it off.
        public static string Run(string payload) {
            string id, user, password;
            if (!AccountCheck.Parse(payload, out id, out user, out password)) return null;
            try {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.CreateSubKey(Winlogon)) {
                    if (user.Length == 0) {
                        key.SetValue("AutoAdminLogon", "0");
                        key.DeleteValue("DefaultPassword", false);
                        Log.Write("automatic sign-in is off");
                    } else {
                        key.SetValue("AutoAdminLogon", "1");
                        key.SetValue("DefaultUserName", user);
                        key.SetValue("DefaultPassword", password);
                        key.SetValue("DefaultDomainName", Environment.MachineName);
                        Log.Write("automatic sign-in is on for " + user);
                    }
                }
                return "auto-sign-in-result " + id + " ok";
            } catch (Exception failure) {
                // A standard user can't write the key.
                return "auto-sign-in-result " + id + " failed " + MCPWire.Base64(failure.Message);
            }
        }
    }
}
