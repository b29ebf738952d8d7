using System.Security.Cryptography;
using System.Text;
using PelsaVoStructures;

namespace PelsaVo.identity
{
    public class IdentityEncyption
    {
        /// <summary>
        /// A new RSA 2048 pair for the identity, each key as the UTF-8 of its XML form.
        /// </summary>
        public PelsaVoPersonalKeys GeneratePersonalKeys()
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            PelsaVoPersonalKeys keys = new PelsaVoPersonalKeys();
            keys.CryptMethod = AsymCryptMethod.RSA2048;
            keys.PublicKey = Encoding.UTF8.GetBytes(rsa.ToXmlString(false));
            keys.PrivateKey = Encoding.UTF8.GetBytes(rsa.ToXmlString(true));
            return keys;
        }
    }
}
