/*
 * A factory holds an XML document set through SetParseDocument. It hands out one parser for each
 * directory id, and that parser works on a DirInfo.
 */
using System.Xml.Linq;

namespace BusinessLayer.Tables.Core.Directory.CustomDirParsing {
    internal interface ICustomDirParser {
        void Parse(DirInfo directory);
    }

    internal interface ICustomDirParserFactory {
        void SetParseDocument(XDocument document);
        ICustomDirParser Create(string directoryId);
    }
}
