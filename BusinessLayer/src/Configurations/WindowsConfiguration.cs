/*
 * Keeps a process-wide list of named window placements. The static constructor loads it once from
 * a per-user windows.config, which is first copied from the installation's windows.config if
 * absent. Callers get or create entries through GetWindowSet, change them in place, and call Save,
 * which rebuilds the file's sets element from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;

using ZetaLongPaths;

namespace BusinessLayer.Configurations
{
    /// <summary>
    /// Per-user window settings (state, size and position).
    /// </summary>
    public class WindowsConfiguration
    {
        /// <summary>
        /// Mutable state and geometry of one window, keyed by Name. GetWindowSet returns the same
        /// objects that Save writes.
        /// </summary>
        public class WindowSet
        {
            public string Name { get; set; }
            public string State { get; set; }
            public double Height { get; set; }
            public double Width { get; set; }
            public double Left { get; set; }
            public double Top { get; set; }

            public WindowSet(string name, string state, double height, double width, double left, double top)
            {
                Name = name;
                State = state;
                Height = height;
                Width = width;
                Left = left;
                Top = top;
            }
        }

        public static List<WindowSet> WindowSets { get; set; }

        // per-user config file location
        private static string PerUserConfig { get { return ZlpPathHelper.Combine(GeneralConfiguration.PerUserStorage, "windows.config"); } }

        /// <summary>
        /// Runs once before the type is first used. An exception thrown here, such as a missing
        /// installation file, reaches callers wrapped in a TypeInitializationException.
        /// </summary>
        static WindowsConfiguration()
        {
            WindowSets = new List<WindowSet>();

            LoadConfiguration();
        }

        private static void LoadConfiguration()
        {
            var perInstallationConfig = ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "windows.config");

            // The installation copy is required even when a per-user file already exists.
            if (!ZlpIOHelper.FileExists(perInstallationConfig))
            {
                throw new System.IO.FileNotFoundException(Messages.GetText("EXCEPTION_CONFFILE"), perInstallationConfig);
            }

            if (!ZlpIOHelper.FileExists(PerUserConfig))
            {
                // make sure the per-user folder exists before copying the file there
                if (!ZlpIOHelper.DirectoryExists(GeneralConfiguration.PerUserStorage))
                {
                    ZlpIOHelper.CreateDirectory(GeneralConfiguration.PerUserStorage);
                }

                // Overwrite is false, and the copy only happens when the per-user file is absent,
                // so existing user settings are kept.
                ZlpIOHelper.CopyFile(perInstallationConfig, PerUserConfig, false);
            }

            var configDoc = XDocument.Load(PerUserConfig);

            if (configDoc.Root == null)
            {
                return;
            }

            // Descendants matches set elements at any depth. Entries without a non-empty name are
            // skipped, and duplicate names are all added.
            foreach (var elem in configDoc.Root.Descendants("set"))
            {
                var nameAttr = elem.Attribute("name");

                if (nameAttr != null && !string.IsNullOrEmpty(nameAttr.Value))
                {
                    var stateAttr = elem.Attribute("state");
                    var heightAttr = elem.Attribute("height");
                    var widthAttr = elem.Attribute("width");
                    var leftAttr = elem.Attribute("left");
                    var topAttr = elem.Attribute("top");

                    var state = stateAttr != null && !string.IsNullOrEmpty(stateAttr.Value) ? stateAttr.Value : "Normal";
                    var height = heightAttr != null && !string.IsNullOrEmpty(heightAttr.Value) ? Convert.ToDouble(heightAttr.Value) : 150;
                    var width = widthAttr != null && !string.IsNullOrEmpty(widthAttr.Value) ? Convert.ToDouble(widthAttr.Value) : 732;
                    var left = leftAttr != null && !string.IsNullOrEmpty(leftAttr.Value) ? Convert.ToDouble(leftAttr.Value) : 0;
                    var top = topAttr != null && !string.IsNullOrEmpty(topAttr.Value) ? Convert.ToDouble(topAttr.Value) : 0;

                    WindowSets.Add(new WindowSet(nameAttr.Value, state, height, width, left, top));
                }
            }
        }

        public static WindowSet GetWindowSet(string name)
        {
            return GetWindowSet(name, false);
        }

        /// <summary>
        /// Names are compared with string.CompareTo, which is culture-sensitive and case-sensitive,
        /// and the first match wins. With create set, a missing name gets a new entry with empty
        /// state and zero geometry, added to the list so Save persists it. Otherwise null is
        /// returned.
        /// </summary>
        public static WindowSet GetWindowSet(string name, bool create)
        {
            var ret = WindowSets.Where(set => set.Name.CompareTo(name) == 0).FirstOrDefault();

            if (create && ret == null)
            {
                ret = new WindowSet(name, string.Empty, 0, 0, 0, 0);
                WindowSets.Add(ret);
            }

            return ret;
        }

        public static void Save()
        {
            var doc = new XmlDocument();
            doc.Load(PerUserConfig);

            // Only the first sets element is rebuilt. RemoveAll drops its children and attributes,
            // while the rest of the file stays as loaded.
            var settings = doc.GetElementsByTagName("sets")[0];
            settings.RemoveAll();

            foreach (var set in WindowSets)
            {
                var elem = doc.CreateElement("set");
                elem.SetAttribute("name", set.Name);
                elem.SetAttribute("state", set.State);
                // Numbers are written with the current culture, matching how LoadConfiguration
                // parses them.
                elem.SetAttribute("height", set.Height.ToString());
                elem.SetAttribute("width", set.Width.ToString());
                elem.SetAttribute("left", set.Left.ToString());
                elem.SetAttribute("top", set.Top.ToString());
                settings.AppendChild(elem);
            }

            doc.Save(PerUserConfig);
        }
    }
}
