/*
 * XML reader that reports an empty namespace for every node, ignores DTDs and resolves no external
 * resources, so deserialization matches unqualified names.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Eldetec.StudioUpdater.Core.Parsers
{
    public class NamespaceIgnorantXmlTextReader : XmlTextReader
    {
        public NamespaceIgnorantXmlTextReader(TextReader reader)
            : base(reader)
        {
            DtdProcessing = DtdProcessing.Ignore;
            XmlResolver = null;
        }

        public override string NamespaceURI
        {
            get { return ""; }
        }
    }
}
