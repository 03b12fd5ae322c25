namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// One state check box of a header's filter ("Created", "Modified", "Deleted") for the included ("Incl") or excluded list.
    /// </summary>
    public class HeaderCheckBoxWrapper : BasicWrapper
    {
        private bool isChecked;

        public HeaderCheckBoxWrapper(Header header, string operation)
        {
            Header = header;
            Operation = operation;
        }

        public Header Header { get; }
        public string Operation { get; }
        public string Name { get; set; }
        public bool IsVisible { get; set; }
        public int? Count { get; set; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }
}
