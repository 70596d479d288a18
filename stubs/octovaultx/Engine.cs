// Stand-in for octovaultx.exe, the OCTOvaultX background engine, which is a separate program not in
// this repository. The Studio launcher starts it as "octovaultx.exe --serve --port N" from the
// installation folder; this stand-in only serves that folder's octovaultx_dashboard.html at
// http://127.0.0.1:N/ until it is ended.
using System;
using System.IO;
using System.Net;

namespace OctovaultXStubs
{
    internal static class Engine
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 3 || args[0] != "--serve" || args[1] != "--port" || !int.TryParse(args[2], out port))
            {
                Console.Error.WriteLine("usage: octovaultx.exe --serve --port N");
                return 2;
            }
            string page = Path.Combine(Environment.CurrentDirectory, "octovaultx_dashboard.html");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/")
                {
                    byte[] body = File.ReadAllBytes(page);
                    response.ContentType = "text/html; charset=utf-8";
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
                else response.StatusCode = 404;
                response.Close();
            }
        }
    }
}
