/*
 * Plain data-holder classes with public fields and no behaviour, for service requests, server
 * commands, requested/returned attribute pairs, personal data and stored login records. Records
 * are built by nesting arrays of these types. Nothing here validates or fills a field, so every
 * field without an initializer stays null until the caller sets it.
 */
using System;
namespace PelsaVoStructuresDLL
{ 
    public class ReturnValues
    {
        public ReturnAttribute[] Attributes;
    }
    public class LoginFromFileAttr
    {
        public string PelsaVoNumber;
        public bool isblocked;
    }
    public class PelsaVoServiceRequest
    {
        public string ServiceName;
        public string ServiceType;
        public PelsaVoCommand[] Commands;
    }
    public class PelsaVoServerCommand
    {
        public string Command;
        public PelsaVoServerAttribute[] Attributes;
    }
    /// <summary>
    /// Pairs a requested field with a returned value in the same way as PelsaVoAttribute, but the
    /// returned value is raw bytes rather than text.
    /// </summary>
    public class PelsaVoServerAttribute
    {
        public string RequestedField;
        public byte[] ReturnField;
    }
    public class PelsaVoAttribute
    {
        public string RequestedField;
        public string ReturnField;
        /// <summary>
        /// This is the only field in these classes with an initial value, so an attribute that
        /// never sets Type still reports "string".
        /// </summary>
        public string Type = "string";
    }
    public class PelsaVoPersonalData
    {
        public PelsaVoPersonalKeys Keys;
        public string ServerPassword;
        public string FirstName;
        public string LastName;
        public string[] emails;
        public string Country;
        public string City;
        public string Street;
        /// <summary>
        /// Dates in this class and in the classes below are kept as plain strings, and no format is
        /// checked.
        /// </summary>
        public string DateOfBirth;
        public string Region;
        public string Zipcode;
        public string[] Phones;
        public string[] Mobiles;
        public string DefaultLogin;
        public string ActivationExpirationDate;
        public string LastBackupDataDate;
        public PelsaVoAdditionalData[] AdditionalData;
    }

    public class PelsaVoOtherDataFileList
    {
        public string Name;
        public string Size;
        public string Date;
        public string Description;
        public string FileName;
    }
    public class PelsaVoOtherDataStrings
    {
        public string Name;
        public byte[] data;
    }
    
    public class PelsaVoLoginData
    {
        public string ServiceName;
        public string ServiceType;
        public string ServiceDescription;
        /// <summary>
        /// Login and Password are byte arrays, while the service fields beside them are strings.
        /// </summary>
        public byte[] Login;
        public byte[] Password;
        public string Rule;
        public PelsaVoEnvelope KeyDataEnvelope;
        public string LoginExpireDate;
        public PelsaVoSign OwnerSign;
        public PelsaVoAdditionalData[] AdditionalData;
        public PelsaVoLoginURL[] LoginUrls;

    }
    public class PelsaVoLoginURL
    {
        public string URL;
        public PelsaVoAdditionalData[] AdditionalData;
    }
}
