// Starts one stand-in terminal: Terminals.exe anviz <address> <seed file>
using System;
using System.Net;
using System.Threading;

namespace BioAcceso.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "anviz")
            {
                Console.Error.WriteLine("usage: Terminals.exe anviz <address> <seed file>");
                return 2;
            }
            AnvizTerminal.Load(args[2]).Start(IPAddress.Parse(args[1]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
