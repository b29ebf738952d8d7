namespace PelsaVoStructuresDLL
{
    /// <summary>
    /// Структура PelsaVoTransport
    /// </summary>
    public struct PelsaVoTransport
    {
        /// <summary>
        /// Copying this struct copies only the array references, so copies share the same Data and
        /// nested byte arrays. A default instance holds null arrays, not empty ones.
        /// </summary>
        public PelsaVoEnvelope Envelope;
        public byte[] Data;
        public PelsaVoSign Sign;
    }

    /// <summary>
    /// Метод хеширования
    /// </summary>
    public enum HashTypes : int
    {
        /// <summary>
        /// The numeric values are fixed explicitly, so a stored or transmitted integer keeps its
        /// meaning. Renumbering or reordering members changes what existing values decode to.
        /// </summary>
        MD5=0,
        SHA1=1,
        SHA256=2,
        SHA512=3
    }

    /// <summary>
    /// Структура общего объекта PelsaVo - используется на сервере
    /// </summary>
    public struct ServerPelsaVo
    {
        public string PelsaVo;
        public byte[] PersonalData;
        public byte[] PersonalDataKey;
        public THAuthSign THEnvelope;
        public string PelsaVoType;
    }

    /// <summary>
    /// Структура общего объекта PelsaVo - используется на клиенте
    /// </summary>
    public struct ClientPelsaVo
    {
        /// <summary>
        /// The array fields start as null in a default instance. Readers must handle null as well
        /// as zero-length arrays.
        /// </summary>
        public string PelsaVoNumber;
        public PelsaVoPersonalData PersonalData;
        public PelsaVoAuthHost AuthHost;
        public PelsaVoLoginData[] LoginData;
        public PelsaVoOtherDataStrings[] OtherStrings;
        public PelsaVoOtherDataFileList[] OtherFiles;
        public string IdentityName;
    }

    /// <summary>
    /// Структура PelsaVoEnvelope
    /// </summary>
    public struct PelsaVoEnvelope
    {
        public byte[] Data;
    }

    /// <summary>
    /// Структура для получения асинхронных ключей подписи
    /// </summary>
    public struct PelsaVoPersonalKeys
    {
        /// <summary>
        /// This field decides which key size the PublicKey and PrivateKey bytes are meant for. Keep
        /// it consistent with the key material stored beside it.
        /// </summary>
        public AsymCryptMethod CryptMethod;
        public byte[] PublicKey;
        public byte[] PrivateKey;
    }

    /// <summary>
    /// Тип вхождения
    /// </summary>
    public enum RequestType : int
    {
        /// <summary>
        /// Explicit values: 0 is plain and 1 is crypt. The default of an uninitialised field is
        /// therefore plain.
        /// </summary>
        plain=0,
        crypt=1
    }

    /// <summary>
    /// Структура PelsaVoServerRequest
    /// </summary>
    public struct PelsaVoServerRequest
    {
        public PelsaVoCommand[] Commands;
    }

    /// <summary>
    /// Структура PelsaVoCommand
    /// </summary>
    public struct PelsaVoCommand
    {
        public string Command;
        public PelsaVoAttribute[] Attributes;
    }

    /// <summary>
    /// Метод ассиметричного шифрования информации
    /// </summary>
    public enum AsymCryptMethod : int
    {
        /// <summary>
        /// RSA1024 is 0, so a default-initialised CryptMethod field means RSA1024.
        /// </summary>
        RSA1024=0,
        RSA2048=1
    }

    /// <summary>
    /// Информация о домене аутентификации
    /// </summary>
    public struct PelsaVoAuthHost
    {
        public string AuthHostIP;
        public string AuthHostDomain;
        public string HostID;
        public string HostSite;
    }

    /// <summary>
    /// Структура для получения отчета от сервера
    /// </summary>
    public struct ReturnAttribute
    {
        public string Name;
        public string Value;
    }

    /// <summary>
    /// Структура PelsaVoSign
    /// </summary>
    public struct PelsaVoSign
    {
        /// <summary>
        /// HashType records which algorithm produced Sign. Changing one without the other leaves a
        /// signature that cannot be checked the same way.
        /// </summary>
        public HashTypes HashType;
        public byte[] Sign;
    }

    /// <summary>
    /// Структура дополнительных данных
    /// </summary>
    public struct PelsaVoAdditionalData
    {
        public string Name;
        public string Type;
        public byte[] Data;
    }

    /// <summary>
    /// Структура для записи идентификатора
    /// </summary>
    public struct PelsaVoEntry
    {
        public string PelsaVo;
        public PelsaVoPersonalData PersonalData;
        public PelsaVoAuthHost[] AuthHosts;
        public PelsaVoAdditionalData[] AdditionalData;
    }

    /// <summary>
    /// Структура PelsaVoHashPassword
    /// </summary>
    public struct PelsaVoHashPassword
    {
        public HashTypes HashType;
        public byte[] Hash;
    }

    /// <summary>
    /// Структура PelsaVoServerPassword
    /// </summary>
    public struct PelsaVoServerPassword
    {
        public byte[] PasswordKey;
    }

    /// <summary>
    /// Структура, которая содержит записи PelsaVoMapEntry на сервере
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

    /// <summary>
    /// Структура, которая содержит авторизацию с помощью УЦ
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

    /// <summary>
    /// Структура PublicField
    /// </summary>
    public struct PublicField
    {
        public string FieldName;
        public string FieldValue;
    }

    /// <summary>
    /// Метод симметричного шифрования
    /// </summary>
    public enum CryptMethod : int
    {
        /// <summary>
        /// Explicit values: AES256 is 0, so an unset field defaults to AES256. Keep the existing
        /// numbers when adding methods.
        /// </summary>
        AES256=0,
        AES128=1,
        DES=2,
        TRDES=3
    }
}
