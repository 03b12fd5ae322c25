using System.Text;
using LorveVo.LibV.Structures;

namespace LorveVo.LibV.Encoder
{
    /// <summary>
    /// Specifies additional parameters and helper data for encoding and merging (used to alter the output of encoding process).
    /// </summary>
    public class EncodingAdditionalParameters
    {
        /// <summary>
        /// Both names are stored unchecked and may be left null.
        /// </summary>
        private string fHistoryEntryAccountName;
        private string fHistoryEntryMachineName;

        /// <summary>
        /// Gets or sets the name of the account used to produce encoding.
        /// </summary>
        /// <value> 
        /// The name of account or null (empty string) / leave property unset if account is not relevant.
        /// </value>
        public string HistoryEntryAccountName
        {
            get { return fHistoryEntryAccountName; }
            set { fHistoryEntryAccountName = value; }
        }

        /// <summary>
        /// Gets or sets the name of the machine we encoded the package on.
        /// </summary>
        /// <value>The name of the machine.</value>
        public string HistoryEntryMachineName
        {
            get
            {
                return fHistoryEntryMachineName;
            }
            set
            {
                fHistoryEntryMachineName = value;
            }
        }
    }
}
