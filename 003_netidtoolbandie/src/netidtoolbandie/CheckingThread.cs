/*
 * Runs one saved-login lookup for a page on a background thread started by TryConnect.
 * StartWorkerThread connects with the key pair and sends a "CheckDomain" command for the domain,
 * stopping if the reply lacks "OK". Otherwise it sets host.logindatafordomainexist, sends a
 * "GetLoginFromURL" command built from domain, locationurl, textfields and passfields, and passes
 * the attributes of a "getloginfromurl" reply to host.FillFormEvent; when no form is filled it
 * sets host.logindatanotrecognized. The worker shares host's timercheck flag and threadsarray
 * list, and it removes itself from that list whenever a connection was made and no exception
 * occurred. Callers set host and the page fields before TryConnect.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using SHDocVw;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace netidtoolbandie {
    using PelsaVoStructuresDLL;
    using System;

    [ComVisible(false)]
    public sealed class CheckingThread {
        /// <summary>
        /// Проверяющий поток.
        /// </summary>
        public Thread workthread;
        public PelsaVoToolBand host;

        private ServerOperation sop;
        public string body;
        public string textfields;
        public string passfields;
        public string locationurl;
        private string _PrivateKey;
        private string _PublicKey;

        public List<string> InputElements = null;

        private string domain;

        /// <summary>
        /// Запуск потока, который будет выполняться в фоне.
        /// </summary>
        public void TryConnect() {
            workthread = new Thread(new ThreadStart(StartWorkerThread));
            workthread.Priority = ThreadPriority.BelowNormal;
            workthread.Start();
        }

        /// <summary>
        /// Leaves the keys and domain null, so a worker built this way ends at the key check
        /// without contacting the server.
        /// </summary>
        public CheckingThread() {
        }

        public CheckingThread(string PubKey, string PrivKey, string domain) {
            _PrivateKey = PrivKey;
            _PublicKey = PubKey;
            this.domain = domain;
        }

        /// <summary>
        /// Завершение потока.
        /// </summary>
        public void Disconnect() {
            // Closes the link only if the worker has created one, then gives the thread up to 150
            // ms to finish before aborting it.
            while (sop != null && sop.isconnected())
                sop.Disconect();
            if (workthread != null) {
                workthread.Join(150);
                workthread.Abort();
                workthread = null;
            }
        }

        /// <summary>
        /// Основной поток проверки.
        /// </summary>
        public void StartWorkerThread() {
            byte[] bp = null;
            // Runs at most once; each path ends in return or break.
            while (true) {
                // Without both keys there is nothing to connect with, and the keys never change
                // here: the thread ends.
                if (_PublicKey == "" || _PrivateKey == "" || _PublicKey == null || _PrivateKey == null)
                    break;

                sop = new ServerOperation(_PublicKey, _PrivateKey);
                try {
                    if (sop.ConnectToServer()) {
                        bp = sop.PrepareCommandToSend(SendDomainExist());

                        if (bp != null) {
                            byte[] buff = sop.SendData(bp);

                            // A CheckDomain reply without "OK" anywhere means the domain is not
                            // bound: the worker raises the timer flag, drops the connection and
                            // leaves the host's list. If the command could not be prepared, this
                            // check is skipped and the lookup still goes ahead.
                            if (Encoding.UTF8.GetString(buff).IndexOf("OK") < 0) {
                                host.timercheck = true;
                                sop.Disconect();
                                host.threadsarray.Remove(this);
                                return;
                            }
                        }
                        // Fetched only after the domain check has passed and before the login
                        // request is prepared.
                        sop.GetPublicKey();
                        host.logindatafordomainexist = true;
                        host.timercheck = true;
                        bp = null;
                        bp = sop.PrepareCommandToSend(PrepareLoginRequestFromSite());
                        if (bp != null) {
                            byte[] data = sop.SendData(bp);
                            if (data != null) {
                                // The reply "ERR" means no saved login; an encrypted reply may hold those letters.
                                if (Encoding.UTF8.GetString(data) != "ERR") {
                                    PelsaVoServerCommand incmd = sop.ParseRequest(data);

                                    // The command name is compared lowercased, so GetLoginFromURL
                                    // in any casing from the server matches.
                                    if (incmd.Command.ToLower() == "getloginfromurl") { // прислал запрос на заполнение формы, заполняем и уходим.
                                        host.FillFormEvent(incmd.Attributes);
                                        sop.Disconect();
                                        host.timercheck = true;
                                        host.threadsarray.Remove(this);
                                        return;
                                    }
                                }
                            }
                        }
                        // Reached when no form was filled: the request could not be prepared, the
                        // reply was null or "ERR", or the reply carried another command.
                        host.logindatanotrecognized = true;
                        sop.Disconect();
                        host.threadsarray.Remove(this);
                    }
                    // Also raised when ConnectToServer fails, so timercheck is set on every path
                    // past the key check.
                    host.timercheck = true;
                } catch {
                    // Any exception, including one thrown while building the commands, lands here;
                    // the link is closed only if it is still open.
                    host.timercheck = true;
                    if (sop.isconnected()) {
                        sop.Disconect();
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Подготовка данных для проверки.
        /// </summary>
        /// <returns></returns>
        private PelsaVoServerCommand PrepareLoginRequestFromSite() {
            // Builds the lookup with four attributes in a fixed order: servicename, url,
            // textfields, passfields. Each value must be non-null, because Encoding.UTF8.GetBytes
            // throws ArgumentNullException on a null string, which the worker's catch then
            // handles.
            PelsaVoServerCommand incmd = new PelsaVoServerCommand();
            incmd.Command = "GetLoginFromURL";

            PelsaVoServerAttribute attr1 = new PelsaVoServerAttribute();
            attr1.RequestedField = "servicename";
            attr1.ReturnField = Encoding.UTF8.GetBytes(domain);

            PelsaVoServerAttribute attr2 = new PelsaVoServerAttribute();
            attr2.RequestedField = "url";
            attr2.ReturnField = Encoding.UTF8.GetBytes(locationurl);

            PelsaVoServerAttribute attr3 = new PelsaVoServerAttribute();
            attr3.RequestedField = "textfields";
            attr3.ReturnField = Encoding.UTF8.GetBytes(textfields);

            PelsaVoServerAttribute attr4 = new PelsaVoServerAttribute();
            attr4.RequestedField = "passfields";
            attr4.ReturnField = Encoding.UTF8.GetBytes(passfields);

            incmd.Attributes = new PelsaVoServerAttribute[4];
            incmd.Attributes[0] = attr1;
            incmd.Attributes[1] = attr2;
            incmd.Attributes[2] = attr3;
            incmd.Attributes[3] = attr4;

            return incmd;
        }

        /// <summary>
        /// Подготовим данные для определения привязанного домена.
        /// </summary>
        /// <returns></returns>
        public PelsaVoServerCommand SendDomainExist() {
            // Asks the server whether domain is bound, with the service type fixed to "www";
            // domain must be non-null for the same reason as in the lookup request.
            PelsaVoServerCommand incmd = new PelsaVoServerCommand();
            incmd.Command = "CheckDomain";

            PelsaVoServerAttribute attr1 = new PelsaVoServerAttribute();
            attr1.RequestedField = "Servicename";
            attr1.ReturnField = Encoding.UTF8.GetBytes(domain);

            PelsaVoServerAttribute attr2 = new PelsaVoServerAttribute();
            attr2.RequestedField = "Servicetype";
            attr2.ReturnField = Encoding.UTF8.GetBytes("www");

            incmd.Attributes = new PelsaVoServerAttribute[2];
            incmd.Attributes[0] = attr1;
            incmd.Attributes[1] = attr2;

            return incmd;
        }
    }
}
