// Stand-in for Brivinia's SOAP web services, which cannot be had here: the updater
// (PelsaVoUpdater) and the connectors service, answering the SOAP 1.1 envelopes their proxies
// send, on http://localhost:1980/ by default. It works from its data folder:
//   updates/<version>.zip   update packages; the newest one above the caller's version is offered
//   domains.txt             "domain server" lines: the identity server of each domain
//   servers.txt             the identity servers offered for registration, one a line
//   plugins/<file>          the external plug-ins and their files
//   reports.txt             broken-site reports, kept one a line
// ActivateProgram is a licence check: it is always refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

/// <summary>
/// Serves each request on a background thread from Start: the first child of the SOAP Body picks
/// the method by its local name, Answer reads its arguments by element name in Namespace (a missing
/// one reads as an empty string), and Envelope wraps the result in a MethodResponse holding a
/// MethodResult, left out when the result is null. Any exception while handling a request, such as
/// an unknown method or a version that is not a number, gives status 500 with the exception's
/// message as the body. Stop closes the listener, which ends the serving loop.
/// </summary>
public class WebServices
{
    public const string Namespace = "http://brivinia.example/webservices/";
    private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private readonly string data;
    private HttpListener listener;

    public WebServices(string datafolder)
    {
        data = datafolder;
    }

    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: WebServices.exe <data folder> [http://localhost:1980/]");
            return;
        }
        WebServices services = new WebServices(args[0]);
        services.Start(args.Length > 1 ? args[1] : "http://localhost:1980/");
        Console.WriteLine("Brivinia web services stand-in on " + (args.Length > 1 ? args[1] : "http://localhost:1980/"));
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start(string prefix)
    {
        listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Thread thread = new Thread(Serve);
        thread.IsBackground = true;
        thread.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch
            {
                return;
            }
            byte[] reply;
            try
            {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlElement call = (XmlElement)request.GetElementsByTagName("Body", Soap)[0].FirstChild;
                reply = Envelope(call.LocalName, Answer(call));
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                reply = Encoding.UTF8.GetBytes(e.Message);
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }
    }

    private static string Arg(XmlElement call, string name)
    {
        XmlNodeList found = call.GetElementsByTagName(name, Namespace);
        return found.Count > 0 ? found[0].InnerText : "";
    }

    /// <summary>
    /// The method's result: a string, bool, byte[] or string[]; null for none.
    /// </summary>
    private object Answer(XmlElement call)
    {
        switch (call.LocalName)
        {
            case "CheckUpdateAvailable":
                return NewestUpdate(int.Parse(Arg(call, "version"))) != null;
            case "GetUpdate":
                string update = NewestUpdate(int.Parse(Arg(call, "version")));
                return update == null ? null : File.ReadAllBytes(update);
            case "CheckDomain":
            case "GetServerByDomain":
                return ServerOf(Arg(call, "domain"));
            case "GetPelsaVoServerList":
                return Lines("servers.txt").ToArray();
            case "ReportBrokenSite":
                File.AppendAllText(Path.Combine(data, "reports.txt"), DateTime.Now.ToString("s") + "\t" + Arg(call, "url") + "\t" + Arg(call, "description").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                return null;
            case "ActivateProgram":
                return false;
            case "GetConnectorsList":
                List<string> plugins = new List<string>();
                if (Directory.Exists(Path.Combine(data, "plugins")))
                {
                    foreach (string file in Directory.GetFiles(Path.Combine(data, "plugins"))) plugins.Add(Path.GetFileName(file));
                }
                plugins.Sort();
                return plugins.ToArray();
            case "GetFile":
                string name = Arg(call, "name");
                if (name == "" || Path.GetFileName(name) != name) return null;
                string plugin = Path.Combine(Path.Combine(data, "plugins"), name);
                return File.Exists(plugin) ? File.ReadAllBytes(plugin) : null;
        }
        throw new ArgumentException("unknown method " + call.LocalName);
    }

    private string NewestUpdate(int version)
    {
        string newest = null;
        int newestversion = version;
        string folder = Path.Combine(data, "updates");
        if (!Directory.Exists(folder)) return null;
        foreach (string file in Directory.GetFiles(folder, "*.zip"))
        {
            int number;
            if (int.TryParse(Path.GetFileNameWithoutExtension(file), out number) && number > newestversion)
            {
                newest = file;
                newestversion = number;
            }
        }
        return newest;
    }

    private string ServerOf(string domain)
    {
        foreach (string line in Lines("domains.txt"))
        {
            string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && parts[0].ToLower() == domain.ToLower()) return parts[1];
        }
        return "";
    }

    private List<string> Lines(string file)
    {
        List<string> lines = new List<string>();
        string path = Path.Combine(data, file);
        if (!File.Exists(path)) return lines;
        foreach (string line in File.ReadAllLines(path))
        {
            if (line.Trim() != "") lines.Add(line.Trim());
        }
        return lines;
    }

    private static byte[] Envelope(string method, object result)
    {
        MemoryStream ms = new MemoryStream();
        XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        w.WriteStartElement("soap", "Envelope", Soap);
        w.WriteStartElement("soap", "Body", Soap);
        w.WriteStartElement(method + "Response", Namespace);
        if (result != null)
        {
            w.WriteStartElement(method + "Result", Namespace);
            if (result is bool) w.WriteString((bool)result ? "true" : "false");
            else if (result is byte[]) w.WriteBase64((byte[])result, 0, ((byte[])result).Length);
            else if (result is string[])
            {
                foreach (string item in (string[])result) w.WriteElementString("string", Namespace, item);
            }
            else w.WriteString((string)result);
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.Flush();
        return ms.ToArray();
    }
}
