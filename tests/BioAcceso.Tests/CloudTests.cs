/*
 * Calls the cloud and support classes directly: a trace listener that writes to MySQL, cloud
 * settings loaded from plain or encrypted XML, licence activation, the site report post, and ping.
 * Redirect reroutes HTTPS calls for fixed hosts to local listeners on ports 18100 to 18102. Each
 * test can therefore check what was sent and control the answer. WebRequest.RegisterPrefix is
 * process-wide, so these registrations stay in place for later tests in the same run.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using RG.BioAcceso;
using RG.BioAcceso.Activation;
using RG.BioAcceso.Cloud;
using RG.BioAcceso.Daemons;
using RG.BioAcceso.DBInterfaces;
using RG.BioAcceso.Devices;
using RG.BioAcceso.Devices.ANVIZ;
using BioAcceso.Stubs;
using Xunit;
using static BioAcceso.Tests.TestEnvironment;

namespace BioAcceso.Tests
{
    /// <summary>
    /// Public calls that no daemon path reaches: the database trace listener, the cloud settings,
    /// activation, the site report and ping.
    /// </summary>
    public class CloudTests
    {
        /// <summary>
        /// Sends the requests for a fixed https address to http://127.0.0.1:port instead.
        /// </summary>
        private class Redirect : IWebRequestCreate
        {
            private readonly int port;
            public Redirect(int port) { this.port = port; }
            public WebRequest Create(Uri uri)
            {
                // CreateDefault ignores registered prefixes, so the rewritten request goes
                // straight out over HTTP instead of back into Redirect. The path and query are
                // kept.
                return (HttpWebRequest)WebRequest.CreateDefault(new Uri("http://127.0.0.1:" + port + uri.PathAndQuery));
            }
        }

        [Fact]
        public void TraceListenerWritesEventsAndCreatesTheirTable()
        {
            // Dropping the table makes the listener create it on its first write.
            Execute("DROP TABLE IF EXISTS eventos");
            RunOnOwnThread(() =>
            {
                MySqlTraceListener listener = new MySqlTraceListener("127.0.0.1", "bioacceso", "bioacceso", "bioacceso");
                // The Warning category is expected to be stored as 2 in categoria.
                listener.WriteLine("puerta forzada", "Warning");
                listener.Write("scan terminado");
                listener.Flush();
            });
            // WriteLine and Write each produce one row.
            Assert.Equal(2L, Convert.ToInt64(Query("SELECT COUNT(*) FROM eventos")));
            Assert.Equal(2, Convert.ToInt32(Query("SELECT categoria FROM eventos WHERE mensaje = 'puerta forzada'")));
        }

        [Fact]
        public void CloudSettingsLoadPlainAndEncrypted()
        {
            string xml = "<BACloudSettings><AccountID>7</AccountID><ServiceID>9</ServiceID><ServicePassword>secreto</ServicePassword><DebugPort>9000</DebugPort></BACloudSettings>";
            string path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            BACloudSettings plain = BACloudSettings.Load(path);
            Assert.Equal(7u, plain.AccountID);
            Assert.Equal(9000, plain.DebugPort);
            // FileLogLevel is absent from the XML and defaults to Verbose.
            Assert.Equal(System.Diagnostics.TraceLevel.Verbose, plain.FileLogLevel);

            // Rewrites the same XML encrypted with Rijndael using 256-bit blocks, CBC and zero
            // padding, and Load must decrypt it.
            using (RijndaelManaged rm = new RijndaelManaged { BlockSize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.Zeros })
            {
                byte[] data = Encoding.UTF8.GetBytes(xml);
                // Both values are 32 ASCII bytes, which gives a 256-bit key and an IV as long as
                // the block.
                byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_0123456789ABCDEF"), iv = Encoding.ASCII.GetBytes("IV__PLACEHOLDER_0123456789ABCDEF");
                File.WriteAllBytes(path, rm.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length));
            }
            BACloudSettings decrypted = BACloudSettings.Load(path);
            File.Delete(path);
            Assert.Equal(9u, decrypted.ServiceID);
            Assert.Equal("secreto", decrypted.ServicePassword);
        }

        [Fact]
        public void ActivationReturnsTheLicenceServersRefusal()
        {
            // The ActivateService prefix goes to port 18101, where nothing listens, and the
            // services prefix goes to 18100, where the LicenceServer runs. The longer prefix wins
            // for ActivateService addresses.
            WebRequest.RegisterPrefix("https://app.activation.example/ActivateService", new Redirect(18101));
            WebRequest.RegisterPrefix("https://app.activation.example/services/", new Redirect(18100));
            LicenceServer server = new LicenceServer();
            server.Start("http://127.0.0.1:18100/");
            try
            {
                ActivationResult result = ActivationClient.Activate("ABCD-1234");
                Assert.False(result.Success);
                // The error must be the server's own refusal text.
                Assert.Equal(LicenceServer.REFUSAL, result.Error);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SiteReportPostsTheScanEnabledTerminalsAndFailsOnAReply()
        {
            WebRequest.RegisterPrefix("https://app.timeclock.example/", new Redirect(18102));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18102/");
            listener.Start();
            // The listener thread writes posted and the test reads it. reply starts empty so the
            // first Transmit succeeds.
            string posted = null, reply = "";
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        posted = new StreamReader(context.Request.InputStream).ReadToEnd();
                        byte[] body = Encoding.UTF8.GetBytes(reply);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            TADeviceCollection devices = new TADeviceCollection();
            devices.Add(1, Device(TADevice.Types.T5PRO, 1, "127.0.0.2").CreateDevice());
            TADevice disabled = Device(TADevice.Types.EP300, 2, "127.0.0.3").CreateDevice();
            // A device with scanning disabled must be left out of the report.
            disabled.Settings.ScanEnabled = false;
            devices.Add(2, disabled);
            SiteReport report = new SiteReport(new BACloudSettings(7, 9, "clave de prueba&1+1%"), devices);
            try
            {
                report.Transmit();
                // Form encoding turns the password's spaces into +, & into %26, + into %2B and %
                // into %25. DeviceStatus holds the header, a ; (%3B), then one comma-separated row
                // for device 1 only. That device was never scanned: ID 1, SN 0, type (unknown), -1
                // enrolled users, zero counts and null dates.
                Assert.Equal("AccountID=7&ServiceID=9&Password=clave+de+prueba%261%2B1%25&DeviceStatus=ID,SN,Type,EnrolledUsers,EnrolledFingerprints,RecordsCount,LastScan,LastSync,LastCleaning"
                    + "%3B1%2C0%2C(unknown)%2C-1%2C0%2C0%2Cnull%2Cnull%2Cnull", posted);

                reply = "cuenta suspendida";
                // A non-empty reply makes Transmit throw with that text in its message.
                Exception e = Assert.Throws<Exception>(() => report.Transmit());
                Assert.Contains("cuenta suspendida", e.Message);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void PingReachesALoopbackTerminal()
        {
            // Only the loopback address has to answer; no terminal server is started.
            Assert.True(Device(TADevice.Types.T5, 1, "127.0.0.1").CreateDevice().Ping());
        }
    }
}
