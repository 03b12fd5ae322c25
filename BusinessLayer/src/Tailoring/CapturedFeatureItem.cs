/*
 * Holds one feature's definition together with the state captured while emulating an install, and
 * reads its Attributes bitmask through FeatureHelper. The definition fields feed
 * EqualsByInitialFields and EqualsByLevelAndAttribute, while WillBeinstalled tests Level against
 * an install level. FeatureHelper reads and rewrites the run-from-source and advertise bits on
 * plain integers, so it also works on values not taken from an item.
 */
using System;

namespace BusinessLayer.Tailoring
{
    /// <summary>
    /// Row of the Feature table plus the runtime state captured during emulation.
    /// </summary>
    public class CapturedFeatureItem
    {
        public string Feature { get; set; }

        public string Parent { get; set; }

        public string Title { get; set; }

        public string Descritpion { get; set; }

        public string Display { get; set; }

        public int Level { get; set; }

        public string Directory { get; set; }

        public int Attributes { get; set; }

        public int? RuntimeLevel { get; set; }

        public int? RuntimeAttributes { get; set; }

        /// <summary>
        /// ChangeHelper reads this as the requested state: null or 0 means not installed, 1
        /// installed, 2 run from source and 4 advertised. Any other value produces no change
        /// report.
        /// </summary>
        public int? Select { get; set; }

        public string Action { get; set; }

        public string ActionRequested { get; set; }

        public string Installed { get; set; }

        public string Handle { get; set; }

        public string RuntimeFlags { get; set; }

        public string DefaultSelect { get; set; }

        public int ColumnsCount { get; set; }

        /// <summary>
        /// Inclusive: with installLevel 3, a feature of Level 3 is installed and one of Level 4 is
        /// not.
        /// </summary>
        public bool WillBeinstalled(int installLevel)
        {
            // A Level of 0 or less never installs, whatever installLevel is, and with installLevel
            // 0 nothing passes.
            return this.Level > 0 && this.Level <= installLevel;
        }

        /// <summary>
        /// Returns false whenever the advertise bit is set, even if the run-from-source bit is set
        /// too.
        /// </summary>
        public bool IsRunFromSource => FeatureHelper.IsRunFromSource(this.Attributes);

        public bool IsAdvertised => FeatureHelper.IsAdvertised(this.Attributes);

        /// <summary>
        /// String fields are compared case-sensitively, and the runtime fields are ignored.
        /// </summary>
        public bool EqualsByInitialFields(CapturedFeatureItem itemToCheck)
        {
            if (itemToCheck == null)
            {
                return false;
            }

            // Display and ColumnsCount are also left out, and two null strings count as equal.
            return string.Equals(this.Feature, itemToCheck.Feature)
                   && string.Equals(itemToCheck.Parent, this.Parent)
                   && string.Equals(itemToCheck.Title, this.Title)
                   && string.Equals(itemToCheck.Descritpion, this.Descritpion)
                   && Equals(itemToCheck.Level, this.Level)
                   && string.Equals(itemToCheck.Directory, this.Directory)
                   && Equals(itemToCheck.Attributes, this.Attributes);
        }

        public bool EqualsByLevelAndAttribute(CapturedFeatureItem itemToCompare)
        {
            if (itemToCompare == null)
            {
                return false;
            }

            // The Feature name is not compared, so two different features with the same Level and
            // Attributes match.
            return this.Level == itemToCompare.Level
                && this.Attributes == itemToCompare.Attributes;
        }

        public override string ToString()
        {
            // Null runtime values are formatted as empty text between the quotes.
            return string.Format("Feature:'{0}', Parent:'{1}', Title:'{2}', Descritpion:'{3}', Display:'{4}', Level:'{5}', Directory:'{6}', Attributes:'{7}',  RuntimeLevel:'{8}', RuntimeAttributes:'{9}', Select:'{10}', Action:'{11}', ActionRequested:'{12}', Installed:'{13}', Handle:'{14}', RuntimeFlags:'{15}', DefaultSelect:'{16}', ColumnsCount:'{17}'", this.Feature, this.Parent, this.Title, this.Descritpion, this.Display, this.Level, this.Directory, this.Attributes, this.RuntimeLevel, this.RuntimeAttributes, this.Select, this.Action, this.ActionRequested, this.Installed, this.Handle, this.RuntimeFlags, this.DefaultSelect, this.ColumnsCount);
        }
    }

    public static class FeatureHelper
    {
        /// <summary>
        /// Bit 1 means run from source, but the advertise bit 4 wins: 5 gives false and 1 gives
        /// true.
        /// </summary>
        public static bool IsRunFromSource(int attributesValue)
        {
            return (attributesValue & (int)FeatureAttributesValues.RunFromSource) != 0 && !IsAdvertised(attributesValue);
        }

        public static bool IsAdvertised(int attributesValue)
        {
            // Any value with bit 4 set counts: 12 gives true and 3 gives false.
            return (attributesValue & (int)FeatureAttributesValues.Advertised) != 0;
        }

        /// <summary>
        /// Clears bits 1, 2 and 4, then sets bit 1: 6 becomes 1.
        /// </summary>
        public static int SetRunFromSource(int attributesValue)
        {
            var valueToClear = 7;
            // Higher bits survive, so 13 becomes 9, because 13 & ~7 is 8 and setting bit 1 adds 1.
            return (attributesValue & ~valueToClear) | (int)FeatureAttributesValues.RunFromSource;
        }

        public static int SetAdvertised(int attributesValue)
        {
            // Clears bits 4, 8 and 16, then sets bit 4: 25 becomes 5.
            var valueToClear = 28;
            // Bits 1 and 2 are kept, so 3 becomes 7, and IsRunFromSource then returns false for it
            // because the advertise bit wins.
            return (attributesValue & ~valueToClear) | (int)FeatureAttributesValues.Advertised;
        }
    }
}
