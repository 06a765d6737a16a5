using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using MySql.Data.MySqlClient;
using RG.BioAcceso.Daemons;
using RG.BioAcceso.DBInterfaces;
using RG.BioAcceso.Devices;
using BioAcceso.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BioAcceso.Tests
{
    /// <summary>
    /// The database of scripts/setup.sh, the checkout's files and in-process stand-in terminals.
    /// </summary>
    public static class TestEnvironment
    {
        public const string DB_CONNECTION = "Server=127.0.0.1;Database=bioacceso;Uid=bioacceso;Pwd=bioacceso;";

        public static string RepoPath(string relative)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "db", "bioacceso.sql")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, relative);
        }

        /// <summary>
        /// Runs work on a thread of its own: a WCF call leaves a completed TransactionScope on the
        /// calling thread under Mono, and MySqlConnection.Open fails on such a thread.
        /// </summary>
        public static void RunOnOwnThread(Action work)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { work(); }
                catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
        }

        private static object Db(Func<MySqlConnection, object> work)
        {
            object result = null;
            RunOnOwnThread(() =>
            {
                using (MySqlConnection conn = new MySqlConnection(DB_CONNECTION))
                {
                    conn.Open();
                    result = work(conn);
                }
            });
            return result;
        }

        /// <summary>
        /// Loads the shipped schema and empties its tables.
        /// </summary>
        public static void ResetDatabase()
        {
            Db(conn => new MySqlScript(conn, File.ReadAllText(RepoPath("db/bioacceso.sql"))).Execute());
            Execute("DELETE FROM registros; DELETE FROM dispositivos; DELETE FROM empleados;");
        }

        public static object Query(string sql)
        {
            return Db(conn => new MySqlCommand(sql, conn).ExecuteScalar());
        }

        public static void Execute(string sql)
        {
            Db(conn => new MySqlCommand(sql, conn).ExecuteNonQuery());
        }

        public static AnvizTerminal StartAnviz(string address)
        {
            return Start(AnvizTerminal.Load(RepoPath("stubs/anviz-sample.xml")), address);
        }

        public static FacepassTerminal StartFacepass(string address)
        {
            return Start(FacepassTerminal.Load(RepoPath("stubs/facepass-sample.xml")), address);
        }

        public static ZKTerminal StartZK(string address)
        {
            return Start(ZKTerminal.Load(RepoPath("stubs/zk-sample.xml")), address);
        }

        private static T Start<T>(T terminal, string address) where T : StandInServer
        {
            terminal.Output = TextWriter.Null;
            terminal.Start(IPAddress.Parse(address));
            return terminal;
        }

        public static TADeviceSettings Device(TADevice.Types type, uint id, string ip)
        {
            TADeviceSettings device = new TADeviceSettings(type, id, ip, "Terminal " + id);
            device.ScanEnabled = true;
            device.RecordsHighLimit = 50000;
            return device;
        }

        public static BAIntranetSettings Settings(params TADeviceSettings[] devices)
        {
            BAIntranetSettings settings = new BAIntranetSettings();
            settings.Devices = devices;
            settings.ScanFrequency = 2;
            settings.TraceLevel = TraceLevel.Verbose;
            settings.Databases = new DBAdapter[] { new MysqlAdapter("127.0.0.1", "bioacceso", "bioacceso", "bioacceso") };
            return settings;
        }

        /// <summary>
        /// Runs a daemon until scanned says its scan is stored, then stops it and the terminals.
        /// </summary>
        public static void ScanOnce(BAIntranetSettings settings, Func<bool> scanned, params StandInServer[] terminals)
        {
            BAIntranetDaemon daemon = new BAIntranetDaemon(settings);
            try
            {
                daemon.Start();
                WaitFor(scanned, "the scan");
            }
            finally
            {
                daemon.Stop();
                foreach (StandInServer terminal in terminals)
                    terminal.Stop();
            }
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            for (DateTime end = DateTime.Now.AddSeconds(30); !condition(); Thread.Sleep(200))
                if (DateTime.Now > end)
                    throw new TimeoutException("Timed out waiting for " + what);
        }
    }
}
