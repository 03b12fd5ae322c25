using System.Xml.Linq;

namespace BusinessLayer.Tables.Core.Directory.CustomDirParsing.Factories {
    /// <summary>
    /// The MSI generator has no directory that needs a parser of its own: Create gives none, and
    /// DirectoryBase then adds the directory the ordinary way.
    /// </summary>
    internal class MsiGeneratorCustomDirParserFactory : ICustomDirParserFactory {
        private XDocument _document;

        public void SetParseDocument(XDocument document) {
            _document = document;
        }

        public ICustomDirParser Create(string directoryId) {
            return null;
        }
    }
}
