/*
 * Catches what the user is dragging out of Windows so the tray process can offer it to a Mac as a
 * transfer. DragOut, in the tray, finds the companion's window by its caption and sends it a Check
 * carrying a fresh token and the handle of DragOut's own reply window, then waits up to two
 * seconds for the answer. DragCompanion shows the nearly transparent Catcher under the pointer and
 * nudges the pointer so the drag in progress enters it. It then sends back the token and any
 * caught paths, or the token alone once its timer gives up. Messages carries these exchanges as
 * WM_COPYDATA text with the kind in the struct's first field, and Clipboards holds separate
 * clipboard helpers for text, images and file lists.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DrataFen
{
    /// <summary>
    /// Asks the drag companion what is being dragged toward the Mac and
    /// offers it as a transfer. A reply is only believed when it carries the
    /// token sent to a window of a process running from this same executable.
    /// </summary>
    internal sealed class DragOut
    {
        private readonly TrayContext tray;
        private readonly Transfers transfers;
        private readonly Encoding utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Set by Answered when a matching reply arrives and waited on by Check; reset at each
        /// check so a signal left from an earlier one doesn't count.
        /// </summary>
        private readonly System.Threading.ManualResetEvent answered = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Created on first use through tray.OnUI, so the window is made there and receives the
        /// companion's WM_COPYDATA there.
        /// </summary>
        private ReplyWindow replies;
        /// <summary>
        /// Volatile because Answered writes these from the reply window's handler while Check reads
        /// them.
        /// </summary>
        private volatile string[] dragged;
        private volatile string token;

        public DragOut(TrayContext tray, Transfers transfers)
        {
            this.tray = tray;
            this.transfers = transfers;
        }

        /// <summary>
        /// Returns one protocol line: "drag-none" when nothing can be offered, else "drag-files
        /// &lt;id&gt; &lt;total&gt;" followed by one entry per item, 'd' or 'f' then the base64 of
        /// its UTF-8 name.
        /// </summary>
        public string Check()
        {
            IntPtr companion = Messages.Find(DragCompanion.WindowName);
            if (companion == IntPtr.Zero)
            {
                // Not waiting for it: the next drag wins.
                Log.Write("drag: the companion isn't running; starting it");
                // A check that has to start the companion gets no answer itself; only a later
                // check can find the window.
                StartCompanion();
                return "drag-none";
            }

            // Cleared before sending, so a signal or list from a previous check can't be read as
            // this one's answer.
            answered.Reset();
            dragged = null;
            // Any process may name the companion's window as a message's sender, so a reply is
            // told apart by this token, which only the companion asked gets to see.
            token = Guid.NewGuid().ToString("N");
            IntPtr reply = tray.OnUI(delegate
            {
                if (replies == null) replies = new ReplyWindow(this);
                return replies.Handle;
            });

            // The companion's process is checked before the token is sent to it, so the token only
            // goes to a window of this executable. The companion answers by itself about 800 ms
            // after a check (two 400 ms ticks), inside the two-second wait here.
            if (!Messages.IsOurs(companion) || !Messages.Send(companion, Messages.Check, token, reply)
                || !answered.WaitOne(2000))
                return "drag-none";

            // The volatile field is read once, so the null check and the loop below see the same
            // array.
            string[] files = dragged;
            if (files == null || files.Length == 0) return "drag-none";

            string id = "drag" + DateTime.UtcNow.Ticks;
            long total;
            // Offer registers the files under this id and reports their byte total through total,
            // which is sent as-is in the reply line.
            transfers.Offer(id, files, out total);

            StringBuilder entries = new StringBuilder("drag-files " + id + " " + total);
            foreach (string file in files)
            {
                // A path such as C:\Photos\ would give an empty name without the trim; after it,
                // the entry is "d" plus the base64 of "Photos".
                string name = Path.GetFileName(file.TrimEnd('\\'));
                // A path that isn't an existing directory, including one that no longer exists, is
                // marked 'f'.
                entries.Append(' ').Append(Directory.Exists(file) ? 'd' : 'f')
                       .Append(Convert.ToBase64String(utf8.GetBytes(name)));
            }
            Log.Write("drag: " + files.Length + " item(s) to the Mac, " + total + " bytes");
            return entries.ToString();
        }

        /// <summary>
        /// Tells the companion the drag is over; it then hides the catcher 1.5 seconds later.
        /// Nothing happens if its window can't be found.
        /// </summary>
        public void End()
        {
            IntPtr companion = Messages.Find(DragCompanion.WindowName);
            if (companion != IntPtr.Zero) Messages.Send(companion, Messages.End, "", IntPtr.Zero);
        }

        public void Cancel()
        {
            End();
        }

        /// <summary>
        /// Failures to start the task are only logged; the caller has already answered "drag-none".
        /// </summary>
        private static void StartCompanion()
        {
            try
            {
                // The scheduled task, not the file: the task starts the
                // companion in the user's own session.
                Process.Start(new ProcessStartInfo("schtasks.exe", "/run /tn \"DrataFen Tools Drag\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch (Exception e)
            {
                Log.Write("drag: can't start the companion: " + e.Message);
            }
        }

        /// <summary>
        /// With token T, a reply of "T\nC:\a\nC:\b" gives {"C:\a", "C:\b"} and "T\n" gives null. A
        /// reply without the current token is dropped, and Check then times out.
        /// </summary>
        private void Answered(string text)
        {
            // The companion's reply starts with the check's token on a line of its own.
            string asked = token + "\n";
            if (!text.StartsWith(asked, StringComparison.Ordinal)) return;
            text = text.Substring(asked.Length);
            // After it, the companion sends an empty string for "nothing caught", and this becomes
            // null. Otherwise it is one path per line.
            dragged = text.Length == 0 ? null : text.Split('\n');
            answered.Set();
        }

        private sealed class ReplyWindow : NativeWindow
        {
            private readonly DragOut owner;

            public ReplyWindow(DragOut owner)
            {
                this.owner = owner;
                CreateHandle(new CreateParams());
                // Action 1 allows WM_COPYDATA through to this one window from a process of lower
                // integrity level, which UIPI would otherwise block.
                ChangeWindowMessageFilterEx(Handle, Messages.CopyData, 1, IntPtr.Zero);
            }

            protected override void WndProc(ref Message message)
            {
                string text;
                // Only a Files message whose sender handle, passed in WParam, belongs to a process
                // of this executable is taken; anything else goes to default handling.
                if (message.Msg == Messages.CopyData && Messages.Read(message, Messages.Files, out text)
                    && Messages.IsOurs(message.WParam))
                {
                    owner.Answered(text);
                    message.Result = new IntPtr(1);
                    return;
                }
                base.WndProc(ref message);
            }

            [DllImport("user32.dll")]
            private static extern bool ChangeWindowMessageFilterEx(IntPtr window, uint message, uint action, IntPtr status);
        }
    }

    /// <summary>
    /// Runs in the user's own session, where a drop has somewhere to land,
    /// and answers what is being dragged when asked.
    /// </summary>
    internal sealed class DragCompanion : ApplicationContext
    {
        public const string WindowName = "DrataFen Tools Drag";
        private readonly MessageWindow window;
        private readonly Catcher catcher;
        /// <summary>
        /// Ticks every 400 ms after a Check; waited counts the ticks since that Check.
        /// </summary>
        private readonly Timer wait = new Timer();
        private int waited;
        /// <summary>
        /// Asker and token come from the latest Check, so a newer check replaces one not yet
        /// answered and only the latest asker gets a reply.
        /// </summary>
        private IntPtr asker;
        private string token;
        /// <summary>
        /// Starts true so that a drag entering, or a tick, before any Check sends nothing.
        /// </summary>
        private bool answered = true;

        public DragCompanion()
        {
            catcher = new Catcher(Reached);
            window = new MessageWindow(this);
            wait.Interval = 400;
            wait.Tick += delegate
            {
                // The first tick nudges again in case the first nudge was missed; the second,
                // about 800 ms after the Check, answers with nothing caught.
                if (++waited == 1)
                {
                    Catcher.Nudge();
                }
                else
                {
                    Answer(null);
                }
            };
        }

        /// <summary>
        /// The sender is taken as given in WParam; this side doesn't check whose window it is.
        /// </summary>
        private void Received(int kind, string text, IntPtr sender)
        {
            if (kind == Messages.Check)
            {
                asker = sender;
                token = text;
                answered = false;
                waited = 0;
                catcher.ShowUnderPointer();
                // Stop then Start restarts the interval from zero, so a repeated Check gets its
                // full two ticks.
                wait.Stop();
                wait.Start();
            }
            else if (kind == Messages.End)
            {
                // Replaces the five-minute hide set by ShowUnderPointer with a 1.5-second one.
                catcher.HideSoon(1500);
            }
        }

        private void Reached(string[] files)
        {
            Answer(files);
        }

        /// <summary>
        /// The answered flag makes the first of a drag entering or the second tick win; later
        /// calls, such as another DragEnter, send nothing until the next Check.
        /// </summary>
        private void Answer(string[] files)
        {
            if (answered) return;
            answered = true;
            wait.Stop();
            // Only hidden when nothing was caught; otherwise it still holds the drag.
            if (files == null || files.Length == 0) catcher.Hide();
            // The reply's WParam is this window, so the tray's IsOurs check on the sender applies
            // to it.
            Messages.Send(asker, Messages.Files, token + "\n" + (files == null ? "" : string.Join("\n", files)),
                window.Handle);
        }

        private sealed class MessageWindow : NativeWindow
        {
            private readonly DragCompanion owner;

            public MessageWindow(DragCompanion owner)
            {
                this.owner = owner;
                CreateHandle(new CreateParams { Caption = WindowName });
            }

            protected override void WndProc(ref Message message)
            {
                string text;
                // Read returns false for other kinds, so only Check and End reach Received.
                if (message.Msg == Messages.CopyData
                    && (Messages.Read(message, Messages.Check, out text) || Messages.Read(message, Messages.End, out text)))
                {
                    owner.Received(Messages.Kind(message), text, message.WParam);
                    message.Result = new IntPtr(1);
                    return;
                }
                base.WndProc(ref message);
            }
        }
    }

    /// <summary>
    /// The nearly invisible window put under the pointer for a drag to land on.
    /// </summary>
    internal sealed class Catcher : Form
    {
        private const uint MouseEventMove = 1;
        private const int Side = 96;
        private readonly Timer timer;

        public Catcher(Action<string[]> reached)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            // At 0.01 opacity the window is nearly invisible yet still a drop target.
            Opacity = 0.01;
            AllowDrop = true;

            // Files are reported as soon as the drag enters, before any drop. Copy is offered only
            // when a file list is present and the source allows copying.
            DragEnter += delegate(object sender, DragEventArgs e) { e.Effect = Effect(e); reached(Files(e)); };
            DragOver += delegate(object sender, DragEventArgs e) { e.Effect = Effect(e); };
            DragLeave += delegate { Hide(); };
            // Hiding is deferred with BeginInvoke so it runs after the drop handler has returned.
            DragDrop += delegate(object sender, DragEventArgs e) { e.Effect = Effect(e); BeginInvoke(new Action(Hide)); };

            timer = new Timer();
            // One-shot: stops itself, then hides the window.
            timer.Tick += delegate
            {
                timer.Stop();
                Hide();
            };
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= 0x08000000 | 0x00000080;   // no-activate, tool window: not in taskbar or alt-tab
                return p;
            }
        }

        /// <summary>
        /// Clamps a 96-pixel square centred on the pointer to the pointer's screen. With the
        /// pointer at (10, 500) on a 1920x1080 screen, x = max(0, min(-38, 1824)) = 0 and y =
        /// max(0, min(452, 984)) = 452.
        /// </summary>
        public void ShowUnderPointer()
        {
            Point point = Cursor.Position;
            Rectangle screen = Screen.FromPoint(point).Bounds;
            int x = Math.Max(screen.Left, Math.Min(point.X - Side / 2, screen.Right - Side));
            int y = Math.Max(screen.Top, Math.Min(point.Y - Side / 2, screen.Bottom - Side));
            Bounds = new Rectangle(x, y, Side, Side);
            // 300000 ms is five minutes, a fallback hide if no End arrives.
            HideSoon(300000);
            if (!Visible) Show();
            Nudge();
        }

        public void HideSoon(int milliseconds)
        {
            timer.Stop();
            timer.Interval = milliseconds;
            timer.Start();
        }

        /// <summary>
        /// Moves the pointer one pixel and back, so the drag in progress
        /// notices the window now under it.
        /// </summary>
        public static void Nudge()
        {
            // Flag 1 is a relative move, so dx of -1 then +1 returns the pointer to where it was.
            mouse_event(MouseEventMove, -1, 0, 0, UIntPtr.Zero);
            mouse_event(MouseEventMove, 1, 0, 0, UIntPtr.Zero);
        }

        /// <summary>
        /// Null when there is no file list, when it isn't a string array, or when reading the data
        /// throws.
        /// </summary>
        private static string[] Files(DragEventArgs e)
        {
            try
            {
                return e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)
                       ? e.Data.GetData(DataFormats.FileDrop) as string[]
                       : null;
            }
            catch (Exception) { return null; }
        }

        private static DragDropEffects Effect(DragEventArgs e)
        {
            return Files(e) != null && (e.AllowedEffect & DragDropEffects.Copy) != 0
                   ? DragDropEffects.Copy : DragDropEffects.None;
        }

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint flags, int dx, int dy, uint data, UIntPtr extra);
    }

    /// <summary>
    /// WM_COPYDATA both ways: it carries text between this program's copies.
    /// </summary>
    internal static class Messages
    {
        /// <summary>
        /// WM_COPYDATA; the kinds below travel in the struct's first field, not as message numbers.
        /// </summary>
        public const int CopyData = 0x004A;
        public const int Check = 1;
        public const int End = 2;
        public const int Files = 3;

        /// <summary>
        /// Same layout as the Win32 COPYDATASTRUCT: a pointer-sized value, a byte count and a data
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CopyDataStruct
        {
            public IntPtr Kind;
            public int Size;
            public IntPtr Data;
        }

        public static IntPtr Find(string name)
        {
            return FindWindow(null, name);
        }

        /// <summary>
        /// The size is UTF-16 bytes including the terminator: "ab" gives (2 + 1) * 2 = 6. Flag 2
        /// aborts if the receiver is hung, and the wait is capped at one second. The buffer is
        /// freed once the call returns, so the receiver has to read it inside its handler.
        /// </summary>
        public static bool Send(IntPtr window, int kind, string text, IntPtr from)
        {
            if (window == IntPtr.Zero) return false;
            IntPtr buffer = Marshal.StringToHGlobalUni(text);
            try
            {
                CopyDataStruct copyData = new CopyDataStruct
                {
                    Kind = new IntPtr(kind),
                    Size = (text.Length + 1) * 2,
                    Data = buffer
                };
                IntPtr result;
                return SendMessageTimeout(window, CopyData, from, ref copyData, 2, 1000, out result) != IntPtr.Zero;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>
        /// Reads the kind straight from LParam, so it is only meaningful for a WM_COPYDATA message.
        /// </summary>
        public static int Kind(Message message)
        {
            return (int)((CopyDataStruct)Marshal.PtrToStructure(message.LParam, typeof(CopyDataStruct))).Kind;
        }

        /// <summary>
        /// A mismatched kind returns false with text null. Otherwise the terminator is dropped: a
        /// size of 6 yields 2 characters, and a size below 2 or no data yields "".
        /// </summary>
        public static bool Read(Message message, int kind, out string text)
        {
            text = null;
            CopyDataStruct copyData = (CopyDataStruct)Marshal.PtrToStructure(message.LParam, typeof(CopyDataStruct));
            if ((int)copyData.Kind != kind) return false;
            text = copyData.Size < 2 || copyData.Data == IntPtr.Zero
                   ? ""
                   : Marshal.PtrToStringUni(copyData.Data, copyData.Size / 2 - 1);
            return true;
        }

        /// <summary>
        /// Whether the window belongs to a process running from this same
        /// executable.
        /// </summary>
        public static bool IsOurs(IntPtr window)
        {
            try
            {
                uint process;
                GetWindowThreadProcessId(window, out process);
                if (process == 0) return false;
                string file = Process.GetProcessById((int)process).MainModule.FileName;
                return string.Equals(Path.GetFullPath(file), Path.GetFullPath(Application.ExecutablePath),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessageTimeout(IntPtr window, int message, IntPtr wParam,
            ref CopyDataStruct lParam, uint flags, uint timeout, out IntPtr result);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    }

    internal static class Clipboards
    {
        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        /// <summary>
        /// The number changes whenever the clipboard's contents change, so callers can compare two
        /// readings to notice a change.
        /// </summary>
        public static uint Sequence()
        {
            return GetClipboardSequenceNumber();
        }

        /// <summary>
        /// Any exception while reading the clipboard gives null, the same as having no text.
        /// </summary>
        public static string Text()
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch { return null; }
        }

        public static byte[] Png()
        {
            // The clipboard's own PNG where there is one, else its bitmap
            // re-encoded as PNG.
            IDataObject data = Clipboard.GetDataObject();
            if (data == null) return null;
            // The stored "PNG" format is used only when it comes back as a MemoryStream; otherwise
            // the code falls through to the bitmap.
            if (data.GetDataPresent("PNG"))
            {
                MemoryStream stored = data.GetData("PNG") as MemoryStream;
                if (stored != null) return stored.ToArray();
            }
            if (!Clipboard.ContainsImage()) return null;
            using (Image image = Clipboard.GetImage())
            {
                if (image == null) return null;
                MemoryStream stream = new MemoryStream();
                try
                {
                    image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    return stream.ToArray();
                }
                finally { stream.Dispose(); }
            }
        }

        /// <summary>
        /// Puts both a bitmap, convertible to other formats, and the raw PNG bytes on the
        /// clipboard. The Bitmap copy is needed because the decoded image is disposed with its
        /// stream. Passing true keeps the data after this process exits.
        /// </summary>
        public static void SetImage(byte[] png)
        {
            DataObject payload = new DataObject();
            using (MemoryStream stream = new MemoryStream(png))
            using (Image image = Image.FromStream(stream))
                payload.SetData(DataFormats.Bitmap, true, new Bitmap(image));
            payload.SetData("PNG", false, new MemoryStream(png));
            Clipboard.SetDataObject(payload, true);
        }

        public static DataObject FileData(string[] paths)
        {
            StringCollection list = new StringCollection();
            list.AddRange(paths);
            DataObject data = new DataObject();
            data.SetFileDropList(list);
            // A Preferred DropEffect of 1 marks the files as copied rather than moved when pasted.
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
            return data;
        }

        /// <summary>
        /// Base64 of the 20-byte SHA-1 hash, always 28 characters, so equal inputs give equal
        /// strings.
        /// </summary>
        public static string Digest(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(bytes));
        }
    }
}
