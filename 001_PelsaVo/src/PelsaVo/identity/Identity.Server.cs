using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using PelsaVoStructures;

namespace PelsaVo.identity
{
    /// <summary>
    /// The identity's work with its identity server (port 1975): the connection under its PelsaVo
    /// number, backups, login data and permission pointers sent to other numbers (encrypted for
    /// each receiver's public key), what others sent it, and the confirmation of a remote log-in.
    /// </summary>
    public partial class Identity
    {
        private PelsaVo.server.ServerOperation _server = null;

        private bool Connected
        {
            get { return _server != null && _server.IsConnected && _server.IsLogged; }
        }

        /// <summary>
        /// Logs in to the identity's server with its number and server password, hands over the
        /// identity's public key and takes what other numbers sent it.
        /// </summary>
        public bool ConnectToServer()
        {
            if (isvirtual || _PelsaVoNumber == null || _PelsaVoNumber == "" || data.PersonalData.ServerPassword == null) return false;
            DisconnectFromServer();
            PelsaVo.server.ServerOperation so = new PelsaVo.server.ServerOperation();
            so.hostid = this;
            if (!so.ConnectToServer(data.AuthHost.AuthHostIP, data.AuthHost.AuthHostDomain) || !so.GetPublicKey() || !so.Login(_PelsaVoNumber, data.PersonalData.ServerPassword))
            {
                so.Disconect();
                return false;
            }
            _server = so;
            if (data.PersonalData.Keys.PublicKey != null) so.PutPublicKey(Encoding.UTF8.GetString(data.PersonalData.Keys.PublicKey));
            ReceiveData();
            DateTime updated = so.CheckUpdateIdentityTime();
            DateTime backup;
            // The backup date is kept to the second, and the copy takes a moment to reach the server.
            if (updated != DateTime.MinValue && (!DateTime.TryParse(LastBackupDate, out backup) || updated > backup.AddSeconds(2))) updateid = true;
            return true;
        }

        private void DisconnectFromServer()
        {
            if (_server != null) _server.Disconect();
            _server = null;
        }

        /// <summary>
        /// Keeps the connection alive; a failed ping ends it.
        /// </summary>
        public void Ping()
        {
            if (Connected) _server.Ping();
        }

        private bool ConnectedOrConnect()
        {
            return Connected || ConnectToServer();
        }

        /// <summary>
        /// Sends the identity file, and the identity's Brivinia, to the server.
        /// </summary>
        private void BackupIdentity()
        {
            if (!ConnectedOrConnect()) return;
            // The copy carries its own backup date, so that it is known again when it is taken
            // back from the server.
            string previous = LastBackupDate;
            LastBackupDate = DateTime.Now.ToString();
            byte[] file = GetIdentityData();
            string mtk = Path.Combine(Path.GetDirectoryName(IdentityPath), IdentityName + ".mtk");
            if (!File.Exists(mtk)) mtk = _BriviniaPath;
            byte[] brivinia = mtk != null && File.Exists(mtk) ? File.ReadAllBytes(mtk) : null;
            if (_server.BackupData(file, brivinia, new SHA512Managed().ComputeHash(file))) SaveIdentity();
            else LastBackupDate = previous;
        }

        /// <summary>
        /// Takes the server's copy of the identity when it opens under this identity's password.
        /// </summary>
        public void UpdateIdentityFromServer()
        {
            if (!ConnectedOrConnect()) return;
            byte[] file = _server.UpdateIdentity();
            if (file == null || !LoadData(PassHash.Hash, file)) return;
            updateid = false;
            SaveIdentity();
            if (host != null) host.InvUpdateIDInterface();
        }

        /// <summary>
        /// The number registered for this identity, its server password, server and expiry.
        /// </summary>
        public void Register(string pelsavonumber, byte[] serverpassword, PelsaVoAuthHost authhost, string expirationdate)
        {
            _PelsaVoNumber = pelsavonumber;
            data.PersonalData.ServerPassword = serverpassword;
            data.AuthHost = authhost;
            data.PersonalData.ActivationExpirationDate = expirationdate;
            SaveIdentity();
        }

        /// <summary>
        /// Where the identity's access file is kept.
        /// </summary>
        public string AccessFilePath
        {
            get { return Path.Combine(Path.GetDirectoryName(IdentityPath), IdentityName + ".acf"); }
        }

        /// <summary>
        /// Loads the access file of a number onto the identity, once its server accepts it.
        /// </summary>
        public bool AttachAccessFile(string pelsavonumber, byte[] accessfile)
        {
            PelsaVo.server.PelsaVoAccessFile file;
            try
            {
                file = (PelsaVo.server.PelsaVoAccessFile)new XmlSerializer(typeof(PelsaVo.server.PelsaVoAccessFile)).Deserialize(new MemoryStream(accessfile));
            }
            catch
            {
                return false;
            }
            PelsaVo.server.ServerOperation so = new PelsaVo.server.ServerOperation();
            if (!so.ConnectToServer(file.Host, pelsavonumber.Substring(pelsavonumber.IndexOf('#') + 1)) || !so.GetPublicKey()) return false;
            LoginFromFileAttr found = so.LoginFromFile(accessfile, pelsavonumber);
            so.Disconect();
            if (found == null || found.isblocked) return false;
            PelsaVoAuthHost authhost = new PelsaVoAuthHost();
            authhost.AuthHostIP = found.serverip;
            authhost.AuthHostDomain = found.serverdomain;
            authhost.HostSite = found.serverurl;
            Register(found.PelsaVoNumber, file.Password, authhost, data.PersonalData.ActivationExpirationDate);
            File.WriteAllBytes(AccessFilePath, accessfile);
            ConnectToServer();
            return true;
        }

        /// <summary>
        /// Asks the server to extend the number's registration with a registration code.
        /// </summary>
        public bool ExtendRegistration(string registercode)
        {
            return ConnectedOrConnect() && _server.ExtendActivation(registercode, this);
        }

        public void EnterNewExpiredDate(string expirationdate)
        {
            data.PersonalData.ActivationExpirationDate = expirationdate;
            SaveIdentity();
        }

        #region Data for other numbers
        /// <summary>
        /// The login data packed for a receiver: Rijndael under a new key that travels encrypted
        /// with the receiver's public key.
        /// </summary>
        private byte[] Seal(PelsaVoLoginData ldata, string receiverkey)
        {
            byte[] key = new byte[64];
            new RNGCryptoServiceProvider().GetBytes(key);
            PelsaVoTransport sealed1 = new PelsaVoTransport();
            sealed1.Data = PelsaVo.server.ServerCryptography.EncryptRijandel(key, Serialize(ldata), 256);
            sealed1.Envelope.Data = PelsaVo.server.ServerCryptography.EncryptRSA(key, receiverkey);
            MemoryStream ms = new MemoryStream();
            new XmlSerializer(typeof(PelsaVoTransport)).Serialize(ms, sealed1);
            return ms.ToArray();
        }

        private PelsaVoLoginData Open(byte[] sealeddata)
        {
            try
            {
                PelsaVoTransport sealed1 = (PelsaVoTransport)new XmlSerializer(typeof(PelsaVoTransport)).Deserialize(new MemoryStream(sealeddata));
                byte[] key = PelsaVo.server.ServerCryptography.DecryptRSA(sealed1.Envelope.Data, Encoding.UTF8.GetString(data.PersonalData.Keys.PrivateKey));
                string xml = Encoding.UTF8.GetString(PelsaVo.server.ServerCryptography.DecryptRijandel(key, sealed1.Data, 256)).TrimEnd('\0');
                return (PelsaVoLoginData)new XmlSerializer(typeof(PelsaVoLoginData)).Deserialize(new StringReader(xml));
            }
            catch
            {
                return null;
            }
        }

        private static byte[] Serialize(PelsaVoLoginData ldata)
        {
            MemoryStream ms = new MemoryStream();
            new XmlSerializer(typeof(PelsaVoLoginData)).Serialize(ms, ldata);
            return ms.ToArray();
        }

        /// <summary>
        /// A copy of the login data to send, from this identity's number.
        /// </summary>
        private PelsaVoLoginData Outgoing(PelsaVoLoginData ldata)
        {
            PelsaVoLoginData copy = (PelsaVoLoginData)new XmlSerializer(typeof(PelsaVoLoginData)).Deserialize(new MemoryStream(Serialize(ldata)));
            copy.Sender = _PelsaVoNumber;
            copy.PermisionEntries = null;
            return copy;
        }

        /// <summary>
        /// The public keys of the numbers that have one.
        /// </summary>
        private List<PelsaVoServerAttribute> ReceiverKeys(List<string> numbers)
        {
            return _server.GetClientPublicKey(numbers) ?? new List<PelsaVoServerAttribute>();
        }

        /// <summary>
        /// Sends permission pointers to the login data, valid until expirationdate; gives the
        /// numbers that got them.
        /// </summary>
        public List<string> MakePermisionPointer(List<PelsaVoLoginData> logindata, List<string> numbers, DateTime expirationdate)
        {
            List<string> receivers = new List<string>();
            if (!ConnectedOrConnect()) return receivers;
            foreach (PelsaVoServerAttribute receiver in ReceiverKeys(numbers))
            {
                bool sent = true;
                foreach (PelsaVoLoginData ldata in logindata)
                {
                    PelsaVoLoginData pointer = Outgoing(ldata);
                    pointer.LoginExpireDate = expirationdate;
                    sent &= _server.CopyPermisionPointer(Seal(pointer, Encoding.UTF8.GetString(receiver.ReturnField)), receiver.RequestedField);
                }
                if (sent) receivers.Add(receiver.RequestedField);
            }
            return receivers;
        }

        /// <summary>
        /// Sends copies of the login data; true when every number got them.
        /// </summary>
        public bool CopyLoginDataToOtherUser(List<PelsaVoLoginData> logindata, List<string> numbers)
        {
            if (!ConnectedOrConnect()) return false;
            List<PelsaVoServerAttribute> receivers = ReceiverKeys(numbers);
            bool sent = receivers.Count == numbers.Count;
            foreach (PelsaVoServerAttribute receiver in receivers)
            {
                foreach (PelsaVoLoginData ldata in logindata)
                {
                    sent &= _server.CopyLoginData(Seal(Outgoing(ldata), Encoding.UTF8.GetString(receiver.ReturnField)), receiver.RequestedField);
                }
            }
            return sent;
        }

        /// <summary>
        /// Sends the changed login data again to the numbers that hold pointers to it.
        /// </summary>
        public void UpdatePermisionPointer(PelsaVoLoginData logindata, List<string> numbers)
        {
            if (!Connected || logindata.PermisionEntries == null) return;
            foreach (PelsaVoServerAttribute receiver in ReceiverKeys(numbers))
            {
                foreach (PelsaVoPermisionEntry entry in logindata.PermisionEntries)
                {
                    if (entry.PelsaVoNumber != receiver.RequestedField) continue;
                    PelsaVoLoginData pointer = Outgoing(logindata);
                    pointer.LoginExpireDate = entry.DateExpiration;
                    _server.CopyPermisionPointer(Seal(pointer, Encoding.UTF8.GetString(receiver.ReturnField)), receiver.RequestedField);
                }
            }
        }

        /// <summary>
        /// Sends the refused pointers back to their senders.
        /// </summary>
        public bool RejectPointers()
        {
            if (rejectedlist.Count == 0 || !ConnectedOrConnect()) return false;
            Dictionary<string, List<PelsaVoServerAttribute>> bysender = new Dictionary<string, List<PelsaVoServerAttribute>>();
            foreach (PelsaVoLoginData pointer in rejectedlist)
            {
                if (!bysender.ContainsKey(pointer.Sender)) bysender[pointer.Sender] = new List<PelsaVoServerAttribute>();
                PelsaVoServerAttribute attr;
                attr.RequestedField = "pointer";
                attr.ReturnField = Encoding.UTF8.GetBytes(pointer.ServiceName + "\n" + Encoding.UTF8.GetString(pointer.Login));
                bysender[pointer.Sender].Add(attr);
            }
            foreach (KeyValuePair<string, List<PelsaVoServerAttribute>> sender in bysender)
            {
                _server.RejectPointers(sender.Value, sender.Key);
            }
            rejectedlist.Clear();
            return true;
        }

        /// <summary>
        /// Takes the login data and pointers other numbers sent, and drops the entries of the
        /// pointers that receivers refused.
        /// </summary>
        private void ReceiveData()
        {
            foreach (PelsaVoServerAttribute attr in _server.GetCopiedData() ?? new List<PelsaVoServerAttribute>())
            {
                PelsaVoLoginData ldata = Open(attr.ReturnField);
                if (ldata != null) receivedcopieddata.Add(ldata);
            }
            foreach (PelsaVoServerAttribute attr in _server.GetPermisionPointers() ?? new List<PelsaVoServerAttribute>())
            {
                PelsaVoLoginData pointer = Open(attr.ReturnField);
                if (pointer != null) receivedpermisionpointers.Add(pointer);
            }
            List<PelsaVoServerAttribute> rejected = _server.GetRejectedPointers();
            if (rejected == null) return;
            foreach (PelsaVoServerAttribute attr in rejected)
            {
                string[] pointer = Encoding.UTF8.GetString(attr.ReturnField).Split('\n');
                foreach (PelsaVoLoginData ldata in _LoginData)
                {
                    if (ldata.PermisionEntries == null || ldata.ServiceName != pointer[0] || Encoding.UTF8.GetString(ldata.Login) != pointer[1]) continue;
                    List<PelsaVoPermisionEntry> entries = new List<PelsaVoPermisionEntry>(ldata.PermisionEntries);
                    entries.RemoveAll(delegate(PelsaVoPermisionEntry entry) { return entry.PelsaVoNumber == attr.RequestedField; });
                    ldata.PermisionEntries = entries.Count > 0 ? entries.ToArray() : null;
                }
            }
            SaveIdentity();
        }
        #endregion

        /// <summary>
        /// A request the server pushes: new data from other numbers, refused pointers, a newer
        /// copy of the identity, or a remote log-in for the user to confirm.
        /// </summary>
        public void PerformServerReceiveOperation(PelsaVoServerCommand command)
        {
            switch (command.Command.ToLower())
            {
                case "newdata":
                case "rejectedpointers":
                    ReceiveData();
                    break;
                case "updateidentity":
                    updateid = true;
                    break;
                case "confirmbrivinia":
                    IdentityRequests request = new IdentityRequests();
                    request.ServiceName = "Remote log-in: " + IdentityName;
                    request.hostid = this;
                    if (host != null) host.idmanagement.AddLoginRequestToList(request);
                    break;
            }
        }

        public void SendConfirmBrivinia(bool confirm)
        {
            if (_server != null) _server.SendConfirmBrivinia(confirm);
        }
    }
}
