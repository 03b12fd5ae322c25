using System;
using System.Collections.Generic;
using System.Xml.Linq;
using BusinessLayer.Utils;
using ZetaLongPaths;

namespace BusinessLayer.Tables.NET
{
    internal class Win32AssemblyInfo
    {
        List<string> _fileNamesLowercase;

        private Win32AssemblyInfo()
        {
        }

        public static Win32AssemblyInfo Parse(string manifestPath)
        {
            var result = new Win32AssemblyInfo();

            if (!ZlpIOHelper.FileExists(manifestPath))
            {
                return null;
            }

            XDocument manifestXML;
            try
            {
                manifestXML = XDocument.Load(manifestPath);
            }
            catch
            {
                return null;
            }

            result.IsWin32Assembly = false;

            var assemblyIdentityElement = manifestXML.Root.Element(XName.Get("assemblyIdentity", "urn:schemas-microsoft-com:asm.v1"));

            if (assemblyIdentityElement != null)
            {
                var assemblyType = assemblyIdentityElement.Attribute("type");
                if (assemblyType != null && (assemblyType.Value == "win32" || assemblyType.Value == "win32-policy"))
                {
                    result.Type = assemblyType.Value;
                    var assemblyName = assemblyIdentityElement.Attribute("name");
                    var version = assemblyIdentityElement.Attribute("version");
                    var processorArchitecture = assemblyIdentityElement.Attribute("processorArchitecture");
                    var publicKeyToken = assemblyIdentityElement.Attribute("publicKeyToken");

                    if (assemblyName != null && version != null && processorArchitecture != null)
                    {
                        result.Name = assemblyName.Value;
                        result.Version = version.Value;
                        result.ProcessorArchitecture = processorArchitecture.Value;
                        result.PublicKeyToken = publicKeyToken != null ? publicKeyToken.Value : null;

                        result.IsWin32Assembly = true;
                        result.ManifestName = FileSystemHelper.GetFileNameWithoutExtension(manifestPath);

                        if (result.Type == "win32")
                        {
                            var fileElements = manifestXML.Descendants(XName.Get("file", "urn:schemas-microsoft-com:asm.v1"));
                            result._fileNamesLowercase = new List<string>();
                            foreach (var fileElement in fileElements)
                            {
                                var fileNameAttribute = fileElement.Attribute("name");
                                if (fileNameAttribute != null)
                                {
                                    result._fileNamesLowercase.Add(fileNameAttribute.Value.ToLower());
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        public bool IsWin32Assembly { get; private set; }
        public string Type { get; private set; }
        public string Name { get; private set; }
        public string ProcessorArchitecture { get; private set; }
        public string Version { get; private set; }
        public string PublicKeyToken { get; private set; }
        public string ManifestName { get; private set; }

        public List<string> FileNamesLowercase
        {
            get
            {
                return _fileNamesLowercase;
            }
        }
    }
}
