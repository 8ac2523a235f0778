/*
 * Exercises the update, download, feedback and user-statistics clients against one VendorServer
 * per test class, on a free loopback port with its own folder. Files written into that folder are
 * served under /files/. The requests.log in that folder, counted by Recorded, shows what the
 * server received. closedUrl stands for an unreachable server, and HtmlServer for one that answers
 * every request with an HTML page.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using Communication;
using FileOptions;
using Xunit;

namespace Security.Tests
{
    public class VendorServerFixture : IDisposable
    {
        public readonly string Dir = TestFiles.NewDir();
        public readonly string Url = "http://127.0.0.1:" + TestFiles.FreePort() + "/";
        public readonly VendorServer.Server Server;

        public VendorServerFixture()
        {
            Server = new VendorServer.Server(Url, Dir);
            Server.Start();
        }

        // 替身记下的某类请求的条数
        public int Recorded(string type)
        {
            string log = Path.Combine(Dir, "requests.log");
            // Counts log lines containing the quoted type, e.g. "userStatReq"; a line where
            // another field holds that exact string would count too.
            return File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains("\"" + type + "\"")) : 0;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    // 按程序的调用方式使用 src/Communication
    public class CommunicationTests : IClassFixture<VendorServerFixture>
    {
        private const string UpdateFile = "PDF签名加密工具.update.xml.txt";
        private readonly VendorServerFixture fx;
        private readonly string feedbackUrl;
        /// <summary>
        /// A free port with nothing listening on it.
        /// </summary>
        private readonly string closedUrl = "http://127.0.0.1:" + TestFiles.FreePort() + "/ReceiveFeedbackServer";

        public CommunicationTests(VendorServerFixture fx)
        {
            // Windows 上总有 TEMP，更新文件下载到这里
            Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
            this.fx = fx;
            feedbackUrl = fx.Url + "ReceiveFeedbackServer";
        }

        [Fact]
        public void FeedbackComesBackWithMsgResp()
        {
            // FeedbackViewMode.OnSubmit 写出的 JSON
            string json = "{\"type\":\"msgReq\",\"product\":\"PdfSafeClientGui\",\"version\":\"1.0.0.0\",\"loginfo\":\"\","
                + "\"msgType\":\"bug\",\"contact\":\"\",\"desc\":\"签名后无法打开\",\"platform\":\"windows\"}";

            string recv = HttpCommunication.SendRecv(feedbackUrl, json);

            Assert.Contains("msgResp", recv);
            Assert.Contains("签名后无法打开", File.ReadAllText(Path.Combine(fx.Dir, "requests.log")));
            // An unknown type gets status 400 with no body, which SendRecv returns as an empty
            // string.
            Assert.Equal("", HttpCommunication.SendRecv(feedbackUrl, "{\"type\":\"otherReq\"}"));
        }

        [Fact]
        public void SendUserActionNeedsAnAnswer()
        {
            Assert.True(UserStatCommunication.SendUserAction(feedbackUrl, "PdfSafeClientGui", "signFile", 3));
            // Nothing listens at closedUrl, so false here shows that the result depends on getting
            // an answer.
            Assert.False(UserStatCommunication.SendUserAction(closedUrl, "PdfSafeClientGui", "signFile", 3));
            // 服务器答复出错页面而不是 JSON
            Assert.False(UserStatCommunication.SendUserAction(HtmlServer(), "PdfSafeClientGui", "signFile", 3));
        }

        // 对每个请求都答复一页 HTML 的本机服务器
        private static string HtmlServer()
        {
            string url = "http://127.0.0.1:" + TestFiles.FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The listener is never stopped; its background thread ends with the test process.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    byte[] page = System.Text.Encoding.UTF8.GetBytes("<html><body>500 服务器错误</body></html>");
                    ctx.Response.OutputStream.Write(page, 0, page.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        [Fact]
        public void UserStatisticsAreSentOnceAndRecorded()
        {
            string userXml = FileOpt.GetProcessDir() + @"\Config\User.xml";
            // Deleting User.xml first makes the run start with no record of a previous send.
            File.Delete(userXml);

            // True even though nothing is listening, so the result does not show delivery; what
            // arrived is checked through requests.log.
            Assert.True(UserStatCommunication.SendUserStatistics(closedUrl));
            Assert.True(UserStatCommunication.SendUserStatistics(feedbackUrl));

            XmlDocument xml = new XmlDocument();
            xml.Load(userXml);
            XmlElement product = (XmlElement)xml.DocumentElement.GetElementsByTagName("product")[0];
            Assert.Equal(FileOpt.GetVersion(FileOpt.GetProcessPath()), product.GetAttribute("version"));
            Assert.Equal(FileOpt.GetProductName(), product.GetAttribute("name"));
            // Exactly one statistics request reached the server across both calls.
            Assert.Equal(1, fx.Recorded("userStatReq"));

            // With User.xml written, a repeat call still returns true but sends nothing more.
            Assert.True(UserStatCommunication.SendUserStatistics(feedbackUrl));
            Assert.Equal(1, fx.Recorded("userStatReq"));
            File.Delete(userXml);
        }

        [Fact]
        public void UpdateFileGivesVersionAndDescription()
        {
            // GetVerInfo takes the ver num under the file element with the given name, and the
            // text of the child named by the last argument.
            File.WriteAllText(Path.Combine(fx.Dir, UpdateFile),
                "<config><file name=\"PDF签名加密工具.exe\"><ver num=\"1.2.0\"><desp-cn>修复若干问题</desp-cn></ver></file></config>");
            string newVer = "";
            string desp = "";

            Assert.True(UpdateCommunication.GetVerInfo(fx.Url + "files/" + UpdateFile, "PDF签名加密工具.exe", ref newVer, ref desp, "desp-cn"));
            Assert.Equal("1.2.0", newVer);
            Assert.Equal("修复若干问题", desp);
            // A file the server does not have (404) gives false.
            Assert.False(UpdateCommunication.GetVerInfo(fx.Url + "files/none.xml.txt", "PDF签名加密工具.exe", ref newVer, ref desp, "desp-cn"));
        }

        [Fact]
        public void DownloadWritesTheServedFile()
        {
            // Arbitrary bytes; the test only checks that the copy is byte-for-byte equal.
            byte[] installer = { 0x4d, 0x5a, 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(fx.Dir, "PDF签名加密工具.exe"), installer);
            string dst = Path.Combine(TestFiles.NewDir(), "setup.exe");

            Assert.True(HttpCommunication.Download(fx.Url + "files/PDF签名加密工具.exe", dst));
            Assert.Equal(installer, File.ReadAllBytes(dst));
            // A 404 gives false.
            Assert.False(HttpCommunication.Download(fx.Url + "files/missing.exe", dst));
        }
    }
}
