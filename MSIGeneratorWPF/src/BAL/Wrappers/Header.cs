using MSIGeneratorWPF.Collections;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// A column header of the project's lists: its text and the filter it offers (text, or state check boxes).
    /// </summary>
    public class Header : BasicWrapper
    {
        public HeaderType HeaderType { get; set; }
        public string HeaderText { get; set; }
        public string FilterDescription { get; set; }
        public bool IsTextFilter { get; set; }
        public bool IsNumeric { get; set; }
        public string TextFilter { get; set; }
        public string TextFilterExcl { get; set; }
        public string LessOrMoreIncl { get; set; }
        public string LessOrMoreExcl { get; set; }
        public bool IsFilteredIncl { get; set; }
        public bool IsFilteredExcl { get; set; }
        public DispatchedObservableCollection<HeaderCheckBoxWrapper> Filters { get; set; }
        public DispatchedObservableCollection<HeaderCheckBoxWrapper> FiltersExcl { get; set; }

        public override string ToString()
        {
            return HeaderText;
        }
    }
}
