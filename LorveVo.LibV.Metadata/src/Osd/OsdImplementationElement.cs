/*
 * Holds the settings of one IMPLEMENTATION element (codebase, virtual environment, VM, working
 * directory, supported operating systems, and disk and memory sizes) and converts them to and from
 * XML. The static Ⴃ builds an instance from a node. It calls BeginElementParsing first,
 * ProcessedElement on each child it consumes, and EndElementParsing last. Ⴓ writes the set
 * children back in a fixed order and then calls AddUnrecognizedElementsBack. Children are looked
 * up by name, so their order in the input does not matter.
 */
using System;
using System.Xml;
using LorveVo.LibV.Metadata.Structures;

namespace LorveVo.LibV.Metadata.Osd
{
    public class OsdImplementationElement : OsdElementBase
    {
        protected OsdCodebaseElement _codebase;
        /// <summary>
        /// Null and empty differ: null writes no WORKINGDIR element, an empty string writes an
        /// empty one, and reading an empty WORKINGDIR gives back an empty string.
        /// </summary>
        protected String _workingdir;
        protected OsdVirtualenvElement _virtualenv;
        protected OsdVmElement _vm;
        /// <summary>
        /// Flags mask: Ⴓ writes one OS element per member whose bits are all set, and Ⴃ rebuilds it
        /// by OR-ing the parsed OS values.
        /// </summary>
        protected OsdOperatingSystemTypes _supportedOs;
        /// <summary>
        /// Both sizes keep -1 unless a DISKSIZE or MEMSIZE element with a VALUE attribute is read;
        /// an unparsable VALUE sets them to 0, because int.TryParse writes 0 on failure.
        /// </summary>
        private int _diskSize;
        private int _memorySize;

        public OsdOperatingSystemTypes SupportedOperatingSystems { get => _supportedOs; set => _supportedOs = value; }
        public OsdVirtualenvElement VirtualEnvironment { get => _virtualenv; set => _virtualenv = value; }
        public OsdCodebaseElement Codebase { get => _codebase; set => _codebase = value; }
        public string WorkingDirectory { get => _workingdir; set => _workingdir = value; }
        public OsdVmElement VM { get => _vm; set => _vm = value; }

        public OsdImplementationElement()
        {
            _diskSize = -1;
            _memorySize = -1;
        }

        /// <summary>
        /// The chained this() runs first, so the -1 size defaults hold here too.
        /// </summary>
        public OsdImplementationElement(OsdVmType vmType, OsdSubsystemType subsystemType) : this()
        {
            VM = new OsdVmElement(vmType, subsystemType);
        }

        /// <summary>
        /// A null codebase just leaves CODEBASE out of Ⴓ's output.
        /// </summary>
        public OsdImplementationElement(OsdVmType vmType, OsdSubsystemType subsystemType, OsdCodebaseElement codebase) : this()
        {
            VM = new OsdVmElement(vmType, subsystemType);
            Codebase = codebase;
        }

        /// <summary>
        /// Children go out as CODEBASE, VIRTUALENV, VM, WORKINGDIR, then OS entries, each only when
        /// its field is set; AddUnrecognizedElementsBack is called after all of them.
        /// </summary>
        internal XmlElement Ⴓ(XmlDocument document)
        {
            XmlElement element = null, workingDirElement = null;
            OsdOperatingSystemTypes osType = OsdOperatingSystemTypes.All;
            XmlElement osElement = null;
            XmlAttribute valueAttribute = null;
            OsdOperatingSystemTypes[] osTypes = null;
            int index = 0;

            element = document.CreateElement("IMPLEMENTATION");
            if (_codebase != null)
            {
                element.AppendChild(_codebase.Ⴃ(document));
            }
            if (_virtualenv != null)
            {
                element.AppendChild(_virtualenv.Ⴈ(document));
            }
            if (_vm != null)
            {
                element.AppendChild(_vm.Ⴄ(document));
            }
            if (_workingdir != null)
            {
                workingDirElement = document.CreateElement("WORKINGDIR");
                if (!String.IsNullOrEmpty(_workingdir))
                {
                    workingDirElement.InnerText = _workingdir;
                }
                element.AppendChild(workingDirElement);
            }
            // A zero or negative mask writes no OS elements. Enum.GetValues returns members sorted
            // by value, so OS entries come out in ascending order. All is skipped, and a member
            // sharing only some of its bits with the mask is left out.
            if (_supportedOs > 0)
            {
                osTypes = (OsdOperatingSystemTypes[])Enum.GetValues(typeof(OsdOperatingSystemTypes));
                while (index < osTypes.Length)
                {
                    osType = osTypes[index];
                    if (osType == OsdOperatingSystemTypes.All)
                    {
                        index++;
                        continue;
                    }

                    if ((_supportedOs & osType) == osType)
                    {
                        osElement = document.CreateElement("OS");
                        valueAttribute = document.CreateAttribute("VALUE");
                        // The member name is written, and Enum.Parse in Ⴃ turns it back into the
                        // same member.
                        valueAttribute.InnerText = osType.ToString();
                        osElement.Attributes.Append(valueAttribute);
                        element.AppendChild(osElement);
                    }
                    index++;
                }
            }

            AddUnrecognizedElementsBack(element);

            return element;
        }

        /// <summary>
        /// Returns null for a null node. Only the first child of each name is read and marked
        /// processed; further duplicates are not touched here.
        /// </summary>
        internal static OsdImplementationElement Ⴃ(XmlNode node)
        {
            OsdImplementationElement element = null;
            XmlNode codebaseNode = null, workingDirNode = null, virtualenvNode = null;
            OsdVirtualenvElement virtualenv = null;
            XmlNode vmNode = null;
            XmlNodeList osNodes = null;

            if (node == null)
            {
                return null;
            }

            element = new OsdImplementationElement();
            element.BeginElementParsing(node);

            codebaseNode = node.SelectSingleNode("CODEBASE");
            if (codebaseNode != null)
            {
                OsdCodebaseElement codebase = null;

                codebase = OsdCodebaseElement.Ⴈ(codebaseNode);
                element._codebase = codebase;
                element.ProcessedElement(codebaseNode);
            }
            workingDirNode = node.SelectSingleNode("WORKINGDIR");
            if (workingDirNode != null)
            {
                element._workingdir = workingDirNode.InnerText;
                element.ProcessedElement(workingDirNode);
            }
            virtualenvNode = node.SelectSingleNode("VIRTUALENV");
            if (virtualenvNode != null)
            {
                virtualenv = OsdVirtualenvElement.Ⴃ(virtualenvNode);
                element._virtualenv = virtualenv;
                element.ProcessedElement(virtualenvNode);
            }
            vmNode = node.SelectSingleNode("VM");
            if (vmNode != null)
            {
                OsdVmElement vm = null;

                vm = OsdVmElement.Ⴃ(vmNode);
                element._vm = vm;
                element.ProcessedElement(vmNode);
            }

            osNodes = node.SelectNodes("OS");
            if (osNodes != null && osNodes.Count > 0)
            {
                // The mask is set to All and the parsed values are OR-ed onto it only when at
                // least one OS child exists; otherwise the field keeps the enum's zero default.
                element._supportedOs = OsdOperatingSystemTypes.All;
                foreach (XmlNode osNode in osNodes)
                {
                    if (osNode.Attributes["VALUE"] != null)
                    {
                        try
                        {
                            // Enum.Parse throws on an unknown name such as VALUE="Foo"; the catch
                            // drops that entry and the remaining OS nodes are still read.
                            element._supportedOs |= (OsdOperatingSystemTypes)Enum.Parse(typeof(OsdOperatingSystemTypes), osNode.Attributes["VALUE"].InnerText);

                        }
                        catch (Exception) { }
                    }

                    element.ProcessedElement(osNode);
                }

            }

            XmlNode diskSizeNode = node.SelectSingleNode("DISKSIZE");
            if (diskSizeNode != null)
            {
                if (diskSizeNode.Attributes["VALUE"] != null)
                {
                    // Example: VALUE="20" gives 20, VALUE="big" gives 0, and a missing VALUE
                    // leaves -1.
                    int.TryParse(diskSizeNode.Attributes["VALUE"].InnerText, out element._diskSize);
                }
                element.ProcessedElement(diskSizeNode);
            }

            XmlNode memSizeNode = node.SelectSingleNode("MEMSIZE");
            if (memSizeNode != null)
            {
                if (memSizeNode.Attributes["VALUE"] != null)
                {
                    int.TryParse(memSizeNode.Attributes["VALUE"].InnerText, out element._memorySize);
                }
                element.ProcessedElement(memSizeNode);
            }

            // Called only after every known child has been handed to ProcessedElement.
            element.EndElementParsing();
            return element;
        }
    }


}
