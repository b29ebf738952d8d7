/*
 * Handles the form's tool, plug-in and identity menu commands, the tray balloon, a remote login
 * flow and the installation of browser plug-ins. LoginRemote does most of the work. It takes a
 * number containing '#' and looks up a server from the part after the '#'. It connects, fetches a
 * key and two images, and asks for a password. With the reply, it either swaps the local
 * identities for a virtual one or writes two files to a folder the user picks. Every other outcome
 * reaches one shared failure message at its end. The handlers share notifyiconstate, idmanagement
 * and remoteaccess with the rest of the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelsaVo.Globalization;
using System.Runtime.CompilerServices;


using System.IO;

namespace PelsaVo
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		private void toolStripButton25_Click(object sender, System.EventArgs e)
		{
			// A new MsnSaveData is created on each click, so no saver state carries over between
			// saves.
			PelsaVo.messenger.MsnSaveData mcd = new PelsaVo.messenger.MsnSaveData();
			mcd.SaveMessengerData();
		}

	

		private void notifyIcon1_BalloonTipClosed(object sender, System.EventArgs e)
		{
			// The click handler acts only while the state is "trial", so resetting it here stops a
			// later balloon click from opening the registration dialog.
			notifyiconstate = "none";
		}

		private void helpToolStripMenuItem1_Click(object sender, System.EventArgs e) {
			this.RunHelp();

		}

		private void button16_Click(object sender, System.EventArgs e)
		{
			// With no node selected the identity is null and nothing happens; the cast assumes
			// each node's Tag holds an Identity, and any other Tag type throws
			// InvalidCastException.
			PelsaVo.identity.Identity i_selected = this.idview.SelectedNode!=null ? (PelsaVo.identity.Identity)this.idview.SelectedNode.Tag : null;
			if(i_selected!=null) {
				i_selected.ConnectToServer();
			}
		}

		private void notifyIcon1_BalloonTipClicked(object sender, System.EventArgs e)
		{
			if(this.notifyiconstate=="trial") {
				// Registration needs at least one identity, shown by GetIDNames returning
				// non-null; otherwise the user is told to create one first.
				if(this.idmanagement.GetIDNames()!=null) { 
					RegisterPelsavoNumber rnn = new RegisterPelsavoNumber();
					rnn._IdManagement = this.idmanagement;
					if(rnn.ShowDialog(this)==DialogResult.OK) {
						// After a successful registration the identity data is reloaded before
						// validation runs again, so validation checks the updated data.
						this.FillOutIdData();
						this.CheckPelsaVoValidation();
					} 
				} else {
					MessageBox.Show(this,   PelsaVoResourceManager.GetString("_Text_YouMustCreateIdentity"),   PelsaVoResourceManager.GetString("_Caption_Identity"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
				}
			}
		}

		private void showExternalPluginsListToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			Connectors con = new Connectors();
			con.ShowDialog(this);
		}

		private void conntimer_Tick(object sender, System.EventArgs e)
		{
			// The timer turns itself off on its first tick, so it fires once each time it is
			// enabled.
			this.conntimer.Enabled = false;

		}

	

		/// <summary>
		/// Returns everything after the first '#': "user#domain" gives "domain", while "user#" or
		/// text with no '#' gives "".
		/// </summary>
		private string GetDomainFromPelsaVoNumber(string number) {
			if(number.IndexOf("#")>-1) {
				return number.Substring(number.IndexOf("#")+1);
			}
			return "";
		}

		/// <summary>
		/// store is false from the remote login menu, which replaces the local identities, and true
		/// from the get-identity menu, which saves files. Cancelling the first dialog does not
		/// return early: it also ends at the failure message below.
		/// </summary>
		private void LoginRemote(bool store) {
			RemoteAccessNumberEntry remp = new RemoteAccessNumberEntry();
			try {
				if(remp.ShowDialog(this)==DialogResult.OK) {					
					this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
					if(remp.netidnumber.Text!="" && remp.netidnumber.Text.IndexOf("#")>-1) {
					
						string domain = this.GetDomainFromPelsaVoNumber(remp.netidnumber.Text);
						if(domain!="") {
							string serveraddress = "";
							PelsaVo.netidwebupdater1.PelsaVoUpdater updater = null;
							// The updater is disposed on both success and exception; after an
							// exception serveraddress stays "", which leads to the failure
							// message.
							try {
								updater = new PelsaVo.netidwebupdater1.PelsaVoUpdater();							
								serveraddress = updater.GetServerByDomain(domain);
								updater.Dispose();										
								updater = null;
							} catch {
								if(updater!=null) {
									updater.Dispose();										
								}
							}
							if(serveraddress!="") {
								PelsaVo.server.ServerOperation so = new PelsaVo.server.ServerOperation();
								// The looked-up address is passed as both arguments to
								// ConnectToServer.
								if(so.ConnectToServer(serveraddress,serveraddress)) {
									//get key
									if(so.GetPublicKey()) {
										// The reply is read by index: element 0 goes to
										// briviniaDisplay1's preview and element 1 to pictureBox2,
										// so the server must send at least two attributes. Fewer
										// raises an exception that lands in the outer catch and is
										// reported as a failure.
										PelsaVoStructures.PelsaVoServerAttribute[] rv = so.RemoteAccessLoginBegin(remp.netidnumber.Text);
										if(rv!=null) {
										
											RemoteAccessPassword rap = new RemoteAccessPassword();
											// A null image field leaves that control without an
											// image instead of failing.
											if(rv[0].ReturnField!=null) {
												MemoryStream mt1 = new MemoryStream(rv[0].ReturnField);											
												rap.briviniaDisplay1.Preview = Image.FromStream(mt1);
											}
											if(rv[1].ReturnField!=null) {
												MemoryStream mt2 = new MemoryStream(rv[1].ReturnField);	
												rap.pictureBox2.Image = Image.FromStream(mt2);
											}
											// The arrow cursor is restored before the modal
											// password dialog so that the user is not left with a
											// wait cursor while typing.
											this.Cursor = System.Windows.Forms.Cursors.Arrow;								
											if(rap.ShowDialog(this)==DialogResult.OK) {
												notifyIcon1.ShowBalloonTip(2000,PelsaVoResourceManager.GetString("_Text_Logining"),PelsaVoResourceManager.GetString("_Text_LoginingWait"),ToolTipIcon.Info);
												this.Cursor = System.Windows.Forms.Cursors.WaitCursor;											
												// The password, its type, the number, the
												// registration code and the store flag all go in one
												// call; a null result falls through to disconnect
												// and failure.
												PelsaVoStructures.PelsaVoServerAttribute[] result_data = so.RemoteAccessLogin(rap.password,rap.passtype,remp.netidnumber.Text,rap.regcode.Text,store);

												if(result_data!=null) {
													notifyIcon1.ShowBalloonTip(2000,PelsaVoResourceManager.GetString("_Text_Logining"),PelsaVoResourceManager.GetString("_Text_LoginingOK"),ToolTipIcon.Info);
													// Without store, the session works only with the
													// downloaded data: all local identities are dropped
													// and BriviniaPath is cleared before the virtual
													// identity is loaded. Element 0 serves both as the
													// password input and as the first argument to
													// LoadVirtualIdentity.
													if(!store) {
														so.Disconect();
														this.idmanagement.DeleteAllIdentities();
														this.idmanagement.BriviniaPath = "";
														this.idmanagement.EnterPassword(result_data[0].ReturnField);
														this.otdatselectionbox.SelectedIndex = 0;
														this.idmanagement.LoadVirtualIdentity(result_data[0].ReturnField,result_data[1].ReturnField);
														this.FillOutTreeView();
														this.CheckPelsaVoValidation();															
														this.Cursor = System.Windows.Forms.Cursors.Arrow;
														// remoteaccess marks the form as running on a
														// downloaded identity, and the tray icon is reloaded
														// from App.ico in the application folder.
														this.remoteaccess = true;													
														notifyIcon1.Icon = new System.Drawing.Icon(AppDomain.CurrentDomain.BaseDirectory+@"App.ico");														
														return;
													} else {
														
														
														this.Cursor = System.Windows.Forms.Cursors.Arrow;
														so.Disconect();
													//save in to mtk files
														if(this.folderBrowserDialog1.ShowDialog(this)==DialogResult.OK) {
															this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
															// The file names come from the last folder name: for
															// "C:\Data\Work", dir is "Work" and the files become
															// "C:\Data\Work\Work.mtk" and
															// "C:\Data\Work\Work.idt".
															string dir = this.folderBrowserDialog1.SelectedPath.Substring(this.folderBrowserDialog1.SelectedPath.LastIndexOf(@"\")+1);
														
															this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
															FileStream fout1 = null;
															// A failed write closes its file and goes on to the
															// failure message at the end.
															try {
																// FileMode.Create overwrites an existing file of the
																// same name; element 0 goes to the .mtk file and
																// element 1 to the .idt file.
																fout1 = new FileStream(this.folderBrowserDialog1.SelectedPath+@"\"+dir+ ".mtk", FileMode.Create, FileAccess.ReadWrite);
																fout1.Write(result_data[0].ReturnField, 0, result_data[0].ReturnField.Length);
																fout1.Close();
															} catch {
																if(fout1!=null) {
																	fout1.Close();
																}
																throw;
															}
															FileStream fout2 = null;
															try {
																fout2 = new FileStream(this.folderBrowserDialog1.SelectedPath+@"\"+dir+ ".idt", FileMode.Create, FileAccess.ReadWrite);
																fout2.Write(result_data[1].ReturnField, 0, result_data[1].ReturnField.Length);
																fout2.Close();
															} catch {
																if(fout2!=null) {
																	fout2.Close();
																}
																throw;
															}

															this.Cursor = System.Windows.Forms.Cursors.Arrow;

															// Reached when both files were written. If the folder
															// dialog is cancelled, control instead falls through
															// to the failure message.
															return;
														}
													}	
												}
											}									
										}
									}			
									// Runs when the key fetch fails, the first reply is null, the
									// password dialog is cancelled or the login result is null. It
									// also runs when the folder dialog is cancelled in the
									// download branch, after the earlier Disconect there.
									so.Disconect();

								}
							}
						}
					}
				}
			} catch {}
			// This shared failure path is reached by every route above that does not return,
			// including exceptions swallowed by the catch.
			this.Cursor = System.Windows.Forms.Cursors.Arrow;
			notifyIcon1.ShowBalloonTip(2000,PelsaVoResourceManager.GetString("_Text_Logining"),PelsaVoResourceManager.GetString("_Text_OperationFailed"),ToolTipIcon.Info);
			MessageBox.Show(this,   PelsaVoResourceManager.GetString("_Text_RemoteAccesFailed"),  PelsaVoResourceManager.GetString("_Caption_Identity"),MessageBoxButtons.OK);
		}

		private void loginToRemoteIdentityToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.LoginRemote(false);
		}

		private void getIdentityFromServerToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.LoginRemote(true);
		}

		private void button12_Click(object sender, System.EventArgs e)
		{
			try {
				// With no node selected, SelectedNode is null and the cast throws; the empty catch
				// then makes the click do nothing.
				PelsaVo.identity.Identity i_selected = (PelsaVo.identity.Identity)this.idview.SelectedNode.Tag;
				if(i_selected!=null) {
					// Virtual identities, loaded by a remote login, are never updated from the
					// server; only local ones are offered the update.
					if(!i_selected.isvirtual) {
						if(MessageBox.Show(this,   PelsaVoResourceManager.GetString("_Text_DoYouWantToUpdateIdentity"),   PelsaVoResourceManager.GetString("_Caption_Identity"),MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK) { 
							i_selected.UpdateIdentityFromServer();
						}
					}
				}
				i_selected = null;
			} catch {}
		}

		private void logInToMSNMessengerToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			// The manager is created on first use and reused on later clicks.
			if(this.mngr==null) {
				this.mngr = new PelsaVo.messenger.MessengerManager();
			}
			this.mngr.LogInToMessenger();
		}

		private void piallowbackingup_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}
		private void piallowbackingup_Click(object sender, System.EventArgs e)
		{
			try {
				// The checkbox state is copied into the identity's AllowBackup flag and the
				// identity is saved. Any exception, including one from having no node selected,
				// shows the failure message.
				PelsaVo.identity.Identity i_selected = (PelsaVo.identity.Identity)this.idview.SelectedNode.Tag;
				if(i_selected!=null) {					
					PelsaVoStructures.PelsaVoPersonalData rdt = i_selected.GetPersonalData();			
					if(rdt!=null) {						
						rdt.AllowBackup = this.piallowbackingup.Checked;
						i_selected.SaveIdentity();
					}
				}

			} catch {
				MessageBox.Show(this,   PelsaVoResourceManager.GetString("_Text_OperationFailed"),   PelsaVoResourceManager.GetString("_Caption_Error"));
			}
		}

		private void tryLoginAgainToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.idmanagement.SendCommandLoginAgain();
		}

		private void addDomainToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.idmanagement.SendCommandAddDomain();
		}

		/// <summary>
		/// Offers installation only once: it asks only while the plug-in folder is absent. Any
		/// registry or file error is ignored silently, unlike the menu command, which reports
		/// failures.
		/// </summary>
		private void TryInstallMaxthonPlugin() {
			try {
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Maxthon");
				if(key!=null) {
					string dir = (string)key.GetValue("Folder");						
					// Offers the plugin only when the Maxthon folder exists and the brivinia
					// plugin folder does not yet exist.
					if(dir!=null && dir!="" && Directory.Exists(dir) && !Directory.Exists(dir+@"\Plugin\brivinia")) {
						if(MessageBox.Show(this,   PelsaVoResourceManager.GetString("_Text_QuestionInstallMaxthonPlugin"),   "Brivinia",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK) {
							this.InstallMaxthonPlugin();
						}
					}
				}			
			} catch {

			}
		}

		/// <summary>
		/// Reads the browser folder from the current user's registry, creates the plug-in folder,
		/// copies three files from the maxthonplugin folder next to the executable and registers
		/// the DLL silently with regsvr32.
		/// </summary>
		private void InstallMaxthonPlugin() {
			try {
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Maxthon");
				if(key!=null) {
					string dir = (string)key.GetValue("Folder");						
					if(dir!=null && dir!="" && Directory.Exists(dir)) {
						if(!Directory.Exists(dir+@"\Plugin\brivinia")) {
							Directory.CreateDirectory(dir+@"\Plugin\brivinia");
						}
						// Checked again after creation so that the copies only run when the folder
						// really exists.
						if(Directory.Exists(dir+@"\Plugin\brivinia")) {
							// File.Copy without the overwrite flag throws if a file is already
							// there, so a second install ends in the catch and shows the failure
							// message.
							File.Copy(AppDomain.CurrentDomain.BaseDirectory+"maxthonplugin\\plugin.ini",dir+@"\Plugin\brivinia\plugin.ini");
							File.Copy(AppDomain.CurrentDomain.BaseDirectory+"maxthonplugin\\netidtoolbandmaxthon.dll",dir+@"\Plugin\brivinia\netidtoolbandmaxthon.dll");
							File.Copy(AppDomain.CurrentDomain.BaseDirectory+"maxthonplugin\\icon1.ico",dir+@"\Plugin\brivinia\icon1.ico");
							System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
							info.Arguments = "/s netidtoolbandmaxthon.dll";
							info.FileName = "regsvr32.exe";
							info.WorkingDirectory = (dir+@"\Plugin\brivinia\").Replace('\\', Path.DirectorySeparatorChar);
							info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
							System.Diagnostics.Process p = System.Diagnostics.Process.Start(info);
							// Waits for regsvr32 to exit before reporting success, so the message
							// appears only after registration has run.
							p.WaitForExit();
							MessageBox.Show(this,   PelsaVoResourceManager.GetString("_Text_MaxthonPLuginInstalled"),   "Brivinia",MessageBoxButtons.OK,MessageBoxIcon.Information);						
							return;
						}
					}
				}			
				// Reached when the registry key, its Folder value or the folder itself is missing.
				MessageBox.Show(this,   PelsaVoResourceManager.GetString("_Text_MaxthonPluginFailed"),   "Brivinia",MessageBoxButtons.OK,MessageBoxIcon.Error);						
			} catch {							
				MessageBox.Show(this,   PelsaVoResourceManager.GetString("_Text_MaxthonPluginFailed"),   "Brivinia",MessageBoxButtons.OK,MessageBoxIcon.Error);						
			}
		}

		private void installPluginForMaxthonToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.InstallMaxthonPlugin();
		}

		private void installPluginForMozillaFirefoxToolStripMenuItem_Click(object sender, System.EventArgs e)
		{

			try {
				// The browser's executable is found in two steps: CurrentVersion names a subkey,
				// and that subkey's Main\PathToExe holds the path. The executable is then started
				// with the install package address as its argument.
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Mozilla\\Mozilla Firefox");
				if(key!=null) {
					string curver = (string)key.GetValue("CurrentVersion");						
					if(curver!=null && curver!="") {
						Microsoft.Win32.RegistryKey key1 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Mozilla\\Mozilla Firefox\\"+curver+"\\Main");
						if(key1!=null) {
							string firexe =(string)key1.GetValue("PathToExe");
							if(firexe!=null && firexe!="") {
								System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
								info.Arguments = "https://www.brivinia.example/files/install_netidtoolbar.xpi";
								info.FileName = firexe;
								info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
								// The browser is started without waiting for it, so success here
								// only means the process started.
								System.Diagnostics.Process.Start( info);
								return;
							}
						}
					}
				}			
				MessageBox.Show(this,  PelsaVoResourceManager.GetString("_Text_FirefoxPluginFailed"),   "Brivinia",MessageBoxButtons.OK,MessageBoxIcon.Error);						
			} catch {							
				MessageBox.Show(this,   PelsaVoResourceManager.GetString("_Text_FirefoxPluginFailed"),   "Brivinia",MessageBoxButtons.OK,MessageBoxIcon.Error);						
			}
		}

		private void checkForUpdatesToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			CheckForUpdates cu = new CheckForUpdates();
			// Gives the update dialog a reference to this form before it is shown.
			cu.host = this;
			cu.ShowDialog(this);
		}

		private void loginInToConsoleApplicationToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.wnddispform.LogInToConsoleLogin();
		}

		private void logInToConsoleApplicationpasswordToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			this.wnddispform.LogInToConsolePassword();
		}

		private void webSiteAndOnlineHelpToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			try {
				System.Diagnostics.Process.Start("http://www.brivinia.example");
			} catch {}
		}


		#region Global API
		/// <summary>
		/// Returns 0 when the user confirms with the checkbox ticked, 1 when the user confirms
		/// without it, and -1 for any other dialog result. TopMost keeps the request above other
		/// windows.
		/// </summary>
		public int ShowSavingDataRequest(string domain) {
			SavingDataRequest sdr = new SavingDataRequest();
			sdr.BringToFront();
			sdr.TopLevel = true;
			sdr.TopMost = true;			
			sdr.servicename.Text = domain;
			
			if(sdr.ShowDialog(this)==DialogResult.OK) {
				if(sdr.checkBox1.Checked) {
					return 0;
				}
				return 1;
			}
			return -1;
		}

		#endregion

		private void reportBrokenSiteToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			ReportBrokenSite rep = new ReportBrokenSite();
			rep.ShowDialog(this);
		}

		protected override void Dispose(bool disposing)
		{
		}
	}
}
