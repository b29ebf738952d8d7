/*
 * Plain data types shared across the program, none of which has methods. Integer-backed enums name
 * asymmetric and symmetric ciphers, hash digests, and plain or encrypted requests. Public-field
 * structs describe identities, authentication hosts, commands, signatures and server-side records.
 * Because these are structs, assigning one copies its fields, but array members such as LoginData
 * or Hash still point to the same arrays afterwards. Client-side records such as ClientPelsaVo and
 * PelsaVoEntry hold structured data. Server-side records such as ServerPelsaVo and ServerMapID
 * hold personal data and keys as byte arrays, next to a THAuthSign envelope.
 */
using System;

namespace PelsaVoStructures
{
    /// <summary>
    /// PelsaVoPersonalKeys.CryptMethod uses this enum. The values are fixed explicitly, so
    /// renumbering would change the meaning of any integer already stored.
    /// </summary>
    public enum AsymCryptMethod : int
    {
        RSA1024 = 0,
        RSA2048 = 1,
    }

    /// <summary>
    /// THAuthSign.CryptMethod is a string, not this enum, so the two must not be confused.
    /// </summary>
    public enum CryptMethod : int
    {
        AES256 = 0,
        AES128 = 1,
        DES = 2,
        TRDES = 3,
    }

    /// <summary>
    /// Selects the digest for PelsaVoHashPassword and PelsaVoSign; values persist as integers.
    /// </summary>
    public enum HashTypes : int
    {
        MD5 = 0,
        SHA1 = 1,
        SHA256 = 2,
        SHA512 = 3,
    }

    public enum RequestType : int
    {
        plain = 0,
        crypt = 1,
    }

    /// <summary>
    /// LoginData, OtherStrings, OtherFiles, PermisionPointers and Certificates are arrays that are
    /// null until they are assigned.
    /// </summary>
    public struct ClientPelsaVo
    {
        public string PelsaVoNumber;
        public PelsaVoPersonalData PersonalData;
        public PelsaVoAuthHost AuthHost;
        public PelsaVoLoginData[] LoginData;
        public PelsaVoOtherDataStrings[] OtherStrings;
        public PelsaVoOtherDataFileList[] OtherFiles;
        /// <summary>
        /// Reuses PelsaVoLoginData to hold permission pointers.
        /// </summary>
        public PelsaVoLoginData[] PermisionPointers;
        public PelsaVoCertificate[] Certificates;
        public string IdentityName;
    }

    public struct PelsaVoAdditionalData
    {
        public string Name;
        public string Type;
        public byte[] Data;
    }

    public struct PelsaVoAuthHost
    {
        public string AuthHostIP;
        public string AuthHostDomain;
        public string HostID;
        public string HostSite;
    }

    public struct PelsaVoCommand
    {
        public string Command;
        public PelsaVoAttribute[] Attributes;
    }

    public struct PelsaVoEnvelope
    {
        public byte[] Data;
    }

    public struct PelsaVoHashPassword
    {
        public HashTypes HashType;
        public byte[] Hash;
    }

    public struct PelsaVoPersonalKeys
    {
        public AsymCryptMethod CryptMethod;
        public byte[] PublicKey;
        public byte[] PrivateKey;
    }

    public struct PelsaVoServerAttribute
    {
        public string RequestedField;
        public byte[] ReturnField;
    }

    public struct PelsaVoServerPassword
    {
        public byte[] PasswordKey;
    }

    public struct PelsaVoServerRequest
    {
        public PelsaVoCommand[] Commands;
    }

    public struct PelsaVoSign
    {
        public HashTypes HashType;
        public byte[] Sign;
    }

    public struct PelsaVoEntry
    {
        public string PelsaVo;
        public PelsaVoPersonalData PersonalData;
        public PelsaVoAuthHost[] AuthHosts;
        public PelsaVoAdditionalData[] AdditionalData;
    }

    public struct PublicField
    {
        public string FieldName;
        public string FieldValue;
    }

    public struct ReturnAttribute
    {
        public string Name;
        public byte[] Value;
    }

    /// <summary>
    /// UpdateRequired and THEnvelope travel with the mapping of a number to its authentication
    /// hosts.
    /// </summary>
    public struct ServerMapID
    {
        public string PelsaVo;
        public PelsaVoAuthHost[] AuthHosts;
        public string PelsaVoType;
        public byte[] PasswordKey;
        public bool UpdateRequired;
        public THAuthSign THEnvelope;
    }

    public struct ServerPelsaVo
    {
        public string PelsaVo;
        public byte[] PersonalData;
        public byte[] PersonalDataKey;
        public THAuthSign THEnvelope;
        public string PelsaVoType;
    }

    /// <summary>
    /// Except for the two strings, every field is raw bytes, and nothing here encodes or checks
    /// them.
    /// </summary>
    public struct THAuthSign
    {
        public string CryptMethod;
        public string PublicKey;
        public byte[] Signature;
        public byte[] Fields;
        public byte[] AuthorizationDate;
        public byte[] AuthMethod;
    }
}
