/*
 * Holds the daemon's cloud account credentials, file logging options, HTTP auth credentials, debug
 * port and proxy settings as an XML-serializable object. Load reads a settings file as plain XML
 * first. If that attempt throws, it reads the same file again as Rijndael-encrypted XML. It
 * returns whichever deserialized instance succeeds.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Diagnostics;

namespace RG.BioAcceso.Daemons
{
	[ XmlRoot ]
	public class BACloudSettings
	{
		private uint account_id;
		private uint service_id;
		private bool challenge_required;
		private string service_password;
		private string file_log_path;
		private string http_auth_user;
		private string http_auth_pass;
		/// <summary>
		/// These initializers act as defaults when the XML omits the element: 8082 for the port and
		/// Verbose for the log level.
		/// </summary>
		private int console_port = 8082;
		private TraceLevel file_log_level = TraceLevel.Verbose;
		private ProxySettings proxy_settings;

		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to create instances during Load.
		/// </summary>
		public BACloudSettings( )
		{
		}

		public BACloudSettings( uint account_id, uint service_id, string service_password )
		{
			this.account_id = account_id;
			this.service_id = service_id;
			this.service_password = service_password;
		}

		[ XmlElement ]
		public uint AccountID
		{
			get { return account_id; }
			set { account_id = value; }
		}

		[ XmlElement ]
		public uint ServiceID
		{
			get { return service_id; }
			set { service_id = value; }
		}

		[ XmlElement ]
		public string ServicePassword
		{
			get { return service_password; }
			set { service_password = value; }
		}

		[ XmlElement ]
		public bool ChallengeRequired
		{
			get { return challenge_required; }
			set { challenge_required = value; }
		}

		[ XmlElement ]
		public string FileLogPath
		{
			get { return file_log_path; }
			set { file_log_path = value; }
		}

		[ XmlElement ]
		public TraceLevel FileLogLevel
		{
			get { return file_log_level; }
			set { file_log_level = value; }
		}

		[ XmlElement ]
		public string HttpAuthUser
		{
			get { return http_auth_user; }
			set { http_auth_user = value; }
		}

		[ XmlElement ]
		public string HttpAuthPass
		{
			get { return http_auth_pass; }
			set { http_auth_pass = value; }
		}

		/// <summary>
		/// Serialized under the DebugPort element name, backed by the console_port field.
		/// </summary>
		[ XmlElement ]
		public int DebugPort
		{
			get { return console_port; }
			set { console_port = value; }
		}

		[ XmlElement ]
		public ProxySettings ProxySettings
		{
			get { return proxy_settings; }
			set { proxy_settings = value; }
		}

		public static BACloudSettings Load( string path )
		{
			BACloudSettings settings = null;
			XmlSerializer xs = new XmlSerializer( typeof( BACloudSettings ) );
			
			// first, try to load plain text
			try 
			{
				using( var sr = new StreamReader( path ) )
				{
					settings = ( BACloudSettings ) xs.Deserialize( sr );
				}
			}
			// if deserialisation failed... 
			catch( Exception )
			{
				// ... try loading encrypted file

				using( RijndaelManaged rm = new RijndaelManaged( ) )
				{
					byte[ ] key = Encoding.ASCII.GetBytes( "KEY_PLACEHOLDER_0123456789ABCDEF" );
					byte[ ] iv = Encoding.ASCII.GetBytes( "IV__PLACEHOLDER_0123456789ABCDEF" );

					// A 256-bit block means the IV must be 32 bytes long for CBC mode to accept
					// it.
					rm.BlockSize = 256;
					rm.Key = key;
					rm.IV = iv;
					rm.Mode = CipherMode.CBC;
					rm.Padding = PaddingMode.Zeros;

					// Key and IV are passed explicitly here, so the decryptor uses them regardless
					// of the properties assigned above.
					ICryptoTransform ct = rm.CreateDecryptor( key, iv );

					// The whole file is loaded into memory, decrypted as a stream and parsed as
					// UTF-8 XML.
					using( MemoryStream ms = new MemoryStream( File.ReadAllBytes( path ) ) )
					{
						using( CryptoStream cs = new CryptoStream( ms, ct, CryptoStreamMode.Read ) )
						{
							using( StreamReader sr = new StreamReader( cs, Encoding.UTF8 ) )
							{
								settings = ( BACloudSettings ) xs.Deserialize( sr );
							}
						}
					}
				}
			}

			return settings;
		}
	}
}
