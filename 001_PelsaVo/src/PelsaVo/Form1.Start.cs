using System;
using System.Drawing;
using System.Windows.Forms;
using PelsaVo.Configuration;
using PelsaVo.Globalization;
using PelsaVo.identity;

namespace PelsaVo
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		public bool LoggedIn = false;
		public bool remoteaccess = false;
		/// <summary>
		/// "trial" while the balloon that offers registration is shown, else "none".
		/// </summary>
		public string notifyiconstate = "none";
		public PelsaVo.messenger.MessengerManager mngr = null;
		private toolbandinstaller installer;

		/// <summary>
		/// The start: the configuration, the identities' management with its notify window, the
		/// listener on 127.0.0.1:909, the console window watching, the timers, the help
		/// installer and the Maxthon check. The log-in follows when the window is shown.
		/// </summary>
		public Form1()
		{
			InitializeComponent();
			// Mono finalizes a disposed NotifyIcon that showed a balloon, once its window system
			// is gone, and the program then fails as it exits.
			this.Disposed += delegate { GC.SuppressFinalize(this.notifyIcon1); };
			this.notifyIcon1.Icon = new Icon(AppDomain.CurrentDomain.BaseDirectory + "Appdisabled.ico");
			this.Icon = this.notifyIcon1.Icon;
			_configuration = new PelsaVoConfiguration();
			_configuration.LoadConf();
			idmanagement = new IdentityManagement();
			idmanagement.GetHost(this);
			idmanagement.CreateNotifyWnd();
			StartListenerThread();
			wnddispform = new monitform();
			wnddispform.StartWndProcessing();
			sourcetimer.Enabled = true;
			servertimer.Enabled = true;
			pointertimer.Enabled = true;
			pingtimer.Enabled = true;
			conntimer.Enabled = true;
			installer = new toolbandinstaller();
			installer.host = this;
			installer.StartChecking();
			TryInstallMaxthonPlugin();
		}

		/// <summary>
		/// Logs in where identities exist; otherwise offers to create a user, shows the tutorial
		/// and then the log-in. The update and expiry checks follow the log-in.
		/// </summary>
		private void Form1_Shown(object sender, EventArgs e)
		{
			if (_configuration.CheckLocations())
			{
				LogIn();
			}
			else if (CreateNewUser())
			{
				firstruntutorials frt = new firstruntutorials();
				frt.ShowDialog(this);
				LogIn();
			}
			timer1.Enabled = true;
		}

		/// <summary>
		/// Shows the selected identity's connection state; callable from any thread.
		/// </summary>
		public void InvUpdateIDStatus()
		{
			if (!this.IsHandleCreated) return;
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new UpdateIDStatus(this.InvUpdateIDStatus));
				return;
			}
			Identity id = GetSelectedIdentity();
			pistatus.Text = id != null ? id.Status : "";
		}

		/// <summary>
		/// Refreshes the identity panels; callable from any thread.
		/// </summary>
		public void InvUpdateIDInterface()
		{
			if (!this.IsHandleCreated) return;
			if (this.InvokeRequired)
			{
				this.BeginInvoke(new UpdateIDInterface(this.InvUpdateIDInterface));
				return;
			}
			FillOutIdData();
		}

		/// <summary>
		/// While no identity has a PelsaVo number, the tray balloon offers the registration.
		/// </summary>
		public void CheckPelsaVoValidation()
		{
			foreach (Identity id in idmanagement._IdentityList)
			{
				if (id.PelsaVoNumber != null && id.PelsaVoNumber != "") return;
			}
			if (idmanagement._IdentityList.Count > 0)
			{
				// Showing a balloon closes the one before, whose closing clears the state.
				notifyIcon1.ShowBalloonTip(5000, PelsaVoResourceManager.GetString("_Text_NetIValidation"), PelsaVoResourceManager.GetString("_Text_RegisterPelsaVoNumber"), ToolTipIcon.Info);
				notifyiconstate = "trial";
			}
		}

		/// <summary>
		/// Asks the web service to activate the program for the selected identity's number; the
		/// user is told when it is refused.
		/// </summary>
		public bool ActivateProgram()
		{
			Identity id = GetSelectedIdentity();
			bool activated = false;
			try
			{
				PelsaVo.netidwebupdater1.PelsaVoUpdater updater = new PelsaVo.netidwebupdater1.PelsaVoUpdater();
				activated = updater.ActivateProgram(id != null && id.PelsaVoNumber != null ? id.PelsaVoNumber : "");
				updater.Dispose();
			}
			catch
			{
			}
			if (!activated)
			{
				MessageBox.Show(this, PelsaVoResourceManager.GetString("_Text_ActivationRefused"), PelsaVoResourceManager.GetString("_Caption_Identity"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			return activated;
		}
	}
}
