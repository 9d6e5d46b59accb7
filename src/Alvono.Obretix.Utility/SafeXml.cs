using System.Xml;

namespace Alvono.Obretix.Utility
{
    /// <summary>
    /// Tools for reading from XMLNodes, with exception handling,
    /// for when the results are not what we expected.
    /// </summary>
    public class SafeXml
    {
        /// <summary>
        /// Retrieves the string value of an XML attribute, using the node that contains
        /// the attribute as a parameter. Useful for avoiding null pointer exceptions
        /// when handling malformed or unexpected XML structures.
        /// </summary>
        public static string ReadString(XmlNode node, string name, string defaultValue)
        {
            // Each step may be null on malformed or unexpected XML, and each one returns
            // defaultValue instead of throwing.
            if (node == null) return defaultValue;
            if (node.Attributes == null) return defaultValue;
            XmlNode atr = node.Attributes.GetNamedItem(name);
            if (atr == null) return defaultValue;
            if (atr.Value == null) return defaultValue;

            return atr.Value;
        }

    }
}
