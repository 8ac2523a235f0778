// 替代品：厂商 Web 服务器。答复 RFC 3161 时间戳请求（Content-Type: application/timestamp-query）。
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace VendorServer
{
    public class Server
    {
        public TimeStampAuthority Tsa { get; private set; }

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public Server(string prefix, string folder)
        {
            this.folder = folder;
            Tsa = new TimeStampAuthority();
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    ctx.Response.StatusCode = 500;
                }
                ctx.Response.Close();
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            MemoryStream body = new MemoryStream();
            req.InputStream.CopyTo(body);

            if (req.HttpMethod == "POST" && req.ContentType == "application/timestamp-query")
            {
                Reply(ctx, "application/timestamp-reply", Tsa.Respond(body.ToArray()));
                return;
            }
            ctx.Response.StatusCode = 404;
        }

        private static void Reply(HttpListenerContext ctx, string contentType, byte[] data)
        {
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
