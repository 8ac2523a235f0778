/*
 * Checks for an update. GetVerInfo downloads an XML description to a fixed file in the TEMP folder
 * via HttpCommunication.Download. It then looks under the root config element for children whose
 * name attribute equals rawFilename. It reports through the ref parameters their version num and
 * the text of the grandchild element named xmlDespName.
 */
using System;
using System.Xml;
using System.Windows.Forms;

namespace Communication
{
	public class UpdateCommunication
	{		
		private static string Xml_Config = "config";
		private static string Xml_Cfg_FileName = "name";
		private static string Xml_Cfg_File_VerNum = "num";
        

        public static bool GetVerInfo(string url,string rawFilename,ref string newVer,ref string desp, string xmlDespName)
		{
			// The same TEMP file name is reused and overwritten on every call.
			string tempFilename = Environment.GetEnvironmentVariable("TEMP");
			tempFilename += "\\pdftool.update.txt";
			if (HttpCommunication.Download(url, tempFilename))
			{
				XmlDocument xDoc = new XmlDocument();
				// With no resolver, external resources referenced by the downloaded document are
				// not fetched.
				xDoc.XmlResolver = null;
				// Exceptions from Load or from a missing config root are not caught here and reach
				// the caller.
				xDoc.Load(tempFilename);
				XmlNode root = xDoc.SelectSingleNode(Xml_Config);
				XmlNodeList nl = root.ChildNodes;
                bool find = false;
				foreach (XmlNode node in nl)
				{
					string file = (node as XmlElement).GetAttribute(Xml_Cfg_FileName);
                    // 只取所要文件的版本
                    if (file != rawFilename)
                        continue;
                    XmlNodeList nl2 = (node as XmlElement).ChildNodes;
                    foreach (XmlNode n2 in nl2)
                    {
                        // newVer is overwritten for each child, so the last child's num wins. The
                        // break below leaves only the innermost loop.
                        newVer = (n2 as XmlElement).GetAttribute(Xml_Cfg_File_VerNum);
                        XmlNodeList nsub = n2.ChildNodes;
                        foreach (XmlNode node3 in nsub)
                        {
                            if (node3.Name == xmlDespName)
                            {
                                desp = node3.InnerText;
                                find = true;
                                break;
                            }                            
                        }
                    }
				}
                // True only when a matching description element was found; newVer may still have
                // been changed even when false is returned.
                if (find)
				    return true;
			}
			return false;
        }
    }
}
