/*
 * Builds and reads XML in two ways. CreateXmlDoc makes a DOM with a gb2312 declaration and a root,
 * and AddNode and XmlSetErrorMsg fill it. GenNodeStr formats single elements as strings and
 * escapes text through ConvertXml. The readers return the first descendant that matches a tag
 * name, and GetSingleNodeText chains them along a slash path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

namespace CaltaLio
{
    /// <summary>
    /// 该类主要用于生成XML格式字符串，以及读取XML格式字符串操作。
    /// </summary>
    internal class XmlUtil
    {
        /// <summary>
        /// 该方法用于生成XML格式字符串，方便C++/C#开发者直接传fastReport等报表软件。该方法创建XmlDocument格式对象，
        /// 用于生成XML格式字符串
        /// </summary>
        /// <param name="rootName">XML字符串的根节点名字</param>
        /// <returns>XmlDocument格式对象</returns>
        public static XmlDocument CreateXmlDoc(string rootName)
        {
            // The declaration is appended before the root so it becomes the document's first node.
            XmlDocument xmldoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = xmldoc.CreateXmlDeclaration("1.0", "gb2312", null);
            xmldoc.AppendChild(xmldecl);
            // The first AddNode overload appends under this document element, so documents given
            // to it should have a root like this one.
            XmlElement root = xmldoc.CreateElement(rootName);
            xmldoc.AppendChild(root);
            return xmldoc;
        }

        /// <summary>
        /// 该方法用于把新节点和节点数据增加到XmlDocument格式对象的根节点下面。
        /// </summary>
        /// <param name="xmldoc">XmlDocument格式对象</param>
        /// <param name="name">新节点的名字</param>
        /// <param name="value">新节点的数据内容</param>
        /// <param name="isXml"></param>
        /// <returns>生成的的新节点对象</returns>
        public static XmlElement AddNode(XmlDocument xmldoc, string name, string value = "", bool isXml = false)
        {
            XmlElement newElem = null;
            if (null != xmldoc)
            {
                newElem = xmldoc.CreateElement(name);
                // With isXml the value is parsed as markup into child nodes and must be
                // well-formed; otherwise it is stored as text and escaped on output.
                if (isXml)
                {
                    newElem.InnerXml = value;
                }
                else
                {
                    newElem.InnerText = value;
                }
                xmldoc.DocumentElement.AppendChild(newElem);
            }
            return newElem;
        }

        /// <summary>
        /// 该方法用于把新节点和节点数据增加到XmlDocument格式对象given的节点下面。
        /// </summary>
        /// <param name="xmldoc">XmlDocument格式对象</param>
        /// <param name="name">新节点的名字</param>
        /// <param name="value">新节点的数据内容</param>
        /// <param name="isXml"></param>
        /// <returns>生成的的新节点对象</returns>
        public static XmlElement AddNode(XmlDocument xmldoc, XmlElement xmlelement, string name, string value, bool isXml = false)
        {
            XmlElement newElem = null;
            // If either the document or the parent is null, nothing is created and null is
            // returned.
            if (null != xmldoc && null != xmlelement)
            {
                newElem = xmldoc.CreateElement(name);
                if (isXml)
                {
                    newElem.InnerXml = value;
                }
                else
                {
                    newElem.InnerText = value;
                }
                xmlelement.AppendChild(newElem);
            }
            return newElem;
        }

        /// <summary>
        /// Adds the code and then the message as two sibling nodes directly under the root.
        /// </summary>
        public static void XmlSetErrorMsg(XmlDocument xmldoc, ErrorMsgData errMsg)
        {
            XmlUtil.AddNode(xmldoc, TGErrorMsg.KEY_ERROR_CODE, errMsg.errorCode.ToString());
            XmlUtil.AddNode(xmldoc, TGErrorMsg.KEY_ERROR_MSG, errMsg.errorMsg);
        }

        /// <summary>
        /// Builds an element by hand: NUL characters are dropped, null becomes empty content, and
        /// isConv escapes the text; the name is inserted as given. Name "n" with "a&lt;b" gives
        /// "&lt;n&gt;a&amp;lt;b&lt;/n&gt;".
        /// </summary>
        public static string GenNodeStr(string name, string value, bool isConv)
        {
            StringBuilder xmlBuilder = new StringBuilder();
            string xmlstr = null == value ? "" : value.Replace("\0","");
            if (isConv)
            {
                xmlstr = ConvertXml(xmlstr);
            }
            xmlBuilder.AppendFormat("<{0}>{1}</{0}>", name, xmlstr);
            return xmlBuilder.ToString();
        }

        public static string GenNodeStr(string name, string value)
        {
            return GenNodeStr(name, value, true);
        }

        public static string GenNodeStr(string name, int value)
        {
            return GenNodeStr(name, value.ToString(), false);
        }

        /// <summary>
        /// float.ToString follows the current culture, so the decimal separator depends on machine
        /// settings.
        /// </summary>
        public static string GenNodeStr(string name, float value)
        {
            return GenNodeStr(name, value.ToString(), false);
        }

        /// <summary>
        /// Booleans are written as 1 or 0, not true or false.
        /// </summary>
        public static string GenNodeStr(string name, bool value)
        {
            string strValue = "0";
            if (value)
            {
                strValue = "1";
            }
            return GenNodeStr(name, strValue, false);
        }

        /// <summary>
        /// Base64 needs no escaping; a null array gives an empty element.
        /// </summary>
        public static string GenNodeStr(string name, byte[] value)
        {
            string strValue = "";
            if (null != value)
            {
                strValue = Convert.ToBase64String(value);
            }
            return GenNodeStr(name, strValue, false);
        }

        /// <summary>
        /// Serializes the document through an XmlWriter with default settings into an in-memory
        /// string.
        /// </summary>
        public static string GetXmlDocString(XmlDocument xmldoc)
        {
            StringWriter output = new StringWriter();
            XmlWriter xml = XmlWriter.Create(output);
            xmldoc.Save(xml);
            string ret = output.GetStringBuilder().ToString();
            return ret;
        }

        /// <summary>
        /// GetElementsByTagName searches all descendants in document order, so the first match may
        /// lie at any depth.
        /// </summary>
        public static XmlElement GetElement(XmlElement root, string tagName)
        {
            XmlNodeList nodelist = root.GetElementsByTagName(tagName);
            if (null == nodelist || nodelist.Count <= 0)
            {
                return null;
            }
            return (XmlElement)(nodelist.Item(0));
        }

        /// <summary>
        /// No match gives null rather than an empty list, so check before iterating.
        /// </summary>
        public static XmlNodeList GetElementList(XmlElement root, string tagName)
        {
            XmlNodeList nodelist = root.GetElementsByTagName(tagName);
            if (nodelist.Count <= 0)
            {
                return null;
            }
            return nodelist;
        }

        /// <summary>
        /// InnerText joins the text of all descendants of the first match.
        /// </summary>
        public static string GetElementText(XmlElement root, string tagName)
        {
            XmlNodeList nodelist = root.GetElementsByTagName(tagName);
            if (null == nodelist || nodelist.Count <= 0)
            {
                return null;
            }
            return nodelist.Item(0).InnerText;
        }

        /// <summary>
        /// Collects the text of every match in document order; no match gives null.
        /// </summary>
        public static List<string> GetElementTextList(XmlElement root, string tagName)
        {
            XmlNodeList nodelist = root.GetElementsByTagName(tagName);
            if (null == nodelist || nodelist.Count <= 0)
            {
                return null;
            }
            List<string> resList = new List<string>();
            for (int i = 0; i < nodelist.Count; i++)
            {
                resList.Add(nodelist.Item(i).InnerText);
            }
            return resList;
        }

        /// <summary>
        /// 只支持这种格式的xpath //root/leaf
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="xpath"></param>
        /// <returns></returns>
        public static string GetSingleNodeText(XmlDocument xmlDoc, string xpath)
        {
            // For "//root/a/leaf" the pieces are root, a and leaf. The first piece is taken to be
            // the document element and its name is not checked. Middle pieces descend one
            // GetElement at a time, and the last is read as text. Any missing step gives null.
            string strValue = null;
            string[] pathStr = xpath.Split('/');
            List<string> pathlist = new List<string>();
            foreach (string key in pathStr)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    pathlist.Add(key);
                }
            }
            if (0 < pathlist.Count)
            {
                XmlElement rootElem = xmlDoc.DocumentElement;
                for (int i = 1; i < pathlist.Count - 1 && null != rootElem; i++)
                    rootElem = GetElement(rootElem, pathlist[i]);

                // With one piece, such as "//leaf", there is no descent and that piece is read
                // below the document element.
                if (null != rootElem)
                    strValue = GetElementText(rootElem, pathlist[pathlist.Count - 1]);
            }
            return strValue;
        }

        public static string DeleteNode(string strXml, string name)
        {
            // Each pass removes everything from the first exact opening tag through the first
            // closing tag. It stops when either tag is missing or the closing tag comes first.
            // Tags with attributes aren't matched. For name "a", "x<a>1</a>y<a>2</a>" becomes
            // "xy".
            string s = strXml;
            string n1 = "<" + name + ">";
            string n2 = "</" + name + ">";
            while (true)
            {
                int i1 = s.IndexOf(n1);
                int i2 = s.IndexOf(n2);
                if (i1 == -1 || i2 == -1 || i1 >= i2)
                    break;
                s = s.Remove(i1, i2 - i1 + n2.Length);
            }
            return s;
        }

        public static string ConvertXml(string xml)
        {
            // Char 1 at index 0 puts every real character above position 0, so the "pos > 0" tests
            // stop only when IndexOf returns -1.
            xml = (char)1 + xml;
            int iPos = 0;
            while (true)
            {
                // Ampersands are escaped first so the & inside later entities isn't escaped again;
                // starting from pos + 1 skips the "&amp;" just inserted.
                int pos = xml.IndexOf("&", iPos);
                iPos = pos + 1;
                if (pos > 0)
                {
                    xml = xml.Substring(0, pos) + "&amp;" + xml.Substring(pos + 1);
                }
                else
                {
                    break;
                }
            }
            while (true)
            {
                int pos = xml.IndexOf("<");
                if (pos > 0)
                {
                    xml = xml.Substring(0, pos) + "&lt;" + xml.Substring(pos + 1);
                }
                else
                {
                    break;
                }
            }
            while (true)
            {
                int pos = xml.IndexOf(">");
                if (pos > 0)
                {
                    xml = xml.Substring(0, pos) + "&gt;" + xml.Substring(pos + 1);
                }
                else
                {
                    break;
                }
            }
            while (true)
            {
                int pos = xml.IndexOf("\"");
                if (pos > 0)
                {
                    xml = xml.Substring(0, pos) + "&quot;" + xml.Substring(pos + 1);
                }
                else
                {
                    break;
                }
            }
            // "a<b&c" becomes "a&lt;b&amp;c" once the sentinel is stripped; any char 1 already in
            // the input is removed too.
            return xml.Replace(((char)1).ToString(), "");
        }
    }
}
