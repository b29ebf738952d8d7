// Plays Internet Explorer's part for the toolband: a window with the band above the SHDocVw
// stand-in, which opens a page with a login form. Type into the form and press Submit, or mark
// the login and the password field with the band's buttons.
// Usage: ToolbandExample.exe <page address> [login field] [password field]
using System;
using System.Windows.Forms;
using netidtoolbandie;
using SHDocVw;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: ToolbandExample.exe <page address> [login field] [password field]");
            return 2;
        }
        Form window = new Form();
        window.Text = args[0];
        SHDocVw.WebBrowser browser = new SHDocVw.WebBrowser();
        browser.Dock = DockStyle.Fill;
        PelsaVoToolBand band = new PelsaVoToolBand();
        band.Dock = DockStyle.Top;
        window.Controls.Add(browser);
        window.Controls.Add(band);
        band.SetSite(browser);
        window.Shown += delegate { browser.Navigate(args[0], new HTMLInputElement(args.Length > 1 ? args[1] : "user", "text"), new HTMLInputElement(args.Length > 2 ? args[2] : "pass", "password")); };
        window.FormClosed += delegate { band.SetSite(null); };
        Application.Run(window);
        return 0;
    }
}
