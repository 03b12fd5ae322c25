/*
 * Holds one captured directory entry, with its parent and default directory plus three extra text
 * fields, and can compare or print it.
 */
namespace BusinessLayer.Tailoring
{
    public class CapturedDirectoryItem
    {
        public string Directory { get; set; }

        public string Parent { get; set; }

        public string DefaultDir { get; set; }

        public string FieldNumber7 { get; set; }

        public string FieldNumber8 { get; set; }

        public string FieldNumber9 { get; set; }

        /// <summary>
        /// Compares only Directory, Parent and DefaultDir, using ordinal string equality. The three
        /// numbered fields are ignored, and a null argument gives false.
        /// </summary>
        public bool EqualsByContent(CapturedDirectoryItem itemToCompare)
        {
            if (itemToCompare == null)
            {
                return false;
            }

            return string.Equals(this.Directory, itemToCompare.Directory)
                   && string.Equals(this.Parent, itemToCompare.Parent)
                   && string.Equals(this.DefaultDir, itemToCompare.DefaultDir);
        }

        public override string ToString()
        {
            // The placeholder indices are out of order, but each label still prints its own field;
            // for example, index 5 is FieldNumber7.
            return string.Format("Directory:'{0}', Parent:'{1}', DefaultDir:'{2}', Field7:'{5}', Field8:'{3}', Field9:'{4}'", this.Directory, this.Parent, this.DefaultDir, this.FieldNumber8, this.FieldNumber9, this.FieldNumber7);
        }
    }
}
