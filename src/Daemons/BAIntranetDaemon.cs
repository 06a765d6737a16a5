/*
 * Runs a background service that repeatedly polls a configured set of devices, applies
 * access-control schedules to them, passes their records to every configured database and clears
 * device memory when it fills up. Start loads the settings, opens a daily log file, can host a
 * SOAP endpoint served by this same instance, and launches two threads: a loopback TCP command
 * listener and the scan loop. The scan thread and the SOAP methods share the devices array and
 * coordinate through scan_mutex and the mutex_required flag, so a service call can take the
 * devices between two device scans. Stop sets stop_requested, closes the SOAP host and aborts both
 * threads, while Join waits for the scan thread to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RG.BioAcceso.DBInterfaces;
using RG.BioAcceso.Devices;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.ServiceModel;
using System.Reflection;
using RG.BioAcceso.Monitoring;
using System.IO;
using System.Xml.Serialization;
using RG.BioAcceso.AccessControl;
using RG.BioAcceso.Devices.ANVIZ;
using ANVIZ = RG.BioAcceso.Devices.ANVIZ;


namespace RG.BioAcceso.Daemons
{
    /// <summary>
    /// Single instance mode makes WCF dispatch every SOAP call to the one object handed to
    /// ServiceHost in InitializeWebServices. Service methods therefore see the same devices array,
    /// mutex and settings as the scan thread.
    /// </summary>
    [ServiceBehaviorAttribute(InstanceContextMode = InstanceContextMode.Single)]
    public class BAIntranetDaemon : IBioAccesoService
    {
        #region CONSTANTS
        /// <summary>
        /// The same loopback port is used by the listener in SimpleMessagingServerLoop and by the
        /// static client SendSimpleMessage. The two must agree for IsThereAnyOtherInstanceAlive to
        /// detect a running copy.
        /// </summary>
        private const int SIMPLE_MSG_SERVER_PORT = 8082;
        /// <summary>
        /// Reported in the trace line written when the scan thread starts.
        /// </summary>
        private const string DAEMON_VERSION = "2.0";
        /// <summary>
        /// Each trace line carries only the time of day; the date is carried by the daily log file
        /// name built in CheckErrorLogFile.
        /// </summary>
        private const string EVENT_TIMESTAMP_FORMAT = "HH:mm:ss";
        #endregion

        #region FIELDS

        /// <summary>
        /// Set to true at the start of each database phase and cleared when any adapter fails or
        /// the update is aborted. The midnight purge deletes device records only while it is still
        /// true, so a device is cleared only after every database accepted that cycle's records.
        /// </summary>
        bool databases_are_up_to_date;
        /// <summary>
        /// Current daily log listener. Its Name is the log file name, which lets CheckErrorLogFile
        /// tell when the day has changed and swap in a new file.
        /// </summary>
        TextWriterTraceListener file_trace;

        /// <summary>
        /// Version del ensamblado BaseAcceso.DLL.
        /// </summary>
        private static Version dll_version;

        /// <summary>
        /// Indica si el objeto debe cargar la configuracion del servicio desde
        /// el archivo apropiado. Utilizado estrictamente para testeos.
        /// </summary>
        private bool load_config_from_file;

        /// <summary>
        /// Bandera para indicar al hilo de escaneo que debe cortar.
        /// </summary>
        private bool stop_requested;

        /// <summary>
        /// Configuracion del servicio actualmente en uso.
        /// </summary>
        private BAIntranetSettings running_config;

        /// <summary>
        /// Hilo para escanear los dispositivos.
        /// </summary>
        private Thread scanningThread;

        /// <summary>
        /// Hilo para el servidor de mensajes simple.
        /// </summary>
        private Thread simple_msg_server_thread;

        /// <summary>
        /// Indica si el sistema intenta actualizar las bases de datos.
        /// </summary>
        bool mutex_required;

        /// <summary>
        /// Para control de concurrencia entre el hilo de escaneo de dispositivos
        /// y el hilo de servicio de webservices.
        /// </summary>
        Mutex scan_mutex;

        /// <summary>
        /// Host del servidor SOAP.
        /// </summary>
        ServiceHost selfHost;

        /// <summary>
        /// Momento en que inicio el hilo de escaneo.
        /// </summary>
        DateTime service_start_time;

        /// <summary>
        /// Servidor de mensajes simples.
        /// </summary>
        TcpListener simple_msg_server;

        /// <summary>
        /// Servidor de monitoreo remoto.
        /// </summary>
        MonitoringServer monitoring_server;

        /// <summary>
        /// Dispositivos a escanear.
        /// </summary>
        TADevice[] devices;

        /// <summary>
        /// Configuracion de control de acceso actualmente en uso.
        /// </summary>
        AccessControlConfig access_control_config;
        #endregion

        #region PROPERTIES

        /// <summary>
        /// Carpeta donde se almacenan todos los archivos del servicio.
        /// </summary>
        private static string SERVICE_FOLDER;

        /// <summary>
        /// Archivo de configuracion del servicio, junto al ejecutable.
        /// </summary>
        private static string ConfigPath
        {
            // The path is built from the folder of the executing assembly rather than the working
            // directory, so starting the process from another folder still finds
            // baintranet.settings.
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/baintranet.settings"; }
        }

        /// <summary>
        /// Assigning this property has no effect; the port only comes from the settings, applied in
        /// the constructor or in Start.
        /// </summary>
        public int MonitoringPort
        {
            set 
            { 
            }

            get
            {
                // -1 means no monitoring server exists, which happens when the configured
                // MonitoringPort was not positive or no settings were loaded yet.
                if (monitoring_server == null)
                    return -1;

                return monitoring_server.MonitoringPort;
            }
        }
        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// Used when the settings come from baintranet.settings. load_config_from_file stays true,
        /// which is what lets ReloadConfig work, and running_config stays null until Start loads
        /// the file.
        /// </summary>
        public BAIntranetDaemon()
        {
            load_config_from_file = true;
            // One Mutex is shared by the scan thread and every service method. A Mutex has thread
            // affinity, so it must be released by the same thread that waited on it.
            scan_mutex = new Mutex();

            // SERVICE_FOLDER is static, so only the first instance computes it. It sits under the
            // user's local application data and is created when missing; it holds the daily logs
            // and the access-control backup.
            if (SERVICE_FOLDER == null)
            {
                SERVICE_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BioAcceso");
                if (!Directory.Exists(SERVICE_FOLDER))
                    Directory.CreateDirectory(SERVICE_FOLDER);
            }
        }

        /// <summary>
        /// The supplied settings are used as they are. Start then skips loading the file, and
        /// ReloadConfig refuses to run and returns 1.
        /// </summary>
        public BAIntranetDaemon(BAIntranetSettings config) : this()
        {
            running_config = config;
            load_config_from_file = false;

            // A monitoring server is created only for a positive port. Without one, MonitoringPort
            // reports -1 and Trace never forwards messages to remote clients.
            if (config.MonitoringPort > 0)
                monitoring_server = new MonitoringServer(config.MonitoringPort);
        }
        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Indica si este servicio ya está corriendo.
        /// </summary>
        /// <returns></returns>
        public static bool IsThereAnyOtherInstanceAlive()
        {
            // Any non-empty reply to "hello" counts as a live instance. A refused connection or
            // any other socket error is caught and reported as false.
            bool is_alive = false;

            try
            {
                string result = SendSimpleMessage("hello");
                if (result.Length > 0)
                {
                    is_alive = true;
                }
            }
            catch
            {
                is_alive = false;
            }

            return is_alive;
        }

        /// <summary>
        /// Envia un mensaje al daemon en proceso.
        /// </summary>
        /// <returns>Respuesta del daemon.</returns>
        public static string SendSimpleMessage(string message)
        {
            // Connects to the loopback listener. The constructor throws when nothing listens on
            // the port, and IsThereAnyOtherInstanceAlive relies on that exception.
            using (TcpClient client = new TcpClient("localhost", BAIntranetDaemon.SIMPLE_MSG_SERVER_PORT))
            using (NetworkStream stream = client.GetStream())
            {
                // Both sides use ASCII. Characters outside ASCII are sent as '?' and will not
                // match any command.
                Byte[] data = System.Text.Encoding.ASCII.GetBytes(message);

                // Enviar el mensaje
                stream.Write(data, 0, data.Length);

                // Only one Read is made, so the result is whatever arrived first, up to 256 bytes.
                // The server's replies are short fixed strings.
                data = new Byte[256];

                String responseData = String.Empty;
                Int32 bytes = stream.Read(data, 0, data.Length);
                responseData = System.Text.Encoding.ASCII.GetString(data, 0, bytes);

                return responseData;
            }
        }

        /// <summary>
        /// Inicia el thread de scanneo de dispositivos.
        /// </summary>
        public void Start()
        {
            // Removing every listener before CheckErrorLogFile runs leaves the daily log file as
            // the only Trace output. Console output is handled separately inside Trace.
            System.Diagnostics.Trace.Listeners.Clear();
            CheckErrorLogFile(); // abre el archivo al cual redirigir las salidas de log

            // cargo el archivo de configuracion a menos que se haya especificado
            // otra configuracion
            if (running_config == null)
            {
                try
                {
                    running_config = BAIntranetSettings.LoadFrom(ConfigPath);

                    // The constructor may already have created a monitoring server, so an existing
                    // one is given the new port instead of being replaced.
                    if (running_config.MonitoringPort > 0)
                    {
                        if (monitoring_server == null)
                            monitoring_server = new MonitoringServer(running_config.MonitoringPort);
                        else
                            monitoring_server.MonitoringPort = running_config.MonitoringPort;
                    }
                }
                catch (Exception e)
                {
                    // Start returns without launching any thread. Trace falls back to the Verbose
                    // level while no settings are loaded, so this error still reaches the log
                    // file.
                    this.Trace("Fallo la carga del archivo de configuracion: " + e.Message, TraceLevel.Error);
                    return;
                }
            }

            // Writes one Windows event log entry saying where the log files are kept. Creating an
            // event source needs administrative rights, so any failure is swallowed, the EventLog
            // is disposed if it was created, and startup continues.
            EventLog eventLog = null;
            string sourcename = "BioAcceso Intranet";
            try
            {
                if (!EventLog.SourceExists(sourcename))
                {
                    EventLog.CreateEventSource(sourcename, "Application");
                }

                eventLog = new EventLog();
                eventLog.Source = sourcename;
                eventLog.WriteEntry("Ruta de los archivos de log: " + SERVICE_FOLDER, EventLogEntryType.Information);
                eventLog.Dispose();
                eventLog = null;
            }
            catch(Exception)
            {
                if(eventLog != null)
                {
                    try
                    {
                        eventLog.Dispose();
                    }
                    catch(Exception)
                    {
                    }
                    eventLog = null;
                }
            }

            // inicializo el servidor SOAP
            if (running_config.EnableSoapServer)
                InitializeWebServices(running_config.SoapServerPort);

            // Reset before the threads are created so that a Start after a Stop runs the loops
            // again.
            stop_requested = false;

            // The command listener thread is started first, then the scan thread.
            simple_msg_server_thread = new Thread(new ThreadStart(this.SimpleMessagingServerLoop));
            simple_msg_server_thread.Start();

            // The scan thread runs scanLoop until stop_requested is seen or the thread is aborted.
            scanningThread = new Thread(new ThreadStart(this.scanLoop));
            scanningThread.Start();
        }


        /// <summary>
        /// Solicita la interrupción del servicio, notificando al usuario a traves del archivo
        /// de log correspondiente.
        /// </summary>
        public void Stop()
        {
            // Steps run in a fixed order: set the flag, close the SOAP host, then abort each
            // thread and wait at most 5 seconds for it. The wait bound lets Stop return even when
            // a thread does not finish.
            System.Diagnostics.Trace.WriteLine("Se ha solicitado la interrupucion del programa de adquisicion de datos.");
            System.Diagnostics.Trace.Flush();
            // scanLoop reads this flag between devices and between cycles. The Abort below is what
            // interrupts a thread that is sleeping or blocked on a device.
            stop_requested = true;
            
            // selfHost is null when the SOAP server was disabled in the settings.
            if (selfHost != null)
                selfHost.Close();

            if (scanningThread != null)
            {
                scanningThread.Abort();
                scanningThread.Join(5000);
            }

            // When Stop comes from the "stop" command it runs on the listener thread itself, so
            // this Abort ends the calling thread.
            if (simple_msg_server_thread != null)
            {
                simple_msg_server_thread.Abort();
                simple_msg_server_thread.Join(5000);
            }
        }

        /// <summary>
        /// Unifica el hilo de ejecucion actual con la finalizacion del thread de scaneo
        /// de dispositivos.
        /// </summary>
        public void Join()
        {
            // Blocks with no timeout until scanLoop returns. It returns at once when Start never
            // created the thread, for example because the settings failed to load.
            if (scanningThread != null)
                scanningThread.Join();
        }
        #endregion

        #region PROTECTED METHODS

        /// <summary>
        /// Loopback command listener that serves one client at a time and treats each Read as one
        /// whole command. "hello" gets "hi there!", "stop" gets "done" and stops the service, and
        /// anything else gets "unknown command". The loop only ends through an exception, including
        /// the abort sent by Stop, and finally then stops the listener.
        /// </summary>
        private void SimpleMessagingServerLoop()
        {
            this.simple_msg_server = null;
            TcpListener server = null;

            try
            {
                IPAddress localAddr = IPAddress.Parse("127.0.0.1");
                server = this.simple_msg_server = new TcpListener(localAddr, SIMPLE_MSG_SERVER_PORT);
                server.Start();

                this.Trace(String.Format("Ha iniciado el Servidor de Mensajes Simples. Escuchando por el puerto: {0}", SIMPLE_MSG_SERVER_PORT), TraceLevel.Info);

                // Buffer for reading data
                Byte[] bytes = new Byte[256];
                String data = null;
                String response_txt = null;

                // Enter the listening loop.
                while (true)
                {
                    // Blocks until a client connects. Clients are served one after another, so a
                    // client that keeps its connection open delays all the others.
                    TcpClient client = server.AcceptTcpClient();


                    data = null;

                    // Get a stream object for reading and writing
                    NetworkStream stream = client.GetStream();

                    // Read returns 0 when the client closes its side, which ends the inner loop
                    // and moves on to the next client.
                    int i;

                    // Recibo mensajes desde el cliente.
                    while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        // convierto el buffer binario en un string
                        data = System.Text.Encoding.ASCII.GetString(bytes, 0, i);
                        // Each chunk is trimmed and lowercased, so "  HELLO\r\n" becomes "hello"
                        // and matches. Two commands arriving in one Read form a single string and
                        // get "unknown command".
                        data = data.Trim().ToLower();

                        switch (data)
                        {
                            case "hello":
                                response_txt = "hi there!";
                                break;

                            case "stop":
                                response_txt = "done";
                                break;

                            default:
                                response_txt = "unknown command";
                                break;
                        }

                        Byte[] response = System.Text.Encoding.ASCII.GetBytes(response_txt);

                        // envio la respuesta y listo
                        stream.Write(response, 0, response.Length);

                        // The reply is written before Stop so the client still receives "done".
                        // Stop then aborts this thread, and the loop ends through the catch below.
                        if (data == "stop")
                        {
                            client.Close();
                            this.Stop();
                        }
                    }

                    // cierro la conexion
                    client.Close();
                }
            }
            catch (Exception e)
            {
                // This path is also taken when Stop aborts the thread, so a normal stop is logged
                // at error level.
                this.Trace(String.Format("Ha finalizado abruptamente el Servidor de Mensajes Simples: {0}", e), TraceLevel.Error);
            }
            finally
            {
                // Stops the listener however the loop ended.
                server.Stop();
            }
        }

        /// <summary>
        /// Levanta el servidor web con los webservices.
        /// </summary>
        private void InitializeWebServices(int port)
        {
            // Any failure is logged as a warning and leaves the SOAP server down. Start does not
            // check the result, so device scanning still starts.
            try
            {
                // The base address joins localhost, the configured port and the BioAcceso path.
                // The endpoint name below is resolved relative to it.
                Uri baseAddress = new Uri("http://localhost:" + port + "/BioAcceso/");

                // Passing an object rather than a type requires the single instance mode set on
                // the class.
                selfHost = new ServiceHost(this, baseAddress);

                // Plain HTTP endpoint using BasicHttpBinding for the IBioAccesoService contract.
                selfHost.AddServiceEndpoint(typeof(IBioAccesoService), new BasicHttpBinding(), "BioServer");

                // Enable metadata publishing.
                // this service in WSDL format
                System.ServiceModel.Description.ServiceMetadataBehavior smb = new System.ServiceModel.Description.ServiceMetadataBehavior();

                // Publishes the service metadata (WSDL) through HTTP GET on the base address.
                smb.HttpGetEnabled = true;

                selfHost.Description.Behaviors.Add(smb);

                this.Trace("Arrancando servidor SOAP en la siguiente direccion: " + baseAddress.ToString() + "...", TraceLevel.Info);

                // abro el server SOAP
                selfHost.Open();

                this.Trace("Se inicializo con éxito el servidor SOAP", TraceLevel.Info);
            }
            catch (Exception e)
            {
                this.Trace(String.Format("Fallo la inicializacion del servidor SOAP: {0}", e.Message), TraceLevel.Warning);
                try
                {
                    // Aborting after a failed Open releases whatever the host had set up. Errors
                    // raised by Abort itself are ignored.
                    selfHost.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Called in Start and at the start of every scan cycle, which is what rolls the log over
        /// to a new file once the date changes. The folder check repeats the constructor's, so
        /// logging also works if the static folder was never set.
        /// </summary>
        private void CheckErrorLogFile()
        {
            if (SERVICE_FOLDER == null)
            {
                SERVICE_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BioAcceso");
                if (!Directory.Exists(SERVICE_FOLDER))
                    Directory.CreateDirectory(SERVICE_FOLDER);
            }

            // File name is the current date plus ".log", and the listener is given the same string
            // as its Name. When the day changes the new name no longer matches file_trace.Name,
            // which triggers the swap below.
            string current_file_name = DateTime.Now.ToString("yyyy.MM.dd") + ".log";
            if (file_trace == null)
            {
                // instancio el archivo de log
                file_trace = new TextWriterTraceListener(System.IO.Path.Combine(SERVICE_FOLDER, current_file_name), current_file_name);
                System.Diagnostics.Trace.Listeners.Add(file_trace);
            }
            else if (file_trace.Name != current_file_name)
            {
                // eliminar y dispose del archivo anterior, cerrar y colocar el nuevo archivo
                System.Diagnostics.Trace.Listeners.Remove(file_trace);
                // The old listener is removed from Trace.Listeners before it is closed, so no
                // Trace call writes to a closed writer.
                file_trace.Close();
                file_trace.Dispose();

                file_trace = new TextWriterTraceListener(System.IO.Path.Combine(SERVICE_FOLDER, current_file_name), current_file_name);
                System.Diagnostics.Trace.Listeners.Add(file_trace);
            }

            // AutoFlush pushes every Trace write to the file immediately.
            System.Diagnostics.Trace.AutoFlush = true;
        }

        /// <summary>
        /// Fetches the access-control configuration with an HTTP GET and deserializes it as XML. It
        /// is adopted only when it is newer, by LastModified, than the one in memory, and a copy is
        /// then saved as a backup. When anything in the fetch fails, the backup file is read
        /// instead under the same newer-only rule. Employees are then linked to their
        /// AccessTimeTable by ID. scanLoop calls this at the start of every cycle when access
        /// control is enabled.
        /// </summary>
        public void LoadAccessControlConfig()
        {
            AccessControlConfig new_config = null;
            // A null folder turns off both saving and reading the backup.
            string access_control_backup_path = (SERVICE_FOLDER != null) ? Path.Combine(SERVICE_FOLDER, "AccessControlConfig.xml") : null;

            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(running_config.AccessControlConfigURL);
                request.Method = "GET";
                // A new cookie container is created for every request, so no cookies carry over
                // from earlier cycles.
                request.CookieContainer = new System.Net.CookieContainer();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                XmlSerializer xmlSer = new XmlSerializer(typeof(AccessControlConfig));

                try
                {
                    // The reader and the response are closed even when deserialization throws. The
                    // exception then reaches the outer catch, which tries the backup file.
                    new_config = (AccessControlConfig)xmlSer.Deserialize(reader);
                }
                finally
                {
                    reader.Dispose();
                    response.Close();
                }

                // chequeo si la configuracion ha cambiado
                if (access_control_config == null || new_config.LastModified > access_control_config.LastModified)
                {
                    // cargar la nueva version
                    Trace("Se ha detectado una nueva versión de la configuración de control de acceso", TraceLevel.Info);
                    // Example: with LastModified 10:00 in memory, a fetched copy stamped 10:05
                    // replaces it, while one stamped 10:00 or earlier is ignored and the current
                    // one stays.
                    access_control_config = new_config;

                    // guardo un backup de la ultima configuracion valida
                    try
                    {
                        if (access_control_backup_path != null)
                        {
                            // A backup is written only when a newer configuration is adopted.
                            // Write errors are ignored and leave the previous backup file as it
                            // was.
                            FileStream backup_file = System.IO.File.Create(access_control_backup_path);
                            xmlSer.Serialize(backup_file, new_config);
                            backup_file.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // no hay nueva configuracion, sigo utilizando la actual
                }

            }
            catch (Exception)
            {
                // en caso de error intento cargar el último backup válido
                try
                {
                    // The backup is applied only when it is newer than the copy in memory. After a
                    // network failure following a successful fetch, the copy in memory therefore
                    // stays in use.
                    if (access_control_backup_path != null)
                    {
                        XmlSerializer xmlSer = new XmlSerializer(typeof(AccessControlConfig));
                        using (TextReader tr = new StreamReader(access_control_backup_path))
                        {
                            new_config = (AccessControlConfig)xmlSer.Deserialize(tr);
                        }

                        if (access_control_config == null || new_config.LastModified > access_control_config.LastModified)
                        {
                            access_control_config = new_config;

                            Trace("Se ha cargado la configuración de control de acceso desde un archivo de respaldo", TraceLevel.Info);
                        }
                    }
                }
                catch (Exception)
                {
                }

                // en caso de fallar, continúo utilizando la última configuración cargada
            }

            // Asocio los AccessTimeTables con los empleados
            if (new_config != null && new_config.Employees != null && new_config.AccessTimeTables != null)
            {
                // Links are set on new_config. When it was adopted above, it is the same object as
                // access_control_config, so the running configuration gets the links.
                foreach (AccessControlConfig.Employee employee in new_config.Employees)
                {
                    // A negative AccessTimeTableID leaves the employee's AccessTimeTable
                    // unchanged. Otherwise the first table whose ID matches is assigned, and an ID
                    // with no match also leaves it unchanged.
                    if (employee.AccessTimeTableID >= 0)
                    {
                        foreach (AccessControl.AccessTimeTable access_table in new_config.AccessTimeTables)
                        {
                            if (access_table.ID == employee.AccessTimeTableID)
                            {
                                employee.AccessTimeTable = access_table;
                                break;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Funcion del thread de scaneo de dispositivos.
        /// </summary>
        private void scanLoop()
        {
            this.service_start_time = DateTime.Now;
            // mutex_acquired is kept across devices and across cycles. The scan holds the mutex
            // from one device to the next unless a service method has set mutex_required. In that
            // case it is released after the current device and taken again before the next one.
            bool mutex_acquired = false;

            this.Trace("Ha iniciado el hilo de scan de dispositivos. Version de la DLL: " + DAEMON_VERSION, TraceLevel.Info);

            // Returning ends the scan thread, and Join then returns.
            if (running_config == null)
            {
                this.Trace("La configuracion del servicio es nula. Terminando servicio de scan.", TraceLevel.Error);
                System.Diagnostics.Trace.Flush();
                return;
            }

            if (running_config.Devices == null || running_config.Devices.Length == 0)
            {
                this.Trace("La configuracion no define ningun dispositivo para escanear. Terminando servicio de scan.", TraceLevel.Error);
                System.Diagnostics.Trace.Flush();
                return;
            }

            // Device objects are created once and reused on every cycle, so LastTimeSync,
            // LastIntegrityScan, LastUsersBackup and EnrolledUsers carry over between cycles.
            // ReloadConfig replaces this array.
            if (devices == null)
            {
                // creo los objetos que representan a cada dispositivo.
                devices = new TADevice[running_config.Devices.Length];

                // Devices are created in the same order as in the settings. OpenDoor relies on
                // this when it uses a settings index to pick a device.
                for (int i = 0; i < running_config.Devices.Length; i++)
                    devices[i] = running_config.Devices[i].CreateDevice();
            }

            // Each cycle refreshes access control, scans every device, hands all collected records
            // to every database, clears full devices during the midnight hour, disconnects and
            // then sleeps.
            while (!stop_requested)
            {
                // An exception escaping any phase is logged, and the next cycle starts immediately
                // without the sleep.
                try
                {
                    DateTime loop_start_time = DateTime.Now;
                    CheckErrorLogFile();

                    // Records from every device in this cycle are gathered here and given to each
                    // database adapter in a single call.
                    TARecordCollection operation_records = new TARecordCollection();

                    if (running_config.AccessControlSWEnabled)
                    {
                        this.Trace("Cargando configuración de control de acceso...", TraceLevel.Verbose);
                        LoadAccessControlConfig();
                    }

                    /////////////////////////////////////////////////////////////
                    // 1. se leen los datos de cada dispositivo                //
                    /////////////////////////////////////////////////////////////
                    foreach (TADevice device in devices)
                    {
                        try
                        {
                            // Waits in 10-second slices so that a stop request is noticed while a
                            // service call holds the mutex.
                            while (!stop_requested && !mutex_acquired)
                                mutex_acquired = scan_mutex.WaitOne(10000);

                            // Leaves the device loop. The release after the loop runs only if the
                            // mutex is held.
                            if (stop_requested)
                                break;

                            this.Trace(String.Format("Iniciando ciclo de scan del dispositivo '{0}'...", device.Settings.Name), TraceLevel.Verbose);

                            // obtengo el numero de usuarios enrolados pre-comunicacion
                            int current_enrolled_users_count = device.EnrolledUsersCount;

                            device.Connect();

                            // The clock is set on the first scan and then at most once per hour.
                            // Example: a last sync 70 minutes ago gives 1.17 hours, which is more
                            // than 1.0, so the clock is set again.
                            if (!device.LastTimeSync.HasValue || (DateTime.Now - device.LastTimeSync.Value).TotalHours > 1.0)
                            {
                                device.SyncTimeAndDate(DateTime.Now);

                                Trace(String.Format("Se ha sincronizado con exito la hora y fecha del equipo '{0}'", device.Settings.Name), TraceLevel.Info);
                            }

                            // The access-control pass runs only when it is enabled and a
                            // configuration has been obtained, either fetched or read from the
                            // backup.
                            if (running_config.AccessControlSWEnabled && access_control_config != null)
                            {
                                Trace(String.Format("Ejecutando rutina de control de acceso para el dispositivo '{0}'...", device.Settings.Name), TraceLevel.Verbose);

                                Trace(String.Format("Descargando usuarios enrolados en el equipo '{0}'...", device.Settings.Name), TraceLevel.Verbose);

                                // le digo al dispositivo que habilite a los empleados
                                // que entran en horario
                                device.GetAllUsers(true, false, false, false);

                                // Each configured employee who is enrolled on this device has the
                                // device's access state set to match AccessIsAllowedNow. A command
                                // is sent only when the device's state differs, so a cycle with no
                                // schedule change writes nothing. Employees not enrolled cause a
                                // warning on every cycle.
                                foreach (AccessControlConfig.Employee employee in access_control_config.Employees)
                                {
                                    // ignoro los empleados que no tienen huella enrolada en el equipo
                                    if (device.EnrolledUsers.ContainsKey(employee.ID))
                                    {
                                        if (employee.AccessIsAllowedNow())
                                        {
                                            // habilito el acceso a este empleado en el dispositivo
                                            if (!device.AccessIsAllowedToUser(employee.ID))
                                            {
                                                Trace(String.Format("Habilitando el acceso al usuario '{0}' en el dispositivo {1}...", employee.Name, device.Settings.Name), TraceLevel.Info);
                                                device.AllowAccessToUser(employee.ID);
                                            }
                                        }
                                        else
                                        {
                                            // denego el acceso a este empleado en el dispositivo
                                            if (device.AccessIsAllowedToUser(employee.ID))
                                            {
                                                Trace(String.Format("DENEGANDO el acceso al usuario '{0}' en el dispositivo {1}", employee.Name, device.Settings.Name), TraceLevel.Info);
                                                device.DenyAccessToUser(employee.ID);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Trace(String.Format("El usuario {0} NO está enrolado en el dispositivo {1}", employee.ID, device.Settings.Name), TraceLevel.Warning);
                                    }
                                }
                            }

                            // All records are read on the first scan and then at most once per
                            // hour, and only new records are read in between. Both kinds of read
                            // feed the same collection handed to the databases.
                            TARecord[] records = null;
                            if (!device.LastIntegrityScan.HasValue || (DateTime.Now - device.LastIntegrityScan.Value).TotalHours > 1.0)
                            {
                                Trace(String.Format("Extrayendo TODOS los registros del dispositivo '{0}'", device.Settings.Name), TraceLevel.Info);
                                records = device.GetAllRecords();
                            }
                            else
                            {
                                Trace(String.Format("Extrayendo nuevos registros del dispositivo '{0}'", device.Settings.Name), TraceLevel.Verbose);
                                records = device.GetNewRecords();
                            }

                            Trace(String.Format("Se extrayeron con exito {0} registros del dispositivo '{1}'. El dispositivo tiene actualmente: {2} registros.", records.Length, device.Settings.Name, device.RecordsCount), TraceLevel.Verbose);

                            operation_records.Add(records);

                            // obtengo los usuarios del equipo en caso de haber usuarios nuevos
                            if (device.EnrolledUsers == null || current_enrolled_users_count != device.EnrolledUsersCount || (!device.LastUsersBackup.HasValue || (DateTime.Now - device.LastUsersBackup.Value).TotalHours > 1.0))
                            {
                                // A full user backup runs when the users are unknown, when the
                                // enrolled count changed during this scan, or when the last backup
                                // is more than an hour old.
                                this.Trace("Realizando un backup completo de usuarios...", TraceLevel.Info);
                                device.GetAllUsers(true, false, true, false);
                                this.Trace(String.Format("Se ha leido con exito todos los usuarios y huellas del dispositivo '{0}' ({1} usuarios en total).", device.Settings.Name, device.EnrolledUsers.Count), TraceLevel.Info);
                            }

                            // Marks the device as answering. The purge and disconnect phases check
                            // this flag.
                            device.CommunicationOK = true;

                            // This is where the scan yields. If a service method is waiting
                            // (mutex_required is set), the mutex is released between devices;
                            // otherwise the scan keeps holding it.
                            if (mutex_acquired && mutex_required)
                            {
                                scan_mutex.ReleaseMutex();
                                mutex_acquired = false;
                            }

                            if (running_config.TraceLevel >= TraceLevel.Info)
                                System.Diagnostics.Trace.WriteLine(String.Format("{0}: El equipo '{1}' ha sido escaneado con exito!", DateTime.Now.ToString(EVENT_TIMESTAMP_FORMAT), device.Settings.Name));
                        }
                        catch (ThreadAbortException)
                        {
                            System.Diagnostics.Trace.WriteLine(String.Format("{0}: Se ha interrumpido abruptamente el hilo de scan de dispositivos", DateTime.Now.ToString(EVENT_TIMESTAMP_FORMAT)));
                            System.Diagnostics.Trace.Flush();
                            // An abort, as sent by Stop, returns from scanLoop at once and skips
                            // the database phase for this cycle.
                            return;
                        }
                        catch (Exception e)
                        {
                            // A failing device is marked so that the purge phase keeps its records
                            // and the final phase does not disconnect it. The loop then goes on to
                            // the next device.
                            device.CommunicationOK = false;
                            Trace(String.Format("Ocurrio un error durante el scan del dispositivo '{0}': {1}", device.Settings.Name, e.ToString()), TraceLevel.Warning);
                        }
                    }

                    // Released before the database phase so service calls can use the devices
                    // while the databases are updated.
                    if (mutex_acquired)
                    {
                        scan_mutex.ReleaseMutex();
                        mutex_acquired = false;
                    }

                    ///////////////////////////////////////////////////////
                    // 2. Se actualizan las bases de datos configuradas  //
                    ///////////////////////////////////////////////////////
                    databases_are_up_to_date = true;
                    // Every adapter gets the same records and the device array. A failing adapter
                    // does not stop the others, but it blocks the purge for this cycle.
                    foreach (DBAdapter adapter in running_config.Databases)
                    {
                        try
                        {
                            Trace(String.Format("Actualizando la base de datos '{0}'...", adapter.Name), TraceLevel.Info);

                            // actualizo la base de datos
                            adapter.UpdateNow(operation_records, devices, null);

                            Trace(String.Format("La base de datos '{0}' fue actualizada con éxito!", adapter.Name), TraceLevel.Info);
                        }
                        catch (ThreadAbortException)
                        {
                            // A ThreadAbortException is raised again at the end of each catch
                            // block that handles it. After this cleanup it therefore reaches the
                            // outer catch of the cycle and then ends the thread.
                            stop_requested = true;
                            databases_are_up_to_date = false;
                            System.Diagnostics.Trace.WriteLine(String.Format("{0}: Se ha interrumpido abruptamente el hilo de scan de dispositivos", DateTime.Now.ToString(EVENT_TIMESTAMP_FORMAT)), "Warning");
                            System.Diagnostics.Trace.Flush();
                        }
                        catch (Exception e)
                        {
                            databases_are_up_to_date = false;

                            Trace(String.Format("Ocurrio un error cuando se intentaba actualizar la bd '{0}': {1}", adapter.Name, e.ToString()), TraceLevel.Error);
                        }
                    }

                    ////////////////////////////////////////////
                    // 3. Se eliminan registros en caso de    //
                    //    ser necesario                       //
                    ////////////////////////////////////////////
                    if (DateTime.Now.Hour == 0)
                    {
                        // The purge is checked on every cycle that runs during the midnight hour.
                        // Example: with RecordsHighLimit 50000 and 50000 records the device
                        // qualifies. Its records are deleted only if every database was updated
                        // this cycle and the device answered during the scan.
                        foreach (TADevice device in devices)
                        {
                            if (device.RecordsCount >= device.Settings.RecordsHighLimit)
                            {
                                if (running_config.TraceLevel >= TraceLevel.Info)
                                    System.Diagnostics.Trace.WriteLine(String.Format("{0}: El dispositivo '{1}' ha superado el limite maximo de registros (registros actuales: {2}, limite configurado: {3}). Se procedera a eliminar los registros del dispositivo...", DateTime.Now.ToString(EVENT_TIMESTAMP_FORMAT), device.Settings.Name, device.RecordsCount, device.Settings.RecordsHighLimit));

                                // Either condition failing skips the deletion and logs the reason.
                                // The device stays connected and is checked again on the next
                                // cycle.
                                if (databases_are_up_to_date && device.CommunicationOK)
                                {
                                    try
                                    {
                                        device.DeleteRecords();

                                        if (running_config.TraceLevel >= TraceLevel.Info)
                                            System.Diagnostics.Trace.WriteLine(String.Format("{0}: Se ha limpiado con exito los registros del dispositivo '{1}'", DateTime.Now.ToString(EVENT_TIMESTAMP_FORMAT), device.Settings.Name));
                                    }
                                    catch (Exception e)
                                    {
                                        Trace(String.Format("Ocurrio un error cuando se intentaba vaciar los registros del dispositivo '{0}': {1}", device.Settings.Name, e.ToString()), TraceLevel.Warning);
                                    }
                                }
                                else
                                {
                                    if (!databases_are_up_to_date)
                                        Trace(String.Format("No se puede eliminar los registros del dispositivo '{0}' ya que no se pudo sincronizar todas las bases de datos", device.Settings.Name), TraceLevel.Info);
                                    else
                                        Trace(String.Format("No se puede eliminar los registros del dispositivo '{0}' ya que ocurrió un error de comunicación con el mismo durante este ciclo de scan.", device.Settings.Name), TraceLevel.Info);
                                }
                            }
                        }
                    }

                    /////////////////////////////////////////////////////
                    // por ultimo, me aseguro de que los equipos hayan //
                    // sido desconectados con excepcion de aquellos    //
                    // que tengan demasiados registros.                //
                    /////////////////////////////////////////////////////            
                    foreach (TADevice device in devices)
                    {
                        // Devices that failed, or that hold as many records as the limit or more,
                        // stay connected. Errors while disconnecting are ignored.
                        if (device.CommunicationOK && device.RecordsCount < device.Settings.RecordsHighLimit)
                        {
                            try
                            {
                                device.Disconnect();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    System.Diagnostics.Trace.Flush();

                    // Checked after the disconnect phase so that stopping does not skip the
                    // cleanup.
                    if (stop_requested)
                        break;

                    DateTime loop_stop_time = DateTime.Now;

                    /////////////////////////////////////////////
                    // Calculo el sleep time del thread        //
                    /////////////////////////////////////////////
                    int time_to_wait = 0;
                    // Example with access control enabled: a cycle that ends at second 42 waits 18
                    // seconds, so the next one starts near second 0. Without it, a ScanFrequency
                    // of 30 and a 12.4-second cycle give (int)17.6, which is 17 seconds. A cycle
                    // longer than ScanFrequency gives a negative value, and the next cycle starts
                    // at once.
                    if (running_config.AccessControlSWEnabled)
                    {
                        // con el access control habilitado, los escaneos deben ser
                        // al segundo 0 de cada nuevo minuto.
                        time_to_wait = 60 - DateTime.Now.Second;
                    }
                    else
                    {
                        // calculo el tiempo que hay que esperar para que el ciclo sea exactamente
                        // de X segundos
                        time_to_wait = (int)(running_config.ScanFrequency - (loop_stop_time - loop_start_time).TotalSeconds);
                    }

                    if (time_to_wait > 0)
                    {
                        DateTime next_scan_time = DateTime.Now.AddSeconds(time_to_wait);
                        Trace(String.Format("El proximo ciclo de scan ocurrirá a las {0}", next_scan_time.ToString(EVENT_TIMESTAMP_FORMAT)), TraceLevel.Verbose);
                        // The sleep does not check stop_requested. The Abort sent by Stop is what
                        // cuts it short.
                        Thread.Sleep(time_to_wait * 1000);
                    }
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, and the next cycle begins right away.
                    System.Diagnostics.Trace.WriteLine(String.Format("Ha ocurrido un error inesperado: {0}", e.Message), "Error");
                }
            }

            // Reached when stop_requested ends the loop, either between devices or after the
            // disconnect phase.
            System.Diagnostics.Trace.WriteLine("Ha muerto el hilo de escaneo de dispositivos.", "Warning");
            System.Diagnostics.Trace.Flush();
        }
        #endregion


        #region IBioAccesoService Members

        public string[] ObtenerDepartamentos(int empresa)
        {
            // Returns the same two names whatever value is passed.
            return new string[] { "Almacen", "RH" };
        }

        /// <summary>
        /// Returns 0 when reloaded, 1 when the settings were supplied to the constructor, and 2
        /// when loading failed. The new devices are fully built before anything is replaced, so a
        /// failure keeps the current settings and devices.
        /// </summary>
        public int ReloadConfig()
        {
            // solo se recarga la configuracion que fue leida del archivo
            if (!load_config_from_file)
                return 1;

            try
            {
                BAIntranetSettings config = BAIntranetSettings.LoadFrom(ConfigPath);
                // Settings without a Devices array throw here and return 2.
                TADevice[] new_devices = new TADevice[config.Devices.Length];
                for (int i = 0; i < config.Devices.Length; i++)
                    new_devices[i] = config.Devices[i].CreateDevice();

                running_config = config;
                devices = new_devices;
                this.Trace("Se ha recargado la configuracion del servicio", TraceLevel.Info);
                return 0;
            }
            catch (Exception e)
            {
                this.Trace("Fallo la recarga del archivo de configuracion: " + e.Message, TraceLevel.Error);
                return 2;
            }
        }

        /// <summary>
        /// Returns 0 when the door was opened, 1 when the index is past the end of the settings'
        /// device list, and 2 on any error. Errors include a mutex timeout, a negative index, and a
        /// device that is not the access-control subtype, because the cast throws.
        /// </summary>
        public int OpenDoor(int device_index)
        {
            if (device_index >= this.running_config.Devices.Length)
                return 1;

            bool mutex_acquired = false;
            try
            {
                // AcquireScanMutex throws instead of returning false, so mutex_acquired is true
                // only while the mutex is held. The finally block therefore releases it exactly
                // when it was taken.
                mutex_acquired = AcquireScanMutex();
                ((ANVIZ.AnvizAccessControlDevice)this.devices[device_index]).OpenDoor();
                this.Trace(String.Format("Se abrio la puerta del dispositivo {0}", this.devices[device_index].Settings.Name), TraceLevel.Info);
            }
            catch (Exception e)
            {
                this.Trace(String.Format("Ocurrio un error al intentar abrir la puerta del dispositivo {0}: {1}", device_index, e.Message), TraceLevel.Error);
                return 2;
            }
            finally
            {
                if (mutex_acquired)
                    ReleaseScanMutex();
            }

            return 0;
        }

        /// <summary>
        /// Sets the name of a user on the device with that ID and keeps the user's admin flag.
        /// Returns 0 when updated, 1 when no device of that subtype has the user in its cached
        /// list, and 2 on error. The return inside the loop still runs the finally block.
        /// </summary>
        public int UpdateEmployee(int device_id, int employee_id, string name_on_device)
        {
            bool mutex_acquired = false;
            try
            {
                mutex_acquired = AcquireScanMutex();
                foreach (TADevice device in this.devices)
                {
                    ANVIZ.AnvizFPDevice anviz_device = device as ANVIZ.AnvizFPDevice;
                    if (anviz_device != null && anviz_device.Settings.ID == device_id && anviz_device.EnrolledUsers != null && anviz_device.EnrolledUsers.ContainsKey((uint)employee_id))
                    {
                        // Only the ID, the short name and the admin flag are set on the user sent
                        // to the device.
                        TADevice.User employee = new TADevice.User((uint)employee_id);
                        employee.ShortName = name_on_device;
                        employee.IsAdmin = anviz_device.EnrolledUsers[(uint)employee_id].IsAdmin;
                        anviz_device.UpdateUserData(employee);
                        return 0;
                    }
                }

                return 1;
            }
            catch (Exception e)
            {
                this.Trace(String.Format("Ocurrio un error al intentar actualizar el empleado {0} del dispositivo {1}: {2}", employee_id, device_id, e.Message), TraceLevel.Error);
                return 2;
            }
            finally
            {
                if (mutex_acquired)
                    ReleaseScanMutex();
            }
        }

        /// <summary>
        /// Copies from the source device's cached user list to the target either one user or, when
        /// source_employee_id is negative, every user. Returns 0 on success or when both IDs are
        /// equal, 1 when the source is not found, 2 when the target is not found, 3 when no user
        /// matched, and 4 on error. Both devices are looked up before the mutex is taken.
        /// </summary>
        public int TransferEmployees(int source_employee_id, int source_device_id, int target_device_id)
        {
            const int GENERIC_ERROR_RETURN_CODE = 4;
            bool mutex_acquired = false;

            try
            {
                // Copying a device onto itself does nothing and is reported as success.
                if (source_device_id == target_device_id)
                    return 0;

                ANVIZ.AnvizFPDevice source_device = null,
                                target_device = null;

                ANVIZ.AnvizFPDevice iter_device;
                foreach (TADevice iter in this.devices)
                {
                    iter_device = iter as ANVIZ.AnvizFPDevice;

                    // When several devices share an ID, the last one found is used.
                    if (iter_device != null && iter_device.Settings.ID == source_device_id)
                        source_device = iter_device;
                    else if (iter_device != null && iter_device.Settings.ID == target_device_id)
                        target_device = iter_device;
                }

                if (source_device == null)
                    return 1;

                if (target_device == null)
                    return 2;

                mutex_acquired = AcquireScanMutex();

                int users_transfered = 0;
                // Uses the cached list, not a fresh read. A list that was never loaded is null, so
                // this throws and returns 4.
                foreach (TADevice.User employee in source_device.EnrolledUsers.Values)
                {
                    if (source_employee_id < 0 || employee.ID == source_employee_id)
                    {
                        target_device.UploadEmployeeInfo(new ANVIZ.AnvizUser(employee, target_device), 65535u, 1);
                        
                        this.Trace(String.Format("Se copio con exito los datos del usuario {0} del dispositivo {1} hacia el dispositivo {2}", employee.ID, source_device.Settings.ID,
                            target_device.Settings.ID), TraceLevel.Info);
                        
                        users_transfered++;
                    }
                }

                // Releases the mutex directly, with the same effect as ReleaseScanMutex.
                this.mutex_required = false;
                if (mutex_acquired)
                {
                    scan_mutex.ReleaseMutex();
                    mutex_acquired = false;
                }

                System.Diagnostics.Trace.Flush();
                // 3 means the requested employee is not in the source device's cached list.
                if (users_transfered == 0)
                    return 3; // no se encontró el empleado mencionado en el repo del dispositivo fuente
            }
            catch (Exception e)
            {
                this.mutex_required = false;
                if (mutex_acquired)
                {
                    scan_mutex.ReleaseMutex();
                    mutex_acquired = false;
                }

                this.Trace(String.Format("Ocurrio un error al intentar copiar los datos del empleado '{0}' del dispostivo '{1}' al dispositivo '{2}': {3}", source_employee_id, source_device_id,
                    target_device_id, e.Message), TraceLevel.Error);
                return GENERIC_ERROR_RETURN_CODE;
            }

            return 0;
        }

        /// <summary>
        /// Deletes the user from the device with that ID, or from every device of the subtype when
        /// device_id is negative, and then returns GetEmployees for device_id. The mutex is taken
        /// outside the try, so a timeout reaches the caller as an exception with nothing to
        /// release. Errors from DeleteUser also reach the caller, after the release.
        /// </summary>
        public string DeleteEmployee(int employee_id, int device_id)
        {
            ANVIZ.AnvizFPDevice anviz_device;

            AcquireScanMutex();
            try
            {
                foreach (TADevice device in this.devices)
                {
                    anviz_device = device as ANVIZ.AnvizFPDevice;
                    if (anviz_device != null && (device_id < 0 || anviz_device.Settings.ID == device_id))
                        anviz_device.DeleteUser((uint)employee_id);
                }
            }
            finally
            {
                ReleaseScanMutex();
            }

            // GetEmployees takes the mutex again, so a scan step can run between the deletion and
            // the listing.
            return this.GetEmployees(device_id);
        }

        /// <summary>
        /// Returns 0 when the records were cleared, 1 when no device of the subtype has that ID,
        /// and 2 on error. Unlike the midnight purge, it does not check whether the databases are
        /// up to date.
        /// </summary>
        public int DeleteRecords(int device_id)
        {
            bool mutex_acquired = false;
            try
            {
                mutex_acquired = AcquireScanMutex();
                this.Trace("Se ha solicitado el borrado de registros del dispositivo " + device_id, TraceLevel.Info);

                ANVIZ.AnvizFPDevice anviz_device;

                foreach (TADevice device in this.devices)
                {
                    anviz_device = device as ANVIZ.AnvizFPDevice;
                    if (anviz_device != null && anviz_device.Settings.ID == device_id)
                    {
                        anviz_device.DeleteRecords();
                        this.Trace(String.Format("Se borro con exito los registros del dispositivo {0} ({1})", device_id, anviz_device.Settings.Name), TraceLevel.Info);
                        return 0;
                    }
                }

                return 1;
            }
            catch (Exception e)
            {
                this.Trace(String.Format("Ocurrio un error al intentar borrar los registros del dispositivo {0}: {1}", device_id, e.Message), TraceLevel.Error);
                return 2;
            }
            finally
            {
                if (mutex_acquired)
                    ReleaseScanMutex();
            }
        }

        /// <summary>
        /// Returns a JSON array of the device's users with "id", "accesoPermitido" (true when the
        /// user's attendance mode equals the device default) and "nombreEnDispositivo". The cached
        /// list is refreshed when it is missing or more than an hour old. The result is "[]" when
        /// there are no users and an empty string when the device is not found or an error occurs.
        /// </summary>
        public string GetEmployees(int device_id)
        {
            bool mutex_acquired = false;
            try
            {
                mutex_acquired = AcquireScanMutex();
                foreach (TADevice device in this.devices)
                {
                    ANVIZ.AnvizFPDevice anviz_device = device as ANVIZ.AnvizFPDevice;

                    if (anviz_device != null && anviz_device.Settings.ID == device_id)
                    {
                        // Same hourly refresh rule as the user backup in scanLoop.
                        if (anviz_device.EnrolledUsers == null || (anviz_device.LastUsersBackup == null || (DateTime.Now - anviz_device.LastUsersBackup.Value).TotalHours > 1.0))
                        {
                            anviz_device.GetAllUsers(true, false, true, false);
                        }

                        if (anviz_device.EnrolledUsers == null || anviz_device.EnrolledUsers.Count == 0)
                        {
                            return "[]";
                        }

                        StringBuilder sb = new StringBuilder("[");

                        int i = 0;
                        foreach (ANVIZ.AnvizUser user in anviz_device.EnrolledUsers.Values)
                        {
                            if (i > 0)
                                sb.Append(',');

                            // Doubled braces produce literal braces in String.Format, which the
                            // JSON objects need.
                            const string FORMAT = "{{\"id\":{0},\"accesoPermitido\":{1},\"nombreEnDispositivo\":\"{2}\"}}";

                            // Backslashes are escaped before quotes, so the backslashes added for
                            // quotes are not doubled. Example: the name A"B is written as A\"B.
                            sb.AppendFormat(FORMAT, user.ID.ToString(), (user.AttendanceMode == anviz_device.DefaultAttendanceMode) ? "true" : "false", user.ShortName.Replace("\\", "\\\\").Replace("\"", "\\\""));

                            i++;
                        }

                        sb.Append("]");
                        return sb.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                this.Trace(String.Format("Ocurrio un error al intentar listar los empleados del dispositivo {0}: {1}", device_id, e.Message), TraceLevel.Error);
            }
            finally
            {
                if (mutex_acquired)
                    ReleaseScanMutex();
            }

            return "";
        }

        /// <summary>
        /// Grants access on the device with that ID, or on every device of the subtype when
        /// device_id is negative. It always returns 0. A mutex timeout reaches the caller before
        /// the try, and device errors reach it after the release.
        /// </summary>
        public int AllowAccessToEmployee(int employee_id, int device_id)
        {
            ANVIZ.AnvizFPDevice anviz_device;

            AcquireScanMutex();
            try
            {
                foreach (TADevice device in this.devices)
                {
                    anviz_device = device as ANVIZ.AnvizFPDevice;
                    if (anviz_device != null && (device_id < 0 || anviz_device.Settings.ID == device_id))
                        anviz_device.AllowAccessToEmployee((uint)employee_id);
                }
            }
            finally
            {
                ReleaseScanMutex();
            }
            return 0;
        }

        /// <summary>
        /// Mirrors AllowAccessToEmployee but denies access: negative device_id means every device
        /// of the subtype, and it always returns 0.
        /// </summary>
        public int DenyAccessToEmployee(int employee_id, int device_id)
        {
            ANVIZ.AnvizFPDevice anviz_device;

            AcquireScanMutex();
            try
            {
                foreach (TADevice device in this.devices)
                {
                    anviz_device = device as ANVIZ.AnvizFPDevice;
                    if (anviz_device != null && (device_id < 0 || anviz_device.Settings.ID == device_id))
                        anviz_device.DenyAccessToEmployee((uint)employee_id);
                }
            }
            finally
            {
                ReleaseScanMutex();
            }
            return 0;
        }

        /// <summary>
        /// Writes one weekly time zone, with a from/until pair per weekday, to the device with that
        /// ID. Returns 0 when written, 1 when no device matches, and 2 on error.
        /// </summary>
        public int SetTimeZone(int deviceID, int timeZoneID, int mondaysFrom, int mondaysUntil, int tuesdaysFrom, int tuedaysUntil, int wednesdaysFrom, int wednesdaysUntil, int thursdaysFrom, int thursdaysUntil, int fridaysFrom, int fridaysUntil, int saturdaysFrom, int saturdaysUntil, int sundaysFrom, int sundaysUntil)
        {
            bool mutex_acquired = false;
            try
            {
                mutex_acquired = AcquireScanMutex();
                foreach (TADevice device in this.devices)
                {
                    ANVIZ.AnvizFPDevice anviz_device = device as ANVIZ.AnvizFPDevice;
                    if (anviz_device != null && anviz_device.Settings.ID == deviceID)
                    {
                        // The slot number is cast to byte, which keeps the low 8 bits, so 257
                        // becomes slot 1. The TimeZone object still receives the full int.
                        anviz_device.SetTimeZone((byte)timeZoneID, new ANVIZ.AnvizFPDevice.TimeZone(timeZoneID, mondaysFrom, mondaysUntil, tuesdaysFrom, tuedaysUntil, wednesdaysFrom, wednesdaysUntil, thursdaysFrom, thursdaysUntil, fridaysFrom, fridaysUntil, saturdaysFrom, saturdaysUntil, sundaysFrom, sundaysUntil));
                        return 0;
                    }
                }

                return 1;
            }
            catch (Exception e)
            {
                this.Trace(String.Format("Ocurrio un error al intentar configurar la zona horaria {0} del dispositivo {1}: {2}", timeZoneID, deviceID, e.Message), TraceLevel.Error);
                return 2;
            }
            finally
            {
                if (mutex_acquired)
                    ReleaseScanMutex();
            }
        }

        #endregion


        /// <summary>
        /// Toma el mutex de scan para hablar con los dispositivos desde el servicio: el hilo de
        /// scan lo cede al terminar el dispositivo en curso.
        /// </summary>
        private bool AcquireScanMutex()
        {
            // The flag is set before waiting so that the scan thread, when it finishes its current
            // device, sees it and releases the mutex. After 10 seconds the flag is cleared and an
            // exception is thrown.
            mutex_required = true;
            if (!scan_mutex.WaitOne(10000))
            {
                this.mutex_required = false;
                throw new Exception("No se pudo obtener el mutex (hay un scan en proceso). Por favor intente nuevamente en unos segundos.");
            }
            return true;
        }

        /// <summary>
        /// Clearing the flag lets the scan thread hold the mutex across devices again. The release
        /// must run on the thread that acquired it.
        /// </summary>
        private void ReleaseScanMutex()
        {
            this.mutex_required = false;
            scan_mutex.ReleaseMutex();
        }

        /// <summary>
        /// Filters by the configured TraceLevel, whose values rise from Off (0) to Verbose (4).
        /// Example: with Info configured, a Verbose message skips the log file. It is still
        /// formatted when a remote client is tracing, and that client gets every message. All
        /// errors are swallowed so tracing never affects the caller.
        /// </summary>
        private void Trace(string msg, TraceLevel trace_level)
        {
            try
            {
                // sin configuracion (fallo su carga) se escribe todo en el archivo de log
                TraceLevel config_trace_level = (this.running_config != null) ? this.running_config.TraceLevel : TraceLevel.Verbose;
                // Off in the settings suppresses everything unless a remote client is tracing.
                if (config_trace_level == TraceLevel.Off || config_trace_level < trace_level)
                {
                    if (this.monitoring_server == null || !this.monitoring_server.RemoteClientIsTracing)
                        return; // solo imprimo si el nivel de traceo es adecuado
                }

                string trace_str = String.Format("{0}: {1}\r\n", DateTime.Now.ToString(EVENT_TIMESTAMP_FORMAT), msg);


                // Console output follows the early-return filter, not the file check. While a
                // remote client is tracing, the console also shows messages below the configured
                // level.
                if (this.running_config != null && this.running_config.EnableConsoleOutput)
                    Console.Write(trace_str);

                // The log file only gets messages at or below the configured level. With Off
                // configured nothing is written here.
                if (config_trace_level >= trace_level)
                    System.Diagnostics.Trace.Write(trace_str);

                // A remote client that is tracing receives every message, whatever level is
                // configured.
                if (this.monitoring_server != null && this.monitoring_server.RemoteClientIsTracing)
                    this.monitoring_server.Trace(trace_str);
            }
            catch (Exception)
            {
            }
        }
    }
}
