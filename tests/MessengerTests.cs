/*
 * These tests sign in to two outside programs from the program's menu. The outside side is seen
 * through files named by environment variables: the messenger's state file and the file that
 * records what was typed into a console window. Each test sets the variables before the program
 * starts, sets up the windows' answers before the clicks, waits with Pump until the file changes
 * and clears the variables at the end.
 */
using System;
using System.IO;
using PelsaVo;
using PelsaVo.identity;
using Xunit;
using static Brivinia.Tests.ProgramHarness;

namespace Brivinia.Tests
{
    public class MessengerTests
    {
        [Fact]
        public void MessengerLoginDataIsSavedThenTheMessengerSignedIn()
        {
            string state = Path.Combine(TempFolder(), "messenger.state");
            Environment.SetEnvironmentVariable("MESSENGER_STATE", state);
            // The state file starts offline, with the account on its second line. After sign-in
            // its first line reads online and a third line holds the password.
            File.WriteAllLines(state, new[] { "offline", "alice@messenger.example" });
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Pump(Listening);
                Identity home = form.idmanagement.GetIDByName("Home");
                Answer<AddPersonaData>(d => { d.enteredvalue.Text = "msnpass"; d.button1.PerformClick(); });
                Answer<SavingDataRequest>(d => d.button1.PerformClick());
                Click(form, "toolStripButton25");
                // Messenger login data is saved under the domain "[.NetPassport]", with the
                // account read from the state file and the password typed into the AddPersonaData
                // window.
                Pump(() => home.CheckLoginDataExist("[.NetPassport]", "alice@messenger.example", "msnpass"));
                // The assertion repeats the condition Pump waited on, so the test fails here if
                // the wait ended without it.
                Assert.True(home.CheckLoginDataExist("[.NetPassport]", "alice@messenger.example", "msnpass"));

                Answer<NotifyWindow>(n => n.approvebutton.PerformClick(), n => n.servicelist.Items.Count > 0);
                Click(form, "logInToMSNMessengerToolStripMenuItem");
                Pump(() => File.ReadAllLines(state)[0] == "online");
                Assert.Equal(new[] { "online", "alice@messenger.example", "msnpass" }, File.ReadAllLines(state));
            }
            finally
            {
                Stop(form);
                Environment.SetEnvironmentVariable("MESSENGER_STATE", null);
            }
        }
    
        [Fact]
        public void ConsoleWindowGetsItsLoginDataTypedFromTheClipboard()
        {
            string typed = Path.Combine(TempFolder(), "typed");
            Environment.SetEnvironmentVariable("BRIVINIA_CONSOLE_TITLE", "console.example");
            Environment.SetEnvironmentVariable("BRIVINIA_TYPED", typed);
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Pump(Listening);
                AddLogin(form.idmanagement.GetIDByName("Home"), "console.example", "root", "toor", null);
                Answer<NotifyWindow>(n => n.approvebutton.PerformClick(), n => n.servicelist.Items.Count > 0);
                Click(form, "loginInToConsoleApplicationToolStripMenuItem");
                Pump(() => File.Exists(typed) && File.ReadAllLines(typed).Length == 2);
                // Each typed line is a field name and its value separated by a tab, user name
                // first, then password.
                Assert.Equal(new[] { "login\troot", "password\ttoor" }, File.ReadAllLines(typed));
                // After typing, the clipboard is left empty, so the password does not stay on it.
                Pump(() => System.Windows.Forms.Clipboard.GetText() == "");
                Assert.Equal("", System.Windows.Forms.Clipboard.GetText());
            }
            finally
            {
                Stop(form);
                Environment.SetEnvironmentVariable("BRIVINIA_CONSOLE_TITLE", null);
            }
        }
    }
}
