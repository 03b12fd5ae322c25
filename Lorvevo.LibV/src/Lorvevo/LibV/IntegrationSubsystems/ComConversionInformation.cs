namespace Lorvevo.LibV.IntegrationSubsystems
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using Exceptions;

    /// <summary>
    /// Wrapper around a COM Conversion element intended describes COM registry variable information used when registering a COM server.
    /// </summary>
    public class ComConversionInformation
        : AppVPackageObjectBase
    {
        /// <summary>
        /// ERegistry variables that use environment variables that are localized in non-Latin character set sets should be placed in this element. 
        /// The environment variables are localized on the Server during the initial AppV InstallApplication task. FilesAndSettings directory. 
        /// This variable is safe to read, but should not be modified.
        /// </summary>
        public IList<string> Readable
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Gets or sets the contents of the ReadWritable element.
        /// 
        /// If the transmutation variables need to be modified, then these should be 
        /// placed in the ReadWritable element.&lt;/p&gt;This is a comma delimited list of standard Windows environment variables. E.g. %AppData% 
        /// </summary>
        public IList<string> ReadAndWritable
        {
            get;
            private set;
        }

        /// <summary>
        /// Each list is joined with commas into one element, and empty lists are left out. The join
        /// gives the same result for one item as for several. For example, {"A","B"} is written as
        /// "A,B".
        /// </summary>
        internal XmlNode ToXml(string targetNamespacePrefix = "appv")
        {            
            XmlElement conversionNode = GetPackage().AppendElement("Conversion", null, GetPackage().GetNamespaceMap()[targetNamespacePrefix], "appv");

            if (Readable.Count > 0)
            {
                GetPackage().AppendElement("Readable", conversionNode, null, "appv").InnerText = Readable.Count > 1 ? String.Join(",", Readable) : Readable.Count == 1 ? Readable[0] : String.Empty;
            }

            if (ReadAndWritable.Count > 0)
            {
                GetPackage().AppendElement("ReadWritable", conversionNode, null, "appv").InnerText = ReadAndWritable.Count > 1 ? String.Join(",", ReadAndWritable) : ReadAndWritable.Count == 1 ? ReadAndWritable[0] : String.Empty;
            }

            return conversionNode;
        }
        
        /// <summary>
        /// Constructs a new ComConversionInformation instance
        /// </summary>
        public ComConversionInformation(AppVPackage package)
        {
            SetPackage(package);
            Readable = new List<string>(1);
            ReadAndWritable = new List<string>(1);
        }

        /// <summary>
        /// Splitting on commas keeps empty and space-padded parts. "A, B" becomes "A" and " B", and
        /// an empty element becomes a list with one empty string.
        /// </summary>
        internal ComConversionInformation(AppVPackage package, XmlNode manifestNode, XmlNamespaceManager nsMgr)
            : this(package)
        {
            foreach (XmlNode node in manifestNode.ChildNodes)
            {
                switch (node.LocalName)
                {
                    case "Readable":
                        // This replaces the list created by the constructor, so if an element
                        // appears more than once, the last one wins.
                        Readable = new List<string>(node.InnerText.Split(new char[]{','}));
                        break;
                    case "ReadWritable":
                        ReadAndWritable = new List<string>(node.InnerText.Split(new char[]{','}));
                        break;
                }
            }
        }
    }
}
