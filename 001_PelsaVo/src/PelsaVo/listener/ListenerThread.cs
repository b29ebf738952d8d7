/*
 * Runs one client connection on its own thread. It reads messages that end with the </EOT> marker
 * from the socket and unwraps each one from an XML transport envelope, decrypting and verifying it
 * once a peer key is known. It then deserializes the command inside and dispatches it by name.
 * Handlers store or look up login data through the shared IdentityManagement object, sometimes
 * after asking the user in a dialog, and reply with short text such as OK or ERR, or with an XML
 * command wrapped by PrepareTrasport. Login requests are only queued: PrepareLogin and
 * LoginFromUrl register this object with IdentityManagement, and the credentials go out later when
 * the public SendData(string) is called. The getpublickey exchange fills the peer key and cipher
 * choices that DecryptProtocol and PrepareTrasport read, and the receive loop ends when a handler
 * returns false, the peer closes, or reading or parsing fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using System.Text;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace PelsaVo.listener
{
    /// <summary>
    /// Each instance owns one accepted socket and the state of one conversation. Fields written by
    /// one command handler are read by later handlers on the same connection. The public members
    /// are the ones other classes can reach, for instance after AddAgent or AddLoginRequestToList
    /// hands this object to IdentityManagement.
    /// </summary>
    public class ListenerThread : IListenerThread
    {
        /// <summary>
        /// This side's key pair, as strings handed to ServerCryptography. _PublicKey is sent to the
        /// peer in the getpublickey reply, and _PrivateKey decrypts the envelope key of incoming
        /// messages and signs outgoing ones. Both are public and only read in this class, so they
        /// have to be assigned from outside before a getpublickey exchange.
        /// </summary>
        public string _PublicKey;
        public string _PrivateKey;
        /// <summary>
        /// The peer's public key from getpublickey, null until then. A non-empty value is the
        /// single switch that makes DecryptProtocol accept encrypted messages and PrepareTrasport
        /// encrypt replies. While it is null or empty, replies go out as plain XML.
        /// </summary>
        private string _ServerPublicKey = null;

        /// <summary>
        /// Cipher choices the peer announced in getpublickey, parsed from integer text; until then
        /// they hold the enums' default values. PrepareTrasport and DecryptProtocol both branch on
        /// them, and a value matched by neither switch gives no output data.
        /// </summary>
        private PelsaVoStructures.AsymCryptMethod _ServerAsymetricCryptMethod;
        private PelsaVoStructures.CryptMethod _ServerSymetricCryptMethod;
        private PelsaVo.identity.IdentityManagement _idmanagement = null;
        public Socket _worksocket;
        /// <summary>
        /// Names of requests waiting to be answered through SendData(string). PrepareLogin and
        /// LoginFromUrl append "login", and CheckCommandExist searches the list. This class only
        /// appends to it, so the same name can appear several times on a long connection.
        /// </summary>
        public ArrayList commandsList;
        /// <summary>
        /// The request that SendData(string) answers. PrepareLogin fills it with ServiceUID
        /// "application" and a Login command, and LoginFromUrl fills it with an empty ServiceUID.
        /// After an answer, SendData(string) replaces it with a request carrying only ServiceName.
        /// </summary>
        public PelsaVoStructures.PelsaVoServiceRequest ServiceRequest;
        public bool isactive;
        /// <summary>
        /// Used as a mode flag by SendData(string). PrepareLogin and LoginFromUrl set it to a fresh
        /// empty command so the next call answers from the stored domain or URL data.
        /// SendData(string) sets it back to null after building a getloginfromurl reply, so a
        /// further call takes the Login-command branch instead.
        /// </summary>
        private PelsaVoStructures.PelsaVoServerCommand logincommand;
        /// <summary>
        /// The login entry whose credentials were last handed to the peer, set by Login and
        /// RememberLoggedInData. getadditionaldata reads from it and saveadditionaldata writes to
        /// it without asking the user. It stays null until a login has been served on this
        /// connection.
        /// </summary>
        private PelsaVoStructures.PelsaVoLoginData _loggedindata = null;
        /// <summary>
        /// Credentials and service name from the last successful savelogindata. They let a
        /// following saveloginurldata pick that same entry among several for the domain without a
        /// dialog, and SaveLoginUrl clears all three once they have matched.
        /// </summary>
        private string savedlogin = null;
        private string savedpassword = null;
        private string savedservicename = null;
        /// <summary>
        /// URL and field lists from a getloginfromurl request, passed to GetLoginDataFromUrl when
        /// SendData(string) answers a web agent request.
        /// </summary>
        private string loginurl = null;
        private string loginbody = null;
        private string passfields = null;
        private string textfields = null;

        public Thread th = null;

        public ListenerThread()
        { }

        /// <summary>
        /// Binds the connection to the shared IdentityManagement and the accepted socket, and marks
        /// it active. Nothing is read until StartReceiving is called.
        /// </summary>
        public ListenerThread(PelsaVo.identity.IdentityManagement idmanagement, Socket socket)
        {
            this._idmanagement = idmanagement;
            this._worksocket = socket;
            this.isactive = true;
            this.commandsList = new ArrayList();
            this.logincommand = null;
            this.savedlogin = null;
            this.savedpassword = null;
            this.savedservicename = null;
            this.loginurl = null;
        }

        /// <summary>
        /// Any failure is swallowed, for example a second call after the socket was already set to
        /// null, so the method always leaves isactive false.
        /// </summary>
        public void CloseSocket()
        {
            try
            {
                _worksocket.Close();
                _worksocket = null;
            }
            catch { }
            this.isactive = false;
        }

        #region main proceedure

        /// <summary>
        /// Runs PerformTask on a new thread, so each connection blocks only its own thread in
        /// Receive. Both culture properties are set from GetCutlure before Start, so dialogs shown
        /// by handlers on this thread use that culture.
        /// </summary>
        public void StartReceiving()
        {
            th = new Thread(new ThreadStart(PerformTask));
            th.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
            th.CurrentUICulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
            th.Start();
        }

        /// <summary>
        /// Returns the name of the service the pending request is for, from whatever PrepareLogin,
        /// LoginFromUrl or the last SendData(string) answer left in ServiceRequest.
        /// </summary>
        public string GetServiceName()
        {
            return this.ServiceRequest.ServiceName;
        }

        /// <summary>
        /// Reads one message and handles it; the result tells PerformTask whether to keep the
        /// connection. Bytes are appended to data until the &lt;/EOT&gt; marker appears or the
        /// running total reaches 10240000 bytes, and the part before the marker is parsed and
        /// dispatched. A closed peer, a socket error, a parse failure or any exception from a
        /// handler all return false.
        /// </summary>
        private bool ReadData()
        {
            try
            {
               byte[] buffer = new byte[1023];
               byte[] data = null;
               int size = 0;
               bool finished = false;
               do
               {
                   // Blocks until bytes arrive. A return of zero means the peer has shut down its
                   // side, which ends the connection.
                   int rec = this._worksocket.Receive(buffer, buffer.Length, SocketFlags.None);
                   if (rec == 0) return false;
                   // On the first pass data is null, so the new bytes are appended to an empty
                   // array. Each pass allocates a new array exactly one read larger.
                   byte[] olddata = data ?? new byte[0];
                   data = new byte[olddata.Length + rec];
                   olddata.CopyTo(data, 0);
                   for (int i = 0; i < rec; i++) data[olddata.Length + i] = buffer[i];
                   // the marker may be split between two reads: look for it from the end of the data before
                   int from = Math.Max(0, olddata.Length - 5);
                   // The marker is six bytes long, so at most five of its bytes can already sit in
                   // the earlier data. Rescanning from five bytes back catches a split such as
                   // "</EO" at the end of one read and "T>" at the start of the next. ASCII
                   // decoding gives one character per byte, so an index in text is also a byte
                   // offset counted from from.
                   string text = Encoding.ASCII.GetString(data, from, data.Length - from);
                   if (text.IndexOf("</EOT>") > -1)
                   {
                       finished = true;
                       // Cuts data at the start of the marker, dropping the marker and any bytes
                       // that came after it in the same read. Example: with 40 earlier bytes, 20
                       // new ones and the marker at index 12 of the rescanned text, from is 35, so
                       // data is cut to 47 bytes.
                       Array.Resize(ref data, from + text.IndexOf("</EOT>"));
                   }
                   size = size + rec;
               } while (!finished && size < 10240000); //posible fix to security issue letting endless data be applied to the client memory
                try
                {
                    // Exceptions from parsing or from any handler are caught here, so they end the
                    // connection instead of the thread.
                    PelsaVoStructures.PelsaVoServerCommand comand = ParseRequest(data);
                    if (PerformRequest(comand))
                        return true;
                    else return false;
                }
                catch { return false; }
            }
            catch { return false; }
        }

        /// <summary>
        /// The loop body is empty because ReadData does all the work. When it returns false, the
        /// socket is closed and RemoveLoginRequestFromList is called in every case, also for
        /// connections that never sent a login command.
        /// </summary>
        private void PerformTask()
        {
            do { } while (ReadData());
            CloseSocket();
            this._idmanagement.RemoveLoginRequestFromList(this);
        }

        /// <summary>
        /// Dispatches by case-insensitive command name, and the returned bool is the keep-alive
        /// decision for ReadData: true waits for the next message, false closes the connection.
        /// shutdown, unknown names, a failed checkdomain or login, and register without a
        /// successfully sent reply all return false. A null Command makes ToLower throw, which
        /// ReadData also treats as the end.
        /// </summary>
        private bool PerformRequest(PelsaVoStructures.PelsaVoServerCommand command)
        {
            // Acknowledgement only; nothing is sent back.
            if (command.Command.ToLower() == "actioncomplete")
            {
                return true;
            }
            if (command.Command.ToLower() == "addagent")
            {
                return AddAgent();
            }
            if (command.Command.ToLower() == "saveloginurldata")
            {
                return SaveLoginUrl(command);
            }
            if (command.Command.ToLower() == "getloginfromurl")
            {
                return this.LoginFromUrl(command);
            }
            if (command.Command.ToLower() == "shutdown")
            {
                return false;
            }
            if (command.Command.ToLower() == "getpublickey")
            {
              return GetPublicKey(command);
            }
            if (command.Command.ToLower() == "login")
            {
                return this.PrepareLogin(command);
            }
            if (command.Command.ToLower() == "checkdomain")
            {
                return this.CheckDomain(command);
            }
            // This handler and the next two send their own replies. The connection stays open
            // whatever they report.
            if (command.Command.ToLower() == "getadditionaldata")
            {
                SendAdditionalData(command);
                return true;
            }
            if (command.Command.ToLower() == "saveadditionaldata")
            {
                GetAdditionalData(command);
                return true;
            }
            if (command.Command.ToLower() == "savelogindata")
            {
                this.SaveLoginData(command);
                return true;
            }
            // On success, the ReturnValues from Register become a Register command with one
            // attribute per returned Name and Value, wrapped by PrepareTrasport and sent; the
            // connection stays open only if that send works. A null result sends ERR and then
            // falls through to close the connection.
            if (command.Command.ToLower() == "register")
            {
                PelsaVoStructures.ReturnValues registervalues =  this.Register(command);
                if (registervalues != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                    comm.Command = "Register";
                    comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[registervalues.Attributes.Length];
                    for (int i = 0; i < registervalues.Attributes.Length; i++)
                    {
                        PelsaVoStructures.PelsaVoServerAttribute attr;
                        attr.RequestedField = registervalues.Attributes[i].Name;
                        attr.ReturnField = registervalues.Attributes[i].Value;
                        comm.Attributes[i] = attr;
                    }
                    byte[] rest = this.PreparePelsaVoServerCommand(comm);
                    if (rest != null)
                    {
                        byte[] cos = this.PrepareTrasport(rest);
                        return this.SendData(cos);
                    }
                }
                else
                {
                    this.SendData(Encoding.UTF8.GetBytes("ERR"));
                }
            }
               // Reached by shutdown, by unknown commands, and by register when Register returned
               // null or its reply could not be serialized.
               return false;
        }

        #endregion

        /// <summary>
        /// Tells the peer to disconnect. Send errors are ignored and the result is always false,
        /// which matches the keep-alive meaning used by PerformRequest.
        /// </summary>
        public bool RemoveAgent()
        {
            try { this.SendData(Encoding.UTF8.GetBytes("disconnect")); }
            catch { }
                
            return false;
        }

        /// <summary>
        /// Hands this connection to IdentityManagement as an agent and keeps it open, so the
        /// notification methods below can later push messages to it.
        /// </summary>
        private bool AddAgent()
        {
            _idmanagement.AddAgent(this);
            return true;
        }

        /// <summary>
        /// Sends an unsolicited one-word notification to the peer, framed with the marker by
        /// SendData. The send result is ignored and true is always returned.
        /// </summary>
        public bool SendCommandLoginAgainToAgent()
        {
            SendData(Encoding.UTF8.GetBytes("loginagain"));
            return true;
        }

        /// <summary>
        /// Same framing and result as the method above, with the adddomain notification.
        /// </summary>
        public bool SendCommandAddDomainToAgent()
        {
            SendData(Encoding.UTF8.GetBytes("adddomain"));
            return true;
        }

        #region prepareLogin

        /// <summary>
        /// Attaches a login URL and extra page fields to a stored login entry for servicename,
        /// answers OK or ERR, and always returns true. Attributes other than servicename and
        /// loginurl keep their order and are stored as AdditionalData of type string. When entries
        /// exist for the domain and loginurl is given, one entry is chosen and its URL record is
        /// added or replaced. When no entry exists or loginurl is missing, the user picks an
        /// identity and login in a dialog, and the domain is added to that login.
        /// </summary>
        private bool SaveLoginUrl(PelsaVoStructures.PelsaVoServerCommand comm)
        {
            string servicename = null;
            string loginurl = null;
            ArrayList attributes = new ArrayList();
            if (comm.Attributes != null && comm.Attributes.Length > 0)
            {
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    switch (comm.Attributes[i].RequestedField.ToLower())
                    {
                        case "servicename":
                            servicename = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                        case "loginurl":
                            loginurl = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                        default:
                            attributes.Add(comm.Attributes[i]);
                            break;
                    }
                }
            }
            if (servicename != null)
            {
                ArrayList list = _idmanagement.GetLoginDataByDomain(servicename);
                // With entries present, an empty loginurl passes this test but fails the next one,
                // ending in ERR. A null loginurl or an empty or null list takes the dialog branch
                // below.
                if (list != null && list.Count > 0 && loginurl != null)
                {
                    if (loginurl != "")
                    {
                        PelsaVoStructures.PelsaVoLoginData ld = null;
                        if (list.Count > 1)
                        {
                            // Uses the credentials from the last successful savelogindata to pick
                            // the entry without asking, comparing the byte fields as UTF-8 text.
                            // The saved values are cleared on a match, so only the first URL save
                            // after a login save benefits.
                            if (this.savedlogin != null && this.savedpassword != null && this.savedservicename != null)
                            {
                                for (int j = 0; j < list.Count; j++)
                                {
                                    PelsaVoStructures.PelsaVoLoginData lda = (PelsaVoStructures.PelsaVoLoginData)list[j];
                                    if (System.Text.Encoding.UTF8.GetString(lda.Login) == this.savedlogin && System.Text.Encoding.UTF8.GetString(lda.Password) == this.savedpassword)
                                    {
                                        ld = lda;
                                        savedlogin = null;
                                        savedpassword = null;
                                        savedservicename = null;
                                        break;
                                    }
                                }
                            }
                            if (ld == null)
                            {
                                // Asks the user to choose among the entries by ServiceName. The
                                // chosen text is matched back by ServiceName, so with duplicate
                                // names the first entry wins. Cancelling or an empty choice leaves
                                // ld null and sends ERR.
                                ChooseLoginType type = new ChooseLoginType();
                                type.comboBox1.Items.Clear();
                                for (int i = 0; i < list.Count; i++)
                                {
                                    PelsaVoStructures.PelsaVoLoginData ldata = (PelsaVoStructures.PelsaVoLoginData)list[i];
                                    type.comboBox1.Items.Add(ldata.ServiceName);
                                    if (type.comboBox1.Items.Count > 0) type.comboBox1.SelectedIndex = 0;
                                }
                                if (type.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                {
                                    if (type.comboBox1.Text != null && type.comboBox1.Text != "")
                                    {
                                        for (int i = 0; i < list.Count; i++)
                                        {
                                            PelsaVoStructures.PelsaVoLoginData ldata = (PelsaVoStructures.PelsaVoLoginData)list[i];
                                            if (ldata.ServiceName == type.comboBox1.Text)
                                            {
                                                ld = ldata;
                                                break;
                                            }
                                        }
                                    }
                                }
                                type.Dispose();
                            }
                        }
                        else ld = (PelsaVoStructures.PelsaVoLoginData)list[0];
                        // ERR is sent but true is returned, so a cancelled choice does not close
                        // the connection.
                        if (ld == null)
                        {
                            SendData(Encoding.UTF8.GetBytes("ERR"));
                            return true;
                        }
                        bool isnew = false;
                        // An existing record for exactly the same URL string is reused, so saving
                        // the same URL again replaces its AdditionalData as a whole rather than
                        // merging fields. A new record is appended below; for example, two earlier
                        // records plus a new URL leave LoginUrls with three.
                        PelsaVoStructures.PelsaVoLoginURL lurl = this.GetLoginUrlData(loginurl, ld);
                        if (lurl == null)
                        {
                            lurl = new PelsaVoStructures.PelsaVoLoginURL();
                            isnew = true;
                        }
                        lurl.URL = loginurl;
                        lurl.AdditionalData = new PelsaVoStructures.PelsaVoAdditionalData[attributes.Count];
                        for (int i = 0; i < attributes.Count; i++)
                        {
                            PelsaVoStructures.PelsaVoAdditionalData additionaldata = new PelsaVoStructures.PelsaVoAdditionalData();
                            PelsaVoStructures.PelsaVoServerAttribute attr = (PelsaVoStructures.PelsaVoServerAttribute)attributes[i];
                            additionaldata.Name = attr.RequestedField;
                            additionaldata.Data = attr.ReturnField;
                            additionaldata.Type = "string";
                            lurl.AdditionalData[i] = additionaldata;
                        }
                        if(isnew)
                        {
                            if (ld.LoginUrls == null)
                            {
                                ld.LoginUrls = new PelsaVoStructures.PelsaVoLoginURL[1];
                                ld.LoginUrls[0] = lurl;
                            }
                            else
                            {
                                // The array is grown by copying into a new array one element
                                // longer, keeping earlier records in their order.
                                PelsaVoStructures.PelsaVoLoginURL[] urls = ld.LoginUrls;
                                ld.LoginUrls = new PelsaVoStructures.PelsaVoLoginURL[urls.Length + 1];
                                for (int i = 0; i < urls.Length; i++)
                                {
                                    ld.LoginUrls[i] = urls[i];
                                }
                                ld.LoginUrls[ld.LoginUrls.Length - 1] = lurl;
                            }
                        }
                        // After the entry changed, the identity that owns it refreshes its
                        // permission pointers for every PelsaVoNumber in PermisionEntries. All
                        // identities are saved before OK is sent, so the reply follows the save.
                        PelsaVo.identity.Identity identity = this._idmanagement.GetIdentityByLoginData(ld);
                        if (identity != null)
                        {
                            if (ld.PermisionEntries != null && ld.PermisionEntries.Length > 0)
                            {
                                List<string> nums = new List<string>();
                                for (int i = 0; i < ld.PermisionEntries.Length; i++)
                                {
                                    nums.Add(ld.PermisionEntries[i].PelsaVoNumber);
                                }
                                if (nums.Count > 0) identity.UpdatePermisionPointer(ld, nums);
                            }
                        }
                        _idmanagement.SaveAllIdentities();
                        SendData(Encoding.UTF8.GetBytes("OK"));
                        return true;
                    }
                }
                else
                {
                    // No usable entry exists for the domain, so a dialog lists all identity names
                    // and prefills the login list from the first identity. If there are no
                    // identities, or the first cannot be found, no dialog is shown and ERR
                    // follows.
                    ChooseLoginForDomain domain = new ChooseLoginForDomain();
                    domain._idmanagement = this._idmanagement;
                    string[] idnames = this._idmanagement.GetIDNames();
                    if (idnames != null && idnames.Length > 0)
                    {
                        domain.identitieslist.Items.Clear();
                        for (int i = 0; i < idnames.Length; i++)
                        {
                            domain.identitieslist.Items.Add(idnames[i]);
                        }
                        domain.identitieslist.SelectedIndex = 0;
                        PelsaVo.identity.Identity idt = this._idmanagement.GetIDByName(idnames[0]);
                        if (idt != null)
                        {
                            List<PelsaVoStructures.PelsaVoLoginDataNamePair> Ldn = idt.GetLoginDataNames();
                            if (Ldn != null)
                            {
                                domain.loginlist.Items.Clear();
                                foreach (PelsaVoStructures.PelsaVoLoginDataNamePair tLD in Ldn)
                                {
                                    domain.loginlist.Items.Add(tLD.Name);
                                }
                                domain.loginlist.SelectedIndex = 0;
                            }
                            idt = null;
                            if (domain.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                PelsaVo.identity.Identity idtogeted = this._idmanagement.GetIDByName(domain.identitieslist.Text);
                                if (idtogeted != null)
                                {
                                    // The selected row index of loginlist is used as an index into
                                    // GetLoginDataNames of the identity chosen in identitieslist,
                                    // so the dialog must list that identity's logins in the same
                                    // order.
                                    PelsaVoStructures.PelsaVoLoginData ld = idtogeted.GetLoginDataNames()[domain.loginlist.SelectedIndex].data;
                                    if (ld != null)
                                    {
                                        // If the login already lists the domain, nothing is
                                        // changed or saved, yet OK is still sent.
                                        if (!ld.CheckDomainExist(servicename))
                                        {
                                            // Appends servicename to Domains, creating the array
                                            // when it is null or empty.
                                            if (ld.Domains != null && ld.Domains.Length > 0)
                                            {
                                                string[] tdt = ld.Domains;
                                                ld.Domains = new string[tdt.Length + 1];
                                                for (int i = 0; i < tdt.Length; i++)
                                                {
                                                    ld.Domains[i] = tdt[i];
                                                }
                                                ld.Domains[tdt.Length] = servicename;
                                            }
                                            else 
                                            {
                                                ld.Domains = new string[1];
                                                ld.Domains[0] = servicename;
                                            }

                                            //save login url when creating new domain
                                            if (loginurl == "" || loginurl == null) loginurl = servicename + "/index.html";
                                            // A URL record is always appended here, without the
                                            // same-URL lookup the other branch does. A missing or
                                            // empty loginurl becomes servicename followed by
                                            // "/index.html".
                                            PelsaVoStructures.PelsaVoLoginURL lurl = new PelsaVoStructures.PelsaVoLoginURL();
                                            lurl.URL = loginurl;
                                            lurl.AdditionalData = new PelsaVoStructures.PelsaVoAdditionalData[attributes.Count];
                                            for (int i = 0; i < attributes.Count; i++)
                                            {
                                                PelsaVoStructures.PelsaVoAdditionalData additionaldata = new PelsaVoStructures.PelsaVoAdditionalData();
                                                PelsaVoStructures.PelsaVoServerAttribute attr = (PelsaVoStructures.PelsaVoServerAttribute)attributes[i];
                                                additionaldata.Name = attr.RequestedField;
                                                additionaldata.Data = attr.ReturnField;
                                                additionaldata.Type = "string";
                                                lurl.AdditionalData[i] = additionaldata;
                                            }
                                            if (ld.LoginUrls == null)
                                            {
                                                ld.LoginUrls = new PelsaVoStructures.PelsaVoLoginURL[1];
                                                ld.LoginUrls[0] = lurl;
                                            }
                                            else
                                            {
                                                PelsaVoStructures.PelsaVoLoginURL[] urls = ld.LoginUrls;
                                                ld.LoginUrls = new PelsaVoStructures.PelsaVoLoginURL[urls.Length + 1];
                                                for (int i = 0; i < urls.Length; i++)
                                                {
                                                    ld.LoginUrls[i] = urls[i];
                                                }
                                                ld.LoginUrls[ld.LoginUrls.Length - 1] = lurl;
                                            }

                                            this._idmanagement.SaveAllIdentities();
                                        }
                                        SendData(Encoding.UTF8.GetBytes("OK"));
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached when servicename is missing, when an empty loginurl meets existing entries,
            // or when a dialog is cancelled or finds nothing.
            SendData(Encoding.UTF8.GetBytes("ERR"));
            return true;
        }

        /// <summary>
        /// Returns the first record whose URL equals url exactly (ordinal, case-sensitive), or null
        /// when there is none or LoginUrls is null or empty.
        /// </summary>
        private PelsaVoStructures.PelsaVoLoginURL GetLoginUrlData(string url, PelsaVoStructures.PelsaVoLoginData ldata)
        {
            if (ldata.LoginUrls != null && ldata.LoginUrls.Length > 0)
            {
                for (int i = 0; i < ldata.LoginUrls.Length; i++)
                {
                    if (ldata.LoginUrls[i].URL == url) return ldata.LoginUrls[i];
                }
            }
            return null;
        }
            
        /// <summary>
        /// Answers OK and keeps the connection if any login entry lists servicename as a domain.
        /// Otherwise it sends ERR and returns false, which closes the connection.
        /// </summary>
        private bool CheckDomain(PelsaVoStructures.PelsaVoServerCommand comm)
        {
            string servicename = null;
            string servicetype = null;
            if (comm.Attributes != null && comm.Attributes.Length > 0)
            {
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    switch (comm.Attributes[i].RequestedField.ToLower())
                    {
                        case "servicename":
                            servicename = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                        case "servicetype":
                            servicetype = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                    }
                }
            }
            if (servicename != null)
            {
                if (_idmanagement.GetLoginDataByDomain(servicename).Count > 0)
                {
                    return SendData(Encoding.UTF8.GetBytes("OK"));
                }
            }
            SendData(Encoding.UTF8.GetBytes("ERR"));
            return false;
        }

        /// <summary>
        /// Accepts a login request from an application. The servicetype attribute names the domain,
        /// and every other attribute becomes a Login command attribute with its value decoded as
        /// UTF-8. When the domain has entries, the request is stored and queued with
        /// IdentityManagement and nothing is sent yet; the credentials go out later through
        /// SendData(string). Otherwise ERR is sent and the connection closes.
        /// </summary>
        private bool PrepareLogin(PelsaVoStructures.PelsaVoServerCommand comm)
        {
            string servicetype = "";
            ArrayList arrattr = new ArrayList();
            if (comm.Attributes != null && comm.Attributes.Length > 0)
            {
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    switch (comm.Attributes[i].RequestedField.ToLower())
                    {
                        case "servicetype":
                            servicetype = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                        default:
                            PelsaVoStructures.PelsaVoAttribute attr = new PelsaVoStructures.PelsaVoAttribute();
                            attr.RequestedField = comm.Attributes[i].RequestedField;
                            attr.ReturnField = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            arrattr.Add(attr);
                            break;
                    }
                }
            }
            if (servicetype != null && _idmanagement.GetLoginDataByDomain(servicetype).Count > 0)
            {
                PelsaVoStructures.PelsaVoServiceRequest req = new PelsaVoStructures.PelsaVoServiceRequest();
                req.ServiceName = servicetype;
                req.ServiceType = servicetype;
                // The "application" ServiceUID routes the later SendData(string) call to
                // GetLoginDataFromDomain instead of the URL-based lookup.
                req.ServiceUID = "application";
                PelsaVoStructures.PelsaVoCommand command = new PelsaVoStructures.PelsaVoCommand();
                command.Command = "Login";
                command.Attributes = new PelsaVoStructures.PelsaVoAttribute[arrattr.Count];
                for (int i = 0; i < arrattr.Count; i++)
                {
                    command.Attributes[i] = (PelsaVoStructures.PelsaVoAttribute)arrattr[i];
                }
                req.Commands = new PelsaVoStructures.PelsaVoCommand[1];
                req.Commands[0] = command;
                this.ServiceRequest = req;
                // A non-null logincommand makes SendData(string) skip its Login-command branch;
                // the contents of this command are not read.
                logincommand = new PelsaVoStructures.PelsaVoServerCommand();
                this.commandsList.Add("login");
                this._idmanagement.AddLoginRequestToList(this);
                return true;
            }
            else
            {
                SendData(Encoding.UTF8.GetBytes("ERR"));
            }
            return false;
        }

        /// <summary>
        /// The web agent counterpart of PrepareLogin. It needs servicename and url, while the text
        /// and password field lists default to empty text, and CheckLoginDataFromUrl decides
        /// whether the page is known. The URL and field lists are kept for GetLoginDataFromUrl, and
        /// the empty ServiceUID sends the later SendData(string) call down its web agent branch.
        /// </summary>
        private bool LoginFromUrl(PelsaVoStructures.PelsaVoServerCommand comm)
        {
            string domainname = null;
            string loginurl = null;
            string textfields = "";
            string passfields = "";
            if (comm.Attributes != null && comm.Attributes.Length > 0)
            {
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    switch (comm.Attributes[i].RequestedField.ToLower())
                    {
                        case "servicename":
                            domainname = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                        case "url":
                            loginurl = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                        case "textfields":
                            textfields = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                        case "passfields":
                            passfields = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                    }
                }
            }
            if (domainname != null && loginurl != null && _idmanagement.CheckLoginDataFromUrl(domainname, loginurl, textfields, passfields))
            {
                PelsaVoStructures.PelsaVoServiceRequest req = new PelsaVoStructures.PelsaVoServiceRequest();
                req.ServiceName = domainname;
                req.ServiceUID = "";
                this.ServiceRequest = req;
                this.loginurl = loginurl;
                this.loginbody = textfields;
                this.textfields = textfields;
                this.passfields = passfields;
                logincommand = new PelsaVoStructures.PelsaVoServerCommand();
                this.commandsList.Add("login");
                this._idmanagement.AddLoginRequestToList(this);
                return true;
            }
            else
            {
                SendData(Encoding.UTF8.GetBytes("ERR"));
            }
            return false;
        }

        /// <summary>
        /// Stores a new login entry from all attributes, each value decoded as UTF-8, through
        /// IdentityManagement.SaveLoginData, and replies OK or ERR; the connection stays open
        /// either way. On success the username, password and servicename values are remembered for
        /// SaveLoginUrl. Null Attributes or a null value throws and is answered with ERR.
        /// </summary>
        private void SaveLoginData(PelsaVoStructures.PelsaVoServerCommand comm)
        {
            try
            {
                PelsaVoStructures.PelsaVoAttribute[] tattrcoll = new PelsaVoStructures.PelsaVoAttribute[comm.Attributes.Length];
                string username = null;
                string password = null;
                string servicename = null;
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    PelsaVoStructures.PelsaVoAttribute tattr = new PelsaVoStructures.PelsaVoAttribute();
                    tattr.RequestedField = comm.Attributes[i].RequestedField;
                    tattr.ReturnField = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                    tattrcoll[i] = tattr;
                    switch (tattr.RequestedField.ToLower())
                    {
                        case "username":
                            username = tattr.ReturnField;
                            break;
                        case "password":
                            password = tattr.ReturnField;
                            break;
                        case "servicename":
                            servicename = tattr.ReturnField;
                            break;
                    }
                }
                byte[] returnval;
                if (_idmanagement.SaveLoginData(tattrcoll))
                {
                    this.savedlogin = username;
                    this.savedpassword = password;
                    this.savedservicename = servicename;
                    // ASCII and UTF-8 give the same bytes for OK and ERR, so both reply paths look
                    // alike on the wire.
                    returnval = Encoding.ASCII.GetBytes("OK");
                }
                else returnval = Encoding.ASCII.GetBytes("ERR");
                SendData(returnval);
            }
            catch
            {
                SendData(Encoding.UTF8.GetBytes("ERR"));
            }
        }

        /// <summary>
        /// Handles saveadditionaldata by writing attribute values into a login entry's
        /// AdditionalData. The target is _loggedindata when a login has been served. Otherwise
        /// entries are looked up by servicename and serviceuid, the user confirms in a
        /// SavingDataRequest dialog, and only a single match is used. Without a target, no reply is
        /// sent at all.
        /// </summary>
        private void GetAdditionalData(PelsaVoStructures.PelsaVoServerCommand comm)
        {
            PelsaVoStructures.PelsaVoLoginData ld = null;
            bool proceed = false;
            if (_loggedindata != null)
            {
                proceed = true;
                ld = _loggedindata;
            }
            else
            {
                string servicename = null;
                string serviceuid = null;
                // A null Attributes array throws here, and ReadData turns that into the end of the
                // connection.
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    switch (comm.Attributes[i].RequestedField.ToLower())
                    {
                        case "servicename":
                             servicename = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                        case "serviceuid":
                            serviceuid = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                    }
                }
                if (servicename != null && serviceuid != null)
                {
                    ArrayList list = this._idmanagement.GetLoginDataByServiceType(servicename, serviceuid);
                    if (list != null && list.Count > 0)
                    {
                        SavingDataRequest request = new SavingDataRequest();
                        request.BringToFront();
                        request.host = this._idmanagement;
                        if (request.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // Several matches still show the dialog but leave proceed false, so
                            // nothing is saved or sent.
                            if (list.Count == 1)
                            {
                                ld = (PelsaVoStructures.PelsaVoLoginData)list[0];
                                proceed = true;
                                list = null;
                            }
                        }
                    }
                }
            }
            if (proceed)
            {
                string saveresponse = "";
                // Builds one reply line per attribute. Example: with a logged-in entry, email with
                // value a@b not yet stored is appended and gives "email:ok\r\n", an already stored
                // phone is replaced and gives "phone:ok\r\n", and an empty value gives ":err".
                // servicename, servicetype and serviceuid produce no line when they are not
                // already stored.
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    PelsaVoStructures.PelsaVoAdditionalData truedata = GetProperlyAdditionalData(ld, comm.Attributes[i].RequestedField);
                    if (comm.Attributes[i].ReturnField != null && comm.Attributes[i].ReturnField.Length > 0 )
                    {
                        if (truedata.Name == null || truedata.Name == "")
                        {
                            string fieldname = comm.Attributes[i].RequestedField.ToLower();
                            if (fieldname != "servicename" && fieldname != "servicetype" && fieldname != "serviceuid")
                            {
                                truedata.Name = comm.Attributes[i].RequestedField;
                                truedata.Data = comm.Attributes[i].ReturnField;
                                PelsaVoStructures.PelsaVoAdditionalData[] totalattr = null;
                                // New names are appended by copying AdditionalData into an array
                                // one element longer.
                                if (ld.AdditionalData == null || ld.AdditionalData.Length == 0)
                                {
                                    totalattr = new PelsaVoStructures.PelsaVoAdditionalData[1];
                                    totalattr[0] = truedata;
                                }
                                else
                                {
                                    totalattr = new PelsaVoStructures.PelsaVoAdditionalData[ld.AdditionalData.Length + 1];
                                    ld.AdditionalData.CopyTo(totalattr, 0);
                                    totalattr[totalattr.Length - 1] = truedata;
                                }
                                ld.AdditionalData = totalattr;
                                saveresponse = saveresponse + comm.Attributes[i].RequestedField + ":ok\r\n";
                            }
                        }
                        else
                        {
                            bool alreadyexist = false;
                            truedata.Name = comm.Attributes[i].RequestedField;
                            truedata.Data = comm.Attributes[i].ReturnField;
                            // AdditionalData is non-null here because the name was found in it.
                            // The loop replaces the first entry with that name.
                            for (int j = 0; j < ld.AdditionalData.Length; j++)
                            {
                                if (ld.AdditionalData[j].Name == truedata.Name)
                                {
                                    ld.AdditionalData[j] = truedata;
                                    saveresponse = saveresponse + comm.Attributes[i].RequestedField + ":ok\r\n";
                                    alreadyexist = true;
                                    break;
                                }
                            }
                            if (!alreadyexist) saveresponse = saveresponse + comm.Attributes[i].RequestedField + ":err\r\n";
                        }
                    }
                    else saveresponse = saveresponse + comm.Attributes[i].RequestedField + ":err\r\n";
                }
                // As in SaveLoginUrl, permission pointers are refreshed and all identities saved
                // before the reply goes out.
                PelsaVo.identity.Identity identity = this._idmanagement.GetIdentityByLoginData(ld);
                if (identity != null)
                {
                    if (ld.PermisionEntries != null && ld.PermisionEntries.Length > 0)
                    {
                        List<string> nums = new List<string>();
                        for (int i = 0; i < ld.PermisionEntries.Length; i++)
                        {
                            nums.Add(ld.PermisionEntries[i].PelsaVoNumber);
                        }
                        if (nums.Count > 0) identity.UpdatePermisionPointer(ld, nums);
                    }
                }
                _idmanagement.SaveAllIdentities();
                // The reply is the raw text of the lines, not wrapped by PrepareTrasport. A
                // request where every attribute was skipped sends an empty body followed by the
                // marker.
                SendData(Encoding.UTF8.GetBytes(saveresponse));
            }
        }

        /// <summary>
        /// Handles getadditionaldata for the entry from the last served login. Each request
        /// attribute's RequestedField is the stored name to look up, and its ReturnField, decoded
        /// as UTF-8, is the name used in the reply. Example: a request attribute email with return
        /// name f1 gives a reply attribute f1 carrying the stored email bytes. Names not stored are
        /// left out, and when none match or no login was served, the text getadditionaldata:none is
        /// sent.
        /// </summary>
        private bool SendAdditionalData(PelsaVoStructures.PelsaVoServerCommand comm)
        {
            if (_loggedindata != null)
            {
                ArrayList attr = new ArrayList();
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    PelsaVoStructures.PelsaVoServerAttribute returnattr = new PelsaVoStructures.PelsaVoServerAttribute();
                    PelsaVoStructures.PelsaVoAdditionalData additionaldata = GetProperlyAdditionalData(_loggedindata, comm.Attributes[i].RequestedField);
                    if (additionaldata.Name != null)
                    {
                        returnattr.RequestedField = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                        returnattr.ReturnField = additionaldata.Data;
                        attr.Add(returnattr);
                    }
                }
                if (attr.Count > 0)
                {
                    PelsaVoStructures.PelsaVoServerCommand response = new PelsaVoStructures.PelsaVoServerCommand();
                    response.Command = "GetAdditionalData";
                    response.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[attr.Count];
                    for (int i = 0; i < attr.Count; i++)
                    {
                        response.Attributes[i] = (PelsaVoStructures.PelsaVoServerAttribute)attr[i];
                    }
                    byte[] rest = this.PreparePelsaVoServerCommand(response);
                    if (rest != null)
                    {
                        byte[] cos = this.PrepareTrasport(rest);
                        return this.SendData(cos);
                    }
                    return false;
                }
                else return SendData(Encoding.UTF8.GetBytes("getadditionaldata:none"));
            }
            else return SendData(Encoding.UTF8.GetBytes("getadditionaldata:none"));
        }

        //take additional attribute from logindata structure
        private PelsaVoStructures.PelsaVoAdditionalData GetProperlyAdditionalData(PelsaVoStructures.PelsaVoLoginData ldata, string attrname)
        {
            // Returns the first entry with exactly that name, or a new empty one. Callers treat a
            // null or empty Name as not found.
            if (ldata.AdditionalData != null)
            {
                for (int i = 0; i < ldata.AdditionalData.Length; i++)
                {
                    if (ldata.AdditionalData[i].Name == attrname)
                    {
                        return ldata.AdditionalData[i];
                    }
                }
            }
            return new PelsaVoStructures.PelsaVoAdditionalData();
        }

        #endregion

        /// <summary>
        /// Exact, case-sensitive search of the pending request names.
        /// </summary>
        public bool CheckCommandExist(string commandname)
        {
            foreach (string name in this.commandsList)
            {
                if (name == commandname) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the credentials answer for the Login command at index num of req. Entries are
        /// looked up by name, type and UID; one match is used directly, and several are offered in
        /// a dialog by login text. Each command attribute yields one ReturnAttribute whose Name is
        /// the attribute's ReturnField and whose Value is the stored bytes. It returns null when
        /// nothing matches, the dialog is cancelled or the command has no attributes, and sets
        /// _loggedindata whenever it returns a result.
        /// </summary>
        private PelsaVoStructures.ReturnValues Login(PelsaVoStructures.PelsaVoServiceRequest req, int num)
        {
            ArrayList bufor = this._idmanagement.GetLoginDataByServiceProperties(req.ServiceName, req.ServiceType, req.ServiceUID);
            if (bufor.Count > 0)
            {
                if (bufor.Count == 1)
                {
                    PelsaVoStructures.ReturnValues ret = new PelsaVoStructures.ReturnValues();
                    ArrayList AttrBuffer = new ArrayList();
                    int attrnum = req.Commands[num].Attributes.Length;
                    PelsaVoStructures.PelsaVoLoginData tld = (PelsaVoStructures.PelsaVoLoginData)bufor[0];
                    for (int i = 0; i < attrnum; i++)
                    {
                        PelsaVoStructures.ReturnAttribute attr = new PelsaVoStructures.ReturnAttribute();
                        switch (req.Commands[num].Attributes[i].RequestedField.ToLower())
                        {
                            case "username":
                                // Example: attributes username→user, password→pw and remember→r
                                // give three entries: (user, Login bytes), (pw, Password bytes),
                                // and one left at defaults for remember, since every attribute is
                                // added whatever its name.
                                attr.Name = req.Commands[num].Attributes[i].ReturnField;
                                attr.Value = tld.Login;
                                break;
                            case "password":
                                attr.Name = req.Commands[num].Attributes[i].ReturnField;
                                attr.Value = tld.Password;
                                break;
                        }
                        AttrBuffer.Add(attr);
                    }
                    if (AttrBuffer.Count > 0)
                    {
                        ret.Attributes = new PelsaVoStructures.ReturnAttribute[AttrBuffer.Count];
                        for (int i = 0; i < AttrBuffer.Count; i++)
                        {
                            ret.Attributes[i] = (PelsaVoStructures.ReturnAttribute)AttrBuffer[i];
                        }
                        _loggedindata = tld;
                        return ret;
                    }
                }
                else if (bufor.Count > 1)
                {
                    ChooseLoginType type = new ChooseLoginType();
                    type.comboBox1.Items.Clear();
                    for (int i = 0; i < bufor.Count; i++)
                    {
                        PelsaVoStructures.PelsaVoLoginData ldata = (PelsaVoStructures.PelsaVoLoginData)bufor[i];
                        type.comboBox1.Items.Add(Encoding.UTF8.GetString(ldata.Login));
                        if (type.comboBox1.Items.Count > 0) type.comboBox1.SelectedIndex = 0;
                    }
                    if (type.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        if (type.comboBox1.Text != null && type.comboBox1.Text != "")
                        {
                            for (int i = 0; i < bufor.Count; i++)
                            {
                                PelsaVoStructures.PelsaVoLoginData ldata = (PelsaVoStructures.PelsaVoLoginData)bufor[i];
                                // The dialog choice is matched by login text, so the first entry
                                // with that login is used when two share it.
                                if (Encoding.UTF8.GetString(ldata.Login) == type.comboBox1.Text)
                                {
                                    PelsaVoStructures.ReturnValues ret = new PelsaVoStructures.ReturnValues();
                                    ArrayList AttrBuffer = new ArrayList();
                                    int attrnum = req.Commands[num].Attributes.Length;
                                    for (int j = 0; j < attrnum; j++)
                                    {
                                        PelsaVoStructures.ReturnAttribute attr = new PelsaVoStructures.ReturnAttribute();
                                        switch (req.Commands[num].Attributes[j].RequestedField.ToLower())
                                        {
                                            case "username":
                                                attr.Name = req.Commands[num].Attributes[j].ReturnField;
                                                attr.Value = ldata.Login;
                                                break;
                                            case "password":
                                                attr.Name = req.Commands[num].Attributes[j].ReturnField;
                                                attr.Value = ldata.Password;
                                                break;
                                        }
                                        AttrBuffer.Add(attr);
                                    }
                                    if (AttrBuffer.Count > 0)
                                    {
                                        ret.Attributes = new PelsaVoStructures.ReturnAttribute[AttrBuffer.Count];
                                        for (int j = 0; j < AttrBuffer.Count; j++)
                                        {
                                            ret.Attributes[j] = (PelsaVoStructures.ReturnAttribute)AttrBuffer[j];
                                        }
                                        _loggedindata = ldata;
                                        return ret;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Needs servicename, an unlocked IdentityManagement and at least one other attribute. The
        /// other attributes are decoded as UTF-8 and passed with servicename to GetRegisterData,
        /// whose ReturnValues PerformRequest turns into the Register reply. Any missing condition
        /// returns null, which PerformRequest answers with ERR.
        /// </summary>
        private PelsaVoStructures.ReturnValues Register(PelsaVoStructures.PelsaVoServerCommand comm)
        {
            string servicename = null;
            ArrayList arrattr = new ArrayList();
            if (comm.Attributes != null && comm.Attributes.Length > 0)
            {
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    switch (comm.Attributes[i].RequestedField.ToLower())
                    {
                        case "servicename":
                            servicename = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            break;
                        default:
                            PelsaVoStructures.PelsaVoAttribute attr = new PelsaVoStructures.PelsaVoAttribute();
                            attr.RequestedField = comm.Attributes[i].RequestedField;
                            attr.ReturnField = Encoding.UTF8.GetString(comm.Attributes[i].ReturnField);
                            arrattr.Add(attr);
                            break;
                    }
                }
            }
            if (servicename != null && !_idmanagement.isLocked && arrattr.Count > 0)
            {

                PelsaVoStructures.PelsaVoAttribute[] collattr = new PelsaVoStructures.PelsaVoAttribute[arrattr.Count];
                for (int i = 0; i < arrattr.Count; i++)
                {
                    collattr[i] = (PelsaVoStructures.PelsaVoAttribute)arrattr[i];
                }
                return _idmanagement.GetRegisterData(collattr, servicename);
            }
            return null;
        }


        /// <summary>
        /// Deserializes a PelsaVoServiceRequest from XML text. A document that fails to deserialize
        /// yields a new empty request instead of an exception.
        /// </summary>
        private PelsaVoStructures.PelsaVoServiceRequest ParseRequest(string request)
        {
            TextReader reader = null;
            try
            {
                reader = new StringReader(request);
                XmlSerializer deserializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoServiceRequest));
                PelsaVoStructures.PelsaVoServiceRequest req = (PelsaVoStructures.PelsaVoServiceRequest)deserializer.Deserialize(reader);
                reader.Close();
                return req;
            }
            catch
            {
                reader.Close();
            }
            return new PelsaVoStructures.PelsaVoServiceRequest();
        }

        /// <summary>
        /// Answers a queued request when it is called with the pending request name. With
        /// logincommand null, only "login" is handled, and the Login command of ServiceRequest is
        /// answered through Login. For a pending application request, credentials come from the
        /// domain; otherwise they come from the stored URL and field lists. Replies are wrapped by
        /// PrepareTrasport, and any exception sends a plain ERR.
        /// </summary>
        public void SendData(string command)
        {
            try
            {
                    //read loginlist and ask for login
                    if (logincommand == null)
                    {
                        // Example: a ServiceRequest holding one command named Login makes
                        // FindCommandNum return 0 for "login", so Login reads that command's
                        // attributes. A name other than "login" sends nothing.
                        PelsaVoStructures.ReturnValues loginvalues = null;
                        switch (command)
                        {
                            case "login":
                                if(this.FindCommandNum(this.ServiceRequest, "login") > -1)
                                    loginvalues = this.Login(this.ServiceRequest, this.FindCommandNum(this.ServiceRequest, "login"));
                                break;
                        }
                        if (loginvalues != null)
                        {
                            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                            comm.Command = "Login";
                            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[loginvalues.Attributes.Length];
                            for (int i = 0; i < loginvalues.Attributes.Length; i++)
                            {
                                PelsaVoStructures.PelsaVoServerAttribute attr;
                                attr.RequestedField = loginvalues.Attributes[i].Name;
                                attr.ReturnField = loginvalues.Attributes[i].Value;
                                comm.Attributes[i] = attr;
                            }
                            byte[] rest = this.PreparePelsaVoServerCommand(comm);
                            if (rest != null)
                            {
                                byte[] cos = this.PrepareTrasport(rest);
                                this.SendData(cos);
                            }
                        }
                    }
                    //ask for login from applikation
                    else if (this.ServiceRequest.ServiceUID == "application")
                    {
                        // The returned attributes are what the peer fills into the login form.
                        // RememberLoggedInData first works out which stored entry they came from,
                        // so later additional data commands address that entry.
                        PelsaVoStructures.PelsaVoServerAttribute[] tData = this._idmanagement.GetLoginDataFromDomain(this.ServiceRequest.ServiceName);
                        if (tData != null && tData.Length > 0)
                        {
                            RememberLoggedInData(this.ServiceRequest.ServiceName, tData);
                            PelsaVoStructures.PelsaVoServerCommand loginfromurl = new PelsaVoStructures.PelsaVoServerCommand();
                            loginfromurl.Command = "getloginfromurl";
                            loginfromurl.Attributes = tData;
                            string tr = this.ServiceRequest.ServiceName;
                            // Keeps only the service name, so GetServiceName still works after the
                            // ServiceUID and commands of the answered request are gone.
                            this.ServiceRequest = new PelsaVoStructures.PelsaVoServiceRequest();
                            this.ServiceRequest.ServiceName = tr;
                            this.logincommand = loginfromurl;
                            byte[] rest = this.PreparePelsaVoServerCommand(this.logincommand);
                            if (rest != null)
                            {
                                
                                byte[] cos = this.PrepareTrasport(rest);
                                this.SendData(cos);
                            }
                            // Clearing the flag sends a later call for this connection to the
                            // Login-command branch. When no data was found, nothing is sent and
                            // the flag stays set.
                            this.logincommand = null;
                        }
                    }
                    //ask for login from webagent
                    else
                    {
                        // Same as the application branch, but the data is looked up from the URL
                        // and field lists saved by LoginFromUrl.
                        PelsaVoStructures.PelsaVoServerAttribute[] tData = this._idmanagement.GetLoginDataFromUrl(this.ServiceRequest.ServiceName, this.loginurl, this.textfields, this.passfields);
                        if (tData != null && tData.Length > 0)
                        {
                            RememberLoggedInData(this.ServiceRequest.ServiceName, tData);
                            PelsaVoStructures.PelsaVoServerCommand loginfromurl = new PelsaVoStructures.PelsaVoServerCommand();
                            loginfromurl.Command = "getloginfromurl";
                            loginfromurl.Attributes = tData;
                            string tr = this.ServiceRequest.ServiceName;
                            this.ServiceRequest = new PelsaVoStructures.PelsaVoServiceRequest();
                            this.ServiceRequest.ServiceName = tr;
                            this.logincommand = loginfromurl;
                            byte[] rest = this.PreparePelsaVoServerCommand(this.logincommand);
                            if (rest != null)
                            {

                                byte[] cos = this.PrepareTrasport(rest);
                                this.SendData(cos);
                            }
                            this.logincommand = null;
                        }
                    }
            }
            catch { SendData(Encoding.UTF8.GetBytes("ERR")); }
        }

        //the login data whose login and password were sent is the logged-in service's, whose additional data is read and saved
        private void RememberLoggedInData(string servicename, PelsaVoStructures.PelsaVoServerAttribute[] sent)
        {
            // An entry matches when every sent value equals its Login or its Password as UTF-8
            // text, and the first such entry wins. Example: sent values alice and pw1 match an
            // entry with Login alice and Password pw1, since found reaches 2, the length of sent.
            // If sent carries any other value, no entry matches and _loggedindata keeps its
            // earlier value.
            foreach (PelsaVoStructures.PelsaVoLoginData ld in _idmanagement.GetLoginDataByDomain(servicename))
            {
                int found = 0;
                foreach (PelsaVoStructures.PelsaVoServerAttribute attr in sent)
                {
                    string value = Encoding.UTF8.GetString(attr.ReturnField);
                    if (value == Encoding.UTF8.GetString(ld.Login) || value == Encoding.UTF8.GetString(ld.Password)) found++;
                }
                if (found == sent.Length)
                {
                    _loggedindata = ld;
                    return;
                }
            }
        }

        /// <summary>
        /// Every outgoing message is followed by a separate send of the &lt;/EOT&gt; marker that
        /// ReadData on the other side looks for. It returns false for null data or any socket
        /// failure, including a socket already set to null by CloseSocket.
        /// </summary>
        private bool SendData(byte[] data)
        {
            try
            {
                if (data != null)
                {
                    _worksocket.Send(data, data.Length, SocketFlags.None);
                    _worksocket.Send(Encoding.UTF8.GetBytes("</EOT>"));
                    return true;
                }
                else return false;
            }
            catch {}
            return false;
        }


        /// <summary>
        /// Returns the index of the first command whose lower-cased name equals command, or -1, so
        /// command has to be passed in lower case to match. A request with null Commands throws,
        /// which SendData(string) catches.
        /// </summary>
        private int FindCommandNum(PelsaVoStructures.PelsaVoServiceRequest req, string command)
        {
            for(int i = 0; i < req.Commands.Length; i++)
            {
                if (req.Commands[i].Command.ToLower() == command) return i;
            }
            return -1;
        }

        //transporting commands starts here

        private bool GetPublicKey(PelsaVoStructures.PelsaVoServerCommand command)
        {
          // Handles the key exchange reached through the getpublickey command. The peer's
          // PublicKey and its two cipher choices are stored; the choices are integer text parsed
          // into the enums, and a non-numeric value throws and ends the connection through
          // ReadData. Attribute names are matched case-sensitively here, unlike other commands.
          // The reply always advertises RSA2048 and AES256 with this side's _PublicKey, while this
          // side keeps using the peer's choices, and true is returned in every case.
          bool isAsymetric = false;
          bool isSymetric = false;
          for (int i = 0; i < command.Attributes.Length; i++)
          {
            switch (command.Attributes[i].RequestedField)
            {
              case "PublicKey":
                this._ServerPublicKey = System.Text.Encoding.UTF8.GetString(command.Attributes[i].ReturnField);
                break;
              case "AsymetricCryptMethod":
                this._ServerAsymetricCryptMethod = (PelsaVoStructures.AsymCryptMethod)int.Parse(Encoding.UTF8.GetString(command.Attributes[i].ReturnField));
                isAsymetric = true;
                break;
              case "SymetricCryptMethod":
                this._ServerSymetricCryptMethod = (PelsaVoStructures.CryptMethod)int.Parse(Encoding.UTF8.GetString(command.Attributes[i].ReturnField));
                isSymetric = true;
                break;
            }
          }
          // The stored key takes effect even if a method attribute was missing and ERR is sent.
          // From then on, PrepareTrasport and DecryptProtocol treat the session as keyed.
          if (this._ServerPublicKey != null && this._ServerPublicKey != "")
          {
            if (isAsymetric)
            {
              if (isSymetric)
              {
                PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                comm.Command = "ServerPublicKey";
                PelsaVoStructures.PelsaVoServerAttribute key;
                key.RequestedField = "Key";
                key.ReturnField = Encoding.UTF8.GetBytes(this._PublicKey);
                PelsaVoStructures.PelsaVoServerAttribute asymalg;
                asymalg.RequestedField = "AsymetricCryptMethod";
                asymalg.ReturnField = Encoding.UTF8.GetBytes(((int)PelsaVoStructures.AsymCryptMethod.RSA2048).ToString());
                PelsaVoStructures.PelsaVoServerAttribute symalg;
                symalg.RequestedField = "SymetricCryptMethod";
                symalg.ReturnField = Encoding.UTF8.GetBytes(((int)PelsaVoStructures.CryptMethod.AES256).ToString());
                comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[3];
                comm.Attributes[0] = key;
                comm.Attributes[1] = asymalg;
                comm.Attributes[2] = symalg;
                // This reply is serialized and sent as plain XML without a transport envelope,
                // even though the peer key is already stored at this point.
                XmlSerializer serializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoServerCommand));
                MemoryStream mstream = new MemoryStream();
                TextWriter writer = new StreamWriter(mstream);
                serializer.Serialize(writer, comm);
                writer.Close();
                SendData(mstream.ToArray());
                return true;
              }
            }
          }
          SendData(Encoding.UTF8.GetBytes("ERR"));
          return true;
        }



    /// <summary>
    /// Serializes a command to XML bytes in StreamWriter's default UTF-8. Closing the writer
    /// flushes it into the memory stream first, and ToArray still works on the closed stream. It
    /// returns null on failure, and callers then send nothing.
    /// </summary>
    private byte[] PreparePelsaVoServerCommand(PelsaVoStructures.PelsaVoServerCommand comm)
    {
        try
        {
            XmlSerializer serializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoServerCommand));
            MemoryStream Stream = new MemoryStream();
            TextWriter writer = new StreamWriter(Stream);
            serializer.Serialize(writer, comm);
            writer.Close();
            return Stream.ToArray();
        }
        catch
        {}
        return null;
    }

    //parser starts here
    private PelsaVoStructures.PelsaVoServerCommand ParseRequest(byte[] request)
    {
        // Messages have two XML layers: a transport envelope around the command. An empty
        // Envelope.Data means Data is the plain command XML; otherwise Data is decrypted first. A
        // transport without Data yields an empty command. If decryption returns null, the command
        // parse throws, which ReadData treats as the end of the connection.
        PelsaVoStructures.PelsaVoTransport tr = ParseTransport(request);
        if (tr.Data != null && tr.Data.Length > 0)
        {
            if (tr.Envelope.Data == null || tr.Envelope.Data.Length == 0) return ParseCommand(tr.Data); 
            else return this.ParseCommand(this.DecryptProtocol(tr));
        }
        return new PelsaVoStructures.PelsaVoServerCommand();
    }

    /// <summary>
    /// Reverses the sender's wrapping. The signature over the encrypted Data must verify against
    /// the peer's public key. The envelope is RSA-decrypted with _PrivateKey into a key buffer that
    /// goes unchanged to DecryptRijandel, and Data is decrypted at block size 128 or 256 according
    /// to the peer's choice. A missing signature, a failed check, an exception or an unmatched
    /// symmetric method returns null.
    /// </summary>
    private byte[] DecryptProtocol(PelsaVoStructures.PelsaVoTransport req)
    {
       if (_ServerPublicKey != null && _ServerPublicKey != "")
        {
            try
            {

                if (req.Sign.Sign == null || req.Sign.Sign.Length == 0)
                    return null;
                if (!PelsaVo.server.ServerCryptography.VerifySignedDataSHA1RSA(_ServerPublicKey, req.Data, req.Sign.Sign))
                    return null;
                byte[] enckey = null;
                byte[] data = null;
                //descript key and init vector
                switch (this._ServerAsymetricCryptMethod)
                {
                  // Both RSA sizes go through the same decryption call.
                  case PelsaVoStructures.AsymCryptMethod.RSA1024:
                    enckey = PelsaVo.server.ServerCryptography.DecryptRSA(req.Envelope.Data, this._PrivateKey);
                    break;
                  case PelsaVoStructures.AsymCryptMethod.RSA2048:
                    enckey = PelsaVo.server.ServerCryptography.DecryptRSA(req.Envelope.Data, this._PrivateKey);
                    break;
                }
                switch (this._ServerSymetricCryptMethod)
                {
                  case PelsaVoStructures.CryptMethod.AES128:
                    data = PelsaVo.server.ServerCryptography.DecryptRijandel(enckey, req.Data, 128);
                    break;
                  case PelsaVoStructures.CryptMethod.AES256:
                    data = PelsaVo.server.ServerCryptography.DecryptRijandel(enckey, req.Data, 256);
                    break;
                }
                return data;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Deserializes the inner command from XML bytes. A document that fails to deserialize yields a
    /// new empty command.
    /// </summary>
    private PelsaVoStructures.PelsaVoServerCommand ParseCommand(byte[] command)
    {
        MemoryStream stream = null;
        try
        {
            stream = new MemoryStream(command);
            XmlSerializer deserializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoServerCommand));
            PelsaVoStructures.PelsaVoServerCommand req = (PelsaVoStructures.PelsaVoServerCommand)deserializer.Deserialize(stream);
            stream.Close();
            return req;
        }
        catch
        {
            stream.Close();
        }
        return new PelsaVoStructures.PelsaVoServerCommand();
    }

    /// <summary>
    /// Deserializes the outer transport. On failure an empty transport is returned, which
    /// ParseRequest turns into an empty command.
    /// </summary>
    private PelsaVoStructures.PelsaVoTransport ParseTransport(byte[] request)
    {
        MemoryStream ms = null;
        try
        {
            ms = new MemoryStream(request);
            XmlSerializer deserializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoTransport));
            PelsaVoStructures.PelsaVoTransport req = (PelsaVoStructures.PelsaVoTransport)deserializer.Deserialize(ms);
            ms.Close();
            return req;
        }
        catch
        {
            if (ms != null) ms.Close();
        }
        return new PelsaVoStructures.PelsaVoTransport();
    }

    //prepare protocol for transport here
    private byte[] PrepareTrasport(byte[] data)
    {
        // Wraps an outgoing command. Without a peer key, Data is the plain XML and the envelope
        // stays empty, which ParseRequest reads as unencrypted. With a key, a fresh random
        // Rijndael key and IV encrypt the data, the combined key and IV are RSA-encrypted with the
        // peer's public key into the envelope, and the ciphertext is signed with _PrivateKey, the
        // order DecryptProtocol checks.
        if (data != null)
        {
          PelsaVoStructures.PelsaVoTransport tr = new PelsaVoStructures.PelsaVoTransport();
          byte[] readydata = null;
          if (_ServerPublicKey != null && _ServerPublicKey != "")
          {
            byte[] key = null;
            switch (this._ServerSymetricCryptMethod)
            {
              case PelsaVoStructures.CryptMethod.AES256:
                RijndaelManaged rijndael = new RijndaelManaged();
                // KeySize 256 gives a 32-byte key and BlockSize 256 gives a 32-byte IV, so the
                // combined buffer is 64 bytes. In the AES128 case below, the 16-byte IV makes it
                // 48 bytes.
                rijndael.BlockSize = 256;
                rijndael.KeySize = 256;
                rijndael.GenerateKey();
                rijndael.GenerateIV();
                key = this.PutArrayTogether(rijndael.Key, rijndael.IV);
                if (key != null)
                {
                  readydata = PelsaVo.server.ServerCryptography.EncryptRijandel(key, data, 256);
                }
                break;
              case PelsaVoStructures.CryptMethod.AES128:
                RijndaelManaged rijndael1 = new RijndaelManaged();
                rijndael1.BlockSize = 128;
                rijndael1.KeySize = 256;
                rijndael1.GenerateKey();
                rijndael1.GenerateIV();
                key = this.PutArrayTogether(rijndael1.Key, rijndael1.IV);
                if (key != null)
                {
                  readydata = PelsaVo.server.ServerCryptography.EncryptRijandel(key, data, 128);
                }
                break;
            }
            // The envelope and signature are set only when encryption produced data. An unmatched
            // cipher choice leaves Data null.
            if (key != null && readydata != null)
            {
                tr.Envelope.Data = PelsaVo.server.ServerCryptography.EncryptRSA(key, this._ServerPublicKey);
                tr.Sign.HashType = PelsaVoStructures.HashTypes.SHA512;
                tr.Sign.Sign = PelsaVo.server.ServerCryptography.SignDataSHA1RSA(this._PrivateKey, readydata);
            }
          }
          else readydata = data;
          tr.Data = readydata;
          XmlSerializer serializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoTransport));
          MemoryStream Stream = new MemoryStream();
          TextWriter writer = new StreamWriter(Stream);
          serializer.Serialize(writer, tr);
          writer.Close();
          return Stream.ToArray();
        }
        return null;
    }
    
    /// <summary>
    /// Concatenates the two arrays with the first one first. Here that is the Rijndael key followed
    /// by its IV, the layout passed to EncryptRijandel and placed in the envelope.
    /// </summary>
    private byte[] PutArrayTogether(byte[] arr1, byte[] arr2)
    {
        byte[] Arr = new byte[arr1.Length + arr2.Length];
        arr1.CopyTo(Arr, 0);
        arr2.CopyTo(Arr, arr1.Length);
        return Arr;
    }
}
}
