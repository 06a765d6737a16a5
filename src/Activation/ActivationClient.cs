/*
 * Tries the activation URLs in order, putting the key into each one, and deserializes the XML body
 * into an ActivationResult. The first URL that yields a parsed body ends the loop. If every URL
 * fails with a WebException, the method returns null. Errors of any other type, such as a body
 * that does not deserialize, leave the method.
 */
using System;
using System.Xml.Serialization;
using System.Net;
using System.IO;

namespace RG.BioAcceso.Activation
{
    public class ActivationClient
    {
        public static ActivationResult Activate(string activationKey)
        {
            ActivationResult response = null;
            XmlSerializer xs = new XmlSerializer(typeof(ActivationResult));

            string[] urls = { "https://app.activation.example/ActivateService.v3.php?ActivationKey={0}", "https://app.activation.example/services/activate/{0}" };

            foreach (string baseurl in urls)
            {
                try
                {
                    Console.Write("Activando por: {0}... ", baseurl);
                    HttpWebRequest wr = (HttpWebRequest)HttpWebRequest.Create(string.Format(baseurl, activationKey));
                    HttpWebResponse webres = null;
                    try
                    {
                        webres = (HttpWebResponse)wr.GetResponse();
                    }
                    catch (WebException webEx)
                    {
                        // An HTTP error other than 404 still has its body deserialized. A 404, or
                        // a failure with no HTTP response, is rethrown to the outer catch, which
                        // moves on to the next URL.
                        if (webEx.Response is HttpWebResponse && (webEx.Response as HttpWebResponse).StatusCode != HttpStatusCode.NotFound)
                            webres = (HttpWebResponse)webEx.Response;
                        else
                            throw webEx;
                    }

                    StreamReader sr = new StreamReader(webres.GetResponseStream());
                    using (sr)
                    {
                        response = (ActivationResult)xs.Deserialize(sr);
                    }
                    Console.WriteLine("Succeded!!!");
                }
                catch (WebException)
                {
                    Console.WriteLine("Failed");
                    continue;
                }
                // After a successful parse the remaining URLs are not tried.
                break;
            }

            return response;
        }
    }
}
