// Stand-in for the licence server: listens on the loopback address and port it is given, prints each request and ALWAYS refuses (403).
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenseServer
{
    /// <summary>
    /// Listens on loopback at the port in the first argument, prints each request's method, path
    /// and body, and answers every one with 403.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = "http://127.0.0.1:" + args[0] + "/";

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Console.WriteLine("Licence server stand-in listening on " + prefix);

                while (true)
                {
                    var context = listener.GetContext();

                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    }

                    var body = Encoding.UTF8.GetBytes("Refused: licence server stand-in.");
                    context.Response.StatusCode = 403;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
        }
    }
}
