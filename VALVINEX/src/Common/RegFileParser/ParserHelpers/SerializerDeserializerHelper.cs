/*
 * Saves a list of RegistryEntry objects to a file and loads it back, in two separate formats.
 * Serialize and Deserialize use XmlSerializer over a text file. SerializeToBinary and
 * DeserializeFromBinary use DataContractSerializer over binary XML. A file has to be read by the
 * method that matches the one that wrote it.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using VALVINEX.Common.RegistryFileParser;

namespace VALVINEX.Common.RegFileParser.ParserHelpers
{
    public static class SerializerDeserializerHelper
    {
        public static void Serialize(List<RegistryEntry> registryEntries, string xmlFileName)
        {
            XmlSerializer regEntryListSerializer = new XmlSerializer(typeof(List<RegistryEntry>));

            // StreamWriter creates the file or overwrites an existing one, and disposing it
            // flushes the XML to disk.
            using (TextWriter tw = new StreamWriter(xmlFileName))
            {
                regEntryListSerializer.Serialize(tw, registryEntries);
            }
        }

        /// <summary>
        /// The list comes back typed as object, so callers cast it to List&lt;RegistryEntry&gt;.
        /// </summary>
        public static object Deserialize(string filePath)
        {
            object registryEntries;
            XmlSerializer regEntryListSerializer = new XmlSerializer(typeof(List<RegistryEntry>));
            using (TextReader tr = new StreamReader(filePath))
            {
                registryEntries = regEntryListSerializer.Deserialize(tr);
            }

            return registryEntries;
        }

        public static void SerializeToBinary(List<RegistryEntry> registryEntries, string fileName)
        {
            // FileMode.Create replaces any existing file with the new binary content.
            using (Stream f = File.Open(fileName, FileMode.Create))
            using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(f))
            {
                var serializer = new DataContractSerializer(typeof(List<RegistryEntry>));
                serializer.WriteObject(writer, registryEntries);
            }
        }

        public static object DeserializeFromBinary(string filePath)
        {
            List<RegistryEntry> registryEntries;
            using (Stream f = File.Open(filePath, FileMode.Open))
            using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(f, XmlDictionaryReaderQuotas.Max))
            {
                var serializer = new DataContractSerializer(typeof(List<RegistryEntry>));
                registryEntries = (List<RegistryEntry>)serializer.ReadObject(reader);
            }

            return registryEntries;
        }
    }
}
