// Stand-in for the remote registration and log server that ApplicationDefaults.verifyProjectUrl
// and ApplicationDefaults.uploadLogUrl name. Start: RegistrationServer.exe PORT LOGFILE [PROJECTURL...]
// It listens on http://127.0.0.1:PORT/ and answers
//   POST /api/common/isregisteredfordsc  "true" when the body's projectUrl is one of PROJECTURL, else "false"
//   POST /api/common/submitlog           appends the body as one line to LOGFILE, then "true"
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace RegistrationServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args.Skip(2).ToArray());
            Console.WriteLine("Registration server listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string logFile, string[] registeredUrls)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener, logFile, registeredUrls)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener, string logFile, string[] registeredUrls)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string answer = null;
                try
                {
                    switch (context.Request.Url.AbsolutePath.ToLower())
                    {
                        case "/api/common/isregisteredfordsc":
                            string projectUrl = JsonDocument.Parse(body).RootElement.GetProperty("projectUrl").GetString();
                            answer = registeredUrls.Contains(projectUrl) ? "true" : "false";
                            break;
                        case "/api/common/submitlog":
                            lock (logFile) File.AppendAllText(logFile, body.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                            answer = "true";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 400;
                    answer = ex.Message;
                }
                if (answer == null)
                    context.Response.StatusCode = 404;
                else
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                }
                context.Response.Close();
            }
        }
    }
}
