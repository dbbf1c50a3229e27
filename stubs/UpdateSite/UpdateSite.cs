// A stand-in for the game's update site (Updater.Site): a static HTTP server on the loopback address that serves the
// files of one folder as they are (latest.json and the update zips), 404 for anything else; the query string is
// ignored, as a static site ignores it. By hand:
//   dotnet run --project stubs/UpdateSite -- <folder> [port]     (port 0 or none: a free one)
// then start the game with CITYSIM_UPDATE_SITE=http://127.0.0.1:<port>/ . Tests start a StaticSite in-process.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CitySim.UpdateSite
{
    public sealed class StaticSite : IDisposable
    {
        readonly HttpListener m_Listener = new HttpListener();
        readonly string m_Root;

        public StaticSite(string folder, int port = 0)
        {
            m_Root = Path.GetFullPath(folder);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/";
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The site's address, ending in a slash.</summary>
        public string Url { get; }

        async Task Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await m_Listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            string path = Path.Combine(m_Root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
            using (HttpListenerResponse response = context.Response)
            {
                try
                {
                    if (!File.Exists(path)) response.StatusCode = 404;
                    else
                        using (FileStream file = File.OpenRead(path))
                        {
                            response.ContentType = path.EndsWith(".json") ? "application/json" : "application/octet-stream";
                            response.ContentLength64 = file.Length;
                            file.CopyTo(response.OutputStream);
                        }
                }
                catch (Exception) { }     // the client went away
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + response.StatusCode);
            }
        }

        public void Dispose() { m_Listener.Close(); }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: UpdateSite <folder holding latest.json and the zips> [port]");
                return 2;
            }
            using (var site = new StaticSite(args[0], args.Length > 1 ? int.Parse(args[1]) : 0))
            {
                Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " at " + site.Url);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
