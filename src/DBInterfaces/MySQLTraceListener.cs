using System;
using System.Collections.Generic;
using System.Diagnostics;
using MySql.Data.MySqlClient;

namespace RG.BioAcceso.DBInterfaces
{
    /// <summary>
    /// Implements a simple System.Diagnostics.TraceListener allowing logging to database
    /// </summary>
    public class MySqlTraceListener : TraceListener
    {
        /// <summary>
        /// Internal event logging queue
        /// </summary>
        private List<BioAccesoLoggableEvent> events;

        /// <summary>
        /// MySql connection object
        /// </summary>
        private MySqlConnection conn;

        /// <summary>
        /// Any failure while opening is swallowed, leaving the listener with a closed or unusable
        /// connection; events still queue and each insert later fails inside Flush.
        /// </summary>
        public MySqlTraceListener(string dbserver, string dbname, string dbuser, string dbuserpw)
        {
            try
            {
                events = new List<BioAccesoLoggableEvent>();
                string connstr = String.Format("Server={0};Database={1};Uid={2};Pwd={3};", dbserver, dbname, dbuser, dbuserpw);
                conn = new MySqlConnection(connstr);
                conn.Open();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Triggered when the <see cref="Flush"/> method is invoked
        /// </summary>
        public override void Flush()
        {
            // An empty queue returns before any command is built, so nothing touches the
            // connection.
            if (events.Count == 0) 
                return;
                
            foreach(BioAccesoLoggableEvent e in events)
            {
                MySqlCommand cmd = null;
                try
                {
                    string query = "INSERT INTO eventos (hora,categoria,mensaje) VALUES (@hora,@categoria,@mensaje)";
                    cmd = new MySqlCommand(query, conn);
                    // The time is sent as text in MySQL datetime layout, e.g. 2020-01-31 14:05:09,
                    // independent of the current culture.
                    cmd.Parameters.AddWithValue("@hora", e.EventTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@categoria", (int)e.EventCategory);
                    cmd.Parameters.AddWithValue("@mensaje", e.Message);
                    cmd.ExecuteNonQuery();
                }
                catch (MySqlException mysql_ex)
                {
                    // Error 1146 means the table does not exist; the table is created on the first
                    // such failure and the same prepared insert is retried once.
                    if (mysql_ex.Number == 1146)
                    {

                        try
                        {
                            // Any failure creating the table or in the retry is swallowed, so that
                            // event is lost.
                            new MySqlCommand("CREATE TABLE eventos ( hora datetime NOT NULL, categoria int(11) NOT NULL DEFAULT 1, mensaje varchar(1024) NOT NULL, KEY hora (hora)) ENGINE=MyISAM DEFAULT CHARSET=latin1",conn).ExecuteNonQuery();
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception)
                        { }
                    }
                    else
                    {
                        try
                        {
                            // Other database errors are logged as an Error-level event carrying
                            // the driver's message in place of the original text; if that insert
                            // also fails the event is dropped.
                            MySqlCommand errcmd = new MySqlCommand("INSERT INTO eventos (hora,categoria,mensaje) VALUES (@hora,@categoria,CONCAT('Ocurrio un error al intentar registrar un evento: ',@mensaje))", conn);
                            errcmd.Parameters.AddWithValue("@hora", e.EventTime.ToString("yyyy-MM-dd HH:mm:ss"));
                            errcmd.Parameters.AddWithValue("@categoria", (int)TraceLevel.Error);
                            errcmd.Parameters.AddWithValue("@mensaje", mysql_ex.Message);
                            errcmd.ExecuteNonQuery();
                        }
                        catch (Exception)
                        { }
                    }
                }
                catch (Exception)
                { }
            }
            // The queue is cleared whether or not each insert succeeded, so failed events are
            // never retried.
            events.Clear();
        }

        /// <summary>
        /// Writes the <see cref="BioAccesoLoggableEvent"/> synthesized from the provided message to the event queue
        /// </summary>
        /// <param name="message"></param>
        public override void Write(string message)
        {
            events.Add(new BioAccesoLoggableEvent(TraceLevel.Info, message));
        }

        /// <summary>
        /// Writes the <see cref="BioAccesoLoggableEvent"/> synthesized from the provided values to the event queue
        /// </summary>
        /// <param name="event_category"></param>
        /// <param name="message"></param>
        public void Write(TraceLevel event_category, string message)
        {
            events.Add(new BioAccesoLoggableEvent(event_category, message));
        }

        /// <summary>
        /// Writes the <see cref="BioAccesoLoggableEvent"/> synthesized from the provided values to the event queue
        /// </summary>
        /// <param name="message"></param>
        /// <param name="category"></param>
        public override void Write(string message, string category)
        {
            // Routes through WriteLine so the category string is parsed into a TraceLevel the same
            // way for both calls.
            WriteLine(message, category);
        }

        /// <summary>
        /// Writes the <see cref="BioAccesoLoggableEvent"/> synthesized from the provided message to the event queue
        /// </summary>
        /// <param name="message"></param>
        public override void WriteLine(string message)
        {
            events.Add(new BioAccesoLoggableEvent(TraceLevel.Info, message));
        }

        /// <summary>
        /// Writes the <see cref="BioAccesoLoggableEvent"/> synthesized from the provided values to the event queue
        /// </summary>
        /// <param name="message"></param>
        /// <param name="category"></param>
        public override void WriteLine(string message, string category)
        {
            TraceLevel eventCategory = TraceLevel.Info;
            // The category must match a TraceLevel name, e.g. "Warning"; anything else, including
            // null, falls back to Info.
            try { eventCategory = (TraceLevel)Enum.Parse(typeof(TraceLevel), category);}
            catch (Exception)
            {}
            events.Add(new BioAccesoLoggableEvent(eventCategory, message));
        }
    }






}
