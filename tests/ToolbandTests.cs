/*
 * Tests the toolband hosted in a shown window next to a WebBrowser, against a program started with
 * the user "Home". The scenarios are filling a known login after approval, reporting unknown
 * fields and binding the ones the user marks, saving typed login data on submit, menu actions that
 * reach the band, listener threads ending and reconnecting, and the matching rules of
 * FormInputElements. Each test calls Program first and Close in its finally block, because the
 * band stays sited on the browser until Close unsites it and stops the program.
 */
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using netidtoolbandie;
using PelsaVo;
using PelsaVo.identity;
using SHDocVw;
using Xunit;
using static Brivinia.Tests.ProgramHarness;

namespace Brivinia.Tests
{
    /// <summary>
    /// The toolband in a window with the browser stand-in, against the running program's listener.
    /// </summary>
    public class ToolbandTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own browser and
        /// band.
        /// </summary>
        private SHDocVw.WebBrowser browser = new SHDocVw.WebBrowser();
        private PelsaVoToolBand band = new PelsaVoToolBand();

        /// <summary>
        /// SetSite runs only after the window holding both controls is shown and the program is
        /// listening, so the band is sited against a live listener.
        /// </summary>
        private Form1 Program()
        {
            Form1 form = StartWithUser("Home", "pw1");
            Pump(Listening);
            Form window = new Form();
            window.Controls.Add(browser);
            window.Controls.Add(band);
            window.Show();
            band.SetSite(browser);
            return form;
        }

        private void Close(Form1 form)
        {
            // Unsites the band before stopping the program, the reverse of the order in Program.
            band.SetSite(null);
            Stop(form);
        }

        /// <summary>
        /// Index 0 is the login text field and index 1 the password field; callers read these same
        /// objects to see what the band filled, or set their values to act as the user.
        /// </summary>
        private HTMLInputElement[] Open(string url, string login, string password)
        {
            HTMLInputElement[] fields = { new HTMLInputElement(login, "text"), new HTMLInputElement(password, "password") };
            browser.Navigate(url, fields);
            return fields;
        }

        /// <summary>
        /// Reads the band's own resource strings from its assembly, so assertions compare against
        /// the exact text the band shows.
        /// </summary>
        private static string Text(string name)
        {
            return new ResourceManager("netidtoolbandie.netidstrings", typeof(PelsaVoToolBand).Assembly).GetString(name);
        }

        private void Mark(HTMLInputElement field, string button)
        {
            // The band acts on the document's active element, so the field is focused before the
            // button is clicked; Single throws when no button, or more than one, has that text.
            browser.Document.activeElement = field;
            band.Controls.OfType<Button>().Single(b => b.Text == Text(button)).PerformClick();
        }

        [Fact]
        public void PageOfKnownLoginDataIsFilledWhenTheUserApproves()
        {
            Form1 form = Program();
            try
            {
                // The login is stored with the page URL, so opening that URL matches it without
                // any marking.
                AddLogin(form.idmanagement.GetIDByName("Home"), "example.org", "alice", "secret", "https://example.org/login");
                BrowserTests.Approve();
                HTMLInputElement[] fields = Open("https://example.org/login", "user", "pass");
                // Waits only on the password field, then checks both values.
                Pump(() => fields[1].value != "");
                Assert.Equal("alice", fields[0].value);
                Assert.Equal("secret", fields[1].value);

                // If submitting already saved data showed a message, its text would be captured
                // here; the assertion requires no message at all.
                string asked = null;
                AnswerMessage(DialogResult.No, t => asked = t);
                browser.Submit();
                Assert.Null(asked);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void UnrecognizedFieldsAreReportedAndTheMarkedOnesAreFilledNextVisit()
        {
            Form1 form = Program();
            try
            {
                Identity home = form.idmanagement.GetIDByName("Home");
                // No URL is stored, so the signin page with fields "email" and "pw" is not
                // recognized, and the band reports it.
                AddLogin(home, "example.org", "alice", "secret", null);
                string said = null;
                AnswerMessage(DialogResult.OK, t => said = t);
                HTMLInputElement[] fields = Open("https://example.org/signin", "email", "pw");
                Pump(() => said != null);
                Assert.Equal(Text("_Text_NotRecognizedElement"), said);

                said = null;
                AnswerMessage(DialogResult.OK, t => said = t);
                // Marking the login field and then the password field binds them; the saved
                // message comes after the second mark, and the binding is then found by URL and
                // both field names.
                Mark(fields[0], "_Text_BindLogin");
                Mark(fields[1], "_Text_BindPassword");
                Pump(() => said != null);
                Assert.Equal(Text("_Text_LoginDataSaved"), said);
                Assert.Single(home.GetLoginDataByUrl("example.org", "https://example.org/signin", "email", "pw"));

                BrowserTests.Approve();
                // The same page now matches the binding and is filled after approval.
                fields = Open("https://example.org/signin", "email", "pw");
                Pump(() => fields[1].value != "");
                Assert.Equal("alice", fields[0].value);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void TypedLoginDataIsSavedOnSubmitWhenTheUserAgrees()
        {
            Form1 form = Program();
            try
            {
                // No login exists for shop.example, so the values are typed as a user would.
                HTMLInputElement[] fields = Open("https://shop.example/login", "user", "pass");
                fields[0].value = "carol";
                fields[1].value = "pw3";
                string asked = null, said = null;
                // Both answers are queued before Submit, because the save question and the
                // SavingDataRequest dialog both appear during it.
                AnswerMessage(DialogResult.Yes, t => asked = t);
                Answer<SavingDataRequest>(d => d.button1.PerformClick());
                browser.Submit();
                Assert.Equal(Text("_Text_SaveLoginData"), asked);
                // The saved confirmation comes after Submit returns, so its answer is queued
                // afterwards and the test waits for it.
                AnswerMessage(DialogResult.OK, t => said = t);
                Pump(() => said != null);
                Assert.Equal(Text("_Text_LoginDataSaved"), said);
                Identity home = form.idmanagement.GetIDByName("Home");
                // One submit stores both the domain credentials and a URL binding with the field
                // names "user" and "pass".
                Assert.True(home.CheckLoginDataExist("shop.example", "carol", "pw3"));
                Assert.Single(home.GetLoginDataByUrl("shop.example", "https://shop.example/login", "user", "pass"));
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void AddDomainAndTryLoginAgainFromTheMenuReachTheBand()
        {
            Form1 form = Program();
            try
            {
                AddLogin(form.idmanagement.GetIDByName("Home"), "example.org", "alice", "secret", null);
                // Waits for a connected agent, so the menu commands have a band to reach.
                Pump(() => form.idmanagement.IsAnyAgent());
                HTMLInputElement[] fields = Open("https://forum.example/login", "user", "pass");
                string said = null;
                Answer<ChooseLoginForDomain>(d => d.button1.PerformClick());
                AnswerMessage(DialogResult.OK, t => said = t);
                // forum.example has no login; the menu command opens ChooseLoginForDomain, which
                // the queued answer confirms with button1.
                Click(form, "addDomainToolStripMenuItem");
                Pump(() => said != null);
                Assert.Equal(Text("_Text_LoginDataSaved"), said);

                BrowserTests.Approve();
                // This command has the band fill the page that is already open, with no new
                // navigation.
                Click(form, "tryLoginAgainToolStripMenuItem");
                Pump(() => fields[1].value != "");
                Assert.Equal("alice", fields[0].value);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void ThreadsWithoutKeysEndAndTheAgentReconnectsAfterItsConnectionIsDropped()
        {
            CheckingThread check = new CheckingThread();
            check.TryConnect();
            // Marked as background so that a thread that never ends cannot keep the test process
            // alive; Join then requires it to end within five seconds.
            check.workthread.IsBackground = true;
            Assert.True(check.workthread.Join(5000));
            check.Disconnect();
            AgentThread agent = new AgentThread("", "");
            agent.StartAgent();
            agent.workthread.IsBackground = true;
            Assert.True(agent.workthread.Join(5000));

            Form1 form = Program();
            try
            {
                // The private agent list is read by reflection and watched live, so changes to its
                // count show up as they happen.
                var agents = (System.Collections.Generic.List<PelsaVo.listener.ListenerThread>)Field(form.idmanagement, "_ConnectorsAgents");
                Pump(() => agents.Count == 1);
                // Dropping the first agent's socket must add a second entry; the count of 2 shows
                // the old entry stays while a new agent is appended.
                agents[0].CloseSocket();
                Pump(() => agents.Count == 2);
                Assert.Equal(2, agents.Count);
            }
            finally
            {
                Close(form);
            }
        }

        [Fact]
        public void FormInputElementsMatchLowerCaseTypesAndChangeEveryElementOfAName()
        {
            // AddElement takes name, type and value; the two "pass" entries share a name but
            // differ in type.
            FormInputElements page = new FormInputElements();
            page.AddElement("user", "text", "");
            page.AddElement("mail", "TEXT", "");
            page.AddElement("pass", "Password", "");
            page.AddElement("pass", "hidden", "x");
            // Stored types are lowercased ("TEXT" matches "text"), but the query is compared as
            // given, so "Text" finds nothing; names are joined with an apostrophe.
            Assert.Equal("user'mail", page.GetElementsByType("text"));
            Assert.Equal("", page.GetElementsByType("Text"));
            // The index is zero-based among elements of that type, so 1 is "mail", and an index
            // past the end gives an empty string.
            Assert.Equal("mail", page.GetElementName(1, "text"));
            Assert.Equal("", page.GetElementName(2, "text"));
            Assert.Equal(1, page.GetNumOfElements("password"));
            // ChangeValue sets every element with that name, including the hidden one.
            page.ChangeValue("pass", "secret");
            Assert.Equal("secret", page.GetElementValue("pass", "hidden"));
            // False when the stored value already equals the given one, true when it differs.
            Assert.False(page.HasValueChange("pass", "Password", "secret"));
            Assert.True(page.HasValueChange("user", "text", "alice"));
            Assert.Null(page.GetElementValue("nothing"));
        }
    }
}
