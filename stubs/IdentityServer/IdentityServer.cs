// Stand-in for Brivinia's identity server (TCP port 1975), which cannot be had here. It speaks the
// protocol of PelsaVo.server.ServerOperation (PelsaVoServerCommand in PelsaVoTransport, </EOT>
// framing, GetPublicKey exchange, then RSA envelope, Rijndael and signature), answers on this
// machine only, and keeps its state in the data folder named on its command line:
//   domains.txt        the domains whose numbers it registers (number#domain), one a line
//   numbers/<n>.xml    each registered number: server password, public key, expiry, backup,
//                      Brivinia, and the data other numbers sent it
//   server.xml         the server's own key, which signs the access files
//   server.log         what it did, the codes of its pictures among it
// Registration asks for the code drawn in the BeginRegister picture and gives a 30-day trial;
// a number whose trial is over is refused at log-in.
// ExtendRegistration is a licence check: it is always refused.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using PelsaVo.server;
using PelsaVoStructures;

public class Item
{
    public string From;
    public byte[] Data;
}

public class Account
{
    public string Number;
    public byte[] Password;
    public string Mail;
    public string PublicKey;
    public string Expires;
    public byte[] Backup;
    public string BackupTime;
    public byte[] Brivinia;
    public List<Item> Copied = new List<Item>();
    public List<Item> Pointers = new List<Item>();
    public List<Item> Rejected = new List<Item>();
}

public class IdentityServer
{
    public readonly string Data;
    public readonly string Host;
    private readonly string key;
    private TcpListener listener;
    private readonly List<Session> sessions = new List<Session>();
    private readonly object store = new object();

    public IdentityServer(string data, string host)
    {
        Data = data;
        Host = host;
        Directory.CreateDirectory(Path.Combine(data, "numbers"));
        string keyfile = Path.Combine(data, "server.xml");
        if (!File.Exists(keyfile)) File.WriteAllText(keyfile, new RSACryptoServiceProvider(2048).ToXmlString(true));
        key = File.ReadAllText(keyfile);
    }

    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: IdentityServer.exe <data folder> [host name, localhost]");
            return;
        }
        new IdentityServer(args[0], args.Length > 1 ? args[1] : "localhost").Start();
        Console.WriteLine("Brivinia identity server stand-in on 127.0.0.1:1975");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, 1975);
        listener.Start();
        Thread thread = new Thread(delegate ()
        {
            try
            {
                while (true)
                {
                    Session session = new Session(this, listener.AcceptSocket());
                    lock (sessions) sessions.Add(session);
                    session.Start();
                }
            }
            catch
            {
            }
        });
        thread.IsBackground = true;
        thread.Start();
    }

    public void Stop()
    {
        listener.Stop();
        lock (sessions)
        {
            foreach (Session session in sessions) session.Close();
        }
    }

    public void Log(string text)
    {
        lock (store) File.AppendAllText(Path.Combine(Data, "server.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
    }

    public void Ended(Session session)
    {
        lock (sessions) sessions.Remove(session);
    }

    /// <summary>
    /// The session where the number is logged in, if any.
    /// </summary>
    public Session SessionOf(string number)
    {
        lock (sessions)
        {
            foreach (Session session in sessions)
            {
                if (session.Number == number) return session;
            }
        }
        return null;
    }

    public List<string> Domains()
    {
        List<string> domains = new List<string>();
        string file = Path.Combine(Data, "domains.txt");
        if (File.Exists(file))
        {
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim() != "") domains.Add(line.Trim());
            }
        }
        return domains;
    }

    private string AccountFile(string number)
    {
        return Path.Combine(Path.Combine(Data, "numbers"), number.Replace('/', '_').Replace('\\', '_') + ".xml");
    }

    public Account Load(string number)
    {
        lock (store)
        {
            if (number == null || !File.Exists(AccountFile(number))) return null;
            using (FileStream fs = File.OpenRead(AccountFile(number))) return (Account)new XmlSerializer(typeof(Account)).Deserialize(fs);
        }
    }

    public void Save(Account account)
    {
        lock (store)
        {
            using (FileStream fs = File.Create(AccountFile(account.Number))) new XmlSerializer(typeof(Account)).Serialize(fs, account);
        }
    }

    /// <summary>
    /// Changes a stored number under the store's lock.
    /// </summary>
    public bool Change(string number, Action<Account> change)
    {
        lock (store)
        {
            Account account = Load(number);
            if (account == null) return false;
            change(account);
            Save(account);
            return true;
        }
    }

    public byte[] AccessFile(Account account)
    {
        PelsaVoAccessFile file = new PelsaVoAccessFile();
        file.PelsaVoNumber = Encoding.UTF8.GetBytes(account.Number);
        file.Password = account.Password;
        file.mail = Encoding.UTF8.GetBytes(account.Mail ?? "");
        file.Host = Host;
        file.Sign = ServerCryptography.SignDataSHA1RSA(key, Signed(file));
        MemoryStream ms = new MemoryStream();
        new XmlSerializer(typeof(PelsaVoAccessFile)).Serialize(ms, file);
        return ms.ToArray();
    }

    /// <summary>
    /// The account of a genuine access file for the number, else null.
    /// </summary>
    public Account CheckAccessFile(byte[] data, string number)
    {
        try
        {
            PelsaVoAccessFile file = (PelsaVoAccessFile)new XmlSerializer(typeof(PelsaVoAccessFile)).Deserialize(new MemoryStream(data));
            Account account = Load(number);
            if (account == null || Encoding.UTF8.GetString(file.PelsaVoNumber) != number) return null;
            if (!ServerCryptography.VerifySignedDataSHA1RSA(key, Signed(file), file.Sign)) return null;
            return Convert.ToBase64String(file.Password) == Convert.ToBase64String(account.Password) ? account : null;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] Signed(PelsaVoAccessFile file)
    {
        MemoryStream ms = new MemoryStream();
        ms.Write(file.PelsaVoNumber, 0, file.PelsaVoNumber.Length);
        ms.Write(file.Password, 0, file.Password.Length);
        byte[] host = Encoding.UTF8.GetBytes(file.Host);
        ms.Write(host, 0, host.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// A picture of a new random code, which the log keeps.
    /// </summary>
    public byte[] CodePicture(out string code)
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        byte[] random = new byte[5];
        new RNGCryptoServiceProvider().GetBytes(random);
        StringBuilder text = new StringBuilder();
        foreach (byte b in random) text.Append(letters[b % letters.Length]);
        code = text.ToString();
        Log("code " + code);
        using (Bitmap bmp = new Bitmap(120, 40))
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.DrawString(code, new Font(FontFamily.GenericMonospace, 16), Brushes.Black, 8, 8);
            }
            MemoryStream ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
    }
}
