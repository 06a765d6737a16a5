/*
 * T50 adds nothing to T5PRO. Its constructor only calls the base constructor.
 */
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using RG.BioAcceso;

namespace RG.BioAcceso.Devices.ANVIZ
{
    public class T50 : T5PRO
    {
        public T50()
            : base()
        {
            
        }
    }
}
