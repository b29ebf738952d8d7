// Uses the connection bridge as a browser plug-in does: checks whether Brivinia knows the page's
// domain, then asks for the page's log-in data, which the user approves in Brivinia's notify
// window. Usage: BridgeExample.exe <domain> <page address> [login field] [password field]
using System;
using netidconnectionbridge;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: BridgeExample.exe <domain> <page address> [login field] [password field]");
            return 2;
        }
        Inetidconnectionbridge bridge = new ServerOperation();
        if (!bridge.ConnectToServer())
        {
            Console.WriteLine("Brivinia is not running.");
            return 1;
        }
        bool known = bridge.SendDomainExist(args[0]);
        Console.WriteLine(known ? args[0] + ": Brivinia has login data." : args[0] + ": Brivinia has no login data.");
        if (!known) return 1;
        bridge.ConnectToServer();
        bridge.GetPublicKey(true);
        Console.WriteLine("Approve the request in Brivinia's notify window...");
        bool found = args.Length > 3 ? bridge.GetLoginDataFromSite(args[0], args[1], args[2], args[3]) : bridge.GetLoginDataFromSite(args[0], args[1]);
        if (!found)
        {
            Console.WriteLine("No log-in data came back.");
            return 1;
        }
        for (int i = 0; i < bridge.GetAttributesLength(); i++)
        {
            Console.WriteLine("fill the field " + bridge.GetAttributeName(i) + " with " + bridge.GetAttributeValue(i));
        }
        bridge.DisconectFromServer();
        return 0;
    }
}
