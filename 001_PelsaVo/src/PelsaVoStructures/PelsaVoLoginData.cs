/*
 * Plain data for one stored login to a service: its domains, login and password bytes, URLs,
 * permissions and signing data, plus small helper types for URLs, permission entries and name
 * pairs.
 */
using System;

namespace PelsaVoStructures
{
	/// <summary>
	/// Summary description for PelsaVoLoginData.
	/// </summary>
	public class PelsaVoLoginData
	{
        public string ServiceName;
        public string ServiceUID;
        public string ServiceType;
        public string ServiceDescription;
		public string[] Domains;
		public byte[] Login;
		public byte[] Password;
		public string Rule;
        public PelsaVoEnvelope KeyDataEnvelope;
		public DateTime LoginExpireDate;
		public DateTime TimeStamp;
		public PelsaVoSign OwnerSign;
        public PelsaVoAdditionalData[] AdditionalData;
        public PelsaVoLoginURL[] LoginUrls;
        public string Sender;
        public PelsaVoPermisionEntry[] PermisionEntries;
        public string command;
        public bool modified;
        public int LoginDataID;

        /// <summary>
        /// Scans Domains in order with case-sensitive ordinal string equality and returns false
        /// when Domains is null or empty. For Domains {"a.com"}, "a.com" gives true and "A.com"
        /// gives false.
        /// </summary>
        public bool CheckDomainExist(string domain)
        {
            if (Domains != null && Domains.Length > 0)
            {
                for (int i = 0; i < Domains.Length; i++)
                {
                    if (Domains[i] == domain)
                        return true;
                }
            }

            return false;
        }
		
	}



    public class PelsaVoPermisionEntry
    {
        public string PelsaVoNumber;
        public DateTime DateExpiration;
        public string command;
    }


    public class PelsaVoLoginURL
    {
        public string URL;
        public PelsaVoAdditionalData[] AdditionalData;
    }

    /// <summary>
    /// Wraps a PelsaVoLoginURL with its own login and password bytes; the type name differs from
    /// PelsaVoLoginURL only in letter case.
    /// </summary>
    public class PelsaVoLoginUrl
    {
        public PelsaVoLoginURL lurl;
        public byte[]         login;
        public byte[]         pass;
    }

    public class PelsaVoLoginDataNamePair
    {
        public string       Name;
        public PelsaVoLoginData data;
    }

    
}
