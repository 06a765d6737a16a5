using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RG.BioAcceso.Monitoring
{
    public class MonitoringServer
    {				
				private const string CONSOLE_WELCOME_STRING = "Bienvenido a la consola del servicio BioAcceso\r\n";
				private const string CONSOLE_PROMPT ="basc>";

				/// <summary>
				/// Puerto donde el servidor TCP para el monitoreo del servicio se encuentra escuchando por los clientes de monitoreo.
				/// </summary>
				private int monitor_port;
				private bool remote_client_is_tracing;
				private IPAddress	local_address;
				private TcpListener tcp_listener;
				private TcpClient remote_client;
				private NetworkStream remote_client_stream;
				private Thread listening_thread;

				/// <summary>
				/// Puerfo donde el servidor TCP de monitoreo se encuentra escuchando por las conexiones entrantes.
				/// Para detener el servidor, asigne 0 a esta propiedad.
				/// </summary>
				public int MonitoringPort
				{
					get { return this.monitor_port; }
					set
					{
						// Saving the port first matters because the listening thread keeps looping
						// only while monitor_port is above zero, so setting 0 lets it end.
						this.monitor_port = value;

						// Any failure here is swallowed, so a port that cannot be used gives no
						// error to the caller.
						try
						{
								// Any connected client is dropped whenever the port changes,
								// including when it is set to the same value.
								if( null != remote_client && remote_client.Connected )
										remote_client.Close();

								// Stopping the listener wakes a thread blocked in
								// AcceptTcpClient, which then listens on the new port, or
								// ends when the port is 0.
								if( null != this.tcp_listener )
										this.tcp_listener.Stop();

								if( value > 0 ) //Hacerlo funcionar de nuevo
								{
										// A new thread starts only when none is alive; the
										// one there listens on the new port.
										if( null == this.listening_thread || !this.listening_thread.IsAlive )
										{
												this.listening_thread = new Thread(this.listeningThread);
												listening_thread.Start();
										}
								}

						}
						catch( Exception )
						{
						}
					}
				}

				/// <summary>
				/// Indica si hay un cliente remoto conectado que se encuentra en modo traza.
				/// </summary>
				public bool RemoteClientIsTracing
				{
						// Also requires a client and a stream, so it can be false while the
						// tracing flag is still set.
						get { return null != remote_client && null != remote_client_stream && remote_client_is_tracing; }
				}
				
				/// <summary>
				/// Constructor. No se inicializa el servidor hasta que se establece un puerto en el cual iniciarlo.
				/// </summary>
				public MonitoringServer()
				{
						local_address = IPAddress.Parse("127.0.0.1");
				}

				/// <summary>
				/// Constructor. Se configura el servidor para escuchar por los clientes de monitoreo en el puerto 
				/// especificado.
				/// </summary>
				/// <param name="monitoring_port">Puerto en el que se escucha por los clientes de monitoreo.</param>
				public MonitoringServer(int monitoring_port)
				{
						local_address = IPAddress.Parse("127.0.0.1");
						this.MonitoringPort = monitoring_port;
				}

				/// <summary>
				/// En caso de que el cliente TCP del monitoreo haya requerido observar el funcionamiento del servidor, esta función
				/// transmite el mensaje recibido como argumento. Si el cliente no está en modo traza, esta función no hace nada.
				/// </summary>
				/// <param name="msg">Mensaje que se ha de enviar al cliente TCP del monitoreo de la aplicación que hubiese requerido
				/// observar el funcionamiento del servidor.</param>
				public void Trace(string msg)
				{
						// Only the flag is checked; if the write fails, for example because the
						// client has gone, the exception reaches the caller of Trace.
						if( remote_client_is_tracing )
								this.SendMessage(msg);
				}

				/// <summary>
				/// Función del hilo que se encarga de tratar las conexiones TCP del servidor de monitoreo.
				/// </summary>
				private void listeningThread()
				{
						while( this.monitor_port > 0 )
						{
								try
								{
										// Each pass restarts the listener on the current port, so
										// a port change takes effect at the next connection.
										this.remote_client_is_tracing = false;										
										if( null != this.tcp_listener )
												this.tcp_listener.Stop();
										this.tcp_listener = new TcpListener(this.local_address, this.monitor_port);
										this.tcp_listener.Start();
										
										byte[]		in_buffer = new byte[256];
										string		cmd = null;

										this.remote_client = this.tcp_listener.AcceptTcpClient();
										cmd = "";
										this.remote_client_stream = this.remote_client.GetStream();

										this.SendMessage(CONSOLE_WELCOME_STRING);
										this.SendMessage(CONSOLE_PROMPT); //Prompt de bienvenido a la consola

										int i = 0;
										// A Read that returns 0 means the client closed the
										// connection, which ends this session and loops back to
										// accept the next one.
										while( (i = this.remote_client_stream.Read(in_buffer, 0, in_buffer.Length)) != 0 )
										{
												// While tracing, any incoming bytes, not just one
												// key, end trace mode and are thrown away rather
												// than read as a command.
												if( this.remote_client_is_tracing ) //Se ha pulsado una tecla para cerrar el modo traza
												{
														this.remote_client_is_tracing = false;
														this.SendMessage("\r\nSe ha interrumpido el monitoreo del servicio\r\n" + CONSOLE_PROMPT);
												}
												else
												{
														// Input is gathered across reads until a newline
														// arrives, then it is lower-cased so commands match
														// whatever case is typed.
														cmd += Encoding.ASCII.GetString(in_buffer, 0, i).ToLower();

														if( cmd.Contains("\n") )
														{
																// Only the first word counts; anything typed after
																// it on the line is ignored.
																string[] cmds = cmd.Trim().Split(' ');
																string command = cmds[0];

																if( "quit" == command || "exit" == command )
																{
																		this.SendMessage("Hasta pronto!");
																		break;//Terminar el ciclo para empezar nuevamente el proceso
																}
																else if( "trace" == command )//Modo traza. El servidor manda a listar todo lo que va pasando y el cliente puede
																{																										//salir de ese modo en cualquier momento pulsando una tecla.
																		this.SendMessage("Presione cualquier tecla para interrumpir el monitoreo del servicio:\r\n");
																		this.remote_client_is_tracing = true;
																}
																else
																{
																		this.SendMessage(CONSOLE_PROMPT);
																}

																cmd = "";
														}
												}
										}

										// Tracing is reset so that Trace stops writing to a stream
										// that is closing.
										this.remote_client_is_tracing = false;
										if( null != this.remote_client && this.remote_client.Connected )
												this.remote_client.Close();
								}
								catch( Exception e )
								{
										// The session's client is released. A listener that cannot
										// start is tried again a second later, and the log tells why.
										if( null != this.remote_client )
												this.remote_client.Close();
										if( this.monitor_port > 0 )
										{
												System.Diagnostics.Trace.WriteLine("Consola de monitoreo en el puerto " + this.monitor_port + ": " + e.Message);
												Thread.Sleep(1000);
										}
								}
						}
				}

				private void SendMessage(string msg)
				{
						// ASCII encoding turns any non-ASCII character into '?'.
						byte[] encoded_msg = Encoding.ASCII.GetBytes(msg);
						this.remote_client_stream.Write(encoded_msg, 0, encoded_msg.Length);
				}
		}
}
