/*
 * XmlTextWriter whose WriteStartDocument does nothing, so no XML declaration is written.
 */
using System.IO;
using System.Xml;

namespace BravaTia.Shared.XML
{
    public class XmlTextWriterFormattedNoDeclaration : XmlTextWriter {

        public XmlTextWriterFormattedNoDeclaration(TextWriter w) : base(w) { }

        public override void WriteStartDocument() {

        }
    }
}
