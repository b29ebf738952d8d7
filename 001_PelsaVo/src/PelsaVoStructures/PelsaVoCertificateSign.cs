/*
 * Holds a certificate signature's bytes and the hash type used.
 */
namespace PelsaVoStructures
{
    /// <summary>
    /// Defines certificate's sign.
    /// </summary>
    public class PelsaVoCertificateSign
    {
        public HashTypes HashType;
        public byte[] Sign;
    }
}
