/*
 * Acts as a COM-visible client for a listener on local TCP port 909. Each message is
 * XML-serialized, wrapped in PelsaVoTransport and ended by the text </EOT>, and each answer is
 * read up to the same marker. Calls go in order: ConnectToServer opens the socket, GetPublicKey
 * trades RSA keys and method numbers, and then commands are built in _command and sent, with the
 * answer kept in _answer for the getters. The helper commands reuse that cycle, so each replaces
 * the previous command and answer. An instance holds one socket and one key pair, with no locking.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using PelsaVoStructuresDLL;

namespace netidconnectionbridge
{
    /// <summary>
    /// The connection bridge that plug-ins create: a client of Brivinia's listener on localhost
    /// port 909. A command is built with NewServerCommand, AddCommandName and AddCommandAttribute,
    /// sent packed in PelsaVoTransport (encrypted and signed once the keys are exchanged), and the
    /// answer is read back through GetCommandName and the GetAttribute members.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(Inetidconnectionbridge))]
    [ProgId("netidconnectionbridge.ServerOperation")]
    public class ServerOperation : Inetidconnectionbridge
    {
        /// <summary>
        /// Both keys are RSA keys in the .NET XML key format. They are created at the first
        /// GetPublicKey unless set through the setters beforehand.
        /// </summary>
        private string _PublicKey;
        private string _PrivateKey;
        private Socket _worksocket = null;
        /// <summary>
        /// This is non-null only after a completed GetPublicKey. PrepareTrasport and ParseRequest
        /// treat null as meaning no encryption is possible.
        /// </summary>
        private string _ServerPublicKey = null;
        private AsymCryptMethod _ServerAsymetricCryptMethod;
        private CryptMethod _ServerSymetricCryptMethod;
        /// <summary>
        /// This flag governs outgoing commands only; answers are decrypted whenever they carry an
        /// envelope.
        /// </summary>
        private bool _iscrypt = false;
        /// <summary>
        /// The command being built by the Add methods, replaced by NewServerCommand.
        /// </summary>
        private PelsaVoServerCommand _command = new PelsaVoServerCommand();
        private PelsaVoServerCommand _answer = new PelsaVoServerCommand();
        /// <summary>
        /// Loaded once per process for GetResourceString, from the resources embedded in this
        /// assembly under that base name.
        /// </summary>
        private static ResourceManager _resources = new ResourceManager("netidconnectionbridge.netidstrings", typeof(ServerOperation).Assembly);

        public ServerOperation()
        {
        }

        #region keys

        public void GenerateKeys()
        {
            // 2048-bit key. ToXmlString(false) gives only the public parameters and true adds the
            // private ones; only the public string is sent, by GetPublicKey.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            _PublicKey = rsa.ToXmlString(false);
            _PrivateKey = rsa.ToXmlString(true);
        }

        public string GetCryptPublicKey()
        {
            return _PublicKey;
        }

        /// <summary>
        /// Setting both keys lets a caller reuse a stored pair. If either is null at GetPublicKey,
        /// both are regenerated.
        /// </summary>
        public void SetCryptPublicKey(string key)
        {
            _PublicKey = key;
        }

        public string GetCryptPrivateKey()
        {
            return _PrivateKey;
        }

        public void SetCryptPrivateKey(string key)
        {
            _PrivateKey = key;
        }

        #endregion

        #region connection

        public bool ConnectToServer()
        {
            // Any previous connection is closed, with its ShutDown command, and the old server key
            // is dropped, so a reconnect always needs a fresh key exchange.
            DisconectFromServer();
            _ServerPublicKey = null;
            try
            {
                // localhost may resolve to several addresses, such as ::1 and 127.0.0.1. They are
                // tried in the resolver's order, and the first that accepts is kept.
                foreach (IPAddress address in Dns.GetHostEntry("localhost").AddressList)
                {
                    Socket socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        socket.Connect(new IPEndPoint(address, 909));
                        _worksocket = socket;
                        return true;
                    }
                    catch
                    {
                        // A refused address only closes its own socket and moves on; if every
                        // address fails, false is returned.
                        socket.Close();
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        public void DisconectFromServer()
        {
            if (_worksocket == null) return;
            try
            {
                PelsaVoServerCommand comm = new PelsaVoServerCommand();
                comm.Command = "ShutDown";
                // Tells the listener to end the session before the socket is shut down. With
                // encryption on, this command goes encrypted like any other, and send errors are
                // swallowed so the socket is dropped either way.
                Send(PrepareCommandToSend(comm));
                _worksocket.Shutdown(SocketShutdown.Both);
                _worksocket.Close();
            }
            catch
            {
            }
            // Reached on success and failure alike, so IsConnected reports false afterwards.
            _worksocket = null;
        }

        public bool IsConnected()
        {
            // This only says that a socket was opened and not closed through DisconectFromServer.
            // A listener that hung up shows as SendData returning null.
            return _worksocket != null;
        }

        /// <summary>
        /// Exchanges public keys and crypt methods with the listener. Its answers are encrypted
        /// from then on; iscrypt says whether this side encrypts the commands it sends too.
        /// </summary>
        public bool GetPublicKey(bool iscrypt)
        {
            // Keys are generated lazily. Both must be present, so a missing half regenerates the
            // whole pair.
            if (_PublicKey == null || _PrivateKey == null) GenerateKeys();
            PelsaVoServerCommand comm = new PelsaVoServerCommand();
            comm.Command = "GetPublicKey";
            comm.Attributes = new PelsaVoServerAttribute[3];
            comm.Attributes[0] = NewAttribute("PublicKey", _PublicKey);
            // Method numbers travel as the decimal text of the enum values.
            comm.Attributes[1] = NewAttribute("AsymetricCryptMethod", ((int)AsymCryptMethod.RSA2048).ToString());
            comm.Attributes[2] = NewAttribute("SymetricCryptMethod", ((int)CryptMethod.AES256).ToString());
            // Cleared before sending, so the request goes unencrypted (PrepareTrasport needs a
            // server key) and a failed exchange leaves no stale key.
            _ServerPublicKey = null;
            byte[] answer = SendData(PrepareTrasport(PreparePelsaVoServerCommand(comm)));
            if (answer == null) return false;
            // The answer is read as a bare PelsaVoServerCommand, not through ParseRequest.
            PelsaVoServerCommand keys = ParseCommand(answer);
            if (keys.Command == null || keys.Attributes == null) return false;
            string serverkey = null;
            bool enckeya = false;
            bool enckeys = false;
            foreach (PelsaVoServerAttribute attr in keys.Attributes)
            {
                // Unknown attribute names are ignored, and a repeated name keeps its last value.
                switch (attr.RequestedField)
                {
                    case "Key":
                        serverkey = Encoding.UTF8.GetString(attr.ReturnField);
                        break;
                    case "AsymetricCryptMethod":
                        // A non-numeric method value makes int.Parse throw FormatException out of
                        // this method.
                        _ServerAsymetricCryptMethod = (AsymCryptMethod)int.Parse(Encoding.UTF8.GetString(attr.ReturnField));
                        enckeya = true;
                        break;
                    case "SymetricCryptMethod":
                        _ServerSymetricCryptMethod = (CryptMethod)int.Parse(Encoding.UTF8.GetString(attr.ReturnField));
                        enckeys = true;
                        break;
                }
            }
            // All three values must have come back; otherwise the exchange fails and encryption
            // stays off.
            if (serverkey == null || serverkey == "" || !enckeya || !enckeys) return false;
            _ServerPublicKey = serverkey;
            // Set last, so commands switch to encryption only after a complete exchange.
            _iscrypt = iscrypt;
            return true;
        }

        #endregion

        #region command and answer

        public void NewServerCommand()
        {
            _command = new PelsaVoServerCommand();
            // An empty array rather than null, so the command starts with zero attributes.
            _command.Attributes = new PelsaVoServerAttribute[0];
        }

        public bool AddCommandName(string Name)
        {
            // An empty name is refused and leaves the previous name in place.
            if (Name == null || Name == "") return false;
            _command.Command = Name;
            return true;
        }

        public bool AddCommandAttribute(string AttrName, string AttrValue)
        {
            if (AttrName == null || AttrName == "") return false;
            // The ?? covers a command that never went through NewServerCommand, such as the
            // initial field value. The array grows by one per call, so three calls give arrays of
            // 1, 2 and 3 elements, and the call order is the order sent.
            PelsaVoServerAttribute[] old = _command.Attributes ?? new PelsaVoServerAttribute[0];
            _command.Attributes = new PelsaVoServerAttribute[old.Length + 1];
            old.CopyTo(_command.Attributes, 0);
            // A null value goes as an empty string, because Encoding.GetBytes throws on null.
            _command.Attributes[old.Length] = NewAttribute(AttrName, AttrValue ?? "");
            return true;
        }

        public bool DeleteCommandAttributes()
        {
            _command.Attributes = new PelsaVoServerAttribute[0];
            return true;
        }

        /// <summary>
        /// The answer's command name; a plain answer ("OK", "ERR", "loginagain" ...) is its text.
        /// </summary>
        public string GetCommandName()
        {
            // Never null: no answer yet, or an answer without a command, gives "".
            return _answer.Command ?? "";
        }

        public string GetAttributeValue(string name)
        {
            // A linear search in which the first attribute with that exact, case-sensitive name
            // wins. A missing name gives "", the same as an empty value.
            for (int i = 0; i < GetAttributesLength(); i++)
            {
                if (_answer.Attributes[i].RequestedField == name) return GetAttributeValue(i);
            }
            return "";
        }

        public string GetAttributeValue(int pos)
        {
            // Out-of-range positions and attributes without bytes both read as "".
            if (pos < 0 || pos >= GetAttributesLength() || _answer.Attributes[pos].ReturnField == null) return "";
            return Encoding.UTF8.GetString(_answer.Attributes[pos].ReturnField);
        }

        public string GetAttributeName(int pos)
        {
            if (pos < 0 || pos >= GetAttributesLength()) return "";
            return _answer.Attributes[pos].RequestedField;
        }

        public int GetAttributesLength()
        {
            return _answer.Attributes == null ? 0 : _answer.Attributes.Length;
        }

        /// <summary>
        /// Sends the command being built and reads the answer back; false when nothing came back.
        /// </summary>
        public bool SendCommand()
        {
            // The old answer is discarded first, so a failed send leaves the getters reporting an
            // empty answer rather than the previous one.
            _answer = new PelsaVoServerCommand();
            // Nothing is sent until AddCommandName has named the command.
            if (_command.Command == null) return false;
            byte[] answer = SendData(PrepareCommandToSend(_command));
            if (answer == null) return false;
            // Trailing NULs are trimmed before the test. An answer without a PelsaVoTransport
            // element is taken as a plain status word; for example, "OK" becomes the command name
            // with no attributes.
            string text = Encoding.UTF8.GetString(answer).TrimEnd('\0');
            if (text.IndexOf("<PelsaVoTransport") > -1)
            {
                _answer = ParseRequest(answer);
                // A transport answer that could not be read or verified has a null command, which
                // makes this false.
                return _answer.Command != null;
            }
            _answer.Command = text;
            return true;
        }

        /// <summary>
        /// As SendCommand, and the listener did not refuse the command.
        /// </summary>
        public bool SendCommandAndCheck()
        {
            // The comparison ignores case, so "err" is a refusal too. Any other answer, including
            // "loginagain", counts as success.
            return SendCommand() && GetCommandName().ToUpper() != "ERR";
        }

        #endregion

        #region listener's commands

        public bool Login(string type)
        {
            NewServerCommand();
            AddCommandName("login");
            AddCommandAttribute("servicetype", type);
            // More than one attribute is required, so an answer carrying a single attribute counts
            // as failure.
            return SendCommandAndCheck() && GetAttributesLength() > 1;
        }

        public bool SendDomainExist(string sdomain)
        {
            NewServerCommand();
            AddCommandName("checkdomain");
            AddCommandAttribute("servicename", sdomain);
            AddCommandAttribute("servicetype", "www");
            // Only an exact "OK" gives true; ERR or any other text gives false.
            return SendCommand() && GetCommandName() == "OK";
        }

        public bool GetLoginDataFromSite(string domain, string baseurl)
        {
            // Sends empty text and password field lists.
            return GetLoginDataFromSite(domain, baseurl, "", "");
        }

        public bool GetLoginDataFromSite(string domain, string baseurl, string textfields, string passfields)
        {
            NewServerCommand();
            AddCommandName("getloginfromurl");
            AddCommandAttribute("servicename", domain);
            AddCommandAttribute("url", baseurl);
            AddCommandAttribute("textfields", textfields);
            AddCommandAttribute("passfields", passfields);
            // At least one attribute must come back, so a bare OK counts as failure.
            return SendCommandAndCheck() && GetAttributesLength() > 0;
        }

        /// <summary>
        /// Saves typed login data (unless it exists already), then binds the page's login and
        /// password field names to the URL.
        /// </summary>
        public bool SaveLoginDataFromSite(string loginname, string loginvalue, string passname, string passvalue, string domain, string baseurl, bool iscrypt, bool logindataexist)
        {
            // With iscrypt set, the keys are exchanged again first, so the commands below go
            // encrypted. Without it, they use whatever encryption state the connection already
            // has.
            if (iscrypt && !GetPublicKey(true)) return false;
            if (!logindataexist)
            {
                NewServerCommand();
                AddCommandName("savelogindata");
                AddCommandAttribute("servicename", domain);
                AddCommandAttribute("username", loginvalue);
                AddCommandAttribute("password", passvalue);
                // A refused save stops here, so no URL binding is made for login data that was not
                // stored.
                if (!SendCommand() || GetCommandName() != "OK") return false;
            }
            // The field names loginname and passname, not the typed values, are what get bound to
            // the URL.
            return AddDomain(loginname, passname, domain, baseurl);
        }

        /// <summary>
        /// Binds the page's login and password field names to the URL of the domain's login data.
        /// </summary>
        public bool AddDomain(string textfields, string passfields, string domain, string url)
        {
            NewServerCommand();
            AddCommandName("saveloginurldata");
            AddCommandAttribute("servicename", domain);
            AddCommandAttribute("loginurl", url);
            // Here the username and password attributes carry field names, not the values that
            // savelogindata sends under the same names.
            AddCommandAttribute("username", textfields);
            AddCommandAttribute("password", passfields);
            return SendCommand() && GetCommandName() == "OK";
        }

        /// <summary>
        /// The PelsaVoServiceRequest XML by which a page names its service, or "" where it has none.
        /// </summary>
        public string FindServiceTags(string inhtml)
        {
            if (inhtml == null) return "";
            // The opening tag is searched for without regard to case, and the closing tag only
            // after it.
            int start = inhtml.IndexOf("<PelsaVoServiceRequest", StringComparison.OrdinalIgnoreCase);
            string endtag = "</PelsaVoServiceRequest>";
            int end = start < 0 ? -1 : inhtml.IndexOf(endtag, start, StringComparison.OrdinalIgnoreCase);
            if (end < 0) return "";
            // Returns the text from the opening tag through the end of the first closing tag. For
            // "<p><PelsaVoServiceRequest ...>...</PelsaVoServiceRequest></p>", the outer p tags
            // are cut off, and only the page's first request is taken.
            return inhtml.Substring(start, end + endtag.Length - start);
        }

        /// <summary>
        /// Reads the page's service request into the command being built: its first command,
        /// with the service's name and type and the command's fields as attributes.
        /// </summary>
        public bool GetServiceRequest(string innerhtml)
        {
            string tags = FindServiceTags(innerhtml);
            if (tags == "") return false;
            PelsaVoServiceRequest req;
            try
            {
                // XML that the serializer cannot read gives false rather than an exception.
                req = (PelsaVoServiceRequest)new XmlSerializer(typeof(PelsaVoServiceRequest)).Deserialize(new StringReader(tags));
            }
            catch
            {
                return false;
            }
            // Only the first command is used; any later ones are ignored.
            if (req.Commands == null || req.Commands.Length == 0) return false;
            NewServerCommand();
            AddCommandName(req.Commands[0].Command);
            // servicename and servicetype always come first, before the page's own fields, and
            // null values go as empty strings.
            AddCommandAttribute("servicename", req.ServiceName);
            AddCommandAttribute("servicetype", req.ServiceType);
            if (req.Commands[0].Attributes != null)
            {
                foreach (PelsaVoAttribute attr in req.Commands[0].Attributes)
                {
                    AddCommandAttribute(attr.RequestedField, attr.ReturnField);
                }
            }
            return true;
        }

        public string GetResourceString(string name)
        {
            try
            {
                // A missing name and a lookup error both give "".
                return _resources.GetString(name) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Starts Brivinia's help, help\Help.exe beside the bridge; gives its path, or "" when it
        /// could not be started.
        /// </summary>
        public string RunHelp()
        {
            try
            {
                // The path is built from the bridge assembly's own location, not from the working
                // directory.
                string help = Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(ServerOperation).Assembly.Location), "help"), "Help.exe");
                // Only the start is checked; what Help.exe does afterwards is not.
                Process.Start(help);
                return help;
            }
            catch
            {
                return "";
            }
        }

        #endregion

        #region transport

        private static PelsaVoServerAttribute NewAttribute(string name, string value)
        {
            PelsaVoServerAttribute attr = new PelsaVoServerAttribute();
            attr.RequestedField = name;
            // Values always travel as UTF-8 bytes, and the getters decode them the same way.
            attr.ReturnField = Encoding.UTF8.GetBytes(value);
            return attr;
        }

        private bool Send(byte[] data)
        {
            if (_worksocket == null || data == null) return false;
            // No length is sent; the text </EOT>, written after the data, is the only end marker.
            _worksocket.Send(data);
            _worksocket.Send(Encoding.UTF8.GetBytes("</EOT>"));
            return true;
        }

        /// <summary>
        /// Sends one message and reads the answer up to its </EOT>; null when the listener closed
        /// the connection or nothing could be sent.
        /// </summary>
        public byte[] SendData(byte[] data)
        {
            // Socket errors also end in null.
            try
            {
                if (!Send(data)) return null;
                MemoryStream received = new MemoryStream();
                // Bytes are read in chunks of up to 1023 and appended to the buffer.
                byte[] buff = new byte[1023];
                // Reading stops once 10,240,000 bytes (1024 * 10000) have arrived without the
                // marker, and null is then returned.
                while (received.Length < 1024 * 10000)
                {
                    int read = _worksocket.Receive(buff, buff.Length, SocketFlags.None);
                    // 0 bytes means the listener closed the connection; the partial data is
                    // dropped and null is returned.
                    if (read == 0) break;
                    received.Write(buff, 0, read);
                    // After every chunk the whole buffer is copied and its last six bytes tested,
                    // so the marker is found even when it is split across two reads.
                    byte[] all = received.ToArray();
                    if (all.Length >= 6 && Encoding.UTF8.GetString(all, all.Length - 6, 6) == "</EOT>")
                    {
                        // The six marker bytes are cut off; for example, 106 bytes received give a
                        // 100-byte answer.
                        byte[] result = new byte[all.Length - 6];
                        Array.Copy(all, result, result.Length);
                        return result;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        public byte[] PrepareCommandToSend(PelsaVoServerCommand command)
        {
            // Public so a caller can build the exact bytes SendData would carry, with encryption
            // applied when it is on.
            return PrepareTrasport(PreparePelsaVoServerCommand(command));
        }

        private byte[] PreparePelsaVoServerCommand(PelsaVoServerCommand comm)
        {
            MemoryStream ms = new MemoryStream();
            TextWriter tw = new StreamWriter(ms);
            new XmlSerializer(typeof(PelsaVoServerCommand)).Serialize(tw, comm);
            // Closing the writer flushes it before the bytes are taken, and MemoryStream.ToArray
            // still works after the stream is closed.
            tw.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Packs the data in PelsaVoTransport: plain, or once encrypting, Rijndael under a new key
        /// that travels RSA-encrypted for the listener, signed with this side's private key.
        /// </summary>
        private byte[] PrepareTrasport(byte[] data)
        {
            PelsaVoTransport to = new PelsaVoTransport();
            to.Data = data;
            // Encryption needs both the flag and a server key, so everything before a finished key
            // exchange, including the GetPublicKey request, goes plain.
            if (_iscrypt && _ServerPublicKey != null)
            {
                // keylength sets the Rijndael block size (128 for AES128, otherwise 256) and is
                // passed on to EncryptRijandel; KeySize stays 256 either way.
                int keylength = _ServerSymetricCryptMethod == CryptMethod.AES128 ? 128 : 256;
                RijndaelManaged aes = new RijndaelManaged();
                aes.BlockSize = keylength;
                aes.KeySize = 256;
                aes.GenerateKey();
                aes.GenerateIV();
                // Key and IV travel together as one blob: 32 key bytes followed by an IV of 16 or
                // 32 bytes, matching the block size, for 48 or 64 bytes in all.
                byte[] enckey = new byte[aes.Key.Length + aes.IV.Length];
                aes.Key.CopyTo(enckey, 0);
                aes.IV.CopyTo(enckey, aes.Key.Length);
                to.Data = ServerCryptography.EncryptRijandel(enckey, data, keylength);
                // The blob is encrypted with the listener's public key, and a new key and IV are
                // made for every message.
                to.Envelope.Data = ServerCryptography.EncryptRSA(enckey, _ServerPublicKey);
                to.Sign.HashType = HashTypes.SHA512;
                // The signature covers the encrypted data, not the plain data, and is made with
                // this side's private key.
                to.Sign.Sign = ServerCryptography.SignDataSHA1RSA(_PrivateKey, to.Data);
            }
            MemoryStream ms = new MemoryStream();
            TextWriter tw = new StreamWriter(ms);
            new XmlSerializer(typeof(PelsaVoTransport)).Serialize(tw, to);
            tw.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Reads a PelsaVoTransport answer; an encrypted one must carry the listener's signature.
        /// A refused or unreadable answer gives an empty command.
        /// </summary>
        public PelsaVoServerCommand ParseRequest(byte[] request)
        {
            try
            {
                PelsaVoTransport tr = (PelsaVoTransport)new XmlSerializer(typeof(PelsaVoTransport)).Deserialize(new MemoryStream(request));
                // Empty data gives an empty command, which callers read as a failed answer.
                if (tr.Data == null || tr.Data.Length == 0) return new PelsaVoServerCommand();
                // No envelope means a plain answer, which is taken as it is even when this side
                // encrypts.
                if (tr.Envelope.Data == null || tr.Envelope.Data.Length == 0) return ParseCommand(tr.Data);
                // An envelope without a known server key or without a signature is refused.
                if (_ServerPublicKey == null || tr.Sign.Sign == null || tr.Sign.Sign.Length == 0) return new PelsaVoServerCommand();
                // The signature is checked on the encrypted data before anything is decrypted.
                if (!ServerCryptography.VerifySignedDataSHA1RSA(_ServerPublicKey, tr.Data, tr.Sign.Sign)) return new PelsaVoServerCommand();
                // The blob holds key and IV together, as PrepareTrasport builds them, and
                // DecryptRijandel gets it whole.
                byte[] key = ServerCryptography.DecryptRSA(tr.Envelope.Data, _PrivateKey);
                if (key == null) return new PelsaVoServerCommand();
                // The block size follows the method the listener announced, the same rule
                // PrepareTrasport uses.
                int keylength = _ServerSymetricCryptMethod == CryptMethod.AES128 ? 128 : 256;
                return ParseCommand(ServerCryptography.DecryptRijandel(key, tr.Data, keylength));
            }
            catch
            {
                return new PelsaVoServerCommand();
            }
        }

        private PelsaVoServerCommand ParseCommand(byte[] command)
        {
            try
            {
                // Trims NUL padding and the U+FEFF character that a UTF-8 byte-order mark decodes
                // to, so the text starts at the XML itself.
                string xml = Encoding.UTF8.GetString(command).Trim('\0', '\uFEFF');
                return (PelsaVoServerCommand)new XmlSerializer(typeof(PelsaVoServerCommand)).Deserialize(new StringReader(xml));
            }
            catch
            {
                // Unreadable XML gives an empty command whose null Command is the failure signal
                // that SendCommand and GetPublicKey check.
                return new PelsaVoServerCommand();
            }
        }

        #endregion
    }
}
