using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using netidconnectionbridge;
using PelsaVoStructuresDLL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivinia.Tests
{
    public class BridgeTransportTests
    {
        private static readonly RSACryptoServiceProvider KeysA = new RSACryptoServiceProvider(2048);
        private static readonly RSACryptoServiceProvider KeysB = new RSACryptoServiceProvider(2048);

        [Fact]
        public void EnvelopeSignedByOneSideIsReadByTheOtherAndTamperingIsRefused()
        {
            byte[] key = new byte[64];
            new RNGCryptoServiceProvider().GetBytes(key);
            byte[] cipher = ServerCryptography.EncryptRijandel(key, Encoding.UTF8.GetBytes("secret login"), 256);
            byte[] envelope = ServerCryptography.EncryptRSA(key, KeysB.ToXmlString(false));
            byte[] sign = ServerCryptography.SignDataSHA512RSA(KeysA.ToXmlString(true), cipher);

            Assert.True(ServerCryptography.VerifySignedDataSHA512RSA(KeysA.ToXmlString(false), cipher, sign));
            byte[] readkey = ServerCryptography.DecryptRSA(envelope, KeysB.ToXmlString(true));
            Assert.Equal("secret login", Encoding.UTF8.GetString(ServerCryptography.DecryptRijandel(readkey, cipher, 256)).TrimEnd('\0'));

            Assert.False(ServerCryptography.VerifySignedDataSHA512RSA(KeysB.ToXmlString(false), cipher, sign));
            Assert.NotEqual(key, ServerCryptography.DecryptRSA(envelope, KeysA.ToXmlString(true)));
            cipher[3] ^= 1;
            Assert.False(ServerCryptography.VerifySignedDataSHA512RSA(KeysA.ToXmlString(false), cipher, sign));
        }

        [Fact]
        public void BridgeExchangesKeysAndReadsEncryptedLoginBack()
        {
            using (ListenerPeer peer = new ListenerPeer(KeysA))
            {
                ServerOperation bridge = new ServerOperation();
                Assert.True(bridge.ConnectToServer());
                Assert.True(bridge.GetPublicKey(true));
                Assert.True(bridge.Login("[.NetPassport]"));
                Assert.Equal("user@example.org", bridge.GetAttributeValue(0));
                Assert.Equal("pa55", bridge.GetAttributeValue("password"));
                bridge.DisconectFromServer();
                Assert.Equal("[.NetPassport]", peer.LoginType);
                Assert.True(peer.ReadEncrypted);
            }
        }

        [Fact]
        public void BridgeRefusesAnswerWithChangedByteOrWrongSignature()
        {
            foreach (bool wrongkey in new[] { false, true })
            {
                using (ListenerPeer peer = new ListenerPeer(KeysA))
                {
                    peer.Tamper = !wrongkey;
                    peer.SignWith = wrongkey ? KeysB : KeysA;
                    ServerOperation bridge = new ServerOperation();
                    Assert.True(bridge.ConnectToServer());
                    Assert.True(bridge.GetPublicKey(true));
                    Assert.False(bridge.Login("mail"));
                    Assert.Equal(0, bridge.GetAttributesLength());
                    bridge.DisconectFromServer();
                }
            }
        }

        /// <summary>
        /// Plays the listener's side of the transport on localhost port 909 for one client.
        /// </summary>
        private sealed class ListenerPeer : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 909);
            private readonly RSACryptoServiceProvider keys;
            private readonly Thread thread;
            private string clientkey;
            public RSACryptoServiceProvider SignWith;
            public bool Tamper;
            public bool ReadEncrypted;
            public string LoginType;

            public ListenerPeer(RSACryptoServiceProvider keys)
            {
                this.keys = SignWith = keys;
                listener.Start();
                thread = new Thread(Serve);
                thread.Start();
            }

            private void Serve()
            {
                try
                {
                    Answer();
                }
                catch
                {
                }
            }

            private void Answer()
            {
                using (Socket socket = listener.AcceptSocket())
                {
                    byte[] message;
                    while ((message = Read(socket)) != null)
                    {
                        PelsaVoTransport tr = (PelsaVoTransport)new XmlSerializer(typeof(PelsaVoTransport)).Deserialize(new MemoryStream(message));
                        byte[] data = tr.Data;
                        if (tr.Envelope.Data != null)
                        {
                            ReadEncrypted = ServerCryptography.VerifySignedDataSHA512RSA(clientkey, tr.Data, tr.Sign.Sign);
                            data = ServerCryptography.DecryptRijandel(ServerCryptography.DecryptRSA(tr.Envelope.Data, keys.ToXmlString(true)), tr.Data, 256);
                        }
                        PelsaVoServerCommand comm = (PelsaVoServerCommand)new XmlSerializer(typeof(PelsaVoServerCommand)).Deserialize(new StringReader(Encoding.UTF8.GetString(data).TrimEnd('\0')));
                        switch (comm.Command)
                        {
                            case "GetPublicKey":
                                clientkey = Encoding.UTF8.GetString(comm.Attributes[0].ReturnField);
                                Send(socket, Serialize(typeof(PelsaVoServerCommand), Command("ServerPublicKey", "Key", keys.ToXmlString(false), "AsymetricCryptMethod", "1", "SymetricCryptMethod", "0")));
                                break;
                            case "login":
                                LoginType = Encoding.UTF8.GetString(comm.Attributes[0].ReturnField);
                                Send(socket, Pack(Command("getloginfromurl", "username", "user@example.org", "password", "pa55")));
                                break;
                            default:
                                return;
                        }
                    }
                }
            }

            private byte[] Pack(PelsaVoServerCommand comm)
            {
                RijndaelManaged aes = new RijndaelManaged();
                aes.BlockSize = 256;
                byte[] key = new byte[64];
                aes.Key.CopyTo(key, 0);
                aes.IV.CopyTo(key, 32);
                PelsaVoTransport tr = new PelsaVoTransport();
                tr.Data = ServerCryptography.EncryptRijandel(key, Serialize(typeof(PelsaVoServerCommand), comm), 256);
                tr.Envelope.Data = ServerCryptography.EncryptRSA(key, clientkey);
                tr.Sign.Sign = ServerCryptography.SignDataSHA512RSA(SignWith.ToXmlString(true), tr.Data);
                if (Tamper) tr.Data[5] ^= 1;
                return Serialize(typeof(PelsaVoTransport), tr);
            }

            private static PelsaVoServerCommand Command(string name, params string[] pairs)
            {
                PelsaVoServerCommand comm = new PelsaVoServerCommand();
                comm.Command = name;
                comm.Attributes = new PelsaVoServerAttribute[pairs.Length / 2];
                for (int i = 0; i < comm.Attributes.Length; i++)
                {
                    comm.Attributes[i] = new PelsaVoServerAttribute();
                    comm.Attributes[i].RequestedField = pairs[2 * i];
                    comm.Attributes[i].ReturnField = Encoding.UTF8.GetBytes(pairs[2 * i + 1]);
                }
                return comm;
            }

            private static byte[] Serialize(Type type, object value)
            {
                MemoryStream ms = new MemoryStream();
                new XmlSerializer(type).Serialize(new StreamWriter(ms) { AutoFlush = true }, value);
                return ms.ToArray();
            }

            private static void Send(Socket socket, byte[] data)
            {
                socket.Send(data);
                socket.Send(Encoding.UTF8.GetBytes("</EOT>"));
            }

            private static byte[] Read(Socket socket)
            {
                MemoryStream ms = new MemoryStream();
                byte[] buff = new byte[1023];
                int read;
                while ((read = socket.Receive(buff)) > 0)
                {
                    ms.Write(buff, 0, read);
                    string text = Encoding.UTF8.GetString(ms.ToArray());
                    if (text.EndsWith("</EOT>"))
                    {
                        byte[] all = ms.ToArray();
                        Array.Resize(ref all, all.Length - 6);
                        return all;
                    }
                }
                return null;
            }

            public void Dispose()
            {
                thread.Join(5000);
                listener.Stop();
            }
        }
    }
}
