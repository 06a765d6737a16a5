/*
 * Reports device status and pending attendance records to a remote endpoint as a URL-encoded form
 * POST. Transmit builds the body from credentials, one row per scan-enabled device and, when
 * present, one row per buffered record. It then sends the body and treats any non-empty response
 * as a failure. The shared record collection is cleared only after a successful send, so a failed
 * call leaves the records to be sent again.
 */
using System;
using System.Data;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Authentication;

using RG.BioAcceso.Daemons;
using RG.BioAcceso.Devices;

using System.Security.Cryptography;

namespace RG.BioAcceso.Cloud {
	class SiteReport {

		private const int RIJ_ALG_KEY_SIZE = 256;
		private const string RIJ_ALG_KEY = "YOUR_RIJNDAEL_KEY";
		private const string RIJ_ALG_IV = "YOUR_RIJNDAEL_IV";

		private const string SERVICE_CONFIG_URL = "https://app.timeclock.example/ServiceConfig.xml.php";
		private const string SEND_REPORT_URL = "https://app.timeclock.example/UpdateSite.v3.php";
		
		private const string DATETIME_SQL_FORMAT = "yyyy-MM-dd HH:mm:ss";

		protected BACloudSettings settings;
		protected TADeviceCollection devices;

		private HttpWebRequest request;
		private Cookie session_cookie;
		private TARecordCollection tarecords;
		
		public SiteReport(BACloudSettings settings, TADeviceCollection devices) {
			this.settings = settings;
			this.devices = devices;
		}

		/// <summary>
		/// Throws Exception on any failure. A WebException is rewrapped with the server's response
		/// body when one is available.
		/// </summary>
		public void Transmit () {
			StringBuilder buffer;
			string error;
			
			try {
				buffer = new StringBuilder ();
				
				// Only the password is URL-encoded; AccountID and ServiceID are inserted as they
				// stand.
				buffer.AppendFormat (
					"AccountID={0}&ServiceID={1}&Password={2}",
					settings.AccountID,
					settings.ServiceID,
					WebUtility.UrlEncode (settings.ServicePassword)
				);

				request = (HttpWebRequest) WebRequest.Create (SEND_REPORT_URL);
				request.Method = "POST";
				
				// With a challenge, the session cookie goes in a one-entry container; otherwise
				// the connection is not kept alive after the request.
				if (settings.ChallengeRequired) {
					request.CookieContainer = new CookieContainer (1);
					request.CookieContainer.Add (session_cookie);
				}
				else {
					request.KeepAlive = false;
				}

				if (settings.ProxySettings != null) {
					request.Proxy = new WebProxy (settings.ProxySettings.Host, settings.ProxySettings.Port);
				}
				else {
					// A null Proxy bypasses any default proxy, so the request goes direct.
					request.Proxy = null;
				}

				// Column header row; each device row after it starts with ';'. SN is always sent
				// as 0 and Type as "(unknown)".
				buffer.Append ("&DeviceStatus=ID,SN,Type,EnrolledUsers,EnrolledFingerprints,RecordsCount,LastScan,LastSync,LastCleaning");
				
				foreach (TADevice device in devices.Values) {
					if (device.Settings.ScanEnabled) {
						// Dates become e.g. "2020-01-05 08:30:00", which UrlEncode turns into
						// "2020-01-05+08:30:00". The row separators ';' become %3B and commas
						// become %2C.
						buffer.Append (
							UrlEncode (
								string.Format (
									";{0},{1},{2},{3},{4},{5},{6},{7},{8}",
									device.Settings.ID,
									0,
									"(unknown)",
									device.EnrolledUsersCount,
									device.EnrolledFingerprints,
									device.RecordsCount,
									(device.LastScan == null) ? "null" : device.LastScan.Value.ToString (DATETIME_SQL_FORMAT),
									(device.LastTimeSync == null) ? "null" : device.LastTimeSync.Value.ToString (DATETIME_SQL_FORMAT),
									(device.LastCleaning == null) ? "null" : device.LastCleaning.Value.ToString (DATETIME_SQL_FORMAT)
								)
							)
						);
					}
				}
				
				if (tarecords != null && tarecords.Count > 0) {
					buffer.Append ("&Records=DeviceID,EmployeeID,Timestamp,AuthType,CheckingIn");

					foreach (TARecord record in tarecords) {
						// Records use Uri.EscapeDataString instead, which encodes the space as %20
						// and the colons as %3A.
						buffer.Append (
							Uri.EscapeDataString (
								string.Format (
									";{0},{1},{2},{3},{4}",
									record.DeviceID,
									record.EmployeeID,
									record.DateTime.ToString (DATETIME_SQL_FORMAT),
									(int) record.AuthType,
									record.InOutCode
								)
							)
						);
					}
				}

				byte[] post_data = Encoding.UTF8.GetBytes (buffer.ToString ());

				request.ContentType = "application/x-www-form-urlencoded";
				request.ContentLength = post_data.Length;

				using (Stream request_stream = request.GetRequestStream ()) {
					request_stream.Write (post_data, 0, post_data.Length);
				}

				string response_output;
				using (HttpWebResponse response = (HttpWebResponse) request.GetResponse ())
				using (StreamReader reader = new StreamReader (response.GetResponseStream ())) {
					response_output = reader.ReadToEnd ().Trim ();
				}

				// Any non-blank body counts as an error. It is thrown outside the WebException
				// handler, so it propagates unchanged.
				if (response_output.Length > 0) {
					throw new Exception ("El servidor devolvio el siguiente contenido: " + response_output);
				}
				
				if (tarecords != null && tarecords.Count > 0) {
					// clear buffer
					tarecords.Clear ();
				}
			}
			catch (WebException e) {
				error = e.Message;

				// Response is null when no HTTP reply arrived, such as on a connection failure.
				if (e.Response != null) {
					using (StreamReader reader = new StreamReader (e.Response.GetResponseStream ())) {
						error += ": " + reader.ReadToEnd ().Trim();
					}
				}

				throw new Exception (error);
			}
		}
		
		/// <summary>
		/// Escapes only space, apostrophe, ';', ',' and '='; every other character, including
		/// '&amp;' and '%', passes through. Example: "a b,c" gives "a+b%2Cc".
		/// </summary>
		protected string UrlEncode (string url_string) {
			StringBuilder buffer = new StringBuilder ();
			
			for (int i = 0; i < url_string.Length; i++) {
				switch (url_string [i]) {
					case ' ':
						buffer.Append ('+');
						break;

					case '\'':
						buffer.Append ("%27");
						break;

					case ';':
						buffer.Append ("%3B");
						break;

					case ',':
						buffer.Append ("%2C");
						break;

					case '=':
						buffer.Append ("%3D");
						break;

					default:
						buffer.Append (url_string [i]);
						break;
				}
			}

			return buffer.ToString ();
		}
	}
}
