/*
 * Records one named feature's old and new values, its captured state and an integer attribute
 * value, all as plain settable properties with no checks.
 */
using System.Security.Cryptography.X509Certificates;

namespace MSIGeneratorWPF.UI.Wizards.TailoringEntities
{
    public class FeatureItem
    {

        #region Members
        public string Name { get; set; }

        public FeatureItemValue OldValue { get; set; }

        public FeatureItemValue NewValue { get; set; }

        public ItemCapturedState CapturedState { get; set; }

        public int Attributes { get; set; }
        #endregion
    }
}
