/*
 * Data shapes for a server certificate: a program description record, and the certificate itself
 * as envelope, identifier, header, raw data bytes and signature.
 */
namespace PelsaVoStructures
{
	/// <summary>
    /// Defines structure for PelsaVo Server Certificate.
	/// </summary>
    public class PelsaVoProgramCert
    {
        public string Program;
        public int Ver;
        public string PelsaVoNumber;
        public string CertVer;
    }
    
	public class PelsaVoCertificate
	{
		public PelsaVoEnvelope Envelope;
        public string CertificateUUID;
		public PelsaVoCertificateHeader Header;
		public byte[] Data;
		public PelsaVoCertificateSign Sign;
	}
}
