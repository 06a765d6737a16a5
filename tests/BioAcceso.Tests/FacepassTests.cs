using System;
using RG.BioAcceso;
using RG.BioAcceso.Daemons;
using RG.BioAcceso.Devices;
using BioAcceso.Stubs;
using Xunit;
using static BioAcceso.Tests.TestEnvironment;

namespace BioAcceso.Tests
{
    public class FacepassTests
    {
        public static TADeviceSettings FacepassDevice(string password)
        {
            TADeviceSettings device = Device(TADevice.Types.Facepass, 3, "127.0.0.4");
            device.Username = "admin";
            device.Password = password;
            return device;
        }

        [Fact]
        public void DaemonScanStoresFacepassRecordsAndUserCount()
        {
            ResetDatabase();
            Execute("INSERT INTO dispositivos (id) VALUES (3)");
            FacepassTerminal terminal = StartFacepass("127.0.0.4");
            ScanOnce(Settings(FacepassDevice("facepass1")), () => Convert.ToInt32(Query("SELECT COUNT(*) FROM dispositivos WHERE online AND usuarios_registrados = 3")) == 1, terminal);

            Assert.Equal(3, Convert.ToInt32(Query("SELECT COUNT(*) FROM registros WHERE dispositivo = 3")));
            Assert.Equal((int)TARecord.AuthenticationTypes.Face, Convert.ToInt32(Query("SELECT forma FROM registros WHERE hora = '2026-12-14 07:58:31' AND empleado = 1")));
            Assert.Equal((int)TARecord.AuthenticationTypes.Card, Convert.ToInt32(Query("SELECT forma FROM registros WHERE empleado = 4")));
            Assert.InRange((DateTime)Query("SELECT ultimo_scan FROM dispositivos WHERE id = 3"), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void FacepassLogsInWithItsSettingsAndManagesUsers()
        {
            FacepassTerminal terminal = StartFacepass("127.0.0.4");
            try
            {
                TADevice device = FacepassDevice("facepass1").CreateDevice();
                device.Connect();
                Assert.Equal("770001", device.GetSerialNumber());

                device.GetAllUsers(true, false, false, false);
                Assert.Equal(3, device.EnrolledUsersCount);
                Assert.True(device.AccessIsAllowedToUser(4));
                Assert.False(device.AccessIsAllowedToUser(5));

                device.DenyAccessToUser(4);
                Assert.Equal(1, terminal.FindUser(4).Status);
                Assert.False(device.AccessIsAllowedToUser(4));
                device.AllowAccessToUser(4);
                Assert.Equal(0, terminal.FindUser(4).Status);
                Assert.Equal(556677u, terminal.FindUser(4).Card);
                Assert.Equal("Jorge Ruiz", terminal.FindUser(4).Name);

                device.Enroll(new TADevice.User(9) { ShortName = "Nuevo" });
                Assert.Equal("Nuevo", terminal.FindUser(9).Name);
                device.UpdateUserData(new TADevice.User(4) { ShortName = "Jorge R." });
                Assert.Equal("Jorge R.", terminal.FindUser(4).Name);

                device.DeleteRecords();
                Assert.Empty(terminal.Records);
                Assert.NotNull(device.LastCleaning);
                device.Disconnect();

                Assert.Throws<TADevice.NackException>(() => FacepassDevice("wrong").CreateDevice().Connect());
            }
            finally
            {
                terminal.Stop();
            }
        }
    }
}
