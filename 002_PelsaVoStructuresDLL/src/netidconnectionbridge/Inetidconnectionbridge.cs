/*
 * Declares a COM dispatch interface for a connection bridge, with a fixed GUID and a DispId on
 * every member so late-bound clients can call each one by number. Its members cover key pairs
 * passed as strings, connecting to a server, building a command from a name and name/value
 * attributes, reading attributes by name or index, sending commands, and login data for sites.
 */
using System;
using System.Security.Cryptography;
using PelsaVoStructuresDLL;
using System.Runtime.InteropServices;

namespace netidconnectionbridge
{
    /// <summary>
    /// COM clients find this interface by this GUID, so changing it breaks existing registrations
    /// and callers.
    /// </summary>
    [Guid("636DDFAB-2ABE-4848-AA89-FE2A3F06D2F4")]
    public interface Inetidconnectionbridge
    {
        /// <summary>
        /// Dispatch callers invoke members by these numbers, so renumbering or reusing one breaks
        /// compiled clients.
        /// </summary>
        [DispId(1)]
        void GenerateKeys();
        [DispId(2)]
        string GetCryptPublicKey();
        [DispId(3)]
        void SetCryptPublicKey(string key);
        [DispId(4)]
        string GetCryptPrivateKey();
        [DispId(5)]
        void SetCryptPrivateKey(string key);
        [DispId(6)]
        bool ConnectToServer();
        [DispId(7)]
        void DisconectFromServer();
        [DispId(8)]
        bool GetPublicKey(bool iscrypt);
        [DispId(9)]
        string FindServiceTags(string inhtml);
        [DispId(10)]
        void NewServerCommand();
        [DispId(11)]
        bool AddCommandName(string Name);
        [DispId(12)]
        bool AddCommandAttribute(string AttrName, string AttrValue);
        [DispId(13)]
        string GetCommandName();
        [DispId(14)]
        string GetAttributeValue(string name);
        /// <summary>
        /// Overloads need distinct DispIds (14 and 15) because dispatch callers select a member by
        /// ID, not by .NET signature.
        /// </summary>
        [DispId(15)]
        string GetAttributeValue(int pos);
        [DispId(16)]
        string GetAttributeName(int pos);
        [DispId(17)]
        int GetAttributesLength();
        [DispId(18)]
        bool DeleteCommandAttributes();
        [DispId(19)]
        bool SendCommand();
        [DispId(20)]
        bool SendCommandAndCheck();
        [DispId(21)]
        bool GetServiceRequest(string innerhtml);
        [DispId(22)]
        bool SendDomainExist(string sdomain);
        [DispId(23)]
        bool IsConnected();
        [DispId(24)]
        bool GetLoginDataFromSite(string domain, string baseurl);
        [DispId(25)]
        bool SaveLoginDataFromSite(string loginname, string loginvalue, string passname, string passvalue, string domain, string baseurl, bool iscrypt, bool logindataexist);
        [DispId(26)]
        string GetResourceString(string name);
        [DispId(27)]
        string RunHelp();
        [DispId(28)]
        bool Login(string type);
        /// <summary>
        /// This overload of GetLoginDataFromSite has its own DispId, 29, apart from 24 for the
        /// two-argument version.
        /// </summary>
        [DispId(29)]
        bool GetLoginDataFromSite(string domain, string baseurl, string textfields, string passfields);
        [DispId(30)]
        bool AddDomain(string textfields, string passfields, string domain, string url);
    }
}
