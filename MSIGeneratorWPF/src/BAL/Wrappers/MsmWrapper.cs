/*
 * Keeps static MSM state: three click flags and one MsmItems collection, created once in the
 * static constructor so that all instances share the same list.
 */
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.Collections;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class MsmWrapper : BasicWrapper
    {
        public static bool DisableClicked { get; set; }
        public static bool IgnoreClicked { get; set; }
        public static bool ApplyClicked { get; set; }
        public static DispatchedObservableCollection<FoundMsmItem> MsmItems { get; set; }

        static MsmWrapper()
        {
            MsmItems = new DispatchedObservableCollection<FoundMsmItem>();
        }
       
    }
}
