/*
 * A 64-byte random key encrypts a message with ServerCryptography's Rijandel call and is wrapped
 * with RSA for side B's public key, and side A signs the cipher with its private key. B checks the
 * signature with A's public key, unwraps the key with its own private key and reads the message
 * back. A signature checked with the wrong public key, a key unwrapped with the wrong private key
 * and a one-bit change to the cipher must all fail.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using netidconnectionbridge;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivinia.Tests
{
    public class BridgeTransportTests
    {
        /// <summary>
        /// Two key pairs, made once for the class: ToXmlString(true) gives a pair with its private
        /// part, ToXmlString(false) only the public part.
        /// </summary>
        private static readonly RSACryptoServiceProvider KeysA = new RSACryptoServiceProvider(2048);
        private static readonly RSACryptoServiceProvider KeysB = new RSACryptoServiceProvider(2048);

        [Fact]
        public void EnvelopeSignedByOneSideIsReadByTheOtherAndTamperingIsRefused()
        {
            byte[] key = new byte[64];
            new RNGCryptoServiceProvider().GetBytes(key);
            byte[] cipher = ServerCryptography.EncryptRijandel(key, Encoding.UTF8.GetBytes("secret login"), 256);
            byte[] envelope = ServerCryptography.EncryptRSA(key, KeysB.ToXmlString(false));
            byte[] sign = ServerCryptography.SignDataSHA1RSA(KeysA.ToXmlString(true), cipher);

            Assert.True(ServerCryptography.VerifySignedDataSHA1RSA(KeysA.ToXmlString(false), cipher, sign));
            byte[] readkey = ServerCryptography.DecryptRSA(envelope, KeysB.ToXmlString(true));
            Assert.Equal("secret login", Encoding.UTF8.GetString(ServerCryptography.DecryptRijandel(readkey, cipher, 256)));

            Assert.False(ServerCryptography.VerifySignedDataSHA1RSA(KeysB.ToXmlString(false), cipher, sign));
            Assert.NotEqual(key, ServerCryptography.DecryptRSA(envelope, KeysA.ToXmlString(true)));
            // Flips the lowest bit of byte 3 after the signature was made, so A's own valid
            // signature no longer matches the cipher.
            cipher[3] ^= 1;
            Assert.False(ServerCryptography.VerifySignedDataSHA1RSA(KeysA.ToXmlString(false), cipher, sign));
        }
    }
}
