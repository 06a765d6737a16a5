using System;
using RG.BioAcceso;
using RG.BioAcceso.Devices;
using BioAcceso.Stubs;
using Xunit;
using static BioAcceso.Tests.TestEnvironment;

namespace BioAcceso.Tests
{
    public class ZKFPDeviceTests
    {
        [Fact]
        public void DaemonScanStoresTheZKLogAndUserCount()
        {
            ResetDatabase();
            Execute("INSERT INTO dispositivos (id) VALUES (3)");
            ZKTerminal terminal = StartZK("127.0.0.5");
            ScanOnce(Settings(Device(TADevice.Types.ZK, 3, "127.0.0.5")), () => Convert.ToInt32(Query("SELECT COUNT(*) FROM dispositivos WHERE online AND usuarios_registrados = 3")) == 1, terminal);

            Assert.Equal(3, Convert.ToInt32(Query("SELECT COUNT(*) FROM registros WHERE dispositivo = 3")));
            Assert.Equal(15, Convert.ToInt32(Query("SELECT forma FROM registros WHERE empleado = 2 AND hora = '2026-12-14 17:50:00'")));
        }

        [Fact]
        public void ScanOfASeededTerminalReadsRecordsUsersAndSetsAccess()
        {
            ZKTerminal terminal = StartZK("127.0.0.5");
            try
            {
                TADevice device = Device(TADevice.Types.ZK, 12, "127.0.0.5").CreateDevice();
                device.Connect();
                Assert.Equal(3, device.EnrolledUsersCount);
                device.SyncTimeAndDate(DateTime.Now.AddHours(-2));
                Assert.InRange((DateTime.Now.AddHours(-2) - device.GetCurrentTimeAndDate()).TotalSeconds, -5, 5);
                Assert.Equal("ZK0001", device.GetSerialNumber());

                TARecord[] all = device.GetAllRecords();
                Assert.Equal(3, all.Length);
                Assert.Equal(12u, all[2].DeviceID);
                Assert.Equal(2u, all[2].EmployeeID);
                Assert.Equal(new DateTime(2026, 12, 14, 17, 50, 0), all[2].DateTime);
                Assert.Equal(15, (int)all[2].AuthType);
                Assert.Equal(1, all[2].InOutCode);
                Assert.Empty(device.GetNewRecords());
                lock (terminal)
                    terminal.Records.Add(new ZKTerminal.Record { User = "1", VerifyMode = 1, InOutMode = 1, Time = new DateTime(2026, 12, 14, 18, 0, 0) });
                Assert.Equal(1u, Assert.Single(device.GetNewRecords()).EmployeeID);
                Assert.Equal(4u, device.RecordsCount);

                device.GetAllUsers(true, false, false, false);
                Assert.Equal("Luis Gomez", device.EnrolledUsers[2].ShortName);
                Assert.True(device.AccessIsAllowedToUser(1));
                Assert.False(device.AccessIsAllowedToUser(2));
                device.AllowAccessToUser(2);
                device.DenyAccessToUser(1);
                Assert.True(terminal.FindUser("2").Enabled);
                Assert.False(terminal.FindUser("1").Enabled);

                device.DeleteUser(2);
                Assert.Null(terminal.FindUser("2"));
                Assert.Throws<Exception>(() => device.DeleteUser(2));
                device.DeleteRecords();
                Assert.Empty(terminal.Records);
                Assert.NotNull(device.LastCleaning);
                device.Disconnect();
            }
            finally
            {
                terminal.Stop();
            }
        }

        [Fact]
        public void ConnectFailsWhenTheTerminalDoesNotAnswer()
        {
            TADevice device = Device(TADevice.Types.ZK, 13, "127.0.0.6").CreateDevice();
            Exception e = Assert.Throws<Exception>(() => device.Connect());
            Assert.Contains("127.0.0.6", e.Message);
            Assert.False(device.Connected);
        }
    }
}
