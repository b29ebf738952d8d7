// One connection to the identity server stand-in: reads each command, answers it with
// Response=true, and sends the requests that other connections push to its number.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using PelsaVo.server;
using PelsaVoStructures;

public class Session
{
    private readonly IdentityServer server;
    private readonly Socket socket;
    private readonly string publickey;
    private readonly string privatekey;
    private readonly object sending = new object();
    private string clientkey;
    private string code;
    public string Number;
    private bool? confirmed;

    public Session(IdentityServer server, Socket socket)
    {
        this.server = server;
        this.socket = socket;
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
        publickey = rsa.ToXmlString(false);
        privatekey = rsa.ToXmlString(true);
    }

    public void Start()
    {
        Thread thread = new Thread(Serve);
        thread.IsBackground = true;
        thread.Start();
    }

    public void Close()
    {
        try
        {
            socket.Close();
        }
        catch
        {
        }
    }

    private void Serve()
    {
        try
        {
            byte[] message;
            while ((message = Read()) != null)
            {
                PelsaVoServerCommand command = Parse(message);
                if (command.Command == null || command.Command == "ShutDown") break;
                Answer(command);
            }
        }
        catch (Exception e)
        {
            server.Log("connection ended: " + e.Message);
        }
        server.Ended(this);
        Close();
    }

    private byte[] Read()
    {
        MemoryStream ms = new MemoryStream();
        byte[] buff = new byte[4096];
        while (true)
        {
            int read = socket.Receive(buff);
            if (read == 0) return null;
            ms.Write(buff, 0, read);
            byte[] all = ms.ToArray();
            if (all.Length >= 6 && Encoding.UTF8.GetString(all, all.Length - 6, 6) == "</EOT>")
            {
                Array.Resize(ref all, all.Length - 6);
                return all;
            }
        }
    }

    private PelsaVoServerCommand Parse(byte[] message)
    {
        PelsaVoTransport transport = (PelsaVoTransport)new XmlSerializer(typeof(PelsaVoTransport)).Deserialize(new MemoryStream(message));
        byte[] data = transport.Data;
        if (transport.Envelope.Data != null && transport.Envelope.Data.Length > 0)
        {
            if (clientkey == null || !ServerCryptography.VerifySignedDataSHA1RSA(clientkey, transport.Data, transport.Sign.Sign)) return new PelsaVoServerCommand();
            data = ServerCryptography.DecryptRijandel(ServerCryptography.DecryptRSA(transport.Envelope.Data, privatekey), transport.Data, 256);
        }
        string xml = Encoding.UTF8.GetString(data).Trim('\0');
        return (PelsaVoServerCommand)new XmlSerializer(typeof(PelsaVoServerCommand)).Deserialize(new StringReader(xml));
    }

    /// <summary>
    /// Sends one message, encrypted for the client once its key is known. A message whose
    /// end mark would be cut by the client's 1023-byte reads is padded, and the next message
    /// waits, since the client reads each message on its own.
    /// </summary>
    private void Send(byte[] data, bool response, bool plain)
    {
        PelsaVoTransport transport = new PelsaVoTransport();
        transport.Response = response;
        transport.Data = data;
        if (!plain && clientkey != null)
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.BlockSize = 256;
            aes.KeySize = 256;
            byte[] keyiv = new byte[64];
            aes.Key.CopyTo(keyiv, 0);
            aes.IV.CopyTo(keyiv, 32);
            transport.Data = ServerCryptography.EncryptRijandel(keyiv, data, 256);
            transport.Envelope.Data = ServerCryptography.EncryptRSA(keyiv, clientkey);
            transport.Sign.HashType = HashTypes.SHA512;
            transport.Sign.Sign = ServerCryptography.SignDataSHA1RSA(privatekey, transport.Data);
        }
        MemoryStream ms = new MemoryStream();
        new XmlSerializer(typeof(PelsaVoTransport)).Serialize(new StreamWriter(ms) { AutoFlush = true }, transport);
        if (ms.Length % 1023 > 1016) ms.Write(Encoding.UTF8.GetBytes(new string(' ', 1023 - (int)(ms.Length % 1023))), 0, 1023 - (int)(ms.Length % 1023));
        ms.Write(Encoding.UTF8.GetBytes("</EOT>"), 0, 6);
        lock (sending)
        {
            socket.Send(ms.ToArray());
            Thread.Sleep(300);
        }
    }

    private void Reply(string text)
    {
        Send(Encoding.UTF8.GetBytes(text), true, false);
    }

    private void Reply(PelsaVoServerCommand command)
    {
        Send(Serialize(command), true, false);
    }

    /// <summary>
    /// Sends a request to this connection's identity, which it handles without answering.
    /// </summary>
    public void Push(string name, string value)
    {
        Send(Serialize(Command(name, Attr("value", Encoding.UTF8.GetBytes(value)))), false, false);
    }

    private static byte[] Serialize(PelsaVoServerCommand command)
    {
        MemoryStream ms = new MemoryStream();
        new XmlSerializer(typeof(PelsaVoServerCommand)).Serialize(new StreamWriter(ms) { AutoFlush = true }, command);
        return ms.ToArray();
    }

    private static PelsaVoServerAttribute Attr(string name, byte[] value)
    {
        PelsaVoServerAttribute attr;
        attr.RequestedField = name;
        attr.ReturnField = value;
        return attr;
    }

    private static PelsaVoServerCommand Command(string name, params PelsaVoServerAttribute[] attributes)
    {
        PelsaVoServerCommand command = new PelsaVoServerCommand();
        command.Command = name;
        command.Attributes = attributes;
        return command;
    }

    private static byte[] Get(PelsaVoServerCommand command, string name)
    {
        if (command.Attributes == null) return null;
        foreach (PelsaVoServerAttribute attr in command.Attributes)
        {
            if (attr.RequestedField == name) return attr.ReturnField;
        }
        return null;
    }

    private static string Text(PelsaVoServerCommand command, string name)
    {
        byte[] value = Get(command, name);
        return value == null ? null : Encoding.UTF8.GetString(value);
    }

    /// <summary>
    /// A count attribute followed by the items, the form the client reads lists in.
    /// </summary>
    private static PelsaVoServerCommand List(string name, List<Item> items)
    {
        List<PelsaVoServerAttribute> attributes = new List<PelsaVoServerAttribute>();
        attributes.Add(Attr("num", Encoding.UTF8.GetBytes(items.Count.ToString())));
        foreach (Item item in items) attributes.Add(Attr(item.From, item.Data));
        return Command(name, attributes.ToArray());
    }

    private void Answer(PelsaVoServerCommand command)
    {
        string name = command.Command.ToLower();
        server.Log((Number ?? "-") + " " + command.Command);
        if (name == "getpublickey")
        {
            clientkey = Text(command, "PublicKey");
            Send(Serialize(Command("ServerPublicKey", Attr("Key", Encoding.UTF8.GetBytes(publickey)), Attr("AsymetricCryptMethod", Encoding.UTF8.GetBytes("1")), Attr("SymetricCryptMethod", Encoding.UTF8.GetBytes("0")))), true, true);
            return;
        }
        Account me = server.Load(Number);
        switch (name)
        {
            case "ping":
                Reply("OK");
                return;
            case "getdomains":
                List<Item> domains = new List<Item>();
                foreach (string domain in server.Domains()) domains.Add(new Item { From = "domain", Data = Encoding.UTF8.GetBytes(domain) });
                Reply(List("domains", domains));
                return;
            case "beginregister":
                Reply(Command("RegisterData", Attr("picture", server.CodePicture(out code))));
                return;
            case "checknumberavailable":
                Reply(Available(Text(command, "number")) ? "OK" : "ERR");
                return;
            case "register":
                Register(command);
                return;
            case "login":
                Account account = server.Load(Text(command, "username"));
                bool passed = account != null && DateTime.Parse(account.Expires) >= DateTime.Today && Convert.ToBase64String(account.Password) == Convert.ToBase64String(Get(command, "password") ?? new byte[0]);
                if (passed) Number = account.Number;
                Reply(passed ? "OK" : "ERR");
                return;
            case "loginfromfile":
                Account owner = server.CheckAccessFile(Get(command, "Data"), Text(command, "Number"));
                if (owner == null)
                {
                    Reply("ERR");
                    return;
                }
                Number = owner.Number;
                Reply(Command("LoginFromFile", Attr("number", Encoding.UTF8.GetBytes(owner.Number)), Attr("location", Encoding.UTF8.GetBytes(server.Host)), Attr("domain", Encoding.UTF8.GetBytes(Domain(owner.Number))), Attr("url", Encoding.UTF8.GetBytes(server.Host))));
                return;
            case "extendregistration":
                server.Log("extension refused for " + Number);
                Reply("ERR");
                return;
            case "remoteloginbegin":
                Account remote = server.Load(Text(command, "number"));
                if (remote == null || remote.Brivinia == null && remote.Backup == null)
                {
                    Reply("ERR");
                    return;
                }
                Reply(Command("remoteloginbegin", Attr("brivinia", Preview(remote)), Attr("code", server.CodePicture(out code))));
                return;
            case "remotelogin":
                RemoteLogin(command);
                return;
        }
        if (me == null)
        {
            Reply("ERR");
            return;
        }
        switch (name)
        {
            case "putpublickey":
                server.Change(Number, a => a.PublicKey = Text(command, "Key"));
                Reply("OK");
                return;
            case "backupdata":
                server.Change(Number, a =>
                {
                    a.Backup = Get(command, "BackupData");
                    a.BackupTime = DateTime.Now.ToString("o");
                    if (Get(command, "brivinia") != null) a.Brivinia = Get(command, "brivinia");
                });
                Reply("OK");
                return;
            case "updateidentity":
                Reply(me.Backup == null ? Command("ERR") : Command("updateidentity", Attr("identity", me.Backup)));
                return;
            case "checkupdateidentitytime":
                Reply(me.BackupTime == null ? Command("ERR") : Command("updateidentitytime", Attr("time", Encoding.UTF8.GetBytes(me.BackupTime))));
                return;
            case "getclientpublickey":
                List<Item> keys = new List<Item>();
                foreach (PelsaVoServerAttribute attr in command.Attributes)
                {
                    if (attr.RequestedField != "number") continue;
                    Account receiver = server.Load(Encoding.UTF8.GetString(attr.ReturnField));
                    if (receiver != null && receiver.PublicKey != null) keys.Add(new Item { From = receiver.Number, Data = Encoding.UTF8.GetBytes(receiver.PublicKey) });
                }
                Reply(List("clientpublickey", keys));
                return;
            case "copylogindata":
            case "makepermisionpointer":
                string to = Text(command, "netidnumber");
                Item sent = new Item { From = Number, Data = Get(command, "data") };
                bool stored = server.Change(to, a => (name == "copylogindata" ? a.Copied : a.Pointers).Add(sent));
                Reply(stored ? "OK" : "ERR");
                if (stored) Notify(to, "newdata", Number);
                return;
            case "getcopieddata":
            case "getpermisionpointer":
            case "getrejectedpointers":
                List<Item> items = name == "getcopieddata" ? me.Copied : name == "getpermisionpointer" ? me.Pointers : me.Rejected;
                server.Change(Number, a => (name == "getcopieddata" ? a.Copied : name == "getpermisionpointer" ? a.Pointers : a.Rejected).Clear());
                Reply(List(name == "getcopieddata" ? "copieddata" : name == "getpermisionpointer" ? "pointers" : "rejectedpointers", items));
                return;
            case "rejectreceivepointer":
                string sender = Text(command, "number");
                List<Item> rejected = new List<Item>();
                foreach (PelsaVoServerAttribute attr in command.Attributes)
                {
                    if (attr.RequestedField != "number") rejected.Add(new Item { From = Number, Data = attr.ReturnField });
                }
                bool kept = server.Change(sender, a => a.Rejected.AddRange(rejected));
                Reply(kept ? "OK" : "ERR");
                if (kept) Notify(sender, "rejectedpointers", Number);
                return;
            case "confirmbrivinia":
                Reply("OK");
                lock (this)
                {
                    confirmed = Text(command, "confirm") == "confirmbrivinia:ok";
                    Monitor.PulseAll(this);
                }
                return;
        }
        Reply("ERR");
    }

    private static string Domain(string number)
    {
        return number.IndexOf('#') > -1 ? number.Substring(number.IndexOf('#') + 1) : "";
    }

    private bool Available(string number)
    {
        return number != null && number.IndexOf('#') > 0 && server.Domains().Contains(Domain(number)) && server.Load(number) == null;
    }

    private void Notify(string number, string request, string from)
    {
        Session other = server.SessionOf(number);
        if (other != null) other.Push(request, from);
    }

    private void Register(PelsaVoServerCommand command)
    {
        string number = Text(command, "netidnumber");
        if (code == null || Text(command, "Code") != code || !Available(number))
        {
            server.Log("registration refused for " + number);
            code = null;
            Reply("ERR");
            return;
        }
        code = null;
        Account account = new Account();
        account.Number = number;
        account.Password = new byte[32];
        new RNGCryptoServiceProvider().GetBytes(account.Password);
        account.Mail = Text(command, "mail");
        account.Expires = DateTime.Now.AddDays(30).ToString("yyyy-MM-dd");
        server.Save(account);
        Number = number;
        server.Log("registered " + number);
        Reply(Command("Registered", Attr("PelsaVoNumber", Encoding.UTF8.GetBytes(number)), Attr("Password", account.Password), Attr("AccessFile", server.AccessFile(account)), Attr("ExpirationDate", Encoding.UTF8.GetBytes(account.Expires))));
    }

    /// <summary>
    /// The Brivinia picture of the number's backup, or an empty one for a typed password.
    /// </summary>
    private static byte[] Preview(Account account)
    {
        if (account.Brivinia != null)
        {
            return ((PelsaVo.Brivinia.BriviniaStructure)new XmlSerializer(typeof(PelsaVo.Brivinia.BriviniaStructure)).Deserialize(new MemoryStream(account.Brivinia))).Preview;
        }
        using (Bitmap bmp = new Bitmap(200, 200))
        {
            MemoryStream ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Checks the code and the password against the number's backup, then asks the owner's
    /// connected program to confirm; only then the identity is sent, with the password to open
    /// it, or with its Brivinia file for a copy to store.
    /// </summary>
    private void RemoteLogin(PelsaVoServerCommand command)
    {
        Account account = server.Load(Text(command, "number"));
        byte[] password = Get(command, "password");
        if (account == null || account.Backup == null || code == null || Text(command, "registercode") != code || password == null)
        {
            code = null;
            Reply("ERR");
            return;
        }
        code = null;
        if (Text(command, "passtype") == "brivinia")
        {
            if (account.Brivinia == null)
            {
                Reply("ERR");
                return;
            }
            string mtk = Path.GetTempFileName();
            File.WriteAllBytes(mtk, account.Brivinia);
            PelsaVo.Brivinia.Brivinia brivinia = new PelsaVo.Brivinia.Brivinia();
            brivinia.LoadStructure(mtk);
            File.Delete(mtk);
            List<Point> points = new List<Point>();
            foreach (string point in Encoding.UTF8.GetString(password).Split(';'))
            {
                string[] xy = point.Split(',');
                points.Add(new Point(int.Parse(xy[0]), int.Parse(xy[1])));
            }
            password = brivinia.GetPassword(points.ToArray());
        }
        byte[] check = new SHA512Managed().ComputeHash(new SHA512Managed().ComputeHash(password));
        for (int i = 0; i < check.Length; i++)
        {
            if (account.Backup[i] != check[i])
            {
                server.Log("remote login refused for " + account.Number);
                Reply("ERR");
                return;
            }
        }
        Session owner = server.SessionOf(account.Number);
        if (owner == null || !owner.Confirm(this))
        {
            Reply("ERR");
            return;
        }
        // A copy to store gets the Brivinia file; a remote log-in the password to open the copy.
        byte[] first = Text(command, "isstore") == true.ToString() ? account.Brivinia ?? new byte[0] : password;
        Reply(Command("remotelogin", Attr("password", first), Attr("identity", account.Backup)));
    }

    /// <summary>
    /// Asks this connection's program to confirm a remote log-in; waits up to 25 seconds.
    /// </summary>
    public bool Confirm(Session remote)
    {
        lock (this) confirmed = null;
        Push("confirmbrivinia", "remote");
        lock (this)
        {
            DateTime end = DateTime.Now.AddSeconds(25);
            while (confirmed == null && DateTime.Now < end) Monitor.Wait(this, 500);
            return confirmed == true;
        }
    }
}
