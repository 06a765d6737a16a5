/*
 * Declares an internal class whose constructor does nothing.
 */
using System.ServiceModel;

using RG.BioAcceso.Devices;

namespace RG.BioAcceso.Cloud.WebSockets
{
    class BioAccesoWSServer
    {
        public BioAccesoWSServer()
        {
        }
    }
}
