/*
 * Tests the intranet daemon end to end against the test database and an AnvizTerminal server. It
 * covers one scan cycle and what it stores, the message port used to talk to a running instance,
 * and the monitoring console on its TCP port. Each test waits on something it can observe, such as
 * a row count or a port that answers, instead of sleeping. It then stops what it started, so ports
 * and terminals are free for the next test.
 */
using System;
using System.Net.Sockets;
using System.Text;
using RG.BioAcceso.Daemons;
using RG.BioAcceso.Devices;
using RG.BioAcceso.Monitoring;
using BioAcceso.Stubs;
using Xunit;
using static BioAcceso.Tests.TestEnvironment;

namespace BioAcceso.Tests
{
    public class DaemonTests
    {
        [Fact]
        public void ScanCycleStoresRecordsAndTerminalsAndMarksUnreachableOffline()
        {
            ResetDatabase();
            // id_equipos links a terminal's employee number to the cedula stored in registros;
            // terminal employee 1 maps to 1001.
            Execute("INSERT INTO empleados (id, id_equipos, nombre) VALUES (1001, 1, 'Ana Perez'), (1002, 2, 'Luis Gomez')");
            // Device 1 starts offline and device 2 online, so the scan must flip both.
            Execute("INSERT INTO dispositivos (id, online) VALUES (1, FALSE), (2, TRUE)");
            AnvizTerminal terminal = StartAnviz("127.0.0.2");
            ScanOnce(Settings(Device(TADevice.Types.T5PRO, 1, "127.0.0.2"), Device(TADevice.Types.EP300, 2, "127.0.0.9")),
                () => Convert.ToInt32(Query("SELECT COUNT(*) FROM registros")) == 4 && Query("SELECT ultimo_scan FROM dispositivos WHERE id = 1") is DateTime, terminal);

            Assert.Equal(1001, Convert.ToInt32(Query("SELECT cedula FROM registros WHERE empleado = 1 AND hora = '2026-12-14 08:01:10' AND entrada = 1 AND forma = 1")));
            // Employee 9 has no row in empleados, so its record gets cedula -1.
            Assert.Equal(-1, Convert.ToInt32(Query("SELECT cedula FROM registros WHERE empleado = 9 AND entrada = 0 AND forma = 4")));
            // Device 1 must end online, with 4 records and 3 enrolled users.
            Assert.Equal("1,4,3", Query("SELECT CONCAT_WS(',', online, registros, usuarios_registrados) FROM dispositivos WHERE id = 1"));
            Assert.Equal(1, Convert.ToInt32(Query("SELECT COUNT(*) FROM dispositivos WHERE id = 2 AND NOT online AND ultimo_scan IS NULL")));
            // No record is left past NewRecordsFrom, so the scan marked everything it read as
            // taken.
            Assert.Equal(0, terminal.Records.Count - terminal.NewRecordsFrom);
        }

        [Fact]
        public void MessagePortAnswersHelloAndStopsTheDaemon()
        {
            BAIntranetDaemon daemon = new BAIntranetDaemon(Settings());
            daemon.Start();
            // IsThereAnyOtherInstanceAlive turns true once the started daemon opens its message
            // port.
            WaitFor(BAIntranetDaemon.IsThereAnyOtherInstanceAlive, "the message port");

            Assert.Equal("hi there!", BAIntranetDaemon.SendSimpleMessage("hello"));
            Assert.Equal("unknown command", BAIntranetDaemon.SendSimpleMessage("status"));
            // "stop" answers done and then shuts the daemon down, which closes the port.
            Assert.Equal("done", BAIntranetDaemon.SendSimpleMessage("stop"));
            WaitFor(() => !BAIntranetDaemon.IsThereAnyOtherInstanceAlive(), "the message port to close");
        }

        private static bool Answers(int port)
        {
            try
            {
                // The TcpClient constructor connects at once, and a refused connection throws
                // SocketException.
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void MonitoringConsoleMovesToANewPortAndStopsAtZero()
        {
            // The constructor alone opens the console; no Start call is made.
            MonitoringServer server = new MonitoringServer(18024);
            WaitFor(() => Answers(18024), "the console");
            server.MonitoringPort = 18025;
            WaitFor(() => Answers(18025), "the console on its new port");
            Assert.False(Answers(18024));
            // Port 0 stops the console instead of picking a free port.
            server.MonitoringPort = 0;
            WaitFor(() => !Answers(18025), "the console to stop");
        }

        private static string ReadUntil(NetworkStream stream, string text)
        {
            StringBuilder received = new StringBuilder();
            byte[] buffer = new byte[1024];
            // Loops until the text arrives; only the stream's ReadTimeout ends a wait for text
            // that never comes.
            while (!received.ToString().Contains(text))
                received.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
            return received.ToString();
        }

        [Fact]
        public void MonitoringConsoleWelcomesTracesAndQuits()
        {
            ResetDatabase();
            AnvizTerminal terminal = StartAnviz("127.0.0.2");
            BAIntranetSettings settings = Settings(Device(TADevice.Types.T5PRO, 1, "127.0.0.2"));
            settings.MonitoringPort = 18023;
            // The console opens when the daemon is built, before Start, which lets the test
            // connect first.
            BAIntranetDaemon daemon = new BAIntranetDaemon(settings);
            try
            {
                TcpClient client = new TcpClient();
                // Retries the connect until the console listens.
                WaitFor(() => { try { client.Connect("127.0.0.1", 18023); } catch (SocketException) { } return client.Connected; }, "the console");
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 30000;
                    Assert.Contains("Bienvenido a la consola del servicio BioAcceso", ReadUntil(stream, "basc>"));

                    // "trace\r\n" is 7 ASCII bytes.
                    stream.Write(Encoding.ASCII.GetBytes("trace\r\n"), 0, 7);
                    ReadUntil(stream, "interrumpir el monitoreo");
                    // The daemon starts only after tracing is on, so the first scan's message
                    // arrives on this connection.
                    daemon.Start();
                    Assert.Contains("Iniciando ciclo de scan del dispositivo 'Terminal 1'", ReadUntil(stream, "'Terminal 1'..."));

                    // Any key ends tracing.
                    stream.Write(new byte[] { (byte)'x' }, 0, 1);
                    ReadUntil(stream, "Se ha interrumpido el monitoreo del servicio");
                    stream.Write(Encoding.ASCII.GetBytes("quit\r\n"), 0, 6);
                    ReadUntil(stream, "Hasta pronto!");
                }
            }
            finally
            {
                daemon.Stop();
                terminal.Stop();
            }
        }
    }
}
