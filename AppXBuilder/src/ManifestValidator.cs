/*
 * Checks an AppX manifest file against every XSD schema found in the lib\AppXManifestXsd folder.
 * The constructor loads the schemas once. IsValidXml resets the shared result state, strips
 * certain capability elements, and validates the document. The handler records each error into the
 * public list and clears the success flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using VALVINEX.Common.Logging;
using Extensions = System.Xml.Schema.Extensions;

namespace AppXBuilder
{
    public class ManifestValidator
    {
        private readonly XmlSchemaSet schemas;

        /// <summary>
        /// This field and the exception list are shared across calls and reset at the start of each
        /// IsValidXml call, so one instance should not validate two files at the same time.
        /// </summary>
        bool isSucceed = true;
        public List<Exception> ValidationExceptionList = new List<Exception>();

        public ManifestValidator()
        {
            schemas = new XmlSchemaSet();
            // The schema folder is found next to the entry assembly, not next to this library.
            var exeFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            var dirInfo = new DirectoryInfo(Path.Combine(exeFolder, @"lib\AppXManifestXsd"));

            foreach (var fileInfo in dirInfo.EnumerateFiles("*.xsd"))
            {
                // A null namespace lets each schema use the target namespace declared in its own
                // file.
                schemas.Add(null, fileInfo.FullName);
            }
        }

        public bool IsValidXml(string xmlFilePath)
        {
            isSucceed = true;
            ValidationExceptionList.Clear();
            var xDoc = PreprocessXml(XDocument.Load(xmlFilePath));
            // Passing a handler makes schema errors come back as callbacks rather than thrown
            // exceptions, so every error is collected. Malformed XML still throws from
            // XDocument.Load.
            xDoc.Validate(schemas, ValidationErrorHandler);
            return isSucceed;
        }

        private XDocument PreprocessXml(XDocument xdoc)
        {
            // Capability elements in the restricted capability and uap/windows10/4 namespaces are
            // removed before validation, so they are never checked against the schemas. The change
            // happens only in memory; the file on disk stays untouched.
            xdoc.Root.Descendants()
                .Where(e =>
                    e.Name.LocalName.Equals("Capability") &&
                    (e.Name.NamespaceName.Equals(
                         "http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities") ||
                     e.Name.NamespaceName.Equals(
                         "http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities/3") ||
                     e.Name.NamespaceName.Equals(
                         "http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities/5") ||
                     e.Name.NamespaceName.Equals("http://schemas.microsoft.com/appx/manifest/uap/windows10/4"))
                ).Remove();
            return xdoc;
        }

        void ValidationErrorHandler(object sender, ValidationEventArgs e)
        {
            ValidationExceptionList.Add(e.Exception);
            isSucceed = false;
            Logger.Log(LogLevel.Error, e.Exception, e.Message);
        }
    }
}
