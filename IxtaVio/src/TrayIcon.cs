using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Utilities;

namespace IxtaVio
{
    /// <summary>
    /// The program's main surface: the icon in the tray and its menu.
    /// </summary>
    class TrayIcon
    {
        private NotifyIcon notifyIcon;
        internal ContextMenuStrip menu;
        private ToolStripMenuItem autostartMenuItem;
        private SynchronizationContext context;
        private Thread thread;

        public TrayIcon()
        {
            menu = new ContextMenuStrip();
            menu.Items.Add("Block List...", null, new EventHandler(blockListMenuItem_Click));
            autostartMenuItem = new ToolStripMenuItem("Start with Windows", null, new EventHandler(autostartMenuItem_Click));
            menu.Items.Add(autostartMenuItem);
            menu.Items.Add("Change Password...", null, new EventHandler(changePasswordMenuItem_Click));
            menu.Items.Add("Exit", null, new EventHandler(exitMenuItem_Click));
            menu.Opening += new System.ComponentModel.CancelEventHandler(menu_Opening);
            context = SynchronizationContext.Current;
            thread = Thread.CurrentThread;

            notifyIcon = new NotifyIcon();
            // A placeholder icon.
            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = "IxtaVio";
            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.Visible = true;

            Program.client.ClientConnected(Process.GetCurrentProcess().Id, true);
            Program.client.ExitOnDisconnect(true);

            Thread checkThread = new Thread(new ThreadStart(checkRegistryThread));
            checkThread.IsBackground = true;
            checkThread.Start();
        }

        private void checkRegistryThread()
        {
            CheckRegistry checkRegistry = new CheckRegistry();
            checkRegistry.checkBrowserHelperObject();
            checkRegistry.checkShellServiceObjectDelayLoad();
            checkRegistry.checkAppInitDlls();
            checkRegistry.checkServices();
        }

        private void menu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            autostartMenuItem.Checked = Program.client.GetAutostart();
        }

        private void blockListMenuItem_Click(object sender, EventArgs e)
        {
            List<BlockInfo> block_list;

            do
            {
                block_list = Program.client.GetBlockList();
            } while (block_list == null);

            BlockForm form = new BlockForm(block_list);
            if (DialogResult.OK == form.ShowDialog())
            {
                Program.client.SetBlockList(form.BlockInfoList);
            }
        }

        private void autostartMenuItem_Click(object sender, EventArgs e)
        {
            Program.client.SetAutostart(!autostartMenuItem.Checked);
        }

        private void changePasswordMenuItem_Click(object sender, EventArgs e)
        {
            new ChangePasswordForm().ShowDialog();
        }

        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            Program.client.ClientDisconnected(Process.GetCurrentProcess().Id);
            DoShutdown(null);
        }

        /// <summary>
        /// The service's kill message, on the client's read thread.
        /// </summary>
        public void StartShutdown()
        {
            DoShutdown(null);
        }

        /// <summary>
        /// Removes the icon and ends the message loop, so the program ends: on the thread that
        /// made the tray, whichever thread asks.
        /// </summary>
        public void DoShutdown(object state)
        {
            if (Thread.CurrentThread != thread)
            {
                context.Post(DoShutdown, state);
                return;
            }
            notifyIcon.Visible = false;
            Application.Exit();
        }

        /// <summary>
        /// Asks the user about a block request from the service, on a thread of its own, and
        /// sends the answer back.
        /// </summary>
        public void UACThread(object state)
        {
            BlockRequest blockRequest = (BlockRequest)state;

            UACDialog.UACDialog dialog = new UACDialog.UACDialog();
            dialog.Screen = Screen.PrimaryScreen;
            dialog.UACDialogType = IxtaVio.UACDialog.UACDialogType.DriverBlock;
            dialog.BlockRequest = blockRequest;

            BlockResult blockResult = new BlockResult();
            blockResult.processId = blockRequest.processId;
            blockResult.block = dialog.ShowDialog() != DialogResult.OK;
            Program.client.SendBlockResult(blockResult);
        }
    }
}
