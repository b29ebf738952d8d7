/*
 * Static helpers built on the .NET cryptography providers. They cover RSA encryption with keys
 * given as XML strings, Rijndael encryption whose key and IV are cut from a single byte array, and
 * SHA1-with-RSA signing and verifying. Each call creates its own provider, so calls share no
 * state. The Rijndael pair undo each other only when they get the same key array and keylength.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
namespace netidconnectionbridge
{
    public class ServerCryptography
    {
        public ServerCryptography()
        {
        }
        /// <summary>
        /// Passing false to Encrypt selects PKCS#1 v1.5 padding instead of OAEP, and DecryptRSA
        /// uses the same setting. An exception from Encrypt is caught and the method returns null.
        /// A malformed key string still throws, because FromXmlString runs outside the try.
        /// </summary>
        public static Byte[] EncryptRSA(byte [] toencrypt,String key)
        {
            RSACryptoServiceProvider rsa=new RSACryptoServiceProvider();
            rsa.FromXmlString(key);
            try
            {
                return rsa.Encrypt(toencrypt,false);
            }
            catch (Exception e)
            {
            }
            return null;
            }
        /// <summary>
        /// The XML key must include the private key. Like EncryptRSA, this method returns null when
        /// Decrypt throws.
        /// </summary>
        public static Byte[] DecryptRSA(byte [] todecrypt,String key)
        {
            RSACryptoServiceProvider rsa=new RSACryptoServiceProvider();
            rsa.FromXmlString(key);
            try
            {
                return rsa.Decrypt(todecrypt,false);
            }
            catch (Exception e)
            {
            }
            return null;
        }

        public static byte[] EncryptRijandel(byte[] key, byte[] toencrypt, int keylength)
        {
            Byte[] Rijkey = null;
            Byte[] Rijiv = null;
            //set rijandels key and iv, iv is last half of the given key
            Rijkey = new byte[key.Length/2];
            // The key array must have an even length. With a 5-byte key, both halves get 2 bytes,
            // and the second loop then writes to index 2 of the IV, which throws.
            Rijiv = new byte[key.Length/2];
            for (int i = 0; i < key.Length / 2;i++ )
            {
                Rijkey[i] = key[i];
            }
            for (int i = key.Length / 2; i< key.Length; i++)
            {
                Rijiv[i - (key.Length / 2)] = key[i];
            }
            RijndaelManaged aesAlg = new RijndaelManaged();
            // keylength is in bits and sets both the block size and the key size, so each half of
            // key must be keylength/8 bytes long. For example, a 64-byte key gives two 32-byte
            // halves and needs a keylength of 256.
            aesAlg.BlockSize = keylength;
            aesAlg.KeySize = keylength;
            aesAlg.Key = Rijkey;
            aesAlg.IV =Rijiv;
            ICryptoTransform encryptor = aesAlg.CreateEncryptor(Rijkey, Rijiv);
            MemoryStream msEncrypt = new MemoryStream();
            CryptoStream csEncrypt = new CryptoStream( msEncrypt,encryptor,CryptoStreamMode.Write);
            csEncrypt.Write(toencrypt, 0, toencrypt.Length);
            // This writes the padded final block; without it, the last block would be missing from
            // msEncrypt.
            csEncrypt.FlushFinalBlock();
            return msEncrypt.ToArray();
        }
        public static byte[] DecryptRijandel(byte[] key, byte[] todecrypt, int keylength)
        {
            Byte[] Rijkey = null;
            Byte[] Rijiv = null;
            //set rijandels key and iv, iv is last half of the given key
            Rijkey = new byte[key.Length / 2];
            Rijiv = new byte[key.Length / 2];
            for (int i = 0; i < key.Length / 2; i++)
            {
                Rijkey[i] = key[i];
            }
            for (int i = key.Length / 2; i < key.Length; i++)
            {
                Rijiv[i - (key.Length / 2)] = key[i];
            }
            RijndaelManaged aesAlg = new RijndaelManaged();
            aesAlg.BlockSize = keylength;
            aesAlg.KeySize = keylength;
            aesAlg.Key = Rijkey;
            aesAlg.IV = Rijiv;
            ICryptoTransform decryptor = aesAlg.CreateDecryptor(Rijkey, Rijiv);
            MemoryStream msDecrypt = new MemoryStream(todecrypt);
            CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            MemoryStream msPlain = new MemoryStream();
            // Reading through the CryptoStream decrypts the data and removes the padding that was
            // added on encryption.
            csDecrypt.CopyTo(msPlain);
            return msPlain.ToArray();
        }
        public static byte[] SignDataSHA1RSA(string key, byte[] data)
        {
            //calculate hash of data
            SHA1Managed sha1Hash = new SHA1Managed();
            byte[] hashvalue;
            hashvalue=sha1Hash.ComputeHash(data);
            //sign hash
            RSACryptoServiceProvider hashsign = new RSACryptoServiceProvider();
            hashsign.FromXmlString(key);
            return hashsign.SignHash(hashvalue, CryptoConfig.MapNameToOID("SHA1"));
        }
        public static bool VerifySignedDataSHA1RSA(string key, byte[] data, byte[] hash)
        {
            //calculate hash of data
            SHA1Managed sha1Hash = new SHA1Managed();
            byte[] hashvalue;
            hashvalue = sha1Hash.ComputeHash(data);
            //verify hash
            RSACryptoServiceProvider hashsign = new RSACryptoServiceProvider();
            hashsign.FromXmlString(key);
            // The third argument is checked as the RSA signature over the SHA1 hash of data, not
            // as a hash.
            return hashsign.VerifyHash(hashvalue, CryptoConfig.MapNameToOID("SHA1"), hash);
        }
    }
}
