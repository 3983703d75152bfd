// Stand-in for the processor's XML reader (Crestron.SimplSharp.CrestronXml), over System.Xml.
using System.IO;

namespace Crestron.SimplSharp.CrestronXml
{
    /// <summary>The kinds of node, in the order of System.Xml's.</summary>
    public enum XmlNodeType
    {
        None, Element, Attribute, Text, CDATA, EntityReference, Entity, ProcessingInstruction, Comment, Document,
        DocumentType, DocumentFragment, Notation, Whitespace, SignificantWhitespace, EndElement, EndEntity, XmlDeclaration
    }

    /// <summary>A forward-only reader over an XML text.</summary>
    public class XmlReader
    {
        readonly System.Xml.XmlReader reader;

        public XmlReader(string xml)
        {
            reader = System.Xml.XmlReader.Create(new StringReader(xml));
        }

        public XmlNodeType NodeType { get { return (XmlNodeType)reader.NodeType; } }
        public string Name { get { return reader.Name; } }
        public string Value { get { return reader.Value; } }

        public bool Read() { return reader.Read(); }

        public bool MoveToAttribute(string name) { return reader.MoveToAttribute(name); }

        public int ReadElementContentAsInt() { return reader.ReadElementContentAsInt(); }

        public string ReadElementContentAsString() { return reader.ReadElementContentAsString(); }
    }
}
