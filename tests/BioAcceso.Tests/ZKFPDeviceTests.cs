using System;
using RG.BioAcceso;
using RG.BioAcceso.Devices;
using Xunit;

namespace BioAcceso.Tests
{
    public class ZKFPDeviceTests
    {
        [Fact]
        public void ScanOfASeededTerminalReadsRecordsUsersAndSetsAccess()
        {
            zkemkeeper.CZKEM.Terminal terminal = zkemkeeper.CZKEM.AddTerminal("127.0.0.5", 4370, "ZK0001");
            terminal.AddUser("7", "Rosa", true);
            terminal.AddUser("8", "Pablo", false);
            terminal.AddLogEntry("7", 1, 0, new DateTime(2026, 12, 14, 8, 0, 0));
            terminal.AddLogEntry("8", 15, 1, new DateTime(2026, 12, 14, 9, 30, 0));

            TADevice device = TestEnvironment.Device(TADevice.Types.ZK, 12, "127.0.0.5").CreateDevice();
            device.Connect();
            Assert.Equal(2, device.EnrolledUsersCount);
            device.SyncTimeAndDate(DateTime.Now.AddHours(-2));
            Assert.InRange((DateTime.Now.AddHours(-2) - device.GetCurrentTimeAndDate()).TotalSeconds, -5, 5);
            Assert.Equal("ZK0001", device.GetSerialNumber());

            TARecord[] all = device.GetAllRecords();
            Assert.Equal(2, all.Length);
            Assert.Equal(12u, all[1].DeviceID);
            Assert.Equal(8u, all[1].EmployeeID);
            Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0), all[1].DateTime);
            Assert.Equal(15, (int)all[1].AuthType);
            Assert.Equal(1, all[1].InOutCode);
            Assert.Empty(device.GetNewRecords());
            terminal.AddLogEntry("7", 1, 1, new DateTime(2026, 12, 14, 18, 0, 0));
            Assert.Equal(7u, Assert.Single(device.GetNewRecords()).EmployeeID);
            Assert.Equal(3u, device.RecordsCount);

            device.GetAllUsers(true, false, false, false);
            Assert.Equal("Pablo", device.EnrolledUsers[8].ShortName);
            Assert.True(device.AccessIsAllowedToUser(7));
            Assert.False(device.AccessIsAllowedToUser(8));
            device.AllowAccessToUser(8);
            device.DenyAccessToUser(7);
            Assert.True(terminal.Users["8"].Enabled);
            Assert.False(terminal.Users["7"].Enabled);

            device.DeleteUser(8);
            Assert.False(terminal.Users.ContainsKey("8"));
            Assert.Throws<Exception>(() => device.DeleteUser(8));
            device.DeleteRecords();
            Assert.Empty(terminal.Log);
            Assert.NotNull(device.LastCleaning);
            device.Disconnect();
        }

        [Fact]
        public void ConnectFailsWhenTheTerminalDoesNotAnswer()
        {
            TADevice device = TestEnvironment.Device(TADevice.Types.ZK, 13, "127.0.0.6").CreateDevice();
            Exception e = Assert.Throws<Exception>(() => device.Connect());
            Assert.Contains("127.0.0.6", e.Message);
            Assert.False(device.Connected);
        }
    }
}
