// STAND-IN for the product's licence (activation) server, which is not here. It always refuses:
// every request gets HTTP 403 with an ActivationResult whose Success is false.
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace BioAcceso.Stubs
{
    public class LicenceServer
    {
        public const string REFUSAL = "La clave de activacion no es valida";

        private readonly HttpListener listener = new HttpListener();

        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes("<ActivationResult><Success>false</Success><Error>" + REFUSAL + "</Error></ActivationResult>");
                        context.Response.StatusCode = 403;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }
    }
}
