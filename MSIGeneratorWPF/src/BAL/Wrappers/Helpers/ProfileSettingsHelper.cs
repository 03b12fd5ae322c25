/*
 * Writes one named value into a profile XML file on disk, creating the Profile element and the
 * property element when they are missing, and saves the file in place.
 */
using System.Xml;

namespace MSIGeneratorWPF.BAL.Wrappers.Helpers
{
    public class ProfileSettingsHelper
    {
        public static void SaveOneProperty(string profileConfigPath, string propertyName, string propertyValue)
        {
            try {
                XmlDocument profileDocument = new XmlDocument();
                // A null resolver stops Load from fetching external resources the file refers to,
                // such as a DTD.
                profileDocument.XmlResolver = null;
                profileDocument.Load(profileConfigPath);
                XmlNode profileNode;
                XmlNodeList profileNodes = profileDocument.GetElementsByTagName("Profile");
                // Without a Profile element, a new one is appended at document level. When the
                // file already has a different root element this append throws, the catch below
                // absorbs it, and the file is left unchanged.
                if (profileNodes.Count == 0) {
                    XmlElement mainNode = profileDocument.CreateElement("Profile");
                    profileDocument.AppendChild(mainNode);
                    profileNode = mainNode;
                }
                else {
                    profileNode = profileNodes[0];
                }
                // The property is looked up by tag name across the whole document, not only under
                // Profile, and the first match is reused; a new element is created under the
                // profile node only when none exists.
                XmlNodeList propertyNodes = profileDocument.GetElementsByTagName(propertyName);
                XmlNode propertyNode;
                if (propertyNodes.Count == 0) {
                    propertyNode = profileDocument.CreateElement(propertyName);
                    profileNode.AppendChild(propertyNode);
                }
                else {
                    propertyNode = propertyNodes[0];
                }
                // InnerText replaces any existing child content of the element with the new text.
                propertyNode.InnerText = propertyValue;
                // Every failure from load to save, including a missing file, is swallowed, so
                // callers get no sign that nothing was written.
                profileDocument.Save(profileConfigPath);
            }
            catch { }
        }


    }
}
