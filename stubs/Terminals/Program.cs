// Starts one stand-in terminal: Terminals.exe anviz|facepass|zk <address> <seed file>
using System;
using System.Net;
using System.Threading;

namespace BioAcceso.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "anviz" && args[0] != "facepass" && args[0] != "zk"))
            {
                Console.Error.WriteLine("usage: Terminals.exe anviz|facepass|zk <address> <seed file>");
                return 2;
            }
            StandInServer terminal = args[0] == "anviz" ? (StandInServer)AnvizTerminal.Load(args[2])
                : args[0] == "facepass" ? (StandInServer)FacepassTerminal.Load(args[2]) : ZKTerminal.Load(args[2]);
            terminal.Start(IPAddress.Parse(args[1]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
