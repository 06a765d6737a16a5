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
        /// Loads the shipped schema and empties its tables.
        /// </summary>
        public static void ResetDatabase()
        {
            using (MySqlConnection conn = new MySqlConnection(DB_CONNECTION))
            {
                conn.Open();
                new MySqlScript(conn, File.ReadAllText(RepoPath("db/bioacceso.sql"))).Execute();
                new MySqlCommand("DELETE FROM registros; DELETE FROM dispositivos; DELETE FROM empleados;", conn).ExecuteNonQuery();
            }
        }

        public static object Query(string sql)
        {
            using (MySqlConnection conn = new MySqlConnection(DB_CONNECTION))
            {
                conn.Open();
                return new MySqlCommand(sql, conn).ExecuteScalar();
            }
        }

        public static void Execute(string sql)
        {
            using (MySqlConnection conn = new MySqlConnection(DB_CONNECTION))
            {
                conn.Open();
                new MySqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        public static AnvizTerminal StartAnviz(string address)
        {
            AnvizTerminal terminal = AnvizTerminal.Load(RepoPath("stubs/anviz-sample.xml"));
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

        public static void WaitFor(Func<bool> condition, string what)
        {
            for (DateTime end = DateTime.Now.AddSeconds(30); !condition(); Thread.Sleep(200))
                if (DateTime.Now > end)
                    throw new TimeoutException("Timed out waiting for " + what);
        }
    }
}
