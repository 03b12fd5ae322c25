using System.Xml;

namespace MSIGeneratorWPF.BAL.Wrappers.Helpers
{
    public class ProfileSettingsHelper
    {
        /// <summary>
        /// Sets the text of a single element, creating &lt;Profile&gt; and the property element if
        /// either is missing, then saves the file. Any failure, including a missing or unreadable
        /// file, is swallowed, so the caller gets no signal that nothing was written.
        /// </summary>
        public static void SaveOneProperty(string profileConfigPath, string propertyName, string propertyValue)
        {
            try {
                XmlDocument xCDoc = new XmlDocument();
                // A null resolver stops Load from fetching external DTDs or entities.
                xCDoc.XmlResolver = null;
                xCDoc.Load(profileConfigPath);
                XmlNode xCDocNode;
                XmlNodeList xmlNodeList = xCDoc.GetElementsByTagName("Profile");
                if (xmlNodeList.Count == 0) {
                    // Appending a second root to a document that already has one throws; the catch
                    // above hides that.
                    XmlElement mainNode = xCDoc.CreateElement("Profile");
                    xCDoc.AppendChild(mainNode);
                    xCDocNode = mainNode;
                }
                else {
                    xCDocNode = xmlNodeList[0];
                }
                // The search covers the whole document, not just the Profile node, so the first
                // element with this name anywhere is the one updated.
                XmlNodeList list = xCDoc.GetElementsByTagName(propertyName);
                XmlNode propertyNode;
                if (list.Count == 0) {
                    propertyNode = xCDoc.CreateElement(propertyName);
                    xCDocNode.AppendChild(propertyNode);
                }
                else {
                    propertyNode = list[0];
                }
                propertyNode.InnerText = propertyValue;
                xCDoc.Save(profileConfigPath);
            }
            catch { }
        }


    }
}
