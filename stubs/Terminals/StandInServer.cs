// Part of the stand-in terminals (see README): a TCP server on one address that serves each
// connection on its own thread. Its state lives in memory, guarded by the object's lock.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;

namespace BioAcceso.Stubs
{
    public abstract class StandInServer
    {
        [XmlIgnore] public TextWriter Output = Console.Out;

        private TcpListener listener;

        protected abstract int Port { get; }

        protected static T LoadSeed<T>(string seed_path)
        {
            using (StreamReader reader = new StreamReader(seed_path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        /// <summary>
        /// Answers one connection's requests until the client closes it.
        /// </summary>
        protected abstract void Serve(NetworkStream stream);

        public void Start(IPAddress address)
        {
            listener = new TcpListener(address, Port);
            listener.Start();
            Output.WriteLine("{0} listening on {1}:{2}", GetType().Name, address, Port);
            Thread accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() =>
                        {
                            using (client)
                            {
                                try { Serve(client.GetStream()); }
                                catch (Exception) { }
                            }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        protected static void ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, offset + read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
        }

        /// <summary>
        /// Writes value in bytes, most significant first.
        /// </summary>
        protected static void Put(byte[] buffer, int offset, long value, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--, value >>= 8)
                buffer[offset + i] = (byte)value;
        }

        protected static uint Get(byte[] buffer, int offset, int bytes)
        {
            uint value = 0;
            for (int i = 0; i < bytes; i++)
                value = (value << 8) | buffer[offset + i];
            return value;
        }
    }
}
