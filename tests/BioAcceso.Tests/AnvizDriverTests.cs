/*
 * Drives the ANVIZ driver directly instead of through the daemon. The tests cover storing an
 * access group on an AnvizTerminal server, changing a user's access when no terminal answers, and
 * a connection whose reply is shorter than the driver expects. Each test uses its own loopback
 * address so the tests share no listeners.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RG.BioAcceso.Devices;
using RG.BioAcceso.Devices.ANVIZ;
using BioAcceso.Stubs;
using Xunit;
using static BioAcceso.Tests.TestEnvironment;

namespace BioAcceso.Tests
{
    /// <summary>
    /// ANVIZ driver calls that no daemon path makes, and terminals that fail.
    /// </summary>
    public class AnvizDriverTests
    {
        [Fact]
        public void AccessGroupSixteenIsStoredOnTheTerminal()
        {
            AnvizTerminal terminal = StartAnviz("127.0.0.6");
            try
            {
                AnvizFPDevice device = (AnvizFPDevice)Device(TADevice.Types.T5PRO, 1, "127.0.0.6").CreateDevice();
                device.SetAccessGroup(16, 1, 2, 3, 4);
                Assert.Equal(16, terminal.Groups[16][0]);
            }
            finally
            {
                terminal.Stop();
            }
        }

        [Fact]
        public void UserKeepsItsAccessWhenTheTerminalCannotBeReached()
        {
            AnvizFPDevice device = (AnvizFPDevice)Device(TADevice.Types.T5PRO, 1, "127.0.0.9").CreateDevice();
            AnvizUser user = new AnvizUser(new TADevice.User(4), device);
            int group = user.Group;
            user.AccessAllowed = false;
            // A failed write must not throw; the user stays allowed and keeps the group read
            // before.
            Assert.True(user.AccessAllowed);
            Assert.Equal(group, user.Group);
        }

        [Fact]
        public async Task ReplyCutShortEndsTheExchangeWithAnError()
        {
            // answers the first request with 5 bytes, closes, and accepts no other connection
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.7"), 5010);
            listener.Start();
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // The listener stops right after the first accept, so any reconnect is refused
                    // at once instead of getting a fresh reply.
                    listener.Stop();
                    NetworkStream stream = client.GetStream();
                    stream.Read(new byte[10], 0, 10);
                    stream.Write(new byte[] { 0xA5, 0, 0, 0, 1 }, 0, 5);
                }
            });

            TADevice device = Device(TADevice.Types.T5PRO, 1, "127.0.0.7").CreateDevice();
            Task connect = Task.Run(() => device.Connect());
            // The 20-second delay only bounds the wait; Connect must fail on its own before that.
            Assert.Same(connect, await Task.WhenAny(connect, Task.Delay(20000)));
            // connect.Exception is an AggregateException, and its inner exception is the one
            // Connect threw.
            Assert.IsType<AnvizFPDevice.UnexpectedResponseLength>(connect.Exception.InnerException);
        }
    }
}
