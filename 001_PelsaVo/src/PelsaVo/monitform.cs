using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The hidden window that hosts the wnddisp watching console windows, and logs in to the
    /// watched console window through a CheckingWndThread.
    /// </summary>
    public class monitform : Form
    {
        public bool ignorenextcall = false;
        public wnddisp wnddisp1;
        private string _PublicKey;
        private string _PrivateKey;

        public monitform()
        {
            this.wnddisp1 = new wnddisp();
            this.Controls.Add(this.wnddisp1);
            this.ShowInTaskbar = false;
            this.Text = "monitform";
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            _PublicKey = rsa.ToXmlString(false);
            _PrivateKey = rsa.ToXmlString(true);
        }

        public void StartWndProcessing()
        {
            // The window is never shown; its handle lets the checking threads reach the clipboard
            // through it.
            this.CreateHandle();
            try
            {
                wnddisp1.StartWndProcessing();
            }
            catch
            {
            }
        }

        public void StopWndProcessing()
        {
            try
            {
                wnddisp1.StopWndProcessing();
            }
            catch
            {
            }
        }

        public void LogInToConsoleLogin()
        {
            StartChecking();
        }

        public void LogInToConsolePassword()
        {
            StartChecking();
        }

        /// <summary>
        /// Logs in to the watched console window: a CheckingWndThread gets the login data for
        /// its title and has them typed into it.
        /// </summary>
        private void StartChecking()
        {
            string title;
            try
            {
                title = wnddisp.GetWindowTextDLL();
            }
            catch
            {
                return;
            }
            if (title == null || title == "") return;
            CheckingWndThread checking = new CheckingWndThread(_PublicKey, _PrivateKey, title, wnddisp1.Handle, this);
            checking.TryConnect();
        }

        public void GetTextToClipInv(string text)
        {
            this.Invoke(new GetTextToClipBoard(this.GetTextToClip), new object[] { text });
        }

        public void ClearClipboardInv()
        {
            this.Invoke(new ClearWndClipBoard(this.ClearClipboard));
        }

        private void GetTextToClip(string text)
        {
            Clipboard.SetDataObject(text, true);
        }

        private void ClearClipboard()
        {
            Clipboard.SetDataObject("", true);
        }
    }
}
