/*
 * Parses registry data from a diff XML document and exposes a list of source MSI package strings.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessLayer.Tables.Registry.ParseStrategies {
    internal interface ISourceMsiParseStrategy {
        void ParseRegistry(XDocument diffFile);

        List<string> SourceMsiPackages { get; }
    }
}
