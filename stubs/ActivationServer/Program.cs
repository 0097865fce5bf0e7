// Stand-in for the activation server that Nitro Method's ActivationClient talks to (see the README).
// It listens on http://127.0.0.1:PORT/ (8790 by default) and refuses every request with HTTP 403
// and {"error":"refused"}: it grants no licence, no trial and no request.
using System;
using System.Net;
using System.Text;

namespace ActivationServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8790") + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Refusing every request on " + prefix);
            byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"refused\"}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> 403");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
