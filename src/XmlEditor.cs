using System.Xml;

namespace Garranix.Classes {
    /// <summary>
    /// Reads and sets the text of an element found by an XPath.
    /// </summary>
    public static class XmlEditor {
        /// <summary>
        /// Returns the element's text, or null when there is no such element.
        /// </summary>
        public static string GetValue(XmlDocument xmlDoc, string sXPath) {
            XmlNode node = xmlDoc.SelectSingleNode(sXPath);
            return node == null ? null : node.InnerText;
        }

        /// <summary>
        /// Sets the element's text. A missing element is left alone.
        /// </summary>
        public static void SetValue(XmlDocument xmlDoc, string sXPath, string sValue) {
            XmlNode node = xmlDoc.SelectSingleNode(sXPath);
            if (node != null)
                node.InnerText = sValue;
        }
    }
}
