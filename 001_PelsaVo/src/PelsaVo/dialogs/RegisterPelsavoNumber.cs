/*
 * Walks the user through registration in a fixed order. Load lists the eligible identities and the
 * servers from the updater web service. Connect opens a ServerOperation to the chosen server and
 * fetches the code picture and the domains. On Register, CheckInput checks the number, registers
 * it and stores the returned access file. The connection lives in so between these steps and is
 * dropped on reconnect, after success, or when the form closes. Register before a successful
 * Connect is refused without a message.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PelsaVo.Globalization;
using PelsaVo.identity;

namespace PelsaVo
{
    /// <summary>
    /// Registers a PelsaVo number for an identity: the server comes from the web services' list,
    /// the number is chosen under one of the server's domains, and the code drawn in the
    /// server's picture is typed back.
    /// </summary>
    public class RegisterPelsavoNumber : BriviniaDialog
    {
        public IdentityManagement _IdManagement;
        public ComboBox identitylist;
        public ComboBox serverlist;
        public Button connectbutton;
        public PictureBox codepicture;
        public TextBox code;
        public ComboBox domainlist;
        public TextBox number;
        public TextBox mail;
        /// <summary>
        /// This is null until Connect succeeds, and null again after a failed Connect or a
        /// completed registration. CheckInput relies on that to refuse Register.
        /// </summary>
        private PelsaVo.server.ServerOperation so;

        public RegisterPelsavoNumber()
        {
            this.Text = "Register a PelsaVo number";
            identitylist = AddRow("Identity:", new ComboBox());
            identitylist.DropDownStyle = ComboBoxStyle.DropDownList;
            serverlist = AddRow("Server:", new ComboBox());
            connectbutton = AddRow(null, new Button());
            connectbutton.Text = "Connect";
            connectbutton.Click += delegate { Connect(); };
            codepicture = AddRow("Code:", new PictureBox(), 50);
            code = AddRow("Type the code:", new TextBox());
            domainlist = AddRow("Domain:", new ComboBox());
            domainlist.DropDownStyle = ComboBoxStyle.DropDownList;
            number = AddRow("Number:", new TextBox());
            mail = AddRow("E-mail:", new TextBox());
            refusal = null;
            AddButtons("Register", "Cancel");
            this.Load += new EventHandler(this.RegisterPelsavoNumber_Load);
            // Disconnects a connection left open when the user cancels or closes part-way.
            this.FormClosed += delegate { if (so != null) so.Disconect(); };
        }

        private void RegisterPelsavoNumber_Load(object sender, EventArgs e)
        {
            foreach (Identity id in _IdManagement._IdentityList)
            {
                // Only non-virtual identities whose number is null or empty are offered, so an
                // identity that already has a number does not appear.
                if ((id.PelsaVoNumber == null || id.PelsaVoNumber == "") && !id.isvirtual) identitylist.Items.Add(id.IdentityName);
            }
            if (identitylist.Items.Count > 0) identitylist.SelectedIndex = 0;
            // A failing web service only leaves serverlist empty. The list keeps the editable
            // drop-down style, so a server can still be typed by hand.
            try
            {
                PelsaVo.netidwebupdater1.PelsaVoUpdater updater = new PelsaVo.netidwebupdater1.PelsaVoUpdater();
                serverlist.Items.AddRange(updater.GetPelsaVoServerList());
                updater.Dispose();
                if (serverlist.Items.Count > 0) serverlist.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Connects to the chosen server, shows its code picture and lists its domains.
        /// </summary>
        public void Connect()
        {
            // Any earlier connection is closed first, so each Connect starts a fresh session.
            if (so != null) so.Disconect();
            so = new PelsaVo.server.ServerOperation();
            // Both the connection and the key exchange must succeed. The server text is passed as
            // both arguments.
            if (so.ConnectToServer(serverlist.Text, serverlist.Text) && so.GetPublicKey())
            {
                // BeginRegister gives the picture whose code the user types into code.
                codepicture.Image = so.BeginRegister();
                domainlist.Items.Clear();
                string[] domains = so.GetAvailableDomains();
                if (domains != null) domainlist.Items.AddRange(domains);
                if (domainlist.Items.Count > 0) domainlist.SelectedIndex = 0;
            }
            else
            {
                // Resetting to null makes CheckInput refuse Register until a later Connect works.
                so = null;
                MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_OperationFailed"), this.Text);
            }
        }

        /// <summary>
        /// Registers the number; the identity gets its number, server password, access file and
        /// expiry date.
        /// </summary>
        protected override bool CheckInput()
        {
            Identity id = _IdManagement.GetIDByName(identitylist.Text);
            // Each missing piece keeps the dialog open without a message.
            if (so == null || id == null || number.Text == "" || code.Text == "") return false;
            // The full number joins the typed number and the chosen domain with '#'; for example,
            // "12345" and "example.org" give "12345#example.org".
            string full = number.Text + "#" + domainlist.Text;
            // Availability is checked before Register, so a taken number does not use up the typed
            // code.
            if (!so.CheckNumberAvailable(full))
            {
                MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_NumberTaken"), this.Text);
                return false;
            }
            PelsaVoStructures.PelsaVoAuthHost authhost = new PelsaVoStructures.PelsaVoAuthHost();
            authhost.AuthHostIP = serverlist.Text;
            authhost.AuthHostDomain = domainlist.Text;
            byte[] accessfile = so.Register(full, code.Text, "", id, authhost, mail.Text, "202");
            // A null result means the server refused; anything else is the access file's content.
            if (accessfile == null)
            {
                MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_RegistrationRefused"), this.Text);
                // A refusal fetches a fresh picture and clears the typed code, so the next attempt
                // uses the new picture's code.
                codepicture.Image = so.BeginRegister();
                code.Text = "";
                return false;
            }
            // The file is written before disconnecting. If writing throws, so stays set and the
            // FormClosed handler disconnects it.
            File.WriteAllBytes(id.AccessFilePath, accessfile);
            so.Disconect();
            so = null;
            // This is called only once the access file exists at id.AccessFilePath.
            id.ConnectToServer();
            return true;
        }
    }
}
