/*
 * Handles the main window's identity, login, sharing and background-timer events. Most handlers
 * first check `idmanagement.CheckVirtualID()` and act only when it returns false. Identities are
 * loaded only after `EnterPassword` has set `idmanagement.password`, so several handlers open the
 * `Password` dialog first when no password is held. The tree view's selected node carries the
 * current `Identity` in its `Tag`, and each login-data list item carries its `PelsaVoLoginData` in
 * its `Tag`. The sharing actions, `CopyLoginDataToOtherUser` and `MakePermisionPointer`, read both
 * tags and a comma-separated list of numbers. Background timers keep the loaded identities in step
 * with the folders in `_configuration`, offer server updates and received data, check expirations
 * and ping. The source and server timers disable themselves while they work, so a dialog opened
 * inside a tick cannot start another tick of the same timer.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using PelsaVo.Globalization;
using PelsaVo.Configuration;
using PelsaVo.identity;

namespace PelsaVo

{
    /// <summary>
    /// Main window form of Brivinia application
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// user wants to delete current personal information
        /// </summary>
		private void button5_Click(object sender, EventArgs e)
        {
            // Nothing is deleted unless the user confirms with OK; Cancel or closing the box
            // leaves the combo box untouched.
            if (MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_AreYouSure"), 
                    PelsaVoResourceManager.GetString("_Caption_DeletingLoginData"), MessageBoxButtons.OKCancel,
                                                    MessageBoxIcon.Question) == DialogResult.OK)
            {
                // The entry removed is the one whose value matches the text currently shown in
                // `pimobiles`, not necessarily the selected index.
                DeleteValueFromPersonalDataComboBox(pimobiles, pimobiles.Text);
                // Selecting index 0 replaces the deleted text with the first remaining entry. With
                // no entries left, the text is cleared so the deleted value no longer shows.
                if (pimobiles.Items.Count > 0)
                {
                    pimobiles.SelectedIndex = 0;
                }
                else
                    pimobiles.Text = null;
            }
        }

        /// <summary>
        /// timer tick: stops the timer, checks version and PelsaVo validation expiration date
        /// </summary>
		private void timer1_Tick(object sender, EventArgs e)
        {
            // The whole check sits in an empty catch, so a failing update or expiration check
            // never shows an error to the user.
            try
            {
                // Turning the timer off first makes this a single run: the update and expiration
                // checks happen once per enable, not on every interval.
                timer1.Enabled = false;


                CheckForUpdate();

                // `Days` is the count returned for the validation expiration. Any value below 10,
                // including zero or a negative number, triggers the balloon. For example, `Days` =
                // 3 shows the expiration text followed by "Days left 3" for 2000 ms.
                int Days = idmanagement.CheckExpirationDate();

                if (Days < 10)
                {
                    notifyIcon1.ShowBalloonTip(2000, PelsaVoResourceManager.GetString("_Text_NetIValidation"), 
                        PelsaVoResourceManager.GetString("_Text_ValidationDateExpire") + "\r\n" + 
                        PelsaVoResourceManager.GetString("_Text_DaysLeft") + " " + Days.ToString(), ToolTipIcon.Info);
                }
            }
            catch { }
        }
		

		
		
        /// <summary>
        /// quits the application
        /// </summary>
		private void quittimer_Tick(object sender, EventArgs e)
		{
            // Closing goes through `MyClose` rather than `Close`, so the form's own shutdown path
            // runs when the quit timer fires.
            this.MyClose();
		}
		
        /// <summary>
        /// user wants to show Notification window
        /// </summary>
		private void showNotifyWindowToolStripMenuItem_Click(object sender, EventArgs e)
		{
            // The tray menu and `toolStripButton3` both route to `MyShowNotifyWindow`.
            this.MyShowNotifyWindow();
		}

        /// <summary>
        /// user wants to Add new identity
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            // When `CheckVirtualID` returns true the click does nothing at all.
            if (idmanagement.CheckVirtualID() == false)
            {
                // A non-null password means a user is already logged in, so the new identity is
                // added directly and the tree is rebuilt to show it.
                if (idmanagement.password != null)
                {
                    AddNewIdentity();
                    FillOutTreeView();
                }
                else
                {
                    // With no password held, a new user is created first. Only if that succeeds
                    // are the tutorials shown modally and then the login prompt opened, which
                    // loads the identities.
                    if (CreateNewUser() == true)
                    {
                        firstruntutorials frt = new firstruntutorials();
                        frt.ShowDialog(this);
                        LogIn();
                    }
                }
            }
        }
        
        /// <summary>
        /// user wants to Delete current identity
        /// </summary>
        private void toolStripButton2_Click(object sender, EventArgs e)
        {
            DeleteIdentity();
        }

        /// <summary>
        /// user wants to Hide to tray
        /// </summary>
        private void toolStripButton3_Click(object sender, EventArgs e)
        {
            this.MyShowNotifyWindow();
        }

        /// <summary>
        /// user wants to Change user
        /// </summary>
        private void toolStripButton4_Click(object sender, EventArgs e)
        {
            ChangeUser();
        }

        /// <summary>
        /// user wants the help application to run 
        /// </summary>
        private void toolStripButton5_Click(object sender, EventArgs e)
        {
            RunHelp();
        }

        /// <summary>
        /// user  wants to change login password
        /// </summary>
		private void changePasswordToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Changing the password is refused silently under the same virtual-ID condition as the
			// other identity actions.
			if(idmanagement.CheckVirtualID()==false)
			{
			    ChangePassword();
			}
		}
		
        /// <summary>
        /// user wants the help
        /// </summary>
		private void button9_Click(object sender, EventArgs e)
        {
            RunHelp();
        }
		
        /// <summary>
        /// About window
        /// </summary>
		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutPelsaVoBox box = new AboutPelsaVoBox();
            box.ShowDialog(this);
        }

        /// <summary>
        /// user wants to edit personal login data
        /// </summary>
		private void logdatadatalistview_ItemActivate(object sender, EventArgs e)
        {
            // Editing requires at least one identity node in the tree. An empty tree ignores the
            // activation.
            if (idview.Nodes.Count > 0)
            {
                EditLoginData();
            }
        }
        /// <summary>
        /// Opens an identity from a file chosen by the user. A password is obtained if needed, the
        /// identity's folder is loaded, and the folder is added to the configured start locations.
        /// Any exception in the chain is reported with a generic failure message.
        /// </summary>
        private void openIdentityToolStripMenuItem_Click(object sender, EventArgs e)
        {
       
            try
            {
                if (idmanagement.CheckVirtualID() == false)
                {
                    if (openFileDialog1.ShowDialog(this) == DialogResult.OK)
                    {
                        // The password prompt lists every configured location plus the folder of
                        // the chosen file, so that folder can be picked as `BriviniaPath`.
                        // Cancelling leaves `password` null.
                        if (idmanagement.password == null)
                        {
                            Password pw = new Password();
                            pw.button2.Text = PelsaVoResourceManager.GetString("_Text_Cancel");
                            List<string> paths = new List<string>();
                            foreach (string path in _configuration.confstructure.Locations)
                            {
                                paths.Add(path);
                            }

                            paths.Add(Path.GetDirectoryName(openFileDialog1.FileName));
                            pw.LoadBriviniaList(paths);

                            if (pw.ShowDialog(this) == DialogResult.OK)
                            {
                                idmanagement.BriviniaPath = pw.BriviniaPath;
                                idmanagement.EnterPassword(pw.password);
                            }
                        }
                        // This is checked again because the prompt above may have been cancelled.
                        // In that case nothing is loaded.
                        if (idmanagement.password != null)
                        {
                            // `LoadIdentity` receives the directory of the chosen file, not the
                            // file path itself.
                            if (idmanagement.LoadIdentity(idmanagement.password,
                                    Path.GetDirectoryName(openFileDialog1.FileName)) == true)
                            {
                                // The just-loaded identity is taken to be the last entry of
                                // `_IdentityList`; its path decides which folder is remembered.
                                Identity ondisk = (Identity)idmanagement._IdentityList[idmanagement._IdentityList.Count - 1];
                                // The folder is the path up to the last backslash. For example,
                                // `C:\Ids\Work\Work.idt` gives `C:\Ids\Work`. A path without a
                                // backslash skips the start-list update, but the tree is still
                                // refreshed.
                                int ppos = ondisk.IdentityPath.LastIndexOf("\\");
                                if (ppos > -1)
                                {
                                    _configuration.AddLocation(ondisk.IdentityPath.Substring(0, ppos));
                                    _configuration.SaveConf();
                                    statuslabel.Text = PelsaVoResourceManager.GetString("_Text_Identity_Added_To_Starting_List");
                                }
                                this.FillOutTreeView();
                                // After the tree is rebuilt the selection box is reset to its
                                // first entry.
                                otdatselectionbox.SelectedIndex = 0;
                            }
                        }
                        // The validation check runs whenever the file dialog was confirmed, even
                        // if the password prompt was cancelled or loading failed.
                        this.CheckPelsaVoValidation();
                    }
                }
            }
            catch
            {
                // Any exception above, from the dialogs, `LoadIdentity` or saving the
                // configuration, ends here with a generic error box.
                MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_OperationFailed"), PelsaVoResourceManager.GetString("_Caption_Error"));
            }
        }
        /// <summary>
        /// Adds the selected identity's folder to the start locations and saves the configuration
        /// immediately.
        /// </summary>
        private void addIdentityToToolStripMenuItem_Click(object sender, EventArgs e)
        {

            if (idmanagement.CheckVirtualID() == false)
            {
                if (idview.Nodes.Count > 0)
                {
                    // Only a root node (level 0) holds an `Identity` in its `Tag`. Selecting a
                    // child node makes the command do nothing.
                    if (idview.SelectedNode.Level == 0)
                    {
                        Identity identity = (Identity)idview.SelectedNode.Tag;
                        // Same folder derivation as when opening a file: everything before the
                        // last backslash of `IdentityPath`.
                        int ppos = identity.IdentityPath.LastIndexOf("\\");
                        if (ppos > -1)
                        {
                            _configuration.AddLocation(identity.IdentityPath.Substring(0, ppos));
                            _configuration.SaveConf();
                            statuslabel.Text = PelsaVoResourceManager.GetString("_Text_Identity_Added_To_Starting_List");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the add command: the selected root identity's folder is removed from the start
        /// locations and the configuration is saved.
        /// </summary>
        private void removeIdentityFromStartingListToolStripMenuItem_Click(object sender, EventArgs e)
        {

            if (idmanagement.CheckVirtualID() == false)
            {
                if (idview.Nodes.Count > 0)
                {
                    if (idview.SelectedNode.Level == 0)
                    {
                        Identity identity = (Identity)idview.SelectedNode.Tag;
                        int ppos = identity.IdentityPath.LastIndexOf("\\");
                        if (ppos > -1)
                        {
                            // The identity stays loaded. Only the remembered location changes, so
                            // it is not reloaded by the source timer on a later session.
                            this._configuration.RemoveLocation(identity.IdentityPath.Substring(0, ppos));
                            this._configuration.SaveConf();
                            statuslabel.Text = PelsaVoResourceManager.GetString("_Text_Identity_Removed_From_Starting_List");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the loaded identities in step with the disk and the start list. Identities whose
        /// folder has vanished are dropped, and identities in configured folders that are not yet
        /// loaded are loaded.
        /// </summary>
        private void sourcetimer_Tick(object sender, EventArgs e)
        {
            // The timer is off while the tick works, including while a password dialog is open. It
            // is switched back on at the end even after an exception, because the empty catch
            // falls through to the re-enable.
            sourcetimer.Enabled = false;
            try
            {
               // Nothing is synchronised unless a user is logged in and the session is not remote.
               if (this.LoggedIn == true && this.remoteaccess == false)
                {
                    bool remove = false;
                    // The loop walks backwards so that `RemoveAt(i)` only shifts entries already
                    // visited. With 3 identities, removing index 2 and then index 1 still visits
                    // index 0.
                    for (int i = idmanagement._IdentityList.Count - 1; i > -1; i--)
                    {
                        Identity identity = (Identity)idmanagement._IdentityList[i];
                        int ppos = identity.IdentityPath.LastIndexOf("\\");
                        if (ppos > -1)
                        {
                            string ondisk = identity.IdentityPath.Substring(0, ppos);
                            if (Directory.Exists(ondisk) == false)
                            {
                                // `IDFinalize` runs before the entry leaves the list, so the
                                // identity can release what it holds while it is still reachable.
                                identity.IDFinalize();
                                idmanagement._IdentityList.RemoveAt(i);
                                remove = true;
                            }
                        }
                    }
                    bool change=false;
                    // Each configured location counts as found when some non-virtual loaded
                    // identity's folder equals it. The comparison is exact string equality, so
                    // case or a trailing backslash makes a difference.
                    for (int i = 0; i < _configuration.confstructure.Locations.Count; i++)
                    {
                        bool found=false;
                        foreach (Identity identity in idmanagement._IdentityList)
                        {
                            if (identity.isvirtual == false)
                            {
                                int ppos = identity.IdentityPath.LastIndexOf("\\");
                                if (ppos > -1)
                                {
                                    if (_configuration.confstructure.Locations[i] ==
                                                        identity.IdentityPath.Substring(0, ppos))
                                    {
                                        found = true;
                                    }
                                }
                            }
                        }

                        if (found == false)
                        {
                            // Locations that do not exist on disk are skipped and stay in the
                            // configuration.
                            if (Directory.Exists(_configuration.confstructure.Locations[i]))
                            {
                                // If no password is held yet, the user is prompted. Confirming
                                // also marks the session as logged in; cancelling leaves this
                                // location unloaded for this tick.
                                if (idmanagement.password == null)
                                {
                                    this.sourcetimer.Enabled = false;
                                    Password pw = new Password();
                                    pw.button2.Text = PelsaVoResourceManager.GetString("_Text_Cancel");
                                    pw.LoadBriviniaList(_configuration.confstructure.Locations);
                                    if (pw.ShowDialog(this) == DialogResult.OK)
                                    {
                                        idmanagement.BriviniaPath = pw.BriviniaPath;
                                        idmanagement.EnterPassword(pw.password);
                                        this.LoggedIn = true;
                                    }
                                }

                                if (idmanagement.password != null)
                                {
                                    // A successful load refreshes the tree and marks `change`.
                                    // Later locations in the same tick reuse the password already
                                    // entered.
                                    if (idmanagement.LoadIdentity(idmanagement.password,
                                                            _configuration.confstructure.Locations[i]) == true)
                                    {
                                        this.FillOutTreeView();
                                        otdatselectionbox.SelectedIndex = 0;
                                        change = true;
                                    }
                                }
                            }
                        }
                    }

                    // Validation is rechecked only when something new was loaded and at least one
                    // identity exists.
                    if (idmanagement._IdentityList.Count > 0)
                    {
                        if (change == true)
                        {
                            this.CheckPelsaVoValidation();
                        }
                    }

                    // After a removal, the login list and panel may show data of an identity that
                    // is gone. They are cleared and the general info panel is shown before the
                    // tree is rebuilt.
                    if(remove==true)
                    {
                        this.logdatadatalistview.Items.Clear();
                        this.ShowPanel(this.panelGeneralInfo);
                        this.FillOutTreeView();
                    }
                }
            }
            catch
            {
            }
            sourcetimer.Enabled = true;
        }

        /// <summary>
        /// Moves the selected identity's folder to `&lt;chosen folder&gt;\&lt;IdentityName&gt;` and
        /// updates both the configured location and `IdentityPath`. For example,
        /// `C:\A\Work\Work.idt` moved to `D:\B` becomes `D:\B\Work\Work.idt`; the file name is
        /// rebuilt from `IdentityName`.
        /// </summary>
        private void moveIdentityToolStripMenuItem_Click(object sender, EventArgs e)
        {

            if (idmanagement.CheckVirtualID() == false)
            {
                if (idview.Nodes.Count > 0)
                {
                    if (idview.SelectedNode.Level == 0)
                    {
                        if (this.folderBrowserDialog3.ShowDialog(this) == DialogResult.OK)
                        {
                            Identity identity = (Identity)idview.SelectedNode.Tag;
                            if (identity != null)
                            {
                                int ppos = identity.IdentityPath.LastIndexOf("\\");
                                if (ppos > -1)
                                {
                                    // `MoveDirectory` runs first. If it throws, the configuration
                                    // and `IdentityPath` are left unchanged because the following
                                    // lines never run.
                                    Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(identity.IdentityPath.Substring(0, ppos), 
                                        this.folderBrowserDialog3.SelectedPath + "\\" + identity.IdentityName);
                                    _configuration.ChangeLocation(identity.IdentityPath.Substring(0, ppos),
                                        this.folderBrowserDialog3.SelectedPath + "\\" + identity.IdentityName);
                                    identity.IdentityPath = 
                                                this.folderBrowserDialog3.SelectedPath + "\\" + identity.IdentityName 
                                                        + "\\" + identity.IdentityName + ".idt";
                                    // The configuration is saved only after the in-memory path has
                                    // been updated, so the saved location matches the new folder.
                                    _configuration.SaveConf();
                                    statuslabel.Text = PelsaVoResourceManager.GetString("_Text_Identity_Success_Moved");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tray menu commands for showing and hiding the window go through the form's own
        /// `MyShowWindow` and `MyHideWindow`.
        /// </summary>
        private void showMainMenuToolStripMenuItem_Click(object sender, EventArgs e)
        {

            this.MyShowWindow();

        }

        private void hideMainWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.MyHideWindow();

        }

        private void goToThePageToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.idview.Nodes.Count > 0)
            {
                if (this.logdatadatalistview.SelectedItems.Count > 0)
                {
                    Identity id = (Identity)idview.SelectedNode.Tag;
                    PelsaVoStructures.PelsaVoLoginData ldata = 
                        (PelsaVoStructures.PelsaVoLoginData)this.logdatadatalistview.SelectedItems[0].Tag;

                    // Only the first URL is opened, and only when it contains neither "[" nor "]" and
                    // is a web address, so that no program or file named in the data is started.
                    Uri address;
                    // `Uri.TryCreate` with `UriKind.Absolute` rejects relative text. Together with
                    // the scheme test, only `http` and `https` addresses reach `Process.Start`.
                    if (ldata.LoginUrls != null && ldata.LoginUrls[0].URL.IndexOf("[") == -1 && ldata.LoginUrls[0].URL.IndexOf("]") == -1
                        && Uri.TryCreate(ldata.LoginUrls[0].URL, UriKind.Absolute, out address) && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps))
                    {
                        try
                        {
                            // Any failure to launch the default handler for the address is ignored
                            // without a message.
                            System.Diagnostics.Process.Start(ldata.LoginUrls[0].URL);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.MyClose();
        }

        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        /// <summary>
        /// Shows the login prompt. On OK, identities from any earlier session are deleted before
        /// the new path and password are set, so the two users' identities never mix.
        /// `BriviniaPath` is assigned before `EnterPassword`, and `EnterPassword` comes before
        /// `LoadIdentities`.
        /// </summary>
        private void LogIn()
        {
            Password form = new Password();
            form.LoadBriviniaList(_configuration.confstructure.Locations);
            // `_host` gives the password form a reference back to this window.
            form._host= this;
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                idmanagement.DeleteAllIdentities();
                idmanagement.BriviniaPath = form.BriviniaPath;
                idmanagement.EnterPassword(form.password);
                otdatselectionbox.SelectedIndex = 0;
                idmanagement.LoadIdentities(form.password);
                FillOutTreeView();
                this.CheckPelsaVoValidation();
                this.LoggedIn = true;
                // The tray icon is loaded from `App.ico` in the application's base directory to
                // show the logged-in state. A missing file throws here.
                this.notifyIcon1.Icon = new Icon(AppDomain.CurrentDomain.BaseDirectory + "App.ico");
            }
            else
            {
                // Cancelling marks the session as logged out and shows the disabled icon.
                // Identities and the password from an earlier session are not cleared by this
                // branch.
                this.LoggedIn = false;
                this.notifyIcon1.Icon = new Icon(AppDomain.CurrentDomain.BaseDirectory + "Appdisabled.ico");
            }

            // Both outcomes end any remote-access state, so the source timer can resume
            // synchronising after a successful login.
            this.remoteaccess = false;
        }
        private void LogOut()
        {
            // Identities are deleted and the password is cleared. The source timer then stops
            // loading, and the next open or add action asks for a password again.
            idmanagement.DeleteAllIdentities();
            idmanagement.password = null;
            this.logdatadatalistview.Items.Clear();
            // The login list is emptied and the general panel shown, so no data of the logged-out
            // user stays visible.
            this.ShowPanel(this.panelGeneralInfo);
            this.FillOutTreeView();
            this.LoggedIn = false;
            this.remoteaccess = false;
            this.notifyIcon1.Icon = new Icon(AppDomain.CurrentDomain.BaseDirectory + "Appdisabled.ico");

        }
        /// <summary>
        /// Both login menu items and both logout menu items share the same `LogIn` and `LogOut`
        /// paths.
        /// </summary>
        private void logInToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            LogIn();

        }

        private void logInToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LogIn();
        }

        private void logOutToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            LogOut();
        }

        private void logOutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LogOut();
        }

        private void button14_Click(object sender, EventArgs e)
        {

            // A null result from `GetIDNames` means no identity exists, so the user is warned to
            // create one instead of activating.
            if (this.idmanagement.GetIDNames() != null)
            {
                // Identity data and validation are refreshed only when `ActivateProgram` reports
                // success.
                if (this.ActivateProgram() == true)
                {
                    this.FillOutIdData();
                    this.CheckPelsaVoValidation();
                }
            }
            else
            {
                MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_YouMustCreateIdentity"),
                        PelsaVoResourceManager.GetString("_Caption_Identity"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void button10_Click(object sender, EventArgs e)
        {
            // The extension dialog opens only if at least one identity has a non-empty
            // _PelsaVoNumber; otherwise the click does nothing.
            bool found = false;
            string[] ids = this.idmanagement.GetIDNames();
            if (ids != null)
            {
                if (ids.Length > 0)
                {
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // An identity that is missing or has a null or empty number is skipped,
                        // and the search stops at the first identity with a number.
                        Identity id = this.idmanagement.GetIDByName(ids[i]);
                        if (id != null)
                        {
                            if (id._PelsaVoNumber != null)
                            {
                                if (id._PelsaVoNumber != "")
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (found == true)
            {
                ExtendRegistration form = new ExtendRegistration();
                // The dialog works directly on `idmanagement`. Identity data is refreshed after it
                // closes, whatever the dialog result.
                form._IdManagement=this.idmanagement;
                form.ShowDialog();
                this.FillOutIdData();
            }
        }

        /// <summary>
        /// Saves the selected identity with `SaveIdentity(true)`, but only when its `AllowBackup`
        /// flag is set. The displayed data is refreshed afterwards. Any exception, including one
        /// from a missing selected node, is swallowed.
        /// </summary>
        private void button11_Click(object sender, EventArgs e)
        {
            try
            {
                Identity id = (Identity)idview.SelectedNode.Tag;
                if (id != null)
                {
                    if (id.AllowBackup == true)
                    {
                        id.SaveIdentity(true);
                        this.FillOutIdData();
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Copies the selected login entries to the identity numbers the user types. The selected
        /// identity must have a number; otherwise, or on any exception in that check, the click
        /// ends silently.
        /// </summary>
        private void toolStripButton23_Click(object sender, EventArgs e)
        {
            if (this.logdatadatalistview.SelectedItems.Count > 0)
            {
                try
                {
                    Identity id = (Identity)idview.SelectedNode.Tag;
                    if (id == null || id.PelsaVoNumber.Length<1 || id.PelsaVoNumber=="" || id.PelsaVoNumber==null)
                    {
                        return;
                    }
                }
                catch
                {
                    return;
                }

                EnterPelsaVoNumber form = new EnterPelsaVoNumber();
                if (form.ShowDialog(this) == DialogResult.OK)
                {

                    this.Cursor = Cursors.WaitCursor;
                    Identity id = (Identity)idview.SelectedNode.Tag;

                    // The typed text is split by `ParseNumbers`. For example, "12, 34,56" gives
                    // "12", "34" and "56". An empty list skips sending, and the cursor is reset at
                    // the end.
                    List<string> numbers = this.ParseNumbers(form.textBox1.Text);
                    if (numbers.Count > 0)
                    {

                        // Every selected row's tagged login data is collected, so several entries
                        // go to all given numbers in one call.
                        List<PelsaVoStructures.PelsaVoLoginData> selectedLoginDatas = new List<PelsaVoStructures.PelsaVoLoginData>();
                        for (int i = 0; i < logdatadatalistview.SelectedItems.Count; i++)
                        {
                            PelsaVoStructures.PelsaVoLoginData ldata =
                                        (PelsaVoStructures.PelsaVoLoginData)logdatadatalistview.SelectedItems[i].Tag;
                            selectedLoginDatas.Add(ldata);
                        }

                        this.Cursor = Cursors.WaitCursor;
                        // `CopyLoginDataToOtherUser` reports a single success flag for the whole
                        // batch. The cursor is restored before either message box appears.
                        if (id.CopyLoginDataToOtherUser(selectedLoginDatas, numbers) == false)
                        {
                            this.Cursor = Cursors.Arrow;
                            MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_SendDataFailed"),
                                PelsaVoResourceManager.GetString("_Caption_SendingData"),
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            this.Cursor = Cursors.Arrow;
                            MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_SendDataOk"),
                                PelsaVoResourceManager.GetString("_Caption_SendingData"),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    this.Cursor = Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Splits `text` at every comma and trims only spaces, not tabs or other whitespace, from
        /// each piece. Empty input gives an empty list; null input throws on `Length`. Pieces
        /// between adjacent commas are kept as empty strings, so "1,,2" gives "1", "" and "2".
        /// </summary>
        private List<string> ParseNumbers(string text)
        {
            List<string> numbers = new List<string>();
            if (text.Length > 0)
            {
                string trimchars = " ";
                char[] trimc = trimchars.ToCharArray();
                string txt = text;

                int pos = txt.IndexOf(",");
                while (pos > -1)
                {
                    string number = txt.Substring(0, pos);
                    number = number.Trim(trimc);
                    txt = txt.Substring(pos + 1);
                    numbers.Add(number);

                    pos = txt.IndexOf(",");
                }

                // The tail is added when it is non-empty before trimming. "12" gives one number
                // with no comma at all. "12, " gives "12" and then an empty string, because " " is
                // trimmed only after the length test.
                if (txt.Length > 0)
                {
                    txt = txt.Trim(trimc);
                    numbers.Add(txt);
                }
            }
            return numbers;
        }

        /// <summary>
        /// Runs in two phases. The first offers server updates per identity and notes whether any
        /// identity received copied data or permission pointers. The second shows all received
        /// items in one `ServerData` dialog, applies the user's choices, processes rejections and
        /// clears the received lists.
        /// </summary>
        private void servertimer_Tick(object sender, EventArgs e)
        {
            try {
                // The timer stays off for the whole tick, across the modal dialogs, and is
                // re-enabled after the catch even when an exception ends the work early.
                servertimer.Enabled = false;
                string[] ids = idmanagement.GetIDNames();
                bool updateconfirmations = false;
                if (ids != null && ids.Length > 0)
                {
                    //check for confirmation data on each of the identity
                    for (int i = 0; i < ids.Length; i++)
                    {
                        Identity id = this.idmanagement.GetIDByName(ids[i]);
                        if (id.receivedcopieddata != null && id.receivedcopieddata.Count > 0)
                        {
                            updateconfirmations = true;
                        }
                        if (id.receivedpermisionpointers != null && id.receivedpermisionpointers.Count > 0)
                        {
                            updateconfirmations = true;
                        }

                        //check for server updates
                        if (id.updateid == true)
                        {
                            UpdateIdOnServer update = new UpdateIdOnServer();
                            update.idname.Text = PelsaVoResourceManager.GetString("_Caption_Identity") + " : " +
                                id.IdentityName;
                            if (update.ShowDialog(this) == DialogResult.OK)
                            {
                                this.Cursor = Cursors.WaitCursor;

                                // The dialog's `action` string chooses the direction. "fromserver"
                                // pulls the identity from the server. "onserver" saves it with
                                // `SaveIdentity(true)` when backups are allowed, and otherwise
                                // only stamps `LastBackupDate` with the current time.
                                if (update.action == "fromserver")
                                {
                                    id.UpdateIdentityFromServer();
                                    id.updateid = false;
                                }
                                else if (update.action == "onserver")
                                {
                                    if (id.AllowBackup == true)
                                    {
                                        id.SaveIdentity(true);
                                    }
                                    else
                                        id.LastBackupDate = DateTime.Now.ToString();
                                    id.updateid = false;
                                }

                                this.Cursor = Cursors.Arrow;
                            }
                            // `updateid` is cleared even when the dialog is cancelled, so each
                            // update request is offered only once.
                            id.updateid = false;
                        }
                    }

                    if (updateconfirmations == true)
                    {
                        // All received items of every identity go into one list. Each item is
                        // checked by default, so confirming without changes accepts everything.
                        ServerData form = new ServerData();
                        for (int i = 0; i < ids.Length; i++)
                        {
                            Identity id = this.idmanagement.GetIDByName(ids[i]);
                            if (id.receivedcopieddata != null && id.receivedcopieddata.Count > 0)
                            {
                                for (int r = 0; r < id.receivedcopieddata.Count; r++)
                                {
                                    PelsaVoStructures.PelsaVoLoginData ldata =
                                        (PelsaVoStructures.PelsaVoLoginData)id.receivedcopieddata[r];


                                    // The item columns are: service name, sender, a localised type
                                    // label, and the owning identity's name. The handling below
                                    // reads the type from column 2 and the identity from column 3.
                                    System.Windows.Forms.ListViewItem item = new ListViewItem();
                                    item.Text = ldata.ServiceName;
                                    item.SubItems.Add(ldata.Sender);
                                    item.SubItems.Add(PelsaVoResourceManager.GetString("_Text_CopyDataType"));
                                    item.SubItems.Add(ids[i]);
                                    item.Tag = ldata;
                                    item.Checked = true;
                                    form.cdata.Items.Add(item);


                                }
                            }
                            if (id.receivedpermisionpointers != null && id.receivedpermisionpointers.Count > 0)
                            {
                                for (int r = 0; r < id.receivedpermisionpointers.Count; r++)
                                {
                                    PelsaVoStructures.PelsaVoLoginData ldata =
                                        (PelsaVoStructures.PelsaVoLoginData)id.receivedpermisionpointers[r];


                                    System.Windows.Forms.ListViewItem item = new ListViewItem();
                                    item.Text = ldata.ServiceName;
                                    item.SubItems.Add(ldata.Sender);
                                    item.SubItems.Add(PelsaVoResourceManager.GetString("_Text_PermisionDataType"));
                                    item.SubItems.Add(ids[i]);
                                    item.Tag = ldata;
                                    item.Checked = true;
                                    form.cdata.Items.Add(item);


                                }


                            }
                        }
                        if (form.ShowDialog() == DialogResult.OK)
                        {
                            foreach (ListViewItem item in form.cdata.Items)
                            {
                                // The identity is found by the name stored in column 3, so an item
                                // is applied to the identity that received it.
                                Identity id = idmanagement.GetIDByName(item.SubItems[3].Text);
                                if (item.Checked == true)
                                {
                                    // The item type is recognised by comparing its label with the
                                    // localised strings, so the copy and permission labels must
                                    // differ. Checked copies become login data and checked
                                    // permissions become permission pointers.
                                    if (item.SubItems[2].Text==PelsaVoResourceManager.GetString("_Text_CopyDataType"))
                                        id.AddLoginData((PelsaVoStructures.PelsaVoLoginData)item.Tag);
                                    else if(item.SubItems[2].Text==PelsaVoResourceManager.GetString("_Text_PermisionDataType"))
                                        id.AddPermisionPointer((PelsaVoStructures.PelsaVoLoginData)item.Tag);
                                }
                                else
                                {
                                    // Unchecked permission pointers are recorded in
                                    // `rejectedlist`. Unchecked copied data is simply dropped.
                                    if (item.SubItems[2].Text == PelsaVoResourceManager.GetString("_Text_PermisionDataType")) 
                                        id.rejectedlist.Add((PelsaVoStructures.PelsaVoLoginData)item.Tag);
                                }
                            }
                            this.FillOutIdData();
                            // The identities are saved only when the dialog is confirmed; changes
                            // made by the accepted items are lost from disk otherwise.
                            this.idmanagement.SaveAllIdentities();
                        }

                        // `RejectPointers` runs on every current identity whether or not the
                        // dialog was confirmed. An identity is saved only when that call reports
                        // true.
                        string[] idlist = this.idmanagement.GetIDNames();
                        if (idlist != null && idlist.Length > 0)
                        {
                            for (int c = 0; c < idlist.Length; c++)
                            {
                                Identity id = this.idmanagement.GetIDByName(idlist[c]);
                                if (id.RejectPointers() == true)
                                    id.SaveIdentity();
                            }
                        }

                        // The received lists are cleared for the identities from the start of the
                        // tick, even after Cancel, so the same items are not offered again in
                        // memory.
                        for (int c = 0; c < ids.Length; c++)
                        {
                            Identity id = this.idmanagement.GetIDByName(ids[c]);
                            id.receivedcopieddata.Clear();
                            id.receivedpermisionpointers.Clear();
                        }
                    }
                }
            }
            catch { }

            servertimer.Enabled = true;
        }

        private void MakePermissionPointers()
        {
            if (this.logdatadatalistview.SelectedItems.Count > 0)
            {
                try
                {
                    Identity ido = (Identity)idview.SelectedNode.Tag;
                    // A missing selected node or a null PelsaVoNumber throws here, and the catch
                    // turns that into a silent return. Sharing needs an identity that has a
                    // number.
                    if (ido == null || ido.PelsaVoNumber.Length<1 || ido.PelsaVoNumber=="" || ido.PelsaVoNumber==null)
                    {
                        return;
                    }
                }
                catch
                {
                    return;
                }
                // The dialog supplies both the receiver numbers and the expiration date used for
                // every new permission entry.
                MakePermisionPointer form = new MakePermisionPointer();
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    Identity id = (Identity)idview.SelectedNode.Tag;

                    List<string> numbers = this.ParseNumbers(form.netidnumbers.Text);
                    if (numbers != null && numbers.Count > 0)
                    {
                        List<PelsaVoStructures.PelsaVoLoginData> selectedLoginDatas = new List<PelsaVoStructures.PelsaVoLoginData>();
                        for (int i = 0; i < logdatadatalistview.SelectedItems.Count; i++)
                        {
                            PelsaVoStructures.PelsaVoLoginData ldata =
                                        (PelsaVoStructures.PelsaVoLoginData)logdatadatalistview.SelectedItems[i].Tag;
                            selectedLoginDatas.Add(ldata);
                        }

                        this.Cursor = Cursors.WaitCursor;
                        // `MakePermisionPointer` returns the numbers that actually received a
                        // pointer. Only these get permission entries below.
                        List<string> reciverids = 
                                        id.MakePermisionPointer(selectedLoginDatas, numbers, form.expirationdate.Value);
                        this.Cursor = Cursors.Arrow;

                        if (reciverids.Count > 0)
                        {
                            // For each selected entry, the existing permission entries are kept
                            // and one new entry per receiver is added with the chosen expiration
                            // date.
                            for (int i = 0; i < this.logdatadatalistview.SelectedItems.Count; i++)
                            {
                                PelsaVoStructures.PelsaVoLoginData ldata =
                                    (PelsaVoStructures.PelsaVoLoginData)logdatadatalistview.SelectedItems[i].Tag;
                                List<PelsaVoStructures.PelsaVoPermisionEntry> entries=
                                                                        new List<PelsaVoStructures.PelsaVoPermisionEntry>();
                                if (ldata.PermisionEntries != null && ldata.PermisionEntries.Length > 0)
                                {
                                    for (int j = 0; j < ldata.PermisionEntries.Length; j++)
                                    {
                                        entries.Add(ldata.PermisionEntries[j]);
                                    }
                                }

                                for (int j = 0; j < reciverids.Count; j++)
                                {
                                    PelsaVoStructures.PelsaVoPermisionEntry entry = new PelsaVoStructures.PelsaVoPermisionEntry();
                                    entry.PelsaVoNumber = reciverids[j];
                                    entry.DateExpiration = form.expirationdate.Value;
                                    entries.Add(entry);
                                }



                                // The array is rebuilt at the new length. For example, 1 existing
                                // entry plus 2 receivers gives an array of 3.
                                ldata.PermisionEntries = null;
                                ldata.PermisionEntries = new PelsaVoStructures.PelsaVoPermisionEntry[entries.Count];
                                for (int j = 0; j < entries.Count; j++)
                                {
                                    ldata.PermisionEntries[j] = entries[j];
                                }
                            }

                            // Every row is recoloured: yellow for login data with at least one
                            // permission entry, transparent for the rest.
                            foreach (ListViewItem item in logdatadatalistview.Items)
                            {
                                if (((PelsaVoStructures.PelsaVoLoginData)item.Tag).PermisionEntries != null &&
                                    ((PelsaVoStructures.PelsaVoLoginData)item.Tag).PermisionEntries.Length > 0)
                                {
                                    item.BackColor = Color.Yellow;
                                }
                                else
                                    item.BackColor = Color.Transparent;
                            }
                            // The identity is saved only when at least one receiver succeeded.
                            id.SaveIdentity();
                        }

                        // Partial success counts as failure in the message. With 3 numbers and 2
                        // receivers, the entries for the 2 are still added and saved, but the
                        // failure box is shown.
                        if (reciverids.Count < numbers.Count)
                        {
                            MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_SendDataFailed"),
                            PelsaVoResourceManager.GetString("_Caption_SendingData"), 
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_SendDataOk"),
                                PelsaVoResourceManager.GetString("_Caption_SendingData"), 
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The toolbar button and both menu items share `MakePermissionPointers`.
        /// </summary>
        private void toolStripButton24_Click(object sender, EventArgs e)
        {

            this.MakePermissionPointers();


        }

        private void makePermisionPointerToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            this.MakePermissionPointers();
        }

        private void makePermisionPointerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.MakePermissionPointers();
        }

        /// <summary>
        /// Runs expiration checks on each identity's login data and then refreshes the displayed
        /// states. Unlike the source and server timers, this timer is not disabled during the tick.
        /// An exception stops the remaining identities for that tick.
        /// </summary>
        private void pointertimer_Tick(object sender, EventArgs e)
        {
            try
            {
                string[] ids = this.idmanagement.GetIDNames();
                if (ids != null && ids.Length > 0)
                {
                    for (int i = 0; i < ids.Length; i++)
                    {
                        Identity id = this.idmanagement.GetIDByName(ids[i]);
                        id.CheckLoginDataExpirationDates();
                    }
                    this.UpdateLoginDataStates();
                }
            }
            catch { }
        }

        private void button15_Click(object sender, EventArgs e)
        {
            // Attaches an identity number to the selected identity from an access file. An
            // identity that already has a number asks first, and Cancel keeps the existing number.
            Identity ido = (Identity)idview.SelectedNode.Tag;
            if (ido != null)
            {
                if (ido._PelsaVoNumber != null && ido._PelsaVoNumber != "")
                {
                    if (MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_IdentityAlreadyHasNumber"), 
                        PelsaVoResourceManager.GetString("_Caption_Identity"),
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                    {
                        return;
                    }
                }

                LoadAccessFile form = new LoadAccessFile();
                form.id = ido;
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    FileStream fs = null;
                    try
                    {
                        // The whole file is read into one byte array sized from the stream length
                        // and closed before `AttachAccessFile` is called.
                        fs = new FileStream(form.accessfile.Text, FileMode.Open, FileAccess.Read);
                        byte[] data = new byte[fs.Length];
                        fs.Read(data, 0, (int)fs.Length);
                        fs.Close();
                         

                        this.Cursor = Cursors.WaitCursor;
                        // The typed number and the file bytes are passed together. Success
                        // refreshes the general and personal info and returns, skipping the
                        // failure message below.
                        if (ido.AttachAccessFile(form.netidnumber.Text, data))
                        {
                            this.Cursor = Cursors.Arrow;
                            MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_LoadIdentityNumberSuccess"),  
                                PelsaVoResourceManager.GetString("_Caption_Identity"),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                            FillOutGeneralInfo(ido);
                            FillOutPersonalInfo(ido);
                            return; 
                        }

                        this.Cursor = Cursors.Arrow;
                    }
                    catch
                    {
                        // On an exception the stream is closed if it was opened. Control then
                        // falls through to the failure message.
                        if (fs != null)
                            fs.Close();
                    }

                    // A false result from `AttachAccessFile` and an exception both reach this
                    // failure message.
                    this.Cursor = Cursors.Arrow;
                    MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_LoadIdentityNumberFailed"),
                        PelsaVoResourceManager.GetString("_Caption_Identity"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Calls `Ping` on every loaded identity and then refreshes the login-data states. Like the
        /// pointer timer, it runs without disabling itself, and an exception skips the rest of the
        /// tick.
        /// </summary>
        private void pingtimer_Tick(object sender, EventArgs e)
        {
            try
            {

                string[] ids = idmanagement.GetIDNames();
                if (ids != null && ids.Length > 0)
                {
                    for (int i = 0; i < ids.Length; i++)
                    {
                        Identity id = idmanagement.GetIDByName(ids[i]);
                        id.Ping();
                    }
                    this.UpdateLoginDataStates();
                }
            }
            catch { }
        }
    }
}
