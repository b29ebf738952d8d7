/*
 * Lays out a tall form of rows for one login record plus three editable lists, and on OK copies
 * the list contents back into hostid. Before showing it, the caller sets hostid and selectedindex
 * and fills servicetypebox and the three lists with items of the matching Tag types. After OK, the
 * caller reads the text fields itself. Domains can be typed in and removed, but URLs and
 * permission entries can only be removed. ismodified records whether any permission entry was
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PelsaVoStructures;

namespace PelsaVo
{
    /// <summary>
    /// Adds or edits login data (hostid) of an identity. The service, login and password fields
    /// are read by the caller; the domains, login URLs and permission entries are edited here and
    /// go into hostid when the dialog is closed with OK. Removing a permission entry sets
    /// ismodified.
    /// </summary>
    public class AddNewLoginData : BriviniaDialog
    {
        public PelsaVoLoginData hostid;
        public PelsaVo.identity.Identity identity;
        public Label header;
        public TextBox servicename;
        public ComboBox servicetypebox;
        public TextBox servicetypename;
        public TextBox servicedescription;
        public TextBox logintext;
        public TextBox passwordtext;
        /// <summary>
        /// This index is applied to servicetypebox on Load. It is ignored when it lies beyond the
        /// items the caller added; for example, 3 with only two types leaves no selection.
        /// </summary>
        public int selectedindex = 0;
        public ListView domainslist;
        public TextBox newdomain;
        public ListView urllist;
        public ListView permisionslist;
        public bool ismodified = false;

        public AddNewLoginData()
        {
            this.Text = "Add login data";
            this.ClientSize = new Size(420, 100);
            header = AddLabel("Login data for a site or a program");
            servicename = AddRow("Service name (the site's domain):", new TextBox());
            servicetypebox = AddRow("Service type:", new ComboBox());
            servicetypename = AddRow("Or a new service type:", new TextBox());
            servicedescription = AddRow("Description:", new TextBox());
            logintext = AddRow("Login:", new TextBox());
            passwordtext = AddRow("Password:", new TextBox());
            domainslist = AddList("Domains:", "Domain");
            newdomain = AddRow(null, new TextBox());
            // The box is shortened by 176 pixels so the Add and Remove buttons fit on the same
            // row, at 8 and 96 pixels past its new right edge.
            newdomain.Width -= 176;
            AddListButton("Add", newdomain.Right + 8, newdomain.Top - 1, new EventHandler(this.adddomain_Click));
            AddListButton("Remove", newdomain.Right + 96, newdomain.Top - 1, delegate { RemoveSelected(domainslist); });
            urllist = AddList("Login URLs:", "URL");
            // top is the base dialog's running layout position after the list. The button is
            // placed there, and adding 30 reserves its row so the next list starts below it.
            AddListButton("Remove", 12, top, delegate { RemoveSelected(urllist); });
            top += 30;
            permisionslist = AddList("Permission pointers given:", "PelsaVo number");
            permisionslist.Columns.Add("Expires", 140);
            // The |= keeps ismodified true once any removal has happened. A click with nothing
            // selected returns false and leaves the flag as it was.
            AddListButton("Remove", 12, top, delegate { ismodified |= RemoveSelected(permisionslist); });
            top += 30;
            AddButtons("OK", "Cancel");
            // Selecting on Load rather than in the constructor lets the caller fill servicetypebox
            // and set selectedindex after construction.
            this.Load += delegate
            {
                if (selectedindex < servicetypebox.Items.Count) servicetypebox.SelectedIndex = selectedindex;
            };
        }

        private ListView AddList(string label, string column)
        {
            ListView list = new ListView();
            list.View = View.Details;
            list.FullRowSelect = true;
            list.Columns.Add(column, 220);
            // Every list is 70 pixels tall with one 220-pixel column. Further columns are added by
            // the caller, as permisionslist does.
            return AddRow(label, list, 70);
        }

        private void AddListButton(string text, int x, int y, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.Location = new Point(x, y);
            button.Click += click;
            this.Controls.Add(button);
        }

        private void adddomain_Click(object sender, EventArgs e)
        {
            // Only empty text is refused; the same domain typed twice is listed twice.
            if (newdomain.Text == "") return;
            ListViewItem item = new ListViewItem(newdomain.Text);
            // Tag holds the string that CheckInput copies into hostid.Domains.
            item.Tag = newdomain.Text;
            domainslist.Items.Add(item);
            newdomain.Text = "";
        }

        private static bool RemoveSelected(ListView list)
        {
            // This is computed before the removal loop, whose removals empty the selection.
            bool removed = list.SelectedItems.Count > 0;
            foreach (ListViewItem item in list.SelectedItems) list.Items.Remove(item);
            return removed;
        }

        /// <summary>
        /// Puts the edited domains, URLs and permission entries into hostid.
        /// </summary>
        protected override bool CheckInput()
        {
            // Each list becomes an array, or null when empty, so hostid never gets a zero-length
            // array for these three fields.
            List<string> domains = new List<string>();
            foreach (ListViewItem item in domainslist.Items) domains.Add((string)item.Tag);
            hostid.Domains = domains.Count > 0 ? domains.ToArray() : null;
            List<PelsaVoLoginURL> urls = new List<PelsaVoLoginURL>();
            // urllist items must carry PelsaVoLoginURL tags, because any other Tag type makes this
            // cast throw.
            foreach (ListViewItem item in urllist.Items) urls.Add((PelsaVoLoginURL)item.Tag);
            hostid.LoginUrls = urls.Count > 0 ? urls.ToArray() : null;
            List<PelsaVoPermisionEntry> entries = new List<PelsaVoPermisionEntry>();
            foreach (ListViewItem item in permisionslist.Items) entries.Add((PelsaVoPermisionEntry)item.Tag);
            hostid.PermisionEntries = entries.Count > 0 ? entries.ToArray() : null;
            // Always accepts. The text fields are not checked here and are left for the caller to
            // read.
            return true;
        }
    }
}
