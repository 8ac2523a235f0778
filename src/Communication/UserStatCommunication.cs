/*
 * Reports usage as JSON POSTed through HttpCommunication.SendRecv. SendUserStatistics reads the
 * product name and version recorded in Config\User.xml beside the executable, creating the file
 * with empty values if it is absent. It sends a userStatReq only when those differ from the
 * running ones. After a reply accepted by CheckRecv, SaveXml rewrites the record, so each new
 * version is reported until one report succeeds. SendUserAction sends a single userActionReq
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Xml;
using System.Windows.Forms;
using Newtonsoft.Json;
using FileOptions;

namespace Communication
{
    public class UserStatCommunication
    {
        public static bool SendUserStatistics(string url)
        {
            Dictionary<string, string> dicUserStatisticsInfo = new Dictionary<string, string>();
            GetUserStatisticsInfo(ref dicUserStatisticsInfo);
            // An empty dictionary means the recorded name and version already match, so there is
            // nothing to send and the call counts as successful.
            if (dicUserStatisticsInfo.Count <= 0)
            {
                return true;
            }

            StringWriter swriter = new StringWriter();
            JsonWriter writer = new JsonTextWriter(swriter);
            writer.WriteStartObject();
            writer.WritePropertyName("type");
            writer.WriteValue(@"userStatReq");
            writer.WritePropertyName("platform");
            writer.WriteValue("windows");
            

            foreach (var pair in dicUserStatisticsInfo)
            {
                writer.WritePropertyName(pair.Key);
                writer.WriteValue(pair.Value);
            }
            writer.WriteEndObject();
            writer.Flush();

            string json = swriter.GetStringBuilder().ToString();
            Console.WriteLine(json);

            string recv = HttpCommunication.SendRecv(url, json);
            // Returns true whether or not the server answered. Without an accepted reply SaveXml
            // is skipped, so the next call sends the report again.
            if (CheckRecv(recv,"userStatResp"))
            {
                SaveXml();
            }
            return true;
        }


        public static bool SendUserAction(string url,string product, string action,int num)
        {
            StringWriter swriter = new StringWriter();
            JsonWriter writer = new JsonTextWriter(swriter);
            writer.WriteStartObject();
            writer.WritePropertyName("type");
            writer.WriteValue(@"userActionReq");
            writer.WritePropertyName("product");
            writer.WriteValue(product);
            writer.WritePropertyName("action");
            writer.WriteValue(action);
            writer.WritePropertyName("actionCnt");
            // The count goes out as a JSON string, for example "3", not as a number.
            writer.WriteValue(num.ToString());

            writer.WriteEndObject();
            writer.Flush();

            string json = swriter.GetStringBuilder().ToString();
            Console.WriteLine(json);           
            string recv = HttpCommunication.SendRecv(url, json);
            if (CheckRecv(recv,"userActionResp"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts the reply if any token value equals respType, whether it is a property name or a
        /// string value; for example {"type":"userActionResp"} matches. Empty input and malformed
        /// JSON both give false.
        /// </summary>
        private static bool CheckRecv(string recv,string respType)
        {
            if (string.IsNullOrEmpty(recv))
            {
                return false;
            }

            var reader = new JsonTextReader( new StringReader(recv) );
            try
            {
                while (reader.Read())
                {
                    if (reader.Value != null && string.Equals(reader.Value.ToString(), respType))
                    {
                        return true;
                    }
                }
            }
            catch (JsonReaderException)
            {
                // 答复不是 JSON（如出错页面）时视为失败
            }
            return false;
        }

        /// <summary>
        /// Expects User.xml to exist with at least one product element; GetUserStatisticsInfo
        /// creates it before any send. It records the running version and name on the first product
        /// element. Load and Save errors are not caught.
        /// </summary>
        private static bool SaveXml()
        {
            string recordPath = FileOpt.GetProcessDir();
            string fileDir = recordPath + @"\Config\";

            recordPath = fileDir + @"User.xml";
            XmlDocument xml = new XmlDocument();
            xml.Load(recordPath);

            XmlElement Root = xml.DocumentElement;

            XmlNodeList nList = Root.GetElementsByTagName("product");
            string product = FileOpt.GetProductName();
            string ver = FileOpt.GetVersion(FileOpt.GetProcessPath());

            (nList[0] as XmlElement).SetAttribute("version", ver);
            (nList[0] as XmlElement).SetAttribute("name", product);
            xml.Save(recordPath);
            return true;
        }


        /// <summary>
        /// Fills the dictionary with the current version and product and returns true only when
        /// they differ from the recorded ones. Otherwise it leaves the dictionary empty and returns
        /// false.
        /// </summary>
        private static bool GetUserStatisticsInfo(ref Dictionary<string, string> dicUserStatisticsInfo)
        {
            string recordPath = FileOpt.GetProcessDir();
            string fileDir = recordPath + @"\Config\";

            recordPath = fileDir + @"User.xml";
            string ver = "";
            string nameInfo = "";
            if (File.Exists(recordPath))
            {               
                XmlDocument xml = new XmlDocument();
                xml.Load(recordPath);
                XmlElement Root = xml.DocumentElement;

                XmlNodeList nList = Root.GetElementsByTagName("product");

                // Only the first product element is read.
                ver = (nList[0] as XmlElement).GetAttribute("version");
                nameInfo = (nList[0] as XmlElement).GetAttribute("name");

            }
            else
            {
                // On first run the file is created with empty version and name attributes. The
                // comparison below then differs from the current values, which triggers one
                // report.
                if (!Directory.Exists(fileDir))
                {
                    Directory.CreateDirectory(fileDir);
                }

                //创建空文件           
                XmlDocument newXml = new XmlDocument();

                //创建XML说明部分
                XmlNode xmldecl = newXml.CreateXmlDeclaration("1.0", "utf-8", "");
                newXml.AppendChild(xmldecl);

                //创建一个根节点config
                XmlNode config = newXml.CreateElement("config");
                //添加到Xml文档中
                newXml.AppendChild(config);

                //创建产品信息节点
                XmlNode fileInfo = newXml.CreateNode(XmlNodeType.Element, "product", null);
                config.AppendChild(fileInfo);

                (fileInfo as XmlElement).SetAttribute("version", ver);
                (fileInfo as XmlElement).SetAttribute("name", nameInfo);
                //保存XML文件
                newXml.Save(recordPath);
            }

            string curName = FileOpt.GetProductName();
            string curVer = FileOpt.GetVersion(FileOpt.GetProcessPath());
            // Both name and version must match for the report to be skipped; a change in either
            // sends one.
            if (string.Compare(ver, curVer) == 0 && string.Compare(nameInfo, curName) == 0)
            {
                return false;
            }

            dicUserStatisticsInfo["version"] = curVer;
            dicUserStatisticsInfo["product"] = curName;
            return true;
        }
   }
}
