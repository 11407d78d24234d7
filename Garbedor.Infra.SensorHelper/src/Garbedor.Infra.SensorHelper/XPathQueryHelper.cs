/*
 * Evaluates an XPath expression against an XML string and returns the string value of the first
 * matching node. Any text before the first '<' is stripped first.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Garbedor.Infra.SensorHelper
{
    public static class XPathQuery
    {
        public static string SelectSingleValue(string xmlString, string expression)
        {
            // trim the input and search for xmlheader. Apparently some servers 
            // give additional information where an xml header can show up.
            xmlString = Cleanup(xmlString);

            var settings = new XmlReaderSettings();
            // A DOCTYPE is skipped rather than rejected, so documents that declare one still load.
            settings.DtdProcessing = DtdProcessing.Ignore;
            XPathDocument xpathDocument = new XPathDocument(XmlReader.Create(new StringReader(xmlString), settings));

            XPathNavigator tempNav = xpathDocument.CreateNavigator();
            // First throws InvalidOperationException when the expression matches nothing.
            return tempNav.Select(expression).Cast<XPathNavigator>().First().Value;
        }

        private static string Cleanup(string xmlString)
        {
            xmlString = xmlString.Trim();
            // For example, "HTTP/1.1 200\n<?xml ...?><a/>" keeps only the part from "<?xml" on.
            // Text without any '<' is parsed as trimmed.
            int startPos = xmlString.IndexOf("<");
            if (startPos >= 0)
            {
                xmlString = xmlString.Substring(startPos);
            }

            return xmlString;
        }
    }
}
