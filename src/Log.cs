/*
 * Records each message twice: in a shared queue that stops accepting entries at 100, and appended
 * with a timestamp to a file in the temp directory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace DrataFen
{
    internal static class Log
    {
        public static readonly ConcurrentQueue<string> Pending = new ConcurrentQueue<string>();
        private static string path = Path.Combine(Path.GetTempPath(), "DrataFen Tools app.log");
        public static void UseFile(string name) { path = Path.Combine(Path.GetTempPath(), name); }
        public static void Write(string message)
        {
            // Once 100 messages are waiting, new ones go only to the file.
            if (Pending.Count < 100) Pending.Enqueue(message);
            // Any file error is swallowed, so logging never throws to the caller.
            try { File.AppendAllText(path, DateTime.Now.ToString("s") + " " + message + Environment.NewLine); } catch { }
        }
    }
}
