/*
 * Brings Windows' clock to a Unix time in milliseconds and returns a status text. Set leaves a
 * clock that is within 2 s alone; otherwise it enables the privilege in its own token, then passes
 * the time as UTC fields to SetSystemTime through the native structs declared here.
 */
using System;
using System.Runtime.InteropServices;

namespace DrataFen {
    // Sets Windows' clock to the host's time. SetSystemTime needs SeSystemtimePrivilege enabled;
    // AdjustTokenPrivileges enables it when the process holds it.
    internal static class Clock {
        /// <summary>
        /// Field order and ushort width must match SYSTEMTIME; DayOfWeek stays zero, which
        /// SetSystemTime ignores.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        /// <summary>
        /// A one-entry TOKEN_PRIVILEGES; Pack = 4 puts the 8-byte Luid at offset 4, right after
        /// Count, as the native layout does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivilege {
            public int Count;
            public long Luid;
            public int Attributes;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SystemTime time);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll,
            ref TokenPrivilege state, int length, IntPtr previous, IntPtr returned);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

        public static string Set(long unixMilliseconds) {
            DateTime then = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(unixMilliseconds);
            // Positive when this clock is past the given time: reading 5 s past it gives behind =
            // 5 and the text "was 5 s ahead".
            double behind = (DateTime.UtcNow - then).TotalSeconds;
            if (Math.Abs(behind) < 2)
                return "in time";

            IntPtr token;
            // If the token can't be opened, SetSystemTime is still tried, and its Win32 error goes
            // into the returned text.
            if (OpenProcessToken(GetCurrentProcess(), 0x0028 /* ADJUST_PRIVILEGES | QUERY */, out token)) {
                // Enable SeSystemtimePrivilege, which the process may hold without having it enabled.
                TokenPrivilege privilege = new TokenPrivilege();
                privilege.Count = 1;
                privilege.Attributes = 2 /* SE_PRIVILEGE_ENABLED */;
                // Whether the privilege got enabled is judged only by SetSystemTime's result
                // below.
                if (LookupPrivilegeValue(null, "SeSystemtimePrivilege", out privilege.Luid))
                    AdjustTokenPrivileges(token, false, ref privilege, 0, IntPtr.Zero, IntPtr.Zero);
                CloseHandle(token);
            }
            SystemTime to = new SystemTime();
            to.Year = (ushort)then.Year;
            to.Month = (ushort)then.Month;
            to.Day = (ushort)then.Day;
            to.Hour = (ushort)then.Hour;
            to.Minute = (ushort)then.Minute;
            to.Second = (ushort)then.Second;
            to.Milliseconds = (ushort)then.Millisecond;
            if (!SetSystemTime(ref to))
                return "can't set it (error " + Marshal.GetLastWin32Error() + ")";
            return String.Format("was {0:0.#} s {1}, now set",
                Math.Abs(behind), behind < 0 ? "behind" : "ahead");
        }
    }
}
