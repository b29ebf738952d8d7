/*
 * Runs the form against a local identity server and web services started afresh for each test,
 * covering number registration, access files, backups, data and pointers sent between numbers,
 * remote login and expiry. The constructor writes the domain and server lists the services read,
 * and Dispose stops them in reverse order of starting. Codes the server issues are read back from
 * its log, as the user would read them from a picture, and private timer and balloon handlers are
 * invoked by reflection so that server replies are processed at a point the test controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PelsaVo;
using PelsaVo.identity;
using Xunit;
using static Brivinia.Tests.ProgramHarness;

namespace Brivinia.Tests
{
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own data folder, so the server's log and accounts start
        /// empty every time.
        /// </summary>
        private readonly string data = TempFolder();
        private readonly IdentityServer server;
        private readonly WebServices services;

        public ServerTests()
        {
            File.WriteAllText(Path.Combine(data, "domains.txt"), "brivinia.example\n");
            server = new IdentityServer(data, "localhost");
            server.Start();
            string web = TempFolder();
            // The web service maps the domain to localhost, which is how a number's server is
            // later found from its domain.
            File.WriteAllText(Path.Combine(web, "domains.txt"), "brivinia.example localhost\n");
            File.WriteAllText(Path.Combine(web, "servers.txt"), "localhost\n");
            services = new WebServices(web);
            services.Start("http://localhost:1980/");
        }

        public void Dispose()
        {
            services.Stop();
            server.Stop();
        }

        /// <summary>
        /// The code of the server's last picture, as the user reads it.
        /// </summary>
        private string LastCode()
        {
            // Takes the last log line containing " code " and its final space-separated word, so
            // the most recent code wins when several were issued.
            return File.ReadAllLines(Path.Combine(data, "server.log")).Last(l => l.Contains(" code ")).Split(' ').Last();
        }

        private static void Tick(Form1 form, string timer)
        {
            // Timer handlers are private, so each is found by name with the _Tick suffix and
            // called once with a null sender.
            typeof(Form1).GetMethod(timer + "_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        private static void ClickBalloon(Form1 form)
        {
            // notifyiconstate is forced to trial before the handler runs, so the click is handled
            // as the trial balloon whatever state earlier steps left.
            form.notifyiconstate = "trial";
            typeof(Form1).GetMethod("notifyIcon1_BalloonTipClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Registers the number for the identity through the trial balloon's dialog.
        /// </summary>
        private Identity Register(Form1 form, string identity, string number)
        {
            Answer<RegisterPelsavoNumber>(d =>
            {
                d.identitylist.SelectedItem = identity;
                d.Connect();
                // The code is read after Connect so it is the one issued for this connection.
                d.code.Text = LastCode();
                d.number.Text = number;
                d.button1.PerformClick();
            });
            ClickBalloon(form);
            Identity id = form.idmanagement.GetIDByName(identity);
            // Registration completes in the background; the identity is returned only once its
            // status reads Connected.
            Pump(() => id.Status == "Connected");
            return id;
        }

        private static Form1 StartWithTwoIdentities()
        {
            Form1 form = StartWithUser("Home", "pw1");
            Answer<AddIdentity>(d => { d.idname.Text = "Work"; d.button1.PerformClick(); });
            Click(form, "toolStripButton1");
            return form;
        }

        [Fact]
        public void RegisterNumberFromTrialBalloonOnlyWithTheRightCodeAndAFreeNumber()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Assert.Equal("trial", form.notifyiconstate);
                Answer<RegisterPelsavoNumber>(d =>
                {
                    d.Connect();
                    // Only the domain the server lists in its own domains file is offered, not
                    // localhost from the web service's list.
                    Assert.Equal(new[] { "brivinia.example" }, d.domainlist.Items.Cast<string>());
                    d.code.Text = "WRONG";
                    d.number.Text = "1001";
                    AnswerMessage(DialogResult.OK);
                    d.button1.PerformClick();
                    // A wrong code is refused with a message and the dialog stays open for another
                    // try with the logged code.
                    Assert.True(d.Visible);
                    d.code.Text = LastCode();
                    d.button1.PerformClick();
                });
                ClickBalloon(form);
                Identity home = form.idmanagement.GetIDByName("Home");
                Assert.Equal("1001#brivinia.example", home.PelsaVoNumber);
                Assert.True(File.Exists(home.AccessFilePath));
                // Activation lasts 30 days from today, compared in yyyy-MM-dd form.
                Assert.Equal(DateTime.Now.AddDays(30).ToString("yyyy-MM-dd"), home.GetPersonalData().ActivationExpirationDate);
                Pump(() => home.Status == "Connected");
                Assert.Equal("Connected", home.Status);

                Answer<AddIdentity>(d => { d.idname.Text = "Work"; d.button1.PerformClick(); });
                Click(form, "toolStripButton1");
                bool taken = false;
                Answer<RegisterPelsavoNumber>(d =>
                {
                    d.Connect();
                    d.code.Text = LastCode();
                    d.number.Text = "1001";
                    // The message box is matched by its runtime type name, so the refusal of a
                    // number already taken is caught; button2 then closes the dialog, and Work
                    // keeps no number.
                    Answer<Form>(box => { taken = true; box.DialogResult = DialogResult.OK; }, box => box.GetType().Name == "MessageBoxForm");
                    d.button1.PerformClick();
                    d.button2.PerformClick();
                });
                ClickBalloon(form);
                Assert.True(taken);
                Assert.Null(form.idmanagement.GetIDByName("Work").PelsaVoNumber);
            }
            finally
            {
                Stop(form);
            }
        }
    
        [Fact]
        public void AccessFileLoadedBackupTakenAndNewerCopyFromServer()
        {
            Form1 form = StartWithTwoIdentities();
            try
            {
                Identity home = Register(form, "Home", "1001");
                Select(form, "Work", PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_PersonalInfo"));
                // The access file from Home's registration, loaded into Work with the same number,
                // connects Work as well.
                Answer<LoadAccessFile>(d => { d.netidnumber.Text = "1001#brivinia.example"; d.accessfile.Text = home.AccessFilePath; d.button1.PerformClick(); });
                AnswerMessage(DialogResult.OK);
                Click(form, "button15");
                Identity work = form.idmanagement.GetIDByName("Work");
                Assert.Equal("1001#brivinia.example", work.PelsaVoNumber);
                Assert.Equal("Connected", work.Status);

                home.AllowBackup = true;
                Select(form, "Home", PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_PersonalInfo"));
                Click(form, "button11");
                // With backups allowed, button11 sends one and the server's record for the number
                // then holds it.
                Assert.NotNull(server.Load("1001#brivinia.example").Backup);

                string device = TempFolder();
                Directory.CreateDirectory(Path.Combine(device, "Home"));
                // IdentityPath uses backslashes, so they are turned into slashes before copying on
                // this filesystem.
                File.Copy(home.IdentityPath.Replace('\\', '/'), Path.Combine(device, "Home/Home.idt"));
                Identity other = Load(Path.Combine(device, "Home/Home.idt"), "pw1");
                AddLogin(other, "example.org", "alice", "secret", null);
                // The 2.5-second pause puts the copy's save clearly after the backup, so the
                // server's copy can be told apart as newer.
                Thread.Sleep(2500);
                other.SaveIdentity(true);
                other.IDFinalize();

                // Reconnecting finds the newer copy and sets updateid; the UpdateIdOnServer answer
                // is applied on the next server timer tick, after which the login is in memory and
                // on disk, and a further reconnect clears updateid.
                Click(form, "button16");
                Pump(() => home.Status == "Connected");
                Assert.True(home.updateid);
                Answer<UpdateIdOnServer>(d => d.button2.PerformClick());
                Tick(form, "servertimer");
                Assert.True(home.CheckLoginDataExist("example.org", "alice", "secret"));
                Assert.True(Load(Base + "Data/Home/Home.idt", "pw1").CheckLoginDataExist("example.org", "alice", "secret"));
                Click(form, "button16");
                Assert.False(home.updateid);
            }
            finally
            {
                Stop(form);
            }
        }

        /// <summary>
        /// A number registered by another program, which never gave the server a public key.
        /// </summary>
        private void RegisterWithoutKey(string number)
        {
            // Connects, fetches the server key and registers the number with the code just logged
            // and an identity of its own, then disconnects; the number then exists without a
            // public key for it.
            PelsaVo.server.ServerOperation so = new PelsaVo.server.ServerOperation();
            Assert.True(so.ConnectToServer("localhost", "localhost") && so.GetPublicKey());
            so.BeginRegister();
            Assert.NotNull(so.Register(number, LastCode(), "", MakeIdentity(TempFolder(), "Other", "pw9"), new PelsaVoStructures.PelsaVoAuthHost(), "", "202"));
            so.Disconect();
        }

        [Fact]
        public void CopiedDataAndPointersReachOtherNumbersRejectedAndExpired()
        {
            Form1 form = StartWithTwoIdentities();
            try
            {
                Identity home = Register(form, "Home", "1001");
                Identity work = Register(form, "Work", "1002");
                // 1003 has no public key, so it can receive nothing, which the pointer step below
                // relies on.
                RegisterWithoutKey("1003#brivinia.example");
                PelsaVoStructures.PelsaVoLoginData ldata = AddLogin(home, "example.org", "alice", "secret", null);
                Select(form, "Home", PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_LoginData"));
                ListView list = (ListView)Field(form, "logdatadatalistview");

                list.Items[0].Selected = true;
                Answer<EnterPelsaVoNumber>(d => { d.textBox1.Text = "1002#brivinia.example"; d.button1.PerformClick(); });
                AnswerMessage(DialogResult.OK);
                Click(form, "toolStripButton23");
                // Copied data arrives in the background; it is awaited, then accepted through the
                // ServerData dialog on the next server timer tick.
                Pump(() => work.receivedcopieddata.Count > 0);
                Answer<ServerData>(d => d.button1.PerformClick());
                Tick(form, "servertimer");
                Assert.True(work.CheckLoginDataExist("example.org", "alice", "secret"));

                list.Items[0].Selected = true;
                Answer<MakePermisionPointer>(d => { d.netidnumbers.Text = "1002#brivinia.example, 1003#brivinia.example"; d.button1.PerformClick(); });
                AnswerMessage(DialogResult.OK);
                Click(form, "toolStripButton24");
                // A pointer to both numbers records an entry only for 1002, since 1003 has no key.
                Assert.Equal(new[] { "1002#brivinia.example" }, ldata.PermisionEntries.Select(e => e.PelsaVoNumber));
                Pump(() => work.receivedpermisionpointers.Count > 0);
                // Unchecking the only item rejects the pointer, so Work keeps none and Home's
                // entries are later cleared to null.
                Answer<ServerData>(d => { d.cdata.Items[0].Checked = false; d.button1.PerformClick(); });
                Tick(form, "servertimer");
                Assert.Empty(work._PermisionPointers);
                Pump(() => ldata.PermisionEntries == null);
                Assert.Null(ldata.PermisionEntries);

                list.Items[0].Selected = true;
                // A pointer expiring two seconds from now is accepted, then removed by the pointer
                // timer after a 2.5-second wait.
                Answer<MakePermisionPointer>(d => { d.netidnumbers.Text = "1002#brivinia.example"; d.expirationdate.Value = DateTime.Now.AddSeconds(2); d.button1.PerformClick(); });
                AnswerMessage(DialogResult.OK);
                Click(form, "toolStripButton24");
                Pump(() => work.receivedpermisionpointers.Count > 0);
                Answer<ServerData>(d => d.button1.PerformClick());
                Tick(form, "servertimer");
                Assert.Single(work._PermisionPointers);
                Thread.Sleep(2500);
                Tick(form, "pointertimer");
                Assert.Empty(work._PermisionPointers);
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void RemoteLoginNeedsTheRightPasswordAndTheOwnersConfirmation()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Identity home = Register(form, "Home", "1001");
                home.AllowBackup = true;
                Select(form, "Home", PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_PersonalInfo"));
                Click(form, "button11");
                Assert.NotNull(server.Load("1001#brivinia.example").Backup);

                PelsaVoStructures.PelsaVoServerAttribute[] result = null;
                bool wrongrefused = false;
                // The remote side runs on its own thread because the login waits for the owner's
                // approval, which the test gives on the UI thread through the notify window.
                Thread device = new Thread(() =>
                {
                    PelsaVo.server.ServerOperation so = new PelsaVo.server.ServerOperation();
                    so.ConnectToServer("localhost", "localhost");
                    so.GetPublicKey();
                    so.RemoteAccessLoginBegin("1001#brivinia.example");
                    // A fresh begin precedes each attempt and each uses the newest logged code;
                    // the wrong password yields null.
                    wrongrefused = so.RemoteAccessLogin(Encoding.UTF8.GetBytes("nope"), "password", "1001#brivinia.example", LastCode(), false) == null;
                    so.RemoteAccessLoginBegin("1001#brivinia.example");
                    result = so.RemoteAccessLogin(Encoding.UTF8.GetBytes("pw1"), "password", "1001#brivinia.example", LastCode(), false);
                    so.Disconect();
                });
                device.Start();
                NotifyWindow notify = form.idmanagement._NotifyWindow;
                Pump(() => notify.Visible && notify.servicelist.Items.Count > 0);
                Assert.True(wrongrefused);
                notify.approvebutton.PerformClick();
                Pump(() => !device.IsAlive);
                // The first returned field holds the password and the second the identity data,
                // which loads as Home with an empty password.
                Assert.Equal("pw1", Encoding.UTF8.GetString(result[0].ReturnField));
                Identity remote = new Identity();
                Assert.True(remote.LoadIdentity(result[0].ReturnField, "", result[1].ReturnField));
                Assert.Equal("Home", remote.IdentityName);

                // From the menu, the number's server is found by its domain through the web service.
                bool asked = false;
                Answer<RemoteAccessNumberEntry>(d => { d.netidnumber.Text = "1001#brivinia.example"; d.button1.PerformClick(); });
                // Being asked for a password shows the number's server was found; button2 then
                // cancels the login.
                Answer<RemoteAccessPassword>(d => { asked = true; d.button2.PerformClick(); });
                AnswerMessage(DialogResult.OK);
                Click(form, "loginToRemoteIdentityToolStripMenuItem");
                Assert.True(asked);
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void ExpiryIsWarnedAfterTheStartsLogInExtensionRefusedAndExpiredNumberRefused()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Identity home = Register(form, "Home", "1001");
                string expires = DateTime.Now.AddDays(5).ToString("yyyy-MM-dd");
                // Expiry is set five days ahead, within the warning window used at the next start.
                home.EnterNewExpiredDate(expires);

                bool told = false;
                Answer<ExtendRegistration>(d =>
                {
                    d.registercode.Text = "ABCD-1234";
                    // Matched by its runtime type name, the message box reports that the extension
                    // code was refused.
                    Answer<Form>(box => { told = true; box.DialogResult = DialogResult.OK; }, box => box.GetType().Name == "MessageBoxForm");
                    d.button1.PerformClick();
                });
                Select(form, "Home", PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_PersonalInfo"));
                Click(form, "button10");
                Assert.True(told);
                // The refused extension leaves the expiry date as it was.
                Assert.Equal(expires, home.GetPersonalData().ActivationExpirationDate);

                // Expiry moved a month into the past on the server makes reconnecting fail,
                // leaving NotConnected.
                server.Change("1001#brivinia.example", a => a.Expires = DateTime.Now.AddMonths(-1).ToString("yyyy-MM-dd"));
                Click(form, "button16");
                Assert.Equal("NotConnected", home.Status);
            }
            finally
            {
                Stop(form);
            }

            File.Delete(Base + "newver.zip");
            // A second start reuses the form variable; the first instance was already stopped
            // above.
            form = Start(true);
            try
            {
                Answer<Password>(d => { d.passwordtext.Text = "pw1"; d.button1.PerformClick(); });
                form.Show();
                Pump(() => form.LoggedIn);
                // After login timer1 is running, and one tick opens a form whose text holds the
                // localized expiry warning.
                Assert.True(((System.Windows.Forms.Timer)Field(form, "timer1")).Enabled);
                Tick(form, "timer1");
                string warning = PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_ValidationDateExpire");
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text.Contains(warning));
            }
            finally
            {
                Stop(form);
            }
        }
    }
}
