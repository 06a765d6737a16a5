/*
 * Entry point. With the single argument "stop" it sends that message to the running daemon, prints
 * the reply and exits with 0. Otherwise it exits with 1 if another instance is alive, or starts
 * the daemon and waits for it.
 */
using System;

namespace RG.BioAcceso.Daemons
{
    /// <summary>
    /// Starts the intranet daemon; "stop" asks the running one to stop.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "stop")
            {
                Console.WriteLine(BAIntranetDaemon.SendSimpleMessage("stop"));
                return 0;
            }

            if (BAIntranetDaemon.IsThereAnyOtherInstanceAlive())
            {
                Console.Error.WriteLine("Ya hay otra instancia del servicio BioAcceso corriendo.");
                return 1;
            }

            BAIntranetDaemon daemon = new BAIntranetDaemon();
            daemon.Start();
            daemon.Join();
            // Environment.Exit ends the process even if foreground threads are still running, so
            // the return below is never reached.
            Environment.Exit(0);
            return 0;
        }
    }
}
