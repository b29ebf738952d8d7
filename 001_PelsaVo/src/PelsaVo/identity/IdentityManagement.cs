/*
 * Keeps the in-memory list of identities and answers the program's questions about them: loading
 * from folders or from raw bytes, adding, saving and deleting, and searching stored logins by
 * domain, service or URL. It also tracks connected browser agents and the pending login and
 * register requests from services, and it refills the notify window's service list whenever those
 * requests change. Several lookups and the save path open modal dialogs (choose a login, choose an
 * identity, confirm saving), so they block the calling thread until the user answers. GetHost must
 * run before anything that touches host, CreateNotifyWnd before any request method that updates
 * _NotifyWindow, and EnterPassword before AddNewIdentity so that the password hash is set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Security.Cryptography;
using PelsaVo;
using PelsaVo.identity;
using System.IO;
using PelsaVo.listener;
using System.Threading;
using PelsaVo.Globalization;
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.InteropServices;


namespace PelsaVo.identity
{
    public sealed class IdentityManagement
    {

        /// <summary>
        /// Holds only Identity objects. Every loop here casts its items to Identity, and the
        /// indexer reads it by position, so order follows load and add order.
        /// </summary>
        public ArrayList _IdentityList;
        /// <summary>
        /// SHA-512 hash of the bytes last given to EnterPassword. AddNewIdentity attaches it to
        /// each new identity, and it stays null until EnterPassword runs.
        /// </summary>
        byte[] PassHash;
        /// <summary>
        /// Raw password bytes last given to EnterPassword; null until then.
        /// </summary>
        public byte[] password;
        //Список ожидающих обработки запросов
        private ArrayList _LoginRequests = new ArrayList();
        /// <summary>
        /// Requests that offered the register command. A request that offers both login and
        /// register sits here and in _LoginRequests at the same time.
        /// </summary>
        private ArrayList _RegisterRequests = new ArrayList();
        /// <summary>
        /// Every request accepted by AddLoginRequestToList, login or register alike. It lets
        /// StopNotifyWnd close all of them, including any that SendLoginData has already taken out
        /// of the other two lists.
        /// </summary>
        private ArrayList _Requests = new ArrayList();
        Form1 host;
        private bool _locked;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();


        public bool isLocked
        {
            get
            {
                return _locked;
            }
        }
        public int Count
        {
            get
            {
                return _IdentityList.Count;
            }
        }

        /// <summary>
        /// Only the identity list and the agent list are ready after construction. host stays null
        /// until GetHost is called, and _NotifyWindow stays null until CreateNotifyWnd is called.
        /// </summary>
        public IdentityManagement()
        {
            _locked = false;
            password = null;
            _IdentityList = new ArrayList();
            BriviniaPath = "";
            _ConnectorsAgents = new List<ListenerThread>();
        }

        #region Работа с веб браузерами
        /// <summary>
        /// Each change to the agent list is followed by a call to the host's InvUpdateIDStatus, so
        /// the host must already be set.
        /// </summary>
        public void AddAgent(ListenerThread thread)
        {
            _ConnectorsAgents.Add(thread);
            host.InvUpdateIDStatus();
        }
        public void RemoveAgent(ListenerThread thread)
        {
            _ConnectorsAgents.Remove(thread);
            host.InvUpdateIDStatus();
        }
        /// <summary>
        /// Shuts each agent down in four steps: detach it, close its socket, give its thread up to
        /// 200 ms to end on its own, then abort the thread. The list is emptied only after the
        /// loop, because clearing a List while a foreach is walking it throws.
        /// </summary>
        public void ClearAgents()
        {
            foreach (ListenerThread th in _ConnectorsAgents)
            {
                th.RemoveAgent();
                th.CloseSocket();
                th.th.Join(200);
                th.th.Abort();
            }
            _ConnectorsAgents.Clear();
            host.InvUpdateIDStatus();
        }

        public bool IsAnyAgent()
        {
            if (_ConnectorsAgents.Count > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Broadcasts to every connected agent in list order. With no agents the call does nothing.
        /// </summary>
        public void SendCommandLoginAgain()
        {
            foreach (ListenerThread th in _ConnectorsAgents)
            {
                th.SendCommandLoginAgainToAgent();
            }
        }
        public void SendCommandAddDomain()
        {
            foreach (ListenerThread th in _ConnectorsAgents)
            {
                th.SendCommandAddDomainToAgent();
            }
        }

        #endregion

        #region Показ и скрытие окна уведомлений
        public void ShowAdv(string url)
        {
            if (url != "")
            {
            }
            else
            {
                HideAdv();
            }
        }
        /// <summary>
        /// Stretches the notify window's picture box over the whole window and makes it visible.
        /// </summary>
        public void HideAdv()
        {
            _NotifyWindow.pictureBox1.Dock = DockStyle.Fill;
            _NotifyWindow.pictureBox1.Visible = true;
        }
        #endregion

        /// <summary>
        /// Returns the lowest value from CheckIdValidaton among identities with a PelsaVoNumber,
        /// capped at 30. For example, identities reporting 45 and 12 give 12. With no numbered
        /// identities the result is 30.
        /// </summary>
        public int CheckExpirationDate()
        {
            int days = 30;
            int dayspass = 0;
            foreach (Identity id in _IdentityList)
            {
                if ((id.PelsaVoNumber != null) && (id.PelsaVoNumber != ""))
                {
                    dayspass = id.CheckIdValidaton();
                    
                    if (dayspass < days)
                    {
                        days = dayspass;
                    }

                }
            }
            return days;
        }
        /// <summary>
        /// The _savingiddata flag makes a nested or overlapping call return at once instead of
        /// saving every identity a second time while a save loop is already running.
        /// </summary>
        public void SaveAllIdentities()
        {
            if (!_savingiddata)
            {
                _savingiddata = true;
                foreach (Identity id in _IdentityList)
                {
                    id.SaveIdentity();
                }
                _savingiddata = false;
            }
        }

        /// <summary>
        /// Sends the same command string to each listener in turn. A listener stays in _Requests,
        /// and only "login" or "register" removes it from the matching pending list; any other
        /// command leaves both lists as they are. The notify window's list is refilled once, after
        /// the loop.
        /// </summary>
        public void SendLoginData(IListenerThread[] list, string command)
        {
            for (int i = 0; i < list.Length; i++)
            {
                list[i].SendData(command);
                if (command == "login")
                {
                    _LoginRequests.Remove(list[i]);
                }
                if (command == "register")
                {
                    _RegisterRequests.Remove(list[i]);
                }
            }
            FillOutNotifyWindowServiceList();
        }



        public NotifyWindow _NotifyWindow;
        /// <summary>
        /// When this thread is set, StopNotifyWnd waits up to 50 ms for it before closing the
        /// pending requests.
        /// </summary>
        public Thread NotifyThread;

        #region Операции с входящими запросами от сервисов

        /// <summary>
        /// A request is taken only when no pending login request carries the same service name. It
        /// then joins the login list, the register list or both, depending on the commands it
        /// offers, and each join refreshes and shows the notify window. It also goes into _Requests
        /// even when it offers neither command.
        /// </summary>
        public void AddLoginRequestToList(IListenerThread loginrequest)
        {
            if (CheckServiceRequest(loginrequest))
            {
                if (loginrequest.CheckCommandExist("login"))
                {
                    _LoginRequests.Add(loginrequest);
                    FillOutNotifyWindowServiceList();
                    ShowNotifyWindow();
                }
                if (loginrequest.CheckCommandExist("register"))
                {
                    _RegisterRequests.Add(loginrequest);
                    FillOutNotifyWindowServiceList();
                    ShowNotifyWindow();
                }
                _Requests.Add(loginrequest);
            }
        }
        private List<ListenerThread> _ConnectorsAgents;
 
        /// <summary>
        /// Closes the socket of every pending login and register request, then empties both lists
        /// and hides the window. _Requests keeps its entries. Any exception is swallowed; if it
        /// happens while a socket is being closed, the clearing steps that follow are skipped.
        /// </summary>
        public void ClearLoginRequest()
        {
            try
            {
                foreach (IListenerThread th in _LoginRequests)
                {
                    th.CloseSocket();
                }
                foreach (IListenerThread th in _RegisterRequests)
                {
                    th.CloseSocket();
                }
                _LoginRequests.Clear();
                _RegisterRequests.Clear();
                FillOutNotifyWindowServiceList();
                HideNotifyWindow();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Takes the request out of all three lists without closing its socket. ArrayList.Remove
        /// does nothing for an item that is not present, so a request held in only one list is
        /// handled the same way. The window is hidden whether or not other requests are still
        /// pending.
        /// </summary>
        public void RemoveLoginRequestFromList(IListenerThread loginrequest)
        {
            try
            {
                _LoginRequests.Remove(loginrequest);
                _RegisterRequests.Remove(loginrequest);
                _Requests.Remove(loginrequest);
                FillOutNotifyWindowServiceList();
                HideNotifyWindow();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Passes the two pending-list objects themselves, not copies, so the window sees both
        /// login and register requests.
        /// </summary>
        private void FillOutNotifyWindowServiceList()
        {
            _NotifyWindow.FillOutNotifyWindowServiceList(_LoginRequests, _RegisterRequests);
        }
        /// <summary>
        /// Only _LoginRequests is searched, and names are compared with ==. Because register-only
        /// requests are never in that list, they never block a new request for the same service.
        /// </summary>
        private bool CheckServiceRequest(IListenerThread request)
        {
            foreach (IListenerThread th in _LoginRequests)
            {
                if (th.GetServiceName() == request.GetServiceName())
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Показ и скрытие окна уведомлений
        /// <summary>
        /// Creates, shows and raises the notify window as a top-most form and links it back to this
        /// manager through its host field. Every method that fills, shows or hides the window
        /// depends on this having run first.
        /// </summary>
        public void CreateNotifyWnd()
        {
            _NotifyWindow = new NotifyWindow();
            _NotifyWindow.host = this;
            _NotifyWindow.TopLevel = true;
            _NotifyWindow.TopMost = true;
            _NotifyWindow.Show();
            _NotifyWindow.BringToFront();

        }
        /// <summary>
        /// TopLevel and TopMost are set again before each show, then the window is brought to the
        /// front.
        /// </summary>
        public void ShowNotifyWindow()
        {
            _NotifyWindow.TopLevel = true;
            _NotifyWindow.TopMost = true;
            _NotifyWindow.ShowNotifyWindow();
            _NotifyWindow.BringToFront();


        }
        public void HideNotifyWindow()
        {
                _NotifyWindow.HideNotifyWindow();
        }
        /// <summary>
        /// Sets the window's DialogResult to Cancel, waits up to 50 ms for NotifyThread when there
        /// is one, and then closes and removes every request in all three lists. Each loop runs
        /// from the last index down, so removing an item never shifts one that is still to be
        /// visited. A request held in two or three lists has CloseSocket called once for each list.
        /// </summary>
        public void StopNotifyWnd()
        {
            _NotifyWindow.DialogResult = DialogResult.Cancel;
            if (NotifyThread != null)
            {
                NotifyThread.Join(50);
            }
            for (int i = _LoginRequests.Count - 1; i > -1; i--)
            {
                IListenerThread th = (IListenerThread)_LoginRequests[i];
                th.CloseSocket();
                _LoginRequests.Remove(th);
                th = null;
            }
            for (int i = _RegisterRequests.Count - 1; i > -1; i--)
            {
                IListenerThread th = (IListenerThread)_RegisterRequests[i];
                th.CloseSocket();
                _RegisterRequests.Remove(th);
                th = null;
            }
            for (int i = _Requests.Count - 1; i > -1; i--)
            {
                IListenerThread th = (IListenerThread)_Requests[i];
                th.CloseSocket();
                _Requests.Remove(th);
                th = null;
            }
        }

        #endregion

        /// <summary>
        /// Stores the main form. Identities loaded or added later receive this same host.
        /// </summary>
        public void GetHost(Form1 host)
        {
            this.host = host;
        }
        /// <summary>
        /// Attaches the SHA-512 hash from the last EnterPassword (null if it never ran) and the
        /// host to the identity, adds it to the end of the list, and saves it to disk at once.
        /// </summary>
        public void AddNewIdentity(Identity identity)
        {
            PelsaVoStructures.PelsaVoHashPassword hp = new PelsaVoStructures.PelsaVoHashPassword();
            hp.HashType = PelsaVoStructures.HashTypes.SHA512;
            hp.Hash = PassHash;
            identity.PassHash = hp;

            identity.host = host;
            _IdentityList.Add(identity);
            identity.SaveIdentity();
        }


        /// <summary>
        /// Finalizes each identity, empties the list and forces a garbage collection. Unlike
        /// DeleteIdentity, no file on disk is touched.
        /// </summary>
        public void DeleteAllIdentities()
        {
            foreach (Identity id in _IdentityList)
            {
                id.IDFinalize();
            }
            _IdentityList.Clear();
            System.GC.Collect();
        }
        /// <summary>
        /// Deletes the identity's own files (its .idt, .mtk and .acf files and its other-data
        /// files), then its folder when nothing else is left in it. The identity leaves the list
        /// before the files go, so a failed delete, which is swallowed, leaves no finalized
        /// identity in the list.
        /// </summary>
        public void DeleteIdentity(Identity id)
        {
            try
            {
                // The path, the folder and the other-data list are all read before IDFinalize
                // runs, so they are taken from the identity while it is still intact. The
                // ArrayList copy keeps the list independent of the identity afterwards.
                string path = id.IdentityPath;
                string folder = Path.GetDirectoryName(path);
                ArrayList otherfiles = new ArrayList(id.GetOtherDataFiles());
                id.IDFinalize();
                _IdentityList.Remove(id);

                // Each other-data entry is a file next to the .idt named after its FileName plus
                // ".dat"; for example, an entry named notes becomes notes.dat in the same folder.
                foreach (PelsaVoStructures.PelsaVoOtherDataFileList entry in otherfiles) File.Delete(Path.Combine(folder, entry.FileName + ".dat"));
                File.Delete(path);
                // File.Delete does not throw for a file that does not exist, so an identity that
                // has no .mtk or .acf file is still removed cleanly.
                File.Delete(Path.Combine(folder, id.IdentityName + ".mtk"));
                File.Delete(Path.Combine(folder, id.IdentityName + ".acf"));
                if (Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
            }
            catch
            {
            }
        }


        /// <summary>
        /// Keeps both the raw bytes and their 64-byte SHA-512 hash. The loading methods take the
        /// password as a parameter instead of reading these fields.
        /// </summary>
        public void EnterPassword(byte[] password)
        {
            SHA512 sha = new SHA512Managed();
            PassHash = sha.ComputeHash(password);
            this.password = password;
        }
        /// <summary>
        /// True as soon as any identity in the list was built from bytes by LoadVirtualIdentity;
        /// false for an empty list.
        /// </summary>
        public bool CheckVirtualID()
        {
            foreach (Identity id in _IdentityList)
            {
                if (id.isvirtual)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reads every *.idt file one level below Data\ next to the executable, then each folder
        /// listed in the configuration. A missing Data\ or a folder that cannot be read is
        /// passed over, and the scan goes on with the rest.
        /// </summary>
        public void LoadIdentities(byte[] password)
        {

            try
            {
                DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "Data\\");
                // GetDirectories would throw for a missing folder, so an empty array stands in
                // when Data\ does not exist. *.idt files lying directly in Data\ are not read.
                foreach (System.IO.DirectoryInfo dp in di.Exists ? di.GetDirectories() : new DirectoryInfo[0])
                {
                    // A failure inside one subfolder stops the remaining files of that subfolder
                    // but not the other subfolders.
                    try
                    {
                        foreach (System.IO.FileInfo fl in dp.GetFiles("*.idt"))
                        {
                            Identity id = new Identity();
                            id.host = host;
                            id.IdentityPath = fl.FullName;
                            // The identity joins the list only when LoadIdentity reports success;
                            // a file that fails to load is dropped.
                            if (id.LoadIdentity(password, BriviniaPath, null))
                            {
                                _IdentityList.Add(id);
                            }
                            else
                            {
                                id = null;
                            }

                        }
                    }
                    catch
                    {
                    }
                }

                //Проверка наличии в идентификаторов в каталогах параметров программы
                foreach (string location in host._configuration.confstructure.Locations)
                {
                    try
                    {
                        // LoadIdentity(password, folder) loads at most one identity per folder and
                        // skips a folder that already holds a listed identity. A location whose
                        // text equals a Data\ subfolder path is therefore not loaded twice.
                        LoadIdentity(password, location);
                    }
                    catch
                    {
                    }
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds an identity from the given bytes instead of a file. It is flagged virtual, gets
        /// an empty IdentityPath and an empty string in place of BriviniaPath, and is added only
        /// when loading succeeds.
        /// </summary>
        public void LoadVirtualIdentity(byte[] password, byte[] identity)
        {
                Identity id=new Identity();
                id.isvirtual = true;
                id.host = host;
                id.IdentityPath = "";
                if (id.LoadIdentity(password, "", identity))
                {
                    _IdentityList.Add(id);
                }
                else
                {
                    id = null;
                }
        }

        /// <summary>
        /// True when a listed identity's file lies directly in this folder. The text of
        /// IdentityPath before its last backslash must equal path exactly: C:\ids\a.idt matches
        /// "C:\ids" but not "C:\ids\".
        /// </summary>
        private bool CheckIdentityExist(string path)
        {
            foreach (Identity id in _IdentityList)
            {
                // A virtual identity's empty path has no backslash, so i is -1 and it never
                // matches.
                int i = id.IdentityPath.LastIndexOf("\\");
                
                if (i > -1)
                {
                    if (id.IdentityPath.Substring(0, i) == path)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns false for a missing folder, and also when some listed identity already lives in
        /// this folder, in which case nothing is loaded. Otherwise it tries the *.idt files in the
        /// order GetFiles returns them.
        /// </summary>
        public bool LoadIdentity(byte[] password, string folder)
        {
            if (Directory.Exists(folder))
            {
                DirectoryInfo di = new DirectoryInfo(folder);
                foreach (System.IO.FileInfo fl in di.GetFiles("*.idt"))
                {
                    if (!CheckIdentityExist(folder))
                    {

                        Identity id = new Identity();
                        id.IdentityPath = fl.FullName;
                        id.host = host;
                        if (id.LoadIdentity(password, BriviniaPath, null))
                        {

                            _IdentityList.Add(id);
                            // Stops at the first file that loads, so the later .idt files in the
                            // same folder are not read.
                            return true;
                        }
                        id = null;
                    }
                }
            }
            return false;
        }



        /// <summary>
        /// Names come back in list order. An empty list gives null, not an empty array, so callers
        /// must check for null.
        /// </summary>
        public string[] GetIDNames()
        {
            if (_IdentityList.Count > 0)
            {
                string[] names = new string[_IdentityList.Count];
                int i = 0;
                foreach (Identity id in _IdentityList)
                {
                    names[i] = id.IdentityName;
                    i++;
                }
                return names;
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match. When two identities share a name, the first one in the list
        /// is returned.
        /// </summary>
        public Identity GetIDByName(string name)
        {
            foreach (Identity id in _IdentityList)
            {
                if (id.IdentityName == name)
                {
                    return id;
                }
            }
            return null;
        }
        /// <summary>
        /// Concatenates each identity's matches in list order. The result is never null; it is
        /// empty when nothing matches.
        /// </summary>
        public ArrayList GetLoginDataByDomain(string domain)
        {
            ArrayList result = new ArrayList();
            foreach (Identity id in _IdentityList)
            {
                ArrayList res = id.GetLoginDataByDomain(domain);
                if (res.Count > 0)
                {
                    CopyArrayList(res, result);
                }
            }
            return result;
        }
        /// <summary>
        /// Each identity's result is sorted by its first entry. When that entry's name, type and
        /// UID all equal the arguments ignoring case, the identity's whole result goes to the exact
        /// list; otherwise it goes to the fallback list, and a null ServiceUID always counts as
        /// inexact. The exact list wins whenever it is not empty. For example, if identity A's
        /// first entry matches all three and identity B's differs only in UID, only A's entries are
        /// returned.
        /// </summary>
        public System.Collections.ArrayList GetLoginDataByServiceProperties(string servicename, string servicetype, string serviceuid)
        {
            ArrayList result = new ArrayList();
            ArrayList result1 = new ArrayList();
            foreach (Identity id in _IdentityList)
            {
                ArrayList res = id.GetLoginDataByServiceProperties(servicename, servicetype, serviceuid);
                if (res.Count > 0)
                {
                    PelsaVoStructures.PelsaVoLoginData ldata = (PelsaVoStructures.PelsaVoLoginData)res[0];
                    if ((ldata.ServiceName.ToLower() == servicename.ToLower()) && (ldata.ServiceType.ToLower() == servicetype.ToLower()) && (ldata.ServiceUID != null) && (ldata.ServiceUID.ToLower() == serviceuid.ToLower()))
                    {
                        CopyArrayList(res, result);
                    }
                    else
                    {
                        CopyArrayList(res, result1);
                    }
                }
            }
            if (result.Count > 0)
            {
                return result;
            }
            return result1;
        }
        /// <summary>
        /// Same split as GetLoginDataByServiceProperties, but the first entry is judged on service
        /// name and UID only; the service type is not compared.
        /// </summary>
        public System.Collections.ArrayList GetLoginDataByServiceType(string servicename, string serviceuid)
        {
            ArrayList result = new ArrayList();
            ArrayList result1 = new ArrayList();
            foreach (Identity id in _IdentityList)
            {
                ArrayList res = id.GetLoginDataByServiceType(servicename, serviceuid);
                if (res.Count > 0)
                {
                    PelsaVoStructures.PelsaVoLoginData ldata = (PelsaVoStructures.PelsaVoLoginData)res[0];
                    if ((ldata.ServiceName.ToLower() == servicename.ToLower()) && (ldata.ServiceUID != null) && (ldata.ServiceUID.ToLower() == serviceuid.ToLower()))
                    {
                        CopyArrayList(res, result);
                    }
                    else
                    {
                        CopyArrayList(res, result1);
                    }
                }
            }
            if (result.Count > 0)
            {
                return result;
            }
            return result1;

        }
        /// <summary>
        /// True as soon as any identity has a URL login for these arguments. A null result from an
        /// identity counts as no match.
        /// </summary>
        public bool CheckLoginDataFromUrl(string servicename, string url, string textfields, string passfields)
        {
            foreach (Identity id in _IdentityList)
            {
                ArrayList lurl = id.GetLoginDataByUrl(servicename, url, textfields, passfields);
                if ((lurl != null) && (lurl.Count > 0))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// One match is turned straight into a username/password pair. With several matches, the
        /// user picks one in ChooseLoginType, where each is listed as "ServiceName -&gt; login". No
        /// match, a cancelled dialog or an empty choice all give null.
        /// </summary>
        public PelsaVoStructures.PelsaVoServerAttribute[] GetLoginDataFromDomain(string servicetype)
        {
            ArrayList ldata = GetLoginDataByDomain(servicetype);

            if (ldata != null)
            {
                if (ldata.Count == 1)
                {
                    PelsaVoStructures.PelsaVoLoginData data = (PelsaVoStructures.PelsaVoLoginData)ldata[0];
                    // Each pair puts the field name in RequestedField and the stored bytes in
                    // ReturnField, username first and password second.
                    PelsaVoStructures.PelsaVoServerAttribute[] attr = new PelsaVoStructures.PelsaVoServerAttribute[2];
                    PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
                    attr1.RequestedField = "username";
                    attr1.ReturnField = data.Login;
                    PelsaVoStructures.PelsaVoServerAttribute attr2 = new PelsaVoStructures.PelsaVoServerAttribute();
                    attr2.RequestedField = "password";
                    attr2.ReturnField = data.Password;
                    attr[0] = attr1;
                    attr[1] = attr2;
                    return attr;

                }
                if (ldata.Count > 1)
                {
                    ChooseLoginType ct = new ChooseLoginType();
                    ct.comboBox1.Items.Clear();
                    for (int j = 0; j < ldata.Count; j++)
                    {
                        PelsaVoStructures.PelsaVoLoginData data = (PelsaVoStructures.PelsaVoLoginData)ldata[j];
                        ct.comboBox1.Items.Add(data.ServiceName + " -> " + Encoding.UTF8.GetString(data.Login));
                        if (ct.comboBox1.Items.Count > 0)
                        {
                            ct.comboBox1.SelectedIndex = 0;
                        }
                    }
                    if ((ct.ShowDialog() == DialogResult.OK) && (ct.comboBox1.Text != null) && (ct.comboBox1.Text != ""))
                    {
                        // The choice maps back to ldata by SelectedIndex. This works because the
                        // items were added in ldata order.
                        PelsaVoStructures.PelsaVoLoginData data = (PelsaVoStructures.PelsaVoLoginData)ldata[ct.comboBox1.SelectedIndex];
                        if (data != null)
                        {
                            PelsaVoStructures.PelsaVoServerAttribute[] attr = new PelsaVoStructures.PelsaVoServerAttribute[2];
                            PelsaVoStructures.PelsaVoServerAttribute attr1 = new PelsaVoStructures.PelsaVoServerAttribute();
                            attr1.RequestedField = "username";
                            attr1.ReturnField = data.Login;
                            PelsaVoStructures.PelsaVoServerAttribute attr2 = new PelsaVoStructures.PelsaVoServerAttribute();
                            attr2.RequestedField = "password";
                            attr2.ReturnField = data.Password;
                            attr[0] = attr1;
                            attr[1] = attr2;
                            return attr;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Gathers URL logins from every identity. One match is used directly; several go to a
        /// chooser that lists their login names. The chosen entry's AdditionalData then decides
        /// which page fields are filled. Null comes back when nothing matches, when the dialog is
        /// cancelled, or when no field name results.
        /// </summary>
        public PelsaVoStructures.PelsaVoServerAttribute[] GetLoginDataFromUrl(string servicename, string url, string textfields, string passfields)
        {
            ArrayList result = new ArrayList();
            foreach (Identity id in _IdentityList)
            {
                ArrayList lurl = id.GetLoginDataByUrl(servicename, url, textfields, passfields);
                if ((lurl != null) && (lurl.Count > 0))
                {
                    CopyArrayList(lurl, result);
                }
            }
            if ((result != null) && (result.Count > 0))
            {
                PelsaVoStructures.PelsaVoLoginURL choosenurl = null;
                string usernameinpage = null;
                byte[] password = null;
                if (result.Count == 1)
                {
                    PelsaVoStructures.PelsaVoLoginUrl lu = (PelsaVoStructures.PelsaVoLoginUrl)result[0];
                    choosenurl = lu.lurl;
                    usernameinpage = Encoding.UTF8.GetString(lu.login);
                    password = lu.pass;
                }
                else
                {
                    ChooseLoginType ct = new ChooseLoginType();
                    ct.comboBox1.Items.Clear();
                    for (int i = 0; i < result.Count; i++)
                    {
                        PelsaVoStructures.PelsaVoLoginUrl lu = (PelsaVoStructures.PelsaVoLoginUrl)result[i];
                        ct.comboBox1.Items.Add(Encoding.UTF8.GetString(lu.login));
                        if (ct.comboBox1.Items.Count > 0)
                        {
                            ct.comboBox1.SelectedIndex = 0;
                        }
                    }
                    if ((ct.ShowDialog() == DialogResult.OK) && (ct.comboBox1.Text != null) && (ct.comboBox1.Text != ""))
                    {
                        for (int i = 0; i < result.Count; i++)
                        {
                            PelsaVoStructures.PelsaVoLoginUrl lu = (PelsaVoStructures.PelsaVoLoginUrl)result[i];
                            // The choice is matched back by login text, not by index. The loop
                            // does not stop, so when two entries share a login, the last one in
                            // the list is used.
                            if (Encoding.UTF8.GetString(lu.login) == ct.comboBox1.Text)
                            {
                                choosenurl = lu.lurl;
                                usernameinpage = Encoding.UTF8.GetString(lu.login);
                                password = lu.pass;
                            }
                        }
                    }
                }
                ArrayList atr = new ArrayList();
                if (choosenurl != null)
                {

                    for (int j = 0; j < choosenurl.AdditionalData.Length; j++)
                    {
                        PelsaVoStructures.PelsaVoAdditionalData addata = choosenurl.AdditionalData[j];
                        PelsaVoStructures.PelsaVoServerAttribute attr = new PelsaVoStructures.PelsaVoServerAttribute();
                        // An item named username or password, in any case, supplies the page's
                        // field name in its Data. For example, username with Data "user_email"
                        // gives RequestedField user_email and the login as its value. Any other
                        // name leaves the attribute empty.
                        switch (addata.Name.ToLower())
                        {
                            case "username":
                                attr.RequestedField = Encoding.UTF8.GetString(addata.Data);
                                attr.ReturnField = Encoding.UTF8.GetBytes(usernameinpage);
                                break;
                            case "password":
                                attr.RequestedField = Encoding.UTF8.GetString(addata.Data);
                                attr.ReturnField = password;
                                break;
                        }
                        // Attributes with no field name are skipped, including those from items
                        // that were neither username nor password.
                        if ((attr.RequestedField != null) && (attr.RequestedField != ""))
                        {
                            atr.Add(attr);
                        }

                    }
                    if (atr.Count > 0)
                    {
                        PelsaVoStructures.PelsaVoServerAttribute[] attrs = new PelsaVoStructures.PelsaVoServerAttribute[atr.Count];
                        for (int j = 0; j < atr.Count; j++)
                        {
                            attrs[j] = (PelsaVoStructures.PelsaVoServerAttribute)atr[j];
                        }
                        return attrs;
                    }
                }


            }
            return null;
        }


        #region Регистрация новых данных и работа с ними
        /// <summary>
        /// Appends the source items in order after whatever dest already holds.
        /// </summary>
        private void CopyArrayList(ArrayList source, ArrayList dest)
        {
            for (int i = 0; i < source.Count; i++)
            {
                dest.Add(source[i]);
            }
        }



        /// <summary>
        /// Becomes false when the user ticks the checkbox in the save dialog, and SaveLoginData
        /// then stops offering to save. Nothing in this class sets it back to true.
        /// </summary>
        public bool _allowsaving = true;
        /// <summary>
        /// Guard for SaveAllIdentities. It is true only while that method's save loop runs.
        /// </summary>
        private bool _savingiddata = false;
        /// <summary>
        /// Passed to every identity loaded from a folder; it starts as an empty string.
        /// </summary>
        public string BriviniaPath;

        /// <summary>
        /// Returns true only when a login was stored. Saving happens only when saving is allowed,
        /// when the request carries servicename, username and password, and when the user confirms
        /// the dialog. The data goes to the single identity, or, when there are several, to the one
        /// chosen in ChooseIdentity. That identity is then saved and the host's interface
        /// refreshed.
        /// </summary>
        public bool SaveLoginData(PelsaVoStructures.PelsaVoAttribute[] req)
        {
            if (_allowsaving)
            {
                string servicename = GetValueByName(req, "servicename");
                string login = GetValueByName(req, "username");
                string password = GetValueByName(req, "password");
                if ((servicename != null) && (login != null) && (password != null))
                {
                    // No offer is made when any identity already holds this login, or already
                    // holds a permission pointer for it.
                    if ((!CheckLoginDataExist(servicename, login, password)) && (!CheckPermisionPointerExist(servicename, login, password)))
                    {

                        SavingDataRequest svdr = new SavingDataRequest();
                        svdr.servicename.Text = servicename;
                        if (svdr.ShowDialog() == DialogResult.OK)
                        {
                            // Ticking the checkbox still lets this one save go ahead; it only
                            // blocks later offers.
                            if (svdr.checkBox1.Checked)
                            {
                                _allowsaving = false;
                            }
                            //если находим несколько идентификаторов, то выбираем, куда сохранять
                            if (_IdentityList.Count > 1)
                            {
                                // The chooser is filled with names in list order. The picked name
                                // is resolved with GetIDByName, so when names are duplicated the
                                // first identity with that name receives the data.
                                ChooseIdentity ci = new ChooseIdentity();
                                ci.idlist.Items.Clear();
                                foreach (Identity id in _IdentityList)
                                {
                                    ci.idlist.Items.Add(id.IdentityName);
                                }
                                if (ci.idlist.Items.Count > 0)
                                {
                                    ci.idlist.SelectedIndex = 0;
                                    if (ci.ShowDialog() == DialogResult.OK)
                                    {
                                        Identity id = GetIDByName(ci.idlist.Text);

                                        PelsaVoStructures.PelsaVoLoginData ldata = FillOutLoginData(req);
                                        if ((ldata.ServiceName != null) && (ldata.ServiceName != "") && (ldata.Login.Length > 0) && (ldata.Login.Length > 0))
                                        {
                                            if ((ldata.ServiceType == null) || (ldata.ServiceType == ""))
                                            {
                                                ldata.ServiceType = "other";
                                            }
                                            id.AddLoginData(ldata);
                                            id.SaveIdentity();
                                            host.InvUpdateIDInterface();
                                            return true;
                                        }
                                    }
                                }
                            }
                            else if (_IdentityList.Count == 1)
                            {
                                Identity id = (Identity)_IdentityList[0];
                                PelsaVoStructures.PelsaVoLoginData ldata = FillOutLoginData(req);
                                // FillOutLoginData sets ServiceType to WWW whenever the request
                                // gives no type, so the type test passes for any request that has
                                // at least one field.
                                if ((ldata.ServiceName != null) && (ldata.ServiceName != "") && (ldata.ServiceType != null) && (ldata.ServiceType != "") && (ldata.Login.Length > 0) && (ldata.Login.Length > 0))
                                {
                                    id.AddLoginData(ldata);
                                    id.SaveIdentity();
                                    host.InvUpdateIDInterface();
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the first identity that holds this login data, or null.
        /// </summary>
        public Identity GetIdentityByLoginData(PelsaVoStructures.PelsaVoLoginData ldata)
        {
            foreach (Identity id in _IdentityList)
            {
                if (id.CheckLoginDataExist(ldata))
                {
                    return id;
                }
            }
            return null;
        }
        /// <summary>
        /// Maps the known field names onto a login record and ignores all others; when a name
        /// appears twice, the later value wins. The servicename value also becomes the single entry
        /// of Domains, and the username and password are stored as UTF-8 bytes.
        /// </summary>
        public PelsaVoStructures.PelsaVoLoginData FillOutLoginData(PelsaVoStructures.PelsaVoAttribute[] req)
        {
            PelsaVoStructures.PelsaVoLoginData loginstruct = new PelsaVoStructures.PelsaVoLoginData();
            for (int i = 0; i < req.Length; i++)
            {
                switch (req[i].RequestedField)
                {
                    case "servicename":
                        loginstruct.ServiceName = req[i].ReturnField;
                        loginstruct.Domains = new string[1];
                        loginstruct.Domains[0] = req[i].ReturnField;
                        break;
                    case "servicetype":
                        loginstruct.ServiceType = req[i].ReturnField;
                        break;
                    case "username":
                        loginstruct.Login = Encoding.UTF8.GetBytes(req[i].ReturnField);
                        break;
                    case "password":
                        loginstruct.Password = Encoding.UTF8.GetBytes(req[i].ReturnField);
                        break;
                    case "description":
                        loginstruct.ServiceDescription = req[i].ReturnField;
                        break;
                }
                // This test runs after every field, so ServiceType ends as WWW unless a
                // servicetype field supplies a non-empty value. For example, the fields
                // servicename "site" and username "u" give ServiceType "WWW". An empty req leaves
                // the type unset.
                if ((loginstruct.ServiceType == null) || (loginstruct.ServiceType == ""))
                {
                    loginstruct.ServiceType = "WWW";
                }
            }
            return loginstruct;
        }
        public bool CheckLoginDataExist(string servicename, string login, string password)
        {
            foreach (Identity id in _IdentityList)
            {
                if (id.CheckLoginDataExist(servicename, login, password))
                {
                    return true;
                }
            }
            return false;
        }
        public bool CheckPermisionPointerExist(string domain, string login, string password)
        {
            foreach (Identity id in _IdentityList)
            {
                if (id.CheckPermisionPointerExist(domain, login, password))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns the first field whose name matches exactly, case included. It returns null when
        /// the name is absent or the array is empty, which is why callers test the result for null.
        /// </summary>
        public string GetValueByName(PelsaVoStructures.PelsaVoAttribute[] req, string searchfield)
        {
            if (req.Length > 0)
            {
                for (int i = 0; i < req.Length; i++)
                {
                    if (req[i].RequestedField == searchfield)
                    {
                        return req[i].ReturnField;
                    }
                }
            }
            return null;
        }

        #endregion

        #region Получение структуры регистрации
        /// <summary>
        /// The page's requested fields (personal field name, page field name) answered from the
        /// personal data of the identity; with several identities the user chooses one.
        /// </summary>
        public PelsaVoStructures.ReturnValues GetRegisterData(PelsaVoStructures.PelsaVoAttribute[] requestedfields, string servicename)
        {
            // With exactly one identity, that identity is used as is. With none, id stays null and
            // the method returns null.
            Identity id = _IdentityList.Count == 1 ? (Identity)_IdentityList[0] : null;
            if (_IdentityList.Count > 1)
            {
                ChooseIdentity ci = new ChooseIdentity();
                // The list has more than one identity here, so GetIDNames does not return null.
                ci.idlist.Items.AddRange(GetIDNames());
                ci.idlist.SelectedIndex = 0;
                // Cancelling the chooser leaves id null, so the method returns null.
                if (ci.ShowDialog() == DialogResult.OK) id = GetIDByName(ci.idlist.Text);
            }
            if (id == null) return null;
            PelsaVoStructures.PelsaVoPersonalData pd = id.GetPersonalData();
            // Each row pairs a field name a page may ask for with the identity's value. For email,
            // phone and mobile, only the first entry of the list is offered.
            string[,] fields = { { "firstname", pd.FirstName }, { "lastname", pd.LastName }, { "email", First(pd.emails) }, { "country", pd.Country }, { "region", pd.Region }, { "city", pd.City }, { "street", pd.Street }, { "zipcode", pd.Zipcode }, { "dateofbirth", pd.DateOfBirth }, { "phone", First(pd.Phones) }, { "mobile", First(pd.Mobiles) } };
            ArrayList found = new ArrayList();
            for (int i = 0; i < fields.GetLength(0); i++)
            {
                string name = FindReturnFieldName(requestedfields, fields[i, 0]);
                // A field is returned only when the page asked for it and the identity has a
                // value. For example, if the page asks firstname as fname and city as town, and
                // the city is null, only fname comes back, holding the first name as UTF-8 bytes.
                if (name != null && fields[i, 1] != null)
                {
                    PelsaVoStructures.ReturnAttribute attr = new PelsaVoStructures.ReturnAttribute();
                    attr.Name = name;
                    attr.Value = Encoding.UTF8.GetBytes(fields[i, 1]);
                    found.Add(attr);
                }
            }
            // When no field matches, the result is null rather than an empty ReturnValues.
            if (found.Count == 0) return null;
            PelsaVoStructures.ReturnValues values = new PelsaVoStructures.ReturnValues();
            values.Attributes = (PelsaVoStructures.ReturnAttribute[])found.ToArray(typeof(PelsaVoStructures.ReturnAttribute));
            return values;
        }

        /// <summary>
        /// Returns the first array element, or null for a null or empty array.
        /// </summary>
        private static string First(string[] values)
        {
            return values != null && values.Length > 0 ? values[0] : null;
        }
        /// <summary>
        /// The page's field name is lower-cased before the comparison, so FirstName matches
        /// firstname. The first matching entry wins, and its ReturnField names the page field to
        /// fill.
        /// </summary>
        private string FindReturnFieldName(PelsaVoStructures.PelsaVoAttribute[] requestedfields, string inputfieldname)
        {
            for (int i = 0; i < requestedfields.Length; i++)
            {
                if (requestedfields[i].RequestedField.ToLower() == inputfieldname)
                {
                    return requestedfields[i].ReturnField;
                }
            }
            return null;
        }
        #endregion
        /// <summary>
        /// Reads an identity by its position in the list, which follows load and add order.
        /// </summary>
        public Identity this[int pos]
        {
            get
            {
                return (Identity)_IdentityList[pos];
            }
            set
            {
            }
        }
    }
}
