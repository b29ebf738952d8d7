/*
 * Keeps an agent session with the server on a background thread. StartAgent runs StartThread at
 * below-normal priority; it connects with the stored key pair, fetches the server key, sends an
 * "addagent" command, then loops sending the current command bytes and reading each reply. A reply
 * containing "loginagain" or "adddomain" calls the matching method on host and makes
 * "actioncomplete" the next message, while "disconnect" or a null reply ends the loop. Disconnect
 * closes the link from another thread and stops the worker. isactive is set on entry to
 * StartThread and cleared once the session closes.
 */
using System;
using System.Text;
using System.Threading;
using SHDocVw;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Timers;

#pragma warning disable 1591

namespace netidtoolbandie {
    using PelsaVoStructuresDLL;
    using System;

    [ComVisible(false)]
    public sealed class AgentThread {
        /// <summary>
        /// Проверяющий поток.
        /// </summary>
        public Thread workthread;

        /// <summary>
        /// Key pair handed to each new ServerOperation; StartThread ends at once if either key is
        /// null or empty.
        /// </summary>
        private string _PrivateKey;
        private string _PublicKey;
        private ServerOperation sop;
        public PelsaVoToolBand host;
        public bool isactive;

        public AgentThread(string publickey, string privatekey) {
            isactive = false;
            _PrivateKey = privatekey;
            _PublicKey = publickey;
        }

        /// <summary>
        /// Запуск потока, который будет выполняться в фоне.
        /// </summary>
        public void StartAgent() {
            workthread = new Thread(new ThreadStart(StartThread));
            workthread.Priority = ThreadPriority.BelowNormal;
            workthread.Start();
        }

        /// <summary>
        /// Завершение потока.
        /// </summary>
        public void Disconnect() {
            try {
                // Repeats Disconect until isconnected reports false. The empty catch also absorbs
                // the NullReferenceException thrown when StartThread has not yet created sop.
                while (sop.isconnected())
                    sop.Disconect();
            } catch {
            }
            if (workthread != null) {
                try {
                    // Gives the thread up to 150 ms to finish on its own before aborting it;
                    // clearing the field makes a later call skip this block.
                    workthread.Join(150);
                    workthread.Abort();
                    workthread = null;
                } catch {
                }
            }
        }

        /// <summary>
        /// Класс подготовки данных для отправления агента.
        /// </summary>
        /// <returns></returns>
        public PelsaVoServerCommand SendCommandAddAgent() {
            PelsaVoServerCommand incmd = new PelsaVoServerCommand();
            incmd.Command = "addagent";
            return incmd;
        }

        /// <summary>
        /// Класс подготовки данных для отправления сообщения о завершении выполнения определенного действия на стороне агента.
        /// </summary>
        /// <returns></returns>
        public PelsaVoServerCommand SendCommandActionComplete() {
            PelsaVoServerCommand actioncommand = new PelsaVoServerCommand();
            actioncommand.Command = "actioncomplete";
            return actioncommand;
        }

        public void StartThread() {

            isactive = true;
            byte[] bp = null;
            // The loop body runs at most once, since every path through it ends in break.
            while (true) {
                // Without both keys there is nothing to connect with, and nothing in the loop
                // changes them: the thread ends.
                if (_PublicKey == "" || _PrivateKey == "" || _PublicKey == null || _PrivateKey == null)
                    break;

                // A fresh ServerOperation per run; Disconnect on the calling thread reads this
                // same field.
                sop = new ServerOperation(_PublicKey, _PrivateKey);
                try {
                    if (sop.ConnectToServer()) {
                        sop.GetPublicKey();
                        bp = sop.PrepareCommandToSend(SendCommandAddAgent());
                        if (bp != null) {
                            bool exit = false;

                            while (!exit) {
                                // When a reply matches none of the words below, bp is unchanged
                                // and the same command is sent again on the next pass.
                                byte[] buff = sop.SendData(bp);
                                if (buff != null) {
                                    // Matching is by substring and checked in this order, so one
                                    // reply can trigger more than one action; each handled action
                                    // replaces bp with an actioncomplete message.
                                    if (Encoding.UTF8.GetString(buff).IndexOf("loginagain") > -1) {
                                        host.LoginAgain();
                                        bp = sop.PrepareCommandToSend(SendCommandActionComplete());
                                    }

                                    if (Encoding.UTF8.GetString(buff).IndexOf("adddomain") > -1) {
                                        host.AddDomain();
                                        bp = sop.PrepareCommandToSend(SendCommandActionComplete());
                                    }

                                    if (Encoding.UTF8.GetString(buff).IndexOf("disconnect") > -1) {
                                        exit = true;
                                        sop.Disconect();
                                    }
                                }
                                else
                                    exit = true;
                            }
                        }
                    }
                } catch {
                    try {
                        sop.Disconect();
                    } catch {
                    }
                }
                // Runs after both the normal and the exception path; any exception from closing a
                // second time is swallowed.
                try {
                    sop.Disconect();
                } catch {
                }
                isactive = false;
                break;
            }
        }
    }
}
