/*
 * Tests the program's features backed by web services: updates at start and from the menu, listing
 * and downloading external plugins, broken-site reports, and refused activation. Each test
 * instance writes domains.txt and servers.txt into a fresh folder, serves it with WebServices on
 * localhost port 1980, and stops it in Dispose. The constructor also removes newver.zip and the
 * update folder from the program's base, so file assertions see only this test's results. Modal
 * dialogs are answered by callbacks queued with Answer before the action that opens them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using PelsaVo;
using Xunit;
using static Brivinia.Tests.ProgramHarness;

namespace Brivinia.Tests
{
    public class WebServiceTests : IDisposable
    {
        private readonly string data = TempFolder();
        private readonly WebServices services;

        public WebServiceTests()
        {
            // Written before WebServices is constructed on the folder.
            File.WriteAllText(Path.Combine(data, "domains.txt"), "brivinia.example localhost\n");
            File.WriteAllText(Path.Combine(data, "servers.txt"), "localhost\nid2.brivinia.example\n");
            services = new WebServices(data);
            services.Start("http://localhost:1980/");
            File.Delete(Base + "newver.zip");
            if (Directory.Exists(Base + "update")) Directory.Delete(Base + "update", true);
        }

        public void Dispose()
        {
            services.Stop();
        }

        /// <summary>
        /// An update package whose setup.exe is the help stand-in, so that its start shows.
        /// </summary>
        private void AddUpdate(int version)
        {
            // For example, AddUpdate(204) writes updates/204.zip with the single entry setup.exe;
            // disposing the stream at the end of the using block finishes the archive.
            Directory.CreateDirectory(Path.Combine(data, "updates"));
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(data, "updates", version + ".zip"))))
            {
                zip.PutNextEntry(new ZipEntry("setup.exe"));
                // Copying an existing executable under the name setup.exe lets SetupsStarted find
                // the started process by that name.
                byte[] setup = File.ReadAllBytes(Base + "help/Help.exe");
                zip.Write(setup, 0, setup.Length);
            }
        }

        /// <summary>
        /// Runs the message loop, as the program's start does, until the program ends it; false
        /// when it still runs after a minute.
        /// </summary>
        private static bool RunUntilTheProgramEnds()
        {
            bool ended = true;
            // A Forms timer ticks on this thread's message loop, so the guard can end
            // Application.Run itself; ended stays true only when the program exits the loop before
            // a minute passes.
            Timer guard = new Timer();
            guard.Interval = 60000;
            guard.Tick += delegate { ended = false; guard.Stop(); Application.ExitThread(); };
            guard.Start();
            Application.Run();
            guard.Dispose();
            return ended;
        }

        /// <summary>
        /// Ends the setups the program started, and tells how many there were.
        /// </summary>
        private static int SetupsStarted()
        {
            // Waits until at least one setup.exe process exists, then kills every one and returns
            // how many there were.
            Pump(() => Processes("setup.exe").Length > 0);
            int[] setup = Processes("setup.exe");
            foreach (int pid in setup) System.Diagnostics.Process.GetProcessById(pid).Kill();
            return setup.Length;
        }

        [Fact]
        public void UpdateAtStartIsInstalledAndTheProgramEnds()
        {
            AddUpdate(203);
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                // The accept is queued first; timer1_Tick is then called by reflection so the
                // start-up update check runs at once instead of waiting for the timer.
                Answer<Update>(d => d.button1.PerformClick());
                typeof(Form1).GetMethod("timer1_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                Assert.True(RunUntilTheProgramEnds());
                Assert.True(form.IsDisposed);
                Assert.Equal(1, SetupsStarted());
                // Installing extracts setup.exe into the update folder and removes the downloaded
                // newver.zip.
                Assert.True(File.Exists(Base + "update/setup.exe"));
                Assert.False(File.Exists(Base + "newver.zip"));
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void CheckForUpdatesFromMenuOffersOnlyANewerPackageAndInstallEndsTheProgram()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                string said = null;
                // With no packages published, button1 runs the check, the result text is read, and
                // button2 closes the dialog.
                Answer<CheckForUpdates>(d => { d.button1.PerformClick(); said = d.result.Text; d.button2.PerformClick(); });
                Click(form, "checkForUpdatesToolStripMenuItem");
                Assert.Equal("Brivinia is up to date.", said);
                Assert.False(File.Exists(Base + "newver.zip"));

                // Both 202 and 204 are published, yet only 204 may be offered; declining with
                // button2 still leaves the 204 package saved as newver.zip.
                AddUpdate(202);
                AddUpdate(204);
                bool offered = false;
                Answer<CheckForUpdates>(d => d.button1.PerformClick());
                Answer<Update>(d => { offered = true; d.button2.PerformClick(); });
                Click(form, "checkForUpdatesToolStripMenuItem");
                Assert.True(offered);
                Assert.Equal(File.ReadAllBytes(Path.Combine(data, "updates/204.zip")), File.ReadAllBytes(Base + "newver.zip"));

                File.Delete(Base + "newver.zip");
                int asked = 0;
                // Two Update answers are queued, but asked must be 1, so exactly one offer is
                // made; accepting it installs and ends the program.
                Answer<CheckForUpdates>(d => d.button1.PerformClick());
                Answer<Update>(d => { asked++; d.button1.PerformClick(); });
                Answer<Update>(d => { asked++; d.button1.PerformClick(); });
                Click(form, "checkForUpdatesToolStripMenuItem");
                Assert.True(RunUntilTheProgramEnds());
                Assert.Equal(1, asked);
                Assert.Equal(1, SetupsStarted());
            }
            finally
            {
                // Removed in finally as well, because the declined offer in the middle of the test
                // leaves the package behind.
                File.Delete(Base + "newver.zip");
                Stop(form);
            }
        }

        [Fact]
        public void ExternalPluginIsListedAndDownloaded()
        {
            Directory.CreateDirectory(Path.Combine(data, "plugins"));
            File.WriteAllText(Path.Combine(data, "plugins/firefox.xpi"), "plug-in");
            string target = Path.Combine(TempFolder(), "firefox.xpi");
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                string[] listed = null;
                Answer<Connectors>(d =>
                {
                    listed = d.connectorslist.Items.Cast<string>().ToArray();
                    d.connectorslist.SelectedIndex = 0;
                    // Queued inside the Connectors callback because button1 opens the save dialog;
                    // it is matched by the dialog's type name.
                    Answer<Form>(box => { FileDialogName(box, target); }, box => box.GetType().Name == "DialogForm");
                    d.button1.PerformClick();
                });
                Click(form, "showExternalPluginsListToolStripMenuItem");
                Assert.Equal(new[] { "firefox.xpi" }, listed);
                Assert.Equal("plug-in", File.ReadAllText(target));
            }
            finally
            {
                Stop(form);
            }
        }

        /// <summary>
        /// Types the file name into the save dialog and saves.
        /// </summary>
        private static void FileDialogName(Form box, string name)
        {
            foreach (Control control in AllControls(box))
            {
                // Every combo box in the dialog gets the name, then the Save button is clicked;
                // the ampersand is stripped because it marks the mnemonic.
                if (control is ComboBox) control.Text = name;
            }
            AllControls(box).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
        }

        private static Control[] AllControls(Control parent)
        {
            // Flattens depth-first, each control followed by all its descendants.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c))).ToArray();
        }

        [Fact]
        public void BrokenSiteReportIsKept()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                // The message answer is queued before button1, since sending the report shows a
                // message; the report is stored as the URL, a tab, then the description.
                Answer<ReportBrokenSite>(d => { d.url.Text = "https://shop.example/login"; d.description.Text = "fields not filled"; AnswerMessage(DialogResult.OK); d.button1.PerformClick(); });
                Click(form, "reportBrokenSiteToolStripMenuItem");
                string report = File.ReadAllText(Path.Combine(data, "reports.txt"));
                Assert.Contains("https://shop.example/login\tfields not filled", report);
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void ActivationIsRefusedAndTheUserTold()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Select(form, "Home", null);
                bool told = false;
                // Activation must return false and show a message box, which is recognized by its
                // type name and closed with OK.
                Answer<Form>(box => { told = true; box.DialogResult = DialogResult.OK; }, box => box.GetType().Name == "MessageBoxForm");
                Assert.False(form.ActivateProgram());
                Assert.True(told);
            }
            finally
            {
                Stop(form);
            }
        }
    }
}
