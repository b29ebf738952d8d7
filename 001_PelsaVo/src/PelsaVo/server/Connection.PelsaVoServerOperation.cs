/*
 * Runs the client side of one TCP session with a server on the fixed port 1975. It connects by
 * host name, falling back to an address looked up from a domain. It then exchanges RSA public keys
 * and cipher choices. After that every request is an XML command, wrapped in an XML transport that
 * is encrypted and signed, and sent followed by an `</EOT>` marker. A dedicated receive thread
 * rebuilds the incoming messages. It either hands a reply to the one caller blocked in SendData,
 * through the shared Response and Sending fields, or passes a server-initiated command to the
 * identity on a fresh thread. Callers must run ConnectToServer, then GetPublicKey, then Login or
 * LoginFromFile before any other command, and Disconect clears all of this state so the sequence
 * can start over.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Globalization;
using System.Management;
using System.Drawing;

namespace PelsaVo.server
{
    /// <summary>
    /// One instance owns one socket plus the threads that serve it: a receive thread, a timeout
    /// thread for each pending request, and a short-lived thread for each request the server
    /// pushes. The public request methods all share one pattern: build a command, pass it through
    /// PrepareTrasport, send it with SendData, then parse the reply with ParseTransport or
    /// ParseRequest. They report failure as null, false or DateTime.MinValue instead of throwing,
    /// with the exceptions noted on each method.
    /// </summary>
    public class ServerOperation
    {
        /// <summary>
        /// The non-null state of this socket is the only thing IsConnected tests. Disconect sets it
        /// back to null, which is also what ends the wait loop in SendData after a timeout.
        /// </summary>
        public Socket _worksocket;
        /// <summary>
        /// This key pair is held as RSA XML strings. The public half goes to the server in
        /// GetPublicKey; the private half decrypts each incoming envelope and signs each outgoing
        /// transport.
        /// </summary>
        private string _PublicKey;
        private string _PrivateKey;

        // Information about the server encryption method nad key
        private string _ServerPublicKey = "";
        /// <summary>
        /// These cipher choices are copied from the server's GetPublicKey reply. They only come
        /// into play once _ServerPublicKey is non-empty, because that field alone switches
        /// PrepareTrasport and ParseTransport between plain and encrypted transports.
        /// </summary>
        private PelsaVoStructures.AsymCryptMethod _ServerAsymetricCryptMethod;
        private PelsaVoStructures.CryptMethod _ServerSymetricCryptMethod;

        // Operation on socket
        private int sended = 0;
        /// <summary>
        /// This is the handoff slot between the receive thread and SendData. SendData clears it to
        /// null before sending and polls until it is filled. Receive stores either the raw bytes of
        /// the reply transport or the UTF-8 bytes of "ERR" when the connection fails.
        /// </summary>
        private byte[] Response = null;
        /// <summary>
        /// The flag is true from the moment SendData sends a request until Receive sees a transport
        /// marked as a response. Only while it is true is an incoming response treated as the reply
        /// to that request; anything else goes to ParseServerRequest.
        /// </summary>
        public bool Sending = false;
        // Thread for message listening
        private Thread receivethread;
        // statuses
        private bool isloggedin = false;
        // parrent object for querrying and manipulating identity - when loged in
        public PelsaVo.identity.Identity hostid = null;

        // Bytes received after the end of the last message: the start of the next one
        private byte[] pending = null;

        // it was failed to reach request
        public bool threadcounterfailed = false;

        // timer thread
        private Thread TimerThread = null;
        /// <summary>
        /// Setting this flag makes the running TimerCheckingStart loop return within about 80 ms
        /// without setting threadcounterfailed.
        /// </summary>
        private bool stoptimerthread = false;

        /// <summary>
        /// This lock lets only one SendData request be in flight at a time, so the single Response
        /// slot can never be claimed by two callers.
        /// </summary>
        private object thisLock = new Object();

        /// <summary>
        /// Initialize protocol class for new keys
        /// </summary>
        public ServerOperation()
        {
            // Create RSA public and private keys for communicating with the specific server
            System.Security.Cryptography.RSACryptoServiceProvider Key = new System.Security.Cryptography.RSACryptoServiceProvider(2048);
            // The constructor makes a fresh 2048-bit pair. ToXmlString(false) exports the modulus
            // and exponent only, while ToXmlString(true) also includes the private parameters that
            // decryption and signing need.
            this._PublicKey = Key.ToXmlString(false);
            this._PrivateKey = Key.ToXmlString(true);
        }

        /// <summary>
        /// Initialize prtocol class with old keys which are implied
        /// </summary>
        /// <param name="publickey"></param>
        /// <param name="privatekey"></param>
        public ServerOperation(string publickey, string privatekey)
        {
            // The strings are stored without any check. A malformed key only shows up later, when
            // signing or decrypting fails and the failure is swallowed into a null transport
            // payload.
            this._PrivateKey = privatekey;
            this._PublicKey = publickey;
        }

        /// <summary>
        /// Disconects from server
        /// </summary>
        public void Disconect()
        {
            // Each stage has its own try block, so a failure in one, such as a socket the peer has
            // already closed, does not skip the resets that follow.
            try
            {
                if (this._worksocket != null)
                {
                    // The ShutDown command has to go out while the socket is still open, so it
                    // comes before Shutdown and Close.
                    this.ShutDown();
                    this._worksocket.Shutdown(SocketShutdown.Both);
                    this._worksocket.Close();
                    this._worksocket = null;
                }
            }
            catch { }
            try
            {
                // The receive thread gets 200 ms to leave its loop. When Disconect runs on that
                // same thread, as it does from StartProcessing, the join just waits out its
                // timeout.
                receivethread.Join(200);
            }
            catch { }
            try
            {
                // The stop flag is set before the Join so that it still takes effect when
                // TimerThread is null. In that case Join throws, the catch runs, and the two
                // resets after it are skipped.
                stoptimerthread = true;
                TimerThread.Join(100);
                TimerThread = null;
                threadcounterfailed = false;
            }
            catch { }
            // Clearing _ServerPublicKey sends the next connection back to unencrypted transports
            // until GetPublicKey runs again. Clearing pending throws away any partial message left
            // over from the old socket.
            Sending = false;
            isloggedin = false;
            receivethread = null;
            pending = null;
            _ServerPublicKey = "";
            // Nofify UI that we are disconnected
            if (hostid != null)
            {
                // The status strings "NotConnected", "Connecting" and "Connected" are the only
                // values this class ever writes to hostid.Status.
                hostid.Status = "NotConnected";
            }
        }

        /// <summary>
        /// Test whether the socket is connected
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // This reports only that a socket object exists; it does not check whether the
                // peer is still there. Receive relies on CheckisConnected for that.
                if (this._worksocket != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Test bhether protocol is loged in as client
        /// </summary>
        public bool IsLogged
        {
            get
            {
                // This becomes true only through a successful Login or LoginFromFile, and
                // Disconect and every failed login set it back to false.
                return isloggedin;
            }
        }

        /// <summary>
        /// Tries to connect to server
        /// </summary>
        /// <param name="ServerName">IP of server</param>
        /// <param name="Domain">Domain for reconnecting to new server - this will try to connect both</param>
        /// <returns>True if connection is success - otherwise false</returns>
        public bool ConnectToServer(string ServerName, string Domain)
        {
            // Disconnect if it is connected
            try
            {
                // Any earlier session is torn down first, so stale keys, the pending bytes and the
                // old threads never carry over into the new socket.
                this.Disconect();
            }
            catch { }
            // Notify UI that we are connecting
            if (hostid != null)
            {
                hostid.Status = "Connecting";
            }
            // First try the ip from identity file
            try
            {
                // The first attempt uses ServerName directly. If that name resolves but no socket
                // connects, the else branch tries the domain. If resolving or connecting throws,
                // control jumps to the outer catch and the second domain attempt further down.
                this._worksocket = this.ConnectSocket(ServerName, 1975);
                if (this._worksocket != null)
                {
                    // The receive thread is started only after _worksocket is set, because
                    // StartProcessing reads that field as soon as it runs. Its culture is built
                    // from the name BriviniaUiCulture.GetCutlure returns, with user overrides
                    // turned on.
                    receivethread = new Thread(new ThreadStart(this.StartProcessing));
                    receivethread.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                    receivethread.CurrentUICulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                    receivethread.Start();
                    return true;
                }
                else
                {
                    // Try domain
                    try
                    {
                        // CheckDomain turns the domain into a server address. The updater is
                        // disposed straight away because only that single string is needed from
                        // it.
                        PelsaVo.netidwebupdater1.PelsaVoUpdater netidwebupdater = new PelsaVo.netidwebupdater1.PelsaVoUpdater();
                        string serverip = netidwebupdater.CheckDomain(Domain);
                        netidwebupdater.Dispose();
                        netidwebupdater = null;
                        // An empty result or the loopback address counts as no server, so the code
                        // never tries to connect to the local machine.
                        if (serverip != "" && serverip != "127.0.0.1")
                        {
                            this._worksocket = this.ConnectSocket(serverip, 1975);
                            if (this._worksocket != null)
                            {
                                receivethread = new Thread(new ThreadStart(this.StartProcessing));
                                receivethread.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                                receivethread.CurrentUICulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                                receivethread.Start();
                                return true;
                            }
                        }
                    }
                    catch { }
                    // Notify UI that we are discconnected
                    if (hostid != null)
                    {
                        hostid.Status = "NotConnected";
                    }
                    // This return means neither the host name nor the domain produced a socket.
                    // The status was already set back to NotConnected just above.
                    return false;
                }
            }
            catch { }
            // Than try domain if it failed
            try
            {
                // This path runs only after the first attempt threw, for example on a DNS or
                // connect failure. It repeats the same domain lookup and the same checks.
                PelsaVo.netidwebupdater1.PelsaVoUpdater netidwebupdater = new PelsaVo.netidwebupdater1.PelsaVoUpdater();
                string serverip = netidwebupdater.CheckDomain(Domain);
                netidwebupdater.Dispose();
                netidwebupdater = null;
                if (serverip != "" && serverip != "127.0.0.1")
                {
                    this._worksocket = this.ConnectSocket(serverip, 1975);
                    if (this._worksocket != null)
                    {
                        receivethread = new Thread(new ThreadStart(this.StartProcessing));
                        receivethread.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                        receivethread.CurrentUICulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                        receivethread.Start();
                        return true;
                    }
                }
            }
            catch { }
            // Notify UI that we are discconnected
            if (hostid != null)
            {
                hostid.Status = "NotConnected";
            }
            // The method reaches this point when every route failed. The caller gets false and the
            // UI shows NotConnected.
            return false;
        }

        /// <summary>
        /// Connects to supplied host and port
        /// </summary>
        /// <param name="server">IP of the host to connect</param>
        /// <param name="port">Port of the soket</param>
        private Socket ConnectSocket(string server, int port)
        {
            // The name is resolved and the method tries each returned address in order. It returns
            // the first socket that reports Connected, or null when the address list is empty. A
            // refused or unreachable address makes Connect throw, and that exception passes out to
            // ConnectToServer's catch.
            Socket s = null;
            IPHostEntry hostEntry = null;
            // Get host related information.
            hostEntry = Dns.GetHostEntry(server);
            // Loop through the AddressList to obtain the supported AddressFamily. This is to avoid an exception that 
            // occurs when the host IP Address is not compatible with the address family 
            // (typical in the IPv6 case).
            foreach (IPAddress address in hostEntry.AddressList)
            {
                // The socket is built from the endpoint's own address family, so an IPv6 entry in
                // the list gets an IPv6 socket instead of failing on an IPv4 one.
                IPEndPoint ipe = new IPEndPoint(address, port);
                Socket tempSocket = new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                tempSocket.Connect(ipe);
                if (tempSocket.Connected)
                {
                    s = tempSocket;
                    break;
                }
                else
                {
                    continue;
                }
            }
            return s;
        }

        /// <summary>
        /// Tries to send anything over the socket
        /// </summary>
        /// <returns>true if the socket is still connected</returns>
        private bool CheckisConnected()
        {
            // Probes the link by sending zero bytes in non-blocking mode. Success, or the Winsock
            // would-block error, counts as connected; any other SocketException counts as broken.
            // The original blocking mode is saved first and restored on every path.
            bool old_state = _worksocket.Blocking;
            try
            {
                byte[] tmp = new byte[1];
                _worksocket.Blocking = false;
                // A zero-length send carries no data, so the server's stream is untouched; only
                // the socket's error state is checked.
                _worksocket.Send(tmp, 0, SocketFlags.None);
                _worksocket.Blocking = old_state;
                return true;
            }
            catch (SocketException e)
            {
                // 10035 is Winsock's would-block code. The send could not finish right away, but
                // the connection is still up.
                if (e.NativeErrorCode.Equals(10035))
                {
                    _worksocket.Blocking = old_state;
                    return true;
                }
                else
                {
                    _worksocket.Blocking = old_state;
                    return false;
                }
            }
            finally
            {
                // The finally block restores the mode again even when an exception other than a
                // SocketException escapes, which the catch above does not handle.
                _worksocket.Blocking = old_state;
            }
        }

        /// <summary>
        /// Initialize receiving of data - After receivng starts recursive
        /// </summary>
        private void StartProcessing()
        {
            try
            {
                // The receive loop reads one framed message per Receive call. It stops when
                // Receive returns false or when the socket stops reporting Connected, and then
                // tears the session down. If _worksocket is already null, the condition throws and
                // the catch ends the thread without calling Disconect.
                while (this._worksocket.Connected)
                {
                    if (!this.Receive())
                    {
                        break;
                    }
                }
                // Disconect runs here on the receive thread itself. Its Join on receivethread
                // therefore just waits out the timeout.
                this.Disconect();
            }
            catch { }
        }

        /// <summary>
        /// Counts is the response received after we sended a command
        /// </summary>
        public void TimerCheckingStart()
        {
            // Runs on its own low-priority thread for each request. It sets threadcounterfailed if
            // nothing stops it within about 30 seconds, which is roughly 375 naps of 80 ms.
            // SendData polls that flag and sets stoptimerthread once a reply arrives.
            DateTime starttime = DateTime.Now;
            TimeSpan diff = new TimeSpan(0, 0, 0);
            threadcounterfailed = false;
            // The loop compares the Seconds component of the elapsed time, and it always hits 30
            // before that component wraps at 60.
            while (diff.Seconds < 30)
            {
                Thread.Sleep(80);
                diff = DateTime.Now - starttime;
                if (stoptimerthread)
                {
                    return;
                }
            }
            // This flag is what makes the waiting SendData give up and disconnect.
            threadcounterfailed = true;
        }

        /// <summary>
        /// Receive response from the server - if the response is empty it is consider dead connection it shuts down the connection
        /// </summary>
        /// <returns></returns>
        private bool Receive()
        {
            // Reads from the socket until a complete message, ended by the 6-byte `</EOT>` marker,
            // is in hand. It then routes that message and returns true. Returning false tells
            // StartProcessing to disconnect; before that, Response is set to "ERR" so that any
            // waiting SendData wakes up.
            if (this._worksocket != null)
            {
                // Try to parse
                try
                {
                    int i;
                    int _i = 0;
                    // Start with what came after the marker of the message before
                    byte[] tmp = this.pending ?? new byte[0];
                    // Leftover bytes from the previous read seed this message. If they already
                    // hold a full marker, the read loop below is skipped and that message is
                    // handled without touching the socket.
                    this.pending = null;
                    // Each socket read fills at most 1023 bytes of this scratch buffer, which is
                    // reused for every chunk.
                    byte[] bytes = new byte[1023];
                    // The search uses ASCII decoding because it maps each byte to exactly one
                    // character. The index it finds is therefore also a byte offset into tmp,
                    // which UTF-8 decoding would not promise for multi-byte text.
                    int endoftransport = Encoding.ASCII.GetString(tmp).IndexOf("</EOT>");
                    // Count the time for retrieving the answer
                    DateTime timestart = DateTime.MinValue;
                    // This string holds one chunk at a time and is used only to strip the
                    // `</Ping>` markers out of it.
                    string dummystr = "";
                    // Receive the data
                    while (endoftransport < 0 && _i < 10240000)
                    {
                        // The loop runs until the marker is found or more than 10240000 bytes have
                        // been gathered. In the second case the bytes collected so far are parsed
                        // as they stand.
                        i = this._worksocket.Receive(bytes, bytes.Length, SocketFlags.None);
                        // A read of zero bytes starts a clock on the first occurrence. Once more
                        // than 25 seconds have passed since then, or once CheckisConnected reports
                        // a broken link, the method fails.
                        if (i < 1)
                        {
                            // Test whether we have some access to the internet
                            if (timestart == DateTime.MinValue)
                            {
                                timestart = DateTime.Now;
                            }
                            else
                            {
                                TimeSpan diff = DateTime.Now - timestart;
                                // This compares the Seconds component of the elapsed time, as
                                // TimerCheckingStart does.
                                if (diff.Seconds > 25)
                                {
                                    this.Response = Encoding.UTF8.GetBytes("ERR");
                                    // connection failed - shut down
                                    return false;
                                }
                            }
                            // The probe runs on every empty read, so a dead link is usually found
                            // before the 25-second limit.
                            if (!CheckisConnected())
                            {
                                this.Response = Encoding.UTF8.GetBytes("ERR");
                                // connection failed - shut down
                                return false;
                            }
                        }
                        // Parse received data
                        dummystr = "";
                        // When i is zero, as after an empty read, this decodes to an empty string
                        // and the copy steps below add nothing.
                        dummystr = Encoding.UTF8.GetString(bytes, 0, i);
                        if (dummystr.IndexOf("</Ping>") > -1)
                        {
                            // Every `</Ping>` (7 characters) is cut out before the bytes are kept.
                            // The cleaned text is then re-encoded over the buffer and i becomes
                            // its length. For example, a 20-byte chunk `<a>` + `</Ping>` +
                            // `</Ping>` + `<b>` becomes `<a><b>`, and i drops from 20 to 6.
                            for (; dummystr.IndexOf("</Ping>") > -1; dummystr = dummystr.Remove(dummystr.IndexOf("</Ping>"), 7)) ;
                            i = Encoding.UTF8.GetBytes(dummystr, 0, dummystr.Length, bytes, 0);
                        }
                        // The running byte total only feeds the size cap on the read loop.
                        _i += i;
                        // The arrays are rebuilt on each chunk, with the old bytes first and the
                        // new chunk after them.
                        byte[] oldtmp = tmp;
                        tmp = new byte[oldtmp.Length + i];
                        oldtmp.CopyTo(tmp, 0);
                        Array.Copy(bytes, 0, tmp, oldtmp.Length, i);
                        // The marker may be split between two reads: look for it from the end of the data before
                        int from = Math.Max(0, oldtmp.Length - 5);
                        // The search starts 5 bytes before the old end, so a marker split across
                        // two reads is still found. For example, with 100 old bytes, from is 95.
                        // If the marker begins at byte 98, it is found at 3 in the substring, and
                        // adding 95 gives 98.
                        endoftransport = Encoding.ASCII.GetString(tmp, from, tmp.Length - from).IndexOf("</EOT>");
                        // The offset is added back so that endoftransport is an index into tmp,
                        // not into the substring.
                        if (endoftransport > -1) endoftransport += from;
                    }
                    // The marker is missing only when the size cap ended the loop. In that case
                    // the whole buffer is parsed and nothing is kept for later.
                    if (endoftransport > -1)
                    {
                        // Keep the bytes after the marker for the next message
                        if (endoftransport + 6 < tmp.Length)
                        {
                            // Continuing the example, with 110 bytes and the marker at 98, the
                            // bytes from 104 up to 110 are six bytes that begin the next message.
                            this.pending = new byte[tmp.Length - endoftransport - 6];
                            Array.Copy(tmp, endoftransport + 6, this.pending, 0, this.pending.Length);
                        }
                        // The buffer is cut at the marker, so tmp holds only the serialized
                        // transport, without `</EOT>`.
                        Array.Resize(ref tmp, endoftransport);
                    }

                    // The transport is decrypted here only to read its Response flag. The raw tmp,
                    // not this object, is what goes to SendData, so the caller parses and decrypts
                    // it a second time.
                    PelsaVoStructures.PelsaVoTransport transport = ParseTransport(tmp);
                    // A transport is taken as the pending reply only when both conditions hold. A
                    // reply that arrives after SendData has given up, or an unprompted server
                    // request, goes to ParseServerRequest instead.
                    if (this.Sending && transport.Response)
                    {
                        this.Sending = false;
                        this.Response = tmp;
                    }
                    else
                    {
                        // Server-initiated commands are handed off to another thread, so that
                        // handling one never blocks the reading of the next message.
                        this.ParseServerRequest(transport);
                    }
                    transport = null;
                    return true;
                }
                catch
                {
                    // Any exception while reading or parsing ends the session. Setting Response to
                    // "ERR" wakes a waiting SendData, which will not be able to parse those three
                    // bytes as a transport.
                    this.Response = Encoding.UTF8.GetBytes("ERR");
                    // connection failed - shut down
                    return false;
                }
            }
            else
            {
                this.Response = Encoding.UTF8.GetBytes("ERR");
                // connection failed - shut down
                return false;
            }
        }

        /// <summary>
        /// Starts a thread for parsing of the request
        /// </summary>
        /// <param name="transport"></param>
        private void ParseServerRequest(PelsaVoStructures.PelsaVoTransport transport)
        {
            try
            {
                // Each pushed request gets its own thread with the same culture settings as the
                // receive thread. Several such threads can therefore call into hostid at the same
                // time.
                Thread parserequest = new Thread(new ParameterizedThreadStart(this.StartOperation));
                parserequest.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                parserequest.CurrentUICulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                parserequest.Start(transport);
            }
            catch { }
        }


        /// <summary>
        /// Starts the thread for parsing of the server request
        /// </summary>
        private void StartOperation(object transport)
        {
            // Data has already been decrypted by ParseTransport. If decryption failed, Data is
            // null, ParseCommand returns an empty command, and the checks below drop it without a
            // word.
            PelsaVoStructures.PelsaVoServerCommand command = this.ParseCommand(((PelsaVoStructures.PelsaVoTransport)transport).Data);
            // Check whether we have any PelsaVoServerCommand in the request
            if (command != null && command.Command != null && command.Command.Length > 0)
            {
                // A request that arrives before hostid is attached is thrown away.
                if (hostid != null)
                {
                    hostid.PerformServerReceiveOperation(command);
                }
            }
        }

        /// <summary>
        /// Sends data to server
        /// </summary>
        /// <param name="data">Data to send</param>
        /// <returns></returns>
        private byte[] SendData(byte[] data)
        {
            // The lock is held for the whole round trip, so a second caller waits here until the
            // first has its reply or has timed out.
            lock (thisLock)
            {
                if (this._worksocket != null)
                {
                    try
                    {
                        // Check whether we sent something
                        if (data != null)
                        {
                            // Wait for ending previous transport
                            while (this.Sending)
                            {
                                // This inner wait exists for the case where Sending is still true
                                // from an earlier exchange. Only the receive thread clears it,
                                // when a response transport arrives.
                                Thread.Sleep(50);
                            }
                            // Response is cleared before the send so that a stale "ERR" or an old
                            // reply cannot be mistaken for this request's answer.
                            this.Sending = true;
                            this.Response = null;
                            // The body and the marker go out as two separate sends. Receive on the
                            // other side searches across read boundaries, so the split does not
                            // matter there.
                            this.sended = this._worksocket.Send(data);
                            this._worksocket.Send(Encoding.UTF8.GetBytes("</EOT>"));
                            // wait for answer
                            // Before every send determine whether the session with it is already finished
                            if (TimerThread != null)
                            {
                                // A leftover timer thread from an earlier request gets 20 ms to
                                // finish before it is replaced. Its flags are reset next, so the
                                // new timer starts clean.
                                TimerThread.Join(20);
                                TimerThread = null;
                            }
                            this.threadcounterfailed = false;
                            stoptimerthread = false;
                            // The timer is started after the send, so the roughly 30-second limit
                            // counts from the moment the request leaves.
                            TimerThread = new Thread(new ThreadStart(this.TimerCheckingStart));
                            TimerThread.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                            TimerThread.CurrentUICulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
                            TimerThread.Priority = ThreadPriority.Lowest;
                            TimerThread.Start();
                            // The loop ends on a reply, on an "ERR" written by Receive, or when
                            // Disconect nulls the socket. The socket is nulled either by the
                            // receive thread or by the timeout branch below.
                            while (this.Response == null && this.IsConnected)
                            {
                                // if we reached 30 seconds we know that some problem is occured with the comunication
                                // return null and shut down
                                if (this.threadcounterfailed)
                                {
                                    // On timeout the timer is stopped and the session is torn
                                    // down. Because IsConnected then turns false, the loop exits
                                    // on its next check and the method returns "ERR".
                                    stoptimerthread = true;
                                    TimerThread.Join(100);
                                    TimerThread = null;
                                    this.threadcounterfailed = false;
                                    receivethread.Join(50);
                                    this.Disconect();
                                }
                                Thread.Sleep(50);
                            }
                            // Stop the thread for Counterfailed
                            if (TimerThread != null)
                            {
                                // This branch runs after a normal reply. It stops the
                                // still-running timer so that it cannot set threadcounterfailed
                                // during the next request.
                                stoptimerthread = true;
                                TimerThread.Join(30);
                                TimerThread = null;
                                threadcounterfailed = false;
                            }
                            // The reply is taken out of Response and the slot is cleared, so the
                            // next request starts with nothing in it.
                            if (this.Response != null)
                            {
                                // get the response
                                byte[] tmp = this.Response;
                                this.Response = null;
                                return tmp;
                            }
                            // Reaching this point means the socket went away without a reply. The
                            // "ERR" bytes do not parse as a transport, so callers see an empty
                            // transport and fail their checks.
                            return Encoding.UTF8.GetBytes("ERR");
                        }
                    }
                    catch { return null; }
                }
                // Null comes back when there is no socket, when data is null, or when a send
                // throws. All of these paths still release the lock.
                return null;
            }
        }

        /// <summary>
        /// Prepare serialized command for communication with the server
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private byte[] PreparePelsaVoServerCommand(PelsaVoStructures.PelsaVoServerCommand comm)
        {
            try
            {
                // The command is serialized to XML through a StreamWriter, and closing that writer
                // flushes the text into the stream before the buffer is read. Any serialization
                // failure returns null, and PrepareTrasport passes null straight on.
                XmlSerializer serializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoServerCommand));
                MemoryStream memstream = new MemoryStream();
                TextWriter writer = new StreamWriter(memstream);
                serializer.Serialize(writer, comm);
                // Closing the writer also closes memstream, but the buffer is still read from it
                // on the next line.
                writer.Close();
                return memstream.GetBuffer();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Command server to shut down connection with identity - command is send when registration of identity fails
        /// </summary>
        public void ShutDown()
        {
            // Sends the ShutDown command directly on the socket. It does not go through SendData,
            // so it neither takes the lock nor waits for a reply, and Disconect can call it even
            // while another request is waiting.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "ShutDown";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            try
            {
                // The command goes through PrepareTrasport first, so it is encrypted whenever a
                // key exchange has happened. If there is no socket, the send throws into the empty
                // catch.
                this._worksocket.Send(reqdata);
                this._worksocket.Send(Encoding.UTF8.GetBytes("</EOT>"));
            }
            catch { }
        }

        /// <summary>
        /// Login as a client from a remote computer with the specific AccessFile
        /// </summary>
        /// <param name="pass">unsecured password</param>
        /// <param name="passtype">password type</param>
        /// <param name="netidnumber">identity pelsavo number</param>
        /// <returns>PelsaVoServerAttribute array</returns>
        public PelsaVoStructures.PelsaVoServerAttribute[] RemoteAccessLogin(byte[] pass, string passtype, string netidnumber, string regcode, bool isstore)
        {
            try
            {
                // Sends five attributes in a fixed order: number, passtype, password, registercode
                // and isstore. It returns every attribute of a reply whose command name matches
                // "remotelogin" ignoring case. It returns null on no reply, on a different
                // command, on an empty list, or on any exception.
                PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                comm.Command = "remotelogin";
                // number
                PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
                attr.RequestedField = "number";
                attr.ReturnField = Encoding.UTF8.GetBytes(netidnumber);
                // passtype
                PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
                attr1.RequestedField = "passtype";
                attr1.ReturnField = Encoding.UTF8.GetBytes(passtype);
                // password
                PelsaVoStructures.PelsaVoServerAttribute attr2 = new PelsaVoStructures.PelsaVoServerAttribute();
                attr2.RequestedField = "password";
                // The password bytes are sent just as the caller supplied them. Their only
                // protection is the transport encryption, which applies only after GetPublicKey.
                attr2.ReturnField = pass;
                // regcode
                PelsaVoStructures.PelsaVoServerAttribute attr3 = new PelsaVoStructures.PelsaVoServerAttribute();
                attr3.RequestedField = "registercode";
                attr3.ReturnField = Encoding.UTF8.GetBytes(regcode);
                // isstore
                PelsaVoStructures.PelsaVoServerAttribute attr4 = new PelsaVoStructures.PelsaVoServerAttribute();
                attr4.RequestedField = "isstore";
                // bool.ToString produces "True" or "False", and that text is what the server
                // receives.
                attr4.ReturnField = Encoding.UTF8.GetBytes(isstore.ToString());

                comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[5];
                comm.Attributes[0] = attr;
                comm.Attributes[1] = attr1;
                comm.Attributes[2] = attr2;
                comm.Attributes[3] = attr3;
                comm.Attributes[4] = attr4;
                byte[] data = this.PreparePelsaVoServerCommand(comm);
                byte[] reqdata = this.PrepareTrasport(data);
                if (reqdata != null)
                {
                    byte[] response = this.SendData(reqdata);
                    if (response != null)
                    {
                        PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                        // ParseRequest never returns null; it gives an empty command instead. So
                        // the null test on Command is what catches an undecryptable or unparsable
                        // reply.
                        if (command.Command != null && command.Command.ToLower() == "remotelogin")
                        {
                            if (command.Attributes != null && command.Attributes.Length > 0)
                            {
                                return command.Attributes;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Get all certificates and cryptomethods from remote identity only
        /// </summary>
        /// <param name="netidnumber"></param>
        /// <returns></returns>
        public PelsaVoStructures.PelsaVoServerAttribute[] RemoteAccessLoginBegin(string netidnumber)
        {
            try
            {
                // This is the one-attribute first step before RemoteAccessLogin. It sends only the
                // number and returns all attributes of a "remoteloginbegin" reply, or null.
                PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                comm.Command = "remoteloginbegin";
                // number
                PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
                attr.RequestedField = "number";
                attr.ReturnField = Encoding.UTF8.GetBytes(netidnumber);
                // build command
                comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[1];
                comm.Attributes[0] = attr;
                byte[] data = this.PreparePelsaVoServerCommand(comm);
                byte[] reqdata = this.PrepareTrasport(data);
                if (reqdata != null)
                {
                    byte[] response = this.SendData(reqdata);
                    if (response != null)
                    {
                        PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                        if (command.Command != null && command.Command.ToLower() == "remoteloginbegin")
                        {
                            if (command.Attributes != null && command.Attributes.Length > 0)
                            {
                                return command.Attributes;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Get Brivinia current status from remote identity - brivinia was hijacked / brivinia was not hijacked
        /// </summary>
        /// <returns>True if Brivinia was hijacked / false if Brivinia was not hijacked</returns>
        public bool GetBriviniaStatus()
        {
            try
            {
                // The result is inverted: any payload containing "OK" gives false, and every
                // failure, including no connection, gives true. Callers therefore get true
                // whenever the status cannot be confirmed.
                PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                comm.Command = "getbriviniastatus";
                byte[] data = this.PreparePelsaVoServerCommand(comm);
                byte[] reqdata = this.PrepareTrasport(data);
                if (reqdata != null)
                {
                    byte[] response = this.SendData(reqdata);
                    if (response != null)
                    {
                        PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                        // The check tests whether "OK" appears anywhere in the decrypted payload,
                        // not for an exact match, as every OK-style method here does. A null Data
                        // from failed decryption becomes an empty string.
                        if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                        {
                            return false;
                        }
                    }
                }
            }
            catch { }
            // This line is reached both on a reply without "OK" and on any exception.
            return true;
        }

        /// <summary>
        /// Updates identity
        /// </summary>
        /// <returns>New identity file</returns>
        public byte[] UpdateIdentity()
        {
            try
            {
                // Asks for a new identity file and returns the raw bytes of the first attribute of
                // an "updateidentity" reply.
                PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                comm.Command = "updateidentity";
                byte[] data = this.PreparePelsaVoServerCommand(comm);
                byte[] reqdata = this.PrepareTrasport(data);
                if (reqdata != null)
                {
                    byte[] response = this.SendData(reqdata);
                    if (response != null)
                    {
                        PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                        if (command.Command != null && command.Command.ToLower() == "updateidentity")
                        {
                            if (command.Attributes != null && command.Attributes.Length > 0)
                            {
                                // Only attribute 0 is read; any further attributes in the reply
                                // are ignored.
                                return command.Attributes[0].ReturnField;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Check whether identity need update
        /// </summary>
        /// <returns>updatetime</returns>
        public DateTime CheckUpdateIdentityTime()
        {
            try
            {
                // The request is "checkupdateidentitytime", but the expected reply command is
                // "updateidentitytime". The two names differ on purpose in this exchange.
                PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                comm.Command = "checkupdateidentitytime";
                byte[] data = this.PreparePelsaVoServerCommand(comm);
                byte[] reqdata = this.PrepareTrasport(data);
                if (reqdata != null)
                {
                    byte[] response = this.SendData(reqdata);
                    if (response != null)
                    {
                        PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                        if (command.Command != null && command.Command.ToLower() == "updateidentitytime")
                        {
                            if (command.Attributes != null && command.Attributes.Length > 0)
                            {
                                // DateTime.Parse reads the text with the calling thread's culture,
                                // so the server's date format must be one that culture accepts. A
                                // parse failure lands in the catch and returns MinValue.
                                return DateTime.Parse(System.Text.Encoding.UTF8.GetString(command.Attributes[0].ReturnField));
                            }
                        }
                    }
                }
            }
            catch { }
            // DateTime.MinValue stands for no answer. Callers cannot tell a failed request from an
            // unreadable date.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Checks the connection whether it is alive
        /// </summary>
        /// <returns>true if alive</returns>
        public bool Ping()
        {
            try
            {
                // Sends a ping as an ordinary request and waits for a reply containing "OK". This
                // is separate from the `</Ping>` markers that Receive strips out of the stream.
                PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                comm.Command = "ping";
                byte[] data = this.PreparePelsaVoServerCommand(comm);
                byte[] reqdata = this.PrepareTrasport(data);
                if (reqdata != null)
                {
                    byte[] response = this.SendData(reqdata);
                    if (response != null)
                    {
                        PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                        if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            // A failed ping tears the session down. The caller has to go through ConnectToServer
            // and GetPublicKey again before sending anything else.
            this.Disconect();
            return false;
        }

        /// <summary>
        /// Gets the PelsaVo certificate from remote PelsaVo
        /// </summary>
        /// <returns></returns>
        public PelsaVoStructures.PelsaVoCertificate GetPelsaVoCertificate()
        {
            // This method has no outer try. An exception in PrepareTrasport or SendData's setup is
            // still caught inside those methods, and the deserialization below has its own catch.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "getnetidcertificate";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    if (command.Command != null && command.Command.ToLower() == "netidcertificate")
                    {
                        try
                        {
                            // Attribute 0 must hold the XML of a PelsaVoCertificate. A missing
                            // attribute or bad XML throws inside the try and returns null.
                            MemoryStream mem = new MemoryStream(command.Attributes[0].ReturnField);
                            XmlSerializer ser = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoCertificate));
                            TextReader read = new StreamReader(mem);
                            PelsaVoStructures.PelsaVoCertificate cert = (PelsaVoStructures.PelsaVoCertificate)ser.Deserialize(read);
                            read.Close();
                            mem.Close();
                            return cert;
                        }
                        catch 
                        {
                        }
                        return null;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Gets timestamp from server
        /// </summary>
        /// <returns></returns>
        public DateTime GetTimeStamp()
        {
            // The reply must be named "timestamp", and its first attribute must hold date text
            // that the calling thread's culture can parse. MinValue means failure.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "gettimestamp";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    if (command.Command != null && command.Command.ToLower() == "timestamp")
                    {
                        try
                        {
                            // A missing attribute list throws inside the try, just as a bad date
                            // does, so both return MinValue.
                            return DateTime.Parse(System.Text.Encoding.UTF8.GetString(command.Attributes[0].ReturnField));
                        }
                        catch
                        {
                        }
                        return DateTime.MinValue;
                    }
                }
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Sends the confirmation that Brivinia was hijacked on receiving machine
        /// </summary>
        /// <param name="result">true if Brivinia is found during comunication</param>
        /// <returns>true if success</returns>
        public bool SendConfirmBrivinia(bool result)
        {
            // The single "confirm" attribute carries the text "confirmbrivinia:ok" or
            // "confirmbrivinia:err", depending on result.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "confirmbrivinia";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "confirm";
            if (result)
            {
                attr.ReturnField = Encoding.UTF8.GetBytes("confirmbrivinia:ok");
            }
            else
            {
                attr.ReturnField = Encoding.UTF8.GetBytes("confirmbrivinia:err");
            }
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends a command to the receiver device
        /// </summary>
        /// <param name="commandname"></param>
        /// <returns></returns>
        public bool SendCommandToReceiver(string commandname, string netidnumber)
        {
            // Unlike the other commands, the attribute's RequestedField carries the target number
            // and ReturnField carries the command name.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "sendcommandtoreceiver";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = netidnumber;
            attr.ReturnField = Encoding.UTF8.GetBytes(commandname);
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the rejected pointers
        /// </summary>
        /// <returns>List of rejected pointer attributes</returns>
        public System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute> GetRejectedPointers()
        {
            // The reply layout is this: attribute 0 holds a decimal count n, followed by n pointer
            // attributes. For example, "2" returns attributes 1 and 2. A count of zero gives null.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "getrejectedpointers";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    if (command.Command != null && command.Command.ToLower() == "rejectedpointers")
                    {
                        // There is no try here. Non-numeric count text, or a count larger than the
                        // attributes that follow, throws out of the method to the caller.
                        int nums = int.Parse(Encoding.UTF8.GetString(command.Attributes[0].ReturnField));
                        if (nums > 0)
                        {
                            System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute> rejpointers = new System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute>();
                            for (int i = 0; i < nums; i++)
                            {
                                rejpointers.Add(command.Attributes[i + 1]);
                            }
                            return rejpointers;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the rejected pointer back to server
        /// </summary>
        /// <param name="RejectedPointers">Number AdditionalInfo</param>
        public bool RejectPointers(System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute> RejectedPointers, string netidnumber)
        {
            // Attribute 0 names the identity by number, and the caller's pointer attributes follow
            // unchanged from index 1. A null list throws right away.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "rejectreceivepointer";
            // The array is sized to the list's Count plus one slot for the number attribute.
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[RejectedPointers.Count + 1];
            // number
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "number";
            attr.ReturnField = Encoding.UTF8.GetBytes(netidnumber);
            comm.Attributes[0] = attr;
            for (int i = 0; i < RejectedPointers.Count; i++)
            {
                comm.Attributes[i + 1] = RejectedPointers[i];
            }
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Get permision pointers
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute> GetPermisionPointers()
        {
            // The reply uses the same layout as GetRejectedPointers, but the command name must be
            // "pointers". A count of zero or any other command gives null, and a bad count throws
            // to the caller.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "getpermisionpointer";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    if (command.Command != null && command.Command.ToLower() == "pointers")
                    {
                        int nums = int.Parse(Encoding.UTF8.GetString(command.Attributes[0].ReturnField));
                        if (nums > 0)
                        {
                            System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute> pointers = new System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute>();
                            for (int i = 0; i < nums; i++)
                            {
                                pointers.Add(command.Attributes[i + 1]);
                            }
                            return pointers;
                        }
                    }
                }
            }
            return null;
        }

        // Copy other machines login data for future logins
        public bool CopyPermisionPointer(byte[] logindata, string netidnumber)
        {
            // Sends the number and the raw login data as two attributes. The result is true only
            // when the reply payload contains "OK".
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "makepermisionpointer";
            // netidnumber
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "netidnumber";
            attr.ReturnField = Encoding.UTF8.GetBytes(netidnumber);
            // data
            PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr1.RequestedField = "data";
            attr1.ReturnField = logindata;
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[2];
            comm.Attributes[0] = attr;
            comm.Attributes[1] = attr1;
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Gets the copied data
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute> GetCopiedData()
        {
            // The reply uses the counted layout, under the command name "copieddata". Attribute 0
            // holds the count and the data entries follow.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "getcopieddata";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    if (command.Command != null && command.Command.ToLower() == "copieddata")
                    {
                        int nums = int.Parse(Encoding.UTF8.GetString(command.Attributes[0].ReturnField));
                        if (nums > 0)
                        {
                            System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute> data1 = new System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute>();
                            for (int i = 0; i < nums; i++)
                            {
                                data1.Add(command.Attributes[i + 1]);
                            }
                            return data1;
                        }
                    }
                }
            }
            return null;
        }

        public bool CopyLoginData(byte[] logindata, string netidnumber)
        {
            // Builds the same two attributes as CopyPermisionPointer and differs only in the
            // command name.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "copylogindata";
            // netidnumber
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "netidnumber";
            attr.ReturnField = Encoding.UTF8.GetBytes(netidnumber);
            // data
            PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr1.RequestedField = "data";
            attr1.ReturnField = logindata;
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[2];
            comm.Attributes[0] = attr;
            comm.Attributes[1] = attr1;
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Gets the list of client public keys
        /// </summary>
        /// <param name="netidnumbers">netidnumber</param>
        /// <returns>returns: netidnumber - public key</returns>
        public System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute> GetClientPublicKey(System.Collections.Generic.List<string> netidnumbers)
        {
            // An empty list returns null without touching the network. Otherwise the request
            // mirrors the counted reply layout: a "num" attribute holding the count, then one
            // "number" attribute for each identity.
            if (netidnumbers.Count > 0)
            {
                PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
                comm.Command = "getclientpublickey";
                // For three numbers the array has four slots: index 0 holds the count "3", and
                // indexes 1 to 3 hold the numbers.
                comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[netidnumbers.Count + 1];
                PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
                attr.RequestedField = "num";
                attr.ReturnField = Encoding.UTF8.GetBytes(netidnumbers.Count.ToString());
                comm.Attributes[0] = attr;
                for (int i = 0; i < netidnumbers.Count; i++)
                {
                    PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
                    attr1.RequestedField = "number";
                    attr1.ReturnField = Encoding.UTF8.GetBytes(netidnumbers[i]);
                    comm.Attributes[i + 1] = attr1;
                }
                byte[] data = this.PreparePelsaVoServerCommand(comm);
                byte[] reqdata = this.PrepareTrasport(data);
                if (reqdata != null)
                {
                    byte[] response = this.SendData(reqdata);
                    if (response != null)
                    {
                        PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                        if (command.Command != null && command.Command.ToLower() == "clientpublickey")
                        {
                            // The reply count is trusted as sent, so it may differ from how many
                            // numbers were requested.
                            int nums = int.Parse(Encoding.UTF8.GetString(command.Attributes[0].ReturnField));
                            if (nums > 0)
                            {
                                System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute> data1 = new System.Collections.Generic.List<PelsaVoStructures.PelsaVoServerAttribute>();
                                for (int i = 0; i < nums; i++)
                                {
                                    data1.Add(command.Attributes[i + 1]);
                                }
                                return data1;
                            }
                        }
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Change the password for local login to identity
        /// </summary>
        /// <param name="newpassword">unsecured new password</param>
        /// <returns>true if success</returns>
        public bool ChangePassword(string newpassword)
        {
            // The new password goes as UTF-8 text. Call this only after GetPublicKey, so that
            // PrepareTrasport encrypts the transport.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "ChangePassword";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "password";
            attr.ReturnField = Encoding.UTF8.GetBytes(newpassword);
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the AccessFile from connected server
        /// </summary>
        /// <returns>byte information about the AccessFile</returns>
        public byte[] GetAccessFile()
        {
            // The reply command must be exactly "AccessFile", with matching case. Its attribute 0
            // is returned as raw bytes. A matching reply with no attributes throws to the caller.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "GetAccessFile";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    // Unlike the remote-login methods, this comparison is case-sensitive.
                    if (command.Command == "AccessFile")
                    {
                        return command.Attributes[0].ReturnField;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sends public key to the connected server
        /// </summary>
        /// <param name="PublicKey">Public key as XmlString</param>
        /// <returns>true if success</returns>
        public bool PutPublicKey(string PublicKey)
        {
            // Sends the given key text as a "Key" attribute. This is separate from the exchange in
            // GetPublicKey and does not change _ServerPublicKey.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "PutPublicKey";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "Key";
            attr.ReturnField = Encoding.UTF8.GetBytes(PublicKey);
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Check whether supplied number is available on connected server
        /// </summary>
        /// <param name="number">prefferd number</param>
        /// <returns>true if success</returns>
        public bool CheckNumberAvailable(string number)
        {
            // True only when the reply payload contains "OK". No reply, an undecryptable reply, or
            // any other text gives false.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "checknumberavailable";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "number";
            attr.ReturnField = Encoding.UTF8.GetBytes(number);
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (response != null)
                    {
                        if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets available domains on the server
        /// </summary>
        /// <returns>string array with domains</returns>
        public string[] GetAvailableDomains()
        {
            // The reply must be exactly "domains" and uses the counted layout. Each domain is
            // decoded from UTF-8 into a slot of the returned array.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "getdomains";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    if (command.Command == "domains")
                    {
                        // Non-numeric count text, or too few attributes after it, throws to the
                        // caller.
                        int nums = int.Parse(Encoding.UTF8.GetString(command.Attributes[0].ReturnField));
                        if (nums > 0)
                        {
                            string[] data1 = new string[nums];
                            for (int i = 0; i < nums; i++)
                            {
                                data1[i] = Encoding.UTF8.GetString(command.Attributes[i + 1].ReturnField);
                            }
                            command = null;
                            comm = null;
                            return data1;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Extends the registration code to connected server
        /// </summary>
        /// <param name="registercode"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool ExtendActivation(string registercode, PelsaVo.identity.Identity id)
        {
            // On an "ExtendOK" reply, the text of attribute 0 is handed to the given identity as
            // its new expiry before the method returns true.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "ExtendRegistration";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "RegisterCode";
            attr.ReturnField = Encoding.UTF8.GetBytes(registercode);
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[1];
            comm.Attributes[0] = attr;
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    if (command.Command == "ExtendOK")
                    {
                        // This runs on the calling thread. The reply must carry at least one
                        // attribute, or the indexing throws to the caller.
                        id.EnterNewExpiredDate(Encoding.UTF8.GetString(command.Attributes[0].ReturnField));
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Backup data to PelsaVo
        /// </summary>
        /// <param name="data">Data to backup</param>
        /// <param name="brivinia">Brivinia sing</param>
        /// <param name="hash">Hash</param>
        /// <returns>true if success</returns>
        public bool BackupData(byte[] data, byte[] brivinia, byte[] hash)
        {
            // Sends the data and hash attributes, plus a third "brivinia" attribute only when
            // brivinia is not null. True means the reply payload contains "OK".
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "BackupData";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "BackupData";
            attr.ReturnField = data;
            PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr1.RequestedField = "hash";
            attr1.ReturnField = hash;
            // The array is sized to the attributes actually present, so the server sees either two
            // or three entries and never an empty slot.
            if (brivinia != null)
            {
                PelsaVoStructures.PelsaVoServerAttribute attr2 = new PelsaVoStructures.PelsaVoServerAttribute();
                attr2.RequestedField = "brivinia";
                attr2.ReturnField = brivinia;
                comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[3];
                comm.Attributes[0] = attr;
                comm.Attributes[1] = attr1;
                comm.Attributes[2] = attr2;
            }
            else
            {
                comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[2];
                comm.Attributes[0] = attr;
                comm.Attributes[1] = attr1;
            }
            // Unlike most methods here, this checks for a serialization failure up front instead
            // of relying on PrepareTrasport to pass the null along.
            byte[] data1 = this.PreparePelsaVoServerCommand(comm);
            if (data1 != null)
            {
                byte[] reqdata = this.PrepareTrasport(data1);
                if (reqdata != null)
                {
                    try
                    {
                        byte[] response = this.SendData(reqdata);
                        if (response != null)
                        {
                            PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                            if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                            {
                                return true;
                            }
                        }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Registration of Brivinia
        /// </summary>
        /// <param name="netidnumber">number</param>
        /// <param name="code">user entered code</param>
        /// <param name="registercode">unencrypted hash of users code</param>
        /// <param name="id">identity</param>
        /// <param name="host">host information</param>
        /// <param name="mail">email of user</param>
        /// <param name="ver">version of user</param>
        /// <returns>Access file if success, otherwise null</returns>
        public byte[] Register(string netidnumber, string code, string registercode, PelsaVo.identity.Identity id, PelsaVoStructures.PelsaVoAuthHost host, string mail, string ver)
        {
            // Sends five attributes: Code, RegisterCode, netidnumber, mail and ver. On a reply
            // carrying PelsaVoNumber, Password and AccessFile, it registers the identity locally
            // and returns the access file. Anything less returns null.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "Register";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "Code";
            attr.ReturnField = Encoding.UTF8.GetBytes(code);
            PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr1.RequestedField = "RegisterCode";
            attr1.ReturnField = Encoding.UTF8.GetBytes(registercode);
            PelsaVoStructures.PelsaVoServerAttribute attr2 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr2.RequestedField = "netidnumber";
            attr2.ReturnField = Encoding.UTF8.GetBytes(netidnumber);
            PelsaVoStructures.PelsaVoServerAttribute attr3 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr3.RequestedField = "mail";
            attr3.ReturnField = Encoding.UTF8.GetBytes(mail);
            PelsaVoStructures.PelsaVoServerAttribute attr4 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr4.RequestedField = "ver";
            attr4.ReturnField = Encoding.UTF8.GetBytes(ver);
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[5];
            comm.Attributes[0] = attr;
            comm.Attributes[1] = attr1;
            comm.Attributes[2] = attr2;
            comm.Attributes[3] = attr3;
            comm.Attributes[4] = attr4;
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            // The plain command bytes are dropped once they have been wrapped.
            data = null;
            if (reqdata != null)
            {
                try
                {
                    byte[] response = this.SendData(reqdata);
                    // A null reply is not checked here. ParseTransport catches it and returns an
                    // empty transport, so the text is "", the ERR test passes, and ParseRequest
                    // then yields an empty command that fails the checks below.
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]) != "ERR")
                    {
                        PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                        if (command.Command != null && command.Command != "" && command.Attributes != null && command.Attributes.Length > 0)
                        {
                            string returnnetidnumber = "";
                            byte[] returnpassword = null;
                            byte[] returnaccessfile = null;
                            string returnexpirationdate = "";
                            // Attributes are matched by exact, case-sensitive name. Unknown names
                            // are skipped, and if a name appears twice the later one wins.
                            for (int i = 0; i < command.Attributes.Length; i++)
                            {
                                switch (command.Attributes[i].RequestedField)
                                {
                                    case "PelsaVoNumber":
                                        returnnetidnumber = Encoding.UTF8.GetString(command.Attributes[i].ReturnField);
                                        break;
                                    case "Password":
                                        returnpassword = command.Attributes[i].ReturnField;
                                        break;
                                    case "AccessFile":
                                        returnaccessfile = command.Attributes[i].ReturnField;
                                        break;
                                    case "ExpirationDate":
                                        returnexpirationdate = Encoding.UTF8.GetString(command.Attributes[i].ReturnField);
                                        break;
                                }
                            }
                            // ExpirationDate is optional; it stays "" when the server omits it.
                            // The other three are required.
                            if (returnnetidnumber != "" && returnpassword != null && returnaccessfile != null)
                            {
                                id.Register(returnnetidnumber, returnpassword, host, returnexpirationdate);
                                return returnaccessfile;
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Begin Brivinia do the registration of Identity
        /// </summary>
        /// <returns>Bitmap of entrusted text</returns>
        public System.Drawing.Bitmap BeginRegister()
        {
            // Attribute 0 of a "RegisterData" reply must be encoded image bytes, and they are
            // loaded into a Bitmap.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "BeginRegister";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    if (command.Command == "RegisterData")
                    {
                        try
                        {
                            MemoryStream mem = new MemoryStream(command.Attributes[0].ReturnField);
                            // The MemoryStream is not disposed here, because a Bitmap built from a
                            // stream keeps reading from it for the Bitmap's lifetime.
                            return new Bitmap(mem, false);
                        }
                        catch 
                        {
                            return null;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get Identity File as byte array
        /// </summary>
        /// <returns>null if protocol is not loged</returns>
        public byte[] GetIdentity()
        {
            // Unlike its neighbours, this method passes reqdata on without a null check. SendData
            // returns null for null data, so the method still returns null.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "GetIdentity";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            // Any reply command with at least one attribute is accepted; the command name is not
            // checked.
            byte[] response = this.SendData(reqdata);
            if (response != null)
            {
                PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                if (command.Command != null && command.Attributes != null && command.Attributes.Length > 0)
                {
                    return command.Attributes[0].ReturnField;
                }
            }
            return null;
        }

        /// <summary>
        /// Unblock the registration from identity
        /// </summary>
        /// <returns>true if success</returns>
        public bool UnblockIdentity()
        {
            // True only when the reply payload contains "OK". This method and BlockIdentity are
            // built the same way apart from the command name.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "UnblockIdentity";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Block the registration from identity
        /// </summary>
        /// <returns>true if success</returns>
        public bool BlockIdentity()
        {
            // Same as UnblockIdentity, but with the "BlockIdentity" command.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "BlockIdentity";
            byte[] data = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(data);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Login from identity file
        /// </summary>
        /// <param name="data">AccessFile</param>
        /// <param name="number">entered identity PelsaVo number</param>
        /// <returns>LoginFromFileAttr</returns>
        public PelsaVoStructures.LoginFromFileAttr LoginFromFile(byte[] data, string number)
        {
            // Sends the access file bytes and the number. A matching "LoginFromFile" reply marks
            // the session as logged in and returns the decoded server details. Every other outcome
            // clears the login flag and disconnects.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "LoginFromFile";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "Data";
            attr.ReturnField = data;
            PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr1.RequestedField = "Number";
            attr1.ReturnField = Encoding.UTF8.GetBytes(number);
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[2];
            comm.Attributes[0] = attr;
            comm.Attributes[1] = attr1;
            byte[] comm1 = this.PreparePelsaVoServerCommand(comm);
            byte[] reqdata = this.PrepareTrasport(comm1);
            if (reqdata != null)
            {
                byte[] response = this.SendData(reqdata);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoServerCommand command = this.ParseRequest(response);
                    if (command.Command == "LoginFromFile" && command.Attributes != null && command.Attributes.Length > 0)
                    {
                        PelsaVoStructures.LoginFromFileAttr atr = new PelsaVoStructures.LoginFromFileAttr();
                        for (int i = 0; i < command.Attributes.Length; i++)
                        {
                            // Names are lower-cased before matching, so "Status" and "status" both
                            // count. Unknown names are ignored, and fields the reply leaves out
                            // keep their defaults.
                            switch (command.Attributes[i].RequestedField.ToLower())
                            {
                                case "number":
                                    atr.PelsaVoNumber = Encoding.UTF8.GetString(command.Attributes[i].ReturnField);
                                    break;
                                case "status":
                                    // The text must be something bool.Parse accepts, such as
                                    // "True" or "False". Anything else throws out of the method,
                                    // leaving isloggedin unchanged.
                                    atr.isblocked = bool.Parse(Encoding.UTF8.GetString(command.Attributes[i].ReturnField));
                                    break;
                                case "location":
                                    atr.serverip = Encoding.UTF8.GetString(command.Attributes[i].ReturnField);
                                    break;
                                case "domain":
                                    atr.serverdomain = Encoding.UTF8.GetString(command.Attributes[i].ReturnField);
                                    break;
                                case "url":
                                    atr.serverurl = Encoding.UTF8.GetString(command.Attributes[i].ReturnField);
                                    break;
                            }
                        }
                        // Login succeeds on the command name alone. Unlike Login, this does not
                        // change hostid.Status.
                        this.isloggedin = true;
                        return atr;
                    }
                }
            }
            // Any failure, including no reply, also drops the connection. A retry needs
            // ConnectToServer and GetPublicKey again.
            this.isloggedin = false;
            this.Disconect();
            return null;
        }

        /// <summary>
        /// Login to server
        /// </summary>
        /// <param name="username">Usernmae</param>
        /// <param name="password">Password</param>
        /// <returns>true if success</returns>
        public bool Login(string username, byte[] password)
        {
            // Sends the username and password bytes. A reply payload containing "OK" sets the
            // login flag and marks the UI Connected. Any other outcome clears the flag and
            // disconnects.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "Login";
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "username";
            attr.ReturnField = Encoding.UTF8.GetBytes(username);
            PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr1.RequestedField = "password";
            attr1.ReturnField = password;
            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[2];
            comm.Attributes[0] = attr;
            comm.Attributes[1] = attr1;
            byte[] req = this.PreparePelsaVoServerCommand(comm);
            if (req != null)
            {
                byte[] reqdata = this.PrepareTrasport(req);
                if (reqdata != null)
                {
                    byte[] response = this.SendData(reqdata);
                    // A null reply makes ParseTransport return an empty transport, so the test
                    // below fails and the session is torn down.
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).IndexOf("OK") > -1)
                    {
                        // Status is set only when an identity is attached. The login flag is set
                        // either way.
                        this.isloggedin = true;
                        if (this.hostid != null)
                        {
                            this.hostid.Status = "Connected";
                        }
                        return true;
                    }
                    else
                    {
                        this.isloggedin = false;
                        this.Disconect();
                        return false;
                    }
                }
            }
            else
            {
                // This branch covers a command that could not be serialized.
                this.isloggedin = false;
                this.Disconect();
                return false;
            }
            this.isloggedin = false;
            this.Disconect();
            return false;
        }

        /// <summary>
        /// Gets the public key from server
        /// </summary>
        /// <returns>true if success</returns>
        public bool GetPublicKey()
        {
            // This is the key exchange, and it must run after ConnectToServer and before any other
            // command. It sends the client's public key and the RSA2048 and AES256 choices, then
            // stores the server's key and methods from the reply. Missing any of the three
            // disconnects and returns false.
            PelsaVoStructures.PelsaVoServerCommand comm = new PelsaVoStructures.PelsaVoServerCommand();
            comm.Command = "GetPublicKey";
            // Public key
            PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
            attr.RequestedField = "PublicKey";
            // The public half only; the private key never leaves this object.
            attr.ReturnField = Encoding.UTF8.GetBytes(this._PublicKey);
            // Asymetric Crypt Method
            PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr1.RequestedField = "AsymetricCryptMethod";
            // Each cipher choice is sent as the decimal text of its enum value, and the reply's
            // choices are parsed back the same way.
            int num = (int)PelsaVoStructures.AsymCryptMethod.RSA2048;
            attr1.ReturnField = Encoding.UTF8.GetBytes(num.ToString());
            // Symetric Crypt Method
            PelsaVoStructures.PelsaVoServerAttribute attr2 = new PelsaVoStructures.PelsaVoServerAttribute();
            attr2.RequestedField = "SymetricCryptMethod";
            num = (int)PelsaVoStructures.CryptMethod.AES256;
            attr2.ReturnField = Encoding.UTF8.GetBytes(num.ToString());

            comm.Attributes = new PelsaVoStructures.PelsaVoServerAttribute[3];
            comm.Attributes[0] = attr;
            comm.Attributes[1] = attr1;
            comm.Attributes[2] = attr2;
            // The transport is built here instead of in PrepareTrasport, so the exchange is always
            // sent unencrypted and unsigned, whatever _ServerPublicKey holds.
            XmlSerializer xmlser = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoServerCommand));
            MemoryStream xmlstr = new MemoryStream();
            TextWriter xmlwr = new StreamWriter(xmlstr);
            xmlser.Serialize(xmlwr, comm);
            xmlwr.Close();
            // Wrap command into transport PelsaVoTransport
            PelsaVoStructures.PelsaVoTransport trans = new PelsaVoStructures.PelsaVoTransport();
            // The serialized command goes into Data as plain bytes, with no envelope or signature.
            trans.Data = xmlstr.GetBuffer();
            XmlSerializer xmlser1 = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoTransport));
            MemoryStream xmlstr1 = new MemoryStream();
            TextWriter xmlwr1 = new StreamWriter(xmlstr1);
            xmlser1.Serialize(xmlwr1, trans);
            xmlwr1.Close();

            byte[] request = xmlstr1.GetBuffer();
            if (request != null)
            {
                // The reply is parsed while _ServerPublicKey is still empty, so ParseTransport
                // does not try to decrypt it unless the reply carries an envelope.
                byte[] response = this.SendData(request);
                if (response != null)
                {
                    PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(response);
                    // A null Data becomes "". That passes this test, but ParseCommand(null) then
                    // yields an empty command, and the method falls through to the disconnect
                    // below.
                    if (Encoding.UTF8.GetString(transport.Data ?? new byte[0]).ToUpper() != "ERR")
                    {
                        PelsaVoStructures.PelsaVoServerCommand netidcommand = this.ParseCommand(transport.Data);
                        if (netidcommand.Command != null && netidcommand.Command != "")
                        {
                            bool foundasym = false;
                            bool foundsym = false;
                            for (int i = 0; i < netidcommand.Attributes.Length; i++)
                            {
                                switch (netidcommand.Attributes[i].RequestedField)
                                {
                                    case "Key":
                                        // The key is stored as soon as it is read. If the reply
                                        // turns out to be incomplete, the Disconect further down
                                        // clears it again.
                                        this._ServerPublicKey = Encoding.UTF8.GetString(netidcommand.Attributes[i].ReturnField);
                                        break;
                                    case "AsymetricCryptMethod":
                                        this._ServerAsymetricCryptMethod = (PelsaVoStructures.AsymCryptMethod)int.Parse(Encoding.UTF8.GetString(netidcommand.Attributes[i].ReturnField));
                                        foundasym = true;
                                        break;
                                    case "SymetricCryptMethod":
                                        this._ServerSymetricCryptMethod = (PelsaVoStructures.CryptMethod)int.Parse(Encoding.UTF8.GetString(netidcommand.Attributes[i].ReturnField));
                                        foundsym = true;
                                        break;
                                }
                            }
                            // Once this returns true, every later PrepareTrasport encrypts and
                            // signs, and every later ParseTransport decrypts.
                            if (this._ServerPublicKey != null && this._ServerPublicKey != "" && foundasym && foundsym)
                            {
                                return true;
                            }
                            else
                            {
                                this.Disconect();
                                return false;
                            }
                        }
                    }
                }
            }
            // This is the path for a failed send, an "ERR" payload, or an unparsable command.
            // Disconect also resets the negotiated key.
            this.Disconect();
            return false;
        }

        /// <summary>
        /// Parse Server Request
        /// </summary>
        /// <param name="request">Received Bytes</param>
        /// <returns>PelsaVoServerCommand</returns>
        private PelsaVoStructures.PelsaVoServerCommand ParseRequest(byte[] request)
        {
            // Parses twice: first the transport, which includes decryption, then the command in
            // its payload. The result is never null; an empty command with a null Command stands
            // for failure.
            PelsaVoStructures.PelsaVoTransport transport = this.ParseTransport(request);
            if (transport.Data != null && transport.Data.Length > 0)
            {
                return this.ParseCommand(transport.Data);
            }
            // Callers test Command for null, not the object itself, to catch this case.
            return new PelsaVoStructures.PelsaVoServerCommand();
        }

        /// <summary>
        /// Decrypts the PelsaVoTransport
        /// </summary>
        /// <param name="req">PelsaVoTransport</param>
        /// <returns>PelsaVoCommand or null if false</returns>
        private byte[] DecryptProtocol(PelsaVoStructures.PelsaVoTransport req)
        {
            // Checks the signature over the encrypted Data against the server's key. It then
            // recovers the symmetric key and IV by RSA-decrypting the envelope with the private
            // key, and decrypts Data with it. A null result means no key exchange yet, a missing
            // or bad signature, a method with no matching case, or an exception.
            try
            {
                if (this._ServerPublicKey != null && this._ServerPublicKey != "")
                {
                    // 1. Check the hash of the transport
                    if (req.Sign.Sign == null || req.Sign.Sign.Length == 0)
                    {
                        return null;
                    }
                    // Verification runs before any decryption, so a transport that fails it never
                    // reaches the RSA or AES step.
                    if (!ServerCryptography.VerifySignedDataSHA1RSA(this._ServerPublicKey, req.Data, req.Sign.Sign))
                    {
                        return null;
                    }
                    byte[] decryptionkey = null;
                    byte[] result = null;
                    // Both RSA sizes take the same call, because the key size comes from the
                    // private key itself.
                    switch (this._ServerAsymetricCryptMethod)
                    {
                        case PelsaVoStructures.AsymCryptMethod.RSA1024:
                            decryptionkey = ServerCryptography.DecryptRSA(req.Envelope.Data, this._PrivateKey);
                            break;
                        case PelsaVoStructures.AsymCryptMethod.RSA2048:
                            decryptionkey = ServerCryptography.DecryptRSA(req.Envelope.Data, this._PrivateKey);
                            break;
                    }
                    // The block size passed to DecryptRijandel must match the one PrepareTrasport
                    // used for this method, since the IV length taken from the envelope depends on
                    // it.
                    switch (this._ServerSymetricCryptMethod)
                    {
                        case PelsaVoStructures.CryptMethod.AES128:
                            result = ServerCryptography.DecryptRijandel(decryptionkey, req.Data, 128);
                            break;
                        case PelsaVoStructures.CryptMethod.AES256:
                            result = ServerCryptography.DecryptRijandel(decryptionkey, req.Data, 256);
                            break;
                    }
                    return result;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Parses Request to the PelsaVoServerCommand
        /// </summary>
        /// <param name="command">PelsaVo Server Command</param>
        /// <returns>Parsed PelsaVoServerCommand</returns>
        private PelsaVoStructures.PelsaVoServerCommand ParseCommand(byte[] command)
        {
            // Deserializes command XML. A null or unparsable input gives an empty command instead
            // of an exception, and the stream is closed on both paths.
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(command);
                // Deserialize the command from the input strem
                XmlSerializer serializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoServerCommand));
                PelsaVoStructures.PelsaVoServerCommand comm = (PelsaVoStructures.PelsaVoServerCommand)serializer.Deserialize(ms);
                ms.Close();
                return comm;
            }
            catch
            {
                // Close the stream
                if (ms != null)
                {
                    ms.Close();
                }
            }
            // This empty command is the failure value that ParseRequest and StartOperation check
            // for.
            return new PelsaVoStructures.PelsaVoServerCommand();
        }

        /// <summary>
        /// Parses request to PelsaVoTransport
        /// </summary>
        /// <param name="request">PelsaVo Transport</param>
        /// <returns>Parsed PelsaVoTransport</returns>
        private PelsaVoStructures.PelsaVoTransport ParseTransport(byte[] request)
        {
            // Deserializes the transport XML, then replaces Data with the decrypted payload when
            // needed. Any exception, including a null request or the three "ERR" bytes, returns an
            // empty transport whose Data is null.
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(request);
                // Deserialize the command from the input stream
                XmlSerializer serializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoTransport));
                PelsaVoStructures.PelsaVoTransport trans = (PelsaVoStructures.PelsaVoTransport)serializer.Deserialize(ms);
                ms.Close();
                // Decrypt envelope if is there; once the keys are exchanged, a transport without one is refused
                if (trans.Data != null && trans.Data.Length > 0 && ((trans.Envelope.Data != null && trans.Envelope.Data.Length > 0) || (this._ServerPublicKey != null && this._ServerPublicKey != "")))
                {
                    // A transport is decrypted when it carries an envelope or when keys have been
                    // exchanged. After the exchange, a transport sent without an envelope fails
                    // the signature check, and its Data becomes null.
                    trans.Data = this.DecryptProtocol(trans);
                }
                return trans;
            }
            catch
            {
                // Close the stream
                if (ms != null)
                {
                    ms.Close();
                }
            }
            // Callers read Data from this empty transport through `?? new byte[0]`, so they see an
            // empty string instead of a NullReferenceException.
            return new PelsaVoStructures.PelsaVoTransport();
        }

        /// <summary>
        /// Prepare PelsaVoServer Command for sending
        /// </summary>
        /// <param name="data">PelsaVoServerCommand</param>
        /// <returns>PelsaVoTransport</returns>
        private byte[] PrepareTrasport(byte[] data)
        {
            // Wraps serialized command bytes in a transport. Before the key exchange the payload
            // is stored as it is. After it, a fresh Rijndael key and IV encrypt the payload, the
            // key and IV are RSA-encrypted to the server, and the ciphertext is signed with the
            // client's private key.
            if (data != null)
            {
                PelsaVoStructures.PelsaVoTransport trans = new PelsaVoStructures.PelsaVoTransport();
                // check whether the key exchange ended
                // also check the actual keys
                byte[] encdata = null;
                // The same emptiness test as in ParseTransport decides whether to encrypt, so both
                // directions switch to encryption at the same moment.
                if (this._ServerPublicKey != null && this._ServerPublicKey != "")
                {
                    byte[] keyiv = null;
                    // Encrypt data with the AES
                    switch (this._ServerSymetricCryptMethod)
                    {
                        case PelsaVoStructures.CryptMethod.AES256:
                            // A 256-bit block gives a 32-byte IV, and with the 32-byte key the
                            // combined keyiv is 64 bytes.
                            System.Security.Cryptography.RijndaelManaged cryptomanaged = new System.Security.Cryptography.RijndaelManaged();
                            cryptomanaged.BlockSize = 256;
                            cryptomanaged.KeySize = 256;
                            cryptomanaged.GenerateKey();
                            cryptomanaged.GenerateIV();
                            // Merge two byte array into one
                            keyiv = PutArrayTogether(cryptomanaged.Key, cryptomanaged.IV);
                            // PutArrayTogether always returns an array, so this check always
                            // passes once the key and IV exist.
                            if (keyiv != null)
                            {
                                encdata = ServerCryptography.EncryptRijandel(keyiv, data, 256);
                            }
                            break;
                        case PelsaVoStructures.CryptMethod.AES128:
                            // A 128-bit block with a 256-bit key gives a 32-byte key plus a
                            // 16-byte IV, so keyiv is 48 bytes.
                            System.Security.Cryptography.RijndaelManaged cryptomanaged128 = new System.Security.Cryptography.RijndaelManaged();
                            cryptomanaged128.BlockSize = 128;
                            cryptomanaged128.KeySize = 256;
                            cryptomanaged128.GenerateKey();
                            cryptomanaged128.GenerateIV();
                            // Merge two byte array into one
                            keyiv = PutArrayTogether(cryptomanaged128.Key, cryptomanaged128.IV);
                            if (keyiv != null)
                            {
                                encdata = ServerCryptography.EncryptRijandel(keyiv, data, 128);
                            }
                            break;
                    }

                    // If the negotiated method has no case above, encdata stays null. The
                    // transport then goes out with null Data and no envelope or signature.
                    if (keyiv != null && encdata != null)
                    {
                        // This code relies on a new PelsaVoTransport already holding Envelope and
                        // Sign objects, because it writes into them directly.
                        trans.Envelope.Data = ServerCryptography.EncryptRSA(keyiv, _ServerPublicKey);
                        // Sign data
                        trans.Sign.HashType = PelsaVoStructures.HashTypes.SHA512;
                        // The signature covers the ciphertext, not the plaintext, which matches
                        // what DecryptProtocol verifies on the way in.
                        trans.Sign.Sign = ServerCryptography.SignDataSHA1RSA(this._PrivateKey, encdata);
                    }
                }
                else
                {
                    // Before the exchange the command XML goes out as plain bytes with an empty
                    // envelope and signature.
                    encdata = data;
                }
                trans.Data = encdata;
                // Serialize the transport
                XmlSerializer serializer = new XmlSerializer(typeof(PelsaVoStructures.PelsaVoTransport));
                MemoryStream memstream = new MemoryStream();
                TextWriter writer = new StreamWriter(memstream);
                serializer.Serialize(writer, trans);
                writer.Close();
                // The serialized transport is returned without the `</EOT>` marker; SendData and
                // ShutDown send the marker separately.
                return memstream.GetBuffer();
            }
            return null;
        }

        /// <summary>
        /// Put together the two byte arrays
        /// </summary>
        /// <param name="arr1"></param>
        /// <param name="arr2"></param>
        /// <returns></returns>
        private byte[] PutArrayTogether(byte[] arr1, byte[] arr2)
        {
            // Joins two arrays end to end: arr1 at index 0, then arr2 right after it. For a
            // 32-byte key and a 16-byte IV, the key fills bytes 0 to 31 and the IV fills bytes 32
            // to 47. Null input throws.
            byte[] combine = new byte[arr1.Length + arr2.Length];
            arr1.CopyTo(combine, 0);
            arr2.CopyTo(combine, arr1.Length);
            return combine;
        }
    }
}
