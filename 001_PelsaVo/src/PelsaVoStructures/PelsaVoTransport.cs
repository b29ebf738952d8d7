/*
 * Carries an enveloped, signed data payload with a public key string and a response flag.
 */
namespace PelsaVoStructures
{
	/// <summary>
	/// Summary description for PelsaVoTransport.
	/// </summary>
	public class PelsaVoTransport
	{
		public PelsaVoEnvelope Envelope;
		public byte[] Data;
		public PelsaVoSign Sign;
        public string publickey;
		public bool Response;
	}
}
