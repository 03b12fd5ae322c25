/*
 * Describes which directories get which isolation mode and reads or writes that description as an
 * XML file with XmlSerializer. An instance is either built with the standard directory lists
 * through CreateDefaultConfig or read from disk through Deserialize. Each of the three lists
 * becomes its own XML array whose entries are Dir elements. Deserialize and Serialize report
 * failure through their bool result and do not throw on parse or write errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using VALVINEX.Common.ThinAppBuilder.Helpers.Constants;

namespace VALVINEX.Common.ThinAppBuilder.Configurations
{
    /// <summary>
    /// With no name given, the root element takes the class name, IsolationModeConfig.
    /// </summary>
    [XmlRoot]
    public class IsolationModeConfig
    {
        /// <summary>
        /// The lists start empty and non-null, so a file that omits an array element still
        /// deserializes to an empty list.
        /// </summary>
        public IsolationModeConfig()
        {
            DefaultIsolationModeDirectories = new List<string>();
            ForcedWriteCopyDirectories = new List<string>();
            ForcedMergedDirectories = new List<string>();
        }

        /// <summary>
        /// The XML name differs from the property name; renaming either one changes the file format
        /// and stops existing files from loading into this list.
        /// </summary>
        [XmlArray("NoIsolationModeDirectories")]
        [XmlArrayItem("Dir")]
        public List<string> DefaultIsolationModeDirectories { get; set; }

        [XmlArray("ForcedWriteCopyDirectories")]
        [XmlArrayItem("Dir")]
        public List<string> ForcedWriteCopyDirectories { get; set; }

        [XmlArray("ForcedMergedDirectories")]
        [XmlArrayItem("Dir")]
        public List<string> ForcedMergedDirectories { get; set; }

        /// <summary>
        /// ToList copies each standard collection, so edits to the returned config do not change
        /// the shared StandardDirectoryCollections.
        /// </summary>
        public static IsolationModeConfig CreateDefaultConfig()
        {
            return new IsolationModeConfig
            {
                DefaultIsolationModeDirectories = StandardDirectoryCollections.DefaultIsolationModeDirectories.ToList(),
                ForcedWriteCopyDirectories = StandardDirectoryCollections.ForcedWriteCopyDirectories.ToList(),
                ForcedMergedDirectories = StandardDirectoryCollections.ForcedMergedDirectories.ToList()
            };
        }

        /// <summary>
        /// Returns false with a null config when the file is missing or any exception occurs while
        /// parsing.
        /// </summary>
        public static bool Deserialize(string filePath, out IsolationModeConfig config)
        {
            var result = false;

            if (!System.IO.File.Exists(filePath))
            {
                config = null;
                return result;
            }

            // A null XmlResolver stops the reader from fetching external DTDs or entities
            // referenced by the file.
            XmlReader reader = new XmlTextReader(filePath) { XmlResolver = null };

            try
            {
                var ser = new XmlSerializer(typeof(IsolationModeConfig));
                config = (IsolationModeConfig)ser.Deserialize(reader);
                result = true;
            }
            catch (Exception)
            {
                config = null;
                result = false;
            }
            finally
            {
                // The reader is closed on both the success path and the failure path.
                reader.Close();
            }

            return result;
        }

        /// <summary>
        /// Writes unindented UTF-8 XML, returning true on success and false if serialization
        /// throws.
        /// </summary>
        public static bool Serialize(IsolationModeConfig serializableCollection, string filePath)
        {
            XmlWriter textWriter = new XmlTextWriter(filePath, System.Text.Encoding.UTF8);

            try
            {
                var xmlSer = new XmlSerializer(typeof(IsolationModeConfig));
                xmlSer.Serialize(textWriter, serializableCollection);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                textWriter.Close();
            }
        }
    }
}
