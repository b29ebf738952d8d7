/*
 * Acts as the client of a TCP protocol on port 1975. It connects to a named host, swaps RSA public
 * keys and algorithm choices with the server, then sends XML-serialized commands wrapped in a
 * transport object. Every request takes the same path: the command is serialized to XML,
 * PrepareTrasport wraps it (encrypting with a fresh symmetric key and signing once the server's
 * key is known), and SendData writes it with an "</EOT>" marker and reads the reply up to the
 * server's own marker. All socket and key state lives in the instance, so ConnectToServer must
 * come first, GetPublicKey must succeed before Login sends anything, and Disconect ends the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Net.Sockets;
using PelsaVoStructures;
using System.Net;
using System.IO;
using System.Xml.Serialization;

namespace PelsaVo.server
{
	public class HostOperation
	{
		
		#region Zmienne lokalne

		/// <summary>
		/// The connected socket; null until ConnectToServer succeeds and again after Disconect.
		/// </summary>
		Socket		_worksocket;
		/// <summary>
		/// This client's RSA key pair as XML strings; the public half is sent in GetPublicKey, the
		/// private half signs outgoing data and decrypts the envelope of incoming data.
		/// </summary>
		String		_PublicKey;
		String		_PrivateKey;
		/// <summary>
		/// The server's public key from GetPublicKey; while it is null or empty, PrepareTrasport
		/// sends data unencrypted and Login refuses to run.
		/// </summary>
		String		_ServerPublicKey;
		/// <summary>
		/// The algorithms the server announced; they choose the decryption path in DecryptProtocol
		/// and the Rijndael block size in PrepareTrasport.
		/// </summary>
		AsymCryptMethod	_ServerAsymetricCryptMethod;
		CryptMethod	_ServerSymetricCryptMethod;
		/// <summary>
		/// Byte count from the last Send of a request body.
		/// </summary>
		Int32		sended;
	
		#endregion

        #region Konstruktory

		/// <summary>
		/// Generates a new 2048-bit pair per instance; ToXmlString(false) exports only the public
		/// parameters, true includes the private ones.
		/// </summary>
		public HostOperation()
		{
			RSACryptoServiceProvider	RSA = new RSACryptoServiceProvider(2048);
			_PublicKey = RSA.ToXmlString(false);
			_PrivateKey = RSA.ToXmlString(true);
		}

		/// <summary>
		/// Reuses a key pair given in the same XML form instead of generating one.
		/// </summary>
		public HostOperation(String publickey, String privatekey)
		{
			_PrivateKey = privatekey;
			_PublicKey = publickey;

		}

        #endregion

        #region Metody ogólne

		/// <summary>
		/// ShutDown runs first so the command goes out while the socket is still open; any failure,
		/// including a socket that was never connected, is swallowed, so this can be called in any
		/// state.
		/// </summary>
		public void Disconect()
		{
			try
			{
				ShutDown();
				_worksocket.Shutdown(SocketShutdown.Both);
				_worksocket.Close();
				_worksocket = null;
			}
			catch(Exception e)
			{
			
			}
		}
		
        #endregion

        #region Metody odpowiedzialne za połączenia i obsługę protokołu

		/// <summary>
		/// Returns true only when one of the host's addresses accepted a connection on port 1975;
		/// DNS failures land in the catch and give false.
		/// </summary>
		public Boolean ConnectToServer(String ServerName)
		{
			try
			{
				_worksocket = ConnectSocket(ServerName, 1975);
				if (_worksocket != null) 
				{
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				return false;
			}
		}

		/// <summary>
		/// Tries the DNS addresses in order and keeps the first that connects; refused ones are
		/// closed and skipped, and null comes back if none connect.
		/// </summary>
		private Socket ConnectSocket(String server, Int32 port)
		{
			Socket s = null;
			IPHostEntry	hostEntry = null;
			hostEntry = Dns.GetHostEntry(server);
			IPEndPoint	ep;
			Socket		tempSocket;
			foreach(IPAddress address in hostEntry.AddressList)
			{
				ep = new IPEndPoint(address, port);
				tempSocket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					tempSocket.Connect(ep);
				}
				catch (SocketException)
				{
					tempSocket.Close();
					continue;
				}

				if (tempSocket.Connected) 
				{
					s = tempSocket;
					break;
				} 
			}
			return s;
		}

		/// <summary>
		/// Sends a request and collects the reply in one growing buffer, stripping every
		/// "&lt;/Ping&gt;" marker from each chunk of at most 1023 bytes. Reading stops at
		/// "&lt;/EOT&gt;" or once more than 10240000 bytes have arrived. A null socket, null data,
		/// a closed connection or any exception gives null.
		/// </summary>
		private Byte[] SendData(Byte[] data)
		{
			if (_worksocket != null)
			{
				try
				{
					if (data != null)
					{
						sended = _worksocket.Send(data);
						// The terminator the server reads up to; it must follow the body as a
						// separate send.
						_worksocket.Send(Encoding.UTF8.GetBytes("</EOT>"));
					
						Int32 loaded;
						Int32 totalloaded = 0;
						Byte[] serverdata = null;
						Byte[] loadeddata = new Byte[1023];
						Boolean EndOfData = false;
						String _tempStr = "";
						do
						{
							loaded = _worksocket.Receive(loadeddata, loadeddata.Length, SocketFlags.None);
							// Zero bytes means the peer closed the connection before the reply was
							// complete.
							if (loaded == 0)
								return null;
							_tempStr = "";
							_tempStr = Encoding.UTF8.GetString(loadeddata, 0, loaded);
							if (_tempStr.IndexOf("</Ping>") > -1)
							{
								while(_tempStr.IndexOf("</Ping>") > -1)
								    _tempStr = _tempStr.Remove(_tempStr.IndexOf("</Ping>"), 7);
								// Writes the stripped text back into the buffer so loaded counts
								// only what remains; a 20-byte chunk holding one "</Ping>" becomes
								// 13 bytes.
								loaded = Encoding.UTF8.GetBytes(_tempStr, 0, _tempStr.Length, loadeddata, 0);
							}
							totalloaded += loaded;
							Byte[] temporary = serverdata ?? new Byte[0];
							serverdata = new Byte[temporary.Length + loaded];
							temporary.CopyTo(serverdata, 0);
							Array.Copy(loadeddata, 0, serverdata, temporary.Length, loaded);
							// the end marker can be split between two receives
							Int32 from = Math.Max(0, temporary.Length - 5);
							Int32 eot = Encoding.ASCII.GetString(serverdata, from, serverdata.Length - from).IndexOf("</EOT>");
							if (eot > -1)
							{
								EndOfData = true;
								// eot is relative to from, so from + eot is the marker's absolute
								// offset; the resize drops the marker and anything after it.
								Array.Resize(ref serverdata, from + eot);
							}

						} while (!EndOfData && totalloaded < 10240000);
						return serverdata;
					}
				}
				catch (Exception exc)
				{
					return null;
				}
			}
			return null;
		}

		/// <summary>
		/// Closing the writer flushes it into the MemoryStream before ToArray reads it; a
		/// serialization error gives null.
		/// </summary>
		private Byte[] PreparePelsaVoServerCommand(PelsaVoServerCommand comm)
		{
			try
			{
				XmlSerializer resser = new XmlSerializer(typeof(PelsaVoServerCommand));
				MemoryStream resms = new MemoryStream();
				TextWriter restxs = new StreamWriter(resms);
				resser.Serialize(restxs, comm);
				restxs.Close();
				return resms.ToArray();
			}
			catch (Exception e)
			{
				return null;
			}
		}

		/// <summary>
		/// Sends "ShutDown" through the same transport wrapping as other requests but waits for no
		/// reply; send errors are ignored.
		/// </summary>
		public void ShutDown()
		{
			PelsaVoServerCommand shut = new PelsaVoServerCommand();
			shut.Command = "ShutDown";
			Byte[] response = PreparePelsaVoServerCommand(shut);
			Byte[] request = PrepareTrasport(response);
			try
			{
				_worksocket.Send(request);
				_worksocket.Send(System.Text.Encoding.UTF8.GetBytes("</EOT>"));
			}
			catch (Exception exc) {
			}
		}

		/// <summary>
		/// Sends the given key under the attribute "Key"; success means "OK" appears anywhere in
		/// the reply text.
		/// </summary>
		public Boolean PutPublicKey(String PublicKey)
		{
			PelsaVoServerCommand resp = new PelsaVoServerCommand();
			resp.Command = "PutPublicKey";
			PelsaVoServerAttribute part;
			part.RequestedField = "Key";
			part.ReturnField = Encoding.UTF8.GetBytes(PublicKey);
			resp.Attributes = new PelsaVoServerAttribute[1];
			resp.Attributes[0] = part;
			Byte[] Response = PreparePelsaVoServerCommand(resp);
			Byte[] Request = PrepareTrasport(Response);
			if (Request != null) 
			{
				Byte[] Answer = SendData(Request);
				if (Answer != null) 
				{
					if (Encoding.UTF8.GetString(Answer).IndexOf("OK") > -1)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Builds the transport by hand rather than through PrepareTrasport, so the key exchange
		/// always travels unencrypted. It offers RSA2048 and AES256 as their enum numbers in
		/// decimal text, then reads the server's "Key", "AsymetricCryptMethod" and
		/// "SymetricCryptMethod" attributes into the server fields. True only when the key is
		/// non-empty and both methods were present.
		/// </summary>
		public Boolean GetPublicKey()
		{
			PelsaVoServerCommand resp = new PelsaVoServerCommand();
			resp.Command = "GetPublicKey";
			PelsaVoServerAttribute part;
			part.RequestedField = "PublicKey";
			part.ReturnField = Encoding.UTF8.GetBytes(_PublicKey);
			PelsaVoServerAttribute asymalg;
			asymalg.RequestedField = "AsymetricCryptMethod";
			asymalg.ReturnField = Encoding.UTF8.GetBytes(((int)AsymCryptMethod.RSA2048).ToString());
			PelsaVoServerAttribute symalg;
			symalg.RequestedField = "SymetricCryptMethod";
			symalg.ReturnField = Encoding.UTF8.GetBytes(((int)CryptMethod.AES256).ToString());
			resp.Attributes = new PelsaVoServerAttribute[3];
			resp.Attributes[0] = part;
			resp.Attributes[1] = asymalg;
			resp.Attributes[2] = symalg;
			XmlSerializer resser = new XmlSerializer(typeof(PelsaVoServerCommand));
			MemoryStream resms = new MemoryStream();
			TextWriter restxs = new StreamWriter(resms);
			resser.Serialize(restxs, resp);
			restxs.Close();
			PelsaVoTransport rest = new PelsaVoTransport();
			rest.Data = resms.ToArray();
			XmlSerializer transser = new XmlSerializer(typeof(PelsaVoTransport));
			MemoryStream transms = new MemoryStream();
			TextWriter transtxs = new StreamWriter(transms);
			transser.Serialize(transtxs, rest);
			transtxs.Close();
			Byte[] transdata = transms.ToArray();
			if (transdata != null) 
			{
				Byte[] Answer = SendData(transdata);
				if (Answer != null) 
				{
					// Only a reply that is exactly "ERR", in any letter case, is taken as refusal
					// here.
					if (Encoding.UTF8.GetString(Answer).ToUpper() != "ERR") 
					{
						PelsaVoServerCommand answercommand = ParseCommand(Answer);
						// ParseCommand returns an empty command on unreadable XML, so a missing
						// Command name marks a reply that could not be parsed.
						if (answercommand.Command != null && answercommand.Command != "")
						{
							Boolean HasAsymAlg = false, HasSymAlg = false;
							for(Int32 x2 = 0; x2 < answercommand.Attributes.Length; x2++)
							{
								switch (answercommand.Attributes[x2].RequestedField)
								{
									case "Key":
										_ServerPublicKey = Encoding.UTF8.GetString(answercommand.Attributes[x2].ReturnField);
										break;
									case "AsymetricCryptMethod":
										// The value is the enum number as decimal text;
										// Int32.Parse throws on anything non-numeric.
										_ServerAsymetricCryptMethod = (AsymCryptMethod)Int32.Parse(System.Text.Encoding.UTF8.GetString(answercommand.Attributes[x2].ReturnField));
										HasAsymAlg = true;
										break;
									case "SymetricCryptMethod":
										_ServerSymetricCryptMethod = (CryptMethod)Int32.Parse(System.Text.Encoding.UTF8.GetString(answercommand.Attributes[x2].ReturnField));
										HasSymAlg = true;
										break;
									default:
										break;
								}
							}
							if (_ServerPublicKey != null && _ServerPublicKey != "")
							{
								if (HasAsymAlg)
								{
									if (HasSymAlg)
									{
										return true;
									}
								}
							}
							return false;
						}
						else
							return false;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// An empty envelope means the data is plain command XML; otherwise it is decrypted first.
		/// An empty or unreadable transport yields an empty command.
		/// </summary>
		private PelsaVoServerCommand ParseRequest(Byte[] request)
		{
			PelsaVoTransport trans2 = ParseTransport(request);
			if (trans2.Data != null && trans2.Data.Length > 0)
			{
				if (trans2.Envelope.Data == null || trans2.Envelope.Data.Length == 0)
				{
					return ParseCommand(trans2.Data);
				}
				else
				{
					return ParseCommand(DecryptProtocol(trans2));
				}
			}
			return new PelsaVoServerCommand();
		}

		/// <summary>
		/// Verifies the signature over the encrypted data with the server's public key, recovers
		/// the symmetric key material by RSA-decrypting the envelope with this client's private
		/// key, then Rijndael-decrypts with the block size from the server's symmetric method. A
		/// missing key or signature, a failed check or any exception gives null.
		/// </summary>
		private Byte[] DecryptProtocol(PelsaVoTransport req)
		{
			if (_ServerPublicKey != null && _ServerPublicKey != "")
			{
				try
				{
					if (req.Sign.Sign == null || req.Sign.Sign.Length == 0)
						return null;
					if (!ServerCryptography.VerifySignedDataSHA1RSA(_ServerPublicKey, req.Data, req.Sign.Sign))
						return null;
					Byte[] SymKey = null;
					Byte[] DecryptedData = null;
					switch (_ServerAsymetricCryptMethod)
					{
						case AsymCryptMethod.RSA1024:
							SymKey = ServerCryptography.DecryptRSA(req.Envelope.Data, _PrivateKey);
							break;
						case AsymCryptMethod.RSA2048:
							SymKey = ServerCryptography.DecryptRSA(req.Envelope.Data, _PrivateKey);
							break;
					}
					switch (_ServerSymetricCryptMethod)
					{
						case CryptMethod.AES128:
							DecryptedData = ServerCryptography.DecryptRijandel(SymKey, req.Data, 128);
							break;
						case CryptMethod.AES256:
							DecryptedData = ServerCryptography.DecryptRijandel(SymKey, req.Data, 256);
							break;
					}
					return DecryptedData;
				}
				catch (Exception exc)
				{
				}
			}
			return null;
		}
		
		/// <summary>
		/// Gives a new empty command instead of null on failure, so callers test Command rather
		/// than the reference.
		/// </summary>
		private PelsaVoServerCommand ParseCommand(Byte[] command)
		{
			MemoryStream temp = null;
			try
			{
				temp = new MemoryStream(command);
				XmlSerializer ser2 = new XmlSerializer(typeof(PelsaVoServerCommand));
				PelsaVoServerCommand sctemp = (PelsaVoServerCommand)ser2.Deserialize(temp);
				temp.Close();
				return sctemp;
			}
			catch (Exception ex)
			{
				if (temp != null)
					temp.Close();	
			}
			return new PelsaVoServerCommand();
		}
		
		/// <summary>
		/// Like ParseCommand, falls back to an empty transport when the bytes do not deserialize.
		/// </summary>
		private PelsaVoTransport ParseTransport(Byte[] request)
		{
			MemoryStream temp = null;
			try
			{
				temp = new MemoryStream(request);
				XmlSerializer ser = new XmlSerializer(typeof(PelsaVoTransport));
				PelsaVoTransport trans = (PelsaVoTransport)ser.Deserialize(temp);
				temp.Close();
				return trans;
			}
			catch (Exception exc)
			{
				if (temp != null)
					temp.Close();
			}
			return new PelsaVoTransport();
		}

		/// <summary>
		/// Before the key exchange the data is sent as is, with an empty envelope and no signature.
		/// Afterwards, a random Rijndael key and IV are joined as key material, the data is
		/// encrypted with it, the material is RSA-encrypted with the server's key as the envelope,
		/// and the ciphertext is signed with this client's private key. Null input gives null.
		/// </summary>
		private Byte[] PrepareTrasport(Byte[] data)
		{
			if (data != null)
			{
				PelsaVoTransport	trans = new PelsaVoTransport();
				Byte[]			EncryptedData = null;
				if (_ServerPublicKey != null && _ServerPublicKey != "")
				{
					Byte[] tempkey = null;
					switch (_ServerSymetricCryptMethod)
					{
						case CryptMethod.AES256:
							RijndaelManaged RM = new RijndaelManaged();
							RM.BlockSize = 256;
							// The key is 256 bits in both cases; only the block size, and with it
							// the IV length, differs: 32+32 bytes of material here, 32+16 in the
							// AES128 case.
							RM.KeySize = 256;
							RM.GenerateKey();
							RM.GenerateIV();
							tempkey = PutArrayTogether(RM.Key, RM.IV);
							if (tempkey != null)
							{
								EncryptedData = ServerCryptography.EncryptRijandel(tempkey, data, 256);
							}
							break;
						case CryptMethod.AES128:
							RijndaelManaged RM1 = new RijndaelManaged();
							RM1.BlockSize = 128;
							RM1.KeySize = 256;
							RM1.GenerateKey();
							RM1.GenerateIV();
							tempkey = PutArrayTogether(RM1.Key, RM1.IV);
							if (tempkey != null)
							{
								EncryptedData = ServerCryptography.EncryptRijandel(tempkey, data, 128);
							}
							break;
					}
					// For a symmetric method matching neither case, EncryptedData stays null, so
					// the transport carries no data and no envelope.
					if (tempkey != null && EncryptedData != null)
					{
						trans.Envelope.Data = ServerCryptography.EncryptRSA(tempkey, _ServerPublicKey);
						trans.Sign.HashType = HashTypes.SHA512;
						trans.Sign.Sign = ServerCryptography.SignDataSHA1RSA(_PrivateKey, EncryptedData);
					}
				}
				else
					EncryptedData = data;
				trans.Data = EncryptedData;
				XmlSerializer transser = new XmlSerializer(typeof(PelsaVoTransport));
				MemoryStream transms = new MemoryStream();
				TextWriter transtxs = new StreamWriter(transms);
				transser.Serialize(transtxs, trans);
				transtxs.Close();
				return transms.ToArray();
			}
			return null;
		}

		/// <summary>
		/// Copies arr1, then arr2 right after it; 32 and 16 bytes give 48, with arr2 starting at
		/// offset 32.
		/// </summary>
		private Byte[] PutArrayTogether(Byte[] arr1, Byte[] arr2)
		{
			Byte[] arr = new Byte[arr1.Length + arr2.Length];
			arr1.CopyTo(arr, 0);
			arr2.CopyTo(arr, arr1.Length);
			return arr;
		}

		/// <summary>
		/// Sends the username and password as UTF-8 attributes of a "Login" command; success means
		/// "OK" appears anywhere in the reply.
		/// </summary>
		public Boolean Login(String username, String password)
		{
			// the password goes to the server only encrypted with its key
			if (_ServerPublicKey == null || _ServerPublicKey == "")
				return false;
			PelsaVoServerCommand tempRequest = new PelsaVoServerCommand();
			tempRequest.Command = "Login";

			PelsaVoServerAttribute att1 = new PelsaVoServerAttribute();
			att1.RequestedField = "username";
			att1.ReturnField = System.Text.Encoding.UTF8.GetBytes(username);
			
			PelsaVoServerAttribute att2 = new PelsaVoServerAttribute();
			att2.RequestedField = "password";
			att2.ReturnField = System.Text.Encoding.UTF8.GetBytes(password);
			
			tempRequest.Attributes = new PelsaVoServerAttribute[2];
			tempRequest.Attributes[0] = att1;
			tempRequest.Attributes[1] = att2;
			Byte[] requestCommand = PreparePelsaVoServerCommand(tempRequest);
			if (requestCommand != null)
			{
				Byte[] Request = PrepareTrasport(requestCommand);
				if (Request != null)
				{
					Byte[] Answer = SendData(Request);
					if (Answer != null && System.Text.Encoding.UTF8.GetString(Answer).IndexOf("OK") > -1)
					{
						return true;
					}
					return false;
				}
				else
					return false;
			}
			return false;
		}

        #endregion
    }
}
