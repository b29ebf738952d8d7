/*
 * These tests drive the running program's local listener the way a browser plug-in does, through
 * the connection bridge's ServerOperation. They cover domain checks, login data fetched for a page
 * or an application, login data and extra fields saved, domains bound to existing login data,
 * registration fields filled and agents sent menu commands. Each test starts the program with a
 * Home identity, waits until it listens and stops it at the end. Bridge calls that make the
 * program open a window run on a side thread through Plugin while the test thread pumps, and the
 * window's answer is set up with Answer before that call.
 */
using System;
using System.Text;
using System.Linq;
using System.Threading;
using netidconnectionbridge;
using PelsaVo;
using PelsaVo.identity;
using PelsaVoStructures;
using Xunit;
using static Brivinia.Tests.ProgramHarness;

namespace Brivinia.Tests
{
    /// <summary>
    /// The listener's jobs, with the connection bridge as the plug-in that asks.
    /// </summary>
    public class BrowserTests
    {
        /// <summary>
        /// Runs the plug-in's call on its own thread while the program works.
        /// </summary>
        private static T Plugin<T>(Func<T> call)
        {
            T result = default(T);
            // The call runs off the test thread because it blocks on the socket until the program
            // answers, and the program may first need the test thread to pump and answer a window.
            Thread thread = new Thread(() => result = call());
            thread.Start();
            // Each round pumps until the side thread has ended. After three rounds the result is
            // read without a join, so a call still blocked leaves default(T), which is false or
            // null, and the test's assertion fails.
            for (int i = 0; i < 3 && thread.IsAlive; i++) Pump(() => !thread.IsAlive);
            return result;
        }

        private static ServerOperation Connect(bool keys)
        {
            ServerOperation bridge = new ServerOperation();
            Assert.True(bridge.ConnectToServer());
            // Only calls that carry login data fetch the program's public key first; the plain
            // domain checks connect without it.
            if (keys) Assert.True(bridge.GetPublicKey(true));
            return bridge;
        }

        /// <summary>
        /// One call on a new connection, closed after it.
        /// </summary>
        private static bool Once(bool keys, Func<ServerOperation, bool> call)
        {
            ServerOperation bridge = Connect(keys);
            bool result = call(bridge);
            bridge.DisconectFromServer();
            return result;
        }

        private static Form1 Program()
        {
            // The user is Home with password pw1; the same password reopens the identity file from
            // disk in a later test.
            Form1 form = StartWithUser("Home", "pw1");
            Pump(Listening);
            return form;
        }

        /// <summary>
        /// A plug-in's domain check sent in one piece, its end marker falling across the
        /// listener's 1023-byte reads; the listener's answer.
        /// </summary>
        private static string CheckDomainSplitAcrossReads(string domain)
        {
            PelsaVoStructuresDLL.PelsaVoServerAttribute name = new PelsaVoStructuresDLL.PelsaVoServerAttribute();
            name.RequestedField = "servicename";
            name.ReturnField = Encoding.UTF8.GetBytes(domain);
            PelsaVoStructuresDLL.PelsaVoServerCommand comm = new PelsaVoStructuresDLL.PelsaVoServerCommand();
            comm.Command = "checkdomain";
            comm.Attributes = new[] { name };
            // The request is 1020 spaces plus the end marker, 1026 bytes in all. The marker's
            // "</E" falls in bytes 1020 to 1022, the end of the first 1023-byte read, and "OT>"
            // falls in the next read.
            byte[] request = Encoding.ASCII.GetBytes(new string(' ', 1020) + "</EOT>");
            // The prepared command overwrites the leading spaces and leaves the marker in place
            // only while it is shorter than 1020 bytes.
            new ServerOperation().PrepareCommandToSend(comm).CopyTo(request, 0);
            using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("127.0.0.1", 909))
            {
                // A 10-second limit, so a listener that never sees the marker makes Read throw and
                // the test fail rather than hang.
                client.ReceiveTimeout = 10000;
                client.GetStream().Write(request, 0, request.Length);
                byte[] answer = new byte[100];
                // A single read of at most 100 bytes is taken as the whole answer.
                return Encoding.UTF8.GetString(answer, 0, client.GetStream().Read(answer, 0, answer.Length));
            }
        }

        internal static void Approve()
        {
            // The second lambda is the condition passed to Answer: the window is approved once its
            // service list has been filled.
            Answer<NotifyWindow>(n => n.approvebutton.PerformClick(), n => n.servicelist.Items.Count > 0);
        }

        [Fact]
        public void DomainCheckAndPageLoginApprovedOrCancelled()
        {
            Form1 form = Program();
            try
            {
                AddLogin(form.idmanagement.GetIDByName("Home"), "example.org", "alice", "secret", "https://example.org/login");
                // Domain checks need no approval window, so Home's login for example.org answers
                // true, and a domain with no login data answers false.
                Assert.True(Plugin(() => Once(false, b => b.SendDomainExist("example.org"))));
                Assert.False(Plugin(() => Once(false, b => b.SendDomainExist("other.example"))));
                Assert.StartsWith("OK", Plugin(() => CheckDomainSplitAcrossReads("example.org")));

                ServerOperation bridge = Connect(true);
                Approve();
                // The approval window is set up before the call that raises it. The values then
                // come back keyed by the field names the call passed.
                Assert.True(Plugin(() => bridge.GetLoginDataFromSite("example.org", "https://example.org/login", "user'email", "pass")));
                Assert.Equal("alice", bridge.GetAttributeValue("user"));
                Assert.Equal("secret", bridge.GetAttributeValue("pass"));
                bridge.DisconectFromServer();

                bridge = Connect(true);
                Answer<NotifyWindow>(n => n.cancelbutton.PerformClick(), n => n.servicelist.Items.Count > 0);
                // A cancelled request returns false and leaves the bridge with no attributes.
                Assert.False(Plugin(() => bridge.GetLoginDataFromSite("example.org", "https://example.org/login")));
                Assert.Equal(0, bridge.GetAttributesLength());
                bridge.DisconectFromServer();
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void ApplicationLoginThenAdditionalDataSavedAndRead()
        {
            Form1 form = Program();
            try
            {
                Identity home = form.idmanagement.GetIDByName("Home");
                // With a null URL the login data serves an application login by domain, and the
                // user name and password come back as attributes 0 and 1.
                AddLogin(home, "app.example", "bob", "pw2", null);
                ServerOperation bridge = Connect(true);
                Approve();
                Assert.True(Plugin(() => bridge.Login("app.example")));
                Assert.Equal("bob", bridge.GetAttributeValue(0));
                Assert.Equal("pw2", bridge.GetAttributeValue(1));

                // On the logged-in connection, saveadditionaldata needs no window. Each saved
                // field is reported in the command name as "<field>:ok".
                bridge.NewServerCommand();
                bridge.AddCommandName("saveadditionaldata");
                bridge.AddCommandAttribute("nickname", "bobby");
                Assert.True(Plugin(() => bridge.SendCommand()));
                Assert.Contains("nickname:ok", bridge.GetCommandName());
                bridge.NewServerCommand();
                bridge.AddCommandName("getadditionaldata");
                // For getadditionaldata, an attribute's second value is the name the stored value
                // is returned under, so "nickname" is read back as "nickfield".
                bridge.AddCommandAttribute("nickname", "nickfield");
                Assert.True(Plugin(() => bridge.SendCommand()));
                Assert.Equal("bobby", bridge.GetAttributeValue("nickfield"));
                bridge.DisconectFromServer();
                // The identity is reloaded from its file with pw1, which shows that the extra
                // field was written to disk and not only kept in memory.
                Assert.Equal("nickname", Load(home.IdentityPath, "pw1").GetLoginDataByDomain("app.example").Cast<PelsaVoLoginData>().Single().AdditionalData[0].Name);

                // On a fresh connection with no login, the service is named by servicename and
                // serviceuid, and this save raises a SavingDataRequest window that must be
                // accepted.
                bridge = Connect(true);
                bridge.NewServerCommand();
                bridge.AddCommandName("saveadditionaldata");
                bridge.AddCommandAttribute("servicename", "app.example");
                bridge.AddCommandAttribute("serviceuid", "app");
                bridge.AddCommandAttribute("city", "Oslo");
                Answer<SavingDataRequest>(d => d.button1.PerformClick());
                Assert.True(Plugin(() => bridge.SendCommand()));
                Assert.Contains("city:ok", bridge.GetCommandName());
                bridge.DisconectFromServer();
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void TypedLoginDataIsSavedInTheChosenIdentityUntilTheUserStopsTheQuestion()
        {
            Form1 form = Program();
            try
            {
                // The AddIdentity answer is set up before toolStripButton1 opens the window;
                // afterwards Home and Work both exist, so saving asks which identity to use.
                Answer<AddIdentity>(d => { d.idname.Text = "Work"; d.button1.PerformClick(); });
                Click(form, "toolStripButton1");
                Answer<SavingDataRequest>(d => d.button1.PerformClick());
                Answer<ChooseIdentity>(d => { d.idlist.SelectedItem = "Work"; d.button1.PerformClick(); });
                Assert.True(Plugin(() => Once(true, b => b.SaveLoginDataFromSite("user", "carol", "pass", "pw3", "shop.example", "https://shop.example/login", true, false))));
                Identity work = form.idmanagement.GetIDByName("Work");
                Assert.True(work.CheckLoginDataExist("shop.example", "carol", "pw3"));
                Assert.Single(work.GetLoginDataByUrl("shop.example", "https://shop.example/login", "user", "pass"));

                // Ticking checkBox1 before accepting stops the program from asking again. That is
                // why the third save, with no window answered, returns false and nothing is saved.
                Answer<SavingDataRequest>(d => { d.checkBox1.Checked = true; d.button1.PerformClick(); });
                Answer<ChooseIdentity>(d => { d.idlist.SelectedItem = "Home"; d.button1.PerformClick(); });
                Assert.True(Plugin(() => Once(true, b => b.SaveLoginDataFromSite("user", "dave", "pass", "pw4", "mail.example", "https://mail.example/", true, false))));
                Assert.True(form.idmanagement.GetIDByName("Home").CheckLoginDataExist("mail.example", "dave", "pw4"));
                Assert.False(Plugin(() => Once(true, b => b.SaveLoginDataFromSite("user", "erin", "pass", "pw5", "news.example", "https://news.example/", true, false))));
            }
            finally
            {
                Stop(form);
            }
        }

        /// <summary>
        /// Login data saved from a page shows in the shown identity's list, refreshed on the
        /// window's own thread, with one identity and with several: the listener's thread
        /// filling the list while the window painted it brought the window down.
        /// </summary>
        [Fact]
        public void SavedLoginDataShowsInTheMainWindowFromItsOwnThread()
        {
            Form1 form = Program();
            try
            {
                string logindata = PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_LoginData");
                // Field reads the main window's private list view. Layout raised while
                // InvokeRequired is true means the list was laid out from a thread other than its
                // own, and the test counts those times.
                System.Windows.Forms.ListView list = (System.Windows.Forms.ListView)Field(form, "logdatadatalistview");
                int otherthread = 0;
                list.Layout += delegate { if (list.InvokeRequired) otherthread++; };
                // Home's login data must be the shown view for the saved entry to appear in the
                // list.
                Select(form, "Home", logindata);
                Answer<SavingDataRequest>(d => d.button1.PerformClick());
                Assert.True(Plugin(() => Once(true, b => b.SaveLoginDataFromSite("user", "carol", "pass", "pw3", "shop.example", "https://shop.example/login", true, false))));
                // The list is filled on the window's own thread once the plug-in call has
                // returned, so the test pumps until the entry shows.
                Pump(() => list.Items.Count == 1);

                Answer<AddIdentity>(d => { d.idname.Text = "Work"; d.button1.PerformClick(); });
                Click(form, "toolStripButton1");
                // Home's login data view is chosen again after Work is added, so the second save
                // goes into the list that is shown.
                Select(form, "Home", logindata);
                Answer<SavingDataRequest>(d => d.button1.PerformClick());
                Answer<ChooseIdentity>(d => { d.idlist.SelectedItem = "Home"; d.button1.PerformClick(); });
                Assert.True(Plugin(() => Once(true, b => b.SaveLoginDataFromSite("user", "dave", "pass", "pw4", "mail.example", "https://mail.example/", true, false))));
                Pump(() => list.Items.Count == 2);
                Assert.Equal(new[] { "shop.example", "mail.example" }, list.Items.Cast<System.Windows.Forms.ListViewItem>().Select(i => i.Text));
                // Every layout of the list, with one identity and with two, happened on the
                // window's own thread.
                Assert.Equal(0, otherthread);
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void DomainWithoutLoginDataIsBoundToChosenLoginData()
        {
            Form1 form = Program();
            try
            {
                PelsaVoLoginData home = AddLogin(form.idmanagement.GetIDByName("Home"), "example.org", "alice", "secret", null);
                Answer<AddIdentity>(d => { d.idname.Text = "Work"; d.button1.PerformClick(); });
                Click(form, "toolStripButton1");
                PelsaVoLoginData work = AddLogin(form.idmanagement.GetIDByName("Work"), "work.example", "bob", "pw2", null);
                Answer<ChooseLoginForDomain>(d =>
                {
                    d.identitieslist.SelectedItem = "Work";
                    // Setting SelectedItem from code does not raise SelectionChangeCommitted in
                    // Windows Forms, so the protected raiser is invoked by reflection to let the
                    // window load Work's login data before OK.
                    typeof(System.Windows.Forms.ComboBox).GetMethod("OnSelectionChangeCommitted", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(d.identitieslist, new object[] { EventArgs.Empty });
                    d.button1.PerformClick();
                });
                // AddDomain binds forum.example to Work's only login data, the one chosen in the
                // window, and records the page as its login URL. Home's login data stays unbound.
                Assert.True(Plugin(() => Once(true, b => b.AddDomain("user", "pass", "forum.example", "https://forum.example/login"))));
                Assert.True(work.CheckDomainExist("forum.example"));
                Assert.Equal("https://forum.example/login", work.LoginUrls[0].URL);
                Assert.False(home.CheckDomainExist("forum.example"));
                // A bound domain now counts as known to the plug-in's domain check.
                Assert.True(Plugin(() => Once(false, b => b.SendDomainExist("forum.example"))));

                // A second Home login for example.org gives that domain two candidates, and
                // ChooseLoginType is answered with button2 for the URL save that follows.
                AddLogin(form.idmanagement.GetIDByName("Home"), "example.org", "bob", "other", null);
                Answer<ChooseLoginType>(d => d.button2.PerformClick());
                Assert.True(Plugin(() => Once(true, b =>
                {
                    b.NewServerCommand();
                    b.AddCommandName("saveloginurldata");
                    b.AddCommandAttribute("servicename", "example.org");
                    b.AddCommandAttribute("loginurl", "https://example.org/login");
                    // With that answer the listener replies "ERR", and no login URL is added to
                    // alice's login data.
                    return b.SendCommand() && b.GetCommandName() == "ERR";
                })));
                Assert.Null(home.LoginUrls);
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void RegistrationFieldsOfAPageAreAnsweredFromPersonalData()
        {
            Form1 form = Program();
            try
            {
                Identity home = form.idmanagement.GetIDByName("Home");
                home.GetPersonalData().FirstName = "Alice";
                home.GetPersonalData().emails = new[] { "alice@example.org" };
                // The request is read from XML embedded in the page. Each attribute's
                // RequestedField names a piece of personal data, and its ReturnField names the
                // page field the value is returned under.
                string page = "<html><body><form>...</form><PelsaVoServiceRequest><ServiceName>shop.example</ServiceName><ServiceType>www</ServiceType><Commands><PelsaVoCommand><Command>register</Command><Attributes>"
                    + "<PelsaVoAttribute><RequestedField>firstname</RequestedField><ReturnField>fname</ReturnField></PelsaVoAttribute>"
                    + "<PelsaVoAttribute><RequestedField>email</RequestedField><ReturnField>mail</ReturnField></PelsaVoAttribute>"
                    + "</Attributes></PelsaVoCommand></Commands></PelsaVoServiceRequest></body></html>";
                ServerOperation bridge = Connect(true);
                Assert.True(bridge.GetServiceRequest(page));
                // No window is set up, so filling registration fields from personal data needs no
                // approval.
                Assert.True(Plugin(() => bridge.SendCommandAndCheck()));
                // The reply's command name is "Register", capitalized, although the page asked for
                // "register".
                Assert.Equal("Register", bridge.GetCommandName());
                Assert.Equal("Alice", bridge.GetAttributeValue("fname"));
                Assert.Equal("alice@example.org", bridge.GetAttributeValue("mail"));
                bridge.DisconectFromServer();
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void AgentsGetTheMenuCommandsAndAreDisconnectedOnClose()
        {
            Form1 form = Program();
            ServerOperation agent = Connect(true);
            string[] heard = new string[3];
            Thread thread = new Thread(() =>
            {
                // Every SendCommand blocks until the listener has a command for the agent. The
                // first reply answers addagent, and each actioncomplete waits for the next menu
                // command.
                string[] commands = { "addagent", "actioncomplete", "actioncomplete" };
                for (int i = 0; i < 3; i++)
                {
                    agent.NewServerCommand();
                    agent.AddCommandName(commands[i]);
                    agent.SendCommand();
                    heard[i] = agent.GetCommandName();
                }
            });
            thread.Start();
            // The menu commands are clicked only after the program has registered the agent.
            Pump(() => form.idmanagement.IsAnyAgent());
            Click(form, "tryLoginAgainToolStripMenuItem");
            Pump(() => heard[0] != null);
            // heard[0] is set before the agent sends its next actioncomplete, so the pause gives
            // it time to send that before the next click.
            Thread.Sleep(300);
            Click(form, "addDomainToolStripMenuItem");
            Pump(() => heard[1] != null);
            Thread.Sleep(300);
            // Closing the program answers the agent's last waiting call with "disconnect".
            Stop(form);
            // If the agent thread is still blocked after 10 seconds, its missing reply stays null
            // and fails the comparison.
            thread.Join(10000);
            Assert.Equal(new[] { "loginagain", "adddomain", "disconnect" }, heard);
        }
    }
}
