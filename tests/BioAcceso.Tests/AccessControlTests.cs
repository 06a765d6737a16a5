/*
 * Runs one daemon scan against an AnvizTerminal server with software access control turned on,
 * then checks the access groups left on the terminal's users. The config comes either from a local
 * HTTP listener at URL or, when nothing listens there, from the backup file in local application
 * data. Both tests share ScanWithAccessControl and the same expectations, so the two sources must
 * give the same result. The first test deletes the backup before scanning, so finding it
 * afterwards proves the daemon wrote the downloaded config there.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using RG.BioAcceso;
using RG.BioAcceso.AccessControl;
using RG.BioAcceso.Daemons;
using RG.BioAcceso.Devices;
using BioAcceso.Stubs;
using Xunit;
using AccessTimeTable = RG.BioAcceso.AccessControl.AccessTimeTable;
using static BioAcceso.Tests.TestEnvironment;

namespace BioAcceso.Tests
{
    public class AccessControlTests
    {
        private const string URL = "http://127.0.0.1:18099/AccessControlConfig.xml";

        /// <summary>
        /// Both tests use this path. The second test writes the file itself, so it does not depend
        /// on the first test having run.
        /// </summary>
        private static readonly string BackupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BioAcceso", "AccessControlConfig.xml");

        /// <summary>
        /// Employee 1 may always enter (table 1), employee 2 never (table 2: from equals to).
        /// </summary>
        private static string ConfigXml()
        {
            AccessTimeTable always = new AccessTimeTable { ID = 1 }, never = new AccessTimeTable { ID = 2 };
            for (int day = 0; day < 7; day++)
            {
                always.AccessTable[day, 0] = new Time(0, 0);
                always.AccessTable[day, 1] = new Time(23, 59);
                // Making the end equal to the start leaves an empty window on every day.
                never.AccessTable[day, 1] = never.AccessTable[day, 0];
            }
            // LastModified 5 is the value the first test later looks for in the backup file.
            AccessControlConfig config = new AccessControlConfig
            {
                LastModified = 5,
                AccessTimeTables = new[] { always, never },
                Employees = new[]
                {
                    new AccessControlConfig.Employee { ID = 1, Name = "Ana", AccessTimeTableID = 1 },
                    new AccessControlConfig.Employee { ID = 2, Name = "Luis", AccessTimeTableID = 2 },
                },
            };
            StringWriter xml = new StringWriter();
            new XmlSerializer(typeof(AccessControlConfig)).Serialize(xml, config);
            return xml.ToString();
        }

        /// <summary>
        /// Scans terminal 127.0.0.2, where employee 1 starts denied (group 0), once with access control.
        /// </summary>
        private static AnvizTerminal ScanWithAccessControl()
        {
            ResetDatabase();
            Execute("INSERT INTO dispositivos (id) VALUES (1)");
            AnvizTerminal terminal = StartAnviz("127.0.0.2");
            // Employee 1 starts in group 0, so an unchanged terminal would fail the check. A pass
            // therefore shows the scan moved it to group 1.
            terminal.FindUser(1).Group = 0;
            BAIntranetSettings settings = Settings(Device(TADevice.Types.T5PRO, 1, "127.0.0.2"));
            settings.AccessControlSWEnabled = true;
            settings.AccessControlConfigURL = URL;
            // The scan counts as done once device 1 is marked online in the database.
            ScanOnce(settings, () => Convert.ToInt32(Query("SELECT COUNT(*) FROM dispositivos WHERE online")) == 1, terminal);
            return terminal;
        }

        private static void AssertEmployeeOneAllowedAndTwoDenied(AnvizTerminal terminal)
        {
            Assert.Equal(1, terminal.FindUser(1).Group);
            Assert.Equal(0, terminal.FindUser(2).Group);
            // User 3 has no entry in the config, yet it must still end in group 1.
            Assert.Equal(1, terminal.FindUser(3).Group);
        }

        [Fact]
        public void EmployeesAreAllowedOrDeniedByTheirTimeTableFromTheUrl()
        {
            File.Delete(BackupPath);
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:18099/");
            server.Start();
            // Serves the same config for every request, whatever the path. GetContext throws once
            // server.Stop runs, which ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = server.GetContext();
                        byte[] body = System.Text.Encoding.UTF8.GetBytes(ConfigXml());
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                AssertEmployeeOneAllowedAndTwoDenied(ScanWithAccessControl());
            }
            finally
            {
                // Stopping in finally frees port 18099 even when an assertion fails, so the other
                // test meets a failing URL.
                server.Stop();
            }
            Assert.Contains("LastModified=\"5\"", File.ReadAllText(BackupPath));
        }

        [Fact]
        public void TheBackupFileIsUsedWhenTheUrlFails()
        {
            // The folder may not exist on a clean machine, and without it WriteAllText would
            // throw.
            Directory.CreateDirectory(Path.GetDirectoryName(BackupPath));
            File.WriteAllText(BackupPath, ConfigXml());
            // Nothing listens on port 18099 here, so the download fails and only the backup can
            // supply the config.
            AssertEmployeeOneAllowedAndTwoDenied(ScanWithAccessControl());
        }
    }
}
