/*
 * Runs the tray icon and its menu on the thread that runs the message loop. It owns a hidden
 * control through which other threads reach that thread: OnUI waits for the result, SetConnected
 * does not. The constructor starts the connection loop on a background thread and starts the
 * shared ports component.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DrataFen {
    internal sealed class TrayContext : ApplicationContext {
        private readonly NotifyIcon icon;
        private readonly ToolStripMenuItem status;
        /// <summary>
        /// Hidden control whose handle ties Invoke and BeginInvoke to the thread that created it.
        /// </summary>
        private readonly Control ui = new Control();
        private readonly Connection connection;

        public TrayContext() {
            // The window the listener marshals clipboard work onto must exist here, on the
            // thread that runs the message loop.
            IntPtr handle = ui.Handle;

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem heading = new ToolStripMenuItem("DrataFen Tools");
            heading.Enabled = false;
            heading.Font = new Font(heading.Font, FontStyle.Bold);
            menu.Items.Add(heading);
            status = new ToolStripMenuItem("Waiting for DrataFen…");
            status.Enabled = false;
            menu.Items.Add(status);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Open Shared Folders",
                null, (sender, e) => OpenSharedFolders()));
            menu.Items.Add(new ToolStripMenuItem("About DrataFen Tools",
                null, (sender, e) => ShowAbout()));

            icon = new NotifyIcon();
            icon.Icon = LoadIcon();
            icon.Text = "DrataFen Tools";
            icon.ContextMenuStrip = menu;
            icon.Visible = true;
            icon.MouseClick += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) OpenSharedFolders();
            };

            connection = new Connection(this);
            Thread thread = new Thread(connection.Run);
            // A background thread does not keep the process alive once the message loop ends.
            thread.IsBackground = true;
            thread.Name = "DrataFen";
            thread.Start();
            AppsOnMacPorts.Shared.Start();
        }

        private static Icon LoadIcon() {
            try {
                // Uses the executable's own icon, or the generic application icon if that fails.
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch {
                return SystemIcons.Application;
            }
        }

        // The clipboard belongs to the thread that created this window.
        public T OnUI<T>(Func<T> work) {
            // Invoke blocks until the work has run on the UI thread and rethrows any exception it
            // raised, which is how Put's drop fallback sees a failed placement.
            return (T)ui.Invoke(work);
        }

        // Places items dropped from the Mac on the desktop and shows them.
        public void Drop(string[] paths) {
            DesktopFiles.Show(DesktopFiles.Place(paths));
        }

        public void SetConnected(bool connected) {
            // BeginInvoke doesn't wait, so the connection thread is never held up by the menu
            // update.
            ui.BeginInvoke(new Action(delegate {
                status.Text = connected ? "Connected to DrataFen" : "Waiting for DrataFen…";
                icon.Text = connected ? "DrataFen Tools: connected" : "DrataFen Tools: waiting for DrataFen";
            }));
        }

        // Clicking the tray icon or its menu item opens the shared folders drive.
        private static void OpenSharedFolders() {
            string drive = AgentResume.SharedDrive();
            if (drive != null) {
                try {
                    Process.Start("explorer.exe", drive);
                    return;
                } catch {
                    // fall through to the message below
                }
            }
            // Shows the drive's own note when there is one, else a general hint about adding
            // shared folders.
            MessageBox.Show(
                SharedFoldersDrive.Note() ?? "There are no shared folders. Add folders in "
                + "the VM's settings in DrataFen on your Mac. They show up here as a drive.",
                "DrataFen Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void ShowAbout() {
            MessageBox.Show(String.Format(
                "DrataFen Tools {0}\n\n" +
                "Shares the clipboard with your Mac, fits Windows to DrataFen's window, and opens " +
                "the Mac folders you share with this VM.\n\n" +
                "Its drivers come from the virtio-win project (Red Hat, BSD licence), and its " +
                "3D driver is UTM's Triton, with OpenGL from Mesa. Shared folders use WinFsp. " +
                "Old 2D games run with cnc-ddraw (MIT licence).",
                Connection.Version()),
                "About DrataFen Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void Dispose(bool disposing) {
            // Disposing the NotifyIcon takes it out of the notification area.
            if (disposing) icon.Dispose();
            base.Dispose(disposing);
        }
    }
}
