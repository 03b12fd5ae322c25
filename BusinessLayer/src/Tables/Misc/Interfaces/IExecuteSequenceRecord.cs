using DataLayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc.Interfaces {
    /// <summary>
    /// Type safe representation of a ExecuteSequenceRecord record.
    /// </summary>
    public interface IExecuteSequenceRecord {
        /// <summary>
        /// Action must not be null. Condition and Sequence may be absent, with a null Sequence
        /// meaning no number.
        /// </summary>
        [BusinessLayer.Utils.NotNullable]
        Identifier Action { get; set; }

        Condition Condition { get; set; }

        int? Sequence { get; set; }
    }
}
