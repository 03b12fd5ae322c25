/*
 * Records a named property's old and new string values and captured state.
 */
namespace MSIGeneratorWPF.UI.Wizards.TailoringEntities
{
    public class PropertyItem
    {
        public string Name { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }

        public ItemCapturedState CapturedState { get; set; }

        /// <summary>
        /// Computed on each read, so it always matches CapturedState.
        /// </summary>
        public string CapturedStateString { get { return CapturedState.ToString(); } }
    }
}
