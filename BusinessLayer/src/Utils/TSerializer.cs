using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using BusinessLayer.Common.Utils;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Utils.Interfaces;
using ZetaLongPaths;
using Native = ZetaLongPaths.Native;
using VALVINEX.Common.Logging;

namespace BusinessLayer.Utils
{
    /// <summary>
    ///     Generic serializer class. Initialise with the type of the model class to be serialised
    /// </summary>
    public class TSerializer<SerialisableType>
    {
        // Metadata needed to serialise/deserialise. 
        private readonly XmlSerializer serializer;

        // An empty (but not null) collection of XmlSerializerNamespaces.
        private readonly XmlSerializerNamespaces emptyNamespaces;

        // Metadata for output options
        private readonly XmlWriterSettings writerSettings = new XmlWriterSettings();

        // Metadata for input options
        private readonly XmlReaderSettings readerSettings = new XmlReaderSettings();

        /// <summary>
        /// Shared scratch document reused by every GetNode call on this instance.
        /// </summary>
        private readonly XmlDocument xmldoc;

        public TSerializer()
        {
            xmldoc = new XmlDocument();
            serializer = new XmlSerializer(typeof (SerialisableType));
            // The no-op handlers let files with extra elements or attributes load without them
            // being reported.
            serializer.UnknownElement += SerializerOnUnknownElement;
            serializer.UnknownAttribute += SerializerOnUnknownAttribute;

            writerSettings.OmitXmlDeclaration = true;
            writerSettings.Indent = true;
            writerSettings.IndentChars = "\t";
            writerSettings.Encoding = Encoding.Unicode;
            // Overrides the earlier setting, so file output carries an XML declaration.
            writerSettings.OmitXmlDeclaration = false;
            writerSettings.CloseOutput = true;

            readerSettings.IgnoreComments = true;
            readerSettings.CloseInput = true;

            emptyNamespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps the default xsi/xsd
            // declarations off the root element.
            emptyNamespaces.Add(string.Empty, string.Empty);
        }

        private void SerializerOnUnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            //Allow us to ignore unknown attributes during serialisation/deserialisation
        }

        private void SerializerOnUnknownElement(object sender, XmlElementEventArgs e)
        {
            //Allow us to ignore unknown XML elements during serialisation/deserialisation
        }

        /// <summary>
        ///     Serialises an object into an XML file
        /// </summary>
        /// <param name="obj">The serialisable object</param>
        /// <param name="path">The file path to which the serialised object should be written</param>
        public void Save(SerialisableType obj, string path)
        {
            var file = new ZlpFileInfo(path);
            
            // CreateAlways truncates an existing file; other processes may read but not write
            // while it is open. The ZlpFileInfo handle allows paths beyond the usual length limit.
            using (var fs = new FileStream(
                file.CreateHandle(
                    Native.CreationDisposition.CreateAlways,
                    Native.FileAccess.GenericWrite,
                    Native.FileShare.Read),
                System.IO.FileAccess.ReadWrite))
            {
                var writer = XmlWriter.Create(fs, writerSettings);
                var xwriter = new SafeXmlWriter(writer);
                serializer.Serialize(xwriter, obj, emptyNamespaces);
                // Closing the underlying writer flushes the buffered XML before the stream is
                // disposed.
                writer.Close();
            }
        }

        /// <summary>
        ///     Serialises an object into an XML file specifying namespaces and encoding
        /// </summary>
        /// <param name="obj">The serialisable object</param>
        /// <param name="path">The file path to which the serialised object should be written</param>
        public void Save(SerialisableType obj, string path, XmlSerializerNamespaces ns, Encoding encoding)
        {
            var file = new ZlpFileInfo(path);
            
            using (var fs = new FileStream(
                file.CreateHandle(
                    Native.CreationDisposition.CreateAlways,
                    Native.FileAccess.GenericWrite,
                    Native.FileShare.Read),
                System.IO.FileAccess.ReadWrite))
            {
                // Changes the shared settings, so later saves and GetString on this instance also
                // use this encoding.
                writerSettings.Encoding = encoding;
                var writer = XmlWriter.Create(fs, writerSettings);
                var xwriter = new SafeXmlWriter(writer);
                serializer.Serialize(xwriter, obj, ns);
                writer.Close();
            }
        }

        /// <summary>
        ///     Deserialises an object from an XML file
        /// </summary>
        /// <param name="path">Path to file storing a serialised representation of the object</param>
        public SerialisableType Load(string path)
        {
            try
            {
                var fileInfo = new ZlpFileInfo(path);
                // Touch fails early with UnauthorizedAccessException when the file is not
                // writable, giving the permission-specific message.
                CheckPermissions(fileInfo);

                using (var fs = new FileStream(
                           fileInfo.CreateHandle(
                               Native.CreationDisposition.OpenExisting,
                               Native.FileAccess.GenericRead,
                               Native.FileShare.Read),
                           System.IO.FileAccess.Read))
                {
                    var reader = XmlReader.Create(fs, readerSettings);
                    var obj = (SerialisableType)serializer.Deserialize(reader);
                    reader.Close();

                    // Models that implement IPostDeserialize rebuild derived state after loading.
                    var postDeserialize = obj as IPostDeserialize;
                    if (postDeserialize != null)
                        postDeserialize.PostDeserialized();
                    return obj;
                }
            }
            catch (UnauthorizedAccessException pex)
            {
                throw new ApplicationException(string.Format(Messages.GetText("ERROR_Permission_DIFFFILE"), path), pex);
            }
            catch (Exception e)
            {
                throw new ApplicationException(string.Format(Messages.GetText("ERROR_DIFFFILE"), path), e);
            }
        }

        private void CheckPermissions(ZlpFileInfo info)
        {
            info.Touch();
        }

        /// <summary>
        /// Serialize an object to a string
        /// </summary>
        /// <param name="obj">object to be serialized</param>
        /// <returns>serialized string</returns>
        public string GetString(SerialisableType obj)
        {
            var sw = new StringWriter();
            var writer = XmlWriter.Create(sw, writerSettings);
            serializer.Serialize(writer, obj, emptyNamespaces);
            // Read before closing; ToString reflects whatever was written by then.
            var xml = sw.ToString();
            writer.Close();
            sw.Close();
            return xml;
        }

        /// <summary>
        /// Gets an XML representation of the object in DOM format
        /// </summary>
        /// <param name="obj">object to be serialized</param>
        /// <param name="xmldocument">optional: if passed in, the returned XML object is placed in this document</param>
        /// <returns>XmlNode</returns>
        /// <remarks>
        /// This is different from the other Save() and Load() methods in this class, which operate on XML data streams or files.
        /// This method operates on in-memory data only.
        /// </remarks>
        public XmlNode GetNode(SerialisableType obj, XmlDocument xmldocument = null)
        {
            xmldoc.LoadXml(GetString(obj));
            // LastChild skips the XML declaration and yields the root element.
            XmlNode node = xmldoc.LastChild;

            if (xmldocument != null)
            {
                // Without an import, the node stays owned by the shared document and is replaced
                // by the next GetNode call.
                node = xmldocument.ImportNode(node, true);
            }

            return node;
        }

        /// <summary>
        /// Unserializes an object from an XML doc
        /// </summary>
        /// <param name="node">An XML node</param>
        /// <returns>The object</returns>
        public SerialisableType GetObjModel(XmlNode node)
        {
            var textReader = new StringReader(node.OuterXml);
            var xmlReader = XmlReader.Create(textReader, readerSettings);
            var obj = (SerialisableType)serializer.Deserialize(xmlReader);
            xmlReader.Close();
            textReader.Close();

            var postDeserialize = obj as IPostDeserialize;
            if (postDeserialize != null)
                postDeserialize.PostDeserialized();
            return obj;
        }

        public SerialisableType GetObjModel(XNode node)
        {
            string nodeData = string.Empty;

            try
            {
                try
                {
                    // A null node is logged and caught below, leaving nodeData empty, so
                    // Deserialize fails and the rethrow below reports it.
                    if (node == null)
                    {
                        Logger.Log(LogLevel.Error, "GetObjModel: XNode is null");
                        throw new NullReferenceException("XNode");
                    }

                    nodeData = node.ToString();
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, e, "GetObjModel: failed to convert node to string");
                }

                var textReader = new StringReader(nodeData);
                var xmlReader = XmlReader.Create(textReader, readerSettings);
                var obj = (SerialisableType)serializer.Deserialize(xmlReader);
                xmlReader.Close();
                textReader.Close();

                var postDeserialize = obj as IPostDeserialize;
                if (postDeserialize != null)
                    postDeserialize.PostDeserialized();
                return obj;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "GetObjectModel failed");
                // The node text is logged at debug level to help diagnose failed model loads.
                Logger.Log(LogLevel.Debug, $"DiffModel: {Environment.NewLine}{nodeData}");

                throw;
            }
        }
    }
}
