/*
 * Client side of a TCP exchange with a server on localhost port 909. Commands are serialized to
 * XML, wrapped in a PelsaVoTransport, sent with a trailing "</EOT>" marker, and the reply is read
 * up to that marker. GetPublicKey must run first: it stores the server's RSA key and cipher
 * choices. Until then PrepareTrasport and ParseRequest work on plain data. Afterwards each payload
 * gets a fresh Rijndael key and IV, RSA-encrypted into the envelope with the server key, and the
 * ciphertext is signed with the own private key; incoming packets are verified and decrypted the
 * reverse way.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Serialization;
using PelsaVoStructuresDLL;
using netidconnectionbridge;
namespace netidtoolbandie
{
	/// <summary>
	/// Klasa koja savlada kompletnu komunikaciju izmedu 
	/// klijent i server. Sadrzi metode za otvaranje i zatvaranje konekcije
	/// pripemanje naredbe za secure zapakivanje odnospno Parsiranje
	/// obradjenog paketa poslatog sa servera
	/// </summary>
	class ServerOperation
	{

		/// <summary>
		/// Own RSA key pair as XML: the public half is sent in GetPublicKey, the private half signs
		/// outgoing ciphertext and opens incoming envelopes.
		/// </summary>
		private string _PublicKey;
		private string _PrivateKey;

		/// <summary>
		/// Null means not connected; isconnected, SendData and Disconect all rely on this.
		/// </summary>
		private Socket _worksocket = null;
		/// <summary>
		/// Byte count returned by the last payload Send in SendData.
		/// </summary>
		private int sended;

		/// <summary>
		/// Server's RSA public key as XML, set by GetPublicKey; while null or empty,
		/// PrepareTrasport and ParseRequest stay in plain mode.
		/// </summary>
		private string _ServerPublicKey;

		/// <summary>
		/// Set from the server's GetPublicKey reply; they select the branches in PrepareTrasport
		/// and DecryptProtocol.
		/// </summary>
		private AsymCryptMethod _ServerAsymetricCryptMethod;
		private CryptMethod _ServerSymetricCryptMethod;

		/// <summary>
		/// Konstruktor koji generise nove kljuceve
		/// </summary>
		public ServerOperation()
		{
			// A new 2048-bit pair per instance; ToXmlString(false) exports only public parameters,
			// ToXmlString(true) includes the private ones.
			RSACryptoServiceProvider RSAc = new RSACryptoServiceProvider(2048);

			this._PublicKey = RSAc.ToXmlString(false);
			this._PrivateKey = RSAc.ToXmlString(true);

		}
		/// <summary>
		/// Konstruktor koji se poziva ukoliko dolazi do operacija sa kljucevima
		/// </summary>
		/// <param name="publickey">Public kljuc serverske instance</param>
		/// <param name="privatekey">Private kljuc serverske instance</param>
		public ServerOperation(string publickey,string privatekey)
		{
			// The caller's keys are stored without checks and used in place of a generated pair.
			this._PrivateKey = privatekey;
			this._PublicKey = publickey;
		}

		/// <summary>
		/// Metoda koja se konektuje na trazeni server
		/// </summary>
		/// <returns>bool - Uspesnost operacije</returns>
		public bool ConnectToServer()
		{
			try
			{				
				// Any exception, such as a DNS failure, is turned into false rather than
				// propagated.
				this._worksocket = ConnectSocket("localhost",909);
				if(this._worksocket!=null)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Pomocna metoda za konektovanje na server
		/// </summary>
		private Socket ConnectSocket(string server, int port)
		{
			Socket s = null;
			IPHostEntry hostEntry = null;

			// Get host related information.
			hostEntry = Dns.GetHostEntry(server);

			// Addresses are tried in resolver order and the first that connects is kept; failed
			// sockets are closed, and null is returned if none connects.
			foreach(IPAddress address in hostEntry.AddressList)
			{
				IPEndPoint ipe = new IPEndPoint(address, port);
				Socket tempSocket = 
					new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

				try
				{
					tempSocket.Connect(ipe);
				}
				catch
				{
					tempSocket.Close();
					continue;
				}

				if(tempSocket.Connected)
				{
					s = tempSocket;
					break;
				}					
			}

			return s;
		}
		/// <summary>
		/// Metoda koja se koristi za zavrsavanje konekcije
		/// </summary>
		public void Disconect()
		{
			try
			{
				// ShutDown must come first because it sends over the still-open socket; a null
				// socket or any socket error is swallowed by the empty catch.
				ShutDown();
				this._worksocket.Shutdown(SocketShutdown.Both);
				this._worksocket.Close();
				this._worksocket = null;

			}
			catch
			{
			}
		}

		/// <summary>
		/// POmocna metoda za proveru stanja konekcije
		/// </summary>
		public bool isconnected()
		{
			// Reports only whether a socket object is held, not whether the peer is still
			// reachable.
			if(_worksocket==null)
				return false;
			else
				return true;
		}

		/// <summary>
		/// POmocna metoda za pripremu zahteva za gasenje servera
		/// </summary>
		public void ShutDown()
		{
			// Built like any command: serialized, wrapped (encrypted once keys are exchanged),
			// then the marker is sent separately; no reply is read.
			PelsaVoServerCommand comm = new PelsaVoServerCommand();
			comm.Command = "ShutDown";

			//Serijalizuj komandu
			byte[] comserialized = PreparePelsaVoServerCommand(comm);
			// Zapakuj je i obezbedi 
			byte[] towork = PrepareTrasport(comserialized);

			try
			{	
				//Posalji na server pakovanu komandu
				this._worksocket.Send(towork);
				//Razgraniciti Message procitan na serveru
				this._worksocket.Send(Encoding.UTF8.GetBytes("</EOT>"));

			}
			catch
			{
			}
		}

		/// <summary>
		/// Metoda koja salje na server preko konekcije poslati niz i ceka na 
		/// response servera
		/// </summary>
		/// <param name="data">Bajtovi za slanje na server</param>
		/// <returns>Bajtovi koji predstavljaju rezultat i jos neki paket info</returns>
		public byte[] SendData(byte[] data)
		{
			if(this._worksocket!=null)
			{
				try
				{
					if(data!=null)
					{
						// Salji sadrzaj niza
						sended = this._worksocket.Send(data);
						//Razgraniciti Message procitan na serveru
						this._worksocket.Send(Encoding.UTF8.GetBytes("</EOT>"));
						// Each Receive reads at most 1023 bytes.
						int DEFAULT_BUFFER_SIZE= 1023;
						int result;
						int read=0;

						// pripremi bafer za rezultat obrade
						byte[] result_recived = null;
						byte[] buff = new byte [DEFAULT_BUFFER_SIZE];
						byte[] temp;

						bool isEOT = false;
						string stringbuff="";

						do
						{

							result = this._worksocket.Receive(buff,buff.Length,SocketFlags.None);
							// zatvorena konekcija, marker vise ne moze stici
							if(result==0)
							{
								// Zero bytes means the peer closed the connection, so the marker
								// can no longer arrive.
								return null;
							}
							read+=result;
							// The accumulator grows by reallocation: old bytes first, new chunk
							// appended. For example, 1023 then 500 bytes give 1523.
							temp = result_recived==null ? new byte[0] : result_recived;
							result_recived = new byte[temp.Length+result];
							temp.CopyTo(result_recived,0);
							Array.Copy(buff,0,result_recived,temp.Length,result);
							// marker moze biti podeljen izmedju dva prijema, trazi ga i u kraju prethodnog
							int from = Math.Max(0,temp.Length-5);
							stringbuff = Encoding.ASCII.GetString(result_recived,from,result_recived.Length-from);
							if(stringbuff.IndexOf("</EOT>")>-1)
							{
								isEOT = true;
								temp = result_recived;
								// Keeps only the bytes before the marker (from plus its index),
								// because ASCII decoding maps one byte to one character. Anything
								// after the marker is dropped.
								result_recived = new byte[from+stringbuff.IndexOf("</EOT>")];
								Array.Copy(temp,result_recived,result_recived.Length);
							}
							
						}
						while(!isEOT && read<1024*10000);
						

						return result_recived;
					}
					else
					{
						return null;
					}
				}
				catch
				{
					// Socket errors give null, the same as a null payload or a missing socket.
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Metoda koja priprema komandu u vidu bajtova da se komanda posalje
		/// </summary>
		/// <param name="comm">Komanda sa atributima</param>
		/// <returns>Bajtovi komande</returns>
		public byte[] PreparePelsaVoServerCommand(PelsaVoServerCommand comm)
		{
			try
			{
				// Closing the writer flushes the XML into the stream, and ToArray still works on
				// the closed MemoryStream; any failure returns null.
				XmlSerializer xmlse = new XmlSerializer(typeof(PelsaVoServerCommand));
				MemoryStream ms = new MemoryStream();
				TextWriter tw = new StreamWriter(ms);
				xmlse.Serialize(tw,comm);
				tw.Close();

				return ms.ToArray();

			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Metoda koja formira objekat komande iz primljenog paketa
		/// </summary>
		/// <param name="request">Paket za obradu</param>
		/// <returns>PelsaVoServerCommand</returns>
		public PelsaVoServerCommand ParseRequest(byte[] request)
		{
			// parsiraj transportni objekat
			PelsaVoTransport comm = ParseTransport(request);

			if (comm.Data!=null && comm.Data.Length>0)
			{
				// Plain parsing applies only when there is no envelope and no server key; all
				// other packets are decrypted. A null result from decryption makes ParseCommand's
				// MemoryStream throw, which is caught and yields an empty command.
				if((comm.Envelope.Data == null || comm.Envelope.Data.Length==0) && (_ServerPublicKey==null || _ServerPublicKey==""))
				{
					// ukoliko nema envelope pre razmene kljuceva, paket nije kriptovan
					return ParseCommand(comm.Data);
				}
				else
				{
					// ukoliko postoji envelope, paket treba proveriti i dekriptovati
					return ParseCommand(DecryptProtocol(comm));
				}
			}
			else
				return new PelsaVoServerCommand();
		}
		/// <summary>
		/// Metoda za proveru potpisa poslatih bajtova i
		/// dekriptovanje proverenog paketa
		/// </summary>
		private byte[] DecryptProtocol(PelsaVoTransport req)
		{
			if (_ServerPublicKey!=null && _ServerPublicKey != "")
			{
				try
				{
					// The signature over the ciphertext is checked with the server key before any
					// decryption; a missing or bad signature gives null.
					if (req.Sign.Sign==null || req.Sign.Sign.Length==0)
					{
						return null;
					}
					if(ServerCryptography.VerifySignedDataSHA1RSA(_ServerPublicKey,req.Data,req.Sign.Sign)==false)
					{
						return null;
					}
					byte[] key;
					byte[] result_data;
					// Both RSA sizes use the same call; an unknown method leaves the key null.
					switch(_ServerAsymetricCryptMethod)
					{
						case AsymCryptMethod.RSA1024:
							key = ServerCryptography.DecryptRSA(req.Envelope.Data,_PrivateKey);
							break;
						case AsymCryptMethod.RSA2048:
							key = ServerCryptography.DecryptRSA(req.Envelope.Data,_PrivateKey);
							break;
						default:
							key = null;
							break;
					}
					// The decrypted blob is passed whole, matching the key-plus-IV layout that
					// PrepareTrasport builds.
					switch(_ServerSymetricCryptMethod)
					{
						case CryptMethod.AES128:
							result_data = ServerCryptography.DecryptRijandel(key,req.Data,128);
							break;
						case CryptMethod.AES256:
							result_data = ServerCryptography.DecryptRijandel(key,req.Data,256);
							break;
						default:
							result_data = null;
							break;
					}
					// Null for an unknown symmetric method; any exception also yields null.
					return result_data;
				}
				catch
				{
				}
			}
			return null;
		}
		/// <summary>
		/// Pomocna metoda za deserializaciju objekta komande
		/// </summary>
		private PelsaVoServerCommand ParseCommand(byte[] command)
		{
			// Failures, including null input, return an empty command rather than throwing, so
			// callers test Command for null or empty.
			MemoryStream ms=null;
			XmlSerializer ser;
			try
			{
				ms = new MemoryStream(command);
				ser = new XmlSerializer(typeof(PelsaVoServerCommand));
				PelsaVoServerCommand ncom = (PelsaVoServerCommand)ser.Deserialize(ms);
				ms.Close();

				return ncom;
			}
			catch
			{
				if(ms!=null)
					ms.Close();
			}
			return new PelsaVoServerCommand();
		}

		/// <summary>
		/// Pomocna metoda za deserializaciju transportnog objekta
		/// </summary>
		private PelsaVoTransport ParseTransport(byte[] request)
		{
			// Same fallback as ParseCommand: an empty transport instead of an exception.
			MemoryStream ms=null;
			XmlSerializer ser;
			try
			{
				ms = new MemoryStream(request);
				ser = new XmlSerializer(typeof(PelsaVoTransport));
				PelsaVoTransport ncom = (PelsaVoTransport)ser.Deserialize(ms);
				ms.Close();
				return ncom;
			}
			catch
			{
				if(ms!=null)
					ms.Close();
			}
			return new PelsaVoTransport();
		}


		/// <summary>
		/// POmocna metoda koja formira omotnicu u koju se zapakuje komanda
		/// koju zelimo da poslemo na server i popuni sve atribute eventualnim
		/// dodavanjem kljuceva i slicnih operacija
		/// </summary>
		/// <param name="data">Bajtovi za slanje na server</param>
		/// <returns>Bajtovi omotnice</returns>
		public byte[] PrepareTrasport(byte[] data)
		{
			if(data!=null)
			{
				PelsaVoTransport to=new PelsaVoTransport();

				byte[] data_to_return=null;
					
				// Encryption happens only after GetPublicKey has stored a server key.
				if (_ServerPublicKey!=null && _ServerPublicKey != "")
				{
					byte[] enckey = null;
					switch(_ServerSymetricCryptMethod)
					{
						case CryptMethod.AES256:
							// 256-bit block and key give a 32-byte key plus a 32-byte IV, so a
							// 64-byte blob.
							RijndaelManaged aes256 = new RijndaelManaged();
							aes256.BlockSize = 256;
							aes256.KeySize = 256;
							aes256.GenerateKey();
							aes256.GenerateIV();
							enckey = this.PutArrayTogether(aes256.Key,aes256.IV);
							if(enckey!=null)
							{
								data_to_return = ServerCryptography.EncryptRijandel(enckey,data,256);
							}
							break;
						case CryptMethod.AES128:
							// 128-bit block with a 256-bit key gives a 32-byte key plus a 16-byte
							// IV, so a 48-byte blob.
							RijndaelManaged aes128 = new RijndaelManaged();
							aes128.BlockSize = 128;
							aes128.KeySize = 256;
							aes128.GenerateKey();
							aes128.GenerateIV();
							enckey = this.PutArrayTogether(aes128.Key,aes128.IV);
							if(enckey!=null)
							{
								data_to_return = ServerCryptography.EncryptRijandel(enckey,data,128);
							}
							break;
					}
					// With an unlisted symmetric method nothing is encrypted, Data stays null, and
					// no envelope or signature is added.
					if(enckey!=null && data_to_return!=null)
					{
						to.Envelope.Data = ServerCryptography.EncryptRSA(enckey,_ServerPublicKey);
						to.Sign.HashType = HashTypes.SHA512;
						// The signature covers the ciphertext, not the plain command.
						to.Sign.Sign = ServerCryptography.SignDataSHA1RSA(_PrivateKey,data_to_return);						
					}
				}
				else
				{
					// Plain mode sends the serialized command unchanged, with no envelope or
					// signature filled in.
					data_to_return = data;
				}
				to.Data = data_to_return;
				XmlSerializer xmlse = new XmlSerializer(typeof(PelsaVoTransport));
				MemoryStream ms = new MemoryStream();
				TextWriter tw = new StreamWriter(ms);
				xmlse.Serialize(tw,to);
				tw.Close();

				return ms.ToArray();

			}
			else return null;
		}

		/// <summary>
		/// Pomocna metoda pri pripremi paketa za slanje na server
		/// </summary>
		/// <param name="arr1">kljuc</param>
		/// <param name="arr2">IV</param>
		private byte[] PutArrayTogether(byte[] arr1,byte[] arr2)
		{
			// Layout is arr1 then arr2; for 32 + 16 bytes the IV starts at offset 32.
			byte[] arr3 = new byte[arr1.Length+arr2.Length];
			arr1.CopyTo(arr3,0);
			arr2.CopyTo(arr3,arr1.Length);
			return arr3;
		}

		/// <summary>
		/// Metoda koja se poziva ukoliko dolazi do razmene public kljuceva
		/// i informacija o metodama kriptovanja sa serverom
		/// </summary>
		public bool GetPublicKey()
		{
			try
			{
				PelsaVoServerCommand comm = new PelsaVoServerCommand();
				comm.Command = "GetPublicKey";
				PelsaVoServerAttribute att1 = new PelsaVoServerAttribute();
				att1.RequestedField = "PublicKey";
				// Offers the own public key and RSA2048/AES256 as UTF-8 decimal strings of the
				// enum values.
				att1.ReturnField = Encoding.UTF8.GetBytes(this._PublicKey);
				PelsaVoServerAttribute att2 = new PelsaVoServerAttribute();
				att2.RequestedField = "AsymetricCryptMethod";
				att2.ReturnField = Encoding.UTF8.GetBytes(((int)AsymCryptMethod.RSA2048).ToString());
				PelsaVoServerAttribute att3 = new PelsaVoServerAttribute();
				att3.RequestedField = "SymetricCryptMethod";
				att3.ReturnField = Encoding.UTF8.GetBytes(((int)CryptMethod.AES256).ToString());

				comm.Attributes = new PelsaVoServerAttribute[3];
				comm.Attributes[0] = att1;
				comm.Attributes[1] = att2;
				comm.Attributes[2] = att3;


				XmlSerializer xmlse = new XmlSerializer(typeof(PelsaVoServerCommand));
				MemoryStream ms = new MemoryStream();
				TextWriter tw = new StreamWriter(ms);
				xmlse.Serialize(tw,comm);
				tw.Close();

				// Wrapped directly instead of through PrepareTrasport, so this request always
				// travels unencrypted, even on a repeat call.
				PelsaVoTransport data = new PelsaVoTransport();
				data.Data = ms.ToArray();
				
				XmlSerializer xmlse2 = new XmlSerializer(typeof(PelsaVoTransport));
				MemoryStream ms2 = new MemoryStream();
				TextWriter tw2 = new StreamWriter(ms2);
				xmlse2.Serialize(tw2,data);
				tw2.Close();

				byte[] comm_to_send = ms2.ToArray();

				if(comm_to_send!=null)
				{
					byte[] comm_to_return = this.SendData(comm_to_send);
					if(comm_to_return!=null)
					{
						// A literal "ERR" reply in any case means failure; any other reply is
						// parsed directly as a command, not as a transport.
						if(Encoding.UTF8.GetString(comm_to_return).ToUpper()!="ERR")
						{
							PelsaVoServerCommand command_return = this.ParseCommand(comm_to_return);
							if (command_return.Command != null && command_return.Command != "")
							{
								bool enckeya = false;
								bool enckeys = false;
                                for(int i=0;i<command_return.Attributes.Length;i++)
                                {
									switch(command_return.Attributes[i].RequestedField)
									{
										// The server key arrives under "Key", not "PublicKey";
										// unknown fields are ignored. A non-numeric method value
										// throws, and the catch turns that into false.
										case "Key":
											this._ServerPublicKey = Encoding.UTF8.GetString(command_return.Attributes[i].ReturnField);
											break;
										case "AsymetricCryptMethod":
											this._ServerAsymetricCryptMethod = (AsymCryptMethod)int.Parse(Encoding.UTF8.GetString(command_return.Attributes[i].ReturnField));
											enckeya = true;
											break;
										case "SymetricCryptMethod":
											this._ServerSymetricCryptMethod = (CryptMethod)int.Parse(Encoding.UTF8.GetString(command_return.Attributes[i].ReturnField));
											enckeys = true;
											break;
									}
								}
								// All three values are required for success, but fields already
								// assigned stay set even when false is returned.
								if (_ServerPublicKey != null && _ServerPublicKey != "" && enckeya !=false && enckeys !=false)
								{
									return true;
								}
								else
								{
									return false;
								}
								
							}
							return false;
						}
					}
				}
			}
			catch
			{
			}
			return false;

		}
		/// <summary>
		/// Metoda koja priprema komandu za zapakivanje i mogucnost slanja serveru
		/// </summary>
		public byte[] PrepareCommandToSend(PelsaVoServerCommand command)
		{
			// Returns null if serialization fails; otherwise returns transport bytes ready for
			// SendData.
			byte[] serialized_comm = PreparePelsaVoServerCommand(command);
			if(serialized_comm!=null)
			{
				return PrepareTrasport(serialized_comm);
			}
			else
				return null;
		}
	}
}
