using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using PelsaVo;
using PelsaVo.netidwebupdater1;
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
            Directory.CreateDirectory(Path.Combine(data, "updates"));
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(data, "updates", version + ".zip"))))
            {
                zip.PutNextEntry(new ZipEntry("setup.exe"));
                byte[] setup = File.ReadAllBytes(Base + "help/Help.exe");
                zip.Write(setup, 0, setup.Length);
            }
        }

        private static int[] Processes(string name)
        {
            return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
                .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(name); } catch { return false; } })
                .Select(int.Parse).ToArray();
        }

        [Fact]
        public void UpdateAtStartIsDownloadedExtractedAndItsSetupStarted()
        {
            AddUpdate(203);
            Form1 form = StartWithUser("Home", "pw1");
            // The program ends itself for the setup with Application.Exit, which closes this form too.
            Form probe = new Form();
            probe.Show();
            try
            {
                Answer<Update>(d => d.button1.PerformClick());
                typeof(Form1).GetMethod("timer1_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                Pump(() => Processes("setup.exe").Length > 0);
                int[] setup = Processes("setup.exe");
                Assert.NotEmpty(setup);
                foreach (int pid in setup) System.Diagnostics.Process.GetProcessById(pid).Kill();
                Assert.True(File.Exists(Base + "update/setup.exe"));
                Assert.False(File.Exists(Base + "newver.zip"));
                Pump(() => probe.IsDisposed);
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void CheckForUpdatesFromMenuOffersOnlyANewerPackage()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                string said = null;
                Answer<CheckForUpdates>(d => { d.button1.PerformClick(); said = d.result.Text; d.button2.PerformClick(); });
                Click(form, "checkForUpdatesToolStripMenuItem");
                Assert.Equal("Brivinia is up to date.", said);
                Assert.False(File.Exists(Base + "newver.zip"));

                AddUpdate(202);
                AddUpdate(204);
                bool offered = false;
                Answer<CheckForUpdates>(d => d.button1.PerformClick());
                Answer<Update>(d => { offered = true; d.button2.PerformClick(); });
                Click(form, "checkForUpdatesToolStripMenuItem");
                Assert.True(offered);
                Assert.Equal(File.ReadAllBytes(Path.Combine(data, "updates/204.zip")), File.ReadAllBytes(Base + "newver.zip"));
            }
            finally
            {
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
                if (control is ComboBox) control.Text = name;
            }
            AllControls(box).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
        }

        private static Control[] AllControls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c))).ToArray();
        }

        [Fact]
        public void BrokenSiteReportIsKept()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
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
                Answer<Form>(box => { told = true; box.DialogResult = DialogResult.OK; }, box => box.GetType().Name == "MessageBoxForm");
                Assert.False(form.ActivateProgram());
                Assert.True(told);
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void DomainLookupsAndServerList()
        {
            PelsaVoUpdater updater = new PelsaVoUpdater();
            Assert.Equal("localhost", updater.GetServerByDomain("brivinia.example"));
            Assert.Equal("localhost", updater.CheckDomain("BRIVINIA.example"));
            Assert.Equal("", updater.CheckDomain("unknown.example"));
            Assert.Equal(new[] { "localhost", "id2.brivinia.example" }, updater.GetPelsaVoServerList());
            Assert.False(updater.CheckUpdateAvailable(202));
        }
    }
}
