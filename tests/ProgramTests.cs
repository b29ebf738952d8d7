/*
 * Exercises the main form end to end through its menus, toolbar buttons and modal dialogs:
 * starting and logging in, creating identities by wizard or from existing files, logging out and
 * in, deleting identities, and editing login data, personal information and stored files. Each
 * test queues answers for the dialogs it expects before clicking the control that opens them. It
 * then checks the identity list on the form and, by reloading the saved identity file with a
 * password, what actually reached disk. Private members are reached by name through the harness or
 * reflection, and every test stops the form in finally.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PelsaVo;
using PelsaVo.identity;
using Xunit;
using static Brivinia.Tests.ProgramHarness;

namespace Brivinia.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Starting with a user must bring up the listener and notify window and write Home.idt
        /// under the data folder; the file opens with pw1 and gives null with pw2, so it depends on
        /// the chosen password.
        /// </summary>
        [Fact]
        public void StartListensThenCreatesUserAndLogsIn()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                // Listening may become true only some time after startup, so the test waits for it
                // before asserting.
                Pump(Listening);
                Assert.True(Listening());
                Assert.NotNull(form.idmanagement._NotifyWindow);
                Assert.Equal(new[] { "Home" }, form.idmanagement.GetIDNames());
                Assert.NotNull(Load(Base + "Data/Home/Home.idt", "pw1"));
                Assert.Null(Load(Base + "Data/Home/Home.idt", "pw2"));
            }
            finally
            {
                Stop(form);
            }
        }

        /// <summary>
        /// The graphical password is a set of clicked points on the picture: at login, clicks a few
        /// pixels off (31,42 against 30,40 and 155,125 against 150,120) still match, while a single
        /// click at 90,90 fails and leaves no identity loaded.
        /// </summary>
        [Fact]
        public void WizardUserInChosenFolderLogsInWithBriviniaPointsAndNotWithOthers()
        {
            string folder = TempFolder();
            string picture = Picture();
            Form1 form = Start();
            try
            {
                // All dialog answers in the chain are queued up front, in the order the dialogs
                // appear, because the test only regains control when it waits on LoggedIn.
                Answer<CreateIdChooser>(d => { d.wizard.Checked = true; d.button1.PerformClick(); });
                Answer<NewIdentitywizard>(d =>
                {
                    d.idname.Text = "Travel";
                    d.defaultfolder.Checked = false;
                    d.identityfolder.Text = folder;
                    d.LoadPicture(picture);
                    ClickPoint(d.briviniaDisplay1, 30, 40);
                    ClickPoint(d.briviniaDisplay1, 150, 120);
                    d.button1.PerformClick();
                });
                Answer<firstruntutorials>(d => d.button1.PerformClick());
                // Holds one screen pixel of the password display, taken while the dialog is open,
                // to show the chosen picture is what the user is asked to click on.
                System.Drawing.Color shown = System.Drawing.Color.Empty;
                Answer<Password>(d =>
                {
                    // Refresh forces the control to paint before the pixel is copied from the
                    // screen; without it the copy could read an area not yet drawn.
                    d.briviniaDisplay1.Refresh();
                    using (System.Drawing.Bitmap screen = new System.Drawing.Bitmap(1, 1))
                    {
                        System.Drawing.Graphics.FromImage(screen).CopyFromScreen(d.briviniaDisplay1.PointToScreen(new System.Drawing.Point(10, 10)), System.Drawing.Point.Empty, new System.Drawing.Size(1, 1));
                        shown = screen.GetPixel(0, 0);
                    }
                    ClickPoint(d.briviniaDisplay1, 31, 42);
                    ClickPoint(d.briviniaDisplay1, 155, 125);
                    d.button1.PerformClick();
                });
                form.Show();
                Pump(() => form.LoggedIn);
                Assert.Equal(new[] { "Travel" }, form.idmanagement.GetIDNames());
                Assert.True(File.Exists(Path.Combine(folder, "Travel/Travel.mtk")));
                // The check wants a strongly blue pixel, B above 150 and R below 120, and prints
                // the colour actually read when it fails.
                Assert.True(shown.B > 150 && shown.R < 120, "the picture's steel blue is drawn, not " + shown);

                Answer<Password>(d =>
                {
                    ClickPoint(d.briviniaDisplay1, 90, 90);
                    d.button1.PerformClick();
                });
                Click(form, "logInToolStripMenuItem");
                // After the wrong points the identity list is null rather than empty, the same
                // state as after logging out.
                Assert.Null(form.idmanagement.GetIDNames());
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void OpenExistingIdentityAddsItsFolderToTheStartingList()
        {
            // The identity is made in a folder outside the data folder, so it can only be reached
            // through the location typed into the open-existing dialog.
            string folder = TempFolder();
            MakeIdentity(folder, "Old", "pw1");
            Form1 form = Start();
            try
            {
                Answer<CreateIdChooser>(d => { d.zopen.Checked = true; d.button1.PerformClick(); });
                Answer<NewIdentityOpenExisting>(d => { d.idlocation.Text = Path.Combine(folder, "Old"); d.button1.PerformClick(); });
                form.Show();
                // pelsavo.ncf appearing is the sign that the chosen location has been written to
                // the starting list; the password answer is queued only after that.
                Pump(() => File.Exists(Base + "pelsavo.ncf"));
                Answer<Password>(d => { d.passwordtext.Text = "pw1"; d.button1.PerformClick(); });
                Click(form, "logInToolStripMenuItem");
                Assert.Equal(new[] { "Old" }, form.idmanagement.GetIDNames());
            }
            finally
            {
                Stop(form);
            }
        }

        /// <summary>
        /// Logging out clears the identity list and the LoggedIn flag; toolStripButton4 then logs
        /// in again with the queued password, after which notifyiconstate reads trial.
        /// </summary>
        [Fact]
        public void LogOutChangeUserAndChangePassword()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Click(form, "logOutToolStripMenuItem");
                Assert.Null(form.idmanagement.GetIDNames());
                Assert.False(form.LoggedIn);

                Answer<Password>(d => { d.passwordtext.Text = "pw1"; d.button1.PerformClick(); });
                Click(form, "toolStripButton4");
                Assert.Equal(new[] { "Home" }, form.idmanagement.GetIDNames());
                Assert.Equal("trial", form.notifyiconstate);

                // After the change only the new password opens Home.idt, and the old one gives
                // null, so the file was rewritten rather than copied.
                Answer<NewPassword>(d => { d.passwordtext.Text = "pw2"; d.confirmtext.Text = "pw2"; d.button1.PerformClick(); });
                Click(form, "changePasswordToolStripMenuItem");
                Assert.NotNull(Load(Base + "Data/Home/Home.idt", "pw2"));
                Assert.Null(Load(Base + "Data/Home/Home.idt", "pw1"));
            }
            finally
            {
                Stop(form);
            }
        }

        /// <summary>
        /// AddIdentity takes only a name; the new Work.idt opens with pw1, the password of the user
        /// already logged in.
        /// </summary>
        [Fact]
        public void AddAndDeleteIdentity()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Answer<AddIdentity>(d => { d.idname.Text = "Work"; d.button1.PerformClick(); });
                Click(form, "toolStripButton1");
                Assert.Equal(new[] { "Home", "Work" }, form.idmanagement.GetIDNames());
                Assert.NotNull(Load(Base + "Data/Work/Work.idt", "pw1"));

                Select(form, "Work", null);
                // Deleting asks for confirmation; answering OK removes Work from the list and its
                // whole folder under Data.
                AnswerMessage(DialogResult.OK);
                Click(form, "toolStripButton2");
                Assert.Equal(new[] { "Home" }, form.idmanagement.GetIDNames());
                Assert.False(Directory.Exists(Base + "Data/Work"));
            }
            finally
            {
                Stop(form);
            }
        }

        /// <summary>
        /// An identity known only through the starting list must still load after the Data folder
        /// is deleted, and deleting it later must remove only its .idt file and keep other files in
        /// its folder.
        /// </summary>
        [Fact]
        public void StartingListIdentityLoadsWithoutDataFolderAndIsDeletedWithoutOtherFiles()
        {
            string folder = TempFolder();
            MakeIdentity(folder, "Other", "pw1");
            File.WriteAllText(Path.Combine(folder, "Other/notes.txt"), "not the identity's");
            Form1 form = Start();
            try
            {
                form._configuration.AddLocation(Path.Combine(folder, "Other"));
                Directory.Delete(Base + "Data", true);
                // button2 on the chooser creates nothing new, so login proceeds with the identity
                // from the starting list.
                Answer<CreateIdChooser>(d => d.button2.PerformClick());
                Answer<Password>(d => { d.passwordtext.Text = "pw1"; d.button1.PerformClick(); });
                form.Show();
                Pump(() => form.LoggedIn);
                Assert.Equal(new[] { "Other" }, form.idmanagement.GetIDNames());

                Select(form, "Other", null);
                AnswerMessage(DialogResult.OK);
                Click(form, "toolStripButton2");
                Assert.Null(form.idmanagement.GetIDNames());
                Assert.False(File.Exists(Path.Combine(folder, "Other/Other.idt")));
                Assert.True(File.Exists(Path.Combine(folder, "Other/notes.txt")));
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void OpenIdtFileStartingListMoveAndSourceTimer()
        {
            string folder = TempFolder();
            Identity other = MakeIdentity(folder, "Other", "pw1");
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                ((OpenFileDialog)Field(form, "openFileDialog1")).FileName = Path.Combine(folder, "Other/Other.idt");
                AnswerCommonDialog();
                Click(form, "openIdentityToolStripMenuItem");
                Assert.Equal(new[] { "Home", "Other" }, form.idmanagement.GetIDNames());
                // Stored locations use backslashes, so the expected path has its slashes replaced
                // before the Contains checks.
                string otherfolder = Path.Combine(folder, "Other").Replace('/', '\\');
                Assert.Contains(otherfolder, form._configuration.confstructure.Locations);

                Select(form, "Other", null);
                // Removing Other from the starting list and adding it back toggles its folder in
                // Locations while the identity stays loaded.
                Click(form, "removeIdentityFromStartingListToolStripMenuItem");
                Assert.DoesNotContain(otherfolder, form._configuration.confstructure.Locations);
                Click(form, "addIdentityToToolStripMenuItem");
                Assert.Contains(otherfolder, form._configuration.confstructure.Locations);

                string target = Path.Combine("/dev/shm", "brivinia-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(target);
                ((FolderBrowserDialog)Field(form, "folderBrowserDialog3")).SelectedPath = target;
                AnswerCommonDialog();
                Click(form, "moveIdentityToolStripMenuItem");
                Assert.True(File.Exists(Path.Combine(target, "Other/Other.idt")));
                // After the move the identity's file sits under the target folder and the starting
                // list holds the new folder in backslash form.
                Assert.Contains(Path.Combine(target, "Other").Replace('/', '\\'), form._configuration.confstructure.Locations);

                MakeIdentity(folder, "Later", "pw1");
                form._configuration.AddLocation(Path.Combine(folder, "Later"));
                Directory.Delete(Path.Combine(target, "Other"), true);
                // The source timer's handler is private, so it is called once by reflection: with
                // Other's folder gone and Later's folder newly listed, one tick drops Other and
                // loads Later.
                typeof(Form1).GetMethod("sourcetimer_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                Assert.Equal(new[] { "Home", "Later" }, form.idmanagement.GetIDNames());
            }
            finally
            {
                Stop(form);
            }
        }

        /// <summary>
        /// Selects Home first so the new login goes into that identity; a null type leaves the
        /// dialog's own service type in place.
        /// </summary>
        private static void AddLogin(Form1 form, string service, string type, string login, string password)
        {
            Select(form, "Home", null);
            Answer<AddNewLoginData>(d =>
            {
                d.servicename.Text = service;
                if (type != null) d.servicetypename.Text = type;
                d.logintext.Text = login;
                d.passwordtext.Text = password;
                d.button1.PerformClick();
            });
            Click(form, "toolStripButton6");
        }

        private static ListView LoginList(Form1 form)
        {
            return (ListView)Field(form, "logdatadatalistview");
        }

        private static void SelectRow(ListView list, string text)
        {
            // Every row is set, not just the match, so exactly one row is selected and the
            // following action applies to it alone.
            foreach (ListViewItem item in list.Items) item.Selected = item.Text == text;
        }

        /// <summary>
        /// Covers the login data list: two additions checked both in memory and in the reloaded
        /// file, a filter by service type, an edit, clipboard copies, password masking and
        /// deletion.
        /// </summary>
        [Fact]
        public void LoginDataAddEditCopyFilterAndDelete()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                AddLogin(form, "example.org", null, "alice", "secret");
                AddLogin(form, "mail.example.org", "mail", "bob", "hunter2");
                Identity home = form.idmanagement.GetIDByName("Home");
                Assert.Equal(2, home.GetLoginDataCount());
                Assert.Equal(2, Load(home.IdentityPath, "pw1").GetLoginDataCount());

                // Selecting the mail node lists only the service whose type was set to mail.
                Select(form, "Home", "mail");
                Assert.Equal(new[] { "mail.example.org" }, LoginList(form).Items.Cast<ListViewItem>().Select(i => i.Text));

                // Selecting the node with the localized login data title lists every service again
                // before the edit.
                Select(form, "Home", PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_LoginData"));
                SelectRow(LoginList(form), "example.org");
                // Only the password is changed in the edit dialog; the saved file must then hold
                // the same service and login with the new password.
                Answer<AddNewLoginData>(d => { d.passwordtext.Text = "changed"; d.button1.PerformClick(); });
                Click(form, "toolStripButton9");
                Assert.True(Load(home.IdentityPath, "pw1").CheckLoginDataExist("example.org", "alice", "changed"));

                SelectRow(LoginList(form), "example.org");
                Click(form, "toolStripButton10");
                Assert.Equal("alice", Clipboard.GetText());
                Click(form, "toolStripButton11");
                Assert.Equal("changed", Clipboard.GetText());
                // toolStripButton12 leaves the clipboard empty after the login and password were
                // copied to it.
                Click(form, "toolStripButton12");
                Assert.Equal("", Clipboard.GetText());

                ((CheckBox)Field(form, "logdatashowhidepasswords")).Checked = true;
                // With the check box set, column 3 shows a fixed run of seventeen asterisks, not
                // one per letter of the seven-letter password.
                Assert.Equal("*****************", LoginList(form).Items[0].SubItems[3].Text);

                SelectRow(LoginList(form), "example.org");
                AnswerMessage(DialogResult.OK);
                Click(form, "toolStripButton8");
                // After confirming, one login is left in the saved file, the mail entry.
                Assert.Equal(1, Load(home.IdentityPath, "pw1").GetLoginDataCount());
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void LoginDataFromXmlIsNotAddedTwice()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                // A single add command giving service name, service type, user name and password
                // as requested and returned fields.
                string xml = "<PelsaVoCommand><Command>add</Command><Attributes>"
                    + "<PelsaVoAttribute><RequestedField>servicename</RequestedField><ReturnField>example.org</ReturnField></PelsaVoAttribute>"
                    + "<PelsaVoAttribute><RequestedField>servicetype</RequestedField><ReturnField>www</ReturnField></PelsaVoAttribute>"
                    + "<PelsaVoAttribute><RequestedField>username</RequestedField><ReturnField>alice</ReturnField></PelsaVoAttribute>"
                    + "<PelsaVoAttribute><RequestedField>password</RequestedField><ReturnField>secret</ReturnField></PelsaVoAttribute>"
                    + "</Attributes></PelsaVoCommand>";
                // The same command is sent twice; the identity keeps one entry, so a login already
                // present is not added again.
                for (int i = 0; i < 2; i++)
                {
                    Select(form, "Home", null);
                    Answer<AddNewLoginDataFromXml>(d => { d.xmltext.Text = xml; d.button1.PerformClick(); });
                    Click(form, "toolStripButton7");
                }
                string shown = null;
                // XML that is not a command is refused with the localized OperationFailed message,
                // captured from the box that reports it.
                Answer<AddNewLoginDataFromXml>(d => { d.xmltext.Text = "<Other/>"; d.button1.PerformClick(); });
                AnswerMessage(DialogResult.OK, text => shown = text);
                Click(form, "toolStripButton7");
                Assert.Equal(PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OperationFailed"), shown);
                Identity home = form.idmanagement.GetIDByName("Home");
                Assert.Equal(1, home.GetLoginDataCount());
                // The servicetype field of the command ends up as the entry's ServiceType.
                Assert.Equal("www", home.GetLoginData(0).ServiceType);
            }
            finally
            {
                Stop(form);
            }
        }

        /// <summary>
        /// Edits personal information on the form and saves it under a new name, then checks the
        /// reloaded file and the backup flag.
        /// </summary>
        [Fact]
        public void PersonalInformationSavedRenamedAndBackupAllowed()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Select(form, "Home", PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_PersonalInfo"));
                ((TextBox)Field(form, "pifirstname")).Text = "Alice";
                Answer<AddPersonaData>(d => { d.enteredvalue.Text = "alice@example.org"; d.button1.PerformClick(); });
                Click(form, "button1");
                Answer<AddPersonaData>(d => { d.enteredvalue.Text = "old@example.org"; d.button1.PerformClick(); });
                Click(form, "button1");
                ((ComboBox)Field(form, "piemails")).SelectedItem = "old@example.org";
                AnswerMessage(DialogResult.OK);
                // button2 removes the selected old address after confirmation, leaving only the
                // first address in the saved list.
                Click(form, "button2");
                Answer<AddPersonaData>(d => { d.enteredvalue.Text = "+1 555 0100"; d.button1.PerformClick(); });
                Click(form, "button6");
                ((TextBox)Field(form, "piidentityname")).Text = "Private";
                AnswerMessage(DialogResult.OK);
                // Saving with the new name writes Private.idt under Data/Private, where the rest
                // of the test reads it from.
                Click(form, "button7");

                Identity saved = Load(Base + "Data/Private/Private.idt", "pw1");
                Assert.Equal("Alice", saved.GetPersonalData().FirstName);
                Assert.Equal(new[] { "alice@example.org" }, saved.GetPersonalData().emails);
                Assert.Equal(new[] { "+1 555 0100" }, saved.GetPersonalData().Mobiles);
                Assert.Equal("Private", saved.IdentityName);

                CheckBox backup = (CheckBox)Field(form, "piallowbackingup");
                backup.Checked = true;
                // Setting Checked does not raise the Click event, so the click handler is invoked
                // by reflection after it.
                typeof(Form1).GetMethod("piallowbackingup_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { backup, EventArgs.Empty });
                Assert.True(Load(Base + "Data/Private/Private.idt", "pw1").AllowBackup);
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void OtherDataTextAndFilesUnderTenMegabytes()
        {
            string folder = TempFolder();
            string small = Path.Combine(folder, "notes.txt");
            File.WriteAllText(small, "keep this safe");
            string large = Path.Combine(folder, "large.bin");
            // A file of exactly 10,000,000 bytes, the size that must be refused.
            File.WriteAllBytes(large, new byte[10000000]);
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                Select(form, "Home", PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OtherData"));
                ComboBox kind = (ComboBox)Field(form, "otdatselectionbox");
                ListView list = (ListView)Field(form, "otdatlistview");
                Identity home = form.idmanagement.GetIDByName("Home");

                // A text entry is added with a name and body; the saved file then holds one such
                // string.
                Answer<AddOtherTextData>(d => { d.nametxt.Text = "Note"; d.richTextBox1.Text = "text kept"; d.button1.PerformClick(); });
                Click(form, "toolStripButton13");
                Assert.Single(Load(home.IdentityPath, "pw1").GetOtherDataStrings());
                list.Items[0].Selected = true;
                RichTextBox text = (RichTextBox)Field(form, "otdatrichtextbox");
                // The whole text is selected first because the copy button copies the selection,
                // which is checked as RTF on the clipboard.
                text.Select(0, text.TextLength);
                Click(form, "toolStripButton17");
                Assert.Contains("text kept", Clipboard.GetText(TextDataFormat.Rtf));

                // Index 1 of the kind box switches the list and add button to stored files.
                kind.SelectedIndex = 1;
                Answer<AddOtherFileData>(d => { d.filebox.Text = small; d.textBox1.Text = "Notes"; d.button1.PerformClick(); });
                Click(form, "toolStripButton14");
                Answer<AddOtherFileData>(d => { d.filebox.Text = large; d.textBox1.Text = "Large"; d.button1.PerformClick(); });
                AnswerMessage(DialogResult.OK);
                // The large file is refused after a message box, so only notes.txt is stored.
                Click(form, "toolStripButton14");
                Assert.Single(Load(home.IdentityPath, "pw1").GetOtherDataFiles());
                // The stored copy notes.txt.dat must not contain the plain text, so the file is
                // not kept readable in the data folder.
                Assert.False(File.ReadAllText(Base + "Data/Home/notes.txt.dat").Contains("keep this safe"));

                string target = TempFolder();
                list.Items[0].Selected = true;
                ((FolderBrowserDialog)Field(form, "folderBrowserDialog1")).SelectedPath = target;
                AnswerCommonDialog();
                Click(form, "toolStripButton16");
                // Exporting to the chosen folder writes the original text back under the original
                // name.
                Assert.Equal("keep this safe", File.ReadAllText(Path.Combine(target, "notes.txt")));

                list.Items[0].Selected = true;
                AnswerMessage(DialogResult.OK);
                Click(form, "toolStripButton15");
                Assert.Empty(Load(home.IdentityPath, "pw1").GetOtherDataFiles());
                // Deleting the file entry also removes its .dat copy from the identity's folder.
                Assert.False(File.Exists(Base + "Data/Home/notes.txt.dat"));
            }
            finally
            {
                Stop(form);
            }
        }

        [Fact]
        public void AboutHelpHideShowCloseAndExit()
        {
            Form1 form = StartWithUser("Home", "pw1");
            try
            {
                // Set inside the answer, so it is true only if the About box actually opened.
                bool about = false;
                Answer<AboutPelsaVoBox>(d => { about = true; d.button1.PerformClick(); });
                Click(form, "aboutToolStripMenuItem");
                Assert.True(about);

                Click(form, "toolStripButton5");
                // The help viewer is a separate process; it is awaited, then every instance is
                // killed so none outlives the test.
                Pump(() => Processes("Help.exe").Length > 0);
                int[] help = Processes("Help.exe");
                Assert.NotEmpty(help);
                foreach (int pid in help) System.Diagnostics.Process.GetProcessById(pid).Kill();

                Click(form, "hideMainWindowToolStripMenuItem");
                Assert.False(form.Visible);
                Click(form, "showMainMenuToolStripMenuItem");
                Assert.True(form.Visible);
                // Closing the form only hides it; it is neither visible nor disposed, and only
                // Exit stops the listener.
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);

                Click(form, "exitToolStripMenuItem");
                Assert.False(Listening());
            }
            finally
            {
                Stop(form);
            }
        }
    }
}
