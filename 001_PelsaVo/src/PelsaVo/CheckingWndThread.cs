/*
 * Fetches a login and password for one module from a server on a worker thread and passes them to
 * a target window. The five-argument constructor sets the key pair on the ServerOperation.
 * TryConnect starts StartWorkerThread, which connects, gets the server key and logs in with the
 * module name. It then places each value on the clipboard through the host form before a native
 * call on the window.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using netidconnectionbridge;

namespace PelsaVo
{
    public sealed class CheckingWndThread
    {
        public Thread workthread;
        ServerOperation sop;
        public string modulename;
        public IntPtr windowhandle;
        public monitform host;
        string _PrivateKey;
        string _PublicKey;

        [DllImport("wndbridge.dll", EntryPoint = "WndBridge_FillWindowLogin")]
        public static extern bool WndBridge_FillWindowLogin(IntPtr hWnd);
        [DllImport("wndbridge.dll", EntryPoint = "WndBridge_FillWindowPass")]
        public static extern bool WndBridge_FillWindowPass(IntPtr hWnd);

        public void TryConnect()
        {
            workthread = new Thread(new ThreadStart(this.StartWorkerThread));
            workthread.CurrentCulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true);
            workthread.CurrentUICulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true);
            workthread.Priority = ThreadPriority.BelowNormal;
            workthread.Start();
        }

        /// <summary>
        /// Leaves sop and every other field unset, so the other constructor is needed before
        /// TryConnect or Disconnect do any work.
        /// </summary>
        public CheckingWndThread()
        {
        }
        

        public CheckingWndThread(string PubKey, string PrivKey, string modulename, IntPtr wndhandle, monitform host)
        {
            _PrivateKey = PrivKey;
            _PublicKey = PubKey;
            this.modulename = modulename;
            windowhandle = wndhandle;
            this.host=host;
            sop = new ServerOperation();
            sop.SetCryptPrivateKey(PrivKey);
            sop.SetCryptPublicKey(PubKey);
        }

        public void Disconnect()
        {
            try
            {
                // Repeats the disconnect call every 20 ms until the session reports closed; any
                // exception ends the loop and is ignored.
                while (sop.IsConnected())
                {
                    sop.DisconectFromServer();
                    Thread.Sleep(20);
                }
            }
            catch { }
            if (workthread != null)
            {
                try
                {
                    workthread.Abort();
                    workthread = null;
                }
                catch { };
            }
        }
        public void StartWorkerThread()
        {
            try
            {
                if (sop.ConnectToServer())
                    if (sop.GetPublicKey(true))
                        if (sop.Login(this.modulename))
                        {
                            // Attribute 0 is used as the login and 1 as the password. Each value
                            // replaces the clipboard just before its native call, so the login
                            // call must finish before the password is placed; a failure in one
                            // step does not stop the next.
                            string loginf = sop.GetAttributeValue(0);
                            string pas = sop.GetAttributeValue(1);
                            try
                            {
                                host.GetTextToClipInv(loginf);
                                WndBridge_FillWindowLogin(windowhandle);
                            }
                            catch { }
                            try
                            {
                                host.GetTextToClipInv(pas);
                                WndBridge_FillWindowPass(windowhandle);
                            }
                            catch { }
                            // The clipboard is cleared once both values are used, and the session
                            // is closed afterwards whether or not login succeeded.
                            host.ClearClipboardInv();
                            host.ignorenextcall = true;
                        }

            }
            catch { };
            sop.DisconectFromServer();
        }
    }
}
