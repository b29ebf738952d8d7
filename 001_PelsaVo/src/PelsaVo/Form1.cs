/*
 * Manages identities and their stored login data from the main window. Creating an identity
 * generates personal keys, hashes the password with SHA-512, saves the identity file, records its
 * folder in `_configuration` and passes the password to `idmanagement`. `FillOutTreeView` builds
 * one node per identity with fixed child sections, and every node is tagged with the same
 * `Identity` object. `FillOutIdData` reads the selected node's tag and refills all the detail
 * panels from it. The add, import and delete actions for login data change the selected identity,
 * save it, resync the tree's service-type nodes and redraw the panels, so `idview.SelectedNode`
 * must be set before they run.
 */
using System;
using System.Drawing;
using System.Web.Services;
using System.Security.Cryptography;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using netidconnectionbridge;
using PelsaVo.Configuration;
using PelsaVo.identity;
using PelsaVoStructures;
using PelsaVo.Globalization;
using System.Xml;
using System.Text;

namespace PelsaVo
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Shared identity store and session; it supplies the identity list, the current password,
		/// the listener and the shutdown steps in `MyDispose`.
		/// </summary>
		public IdentityManagement idmanagement;
		private PelsaVo.listener.NetIDlistener listener;
		/// <summary>
		/// Holds the list of identity folders; each `AddLocation` here is followed by `SaveConf` so
		/// the change is persisted at once.
		/// </summary>
		public PelsaVoConfiguration _configuration;
		private monitform wnddispform;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TreeView idview;
		private System.Windows.Forms.Panel panelGeneralInfo;
		private System.Windows.Forms.Panel panelotherdata;
		private System.Windows.Forms.GroupBox otdatgroupbox;
		private System.Windows.Forms.Label otdatfilename;
		private System.Windows.Forms.Label otdatsize;
		private System.Windows.Forms.Label otdatdate;
		private System.Windows.Forms.Label otdatdescription;
		private System.Windows.Forms.RichTextBox otdatrichtextbox;
		private System.Windows.Forms.ListView otdatlistview;
		private System.Windows.Forms.ComboBox otdatselectionbox;
		private System.Windows.Forms.Panel panelpi;
		private System.Windows.Forms.ComboBox piemails;
		private System.Windows.Forms.TextBox pifirstname;
		private System.Windows.Forms.TextBox pilastname;
		private System.Windows.Forms.TextBox picountry;
		private System.Windows.Forms.TextBox piidentityname;
		public System.Windows.Forms.TextBox piregion;
		public System.Windows.Forms.TextBox pizipcode;
		private System.Windows.Forms.DateTimePicker pidateofbirth;
		private System.Windows.Forms.TextBox picity;
		private System.Windows.Forms.TextBox pistreet;	
		private System.Windows.Forms.ComboBox piphones;
		private System.Windows.Forms.ComboBox pimobiles;
		private System.Windows.Forms.Panel panelp;
		private System.Windows.Forms.ListView logdatadatalistview;
		private System.Windows.Forms.CheckBox logdatashowhidepasswords;
		private System.Windows.Forms.Label logdatadescription;		
		private System.Windows.Forms.Label pinetidnumber;
		private System.Windows.Forms.Label piexpirationdate;
		private System.Windows.Forms.CheckBox piallowbackingup;
		private System.Windows.Forms.Label pilastbackupdata;
		private PermisionPointers PermisionPointers;
		private Certificates certificates1;
		private System.Windows.Forms.Label pistatus;

	/// <summary>
	/// Returns true only when the basic or wizard path creates and unlocks an identity. The
	/// open-existing path registers the folder but still falls through to return false, and a
	/// cancelled dialog also returns false.
	/// </summary>
	public bool CreateNewUser()
	{
		CreateIdChooser choose = new CreateIdChooser();
			
		if(choose.ShowDialog(this) == DialogResult.OK)
		{
			// Create a new Dialog for choosing button
			if(choose.zopen.Checked)
			{
				NewIdentityOpenExisting identitydialog = new NewIdentityOpenExisting();
				if(identitydialog.ShowDialog(this) == DialogResult.OK)
				{
					// Only the location is recorded here; no identity object is built or unlocked
					// on this path.
					_configuration.AddLocation(identitydialog.idlocation.Text);
					_configuration.SaveConf();
				}
			}
			else if(choose.basic.Checked)
			{
				CreateIDBasic identitydialog = new CreateIDBasic(); 
				if(identitydialog.ShowDialog(this) == DialogResult.OK)
				{
					this.Cursor = Cursors.WaitCursor;
					PelsaVo.identity.Identity nidentity = new PelsaVo.identity.Identity();
					nidentity.IdentityName = identitydialog.idname.Text;
					// The basic path always uses the default folder, e.g. name "work" gives
					// BaseDirectory + "Data\work\work.idt", and that file's directory is the one
					// added to the configuration below.
					nidentity.IdentityPath = AppDomain.CurrentDomain.BaseDirectory + "Data\\" +nidentity.IdentityName + "\\" + nidentity.IdentityName + ".idt";
					PelsaVoStructures.PelsaVoPersonalData id = new PelsaVoStructures.PelsaVoPersonalData();
					PelsaVo.identity.IdentityEncyption ide = new PelsaVo.identity.IdentityEncyption();
					// Keys are generated and placed into the personal data before it is handed to
					// the identity, so the first save already contains them.
					id.Keys = ide.GeneratePersonalKeys();
					nidentity.FillPersonalData(id);
					SHA512Managed hash = new SHA512Managed();
					PelsaVoStructures.PelsaVoHashPassword pass =  new PelsaVoStructures.PelsaVoHashPassword();
					pass.HashType = PelsaVoStructures.HashTypes.SHA512;
					// Only the SHA-512 digest of the dialog password is stored on the identity;
					// the plain password goes to `idmanagement` below.
					pass.Hash = hash.ComputeHash(identitydialog.Password);
					nidentity.PassHash = pass;
					//save
					nidentity.SaveIdentity();
					if(identitydialog.briviniaDisplay1.GetPoints() != null)
					{
						// The structure file sits next to the identity file with the same base
						// name and a ".mtk" extension, e.g. "Data\work\work.mtk".
						identitydialog.brivinia.SaveStructure(Path.GetDirectoryName(nidentity.IdentityPath) + "\\" + nidentity.IdentityName + ".mtk");
					}
					_configuration.AddLocation(Path.GetDirectoryName(nidentity.IdentityPath));
					_configuration.SaveConf();
					this.Cursor = Cursors.Arrow;
					// `BriviniaPath` is set before `EnterPassword`, so the path is already in
					// place when the password is entered. It is set even when no points were drawn
					// and no ".mtk" file was saved.
					idmanagement.BriviniaPath = Path.GetDirectoryName(nidentity.IdentityPath) + "\\" + nidentity.IdentityName + ".mtk";
					idmanagement.EnterPassword(identitydialog.Password);
					return true;
				}
			}
			else
			{
				NewIdentitywizard identitydialog = new NewIdentitywizard();
				if(identitydialog.ShowDialog(this) == DialogResult.OK)
				{
					this.Cursor = Cursors.WaitCursor;
					PelsaVo.identity.Identity nidentity = new PelsaVo.identity.Identity();
					nidentity.IdentityName = identitydialog.idname.Text;
					
					// The wizard lets the user choose between the default Data folder and a custom
					// parent folder; both give the layout folder\name\name.idt.
					if(identitydialog.defaultfolder.Checked)
					{
						nidentity.IdentityPath = AppDomain.CurrentDomain.BaseDirectory + "Data\\" +nidentity.IdentityName + "\\" + nidentity.IdentityName + ".idt";
					}
					else
					{
						if(identitydialog.identityfolder.Text != null)
						{
							nidentity.IdentityPath = identitydialog.identityfolder.Text + "\\" + nidentity.IdentityName + "\\" + nidentity.IdentityName + ".idt";
						}
					}
					
					PelsaVoStructures.PelsaVoPersonalData id = new PelsaVoStructures.PelsaVoPersonalData();
					PelsaVo.identity.IdentityEncyption ide = new PelsaVo.identity.IdentityEncyption();
					id.Keys = ide.GeneratePersonalKeys();
					nidentity.FillPersonalData(id);

					SHA512Managed hash = new SHA512Managed();
					PelsaVoStructures.PelsaVoHashPassword pass =  new PelsaVoStructures.PelsaVoHashPassword();
					pass.HashType = PelsaVoStructures.HashTypes.SHA512;
					pass.Hash = hash.ComputeHash(identitydialog.Password);
					nidentity.PassHash = pass;
			
					//save
					nidentity.SaveIdentity();
					if(identitydialog.briviniaDisplay1.GetPoints() != null)
					{
						identitydialog.brivinia.SaveStructure(Path.GetDirectoryName(nidentity.IdentityPath) + "\\" + nidentity.IdentityName + ".mtk");
					}
					_configuration.AddLocation(Path.GetDirectoryName(nidentity.IdentityPath));
					_configuration.SaveConf();
					this.Cursor = Cursors.Arrow;
					//and now store into idmanagement
					
					idmanagement.BriviniaPath = Path.GetDirectoryName(nidentity.IdentityPath) + "\\" + nidentity.IdentityName + ".mtk";
					idmanagement.EnterPassword(identitydialog.Password);
					return true;
				}
			}
		}
		
		return false;
	}

	/// <summary>
	/// Forwards the URL to `idmanagement.ShowAdv`, unlike `ShowAdv` below, which handles it on the
	/// form.
	/// </summary>
	public void ShowAdv2(string url)
	{
		idmanagement.ShowAdv(url);
	}
	/// <summary>
	/// An empty URL calls `HideAdv`; a non-empty one takes the empty branch.
	/// </summary>
	public void ShowAdv(string url)
	{
		if(url != "")
		{
		}
		else
		{
			HideAdv();
		}
	}
	public void HideAdv()
	{
	}
	/// <summary>
	/// Works in two stages across runs. If no "newver.zip" exists yet, it starts `netidupdate` with
	/// this form as host. Once the archive is present, it asks the user, unpacks it, deletes it,
	/// runs the unpacked setup and closes. Every exception is swallowed, so a failed update leaves
	/// the form running silently.
	/// </summary>
	private void CheckForUpdate()
	{
		string path = AppDomain.CurrentDomain.BaseDirectory;
		try
		{
			if(!File.Exists(path + "newver.zip"))
			{
				PelsaVo.operations.netidupdate update = new PelsaVo.operations.netidupdate();
				update.host = this;
				update.StartUpdate();
				update = null;
			}
			else
			{
				Update u = new Update();
				if(u.ShowDialog() == DialogResult.OK)
				{
					PelsaVo.operations.ModulesOperation modules = new PelsaVo.operations.ModulesOperation();
					modules.extractAllFromZipFile(AppDomain.CurrentDomain.BaseDirectory + "newver.zip",AppDomain.CurrentDomain.BaseDirectory + "update",true,true);
					// The archive is deleted after extraction, so the next check starts the update
					// stage again instead of offering the same archive.
					File.Delete(AppDomain.CurrentDomain.BaseDirectory + "newver.zip");
					System.Diagnostics.Process.Start(path + "update\\setup.exe");
					// The form closes after launching setup.exe from the extracted "update"
					// folder.
					MyClose();
				}
				
		
			}
			
			
		}
		catch
		{
			
		}
	}
	/// <summary>
	/// The listener is bound to `idmanagement` before it starts; `MyDispose` stops it again during
	/// shutdown.
	/// </summary>
	private void StartListenerThread()
	{		
		this.listener = new PelsaVo.listener.NetIDlistener();
		this.listener.InitListener(idmanagement);
		this.listener.StartListener();
	}

	/// <summary>
	/// Clearing first makes the method repeatable after adds and deletes without duplicating nodes.
	/// Each identity node gets the children personal info, login data (with one child per service
	/// type), permission pointers, certificates and other data, in that order. Every node carries
	/// the same `Identity` in `Tag`, so any selected node resolves to its owning identity.
	/// </summary>
	public void FillOutTreeView()
	{
		this.idview.Nodes.Clear();
		string[] ids = idmanagement.GetIDNames();
		if(ids != null)
		{
			for (int i = 0;i < ids.Length;i++)
			{
				PelsaVo.identity.Identity nid = idmanagement.GetIDByName(ids[i]);
				TreeNode tn = new TreeNode();
				tn.Text = ids[i];
				tn.ImageIndex = 0;
				tn.SelectedImageIndex = 0;
				tn.Tag = nid;
				TreeNode persInfo = new TreeNode();
				persInfo.Text = PelsaVoResourceManager.GetString("_Text_PersonalInfo");
				persInfo.Tag = nid;
				persInfo.ImageIndex = 8;
				persInfo.SelectedImageIndex = 8;
				tn.Nodes.Add(persInfo);
				// Login Data
				TreeNode logData = new TreeNode();
				logData.Text = PelsaVoResourceManager.GetString("_Text_LoginData");
				logData.Tag = nid;
				logData.ImageIndex = 6;
				logData.SelectedImageIndex = 6;
				tn.Nodes.Add(logData);
				string[] servicetypes = nid.GetServiceTypeList();
				if(servicetypes != null)
				{						
					for(int j = 0; j < servicetypes.Length;j++)
					{
						TreeNode typenode = new TreeNode();
						typenode.Text = servicetypes[j];
						typenode.Tag = nid;
						typenode.ImageIndex = 3;
						typenode.SelectedImageIndex = 3;
						logData.Nodes.Add(typenode);
					}
				}
				TreeNode permPointers = new TreeNode();
				permPointers.Text = PelsaVoResourceManager.GetString("_Text_PermisionPointers");
				permPointers.Tag = nid;
				permPointers.ImageIndex = 9;
				permPointers.SelectedImageIndex = 9;
				tn.Nodes.Add(permPointers);
				//Certificates
				TreeNode certificates = new TreeNode();
				certificates.Text = PelsaVoResourceManager.GetString("_Text_Certificates");
				certificates.Tag = nid;
				certificates.ImageIndex = 10;
				certificates.SelectedImageIndex = 10;
				tn.Nodes.Add(certificates);
				//other data
				TreeNode otherdata = new TreeNode();
				otherdata.Text = PelsaVoResourceManager.GetString("_Text_OtherData");
				otherdata.Tag = nid;
				otherdata.ImageIndex = 7;
				otherdata.SelectedImageIndex = 7;
				tn.Nodes.Add(otherdata);
				// Each identity node is expanded so its section nodes are visible right after a
				// refill.
				tn.Expand();			
				idview.Nodes.Add(tn);				
			}
		}		
	}
	/// <summary>
	/// Index 0 shows the text entries with the rich text box filling the panel, and index 1 shows
	/// the file entries with the detail group box. Any other index, including -1 for no selection,
	/// leaves the panel unchanged.
	/// </summary>
	private void FillOutOtherDataList(PelsaVo.identity.Identity id)
	{
		switch(otdatselectionbox.SelectedIndex)
		{
			case 0:
				FillOutOtherDataTextList(id);
				otdatgroupbox.Visible = false;
				otdatrichtextbox.Dock = DockStyle.Fill;
				otdatrichtextbox.Visible = true;
				otdatrichtextbox.Rtf = "";
				break;
			case 1:
				FillOutOtherDataFileList(id);
				otdatrichtextbox.Visible = false;
				otdatgroupbox.Dock = DockStyle.Fill;
				otdatfilename.Text = "";
				otdatsize.Text = ""; otdatdate.Text = "";
				otdatdescription.Text = "";
				otdatgroupbox.Visible = true;
				break;
		}
	}
	/// <summary>
	/// A null list or an element that is not a `PelsaVoOtherDataFileList` throws and is swallowed,
	/// leaving only the items added before the failure.
	/// </summary>
	private void FillOutOtherDataFileList(PelsaVo.identity.Identity id)
	{
		try
		{
			otdatlistview.Items.Clear();
			ArrayList otherdataarr = id.GetOtherDataFiles();
			foreach(PelsaVoOtherDataFileList otof in otherdataarr)
			{
				ListViewItem lvi = new ListViewItem();
				lvi.Text = otof.Name;
				lvi.Tag = otof;
				otdatlistview.Items.Add(lvi);
			}
		}
		catch
		{
		}
	}
	/// <summary>
	/// Same pattern as the file list, but the elements are cast to `PelsaVoOtherDataStrings`.
	/// </summary>
	private void FillOutOtherDataTextList(PelsaVo.identity.Identity id)
	{
		try
		{
			otdatlistview.Items.Clear();
			ArrayList otherdataarr = id.GetOtherDataStrings();
			foreach(PelsaVoOtherDataStrings otof in otherdataarr)
			{
				ListViewItem lvi = new ListViewItem();
				lvi.Text = otof.Name;
				lvi.Tag = otof;
				otdatlistview.Items.Add(lvi);
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Searches only the second tree level, meaning the section nodes under each identity. The
	/// match uses the text and the reference identity of the tag (object ==). For example, the
	/// "login data" label with identity A returns A's section node, not B's, even though the text
	/// is the same. Returns null when nothing matches.
	/// </summary>
	private TreeNode GetNodeByName(string nodename,object id)
	{
		for(int i=0;i < idview.Nodes.Count;i++)
		{
			for(int j = 0;j < idview.Nodes[i].Nodes.Count;j++)
			{
				//compare with iditself
				TreeNode node = idview.Nodes[i].Nodes[j];
				if(node.Text == nodename && node.Tag == id)
				{
					return node;
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Matches only top-level identity nodes by text and returns the first with that name, or null.
	/// </summary>
	private TreeNode GetIDNodeByName(string nodename)
	{
		for(int i=0;i < idview.Nodes.Count;i++)
		{
				//compare with iditself
				TreeNode node = idview.Nodes[i];
				if(node.Text == nodename)
				{
					return node;
				}
		}
		return null;
	}
	private void FillOutPersonalInfo(PelsaVo.identity.Identity id)
	{
		piidentityname.Text = id.IdentityName;
		PelsaVoStructures.PelsaVoPersonalData npd = id.GetPersonalData();
		picity.Text = npd.City;
		picountry.Text = npd.Country;
		DateTime dateofbirth;
		// When the date is empty or cannot be parsed, the picker keeps whatever value it held
		// before, possibly from the previously shown identity.
		if(npd.DateOfBirth != "" && npd.DateOfBirth != null && DateTime.TryParse(npd.DateOfBirth, out dateofbirth))
		{
			pidateofbirth.Value = dateofbirth;
		}
		pifirstname.Text = npd.FirstName;
		pilastname.Text = npd.LastName;
		pistreet.Text = npd.Street;
		piidentityname.Text = id.IdentityName;
		piregion.Text = npd.Region;
		pizipcode.Text = npd.Zipcode;
		piemails.Items.Clear();
		if(npd.emails != null)
		{
			for(int i = 0; i < npd.emails.Length;i++)
			{
				piemails.Items.Add(npd.emails[i]);
			}
		}
		// The first entry is preselected so the closed combo box shows a value; an empty list
		// leaves no selection.
		if(piemails.Items.Count > 0)
		{
			piemails.SelectedIndex = 0;
		}
		piphones.Items.Clear();
		if(npd.Phones != null)
		{
			for(int i = 0; i < npd.Phones.Length;i++)
			{
				piphones.Items.Add(npd.Phones[i]);
			}
		}
		if(piphones.Items.Count > 0)
		{
			piphones.SelectedIndex = 0;
		}
		pimobiles.Items.Clear();
		if(npd.Mobiles != null)
		{
			for(int i = 0; i < npd.Mobiles.Length;i++)
			{
				pimobiles.Items.Add(npd.Mobiles[i]);
			}
		}
		if(pimobiles.Items.Count > 0)
		{
			pimobiles.SelectedIndex = 0;
		}
		pinetidnumber.Text = id.PelsaVoNumber;
		piexpirationdate.Text = npd.ActivationExpirationDate;
		pilastbackupdata.Text = npd.LastBackupDataDate;
		piallowbackingup.Checked = npd.AllowBackup;
		pistatus.Text = id.Status;
	}
	/// <summary>
	/// With no selection, or a node without a tag, a blank `Identity` is used so the panels are
	/// cleared rather than left stale. Any exception while filling is swallowed, which may leave
	/// panels partly updated.
	/// </summary>
	public void FillOutIdData()
	{
		try
		{
			PelsaVo.identity.Identity id = null;
			if(idview.SelectedNode != null)
				id = (PelsaVo.identity.Identity)idview.SelectedNode.Tag;
			else
				id = new PelsaVo.identity.Identity();
			if(id == null)
				id = new PelsaVo.identity.Identity();
			if(id != null)
			{						
				FillOutGeneralInfo(id);
				FillOutPersonalInfo(id);

				if(idview.SelectedNode != null)
				{
					// A node whose parent is the login data section is a service-type node, so its
					// text becomes the filter. Any other node shows all login data.
					if(idview.SelectedNode.Parent != null && idview.SelectedNode.Parent.Text == PelsaVoResourceManager.GetString("_Text_LoginData"))
					{
						FillOutLoginData(id,idview.SelectedNode.Text);
					}
					else
					{
						FillOutLoginData(id,"All");
					}
				}
				else
				{
					FillOutLoginData(id,"All");
				}
				FillOutPermisionPointers(id);
				FillOutCertificates(id);
				FillOutOtherDataList(id);
			}
		}
		catch{}
	}
	/// <summary>
	/// Recolours the existing rows without rebuilding the list: yellow when the login data has
	/// permission entries, transparent otherwise. It then refreshes the permission-pointer panel
	/// for the selected identity.
	/// </summary>
	public void UpdateLoginDataStates()
	{
		foreach(ListViewItem item in logdatadatalistview.Items)
		{	
			if(((PelsaVoStructures.PelsaVoLoginData)item.Tag).PermisionEntries != null && ((PelsaVoStructures.PelsaVoLoginData)item.Tag).PermisionEntries.Length > 0)
			{				
				item.BackColor = Color.Yellow;
			}
			else
			{
				item.BackColor = Color.Transparent;
			}
		}
		//update permisions
		PelsaVo.identity.Identity id = null;
		if(idview.SelectedNode != null)
		{				
			id = (PelsaVo.identity.Identity)idview.SelectedNode.Tag;
			FillOutPermisionPointers(id);
		}
	}
	/// <summary>
	/// Rebuilds the pointer list from `_PermisionPointers`, treating each element as login data.
	/// The columns are service name, expiry date and sender, and the tag keeps the full record.
	/// </summary>
	public void FillOutPermisionPointers(PelsaVo.identity.Identity id)
	{
		this.PermisionPointers.pointerslist.Items.Clear();
		this.PermisionPointers.decription.Text = "";
		if(id._PermisionPointers.Count > 0)
		{
			foreach(PelsaVoLoginData pd in id._PermisionPointers)
			{
				ListViewItem item = new ListViewItem();				
				item.Text = pd.ServiceName;
				item.SubItems.Add(pd.LoginExpireDate.ToString());
				item.SubItems.Add(pd.Sender);
				item.Tag = pd;
				this.PermisionPointers.pointerslist.Items.Add(item);
			}
		}
	}
	/// <summary>
	/// Rebuilds the certificate list with name, publisher and valid-to columns. The tag keeps the
	/// certificate object for later use by the panel.
	/// </summary>
	public void FillOutCertificates(PelsaVo.identity.Identity id)
	{
		this.certificates1.certlist.Items.Clear();
		foreach(PelsaVoCertificate certificate in id._Certificates)
		{
			ListViewItem item = new ListViewItem();
			item.Text = certificate.Header.Name;
			item.SubItems.Add(certificate.Header.Publisher);
			item.SubItems.Add(certificate.Header.ValidateTo);
			item.Tag = certificate;
			item.ImageIndex = 0;
			this.certificates1.certlist.Items.Add(item);
		}
	}
	/// <summary>
	/// Walks the identity's login data by index and keeps entries whose `ServiceType` equals
	/// `type`; "All" keeps every entry. Login and password are stored as bytes and decoded as UTF-8
	/// for display. Any failure is swallowed, leaving the rows added so far.
	/// </summary>
	public void FillOutLoginData(PelsaVo.identity.Identity id,string type)
	{
		try
		{
			logdatadatalistview.Items.Clear();
			logdatadescription.Text = "";
			int count = id.GetLoginDataCount();
			if(count > 0)
			{
				for(int i =0; i < count;i++)
				{
					PelsaVoStructures.PelsaVoLoginData logdata = id.GetLoginData(i);
					if(logdata.ServiceType == type || type == "All")
					{
						ListViewItem item = new ListViewItem();
						item.Tag = logdata;
						item.Text = logdata.ServiceName;
						item.SubItems.Add(logdata.ServiceType);
						item.SubItems.Add(System.Text.Encoding.UTF8.GetString(logdata.Login));
						// The decoded password is shown while the checkbox is unchecked; when it
						// is checked, a fixed run of asterisks is shown instead.
						if(!logdatashowhidepasswords.Checked)
						{
							item.SubItems.Add(System.Text.Encoding.UTF8.GetString(logdata.Password));
						}
						else
						{
							item.SubItems.Add("*****************");
						}						
						// Rows are highlighted with the same rule as `UpdateLoginDataStates`, so
						// both methods colour rows alike.
						if(logdata.PermisionEntries != null && logdata.PermisionEntries.Length > 0)
						{
							item.BackColor = Color.Yellow;
						}
						else
						{
							item.BackColor = Color.Transparent;
						}
						logdatadatalistview.Items.Add(item);
					}
				}					
			}			
		}
		catch
		{

		}
	}
	private void FillOutGeneralInfo(PelsaVo.identity.Identity id)
	{		
	}
	
	/// <summary>
	/// Shutdown runs in order: stop window processing, clear agents, stop the notify window, stop
	/// the listener, delete all loaded identities. An exception skips the remaining steps. The
	/// components container is still disposed in finally, and `base.Dispose` always runs.
	/// </summary>
	public void MyDispose(bool disposing)
	{		
		if( disposing )
		{
			try
			{
				{
					wnddispform.StopWndProcessing();
					idmanagement.ClearAgents();
					idmanagement.StopNotifyWnd();
					listener.StopListener();
					idmanagement.DeleteAllIdentities();
				}
			}
			catch
			{
			}
			finally
			{
				if(components != null) 
				{
					components.Dispose();
				}
			}			
		}
		base.Dispose( disposing );
	}
	/// <summary>
	/// Returns null when nothing is selected or the selected tag is not an `Identity`, because both
	/// exceptions are caught.
	/// </summary>
	public PelsaVo.identity.Identity GetSelectedIdentity()
	{
		try
		{
			return (PelsaVo.identity.Identity)idview.SelectedNode.Tag;
		}
		catch{}
		return null;
	}
	/// <summary>
	/// Deletion is offered only when the current identity is not virtual and at least one identity
	/// is loaded, and only after the user confirms. Afterwards the tree is rebuilt and the panels
	/// are refilled.
	/// </summary>
	private void DeleteIdentity()
	{
		if(!idmanagement.CheckVirtualID() && idmanagement._IdentityList.Count > 0)
		{
			if(MessageBox.Show(this,PelsaVoResourceManager.GetString("_Text_AreYouSure"),PelsaVoResourceManager.GetString("_Caption_DeletingIdentity"),MessageBoxButtons.OKCancel,MessageBoxIcon.Question) == DialogResult.OK)
			{
				PelsaVo.identity.Identity id = (PelsaVo.identity.Identity)idview.SelectedNode.Tag;
				idmanagement.DeleteIdentity(id);
				FillOutTreeView();
				FillOutIdData();
			}
		}
	}
	/// <summary>
	/// Adds another identity to the running session. The name must be non-empty, and either a
	/// folder is given or the default folder is chosen. Otherwise the "fill out everything" message
	/// appears.
	/// </summary>
	private void AddNewIdentity()
	{
		AddIdentity addid = new AddIdentity();
		if(addid.ShowDialog(this) == DialogResult.OK)
		{
			//the name of new identity
			//go in main config and say where to save identity
			if(addid.idname.Text != "")
			{
				if(addid.identityfolder.Text != "" || addid.defaultfolder.Checked)
				{
					this.Cursor = Cursors.WaitCursor;
					PelsaVo.identity.Identity nid = new PelsaVo.identity.Identity();
					nid.IdentityName = addid.idname.Text;

					if(addid.defaultfolder.Checked)
					{
						nid.IdentityPath = AppDomain.CurrentDomain.BaseDirectory + "Data\\" +nid.IdentityName + "\\" + nid.IdentityName + ".idt";
					}
					else
					{
						if(addid.identityfolder.Text != null)
						{
							nid.IdentityPath = addid.identityfolder.Text + "\\" + nid.IdentityName + "\\" + nid.IdentityName + ".idt";
						}
					}
					
					PelsaVoStructures.PelsaVoPersonalData id = new PelsaVoStructures.PelsaVoPersonalData();
					PelsaVo.identity.IdentityEncyption ide = new PelsaVo.identity.IdentityEncyption();
					id.Keys = ide.GeneratePersonalKeys();
					nid.FillPersonalData(id);

					SHA512Managed hash = new SHA512Managed();
					PelsaVoStructures.PelsaVoHashPassword pass =  new PelsaVoStructures.PelsaVoHashPassword();
					pass.HashType = PelsaVoStructures.HashTypes.SHA512;
					// The new identity's hash comes from the session password in `idmanagement`,
					// so it opens with the same password as the identities already loaded.
					pass.Hash = hash.ComputeHash(idmanagement.password);
					nid.PassHash = pass;
			
					//save
					nid.SaveIdentity();
					_configuration.AddLocation(Path.GetDirectoryName(nid.IdentityPath));
					_configuration.SaveConf();
					// The identity is appended directly to `_IdentityList`; the tree is not
					// refilled here.
					idmanagement._IdentityList.Add(nid);
					this.Cursor = Cursors.Arrow;
				}
				else
				{
					MessageBox.Show(this,PelsaVoResourceManager.GetString("_Text_EveryDataMustBeFilledOut"));
				}
			}
			else
			{
				MessageBox.Show(this,PelsaVoResourceManager.GetString("_Text_EveryDataMustBeFilledOut"));
			}
		}

	}

	/// <summary>
	/// Does nothing when the panel is already visible. Otherwise it hides all six detail panels and
	/// shows the requested one filling the form.
	/// </summary>
	private void ShowPanel(Control panel)
	{
		if(!panel.Visible)
		{
			panelGeneralInfo.Visible = false;
			panelp.Visible = false;
			panelpi.Visible = false;
			panelotherdata.Visible = false;
			PermisionPointers.Visible = false;
			certificates1.Visible = false;
			panel.Dock = DockStyle.Fill;
			panel.Visible = true;
		}
	}
	/// <summary>
	/// Imports one login entry from XML pasted into a dialog into the selected identity;
	/// `idview.SelectedNode` must be set.
	/// </summary>
	private void AddLoginDataFromXmlFile()
	{
		AddNewLoginDataFromXml data = new AddNewLoginDataFromXml();
		PelsaVo.identity.Identity id = (PelsaVo.identity.Identity)idview.SelectedNode.Tag;
		string[] servicetypes = id.GetServiceTypeList();

		if(data.ShowDialog(this) == DialogResult.OK)
		{
			if(data.xmltext.Text != null && data.xmltext.Text != "")
			{			
		
				// The pasted text is deserialized as a `PelsaVoCommand`. DTDs are ignored and no
				// resolver is set, so no external resources are loaded.
				System.IO.TextReader reader = new StringReader(data.xmltext.Text);
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.DtdProcessing = DtdProcessing.Ignore;
				settings.XmlResolver = null;
				System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(PelsaVoStructures.PelsaVoCommand));
				PelsaVoStructures.PelsaVoCommand xml;
				try
				{
					xml = (PelsaVoStructures.PelsaVoCommand)xs.Deserialize(XmlReader.Create(reader, settings));
				}
				catch(InvalidOperationException)
				{
					MessageBox.Show(this,PelsaVoResourceManager.GetString("_Text_OperationFailed"),PelsaVoResourceManager.GetString("_Caption_Error"));
					return;
				}
				string servicename = idmanagement.GetValueByName(xml.Attributes,"servicename");
				string servicetype = idmanagement.GetValueByName(xml.Attributes,"servicetype");
				string username = idmanagement.GetValueByName(xml.Attributes,"username");
				string password = idmanagement.GetValueByName(xml.Attributes,"password");
				// Service type, username and password must all be present as attributes; the
				// service name may be missing.
				if(servicetype != null && username != null && password != null)
				{
					PelsaVoStructures.PelsaVoLoginData logdata = idmanagement.FillOutLoginData(xml.Attributes);
					// A non-empty login or password typed in the dialog overrides the XML value.
					// The overridden values are also used in the duplicate check below.
					if(data.login.Text != null && data.login.Text != "")
					{
						logdata.Login = System.Text.Encoding.UTF8.GetBytes(data.login.Text);
						username = data.login.Text;
					}
					if(data.password.Text != null && data.password.Text != "")
					{
						logdata.Password = System.Text.Encoding.UTF8.GetBytes(data.password.Text);
						password = data.password.Text;
					}
					// An empty service type falls back to "other", so every entry gets a type node
					// in the tree.
					if(logdata.ServiceType == null || logdata.ServiceType == "")
					{
						logdata.ServiceType = "other";
					}
					// An entry matching an existing one on service name, username and password is
					// silently skipped; only new entries are saved and redrawn.
					if(!id.CheckLoginDataExist(servicename,username,password))
					{
						id.AddLoginData(logdata);
						//save
						id.SaveIdentity();
						FillOutLoginDataTypesInTreeView();
						FillOutIdData();
					}
				}
			}
			data = null;
		}
	}
	/// <summary>
	/// Syncs the service-type nodes under the selected identity's login data section with
	/// `GetServiceTypeList`. It adds missing types, then removes nodes whose type no longer exists.
	/// For example, existing nodes "mail" and "web" with types ["web", "bank"] end as "web" and
	/// "bank". A null list removes every type node.
	/// </summary>
	public void FillOutLoginDataTypesInTreeView()
	{
		PelsaVo.identity.Identity id = (PelsaVo.identity.Identity)idview.SelectedNode.Tag;
		string[] servicetypes = id.GetServiceTypeList();
		if(servicetypes != null)
		{
			for(int i = 0;i < servicetypes.Length;i++)
			{
				string servicetype = servicetypes[i];
				//check if its stand in node tree
				bool wasfound = false;
				TreeNode tn = GetNodeByName(PelsaVoResourceManager.GetString("_Text_LoginData"),id);

				for(int j = 0;j < tn.Nodes.Count;j++)
				{
					if(servicetype == tn.Nodes[j].Text)
					{
						wasfound = true;
					}
				}
				if(!wasfound)
				{
					TreeNode ntn = new TreeNode();
					ntn.Tag = id;
					ntn.Text = servicetype;
					ntn.ImageIndex = 8;
					ntn.SelectedImageIndex = 8;
					tn.Nodes.Add(ntn);
				}
				tn = null;
			}
			//remove all nodes that do not stand like that											
			TreeNode tnb = GetNodeByName(PelsaVoResourceManager.GetString("_Text_LoginData"),id);
			// Iterating backwards means removing a node does not shift the indices still to be
			// visited.
			for(int j = tnb.Nodes.Count - 1 ;j>-1;j--)
			{				
				bool wasfound = false;
				for(int i = servicetypes.Length - 1;i > -1;i--)
				{
					if(tnb.Nodes[j].Text == servicetypes[i])
					{
						wasfound = true;
					}								
				}
				if(!wasfound)
				{
					tnb.Nodes.Remove(tnb.Nodes[j]);
				}
			}		
		}
		else
		{
			TreeNode tn = GetNodeByName(PelsaVoResourceManager.GetString("_Text_LoginData"),id);
			for(int i = tn.Nodes.Count - 1;i > -1;i--)
			{
				tn.Nodes.Remove(tn.Nodes[i]);
			}
		}
	}
	private void AddNewLoginData()
	{								
		//first get the id		
		//then servicetypes
		//and open a dialog		
		AddNewLoginData data = new AddNewLoginData();
		PelsaVo.identity.Identity id = (PelsaVo.identity.Identity)idview.SelectedNode.Tag;
		string[] servicetypes = id.GetServiceTypeList();

		// The main category is offered once, ahead of the existing types, even when the identity
		// has no types yet.
		if(servicetypes != null)
		{
			bool wasfound = false;
			for(int i = 0;i < servicetypes.Length;i++)
			{
				if(servicetypes[i] == PelsaVoResourceManager.GetString("_Text_MainCategory"))
				{
					wasfound = true;
				}
			}
			if(!wasfound)
			{
				data.servicetypebox.Items.Add(PelsaVoResourceManager.GetString("_Text_MainCategory"));
			}
			data.servicetypebox.Items.AddRange(servicetypes);
		}
		else
		{
			data.servicetypebox.Items.Add(PelsaVoResourceManager.GetString("_Text_MainCategory"));			
		}
		PelsaVoStructures.PelsaVoLoginData logdata = new PelsaVoStructures.PelsaVoLoginData();
		// The dialog receives the empty login data object and the identity before it opens; the
		// same object is then filled and added below.
		data.hostid = logdata;
		data.identity = id;
		if(data.ShowDialog(this) == DialogResult.OK)
		{
			// Service name, login and password must be non-empty, and a type must be either
			// selected or typed. Otherwise the dialog's OK is ignored.
			if(data.servicename.Text != "" && data.logintext.Text != "" && data.passwordtext.Text != "")
			{
				if(data.servicetypebox.Text != "" || data.servicetypename.Text != "")
				{
					logdata.ServiceName = data.servicename.Text;
					// A newly typed type name takes precedence over the combo box choice.
					if(data.servicetypename.Text != "")
					{
						logdata.ServiceType = data.servicetypename.Text;
					}
					else
					{
						logdata.ServiceType = data.servicetypebox.Text;
					}					
					logdata.Login = System.Text.Encoding.UTF8.GetBytes(data.logintext.Text);
					logdata.Password = System.Text.Encoding.UTF8.GetBytes(data.passwordtext.Text);
					logdata.ServiceDescription = data.servicedescription.Text;
					id.AddLoginData(logdata);
					//save
					id.SaveIdentity();
					FillOutLoginDataTypesInTreeView();
					FillOutIdData();
				}
			}
		}
		data.Dispose();
		data = null;
	}
	/// <summary>
	/// Removes every selected row's login data from the selected identity, then saves once and
	/// redraws. Any exception, including one from a missing identity selection, shows the "select
	/// an item" warning.
	/// </summary>
	private void DeleteLoginData()
	{
		try
		{
			ListView.SelectedIndexCollection sel = logdatadatalistview.SelectedIndices;
			if(sel.Count > 0)
			{
				if(MessageBox.Show(this,PelsaVoResourceManager.GetString("_Text_AreYouSure"),PelsaVoResourceManager.GetString("_Caption_DeletingLoginData"),MessageBoxButtons.OKCancel,MessageBoxIcon.Question) == DialogResult.OK)
				{
					PelsaVo.identity.Identity id = (PelsaVo.identity.Identity)idview.SelectedNode.Tag;
					// Selected indices are walked from last to first, removing each row's tagged
					// login data from the identity.
					for(int j = sel.Count - 1 ;j > -1;j--)
					{
						//find logdata
						PelsaVoLoginData logdata = (PelsaVoLoginData)logdatadatalistview.Items[sel[j]].Tag;
						if(id != null)
						{                  
							id.RemoveLoginData(logdata);
							//remove this logdata
						}
					}
					//save
					id.SaveIdentity();
					FillOutLoginDataTypesInTreeView();
					FillOutIdData();
				}
			}
			else
			{
				MessageBox.Show(this,PelsaVoResourceManager.GetString("_Text_YouMustSelectItem"),PelsaVoResourceManager.GetString("_Caption_NoItemSelected"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
			}
		}
		catch
		{
			MessageBox.Show(this,PelsaVoResourceManager.GetString("_Text_YouMustSelectItem"),PelsaVoResourceManager.GetString("_Caption_NoItemSelected"),MessageBoxButtons.OK,MessageBoxIcon.Warning);
		}
	}
	}
}
