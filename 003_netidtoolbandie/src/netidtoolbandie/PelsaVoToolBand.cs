/*
 * Runs Internet Explorer's password-manager band. When the band is sited it makes an RSA key pair
 * that every Brivinia call from it uses, starts an agent and hooks the browser's page events. Each
 * finished page is captured as a snapshot of its input fields, and pages with a password field get
 * a CheckingThread lookup. Form submission compares the fields against that snapshot to offer
 * saving. The two buttons and Brivinia's callbacks bind field names, and results from worker
 * threads come back to the band's thread through BeginInvoke.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using SHDocVw;

namespace netidtoolbandie {
    using PelsaVoStructuresDLL;

    /// <summary>
    /// The band that Internet Explorer loads: fills the login forms of its pages from Brivinia,
    /// offers to save login data typed into them and binds a page's login and password fields.
    /// </summary>
    public class PelsaVoToolBand : UserControl {
        /// <summary>
        /// Flags that code outside the band sets from its checking results, and that
        /// checktimer_Tick reads on the band's thread.
        /// </summary>
        public bool timercheck;
        public bool logindatafordomainexist;
        public bool logindatanotrecognized;
        /// <summary>
        /// Each CheckPage call appends its thread here.
        /// </summary>
        public List<CheckingThread> threadsarray = new List<CheckingThread>();

        private SHDocVw.WebBrowser Explorer;
        private string _PublicKey;
        private string _PrivateKey;
        private AgentThread agent;
        /// <summary>
        /// Name, type and value of every input as of the last page load or fill; BeforeNavigate2
        /// checks it to tell a typed password from a filled one.
        /// </summary>
        private FormInputElements elements = new FormInputElements();
        /// <summary>
        /// Field names marked with the buttons; both are reset to null on every page load and after
        /// each bind.
        /// </summary>
        private string bindlogin;
        private string bindpassword;
        private System.Windows.Forms.Timer checktimer = new System.Windows.Forms.Timer();

        public PelsaVoToolBand() {
            Button loginbutton = new Button();
            loginbutton.Text = netidstrings._Text_BindLogin;
            loginbutton.Click += new EventHandler(loginbutton_Click);
            Button passwordbutton = new Button();
            passwordbutton.Text = netidstrings._Text_BindPassword;
            passwordbutton.Left = loginbutton.Right;
            passwordbutton.Click += new EventHandler(passwordbutton_Click);
            Controls.Add(loginbutton);
            Controls.Add(passwordbutton);
            Height = loginbutton.Height;
            // Ticks every 500 ms on the UI thread, so the message box in checktimer_Tick and the
            // agent restart both run there.
            checktimer.Interval = 500;
            checktimer.Tick += new EventHandler(checktimer_Tick);
        }

        /// <summary>
        /// Internet Explorer hands the band its browser when it loads the band, and null when it
        /// unloads it.
        /// </summary>
        public void SetSite(object pUnkSite) {
            // The old site is torn down before Explorer is replaced, because the handlers must be
            // removed from the browser they were added to.
            if (agent != null) {
                checktimer.Stop();
                agent.Disconnect();
                Explorer.DocumentComplete -= new DWebBrowserEvents2_DocumentCompleteEventHandler(Explorer_DocumentComplete);
                Explorer.BeforeNavigate2 -= new DWebBrowserEvents2_BeforeNavigate2EventHandler(Explorer_BeforeNavigate2);
                agent = null;
            }
            Explorer = pUnkSite as SHDocVw.WebBrowser;
            // A null site means the band is unloading: it stays detached with the timer stopped.
            if (Explorer == null)
                return;
            // A fresh key pair is made for each site and shared by the agent, the checking threads
            // and Send.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            _PublicKey = rsa.ToXmlString(false);
            _PrivateKey = rsa.ToXmlString(true);
            agent = new AgentThread(_PublicKey, _PrivateKey);
            agent.host = this;
            Explorer.DocumentComplete += new DWebBrowserEvents2_DocumentCompleteEventHandler(Explorer_DocumentComplete);
            Explorer.BeforeNavigate2 += new DWebBrowserEvents2_BeforeNavigate2EventHandler(Explorer_BeforeNavigate2);
            checktimer.Start();
        }

        /// <summary>
        /// Keeps one agent connected to Brivinia, and tells what the checking threads found.
        /// </summary>
        private void checktimer_Tick(object sender, EventArgs e) {
            // The agent is restarted on the next tick whenever it is no longer active.
            if (!agent.isactive)
                agent.StartAgent();
            if (!timercheck)
                return;
            // Clearing timercheck first means each report is shown only once.
            timercheck = false;
            if (logindatanotrecognized) {
                logindatanotrecognized = false;
                MessageBox.Show(netidstrings._Text_NotRecognizedElement, netidstrings._Caption_Error);
            }
        }

        private void Explorer_DocumentComplete(object pDisp, ref object URL) {
            elements.ClearElements();
            foreach (HTMLInputElement input in Explorer.Document.inputs)
                elements.AddElement(input.name, input.type, input.value);
            bindlogin = null;
            bindpassword = null;
            // The marks are dropped because their names belong to the previous page.
            CheckPage();
        }

        /// <summary>
        /// Asks Brivinia for the login data of a page with a password field.
        /// </summary>
        private void CheckPage() {
            // Pages without any password field get no lookup.
            if (elements.GetNumOfElements("password") == 0)
                return;
            logindatafordomainexist = false;
            logindatanotrecognized = false;
            // Only the host part of the location, without scheme or path, is sent as the domain to
            // look up.
            CheckingThread check = new CheckingThread(_PublicKey, _PrivateKey, new Uri(Explorer.LocationURL).Host);
            check.host = this;
            check.locationurl = Explorer.LocationURL;
            check.textfields = elements.GetElementsByType("text");
            check.passfields = elements.GetElementsByType("password");
            threadsarray.Add(check);
            check.TryConnect();
        }

        public void FillFormEvent(PelsaVoServerAttribute[] attributes) {
            BeginInvoke(new MethodInvoker(delegate {
                foreach (PelsaVoServerAttribute attr in attributes) {
                    // ReturnField holds the value as UTF-8 bytes.
                    string value = Encoding.UTF8.GetString(attr.ReturnField);
                    foreach (HTMLInputElement input in Explorer.Document.inputs) {
                        if (input.name == attr.RequestedField)
                            input.value = value;
                    }
                    // The snapshot takes the filled value, so a password Brivinia filled is not
                    // later offered for saving as if typed.
                    elements.ChangeValue(attr.RequestedField, value);
                }
            }));
        }

        /// <summary>
        /// Brivinia's "Try login again".
        /// </summary>
        public void LoginAgain() {
            // Marshalled to the band's thread because CheckPage reads the page's fields.
            BeginInvoke(new MethodInvoker(CheckPage));
        }

        /// <summary>
        /// Brivinia's "Add domain": binds the marked fields, or else the page's first login and
        /// password field.
        /// </summary>
        public void AddDomain() {
            BeginInvoke(new MethodInvoker(delegate {
                // With nothing marked, this takes the first text field and the first password
                // field, index 0 of each type.
                Bind(bindlogin ?? elements.GetElementName(0, "text"), bindpassword ?? elements.GetElementName(0, "password"));
            }));
        }

        /// <summary>
        /// A form is submitted: a password typed since the page loaded or was filled is offered for
        /// saving, with the first filled text field as its login.
        /// </summary>
        private void Explorer_BeforeNavigate2(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel) {
            HTMLInputElement login = null;
            HTMLInputElement password = null;
            foreach (HTMLInputElement input in Explorer.Document.inputs) {
                // Empty fields are skipped, so the login is the first text field with a value.
                if (input.value == "")
                    continue;
                if (login == null && input.type.ToLower() == "text")
                    login = input;
                // Type is compared in lower case. A password is taken only if its value differs
                // from the snapshot, meaning the user changed it.
                if (password == null && input.type.ToLower() == "password" && elements.HasValueChange(input.name, input.type, input.value))
                    password = input;
            }
            // Nothing is sent unless both fields were found and the user answers Yes.
            if (login == null || password == null || MessageBox.Show(netidstrings._Text_SaveLoginData, "", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            // The values and the flag are copied now, so the worker thread sends what the page
            // held at submission.
            string loginname = login.name, loginvalue = login.value, passname = password.name, passvalue = password.value;
            string domain = new Uri(Explorer.LocationURL).Host, url = Explorer.LocationURL;
            bool exist = logindatafordomainexist;
            Send(b => b.SaveLoginDataFromSite(loginname, loginvalue, passname, passvalue, domain, url, true, exist));
        }

        private void loginbutton_Click(object sender, EventArgs e) {
            bindlogin = ActiveElementName();
            BindMarked();
        }

        private void passwordbutton_Click(object sender, EventArgs e) {
            bindpassword = ActiveElementName();
            BindMarked();
        }

        private string ActiveElementName() {
            HTMLInputElement input = Explorer.Document.activeElement;
            return input == null ? null : input.name;
        }

        private void BindMarked() {
            // Binding waits until both a login and a password field are marked, in either order.
            if (bindlogin == null || bindpassword == null)
                return;
            Bind(bindlogin, bindpassword);
            bindlogin = null;
            bindpassword = null;
        }

        /// <summary>
        /// Sends the login and password field names for the page's URL (saveloginurldata).
        /// </summary>
        private void Bind(string loginname, string passname) {
            string domain = new Uri(Explorer.LocationURL).Host, url = Explorer.LocationURL;
            // AddDomain is only tried once the public key exchange succeeds; a failure there
            // counts as not saved.
            Send(b => b.GetPublicKey(true) && b.AddDomain(loginname, passname, domain, url));
        }

        /// <summary>
        /// Runs a call of the connection bridge off the browser's thread, with the band's keys, and
        /// reports whether Brivinia saved.
        /// </summary>
        private void Send(Func<netidconnectionbridge.ServerOperation, bool> call) {
            // The bridge is made and keyed here and then used only by the new thread, so the
            // browser never waits on the connection.
            netidconnectionbridge.ServerOperation bridge = new netidconnectionbridge.ServerOperation();
            bridge.SetCryptPublicKey(_PublicKey);
            bridge.SetCryptPrivateKey(_PrivateKey);
            new Thread(delegate () {
                // If the connection fails, the call is skipped and the result is false.
                bool saved = bridge.ConnectToServer() && call(bridge);
                bridge.DisconectFromServer();
                // The outcome is reported through BeginInvoke so the message box appears on the
                // band's thread.
                BeginInvoke(new MethodInvoker(delegate {
                    if (saved)
                        MessageBox.Show(netidstrings._Text_LoginDataSaved, netidstrings._Caption_OK);
                    else
                        MessageBox.Show(netidstrings._Text_LoginDataNotSaved, netidstrings._Caption_Error);
                }));
            }).Start();
        }
    }
}
