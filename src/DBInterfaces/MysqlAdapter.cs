using MySql.Data.MySqlClient;
using RG.BioAcceso.Devices;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

/// <summary>
/// Implements a simple database connection via MySQL
/// </summary>
namespace RG.BioAcceso.DBInterfaces
{
    [XmlRoot]
    public class MysqlAdapter : DBAdapter
    {
        /// <summary>
        /// Stores the value of the database server host name/IP
        /// </summary>
        private string dbserver;

        /// <summary>
        /// Stores the name of the database to be used
        /// </summary>
        private string dbname;

        /// <summary>
        /// Stores the username to be used during connection with the database
        /// </summary>
        private string dbuser;

        /// <summary>
        /// Stores the password for the database connection
        /// </summary>
        private string dbuserpw;

        /// <summary>
        /// Stores the MySql-specific instance of the connection object
        /// </summary>
        private MySqlConnection mysql_db_connection;

        /// <summary>
        /// Gets or sets the database server host name/IP
        /// </summary>
        [ConfigurableProperty("IP/hostname servidor",1)]
        public string DBSERVER
        {
            get { return dbserver; }
            set
            {
                dbserver = value;
                // Closing before the rebuild keeps an open session from outliving its connection
                // object; the new connection stays closed until Connect or an operation opens it.
                if (Connected) mysql_db_connection.Close();
                mysql_db_connection = new MySqlConnection(String.Format("Server={0};Database={1};Uid={2};Pwd={3};", dbserver, dbname, dbuser, dbuserpw));
            }
        }

        /// <summary>
        /// Gets or sets the db name
        /// </summary>
        [ConfigurableProperty("Nombre BD",2)]
        public string DBNAME
        {
            get
            {
                return dbname;
            }
            set
            {
                dbname = value;
                if (Connected) mysql_db_connection.Close();
                mysql_db_connection = new MySqlConnection(String.Format("Server={0};Database={1};Uid={2};Pwd={3};",dbserver,dbname,dbuser,dbuserpw));
            }
        }

        /// <summary>
        /// Gets or sets the username for db connection
        /// </summary>
        [ConfigurableProperty("Usuario BD", 3)]
        public string DBUSER
        {
            get
            {
                return dbuser;
            }
            set
            {
                dbuser = value;
                if (Connected) mysql_db_connection.Close();
                mysql_db_connection = new MySqlConnection(String.Format("Server={0};Database={1};Uid={2};Pwd={3};", dbserver, dbname, dbuser, dbuserpw));
            }
        }

        /// <summary>
        /// Gets or sets the db connection password
        /// </summary>
        [ConfigurableProperty("Clave Usuario BD", 4)]
        public string DBUSERPW
        {
            get
            {
                return dbuserpw;
            }
            set
            {
                dbuserpw = value;
                if (Connected) mysql_db_connection.Close();
                mysql_db_connection = new MySqlConnection(String.Format("Server={0};Database={1};Uid={2};Pwd={3};", dbserver, dbname, dbuser, dbuserpw));
            }
        }

        /// <summary>
        /// Gets if the service is currently connected to the database server
        /// </summary>
        [XmlIgnore]
        public override bool Connected
        {
            get
            {
                // Executing and Fetching count as connected, so a connection mid-command is never
                // reopened by Connect.
                return mysql_db_connection != null && (mysql_db_connection.State == System.Data.ConnectionState.Open
                    || mysql_db_connection.State == System.Data.ConnectionState.Executing
                    || mysql_db_connection.State == System.Data.ConnectionState.Fetching);
            }
        }

        public MysqlAdapter()
        { name = "Fabrikam BioAcceso sobre MySQL"; }

        public MysqlAdapter(string dbserver, string dbname, string dbuser, string dbuserpw)
            : this()
        {
            this.dbserver = dbserver;
            this.dbname = dbname;
            this.dbuser = dbuser;
            this.dbuserpw = dbuserpw;
        }

        /// <summary>
        /// Connects to the database server
        /// </summary>
        protected override void Connect()
        {
            // Connect always builds a fresh connection from the four fields, so values given to
            // the four-argument constructor take effect here even though it skips the property
            // setters.
            string connstr = String.Format("Server={0};Database={1};Uid={2};Pwd={3};", dbserver, dbname, dbuser, dbuserpw);
            mysql_db_connection = new MySqlConnection(connstr);
            mysql_db_connection.Open();
            Status = "EN LINEA";
        }

        /// <summary>
        /// Executes a database query
        /// </summary>
        /// <param name="query">Query to be executed</param>
        protected override bool ExecuteQuery(string query)
        {
            MySqlCommand cmd = new MySqlCommand(query, mysql_db_connection);
            cmd.ExecuteNonQuery();
            return true;
        }

        public override void InsertFingerprints(TADevice.Fingerprint[] fingerprints)
        {
        }

        /// <summary>
        /// Uploads record and device status information to be stored into the database
        /// </summary>
        /// <param name="records">Record list to be stored</param>
        /// <param name="devices">Device list to be stored</param>
        public override void UpdateNow(TARecordCollection records, TADevice[] devices, RG.BioAcceso.Logging.BAServiceLog log)
        {
            // UpdateNow closes the connection at the end, so each call reconnects here.
            if (!Connected) Connect();

            if (records != null && records.Count>0 )
            {
                // Loaded once per batch so each record's employee lookup is a dictionary hit
                // rather than a query.
                SortedList<uint, uint> employees = LoadEmployeesDictionary();
                
               // INSERT IGNORE makes a repeated upload of the same punches skip rows that hit a
               // unique key instead of failing the whole batch, assuming the table defines one.
               string insertstr = "INSERT IGNORE INTO registros (dispositivo,empleado,cedula,hora,entrada,forma) VALUES ({0},{1},{2},'{3}',{4},{5})";
               // The first record carries the INSERT prefix and the rest append as extra value
               // tuples, so the whole batch is one statement; a clock ID with no employee row
               // stores -1 as the ID number.
               StringBuilder query = new StringBuilder(String.Format(insertstr, records[0].DeviceID, records[0].EmployeeID, employees.ContainsKey(records[0].EmployeeID) ? (int)employees[records[0].EmployeeID] : -1,
                    records[0].DateTime.ToString("s"), records[0].InOutCode, (int)records[0].AuthType));

                // Starts at 1 because record 0 is already in the statement.
                for (int i = 1; i < records.Count; i++)
                    query.AppendFormat(",({0},{1},{2},'{3}',{4},{5})", records[i].DeviceID, records[i].EmployeeID, employees.ContainsKey(records[i].EmployeeID) ? (int)employees[records[i].EmployeeID]:-1, records[i].DateTime.ToString("s"), records[i].InOutCode, (int)records[i].AuthType);

                MySqlCommand cmd = new MySqlCommand(query.ToString(), mysql_db_connection);
                cmd.ExecuteNonQuery();
            }

            if (devices != null && devices.Length > 0)
            {
                foreach (TADevice device in devices)
                {
                    string updquery = "UPDATE dispositivos SET online = {0}, registros = {1}, usuarios_registrados = {2}, ultimo_scan = @ultimo_scan WHERE id = {3}";
                    // A missing LastScan is written as SQL NULL.
                    MySqlCommand updcmd = new MySqlCommand(String.Format(updquery, device.Online, device.RecordsCount, device.EnrolledUsersCount,
                        device.Settings.ID), mysql_db_connection);
                    updcmd.Parameters.AddWithValue("@ultimo_scan", device.LastScan.HasValue ? (object)device.LastScan.Value : DBNull.Value);
                    updcmd.ExecuteNonQuery();
                }
            }

            // Closing here means UpdateNow never leaves the connection open between calls.
            mysql_db_connection.Close();
        }

        private SortedList<uint, uint> LoadEmployeesDictionary()
        {
            SortedList<uint, uint> employees = new SortedList<uint, uint>();
            if (!Connected) Connect();

            // Maps the clock-side user number to the employee's ID number; both columns are read
            // as unsigned 32-bit values.
            string query = "SELECT id_equipos, id AS cedula FROM empleados";
            MySqlCommand cmd = new MySqlCommand(query, mysql_db_connection);
            MySqlDataReader rows = cmd.ExecuteReader();

            while (rows.Read())
            {
                uint biometricid = rows.GetUInt32("id_equipos");
                uint ssn = rows.GetUInt32("cedula");
                // If two employees share a clock number, the first row read wins and later ones
                // are dropped.
                if(!employees.ContainsKey(biometricid))
                employees.Add(biometricid, ssn);
            }

            // The reader must be closed before the connection runs another command, or the insert
            // that follows fails.
            rows.Close();
            return employees;
        }

        /// <summary>
        /// Disconnects from the database
        /// </summary>
        public override void Disconnect()
        {
            mysql_db_connection.Close();
            mysql_db_connection.Dispose();
        }
    }
}
