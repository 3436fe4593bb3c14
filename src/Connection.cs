/*
 * Keeps a line-based conversation with the host going for as long as the process runs. Run opens
 * the agent port directly. When access is denied it goes through a service relay instead, and when
 * the port is missing it uses a Hyper-V socket; then Serve answers one incoming line at a time.
 * Slow commands run on the thread pool and leave their answer lines in agentResults. Those lines
 * go out only as answers to the host's "poll", which PollAnswer chooses from exec progress, those
 * results, the broker and clipboard changes. connectionGeneration goes up at every teardown so
 * that pool work started for an earlier connection drops its answer. lastSequence and lastShared
 * stop content that arrived from the host from being copied straight back.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DrataFen {
    /// <summary>
    /// Speaks the line-based protocol with DrataFen. It reconnects forever, answers each line from the
    /// host in order on one thread, and hands slow work to the thread pool. That work sends its
    /// results back through agentResults and serviceRequests.
    /// </summary>
    internal sealed class Connection {
        /// <summary>
        /// Largest PNG, 32 MiB, that ClipboardChange will send; a bigger image gets a null hash and
        /// no line is produced for it.
        /// </summary>
        private const int MaxImage = 32 * 1024 * 1024;

        private readonly TrayContext tray;
        private readonly UTF8Encoding utf8 = new UTF8Encoding(false);
        private readonly Transfers transfers = new Transfers();
        private readonly MCPBroker mcp = new MCPBroker();
        private readonly GuestExecutions executions = new GuestExecutions();
        /// <summary>
        /// Answer lines from pool work, one sent per poll. Every enqueue happens under a lock on
        /// this queue, after a generation check, so teardown can empty it without a late entry
        /// slipping in afterwards.
        /// </summary>
        private readonly ConcurrentQueue<string> agentResults = new ConcurrentQueue<string>();
        /// <summary>
        /// Requests for the relaying service, filled by pool work that ServiceSays starts. They are
        /// sent as "service ..." lines only on a relayed connection, before each incoming line is
        /// handled.
        /// </summary>
        private readonly ConcurrentQueue<string> serviceRequests = new ConcurrentQueue<string>();
        /// <summary>
        /// Set by "update-begin", used by each "update-file", then taken and cleared by
        /// "update-end".
        /// </summary>
        private string updateFolder;
        private readonly DragOut dragOut;
        /// <summary>
        /// True when the previous poll answer was exec output; the next poll then tries the other
        /// sources first, so streamed output cannot starve them.
        /// </summary>
        private bool streamedLast;
        /// <summary>
        /// Counts torn-down connections; pool work captures it when queued and drops its result if
        /// it has moved on since.
        /// </summary>
        private long connectionGeneration;

        public Connection(TrayContext tray) {
            this.tray = tray;
            dragOut = new DragOut(tray, transfers);
            mcp.Start();
        }

        /// <summary>
        /// Runs forever on the background thread that TrayContext starts. Each pass opens a
        /// connection, serves it until the host closes its end or something throws, tears it down,
        /// and loops.
        /// </summary>
        public void Run() {
            Log.Write("started");
            // DrataFen Tools watches the same display setting and pushes a new layout the moment
            // someone changes it. The watch has to start before the first connection: if DrataFen
            // Tools comes up while DrataFen is not running, there is nothing to push it.
            Displays.WatchLayout();

            Displays.UseOneDisplay();
            // Failed opens are counted so that only the 1st, 13th, 25th… are logged; with the 5 s
            // wait that is about one log line a minute while the host is away.
            int failures = 0;
            while (true) {
                int error;
                string reason = null;
                bool relayed = false;
                // Retry until DrataFen is waiting at the other end.
                SafeFileHandle handle = Port.Open(Port.Agent, out error, false);
                // Error 5 is access denied. Without an administrator token, the port is reached
                // through DrataFen Tools' service instead, and that path is marked as relayed.
                if (handle == null && error == 5 && !GuestExecutions.HasAdministratorToken) {
                    try {
                        handle = ServiceLink.OpenAgent();
                        relayed = true;
                    } catch (Exception failure) {
                        reason = failure.Message;
                    }
                }
                // closeable is what the finally disposes: the file handle, or the NetworkStream
                // below, which owns its socket.
                IDisposable closeable = handle;
                Stream input = null;
                Stream output = null;
                if (handle != null) {
                    // Both streams share one handle; the write buffer of 1 byte lets each send
                    // reach the port at once.
                    input = new FileStream(handle, FileAccess.Read, 4096, false);
                    output = new FileStream(handle, FileAccess.Write, 1, false);
                } else if (error == 2 || error == 3) {
                    if (HyperVSocket.Here) {
                        Socket socket = HyperVSocket.Connect(out reason);
                        if (socket != null) {
                            NetworkStream stream = new NetworkStream(socket, true);
                            closeable = stream;
                            input = stream;
                            output = stream;
                        }
                    }
                }
                if (closeable == null) {
                    if (failures++ % 12 == 0) {
                        Log.Write("can't open the port: can't open " + Port.Agent + " (error "
                            + error + ")" + (reason != null ? "; " + reason : ""));
                    }
                    Thread.Sleep(5000);
                    continue;
                }
                try {
                    Log.Write(relayed ? "connected, through DrataFen Tools' service"
                        : handle != null ? "connected" : "connected, over a Hyper-V socket");
                    tray.SetConnected(true);
                    Serve(input, output, relayed);
                } catch (Exception failure) {
                    Log.Write("connection: " + failure.Message);
                    // A failed connection waits 2 s before the next attempt; a clean close from
                    // the host reconnects at once.
                    Thread.Sleep(2000);
                } finally {
                    // Teardown order: first stop and flush what belongs to this connection, then
                    // bump the generation so late pool work is dropped, then empty both queues,
                    // and only then close the stream. Pool work holds agentResults' lock from its
                    // generation check to its enqueue, so none of it lands after the emptying.
                    executions.Reset();
                    transfers.EndGet();
                    string stale;
                    lock (agentResults) {
                        Interlocked.Increment(ref connectionGeneration);
                        while (agentResults.TryDequeue(out stale)) {
                        }
                    }
                    while (serviceRequests.TryDequeue(out stale)) {
                    }
                    mcp.SetConnected(false);
                    closeable.Dispose();
                    tray.SetConnected(false);
                    dragOut.Cancel();
                }
                // Set by Serve when "apps-on-mac-ports" answered "restarting"; the driver restarts
                // here, between connections, and any failure text is reported by Serve on the next
                // connection.
                if (restartPorts) {
                    restartPorts = false;
                    portsFailure = AppsOnMacPorts.Shared.RestartDriver();
                    if (portsFailure != null) Log.Write("apps on Mac: " + portsFailure);
                }
            }
        }

        /// <summary>
        /// Builds the status line on the pool; the cap of fewer than 8 queued results keeps
        /// repeated status requests from piling up, and a connection change in between drops the
        /// line.
        /// </summary>
        private void QueueAgentStatus() {
            long generation = Interlocked.Read(ref connectionGeneration);
            ThreadPool.QueueUserWorkItem(delegate {
                string value = CodingAgentSetup.StatusLine();
                lock (agentResults)
                    if (generation == Interlocked.Read(ref connectionGeneration) && agentResults.Count < 8)
                        agentResults.Enqueue(value);
            });
        }

        private string portsFailure;

        private bool restartPorts;

        /// <summary>
        /// Last shared-folders reading that was announced; Serve re-reads it every 5 s and
        /// announces only a change.
        /// </summary>
        private string sharedFoldersSaid;

        private int sharedFoldersChecked;

        /// <summary>
        /// Opening lines of a conversation, sent on connect and again on "hello". The agent status
        /// follows later through a poll, and the shared-folders baseline and its 5 s timer start
        /// over from here.
        /// </summary>
        private void Announce(Action<string> send) {
            send("hello " + Version());
            send("features " + Features);
            send("agent-config " + Convert.ToBase64String(utf8.GetBytes(
                CodingAgentSetup.Configuration)));
            SendSystem(send);
            string timeout = DisplayDriver.GpuTimeout();
            if (timeout != null) send("gpu-timeout " + timeout);
            QueueAgentStatus();
            sharedFoldersSaid = SharedFoldersDrive.Read();
            sharedFoldersChecked = Environment.TickCount;
            string line = SharedFoldersDrive.Line(sharedFoldersSaid);
            if (line != null) send(line);
        }

        /// <summary>
        /// Space-separated feature tokens for the "features" line; the conditional ones are worked
        /// out afresh each time this is read.
        /// </summary>
        internal static string Features {
            get {
                return "image files drop restart dragout mcp agent-register exec exec-arch"
                    + " exec-stream exec-long agent-resume account-check auto-sign-in cursor"
                    + " repair-display keep-3d apps-on-mac update-setup screenshot input pointer"
                    + (HostDrivers.CanInstall ? " host-drivers" : "")
                    + (GuestExecutions.HasAdministratorToken ? " exec-admin" : " standard-user")
                    + (Displays.ShowsSeveral() ? " displays" : "")
                    + (Displays.TabletSpansDesktop() ? " tablet-desktop" : "");
            }
        }

        /// <summary>
        /// Returns when the host closes its end, or when "apps-on-mac-ports" asks for a driver
        /// restart. Read and write failures throw to Run. Before each incoming line is handled,
        /// pending log lines, display notices, a due shared-folders change and, when relayed,
        /// service requests are flushed, so these go out only while the host keeps sending.
        /// </summary>
        private void Serve(Stream input, Stream output, bool relayed) {
            StreamReader reader = new StreamReader(input, utf8);
            // Each line is UTF-8 without a byte-order mark, ends in "\n" and is flushed at once.
            Action<string> send = delegate(string line) {
                byte[] bytes = utf8.GetBytes(line + "\n");
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            };
            Announce(send);
            mcp.SetConnected(true);
            // A driver restart that failed after the previous connection is reported once, then
            // forgotten.
            if (portsFailure != null) { send("apps-on-mac-ports failed "
                + Convert.ToBase64String(utf8.GetBytes(portsFailure))); portsFailure = null; }
            // Baseline for ClipboardChange: the sequence number and content present at connect
            // count as already shared.
            lastSequence = Clipboards.Sequence();
            // Don't echo back whatever is already here when we connect; that would just copy it twice.
            lastShared = tray.OnUI(delegate {
                string current = Clipboards.Text();
                return current == null ? null : "t:" + current;
            });
            while (true) {
                string line = reader.ReadLine();
                if (line == null) return;  // DrataFen closed its end
                string diagnostic;
                while (Log.Pending.TryDequeue(out diagnostic)) send("log " + diagnostic);
                string reminder;
                while (Displays.Pending.TryDequeue(out reminder)) send(reminder);

                // Subtracting TickCount values stays right across its wraparound, because the int
                // difference wraps the same way.
                if (Environment.TickCount - sharedFoldersChecked >= 5000) {
                    sharedFoldersChecked = Environment.TickCount;
                    string read = SharedFoldersDrive.Read();
                    if (read != null && read != sharedFoldersSaid) {
                        sharedFoldersSaid = read;
                        string announcement = SharedFoldersDrive.Line(read);
                        if (announcement != null) send(announcement);
                    }
                }

                if (relayed) {
                    string request;
                    while (serviceRequests.TryDequeue(out request)) send("service " + request);
                }
                // Only a relayed connection hands "service " lines to ServiceSays; on a direct one
                // they match no branch and are ignored.
                if (relayed && line.StartsWith("service ", StringComparison.Ordinal)) {
                    ServiceSays(line.Substring(8));
                    continue;
                }
                // A poll re-applies the single-display layout at most every 5 s, then always
                // answers with exactly one line.
                if (line == "poll") {
                    if (Environment.TickCount - displaysChecked >= 5000) {
                        displaysChecked = Environment.TickCount;
                        Displays.UseOneDisplay();
                    }
                    send(PollAnswer());
                } else if (line == "cursor") {
                    send(GameCursor.Answer());
                } else if (line == "repair-display") {
                    // The repair runs on the pool and its result waits in agentResults for a poll;
                    // unlike the status line, it has no cap on the queue size.
                    long generation = Interlocked.Read(ref connectionGeneration);
                    ThreadPool.QueueUserWorkItem(delegate {
                        string value = DisplayRepair.Run();
                        lock (agentResults)
                            if (generation == Interlocked.Read(ref connectionGeneration))
                                agentResults.Enqueue("repair-display-result " + value);
                    });
                } else if (line.StartsWith("exec ")) {
                    // "exec " cannot match "exec-admin " or "exec-cancel " because the fifth
                    // character differs, so the order of these three tests does not matter.
                    executions.Submit(line.Substring(5), false);
                } else if (line.StartsWith("exec-admin ")) {
                    executions.Submit(line.Substring(11), true);
                } else if (line.StartsWith("exec-cancel ")) {
                    executions.Cancel(line.Substring(12));
                } else if (line.StartsWith("agent-register ") || line.StartsWith("agent-unregister ")) {
                    string[] parts = line.Split(' ');
                    Guid request;
                    // Needs exactly three tokens: the command, a request GUID and the agent name;
                    // any other shape is ignored with no answer.
                    if (parts.Length == 3 && Guid.TryParse(parts[1], out request)) {
                        string agent = parts[2];
                        bool remove = parts[0] == "agent-unregister";
                        long generation = Interlocked.Read(ref connectionGeneration);
                        ThreadPool.QueueUserWorkItem(delegate {
                            CodingAgentSetup.Result result = CodingAgentSetup.Run(agent, remove);
                            string status = CodingAgentSetup.StatusLine();
                            lock (agentResults) {
                                if (generation != Interlocked.Read(ref connectionGeneration)) return;
                                // The status line is capped at 7 so that, with the result added,
                                // the queue stays within the limit of 8 that QueueAgentStatus
                                // uses; the result itself is queued whatever the count.
                                if (agentResults.Count < 7) agentResults.Enqueue(status);
                                agentResults.Enqueue("agent-register-result " + request + " "
                                    + Convert.ToBase64String(utf8.GetBytes(MCPWire.JSON().Serialize(result))));
                            }
                        });
                    }
                } else if (line == "agent-status") {
                    QueueAgentStatus();
                } else if (line.StartsWith("mcp-response ")) {
                    mcp.Receive(line.Substring(13));
                } else if (line.StartsWith("agent-resume ")) {
                    string payload = line.Substring(13);
                    // Fire-and-forget: no generation check and no answer line.
                    ThreadPool.QueueUserWorkItem(delegate { AgentResume.Start(payload); });
                } else if (line.StartsWith("account-check ")) {
                    string payload = line.Substring(14);
                    long generation = Interlocked.Read(ref connectionGeneration);
                    ThreadPool.QueueUserWorkItem(delegate {
                        // A null value means there is nothing to answer.
                        string value = AccountCheck.Run(payload);
                        lock (agentResults)
                            if (value != null && generation
                                == Interlocked.Read(ref connectionGeneration)) {
                                agentResults.Enqueue(value);
                            }
                    });
                } else if (line.StartsWith("auto-sign-in ")) {
                    string payload = line.Substring(13);
                    long generation = Interlocked.Read(ref connectionGeneration);
                    ThreadPool.QueueUserWorkItem(delegate {
                        string value = AutoSignIn.Run(payload);
                        lock (agentResults)
                            if (value != null && generation
                                == Interlocked.Read(ref connectionGeneration)) {
                                agentResults.Enqueue(value);
                            }
                    });
                } else if (line == "hello") {
                    // A new hello starts the conversation over, as on a new connection.
                    executions.Reset();
                    transfers.EndGet();
                    // Turning the broker off and on mirrors the teardown and connect calls in Run
                    // and Serve; unlike teardown, the generation is not bumped, so pool results
                    // already queued still go out.
                    mcp.SetConnected(false);
                    mcp.SetConnected(true);
                    Announce(send);
                } else if (line.StartsWith("put-") || line.StartsWith("get-")) {
                    string answer;
                    try {
                        // Put and Get can throw on a bad line, for example a missing token or a
                        // number that doesn't parse. The catch ends the put or get and answers "no
                        // <reason>" or "get-fail <reason>", with newlines replaced so the answer
                        // stays one line.
                        answer = line.StartsWith("put-") ? Put(line) : transfers.Get(line);
                    } catch (Exception failure) {
                        Log.Write("transfer: " + failure.Message);
                        string reason = failure.Message.Replace('\n', ' ');
                        if (line.StartsWith("put-")) {
                            transfers.EndPut(true);
                            answer = "no " + reason;
                        } else {
                            transfers.EndGet();
                            answer = "get-fail " + reason;
                        }
                    }
                    send(answer);
                } else if (line.StartsWith("image ")) {
                    // "image <base64 PNG>" is put on the clipboard on the UI thread; no line goes
                    // back.
                    byte[] png = Convert.FromBase64String(line.Substring(6));
                    tray.OnUI(delegate {
                        try { Clipboards.SetImage(png); } catch (Exception failure) { Log.Write("clipboard: " + failure.Message); }
                        return 0;
                    });
                    // Our own write bumps the clipboard sequence number; re-read it so the next
                    // poll doesn't see that as a change and copy the image straight back.
                    lastSequence = Clipboards.Sequence();
                    // Recorded as "i:" plus the digest, the same form ClipboardChange builds, so
                    // this image counts as already shared.
                    lastShared = "i:" + Clipboards.Digest(png);
                } else if (line == "drag-check") {
                    send(dragOut.Check());
                } else if (line.StartsWith("screenshot ")) {
                    int maxWidth;
                    // A width that doesn't parse falls back to 1280.
                    if (!int.TryParse(line.Substring(11), out maxWidth)) maxWidth = 1280;
                    send(AgentScreen.Capture(maxWidth));
                } else if (line.StartsWith("input ")) {
                    send(AgentScreen.Input(line.Substring(6)));
                } else if (line == "host-drivers") {
                    send(HostDrivers.List());
                } else if (line.StartsWith("host-drivers-prune ")) {
                    send(HostDrivers.Prune(line.Substring(19)));
                } else if (line.StartsWith("pointer ")) {
                    string result = AgentScreen.Pointer(line.Substring(8));
                    if (result != null) send(result);
                } else if (line == "drag-end") {
                    dragOut.End();
                } else if (line.StartsWith("time ")) {
                    long milliseconds;
                    if (long.TryParse(line.Substring(5), out milliseconds))
                        Log.Write("clock: " + Clock.Set(milliseconds));
                } else if (line == "shutdown" || line == "restart") {
                    bool reboot = line == "restart";
                    Log.Write(reboot ? "restarting, as DrataFen asked" : "shutting down, as DrataFen asked");
                    // shutdown.exe with /r restarts and with /s powers off; /t 0 means no delay.
                    Process.Start(new ProcessStartInfo("shutdown.exe", reboot ? "/r /t 0" : "/s /t 0") { UseShellExecute = false, CreateNoWindow = true });
                } else if (line.StartsWith("displays ")) {
                    // Layout: "displays <sequence> <count>" and then width, height, scale, x and y
                    // for each display, with 1 to 4 displays. "displays 7 2 1920 1080 100 0 0 1280
                    // 800 100 1920 0" has 12 tokens, exactly 2 + 2·5. A bad number anywhere stops
                    // the loop and nothing is applied.
                    string[] parts = line.Substring(9).Split(' ');
                    if (parts.Length >= 2) {
                        int sequence, count;
                        if (int.TryParse(parts[0], out sequence) && int.TryParse(parts[1], out count)
                            && count >= 1 && count <= 4 && parts.Length >= 2 + count * 5) {
                            Displays.Wanted[] wanted = new Displays.Wanted[count];
                            bool valid = true;
                            for (int index = 0; index < count && valid; index++) {
                                // Display i's numbers start at token 2 + 5·i, so display 1 reads
                                // tokens 7 to 11.
                                int at = 2 + index * 5;
                                valid = int.TryParse(parts[at], out wanted[index].Width)
                                    && int.TryParse(parts[at + 1], out wanted[index].Height)
                                    && int.TryParse(parts[at + 2], out wanted[index].Scale)
                                    && int.TryParse(parts[at + 3], out wanted[index].X)
                                    && int.TryParse(parts[at + 4], out wanted[index].Y);
                            }
                            if (valid) Log.Write("displays: " + Displays.Apply(sequence, wanted));
                        }
                    }
                } else if (line.StartsWith("display ")) {
                    // 'display <width> <height> [<scale>]'.
                    string[] parts = line.Substring(8).Split(' ');
                    int width, height;
                    int scale = 0;
                    if (parts.Length >= 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height)) {
                        // The scale is optional and stays 0 when it is missing or doesn't parse.
                        if (parts.Length >= 3) int.TryParse(parts[2], out scale);
                        Log.Write("display: " + Displays.Apply(width, height, scale));
                    }
                } else if (line == "apps-on-mac-ports") {
                    string result = AppsOnMacPorts.Shared.PortsAnswer();
                    send("apps-on-mac-ports " + result);
                    if (result == "restarting") {
                        // The ports driver is restarted once this connection has closed.
                        restartPorts = true;
                        // Leaving Serve makes Run tear this connection down and restart the driver
                        // before reconnecting.
                        return;
                    }
                } else if (line == "restart-desktop") {
                    Log.Write("restarting the desktop, as DrataFen asked");
                    DisplayDriver.RestartDesktop();
                } else if (line == "gpu 3d" || line == "gpu 2d") {
                    DisplayDriver.Request(line == "gpu 3d");
                } else if (line == "update-begin") {
                    updateFolder = ToolsUpdate.Begin();
                } else if (line.StartsWith("update-file ")) {
                    ToolsUpdate.Write(updateFolder, line);
                } else if (line == "update-end") {
                    string folder = updateFolder;
                    updateFolder = null;
                    // An "update-end" without a begin, or a folder without install.cmd, is dropped
                    // without a word.
                    if (folder == null || !File.Exists(Path.Combine(folder, "install.cmd"))) continue;
                    Log.Write("updating DrataFen Tools");
                    try { ToolsUpdate.Install(folder); } catch (Exception failure) { Log.Write("update: " + failure.Message); }
                } else if (line.StartsWith("text ")) {
                    string text = utf8.GetString(Convert.FromBase64String(line.Substring(5)));
                    // Text equal to the last shared text is ignored, so a copy that went one way
                    // doesn't come back as a new one.
                    if ("t:" + text == lastShared) continue;  // don't bounce it back
                    lastShared = "t:" + text;
                    tray.OnUI(delegate {
                        try {
                            // Empty text clears the clipboard instead of setting it.
                            if (text.Length > 0) Clipboard.SetText(text); else Clipboard.Clear();
                        } catch (Exception failure) { Log.Write("clipboard: " + failure.Message); }
                        return 0;
                    });
                    // Don't write our own change straight back out on the next poll.
                    lastSequence = Clipboards.Sequence();
                }
            }
        }

        // Commands DrataFenService forwards over the port DrataFen could not reach.
        private void ServiceSays(string text) {
            // "update <base64 folder>" starts DrataFenTools.exe from that folder with --watch; a
            // folder holding a quote character is passed over, since it would break the quoted
            // argument.
            if (text.StartsWith("update ", StringComparison.Ordinal)) {
                try {
                    string folder = utf8.GetString(Convert.FromBase64String(text.Substring(7)));
                    string tool = Path.Combine(folder, "DrataFenTools.exe");
                    if (File.Exists(tool) && folder.IndexOf('"') < 0) Process.Start(tool, "--watch \"" + folder + "\"");
                } catch (Exception failure) {
                    Log.Write("update: no progress window: " + failure.Message);
                }
            } else if (text.StartsWith("gpu-switched ", StringComparison.Ordinal)) {
                // Expects "gpu-switched <mode> <ticks>", where ticks are a UTC DateTime tick
                // count; any mode other than "3d" counts as 2D.
                string[] parts = text.Split(' ');
                long ticks;
                if (parts.Length != 3 || !long.TryParse(parts[2], out ticks)) return;
                bool threeD = parts[1] == "3d";
                ThreadPool.QueueUserWorkItem(delegate {
                    string detail;
                    try {
                        // Settling may ask for a desktop restart through the callback; either way
                        // a "gpu-settled" line with the detail follows, and both go out as service
                        // requests before later incoming lines are handled.
                        detail = DisplayDriver.SettleInSession(threeD,
                            new DateTime(ticks, DateTimeKind.Utc),
                            delegate { serviceRequests.Enqueue("restart-desktop"); });
                    } catch (Exception failure) {
                        detail = "; the display wasn't settled: " + failure.Message;
                    }
                    serviceRequests.Enqueue("gpu-settled "
                        + Convert.ToBase64String(utf8.GetBytes(detail)));
                });
            }
        }

        // What the guest says on 'hello'.
        internal static string Version() {
            // Reads version.txt beside the executable; an empty value, one with a space, or a read
            // failure gives "unknown", so "hello" stays two tokens.
            try {
                string file = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),
                    "version.txt");
                string version = File.ReadAllText(file).Trim();
                return version.Length > 0 && version.IndexOf(' ') < 0
                    ? version : "unknown";
            } catch {
                return "unknown";
            }
        }

        // 'system <generation> <display-version> <build>', then 'hostname <name>'.
        // Either answer being missing is harmless: it is optional information.
        private static void SendSystem(Action<string> send) {
            string system = SystemVersion();
            if (system != null) send("system " + system);
            try {
                string host = System.Net.Dns.GetHostName();
                // A host name with a space is not sent, and any lookup failure is ignored.
                if (!String.IsNullOrEmpty(host) && host.IndexOf(' ') < 0) send("hostname " + host);
            } catch (Exception) {
            }
        }

        // Builds from 22000 on are Windows 11, whatever the product name says.
        // DisplayVersion when this VM has one, else ReleaseId, else '-'. Always three tokens.
        internal static string SystemVersion() {
            try {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
                    if (key == null) return null;
                    // Example: build "22631", DisplayVersion "23H2" and UBR 3007 give "11 23H2
                    // 22631.3007", since 22631 ≥ 22000.
                    string build = key.GetValue("CurrentBuildNumber") as string
                        ?? key.GetValue("CurrentBuild") as string ?? "";
                    int number;
                    // A build that isn't a number yields null, and no "system" line is sent.
                    if (!Int32.TryParse(build, out number)) return null;
                    string display = (key.GetValue("DisplayVersion") as string
                        ?? key.GetValue("ReleaseId") as string ?? "").Trim();
                    if (display.Length == 0 || display.IndexOf(' ') >= 0) display = "-";
                    object ubr = key.GetValue("UBR");
                    if (ubr is int) build += "." + (int)ubr;
                    return (number >= 22000 ? "11" : "10") + " " + display + " " + build;
                }
            } catch (Exception failure) {
                Log.Write("system version: " + failure.Message);
                return null;
            }
        }

        private string lastShared;
        private int displaysChecked;
        private uint lastSequence;

        /// <summary>
        /// Order of sources: exec progress, unless the previous answer was exec output; then
        /// agentResults, then the broker, then a clipboard change; and exec again when all of those
        /// were empty. With two output lines and one agent result waiting, three polls give output,
        /// result, output.
        /// </summary>
        private string PollAnswer() {
            string progress = streamedLast ? null : executions.Next();
            string result = progress ?? (agentResults.TryDequeue(out result)
                ? result : mcp.Next() ?? ClipboardChange());
            if (result == null && streamedLast) result = executions.Next();
            streamedLast = result != null
                && result.StartsWith("exec-output ", StringComparison.Ordinal);
            return result ?? "idle";
        }

        // Report a copy made in the guest, if there is one.
        private string ClipboardChange() {
            // An unchanged sequence number means no new copy, checked before touching the
            // clipboard on the UI thread.
            uint sequence = Clipboards.Sequence();
            if (sequence == lastSequence) return null;
            lastSequence = sequence;

            string[] files = null;
            string text = null;
            byte[] png = null;
            // The clipboard is read on the UI thread, preferring files, then text, then an image.
            tray.OnUI(delegate {
                try {
                    if (Clipboard.ContainsFileDropList()) {
                        System.Collections.Specialized.StringCollection list = Clipboard.GetFileDropList();
                        files = new string[list.Count];
                        list.CopyTo(files, 0);
                    } else if (Clipboard.ContainsText()) {
                        text = Clipboard.GetText();
                    } else {
                        png = Clipboards.Png();
                    }
                } catch (Exception failure) {
                    Log.Write("clipboard: " + failure.Message);
                }
                return 0;
            });

            long total;
            if (files != null && files.Length > 0) {
                // Clearing lastShared lets a later copy of the same text or image go out again.
                lastShared = null;
                // What we just put there came from the Mac: copying it back would only make two
                // transfer directories for the same file.
                if (transfers.IsFromMac(files)) return null;
                // Files are offered under the sequence number as their id; the answer is "files
                // <sequence> <count> <total bytes>".
                int count = transfers.Offer(sequence.ToString(), files, out total);
                return "files " + sequence + " " + count + " " + total;
            }

            string hash = text != null ? "t:" + text
                : png != null && png.Length <= MaxImage ? "i:" + Clipboards.Digest(png) : null;
            // Equal to what was last shared means nothing to send; this also covers no text and no
            // usable image, where both are null.
            if (hash == lastShared) return null;
            lastShared = hash;

            if (text != null) {
                return "text " + Convert.ToBase64String(utf8.GetBytes(text));
            }
            if (hash != null) {
                return "image " + Convert.ToBase64String(png);
            }
            return null;
        }

        /// <summary>
        /// Handles the put-* lines by their first token and returns the answer line. Bad numbers or
        /// missing tokens throw to Serve, which answers "no".
        /// </summary>
        private string Put(string line) {
            string[] parts = line.Split(' ');
            switch (parts[0]) {
                case "put-begin":
                    // 'put-begin <id> <purpose> <?> <size>': the fourth token is not read here.
                    if (parts.Length < 5) return "no a bad line";
                    return transfers.BeginPut(parts[1], parts[2], long.Parse(parts[4]));
                case "put-dir":
                    transfers.PutFolder(parts[1]);
                    return "ok";
                case "put-file":
                    transfers.PutFile(parts[1],
                        parts.Length > 3 ? long.Parse(parts[3]) : 0);
                    return "ok";
                case "put-data":
                    transfers.PutData(Convert.FromBase64String(parts[1]));
                    return "ok";
                case "put-cancel":
                    transfers.EndPut(true);
                    return "ok";
                case "put-end":
                    string kind;
                    string[] items = transfers.EndPut(false, out kind);
                    // A "drivers" put always goes to the driver installer, even with no items.
                    if (kind == "drivers") return HostDrivers.Install(items);
                    if (items.Length == 0) return "ok";
                    // Items dropped on the Mac window are placed on the guest's desktop.
                    if (kind == "drop") {
                        try {
                            tray.OnUI(delegate { tray.Drop(items); return 0; });
                            Log.Write("dropped " + items.Length
                                + " item(s) from the Mac on the desktop");
                            return "ok";
                        } catch (Exception failure) {
                            // The files go on the clipboard instead, and the first item is
                            // shown in a folder so there is something to see.
                            Log.Write("drop: " + failure.Message
                                + "; the files are on the clipboard");
                            try {
                                // Explorer opens the first item's folder with that item selected;
                                // a failure here is ignored.
                                Process.Start("explorer.exe", "/select,\"" + items[0] + "\"");
                            } catch {
                            }
                        }
                    }
                    // Reached by every kind other than "drivers" with at least one item, including
                    // a drop whose desktop placement failed: the items go on the clipboard as
                    // files.
                    tray.OnUI(delegate {
                        try {
                            Clipboard.SetDataObject(Clipboards.FileData(items), true);
                        } catch (Exception failure) {
                            Log.Write("clipboard: " + failure.Message);
                        }
                        return 0;
                    });
                    // Re-read after our own write, so the next poll doesn't treat these files as a
                    // copy made in the guest.
                    lastSequence = Clipboards.Sequence();
                    // Must not echo these straight back out when the next poll sees a change.
                    lastShared = null;
                    return "ok";
            }
            return "no an unknown line";
        }
    }
}
