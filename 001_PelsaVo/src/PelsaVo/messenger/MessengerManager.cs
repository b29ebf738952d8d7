/*
 * Signs a local Messenger client in on a low-priority background thread, using values fetched from
 * a server. LogInToMessenger builds a ServerOperation, generates its keys and starts the worker
 * running Perform. Perform acts only when a Messenger window exists and the status is offline. It
 * then connects, fetches a public key and logs in to the server, and passes the first two
 * attribute values to Messenger's Signin.
 */
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MessengerAPI;
using netidconnectionbridge;

namespace PelsaVo.messenger
{
	public class MessengerManager
	{
		private MessengerClass messenger = null;
		public bool isrunning = false;
		private Thread _workthread=null;
		/// <summary>
		/// Created and given keys in LogInToMessenger before the worker starts, because Perform
		/// uses it without checking for null.
		/// </summary>
		ServerOperation sop = null;


		private bool running = false;

		public MessengerManager()
		{
		}

		public void LogInToMessenger()
		{
            try
            {
                // The running flag is set before the worker starts, so a second call while it
                // works starts no other thread and leaves its ServerOperation alone.
                if (running == false)
                {
                    running = true;
                    sop = new ServerOperation();
                    sop.GenerateKeys();
                    _workthread = new Thread(new ThreadStart(Perform));
                    _workthread.CurrentCulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                    _workthread.CurrentUICulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true);

                    _workthread.Priority = ThreadPriority.Lowest;
                    _workthread.Start();
                }
            }
            catch { }
		}

		public void Perform()
		{
            running = true;
			try
			{
				messenger = new MessengerAPI.MessengerClass();

				// Only go on if Messenger is running and we're signed out.
				if(messenger.Window != null && messenger.MyStatus == MISTATUS.MISTATUS_OFFLINE)
				{
                    try
                    {
                        // Each step runs only if the one before returned true; the disconnect
                        // below still runs whenever the connection succeeded.
                        if (sop.ConnectToServer())
                        {
                            if (sop.GetPublicKey(true))
                            {
                                if (sop.Login("[.NetPassport]"))
                                {
                                    // Now sign in.
                                    messenger.Signin(0, sop.GetAttributeValue(0), sop.GetAttributeValue(1));
                                }
                            }
                            sop.DisconectFromServer();
                        }
                    }
                    catch 
                    { 
                        // If any server step throws, the connection is closed here instead.
                        sop.DisconectFromServer(); 
                    }
				}
			}
			catch
			{
			}
            // Clearing the flag on every exit, even after a swallowed exception, lets a later
            // LogInToMessenger call start a fresh attempt.
            running = false;
            messenger = null;
        }

	}

}
