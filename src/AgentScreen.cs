using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DrataFen {
    /// <summary>
    /// What an agent on the Mac sees of Windows and does in it: screenshots of the whole virtual
    /// screen, mouse and keyboard input sent with SendInput, and the pointer moved directly.
    /// </summary>
    internal static class AgentScreen {
        private const int Mouse = 0;
        private const int Keyboard = 1;
        private const uint Move = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008,
            RightUp = 0x0010, Wheel = 0x0800, VirtualDesk = 0x4000, Absolute = 0x8000;
        private const uint KeyUp = 0x0002, Unicode = 0x0004;
        private const int WheelDelta = 120;

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput {
            public int X;
            public int Y;
            public int Data;
            public uint Flags;
            public uint Time;
            public IntPtr Extra;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput {
            public ushort Key;
            public ushort Scan;
            public uint Flags;
            public uint Time;
            public IntPtr Extra;
        }

        // INPUT's union: the mouse's member is the larger, so it sets the size.
        [StructLayout(LayoutKind.Explicit)]
        private struct InputData {
            [FieldOffset(0)] public MouseInput Mouse;
            [FieldOffset(0)] public KeyboardInput Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Event {
            public int Type;
            public InputData Data;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Event[] inputs, int size);

        // 'screenshot <screen width> <screen height> <base64 PNG>', no wider than maxWidth.
        public static string Capture(int maxWidth) {
            try {
                Rectangle screen = SystemInformation.VirtualScreen;
                using (Bitmap shot = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppArgb)) {
                    using (Graphics graphics = Graphics.FromImage(shot))
                        graphics.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                    Bitmap sent = shot;
                    if (maxWidth > 0 && screen.Width > maxWidth) {
                        sent = new Bitmap(maxWidth, Math.Max(1, (int)((long)screen.Height * maxWidth / screen.Width)));
                        using (Graphics graphics = Graphics.FromImage(sent)) {
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.DrawImage(shot, 0, 0, sent.Width, sent.Height);
                        }
                    }
                    using (MemoryStream png = new MemoryStream()) {
                        sent.Save(png, ImageFormat.Png);
                        if (sent != shot) sent.Dispose();
                        return "screenshot " + screen.Width + " " + screen.Height + " " + Convert.ToBase64String(png.ToArray());
                    }
                }
            } catch (Exception failure) {
                return "screenshot failed " + MCPWire.Base64(failure.Message);
            }
        }

        // '<base64 JSON>' with an action and what it needs; 'input ok' or why not.
        public static string Input(string payload) {
            try {
                Dictionary<string, object> request = MCPWire.Decode(payload);
                Event[] inputs = Events(request).ToArray();
                if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Event))) != inputs.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                return "input ok";
            } catch (Exception failure) {
                return "input failed " + MCPWire.Base64(failure.Message);
            }
        }

        // '<x> <y>': moves the pointer there and answers nothing; a bad payload is answered.
        public static string Pointer(string payload) {
            string[] parts = payload.Split(' ');
            int x, y;
            if (parts.Length != 2 || !int.TryParse(parts[0], out x) || !int.TryParse(parts[1], out y))
                return "pointer failed " + MCPWire.Base64("a pointer move is '<x> <y>'");
            Cursor.Position = new Point(x, y);
            return null;
        }

        private static List<Event> Events(Dictionary<string, object> request) {
            string action = MCPWire.Member(request, "action");
            List<Event> events = new List<Event>();
            switch (action) {
                case "click":
                case "double-click":
                case "right-click":
                    events.Add(MoveTo(request));
                    bool right = action == "right-click";
                    for (int i = action == "double-click" ? 2 : 1; i > 0; i--) {
                        events.Add(Button(right ? RightDown : LeftDown, 0));
                        events.Add(Button(right ? RightUp : LeftUp, 0));
                    }
                    break;
                case "move":
                    events.Add(MoveTo(request));
                    break;
                case "scroll":
                    events.Add(MoveTo(request));
                    events.Add(Button(Wheel, Number(request, "amount") * WheelDelta));
                    break;
                case "type":
                    foreach (char c in MCPWire.Member(request, "text") ?? "") {
                        events.Add(Key(0, c, Unicode));
                        events.Add(Key(0, c, Unicode | KeyUp));
                    }
                    break;
                case "key":
                    // 'ControlKey+C': each part named as in Keys, whose values are virtual-key codes.
                    List<ushort> keys = new List<ushort>();
                    foreach (string part in (MCPWire.Member(request, "key") ?? "").Split('+')) {
                        Keys key;
                        if (part.Length == 0 || !Enum.TryParse(part, true, out key) || (key & Keys.KeyCode) == Keys.None)
                            throw new FormatException("no key is named " + part);
                        keys.Add((ushort)(key & Keys.KeyCode));
                    }
                    foreach (ushort key in keys) events.Add(Key(key, (char)0, 0));
                    for (int i = keys.Count - 1; i >= 0; i--) events.Add(Key(keys[i], (char)0, KeyUp));
                    break;
                default:
                    throw new FormatException("no input action is named " + action);
            }
            return events;
        }

        // An absolute move: SendInput counts 0 to 65535 across the virtual screen.
        private static Event MoveTo(Dictionary<string, object> request) {
            Rectangle screen = SystemInformation.VirtualScreen;
            Event input = Button(Move | Absolute | VirtualDesk, 0);
            input.Data.Mouse.X = (int)((Number(request, "x") - screen.Left) * 65535L / Math.Max(1, screen.Width - 1));
            input.Data.Mouse.Y = (int)((Number(request, "y") - screen.Top) * 65535L / Math.Max(1, screen.Height - 1));
            return input;
        }

        private static Event Button(uint flags, int data) {
            Event input = new Event { Type = Mouse };
            input.Data.Mouse.Flags = flags;
            input.Data.Mouse.Data = data;
            return input;
        }

        private static Event Key(ushort key, char scan, uint flags) {
            Event input = new Event { Type = Keyboard };
            input.Data.Keyboard.Key = key;
            input.Data.Keyboard.Scan = scan;
            input.Data.Keyboard.Flags = flags;
            return input;
        }

        private static int Number(Dictionary<string, object> request, string name) {
            object value;
            if (!request.TryGetValue(name, out value) || !(value is int)) throw new FormatException("the input has no whole number " + name);
            return (int)value;
        }
    }
}
