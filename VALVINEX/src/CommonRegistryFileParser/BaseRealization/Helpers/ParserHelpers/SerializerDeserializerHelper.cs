/*
 * Saves and loads lists of CommonRegistryKey with DataContractSerializer, either as text XML or in
 * the binary XML format of XmlDictionaryWriter and XmlDictionaryReader. Serialize pairs with
 * Deserialize, and SerializeToBinary pairs with DeserializeFromBinary. A file has to be read by
 * the method matching the way it was written. Each method opens and disposes its own file stream.
 */
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyBase;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.Helpers.ParserHelpers
{
    public static class SerializerDeserializerHelper
    {
        public static object Deserialize(string filePath)
        {
            using (Stream dataFile = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // The return type is object, so callers must cast the result to
                // List<CommonRegistryKey>.
                return new DataContractSerializer(typeof(List<CommonRegistryKey>)).ReadObject(dataFile);
            }
        }

        public static object DeserializeFromBinary(string filePath)
        {
            using (Stream stream = System.IO.File.Open(filePath, FileMode.Open))
            {
                // Max quotas lift the reader's limits on string length, array length and depth, so
                // large key lists can be read.
                using (var reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
                {
                    var serializer = new DataContractSerializer(typeof(List<CommonRegistryKey>));
                    return (List<CommonRegistryKey>)serializer.ReadObject(reader);
                }
            }
        }

        public static void Serialize(List<CommonRegistryKey> registryEntries, string xmlFileName)
        {
            // FileMode.Create replaces any existing file of that name.
            using (var registryEntriesXmlFile = new FileStream(xmlFileName, FileMode.Create, FileAccess.Write))
            {
                new DataContractSerializer(typeof(List<CommonRegistryKey>)).WriteObject(registryEntriesXmlFile, registryEntries);
            }
        }

        public static void SerializeToBinary(List<CommonRegistryKey> registryEntries, string fileName)
        {
            using (Stream stream = File.Open(fileName, FileMode.Create))
            {
                // The nested usings dispose the writer before the stream, so buffered binary
                // output reaches the file before it is closed.
                using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
                {
                    var serializer = new DataContractSerializer(typeof(List<CommonRegistryKey>));
                    serializer.WriteObject(writer, registryEntries);
                }
            }
        }
    }
}
