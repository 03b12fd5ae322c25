using System;
using System.Collections.Generic;
using VALVINEX.Common.Logging;
using BusinessLayer.Common.Utils;
using System.Linq;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Shared registry keys helper
    /// All registry keys specified in a shared_keys_list for msi_template.xml are shared keys. 
    /// Other keys which are not in this list might be specified as "shared" with "shared="true""
    /// attribute.
    /// </summary>
    internal class SharedRegKeysHelper
    {
        private readonly List<SpecialKey> specialKeys = new List<SpecialKey>();

        /// <summary>
        /// Helper for checking if specified registry key is shared or not.
        /// </summary>
        public SharedRegKeysHelper()
        {
            Initialize();
        }

        /// <summary>
        /// Check if specific key is shared.
        /// All keys not mentioned in shared_keys_list are default registry.
        /// All registry keys specified in a shared_keys_list for msi_template.xml are shared keys. 
        /// Other keys which are not in this list might be specified as "shared" with "shared="true""
        /// attribute.
        /// </summary>
        /// <param name="keyPath">registry key path</param>
        /// <returns>True if key is a shared key</returns>
        public bool IsShared(string keyPath)
        {
            // WOW6432Node is dropped so 32-bit and 64-bit views of a key match the same entries.
            string checkKey = keyPath.ToLowerInvariant().Replace("\\wow6432node\\", "\\");

            // The longest matching prefix wins, so a nested entry overrides its parent entry.
            var matchingKeys = specialKeys.Where(key => checkKey.StartsWith(key.Key, StringComparison.InvariantCultureIgnoreCase)).Select(key => new { key, len = key.Key.Length }).OrderByDescending(a => a.len).Select(a => a.key);

            var specialKey = matchingKeys.FirstOrDefault();

            // Keys matching no entry count as shared.
            return specialKey == null || specialKey.IsShared;
        }

        public bool AddAs64BitRegistry { get; private set; }

        private void Initialize()
        {
            var templateData = SystemData.MsiTemplate;
            if (templateData == null)
            {
                throw new ApplicationException("SystemData.MsiTemplate is not initialized");
            }
            var sharedKeysList = templateData.Element("registry") != null ? templateData.Element("registry").Element("shared_keys_list") : null;
            if (sharedKeysList == null)
            {
                Logger.Log(LogLevel.Fatal, "There is no information about shared keys in msi_template.xml skipping all shared keys checks");
                // With no list every key is shared and 64-bit registry is assumed.
                AddAs64BitRegistry = true;
                return;
            }

            AddAs64BitRegistry = true;
            bool parsedAddAs64Bit;
            // A missing or unparsable attribute leaves the default of true.
            if (sharedKeysList.Attribute("add_as_x64_registry") != null &&
                bool.TryParse(sharedKeysList.Attribute("add_as_x64_registry").Value, out parsedAddAs64Bit))
                AddAs64BitRegistry = parsedAddAs64Bit;

            foreach (var key in sharedKeysList.Elements("key"))
            {
                var isSharedAttr = key.Attribute("shared");
                // Entries without a "shared" attribute are ignored and so fall back to shared.
                if (isSharedAttr != null)
                {
                    specialKeys.Add(new SpecialKey(key.Value, isSharedAttr.Value.Equals("true", StringComparison.InvariantCultureIgnoreCase)));
                }
            }
        }

        public class SpecialKey
        {
            public SpecialKey(string key, bool isShared)
            {
                Key = key;
                IsShared = isShared;
            }
            public string Key { get; private set; }
            public bool IsShared { get; private set; }
        }
    }
}
