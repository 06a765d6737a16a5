using System.Diagnostics;

namespace RG.BioAcceso.Daemons
{
    /// <summary>
    /// Only the trace manager the device drivers write through; the cloud daemon itself is not here.
    /// </summary>
    public class BACloudDaemon
    {
        public static class TraceManager
        {
            /// <summary>
            /// Writes through System.Diagnostics.Trace, so the line reaches the running daemon's log.
            /// </summary>
            public static void Trace(string message, TraceLevel level)
            {
                System.Diagnostics.Trace.WriteLine(message, level.ToString());
            }
        }
    }
}
