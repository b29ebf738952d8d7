using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using PelsaVoStructures;

namespace PelsaVo.identity
{
    /// <summary>
    /// One identity: its personal data, login data, permission pointers, certificates and other
    /// data, kept in an .idt file in the identity's own folder. The file holds the SHA-512 of the
    /// password hash, then the ClientPelsaVo structure encrypted under the password hash (its 64
    /// bytes are the Rijndael key and IV). A virtual identity is loaded from bytes and has no file.
    /// </summary>
    public partial class Identity
    {
        public string IdentityName;
        public string _PelsaVoNumber;
        public PelsaVoHashPassword PassHash;
        public Form1 host;
        public bool isvirtual = false;
        public bool SaveBriviniaForce = false;
        public bool updateid = false;
        public ArrayList _PermisionPointers = new ArrayList();
        public ArrayList _Certificates = new ArrayList();
        public ArrayList receivedcopieddata = new ArrayList();
        public ArrayList receivedpermisionpointers = new ArrayList();
        public ArrayList rejectedlist = new ArrayList();

        private ClientPelsaVo data;
        private List<PelsaVoLoginData> _LoginData = new List<PelsaVoLoginData>();
        private ArrayList _OtherStrings = new ArrayList();
        private ArrayList _OtherFiles = new ArrayList();
        private string _BriviniaPath = "";
        private string _Status = "NotConnected";
        private string _IdentityPath;

        public Identity()
        {
            data.PersonalData = new PelsaVoPersonalData();
        }

        #region Properties
        /// <summary>
        /// The .idt file's path, always with backslashes, as the program's path handling expects
        /// (under Mono, MONO_IOMAP=all maps them).
        /// </summary>
        public string IdentityPath
        {
            get { return _IdentityPath; }
            set { _IdentityPath = value == null ? null : value.Replace('/', '\\'); }
        }

        public string PelsaVoNumber
        {
            get { return _PelsaVoNumber; }
            set { _PelsaVoNumber = value; }
        }

        /// <summary>
        /// The connection state shown on the identity's panel ("NotConnected", "Connecting",
        /// "Connected"); the server thread sets it, and the form shows it.
        /// </summary>
        public string Status
        {
            get { return _Status; }
            set
            {
                _Status = value;
                if (host != null) host.InvUpdateIDStatus();
            }
        }

        public bool AllowBackup
        {
            get { return data.PersonalData.AllowBackup; }
            set { data.PersonalData.AllowBackup = value; }
        }

        public string LastBackupDate
        {
            get { return data.PersonalData.LastBackupDataDate; }
            set { data.PersonalData.LastBackupDataDate = value; }
        }
        #endregion

        #region Loading and saving
        /// <summary>
        /// Loads the identity from its file, or from identitydata when that is given. False when
        /// the password does not open it.
        /// </summary>
        public bool LoadIdentity(byte[] password, string briviniapath, byte[] identitydata)
        {
            try
            {
                byte[] file = identitydata ?? File.ReadAllBytes(IdentityPath);
                if (!LoadData(new SHA512Managed().ComputeHash(password), file)) return false;
                _BriviniaPath = briviniapath;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads an identity file's bytes under the password hash; false when they are not the
        /// identity of that password.
        /// </summary>
        private bool LoadData(byte[] hash, byte[] file)
        {
            try
            {
                byte[] check = new SHA512Managed().ComputeHash(hash);
                for (int i = 0; i < check.Length; i++)
                {
                    if (file[i] != check[i]) return false;
                }
                PassHash.HashType = HashTypes.SHA512;
                PassHash.Hash = hash;
                data = (ClientPelsaVo)new XmlSerializer(typeof(ClientPelsaVo)).Deserialize(new MemoryStream(Crypt(false, file, check.Length)));
                if (data.PersonalData == null) data.PersonalData = new PelsaVoPersonalData();
                IdentityName = data.IdentityName ?? Path.GetFileNameWithoutExtension(IdentityPath);
                _PelsaVoNumber = data.PelsaVoNumber;
                _LoginData = new List<PelsaVoLoginData>(data.LoginData ?? new PelsaVoLoginData[0]);
                _OtherStrings = new ArrayList(data.OtherStrings ?? new PelsaVoOtherDataStrings[0]);
                _OtherFiles = new ArrayList(data.OtherFiles ?? new PelsaVoOtherDataFileList[0]);
                _PermisionPointers = new ArrayList(data.PermisionPointers ?? new PelsaVoLoginData[0]);
                _Certificates = new ArrayList(data.Certificates ?? new PelsaVoCertificate[0]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The identity file's bytes: the check of the password hash, then the encrypted data.
        /// </summary>
        public byte[] GetIdentityData()
        {
            data.IdentityName = IdentityName;
            data.PelsaVoNumber = _PelsaVoNumber;
            data.LoginData = _LoginData.ToArray();
            data.OtherStrings = (PelsaVoOtherDataStrings[])_OtherStrings.ToArray(typeof(PelsaVoOtherDataStrings));
            data.OtherFiles = (PelsaVoOtherDataFileList[])_OtherFiles.ToArray(typeof(PelsaVoOtherDataFileList));
            data.PermisionPointers = (PelsaVoLoginData[])_PermisionPointers.ToArray(typeof(PelsaVoLoginData));
            data.Certificates = (PelsaVoCertificate[])_Certificates.ToArray(typeof(PelsaVoCertificate));
            MemoryStream ms = new MemoryStream();
            new XmlSerializer(typeof(ClientPelsaVo)).Serialize(new StreamWriter(ms) { AutoFlush = true }, data);
            byte[] check = new SHA512Managed().ComputeHash(PassHash.Hash);
            byte[] cipher = Crypt(true, ms.ToArray(), 0);
            byte[] file = new byte[check.Length + cipher.Length];
            check.CopyTo(file, 0);
            cipher.CopyTo(file, check.Length);
            return file;
        }

        public void SaveIdentity()
        {
            if (isvirtual) return;
            Directory.CreateDirectory(Path.GetDirectoryName(IdentityPath));
            File.WriteAllBytes(IdentityPath, GetIdentityData());
            if (SaveBriviniaForce)
            {
                string mtk = Path.Combine(Path.GetDirectoryName(IdentityPath), IdentityName + ".mtk");
                if (File.Exists(_BriviniaPath) && Path.GetFullPath(_BriviniaPath) != Path.GetFullPath(mtk)) File.Copy(_BriviniaPath, mtk, true);
                SaveBriviniaForce = false;
            }
        }

        /// <summary>
        /// Saves the identity and, with backup, sends a copy to the identity server.
        /// </summary>
        public void SaveIdentity(bool backup)
        {
            SaveIdentity();
            if (backup) BackupIdentity();
        }

        public void IDFinalize()
        {
            DisconnectFromServer();
            _LoginData.Clear();
            _OtherStrings.Clear();
            _OtherFiles.Clear();
            _PermisionPointers.Clear();
            data.PersonalData = new PelsaVoPersonalData();
        }
        #endregion

        #region Personal data
        public void FillPersonalData(PelsaVoPersonalData personaldata)
        {
            data.PersonalData = personaldata;
        }

        public PelsaVoPersonalData GetPersonalData()
        {
            return data.PersonalData;
        }

        /// <summary>
        /// Days left until the registration expires; 0 when no date is known.
        /// </summary>
        public int CheckIdValidaton()
        {
            DateTime expires;
            if (DateTime.TryParse(data.PersonalData.ActivationExpirationDate, out expires))
            {
                return (int)(expires - DateTime.Now).TotalDays;
            }
            return 0;
        }
        #endregion

        #region Login data
        /// <summary>
        /// The service types in use, in order of first use; null when there is no login data.
        /// </summary>
        public string[] GetServiceTypeList()
        {
            List<string> types = new List<string>();
            foreach (PelsaVoLoginData ld in _LoginData)
            {
                if (ld.ServiceType != null && !types.Contains(ld.ServiceType)) types.Add(ld.ServiceType);
            }
            return types.Count > 0 ? types.ToArray() : null;
        }

        public int GetLoginDataCount()
        {
            return _LoginData.Count;
        }

        public PelsaVoLoginData GetLoginData(int i)
        {
            return _LoginData[i];
        }

        public void AddLoginData(PelsaVoLoginData ldata)
        {
            ldata.TimeStamp = DateTime.Now;
            _LoginData.Add(ldata);
        }

        public void RemoveLoginData(PelsaVoLoginData ldata)
        {
            _LoginData.Remove(ldata);
        }

        public bool CheckLoginDataExist(PelsaVoLoginData ldata)
        {
            return _LoginData.Contains(ldata);
        }

        public bool CheckLoginDataExist(string servicename, string login, string password)
        {
            return FindLoginData(_LoginData, servicename, login, password);
        }

        private static bool FindLoginData(IEnumerable list, string servicename, string login, string password)
        {
            foreach (PelsaVoLoginData ld in list)
            {
                if (MatchDomain(ld, servicename) && Encoding.UTF8.GetString(ld.Login) == login && Encoding.UTF8.GetString(ld.Password) == password) return true;
            }
            return false;
        }

        /// <summary>
        /// Login data belongs to a domain when its service name is the domain or the domain is
        /// one of its domains.
        /// </summary>
        private static bool MatchDomain(PelsaVoLoginData ld, string domain)
        {
            return domain != null && ((ld.ServiceName != null && ld.ServiceName.ToLower() == domain.ToLower()) || ld.CheckDomainExist(domain));
        }

        public ArrayList GetLoginDataByDomain(string domain)
        {
            ArrayList result = new ArrayList();
            foreach (PelsaVoLoginData ld in _LoginData)
            {
                if (MatchDomain(ld, domain)) result.Add(ld);
            }
            return result;
        }

        /// <summary>
        /// Login data of the service, those whose name, type and UID all match first.
        /// </summary>
        public ArrayList GetLoginDataByServiceProperties(string servicename, string servicetype, string serviceuid)
        {
            ArrayList result = GetLoginDataByDomain(servicename);
            ArrayList exact = new ArrayList();
            foreach (PelsaVoLoginData ld in result)
            {
                if (Same(ld.ServiceType, servicetype) && Same(ld.ServiceUID, serviceuid)) exact.Add(ld);
            }
            foreach (PelsaVoLoginData ld in result)
            {
                if (!exact.Contains(ld)) exact.Add(ld);
            }
            return exact;
        }

        /// <summary>
        /// Login data of the service, those whose UID matches first.
        /// </summary>
        public ArrayList GetLoginDataByServiceType(string servicename, string serviceuid)
        {
            return GetLoginDataByServiceProperties(servicename, null, serviceuid);
        }

        private static bool Same(string a, string b)
        {
            return b == null || (a != null && a.ToLower() == b.ToLower());
        }

        /// <summary>
        /// The login URLs of the domain's login data bound to this URL whose field names are among
        /// the page's text and password fields (names joined by "'"); any fields when none are
        /// given.
        /// </summary>
        public ArrayList GetLoginDataByUrl(string servicename, string url, string textfields, string passfields)
        {
            ArrayList result = new ArrayList();
            foreach (PelsaVoLoginData ld in GetLoginDataByDomain(servicename))
            {
                if (ld.LoginUrls == null) continue;
                foreach (PelsaVoLoginURL lurl in ld.LoginUrls)
                {
                    if (lurl.URL == url && FieldsOnPage(lurl, "username", textfields) && FieldsOnPage(lurl, "password", passfields))
                    {
                        PelsaVoLoginUrl found = new PelsaVoLoginUrl();
                        found.lurl = lurl;
                        found.login = ld.Login;
                        found.pass = ld.Password;
                        result.Add(found);
                    }
                }
            }
            return result;
        }

        private static bool FieldsOnPage(PelsaVoLoginURL lurl, string name, string fields)
        {
            if (fields == null || fields == "" || lurl.AdditionalData == null) return true;
            foreach (PelsaVoAdditionalData ad in lurl.AdditionalData)
            {
                if (ad.Name != null && ad.Name.ToLower() == name && Array.IndexOf(fields.Split('\''), Encoding.UTF8.GetString(ad.Data)) < 0) return false;
            }
            return true;
        }

        public List<PelsaVoLoginDataNamePair> GetLoginDataNames()
        {
            List<PelsaVoLoginDataNamePair> names = new List<PelsaVoLoginDataNamePair>();
            foreach (PelsaVoLoginData ld in _LoginData)
            {
                PelsaVoLoginDataNamePair pair = new PelsaVoLoginDataNamePair();
                pair.Name = ld.ServiceName + " -> " + Encoding.UTF8.GetString(ld.Login);
                pair.data = ld;
                names.Add(pair);
            }
            return names.Count > 0 ? names : null;
        }

        /// <summary>
        /// Drops received permission pointers whose time is over, and the expired entries of the
        /// pointers given to others.
        /// </summary>
        public void CheckLoginDataExpirationDates()
        {
            bool changed = false;
            for (int i = _PermisionPointers.Count - 1; i > -1; i--)
            {
                PelsaVoLoginData pointer = (PelsaVoLoginData)_PermisionPointers[i];
                if (pointer.LoginExpireDate != DateTime.MinValue && pointer.LoginExpireDate < DateTime.Now)
                {
                    _PermisionPointers.RemoveAt(i);
                    changed = true;
                }
            }
            foreach (PelsaVoLoginData ld in _LoginData)
            {
                if (ld.PermisionEntries == null) continue;
                List<PelsaVoPermisionEntry> entries = new List<PelsaVoPermisionEntry>(ld.PermisionEntries);
                if (entries.RemoveAll(delegate(PelsaVoPermisionEntry entry) { return entry.DateExpiration < DateTime.Now; }) > 0)
                {
                    ld.PermisionEntries = entries.ToArray();
                    changed = true;
                }
            }
            if (changed) SaveIdentity();
        }
        #endregion

        #region Permission pointers
        /// <summary>
        /// Takes a received pointer; one that the same sender sent again for the same service
        /// replaces the earlier.
        /// </summary>
        public void AddPermisionPointer(PelsaVoLoginData pointer)
        {
            for (int i = _PermisionPointers.Count - 1; i > -1; i--)
            {
                PelsaVoLoginData old = (PelsaVoLoginData)_PermisionPointers[i];
                if (old.Sender == pointer.Sender && old.ServiceName == pointer.ServiceName) _PermisionPointers.RemoveAt(i);
            }
            _PermisionPointers.Add(pointer);
        }

        public bool CheckPermisionPointerExist(string domain, string login, string password)
        {
            return FindLoginData(_PermisionPointers, domain, login, password);
        }
        #endregion

        #region Other data
        public ArrayList GetOtherDataStrings()
        {
            return _OtherStrings;
        }

        public void AddOtherDataString(PelsaVoOtherDataStrings entry)
        {
            _OtherStrings.Add(entry);
        }

        public void RemoveOtherDataString(PelsaVoOtherDataStrings entry)
        {
            _OtherStrings.Remove(entry);
        }

        public ArrayList GetOtherDataFiles()
        {
            return _OtherFiles;
        }

        private string OtherDataFilePath(PelsaVoOtherDataFileList entry)
        {
            return Path.Combine(Path.GetDirectoryName(IdentityPath), entry.FileName + ".dat");
        }

        /// <summary>
        /// Keeps the file, encrypted like the identity, in the identity's folder.
        /// </summary>
        public void AddOtherDataFile(PelsaVoOtherDataFileList entry, string filename)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IdentityPath));
            File.WriteAllBytes(OtherDataFilePath(entry), Crypt(true, File.ReadAllBytes(filename), 0));
            _OtherFiles.Add(entry);
        }

        public void RemoveOtherDataFile(PelsaVoOtherDataFileList entry)
        {
            _OtherFiles.Remove(entry);
            File.Delete(OtherDataFilePath(entry));
        }

        public void SaveFileToDisc(PelsaVoOtherDataFileList entry, string folder)
        {
            File.WriteAllBytes(Path.Combine(folder, entry.FileName), Crypt(false, File.ReadAllBytes(OtherDataFilePath(entry)), 0));
        }

        /// <summary>
        /// Rijndael with 256-bit blocks under the password hash: its first half is the key, its
        /// second the IV.
        /// </summary>
        private byte[] Crypt(bool encrypt, byte[] bytes, int offset)
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.BlockSize = 256;
            aes.KeySize = 256;
            byte[] key = new byte[32];
            byte[] iv = new byte[32];
            Array.Copy(PassHash.Hash, key, 32);
            Array.Copy(PassHash.Hash, 32, iv, 0, 32);
            ICryptoTransform transform = encrypt ? aes.CreateEncryptor(key, iv) : aes.CreateDecryptor(key, iv);
            return transform.TransformFinalBlock(bytes, offset, bytes.Length - offset);
        }
        #endregion
    }
}
