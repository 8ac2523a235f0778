// 替代品：厂商 Web 服务器。答复 RFC 3161 时间戳请求（Content-Type: application/timestamp-query），
// 接收反馈与统计（JSON，type 为 msgReq、userStatReq、userActionReq）并记入文件夹中的 requests.log，
// 在 /files/ 下提供该文件夹中的文件（更新文件与安装程序）。
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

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
            if (req.HttpMethod == "POST")
            {
                string text = Encoding.UTF8.GetString(body.ToArray());
                string type = RequestType(text);
                if (type == "msgReq" || type == "userStatReq" || type == "userActionReq")
                {
                    lock (listener)
                    {
                        File.AppendAllText(Path.Combine(folder, "requests.log"), text + "\n");
                    }
                    string resp = "{\"type\":\"" + type.Replace("Req", "Resp") + "\"}";
                    Reply(ctx, "application/json", Encoding.UTF8.GetBytes(resp));
                    return;
                }
                ctx.Response.StatusCode = 400;
                return;
            }
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            string file = Path.Combine(folder, Path.GetFileName(path));
            if (req.HttpMethod == "GET" && path.StartsWith("/files/") && File.Exists(file))
            {
                Reply(ctx, "application/octet-stream", File.ReadAllBytes(file));
                return;
            }
            ctx.Response.StatusCode = 404;
        }

        // JSON 请求的 type，不是 JSON 对象时为空
        private static string RequestType(string text)
        {
            try
            {
                return (string)JObject.Parse(text)["type"] ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static void Reply(HttpListenerContext ctx, string contentType, byte[] data)
        {
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
