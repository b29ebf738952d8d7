using System.Threading;
using System.Windows.Forms;
using MessengerAPI;
using netidconnectionbridge;

namespace PelsaVo.messenger
{
    /// <summary>
    /// Stores the login data of the account the running Messenger shows, with the password the
    /// user types, under the service "[.NetPassport]" that MessengerManager logs in with. It goes
    /// to the listener through the bridge, as a plug-in's typed login data does, so the user
    /// confirms the saving there.
    /// </summary>
    public class MsnSaveData
    {
        public Thread workthread = null;

        public void SaveMessengerData()
        {
            MessengerClass messenger = new MessengerClass();
            if (messenger.Window == null || messenger.MySigninName == "") return;
            string account = messenger.MySigninName;
            AddPersonaData ask = new AddPersonaData();
            ask.Text = "Messenger password of " + account;
            ask.enteredvalue.UseSystemPasswordChar = true;
            if (ask.ShowDialog() != DialogResult.OK) return;
            string password = ask.enteredvalue.Text;
            workthread = new Thread(delegate() { Save(account, password); });
            workthread.CurrentCulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true);
            workthread.CurrentUICulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true);
            workthread.Start();
        }

        private void Save(string account, string password)
        {
            ServerOperation sop = new ServerOperation();
            try
            {
                sop.GenerateKeys();
                if (sop.ConnectToServer() && sop.GetPublicKey(true))
                {
                    sop.NewServerCommand();
                    sop.AddCommandName("savelogindata");
                    sop.AddCommandAttribute("servicename", "[.NetPassport]");
                    sop.AddCommandAttribute("servicetype", "application");
                    sop.AddCommandAttribute("username", account);
                    sop.AddCommandAttribute("password", password);
                    sop.SendCommandAndCheck();
                }
            }
            catch
            {
            }
            sop.DisconectFromServer();
        }
    }
}
