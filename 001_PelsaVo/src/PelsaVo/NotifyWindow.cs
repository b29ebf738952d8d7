/*
 * Keeps a small tool window at the lower right of the primary screen that lists waiting listener
 * requests, each with a check box, and routes the user's choice back to host. Listener and server
 * threads call FillOutNotifyWindowServiceList, ShowNotifyWindow, HideNotifyWindow and the TopMost,
 * TopLevel and BringToFront wrappers. Each of these re-enters itself through Invoke on the
 * window's thread before touching controls. Each row keeps its IListenerThread in Tag and its
 * command in the second column, which CheckedRequests filters on. A user close only hides the
 * form, so the same instance lives on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The window that lists the services waiting for the user's approval. Approve hands the
    /// checked requests to host.SendLoginData with their command ("login" or "register"); Cancel
    /// refuses them and closes their connections, so nothing is sent. It hides itself when
    /// nothing waits.
    /// </summary>
    public class NotifyWindow : Form
    {
        /// <summary>
        /// Both button handlers call this directly, so it has to be assigned before the window can
        /// be used.
        /// </summary>
        public PelsaVo.identity.IdentityManagement host;
        public PictureBox pictureBox1;
        public ListView servicelist;
        public Button approvebutton;
        public Button cancelbutton;

        public NotifyWindow()
        {
            this.pictureBox1 = new PictureBox();
            this.servicelist = new ListView();
            this.approvebutton = new Button();
            this.cancelbutton = new Button();
            this.SuspendLayout();
            this.pictureBox1.Dock = DockStyle.Top;
            this.pictureBox1.Height = 8;
            this.servicelist.Location = new Point(8, 16);
            this.servicelist.Size = new Size(304, 120);
            this.servicelist.View = View.Details;
            this.servicelist.CheckBoxes = true;
            this.servicelist.FullRowSelect = true;
            this.servicelist.Columns.Add("Service", 200);
            this.servicelist.Columns.Add("Request", 90);
            this.approvebutton.Location = new Point(156, 144);
            this.approvebutton.Text = "Approve";
            this.approvebutton.Click += new EventHandler(this.approvebutton_Click);
            this.cancelbutton.Location = new Point(237, 144);
            this.cancelbutton.Text = "Cancel";
            this.cancelbutton.Click += new EventHandler(this.cancelbutton_Click);
            this.ClientSize = new Size(320, 176);
            this.Controls.Add(this.servicelist);
            this.Controls.Add(this.approvebutton);
            this.Controls.Add(this.cancelbutton);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            // The window is anchored to the primary screen's working area, not the whole screen,
            // so the taskbar does not cover it. For example, a working area ending at 1920x1040
            // puts the top-left corner at (1590, 830).
            this.Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - 330, Screen.PrimaryScreen.WorkingArea.Bottom - 210);
            this.Text = "Brivinia - requests";
            // Hiding on Shown means a first Show with an empty list closes again at once, while a
            // list filled beforehand keeps the window open.
            this.Shown += new EventHandler(this.NotifyWindow_Shown);
            this.FormClosing += new FormClosingEventHandler(this.NotifyWindow_FormClosing);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Lists the waiting login and register requests; callable from the listener's threads.
        /// </summary>
        public void FillOutNotifyWindowServiceList(ArrayList login, ArrayList register)
        {
            // Invoke blocks the calling thread until the UI thread has refilled the list, so the
            // rows are in place when the call returns.
            if (this.InvokeRequired)
            {
                this.Invoke(new FillOutNotifyWindowServiceList(this.FillOutNotifyWindowServiceList), new object[] { login, register });
                return;
            }
            // Clearing first makes each call a full replacement of the waiting set, and any row
            // the user had unchecked comes back checked.
            servicelist.Items.Clear();
            AddRequests(login, "login");
            AddRequests(register, "register");
        }

        private void AddRequests(ArrayList requests, string command)
        {
            // Every element must be an IListenerThread, because the foreach cast throws
            // InvalidCastException for anything else in the ArrayList. An empty list adds nothing.
            foreach (IListenerThread request in requests)
            {
                ListViewItem item = new ListViewItem(request.GetServiceName());
                item.SubItems.Add(command);
                // The request object rides in Tag so the buttons can act on it later without a
                // lookup.
                item.Tag = request;
                // Rows start checked, so Approve with no changes approves everything listed.
                item.Checked = true;
                servicelist.Items.Add(item);
            }
        }

        /// <summary>
        /// IdentityManagement sets these from the listener's and the server's threads; the
        /// window takes them on its own thread.
        /// </summary>
        public new bool TopMost
        {
            get { return base.TopMost; }
            set
            {
                // Invoke runs the setter synchronously on the UI thread. Because these members use
                // the new modifier, only calls made through a NotifyWindow reference get this
                // marshalling; calls through a Form reference do not.
                if (this.InvokeRequired) this.Invoke(new MethodInvoker(delegate { base.TopMost = value; }));
                else base.TopMost = value;
            }
        }

        public new bool TopLevel
        {
            get { return base.TopLevel; }
            set
            {
                if (this.InvokeRequired) this.Invoke(new MethodInvoker(delegate { base.TopLevel = value; }));
                else base.TopLevel = value;
            }
        }

        public new void BringToFront()
        {
            if (this.InvokeRequired) this.Invoke(new MethodInvoker(base.BringToFront));
            else base.BringToFront();
        }

        public void ShowNotifyWindow()
        {
            if (this.InvokeRequired)
            {
                // Show and the BringToFront below both run on the UI thread. This BringToFront
                // resolves to the wrapper, which then calls base directly.
                this.Invoke(new ShowWindow(this.ShowNotifyWindow));
                return;
            }
            this.Show();
            this.BringToFront();
        }

        /// <summary>
        /// Hides the window once no request waits.
        /// </summary>
        public void HideNotifyWindow()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new HideWindow(this.HideNotifyWindow));
                return;
            }
            // Only an empty list hides the window. Neither button handler removes rows itself, so
            // the window goes away only once a FillOutNotifyWindowServiceList call has left the
            // list empty.
            if (servicelist.Items.Count == 0) this.Hide();
        }

        private IListenerThread[] CheckedRequests(string command)
        {
            List<IListenerThread> list = new List<IListenerThread>();
            foreach (ListViewItem item in servicelist.CheckedItems)
            {
                // A null command takes every checked row. Otherwise the second column, "login" or
                // "register" as AddRequests wrote it, must match exactly.
                if (command == null || item.SubItems[1].Text == command) list.Add((IListenerThread)item.Tag);
            }
            return list.ToArray();
        }

        private void approvebutton_Click(object sender, EventArgs e)
        {
            // The two groups are sent in separate calls so each goes with its own command. An
            // empty array is still passed when nothing of that kind is checked.
            host.SendLoginData(CheckedRequests("login"), "login");
            host.SendLoginData(CheckedRequests("register"), "register");
            HideNotifyWindow();
        }

        private void cancelbutton_Click(object sender, EventArgs e)
        {
            // A null command selects every checked row whatever its command; unchecked rows stay
            // waiting.
            foreach (IListenerThread request in CheckedRequests(null))
            {
                // A listener thread sends its login data for any command, so only the Brivinia
                // confirmation is told of the refusal.
                if (request is IdentityRequests) request.SendData("cancel");
                // The socket is closed after the optional "cancel" message, so that message is
                // written before the connection drops.
                request.CloseSocket();
                host.RemoveLoginRequestFromList(request);
            }
            HideNotifyWindow();
        }

        private void NotifyWindow_Shown(object sender, EventArgs e)
        {
            HideNotifyWindow();
        }

        private void NotifyWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close, such as the title-bar button or Alt+F4, is turned into a hide.
            // Closes for other reasons, such as application exit or Windows shutdown, go through
            // so the process can end.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
