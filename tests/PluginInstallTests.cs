/*
 * Drives the Tools menu's two browser plug-in installers through the running form, pointing the
 * program at a temporary browser folder or executable through keys under the current user's
 * registry. Each test answers the message box before it clicks, then checks the copied files, the
 * registration record or the arguments the browser was started with. The registry keys and
 * environment variable are removed, and the form stopped, in finally blocks, so a failed assertion
 * leaves nothing behind for later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using PelsaVo;
using Xunit;
using static Brivinia.Tests.ProgramHarness;

namespace Brivinia.Tests
{
    /// <summary>
    /// Tools > "Install plug-in for Maxthon" and "for Mozilla Firefox", with the browsers' places
    /// in Mono's registry as the README sets them.
    /// </summary>
    public class PluginInstallTests
    {
        /// <summary>
        /// Looks up a localized message by its resource name, so assertions compare against the
        /// same text the form shows in whatever culture it runs.
        /// </summary>
        private static string Text(string name)
        {
            return PelsaVo.Globalization.PelsaVoResourceManager.GetString(name);
        }

        /// <summary>
        /// Clicks the menu item and hands on what the message box said.
        /// </summary>
        private static string Install(Form1 form, string item)
        {
            // Stays null if no message box appears, which makes the caller's equality check fail
            // rather than pass silently.
            string said = null;
            // The answer is set up before the click because the click is what opens the box; the
            // test has no later point at which to act on it.
            AnswerMessage(DialogResult.OK, t => said = t);
            Click(form, item);
            return said;
        }

        [Fact]
        public void MaxthonPluginIsInstalledAndRegisteredOnceInTheBrowsersFolder()
        {
            string maxthon = TempFolder();
            string registered = Path.Combine(TempFolder(), "registered");
            // The file named by this variable is read below as one line per registered plug-in
            // DLL, so its line count shows how often registration ran.
            Environment.SetEnvironmentVariable("BRIVINIA_REGISTERED", registered);
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                // Created inside try so the finally block deletes the key even when an assertion
                // fails.
                Registry.CurrentUser.CreateSubKey("Software\\Maxthon").SetValue("Folder", maxthon);
                Assert.Equal(Text("_Text_MaxthonPLuginInstalled"), Install(form, "installPluginForMaxthonToolStripMenuItem"));
                string plugin = Path.Combine(maxthon, "Plugin", "brivinia");
                // Names are sorted before comparing because Directory.GetFiles gives no fixed
                // order.
                Assert.Equal(new[] { "icon1.ico", "netidtoolbandmaxthon.dll", "plugin.ini" }, Directory.GetFiles(plugin).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal(new[] { Path.Combine(plugin, "netidtoolbandmaxthon.dll") }, File.ReadAllLines(registered));

                // A second install into the same folder must report failure and leave the
                // registration file at a single line, so the DLL is never registered twice.
                Assert.Equal(Text("_Text_MaxthonPluginFailed"), Install(form, "installPluginForMaxthonToolStripMenuItem"));
                Assert.Single(File.ReadAllLines(registered));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Maxthon", false);
                Environment.SetEnvironmentVariable("BRIVINIA_REGISTERED", null);
                Stop(form);
            }
        }

        [Fact]
        public void FirefoxIsStartedWithThePluginsAddressWhereItIsSetUp()
        {
            string folder = TempFolder();
            string firefox = Path.Combine(folder, "firefox");
            // The executable is a shell script that writes all its arguments into a file beside
            // it, so the test can read what the program launched it with.
            File.WriteAllText(firefox, "#!/bin/sh\necho \"$@\" > " + Path.Combine(folder, "arguments") + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + firefox).WaitForExit();
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                // Before any registry key exists the browser cannot be found, so the install
                // reports failure without starting anything.
                Assert.Equal(Text("_Text_FirefoxPluginFailed"), Install(form, "installPluginForMozillaFirefoxToolStripMenuItem"));

                RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Mozilla\\Mozilla Firefox");
                key.SetValue("CurrentVersion", "3.6");
                // The executable path is stored under the subkey named after the CurrentVersion
                // value set just above; the two must agree for the path to be found there.
                key.CreateSubKey("3.6\\Main").SetValue("PathToExe", firefox);
                Click(form, "installPluginForMozillaFirefoxToolStripMenuItem");
                // The script runs in its own process, so the test waits until the arguments file
                // exists and is non-empty; reading it earlier could see a missing or half-written
                // file.
                Pump(() => File.Exists(Path.Combine(folder, "arguments")) && File.ReadAllText(Path.Combine(folder, "arguments")) != "");
                Assert.Equal("https://www.brivinia.example/files/install_netidtoolbar.xpi", File.ReadAllText(Path.Combine(folder, "arguments")).Trim());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree("Software\\Mozilla\\Mozilla Firefox", false);
                Stop(form);
            }
        }
    }
}
