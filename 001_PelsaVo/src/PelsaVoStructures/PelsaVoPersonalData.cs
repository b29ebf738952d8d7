/*
 * Plain data holders for a user's personal profile, with contact lists, key material and backup
 * settings, plus entries describing stored files and named binary strings. Dates here are kept as
 * strings, not parsed values.
 */
namespace PelsaVoStructures
{
	/// <summary>
    /// Summary description for PelsaVoPersonalData.
	/// </summary>
	public class PelsaVoPersonalData
	{
        public PelsaVoPersonalKeys Keys;
        public byte[] ServerPassword;
        public string FirstName;
        public string LastName;
        public string[] emails;
        public string Country;
        public string City;
        public string Street;
        public string DateOfBirth;
        public string Region;
        public string Zipcode;
        public string[]   Phones;
        public string[]   Mobiles;
        public string DefaultLogin;
        public string ActivationExpirationDate;
        public string LastBackupDataDate;
        public PelsaVoAdditionalData[] AdditionalData;
        public bool AllowBackup;
	}

    /// <summary>
    /// Size and Date are stored as text, so callers must parse them themselves.
    /// </summary>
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
}
