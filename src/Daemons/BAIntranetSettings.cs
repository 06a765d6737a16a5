/*
 * Holds the intranet daemon's settings in a form XmlSerializer can read. LoadFrom deserializes a
 * file whose root is BAIntranetSettings, and the serializer fills each public property from the
 * element of the same name. Elements missing from the file leave the field defaults: zero ports
 * and scan frequency, false flags, null strings and arrays, and TraceLevel Info.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using RG.BioAcceso.Devices;
using RG.BioAcceso.DBInterfaces;

namespace RG.BioAcceso.Daemons
{
	[ XmlRoot ]
	public class BAIntranetSettings
	{
		private int monitoring_port;
		private bool enable_soap_server;
		private int soap_server_port;
		private TADeviceSettings[ ] devices;
		/// <summary>
		/// Info survives only when the file has no TraceLevel element; a present one must hold an
		/// enum member name such as Verbose, or deserialization fails.
		/// </summary>
		private TraceLevel trace_level = TraceLevel.Info;
		private bool enable_console_output;
		private bool access_control_sw_enabled;
		private string access_control_config_url;
		private int scan_frequency;
		private DBAdapter[ ] databases;

		[ XmlElement ]
		public int MonitoringPort
		{
			get { return monitoring_port; }
			set { monitoring_port = value; }
		}

		[ XmlElement ]
		public bool EnableSoapServer
		{
			get { return enable_soap_server; }
			set { enable_soap_server = value; }
		}

		[ XmlElement ]
		public int SoapServerPort
		{
			get { return soap_server_port; }
			set { soap_server_port = value; }
		}

		[ XmlArray ]
		[ XmlArrayItem( "TADeviceSettings" ) ]
		public TADeviceSettings[ ] Devices
		{
			get { return devices; }
			set { devices = value; }
		}

		[ XmlElement ]
		public TraceLevel TraceLevel
		{
			get { return trace_level; }
			set { trace_level = value; }
		}

		[ XmlElement ]
		public bool EnableConsoleOutput
		{
			get { return enable_console_output; }
			set { enable_console_output = value; }
		}

		[ XmlElement ]
		public bool AccessControlSWEnabled
		{
			get { return access_control_sw_enabled; }
			set { access_control_sw_enabled = value; }
		}

		[ XmlElement ]
		public string AccessControlConfigURL
		{
			get { return access_control_config_url; }
			set { access_control_config_url = value; }
		}

		/// <summary>
		/// Seconds from the start of one scan cycle to the start of the next.
		/// </summary>
		[ XmlElement ]
		public int ScanFrequency
		{
			get { return scan_frequency; }
			set { scan_frequency = value; }
		}

		/// <summary>
		/// Only MysqlAdapter items are mapped inside Databases, so serializing an array that holds
		/// any other DBAdapter subclass throws, because no other type is registered here.
		/// </summary>
		[ XmlArray ]
		[ XmlArrayItem( "MysqlAdapter", typeof( MysqlAdapter ) ) ]
		public DBAdapter[ ] Databases
		{
			get { return databases; }
			set { databases = value; }
		}

		/// <summary>
		/// A missing file throws from StreamReader and malformed XML throws
		/// InvalidOperationException from Deserialize; the using block closes the reader in both
		/// cases.
		/// </summary>
		public static BAIntranetSettings LoadFrom( string path )
		{
			XmlSerializer xs = new XmlSerializer( typeof( BAIntranetSettings ) );

			using( var sr = new StreamReader( path ) )
			{
				return ( BAIntranetSettings ) xs.Deserialize( sr );
			}
		}
	}
}
