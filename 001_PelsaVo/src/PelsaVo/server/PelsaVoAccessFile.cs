/*
 * Holds account fields as raw byte arrays plus a host name string.
 */
namespace PelsaVo.server
{
	public class PelsaVoAccessFile
	{
		public byte[] PelsaVoNumber;
		public byte[] Password;
		public byte[] mail;
		public string Host;
		public byte[] Sign;
		public byte[] Envelope;
		public PelsaVoAccessFile()
		{
		}
	}
}
