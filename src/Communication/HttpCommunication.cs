/*
 * Wraps two blocking HTTP calls made with HttpWebRequest, both connecting without a proxy.
 * SendRecv POSTs a UTF-8 string and returns the whole response body. Download streams a GET
 * response into a file. Both swallow every exception, so callers only ever see an empty string or
 * false.
 */
using System;
using System.Net;
using System.IO;

namespace Communication
{

    public class HttpCommunication
    {
        /// <summary>
        /// Returns the response text, or an empty string on any error; an empty reply body also
        /// yields an empty string, so the two cases look the same to the caller.
        /// </summary>
        public static string SendRecv(string url,string send)
        {
            string recvText = "";
            try
            {
                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                // Null proxy makes the request connect directly rather than through the system
                // proxy settings.
                req.Proxy = null;

                req.AllowAutoRedirect = true;

                req.Method = "POST";
                // ContentLength must be the UTF-8 byte count, not the character count; for
                // example, one Chinese character encodes to 3 bytes.
                byte[] bs = System.Text.Encoding.UTF8.GetBytes(send);
                req.ContentLength = bs.Length;
                req.KeepAlive = false;
                Stream reqStream = req.GetRequestStream();

                reqStream.Write(bs, 0, bs.Length);
                reqStream.Close();

                GC.Collect();

                // 读取响应流，出错时也关闭
                using (HttpWebResponse rep = req.GetResponse() as HttpWebResponse)
                using (StreamReader sr = new StreamReader(rep.GetResponseStream()))
                {
                    recvText = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                recvText = "";
            }
            return recvText;
        }

        public static bool Download(string url,string filePath)
        {
            bool ret = false;
            try
            {
                HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                req.Proxy = null;
                // 出错时也关闭响应与文件
                using (HttpWebResponse rep = req.GetResponse() as HttpWebResponse)
                using (Stream stream = rep.GetResponseStream())
                using (Stream writeStream = new FileStream(filePath, FileMode.Create))
                {
                    // Copies in 1024-byte chunks until Read returns 0, the end of the response
                    // body.
                    byte[] buffer = new byte[1024];

                    int readCount = stream.Read(buffer, 0, buffer.Length);
                    while (readCount > 0)
                    {
                        writeStream.Write(buffer, 0, readCount);
                        readCount = stream.Read(buffer, 0, buffer.Length);
                    }
                }
                // Reached only after the response and file streams have been disposed without
                // error. FileMode.Create has already truncated any existing file, so a failed
                // transfer can leave a partial file behind.
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }
    }
}
