/*
 * Accepts TCP connections on the loopback address, port 909, on a background thread, so only local
 * processes can connect, and passes each accepted socket to its own ListenerThread. InitListener
 * must run first to create the listener and store the identity manager; StartListener does nothing
 * while the listener is null. Each run of the listen loop creates one 2048-bit RSA key pair, and
 * every connection accepted during that run gets the same public and private key strings.
 * StopListener ends the loop by clearing the running flag and stopping the listener, which
 * unblocks the pending accept.
 */
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PelsaVo;
using PelsaVoStructures;
using PelsaVo.operations;
using PelsaVo.listener;
using PelsaVo.identity;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;


namespace PelsaVo.listener
{
    //Class that describes NetIDlistener and his speciffic operation
    //-------------------------------------------------------------------------
    //-------------------------------------------------------------------------
    public class NetIDlistener
    {
        /// <summary>
        /// Null until InitListener succeeds, and set back to null by StopListener.
        /// </summary>
        private System.Net.Sockets.TcpListener listener= null;
        /// <summary>
        /// Set true by the listen thread once its key pair exists; cleared by StopListener or when
        /// the listen thread fails outside the accept step.
        /// </summary>
        public bool _isrunning = false;

        //Thread used when listening to clients
        private System.Threading.Thread thread;

        //RSA
        private PelsaVo.identity.IdentityManagement _idmanagement;
        /// <summary>
        /// RSA keys as XML from ToXmlString, filled when the listen loop starts; the private form
        /// also holds the private parameters.
        /// </summary>
        private string _PublicKey = null;
        private string _PrivateKey = null;


        //Constructor
        //-------------------------------------------------------------------------
        public NetIDlistener()
        {

        }

        //Initialise listener not to listen yet..
        //------------------------------------------------------------------------
        public void InitListener(PelsaVo.identity.IdentityManagement idmanagement)
        {

            // Any failure here leaves listener null, so a later StartListener starts no thread.
            try
            {
                //create tcp listener for netidclient
                listener = new TcpListener(IPAddress.Loopback, 909);
                _idmanagement = idmanagement;

            }
            catch
            {
            }


        }

        //Start listening
        //-------------------------------------------------------------------------
        public void StartListener()
        {
            if (listener != null)
            {
                //Starting new thread with listening methods
                thread = new Thread(new ThreadStart(ListenLoop));
                thread.CurrentCulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true); thread.CurrentUICulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                thread.Priority = ThreadPriority.BelowNormal;
                thread.Start();
            }

        }

        //Stop Listener
        //------------------------------------------------------------------------
        public void StopListener()
        {
            _isrunning = false;
            listener.Stop();
            listener = null;
            // Waits at most 3000 ms for the listen thread to leave its loop.
            thread.Join(3000);

        }

        
        //------------------------------------------------------------------------
        //Listening methods, main working methods in whole program
        //------------------------------------------------------------------------

        //Starts listening and hands each established connection to a new ListenerThread,
        //then waits for the next connection
        private void ListenLoop()
        {
            try
            {
                RSACryptoServiceProvider RSAkey = new RSACryptoServiceProvider(2048);
                _PublicKey = RSAkey.ToXmlString(false);
                _PrivateKey = RSAkey.ToXmlString(true);
                _isrunning = true;

                listener.Start();

                Socket newclient = null;
                while (_isrunning)
                {
                    try
                    {
                        // Blocks until a client connects; once the listener is stopped this
                        // throws, the empty catch swallows it, and the loop then sees the cleared
                        // flag and exits.
                        newclient = listener.AcceptSocket();
                        ListenerThread thread = new ListenerThread(_idmanagement, newclient);

                        // Keys are assigned before StartReceiving so the connection thread has
                        // them from its start.
                        thread._PrivateKey = _PrivateKey;
                        thread._PublicKey = _PublicKey;

                        thread.StartReceiving();
                    }
                    catch { }
                }
            }
            catch
            {
                // Reached when key generation or listener.Start fails, for example when the port
                // is already in use.
                _isrunning = false;
            }
        }
    }
}
