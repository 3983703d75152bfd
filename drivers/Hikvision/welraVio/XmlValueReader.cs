/*
 * Extracts single integer or string values from an XML string by following a slash-separated
 * element path. Each public reader builds a fresh XmlReader over the text and calls MoveToNode to
 * reach the path's last element. It then reads either a named attribute or the element's content.
 * When the node or attribute is missing or the value cannot be parsed, the whole XML is logged and
 * a sentinel is returned: -1 for integers, an empty string for strings.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXml;

namespace welraVio
{
    static class XmlValueReader
    {
        /// <summary>
        /// Because failures return -1, an attribute whose real value is -1 looks the same as a
        /// failure to the caller.
        /// </summary>
        public static int GetIntAttribute(string xml, string path, string attributeName)
        {
            XmlReader reader = new XmlReader(xml);

            if (MoveToNode(reader, path))
            {
                if (reader.MoveToAttribute(attributeName))
                {
                    try
                    {
                        // Non-numeric or out-of-range text such as "abc" or "99999999999" makes
                        // Int32.Parse throw, and the catch turns that into -1.
                        return Int32.Parse(reader.Value);
                    }
                    catch
                    {
                        ErrorLog.Error("Failed to extract attr value from '{0}'", xml);
                        return -1;
                    }

                }
                else
                {
                    ErrorLog.Error("Failed to extract value from '{0}'", xml);
                    return -1;
                }
            }
            else
            {
                ErrorLog.Error("Failed to extract value from '{0}'", xml);
                return -1;
            }
        }

        public static string GetStringAttribute(string xml, string path, string attributeName)
        {
            XmlReader reader = new XmlReader(xml);

            if (MoveToNode(reader, path))
            {
                if (reader.MoveToAttribute(attributeName))
                {
                    return reader.Value;
                }
                else
                {
                    ErrorLog.Error("Failed to extract value from '{0}'", xml);
                    return String.Empty;
                }

            }
            else
            {
                ErrorLog.Error("Failed to extract value from '{0}'", xml);
                return String.Empty;
            }
        }

        public static int ReadIntElement(string xml, string path)
        {
            XmlReader reader = new XmlReader(xml);

            if (MoveToNode(reader,path))
            {
                try
                {
                    // Reads the leaf element's text as an int, so non-numeric content throws and
                    // ends in the -1 branch.
                    return reader.ReadElementContentAsInt();
                }
                catch
                {
                    ErrorLog.Error("Failed to extract value from '{0}'", xml);
                    return -1;
                }
            }
            else
            {
                ErrorLog.Error("Failed to extract value from '{0}'", xml);
                return -1;
            }
        }

        public static string ReadStringElement(string xml, string path)
        {
            XmlReader reader = new XmlReader(xml);

            if (MoveToNode(reader, path))
            {
                return reader.ReadElementContentAsString();
            }
            else
            {
                ErrorLog.Error("Failed to extract value from '{0}'", xml);
                return String.Empty;
            }
        }

        // note : moves to the leaf element
        private static bool MoveToNode(XmlReader reader, string path)
        {
            string[] nodes;
            
            try
            {
                // An empty segment, as from a doubled or leading slash, never matches an element
                // name, so the search runs to the end of the document.
                nodes = path.Split('/');
                foreach (string node in nodes)
                {
                    // For each segment, reads forward until an element with exactly that name
                    // appears or the document ends; matching is forward-only, so "a/c" also finds
                    // c nested as a/b/c.
                    do
                    {
                    }
                    while ((reader.Read()) &&
                            (reader.NodeType != Crestron.SimplSharp.CrestronXml.XmlNodeType.Element ||
                                    (reader.NodeType == Crestron.SimplSharp.CrestronXml.XmlNodeType.Element && reader.Name != node))
                            );
                }
                // If a segment was never found, the reader stops on its last node, so this check
                // on element type and leaf name decides success.
                if (reader.NodeType == Crestron.SimplSharp.CrestronXml.XmlNodeType.Element && reader.Name == nodes[nodes.Length - 1])
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                // A null path or unreadable XML throws while splitting or reading; the error is
                // logged with the path and reported as not found.
                ErrorLog.Error("Failed to move to node '{0}': {1}", path, e.Message);
                return false;
            }
        }
    }
}
