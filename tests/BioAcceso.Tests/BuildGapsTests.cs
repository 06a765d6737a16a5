/*
 * Pins the behaviour of small building blocks with no terminal or database involved. It covers the
 * Time value and its HH:mm form, the ANVIZ CRC, the order of a device's configurable properties,
 * loading the intranet settings file, and deciding access from a time table. Each test builds its
 * input inline and checks exact values, so a change in parsing, formatting or ordering shows up as
 * a precise mismatch.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using RG.BioAcceso;
using RG.BioAcceso.AccessControl;
using RG.BioAcceso.Daemons;
using RG.BioAcceso.DBInterfaces;
using RG.BioAcceso.Devices;
using RG.BioAcceso.Devices.ANVIZ;
using Xunit;
using AccessTimeTable = RG.BioAcceso.AccessControl.AccessTimeTable;

namespace BioAcceso.Tests
{
    /// <summary>
    /// The rules of the classes the build was missing.
    /// </summary>
    public class BuildGapsTests
    {
        [Fact]
        public void TimeOrdersAndReadsAndWritesHHmm()
        {
            Assert.True(new Time("08:30") == new Time(8, 30));
            // 510 counts minutes since midnight: 8 × 60 + 30 = 510.
            Assert.True(new Time(510) == new Time(8, 30));
            Assert.True(new Time(8, 59) < new Time(9, 0));
            Assert.True(new Time(9, 0) <= new Time(9, 0) && new Time(9, 0) >= new Time(9, 0));
            Assert.False(new Time(10, 0) <= new Time(9, 59));
            // Seconds are dropped, not rounded, so 07:05:59 prints as 07:05.
            Assert.Equal("07:05", new Time(new DateTime(2026, 1, 1, 7, 5, 59)).ToString());

            AccessTimeTable table = new AccessTimeTable();
            // MondaysFrom is the string form of one table entry, and it must survive an XML round
            // trip.
            table.MondaysFrom = "06:15";
            StringWriter xml = new StringWriter();
            new XmlSerializer(typeof(AccessTimeTable)).Serialize(xml, table);
            AccessTimeTable read = (AccessTimeTable)new XmlSerializer(typeof(AccessTimeTable)).Deserialize(new StringReader(xml.ToString()));
            Assert.Equal("06:15", read.MondaysFrom);
            // SundaysTo was never set, so its default of 20:00 must also be written and read back.
            Assert.Equal("20:00", read.SundaysTo);
        }

        [Fact]
        public void AnvizCrcMatchesItsCheckValues()
        {
            // The nine ASCII bytes "123456789" are the usual CRC check input, and here all nine
            // are counted.
            Assert.Equal(0x6F91, AnvizCrcCalculator.GetCRC16(Encoding.ASCII.GetBytes("123456789"), 9));
            // The length argument of 8 leaves the trailing 0xFF out of the CRC.
            Assert.Equal(0xA949, AnvizCrcCalculator.GetCRC16(new byte[] { 0xA5, 0, 0, 0, 1, 0x3C, 0, 0, 0xFF }, 8));
        }

        [Fact]
        public void ConfigurablePropertiesAreOrderedByPropertyIndex()
        {
            int[] order = new ConfigurablePropertiesCollection(new T5PRO()).Select(p => p.Attribute.PropertyIndex).ToArray();
            // The collection yields a T5PRO's properties sorted by PropertyIndex in ascending
            // order.
            Assert.Equal(new[] { 5, 7, 10, 11, 12, 15, 30, 50, 60, 93, 95, 96, 97 }, order);
        }

        [Fact]
        public void IntranetSettingsLoadDatabaseAndTerminals()
        {
            string path = Path.GetTempFileName();
            // The Type attribute of each TADeviceSettings chooses the class that CreateDevice
            // returns.
            File.WriteAllText(path, @"<BAIntranetSettings>
  <MonitoringPort>8023</MonitoringPort><EnableSoapServer>true</EnableSoapServer><SoapServerPort>8090</SoapServerPort>
  <TraceLevel>Warning</TraceLevel><ScanFrequency>45</ScanFrequency>
  <AccessControlSWEnabled>true</AccessControlSWEnabled><AccessControlConfigURL>http://127.0.0.1:8099/a.xml</AccessControlConfigURL>
  <Devices>
    <TADeviceSettings ID='3' Type='T5PRO'><Name>Entrada</Name><IP>127.0.0.2</IP></TADeviceSettings>
    <TADeviceSettings ID='4' Type='Facepass'><Name>Caras</Name><IP>127.0.0.3</IP></TADeviceSettings>
  </Devices>
  <Databases><MysqlAdapter><DBSERVER>127.0.0.1</DBSERVER><DBNAME>bioacceso</DBNAME><DBUSER>u</DBUSER><DBUSERPW>p</DBUSERPW></MysqlAdapter></Databases>
</BAIntranetSettings>");
            BAIntranetSettings settings = BAIntranetSettings.LoadFrom(path);
            // The file is removed right after loading, so the assertions see only what LoadFrom
            // kept in memory.
            File.Delete(path);

            Assert.Equal(8090, settings.SoapServerPort);
            Assert.Equal(45, settings.ScanFrequency);
            // TraceLevel is parsed from its enum name.
            Assert.Equal(System.Diagnostics.TraceLevel.Warning, settings.TraceLevel);
            Assert.Equal("http://127.0.0.1:8099/a.xml", settings.AccessControlConfigURL);
            MysqlAdapter db = Assert.IsType<MysqlAdapter>(Assert.Single(settings.Databases));
            Assert.Equal("bioacceso", db.DBNAME);
            Assert.IsType<T5PRO>(settings.Devices[0].CreateDevice());
            TADevice facepass = settings.Devices[1].CreateDevice();
            Assert.IsType<Facepass>(facepass);
            Assert.Equal("127.0.0.3", facepass.Settings.IP);
        }

        [Fact]
        public void EmployeeAccessFollowsItsTimeTable()
        {
            AccessTimeTable open = new AccessTimeTable();
            AccessTimeTable closed = new AccessTimeTable();
            for (int day = 0; day < 7; day++)
            {
                open.AccessTable[day, 0] = new Time(0, 0);
                open.AccessTable[day, 1] = new Time(23, 59);
                // An end equal to the start gives an empty window on every day.
                closed.AccessTable[day, 1] = closed.AccessTable[day, 0];
            }

            Assert.True(new AccessControlConfig.Employee { AccessTimeTable = open }.AccessIsAllowedNow());
            Assert.False(new AccessControlConfig.Employee { AccessTimeTable = closed }.AccessIsAllowedNow());
            // An employee with no time table is allowed.
            Assert.True(new AccessControlConfig.Employee().AccessIsAllowedNow());
        }
    }
}
