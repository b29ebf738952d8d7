/*
 * Handles the user actions on the main form for whichever identity is selected in the tree:
 * editing login entries, copying credentials to the clipboard, adding and removing other text and
 * file data, showing, hiding and closing the window, changing the password or user, routing tree
 * selections to panels, and saving personal details. The selected tree node's Tag holds the
 * Identity, and each list item's Tag holds the structure it shows, so handlers read and change
 * those objects directly. Each change is then saved with id.SaveIdentity() and the matching
 * FillOut method is called to rebuild the view. Toolbar handlers do nothing when the tree has no
 * nodes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Management;
using System.Xml.Serialization;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net.Configuration;
using PelsaVo.identity;
using PelsaVo.Configuration;
using PelsaVo.Globalization;
using PelsaVo.messenger;

namespace PelsaVo
{
	public partial class Form1:Form
	{
		/// <summary>
		/// Loads the selected login entry into an AddNewLoginData dialog. On OK it writes the
		/// edited values back onto that same entry object, but only if the service name, login and
		/// password are all non-empty and a service type is either picked or typed. Permission
		/// pointers are updated from the entry's permission list in every branch, and the identity
		/// is saved after any OK, even when the fields were not written back.
		/// </summary>
		private void EditLoginData()
		{
			try
			{
				ListView.SelectedIndexCollection selected=logdatadatalistview.SelectedIndices;
				if(selected.Count>0)
				{
					// The cast expects the selected tree node's Tag to be an Identity; if it is
					// not, or nothing is selected, the exception is caught by the catch at the end
					// of the method and a generic failure message is shown.
					PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
					PelsaVoStructures.PelsaVoLoginData h=(PelsaVoStructures.PelsaVoLoginData)logdatadatalistview.Items[selected[0]].Tag;
					AddNewLoginData fm=new AddNewLoginData();
					fm.hostid=h;
					fm.identity=id;
					// Builds the service type choices with the localized main category first,
					// unless the identity's list already contains it. For example, ["Mail","Bank"]
					// gives [Main, Mail, Bank], while [Main, Mail] stays [Main, Mail]. A null list
					// gives only the main category.
					string[] servicetypelist=id.GetServiceTypeList();
					if(servicetypelist!=null)
					{
						bool maincategoryfound=false;
						for(int co=0;co<servicetypelist.Length;co++)
						{
							if(servicetypelist[co]==PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_MainCategory"))
							{
								maincategoryfound=true;
							}
						}
						if(!maincategoryfound)
						{
							fm.servicetypebox.Items.Add(PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_MainCategory"));
						}
						fm.servicetypebox.Items.AddRange(servicetypelist);
					}
					else
					{
						fm.servicetypebox.Items.Add(PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_MainCategory"));
					}
					fm.Text=PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_EditLoginData");
					fm.header.Visible=false;
					fm.servicename.Text=h.ServiceName;
					fm.servicedescription.Text=h.ServiceDescription;
					// Login and password are stored as UTF-8 bytes, so they are decoded here for
					// display and encoded again when the dialog is accepted.
					fm.logintext.Text=UnicodeEncoding.UTF8.GetString(h.Login);
					fm.passwordtext.Text=UnicodeEncoding.UTF8.GetString(h.Password);
					// Preselects the combo entry that equals the entry's current service type; if
					// none matches, fm.selectedindex keeps the dialog's own default.
					for(int co=0;co<fm.servicetypebox.Items.Count;co++)
					{
						if((string)fm.servicetypebox.Items[co]==h.ServiceType)
						{
							fm.selectedindex=co;
							break;
						}
					}
					fm.urllist.Items.Clear();
					if(h.LoginUrls!=null)
					{
						for(int co=0;co<h.LoginUrls.Length;co++)
						{
							ListViewItem tviH=new ListViewItem();
							tviH.Text=h.LoginUrls[co].URL;
							// The Tag keeps the URL entry object, so the dialog works with the
							// stored objects and not just their text.
							tviH.Tag=h.LoginUrls[co];
							fm.urllist.Items.Add(tviH);
						}
					}
					fm.domainslist.Items.Clear();
					if(((h.Domains!=null))&&(h.Domains.Length>0))
					{
						for(int co=0;co<h.Domains.Length;co++)
						{
							ListViewItem tviH=new ListViewItem();
							tviH.Text=h.Domains[co];
							tviH.Tag=h.Domains[co];
							fm.domainslist.Items.Add(tviH);
						}
					}
					fm.permisionslist.Items.Clear();
					if(((h.PermisionEntries!=null))&&(h.PermisionEntries.Length>0))
					{
						for(int co=0;co<h.PermisionEntries.Length;co++)
						{
							ListViewItem tviH=new ListViewItem();
							// Each permission row shows the PelsaVoNumber in the first column and
							// the expiration date as text in the second.
							tviH.Text=h.PermisionEntries[co].PelsaVoNumber;
							tviH.SubItems.Add(h.PermisionEntries[co].DateExpiration.ToString());
							tviH.Tag=h.PermisionEntries[co];
							fm.permisionslist.Items.Add(tviH);
						}
					}
					if(fm.ShowDialog(this)==DialogResult.OK)
					{
						// If any of the three required fields is empty, the entry's fields are
						// left as they were; only permission changes can still be applied, through
						// the else branch.
						if(((fm.servicename.Text!="")&&(fm.logintext.Text!=""))&&(fm.passwordtext.Text!=""))
						{
							if(((fm.servicetypebox.Text!="")||(fm.servicetypename.Text!="")))
							{
								h.ServiceName=fm.servicename.Text;
								// A newly typed service type name takes precedence over the combo
								// box selection.
								if(fm.servicetypename.Text!="")
								{
									h.ServiceType=fm.servicetypename.Text;
								}
								else
								{
									h.ServiceType=fm.servicetypebox.Text;
								}
								h.Login=UnicodeEncoding.UTF8.GetBytes(fm.logintext.Text);
								h.Password=UnicodeEncoding.UTF8.GetBytes(fm.passwordtext.Text);
								h.ServiceDescription=fm.servicedescription.Text;
								// Both views are rebuilt after the entry object has been changed
								// in place, so the new service name and service type appear in the
								// list and in the service type nodes of the tree.
								this.FillOutIdData();
								this.FillOutLoginDataTypesInTreeView();
								// Collects the PelsaVoNumber of each permission entry and passes
								// the list, together with the entry, to id.UpdatePermisionPointer.
								// An empty or null permission array skips the call.
								if(((h.PermisionEntries!=null))&&(h.PermisionEntries.Length>0))
								{
									System.Collections.Generic.List<string> netidnumbers=new System.Collections.Generic.List<string>();
									for(int co=0;co<h.PermisionEntries.Length;co++)
									{
										netidnumbers.Add(h.PermisionEntries[co].PelsaVoNumber);
									}
									if(netidnumbers.Count>0)
									{
										id.UpdatePermisionPointer(h,netidnumbers);
									}
								}
								fm=null;
								this.UpdateLoginDataStates();
							}
							else
							{
								// Runs when the service type is missing; permissions are still
								// applied when the dialog reports ismodified.
								if(fm.ismodified)
								{
									if(((h.PermisionEntries!=null))&&(h.PermisionEntries.Length>0))
									{
										System.Collections.Generic.List<string> netidnumbers=new System.Collections.Generic.List<string>();
										for(int co=0;co<h.PermisionEntries.Length;co++)
										{
											netidnumbers.Add(h.PermisionEntries[co].PelsaVoNumber);
										}
										if(netidnumbers.Count>0)
										{
											id.UpdatePermisionPointer(h,netidnumbers);
										}
									}
								}
							}
						}
						else
						{
							// Runs when a required text field is empty; again only permissions are
							// applied, and only when the dialog reports ismodified.
							if(fm.ismodified)
							{
								if(((h.PermisionEntries!=null))&&(h.PermisionEntries.Length>0))
								{
									System.Collections.Generic.List<string> netidnumbers=new System.Collections.Generic.List<string>();
									for(int co=0;co<h.PermisionEntries.Length;co++)
									{
										netidnumbers.Add(h.PermisionEntries[co].PelsaVoNumber);
									}
									if(netidnumbers.Count>0)
									{
										id.UpdatePermisionPointer(h,netidnumbers);
									}
								}
							}
						}
						// Saves after OK whichever branch ran above, including when no field was
						// changed.
						id.SaveIdentity();
					}
					// Runs after the dialog closes, on OK and on cancel alike, and pushes the
					// entry's permission numbers to the identity once more.
					if(((h.PermisionEntries!=null))&&(h.PermisionEntries.Length>0))
					{
						System.Collections.Generic.List<string> netidnumbers=new System.Collections.Generic.List<string>();
						for(int co=0;co<h.PermisionEntries.Length;co++)
						{
							netidnumbers.Add(h.PermisionEntries[co].PelsaVoNumber);
						}
						if(netidnumbers.Count>0)
						{
							id.UpdatePermisionPointer(h,netidnumbers);
						}
					}
				}
				else
				{
					MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_YouMustSelectItem"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_NoItemSelected"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
				}
			}
			catch
			{
				// Any exception anywhere in the edit flow ends up here and shows only a generic
				// failure message.
				MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OperationFailed"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_Error"));
			}
		}
		/// <summary>
		/// Copies the selected entry's login (islogin true) or password (islogin false) to the
		/// clipboard as text decoded from UTF-8. With no selection nothing happens; failures show
		/// the generic error message.
		/// </summary>
		private void CopyStringToClipboard(bool islogin)
		{
			try
			{
				ListView.SelectedIndexCollection selected=logdatadatalistview.SelectedIndices;
				if(selected.Count>0)
				{
					PelsaVoStructures.PelsaVoLoginData h=(PelsaVoStructures.PelsaVoLoginData)logdatadatalistview.Items[selected[0]].Tag;
					if(islogin)
					{
						Clipboard.SetDataObject(UnicodeEncoding.UTF8.GetString(h.Login));
					}
					else
					{
						Clipboard.SetDataObject(UnicodeEncoding.UTF8.GetString(h.Password));
					}
				}
			}
			catch
			{
				MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OperationFailed"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_Error"));
			}
		}
		private void ClearClipboard()
		{
			// Overwrites whatever is on the clipboard with an empty string.
			Clipboard.SetDataObject("");
		}
		private void DeleteValueFromPersonalDataComboBox(ComboBox container,string data)
		{
			// Walks the items backwards so that RemoveAt does not shift items that have not been
			// checked yet, and it removes every exact match. For example, [a,b,a] with data "a":
			// i=2 removes it → [a,b], i=1 keeps b, i=0 removes → [b].
			for(int i=container.Items.Count-1;i>-1;i--)
			{
				if((string)container.Items[i]==data)
				{
					container.Items.RemoveAt(i);
				}
			}
		}
		/// <summary>
		/// Adds a file chosen in the AddOtherFileData dialog to the selected identity's other data,
		/// along with its display name, description, size and creation date.
		/// </summary>
		private void AddOtherFileData()
		{
			AddOtherFileData fm=new AddOtherFileData();
			if(fm.ShowDialog(this)==DialogResult.OK)
			{
				PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
				PelsaVoStructures.PelsaVoOtherDataFileList n=new PelsaVoStructures.PelsaVoOtherDataFileList();
				n.Name=fm.textBox1.Text;
				n.Description=fm.textBox2.Text;
				FileInfo tfi=new FileInfo(fm.filename);
				// Size is counted in units of 1000 bytes and truncated by integer division. For
				// example, 9,999,999 bytes → 9999, which is accepted, while 10,000,000 bytes →
				// 10000, which is rejected by the check below.
				long filesize=tfi.Length/1000;
				if(filesize<10000)
				{
					n.Size=filesize.ToString();
					n.Date=tfi.CreationTime.ToString();
					// Only the bare file name is stored for display, but the full chosen path is
					// handed to AddOtherDataFile, so that call can read the file.
					n.FileName=tfi.Name;
					id.AddOtherDataFile(n,fm.filename);
					id.SaveIdentity();
					FillOutOtherDataList(id);
				}
				else
				{
					MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_FileMustBeSmallerThan10MB"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_FileTooLarge"));
				}
			}
		}
		/// <summary>
		/// Stores the dialog's rich text as RTF markup encoded in UTF-8, which
		/// otdatlistview_SelectedIndexChanged decodes back into the RTF box.
		/// </summary>
		private void AddOtherTextData()
		{
			AddOtherTextData fm=new AddOtherTextData();
			if(fm.ShowDialog(this)==DialogResult.OK)
			{
				PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
				PelsaVoStructures.PelsaVoOtherDataStrings n=new PelsaVoStructures.PelsaVoOtherDataStrings();
				n.Name=fm.nametxt.Text;
				n.data=UnicodeEncoding.UTF8.GetBytes(fm.richTextBox1.Rtf);
				id.AddOtherDataString(n);
				id.SaveIdentity();
				FillOutOtherDataList(id);
			}
		}
		private void RemoveOtherDataObject()
		{
			// Selector index 0 means text entries and 1 means files, the same meaning used by the
			// save, copy and list selection handlers; any other index does nothing.
			switch(otdatselectionbox.SelectedIndex)
			{
				case 0:
					RemoveOtherDataString();
					break;
				case 1:
					RemoveOtherDataFile();
					break;
			}
		}
		private void RemoveOtherDataString()
		{
			// Asks for confirmation; then it removes the selected entry, saves, and rebuilds the
			// list.
			if(MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_AreYouSure"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_DeletingData"),MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK)
			{
				try
				{
					ListView.SelectedIndexCollection selected=otdatlistview.SelectedIndices;
					if(selected.Count>0)
					{
						PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
						// The cast relies on the list currently showing text entries; if it holds
						// file entries, the cast throws and the generic error is shown.
						PelsaVoStructures.PelsaVoOtherDataStrings entry=(PelsaVoStructures.PelsaVoOtherDataStrings)otdatlistview.Items[selected[0]].Tag;
						id.RemoveOtherDataString(entry);
						id.SaveIdentity();
						FillOutOtherDataList(id);
					}
				}
				catch
				{
					MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OperationFailed"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_Error"));
				}
			}
		}
		private void RemoveOtherDataFile()
		{
			if(MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_AreYouSure"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_DeletingData"),MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK)
			{
				try
				{
					ListView.SelectedIndexCollection selected=otdatlistview.SelectedIndices;
					if(selected.Count>0)
					{
						PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
						// As with text removal, the cast expects the list to be in file mode; a
						// mismatch is caught and reported as a failure.
						PelsaVoStructures.PelsaVoOtherDataFileList entry=(PelsaVoStructures.PelsaVoOtherDataFileList)otdatlistview.Items[selected[0]].Tag;
						id.RemoveOtherDataFile(entry);
						id.SaveIdentity();
						FillOutOtherDataList(id);
					}
				}
				catch
				{
					MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OperationFailed"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_Error"));
				}
			}
		}
		/// <summary>
		/// Writes the selected stored file into a folder the user picks. This only works in file
		/// mode; in text mode the user is told to select a file instead.
		/// </summary>
		private void SaveOtherDataFileToDisc()
		{
			if(otdatselectionbox.SelectedIndex==1)
			{
				try
				{
					ListView.SelectedIndexCollection selected=otdatlistview.SelectedIndices;
					if(selected.Count>0)
					{
						PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
						PelsaVoStructures.PelsaVoOtherDataFileList entry=(PelsaVoStructures.PelsaVoOtherDataFileList)otdatlistview.Items[selected[0]].Tag;
						// Cancelling the folder dialog ends the operation without any message.
						if(folderBrowserDialog1.ShowDialog(this)==DialogResult.OK)
						{
							id.SaveFileToDisc(entry,folderBrowserDialog1.SelectedPath);
						}
					}
				}
				catch
				{
					MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OperationFailed"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_Error"));
				}
			}
			else
			{
				MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_YouMustSelectaFile"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_NoFileSelected"));
			}
		}
		/// <summary>
		/// Copies the selection of the rich text box, which holds the text entry loaded when a list
		/// item was selected. Exceptions are ignored without any message.
		/// </summary>
		private void CopyOtherDataTextToClipboard()
		{
			if(otdatselectionbox.SelectedIndex==0)
			{
				try
				{
					ListView.SelectedIndexCollection selected=otdatlistview.SelectedIndices;
					if(selected.Count>0)
					{
						otdatrichtextbox.Copy();
					}
				}
				catch
				{
				}
			}
			else
			{
				MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_YouMustSelectText"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_NoTextSelected"));
			}
		}
		/// <summary>
		/// Restores taskbar presence, full opacity and normal state, then raises the window; this
		/// undoes MyHideWindow and is called from a double-click on the tray icon.
		/// </summary>
		private void MyShowWindow()
		{
			this.ShowInTaskbar=true;
			this.Opacity=1;
			this.Show();
			this.WindowState=FormWindowState.Normal;
			this.BringToFront();
		}
		private void MyHideWindow()
		{
			// Minimizing before hiding leaves the form only reachable through the tray icon.
			this.WindowState=FormWindowState.Minimized;
			this.Hide();
		}
		public void MyClose()
		{
			// Errors from MyDispose are swallowed so that Application.Exit is always reached.
			try
			{
				MyDispose(true);
			}
			catch
			{
			}
			Application.Exit();
		}
		/// <summary>
		/// Does the same as MyClose, then also ends this thread's message loop, waits on the
		/// current thread for 50 ms, and aborts the current thread.
		/// </summary>
		public void MyCloseForce()
		{
			try
			{
				MyDispose(true);
			}
			catch
			{
			}
			Application.Exit();
			Application.ExitThread();
			Thread.CurrentThread.Join(50);
			Thread.CurrentThread.Abort();
		}
		private void MyShowNotifyWindow()
		{
			idmanagement.ShowNotifyWindow();
		}
		private void ChangePassword()
		{
			// Only runs when at least one identity is loaded. The new password's SHA-512 hash
			// becomes every identity's PassHash.
			if(idmanagement.Count>0)
			{
				NewPassword nm=new NewPassword();
				nm.button2.Text=PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_Cancel");
				nm.button1.Text=PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OK");
				nm.LoadBriviniaList(_configuration.confstructure.Locations);
				if(nm.ShowDialog(this)==DialogResult.OK)
				{
					SHA512Managed hashfunc=new SHA512Managed();
					PelsaVoStructures.PelsaVoHashPassword temppass=new PelsaVoStructures.PelsaVoHashPassword();
					temppass.HashType=PelsaVoStructures.HashTypes.SHA512;
					temppass.Hash=hashfunc.ComputeHash(nm.Password);
					// When the dialog supplies a brivinia structure, it is written as a .mtk file
					// next to each identity, and BriviniaPath ends up pointing at the last
					// identity's file.
					if(nm.briviniapass!=null)
					{
						for(int co=0;co<idmanagement.Count;co++)
						{
							PelsaVo.identity.Identity id=idmanagement[co];
							if(id!=null)
							{
								nm.briviniapass.SaveStructure(Path.GetDirectoryName(id.IdentityPath)+"\\"+id.IdentityName+".mtk");
								idmanagement.BriviniaPath=Path.GetDirectoryName(id.IdentityPath)+"\\"+id.IdentityName+".mtk";
							}
						}
					}
					// The new password is entered before the identities are saved, so each
					// SaveIdentity call below runs after EnterPassword has been given it.
					idmanagement.EnterPassword(nm.Password);
					for(int co=0;co<idmanagement.Count;co++)
					{
						PelsaVo.identity.Identity id=idmanagement[co];
						if(id!=null)
						{
							id.PassHash=temppass;
							// Forces the brivinia data to be written again with the new password
							// hash.
							id.SaveBriviniaForce=true;
							id.SaveIdentity();
						}
					}
				}
			}
		}
		private void ChangeUser()
		{
			Password mt=new Password();
			mt.button2.Text=PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_Cancel");
			mt.LoadBriviniaList(_configuration.confstructure.Locations);
			if(mt.ShowDialog(this)==DialogResult.OK)
			{
				// Every loaded identity is dropped before the new user's password and brivinia
				// path are set and their identities are loaded.
				idmanagement.DeleteAllIdentities();
				idmanagement.BriviniaPath=mt.BriviniaPath;
				idmanagement.EnterPassword(mt.password);
				// Resetting the other data selector to text entries can raise
				// otdatselectionbox_SelectedIndexChanged; that handler swallows the failure if no
				// identity node is selected yet.
				otdatselectionbox.SelectedIndex=0;
				this.idmanagement.LoadIdentities(mt.password);
				this.FillOutTreeView();
				// Validation runs only after the new user's identities are loaded and the tree has
				// been rebuilt.
				CheckPelsaVoValidation();
			}
		}
		public void RunHelp()
		{
			// Starts Help.exe from the help folder under the application's base directory.
			Process.Start(AppDomain.CurrentDomain.BaseDirectory+"help\\Help.exe");
		}
		private void Form1_FormClosing(object sender,FormClosingEventArgs e)
		{
			// During a Windows shutdown the application really exits; otherwise the window is
			// hidden. Only a user close is cancelled, so other close reasons, such as
			// Application.Exit from MyClose, still go through.
			if((Environment.HasShutdownStarted))
			{
				MyClose();
			}
			else
			{
				MyHideWindow();
				if(e.CloseReason==CloseReason.UserClosing)
				{
					e.Cancel=true;
				}
			}
		}
		private void notifyIcon1_MouseDoubleClick(object sender,MouseEventArgs e)
		{
			MyShowWindow();
		}
		private void idview_AfterSelect(object sender,TreeViewEventArgs e)
		{
			// A node whose parent is its identity's login data node is a service type node, and
			// its text is used as the filter. The login data node itself shows "All". The other
			// known section nodes each open their own panel, and any other node opens the general
			// info panel. Matching uses the localized resource strings, so node texts must come
			// from the same resources.
			if(e.Node.Parent==this.GetNodeByName(PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_LoginData"),e.Node.Tag))
			{
				// Every node's Tag is taken to be the identity it belongs to; that is also what
				// GetNodeByName is given above.
				PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
				FillOutLoginData(id,e.Node.Text);
				ShowPanel(panelp);
			}
			else
			{
				if(e.Node.Text==PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_LoginData"))
				{
					PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
					FillOutLoginData(id,"All");
					ShowPanel(panelp);
					statuslabel.Text=PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_LoginData");
				}
				else
				{
					if(e.Node.Text==PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_PersonalInfo"))
					{
						ShowPanel(panelpi);
						FillOutIdData();
						statuslabel.Text=PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_PersonalInfo");
					}
					else
					{
						if(e.Node.Text==PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_PermisionPointers"))
						{
							ShowPanel(PermisionPointers);
							FillOutIdData();
							statuslabel.Text=PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_PermisionPointers");
						}
						else
						{
							if(e.Node.Text==PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_Certificates"))
							{
								ShowPanel(certificates1);
								FillOutIdData();
								statuslabel.Text=PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_Certificates");
							}
							else
							{
								if(e.Node.Text==PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OtherData"))
								{
									ShowPanel(panelotherdata);
									FillOutIdData();
									statuslabel.Text=PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OtherData");
								}
								else
								{
									ShowPanel(panelGeneralInfo);
									FillOutIdData();
									statuslabel.Text="";
								}
							}
						}
					}
				}
			}
		}
		private void logdatadatalistview_SelectedIndexChanged(object sender,EventArgs e)
		{
			try
			{
				// Shows the selected entry's description below the list; failures are ignored.
				ListView.SelectedIndexCollection selected=logdatadatalistview.SelectedIndices;
				if(selected.Count>0)
				{
					PelsaVoStructures.PelsaVoLoginData h=(PelsaVoStructures.PelsaVoLoginData)logdatadatalistview.Items[selected[0]].Tag;
					logdatadescription.Text=h.ServiceDescription;
				}
			}
			catch
			{
			}
		}
		private void logdatashowhidepasswords_CheckedChanged(object sender,EventArgs e)
		{
			// Rebuilds the login list with the same filter that tree selection uses: "All" for the
			// login data node, otherwise the selected node's text.
			PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
			if(idview.SelectedNode.Text==PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_LoginData"))
			{
				FillOutLoginData(id,"All");
			}
			else
			{
				FillOutLoginData(id,idview.SelectedNode.Text);
			}
		}
		private void exitToolStripMenuItem1_Click(object sender,EventArgs e)
		{
			MyClose();
		}
		private void toolStripButton6_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				AddNewLoginData();
			}
		}
		private void toolStripButton7_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				AddLoginDataFromXmlFile();
			}
		}
		private void toolStripButton8_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				DeleteLoginData();
			}
		}
		private void toolStripButton9_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				EditLoginData();
			}
		}
		private void toolStripButton10_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				this.CopyStringToClipboard(true);
			}
		}
		private void toolStripButton11_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				this.CopyStringToClipboard(false);
			}
		}
		private void toolStripButton12_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				this.ClearClipboard();
			}
		}
		private void toolStripButton13_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				AddOtherTextData();
			}
		}
		/// <summary>
		/// Adding a file also requires CheckVirtualID() to return false; the save-to-disc button
		/// below uses the same check.
		/// </summary>
		private void toolStripButton14_Click(object sender,EventArgs e)
		{
			if((idmanagement.CheckVirtualID()==false)&&(idview.Nodes.Count>0))
			{
				AddOtherFileData();
			}
		}
		private void toolStripButton15_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				this.RemoveOtherDataObject();
			}
		}
		private void toolStripButton16_Click(object sender,EventArgs e)
		{
			if((idmanagement.CheckVirtualID()==false)&&(idview.Nodes.Count>0))
			{
				this.SaveOtherDataFileToDisc();
			}
		}
		private void toolStripButton17_Click(object sender,EventArgs e)
		{
			if(idview.Nodes.Count>0)
			{
				this.CopyOtherDataTextToClipboard();
			}
		}
		private void otdatselectionbox_SelectedIndexChanged(object sender,EventArgs e)
		{
			try
			{
				PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
				FillOutOtherDataList(id);
			}
			catch
			{
			}
		}
		private void otdatlistview_Resize(object sender,EventArgs e)
		{
			// Keeps the single column as wide as the list minus 16 pixels.
			columnHeader1.Width=otdatlistview.Width-16;
		}
		private void otdatlistview_SelectedIndexChanged(object sender,EventArgs e)
		{
			// In text mode the stored UTF-8 RTF is decoded into the rich text box; in file mode
			// the file's details are shown. Failures in either mode are ignored.
			if(otdatselectionbox.SelectedIndex==0)
			{
				try
				{
					ListView.SelectedIndexCollection selected=otdatlistview.SelectedIndices;
					if(selected.Count>0)
					{
						PelsaVoStructures.PelsaVoOtherDataStrings osdt=(PelsaVoStructures.PelsaVoOtherDataStrings)otdatlistview.Items[selected[0]].Tag;
						otdatrichtextbox.Rtf=UnicodeEncoding.UTF8.GetString(osdt.data);
					}
				}
				catch
				{
				}
			}
			if(otdatselectionbox.SelectedIndex==1)
			{
				try
				{
					ListView.SelectedIndexCollection selected=otdatlistview.SelectedIndices;
					if(selected.Count>0)
					{
						PelsaVoStructures.PelsaVoOtherDataFileList ofdt=(PelsaVoStructures.PelsaVoOtherDataFileList)otdatlistview.Items[selected[0]].Tag;
						otdatfilename.Text=ofdt.FileName;
						// The size was stored in units of 1000 bytes when the file was added,
						// hence the " kb" suffix.
						otdatsize.Text=ofdt.Size+" kb";
						otdatdate.Text=ofdt.Date;
						otdatdescription.Text=ofdt.Description;
					}
				}
				catch
				{
				}
			}
		}
		private void button1_Click(object sender,EventArgs e)
		{
			// Adds whatever was typed to the e-mail list in memory; nothing is saved until
			// button7_Click runs.
			AddPersonaData ad=new AddPersonaData();
			ad.Text="Add an e-mail";
			if(ad.ShowDialog(this)==DialogResult.OK)
			{
				piemails.Items.Add(ad.enteredvalue.Text);
			}
		}
		private void button2_Click(object sender,EventArgs e)
		{
			if(MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_AreYouSure"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_DeletingLoginData"),MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK)
			{
				// Removes every e-mail equal to the current combo text, then selects the first
				// remaining one or clears the text if none are left.
				DeleteValueFromPersonalDataComboBox(piemails,piemails.Text);
				if(piemails.Items.Count>0)
				{
					piemails.SelectedIndex=0;
				}
				else
				{
					piemails.Text=null;
				}
			}
		}
		/// <summary>
		/// Saves the personal info panel after confirmation. If the identity name changed, the
		/// identity's folder and .idt file are renamed first. When the new name is already taken,
		/// the save is aborted and the old name is put back in the text box.
		/// </summary>
		private void button7_Click(object sender,EventArgs e)
		{
			if(MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_SaveChanges"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_SavingData"),MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK)
			{
				int co;
				bool saveit=true;
				PelsaVo.identity.Identity id=(PelsaVo.identity.Identity)idview.SelectedNode.Tag;
				if(piidentityname.Text!=id.IdentityName)
				{
					if(Directory.Exists(AppDomain.CurrentDomain.BaseDirectory+"Data\\"+piidentityname.Text)==false)
					{
						// Rename example "Home" → "Work": Data\Home becomes Data\Work, then
						// Data\Work\Home.idt becomes Data\Work\Work.idt. The directory must move
						// first, because the file move uses the new folder path.
						Directory.Move(AppDomain.CurrentDomain.BaseDirectory+"Data\\"+id.IdentityName,AppDomain.CurrentDomain.BaseDirectory+"Data\\"+piidentityname.Text);
						File.Move(AppDomain.CurrentDomain.BaseDirectory+"Data\\"+piidentityname.Text+"\\"+id.IdentityName+".idt",AppDomain.CurrentDomain.BaseDirectory+"Data\\"+piidentityname.Text+"\\"+piidentityname.Text+".idt");
						TreeNode oldnode=GetIDNodeByName(id.IdentityName);
						if(oldnode!=null)
						{
							oldnode.Text=piidentityname.Text;
						}
						id.IdentityName=piidentityname.Text;
						id.IdentityPath=AppDomain.CurrentDomain.BaseDirectory+"Data\\"+id.IdentityName+"\\"+id.IdentityName+".idt";
						try
						{
							// Registers the identity's folder in the configuration, for example
							// "...\Data\Work" cut at the last backslash; failures here are ignored
							// and do not stop the save.
							int lastslash=id.IdentityPath.LastIndexOf("\\");
							if(lastslash>-1)
							{
								this._configuration.AddLocation(id.IdentityPath.Substring(0,lastslash));
								this._configuration.SaveConf();
							}
						}
						catch
						{
						}
					}
					else
					{
						MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_IdentityAlreadyExist"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_SavingData"),MessageBoxButtons.OK,MessageBoxIcon.Error);
						piidentityname.Text=id.IdentityName;
						piidentityname.Update();
						saveit=false;
					}
				}
				if(saveit)
				{
					// The form's values are written onto the object returned by GetPersonalData,
					// which the identity then saves.
					PelsaVoStructures.PelsaVoPersonalData id1=id.GetPersonalData();
					id1.FirstName=pifirstname.Text;
					id1.LastName=pilastname.Text;
					id1.Country=picountry.Text;
					id1.City=picity.Text;
					id1.Street=pistreet.Text;
					// Only the date part is kept, turned into text by ToString.
					id1.DateOfBirth=pidateofbirth.Value.Date.ToString();
					id1.Zipcode=pizipcode.Text;
					id1.Region=piregion.Text;
					id1.AllowBackup=piallowbackingup.Checked;
					id1.emails=null;
					// Each list is rebuilt from its combo items in order; an empty combo gives an
					// empty array, not null.
					id1.emails=new string[piemails.Items.Count];
					for(co=0;co<piemails.Items.Count;co++)
					{
						id1.emails[co]=(string)piemails.Items[co];
					}
					id1.Phones=null;
					id1.Phones=new string[piphones.Items.Count];
					for(co=0;co<piphones.Items.Count;co++)
					{
						id1.Phones[co]=(string)piphones.Items[co];
					}
					id1.Mobiles=null;
					id1.Mobiles=new string[pimobiles.Items.Count];
					for(co=0;co<pimobiles.Items.Count;co++)
					{
						id1.Mobiles[co]=(string)pimobiles.Items[co];
					}
					id.SaveIdentity();
					FillOutGeneralInfo(id);
				}
			}
		}
		private void button4_Click(object sender,EventArgs e)
		{
			// Adds the typed phone number to the list in memory; it is saved later by
			// button7_Click.
			AddPersonaData ad=new AddPersonaData();
			ad.Text="Add phone";
			if(ad.ShowDialog(this)==DialogResult.OK)
			{
				piphones.Items.Add(ad.enteredvalue.Text);
			}
		}
		private void button3_Click(object sender,EventArgs e)
		{
			if(MessageBox.Show(this,PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_AreYouSure"),PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Caption_DeletingLoginData"),MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK)
			{
				// Removes every phone entry equal to the current combo text, then selects the
				// first remaining one or clears the text.
				DeleteValueFromPersonalDataComboBox(piphones,piphones.Text);
				if(piphones.Items.Count>0)
				{
					piphones.SelectedIndex=0;
				}
				else
				{
					piphones.Text=null;
				}
			}
		}
		private void button6_Click(object sender,EventArgs e)
		{
			// Adds the typed mobile number to the list in memory; it is saved later by
			// button7_Click.
			AddPersonaData ad=new AddPersonaData();
			ad.Text="Add mobile";
			if(ad.ShowDialog(this)==DialogResult.OK)
			{
				pimobiles.Items.Add(ad.enteredvalue.Text);
			}
		}
	}
}
