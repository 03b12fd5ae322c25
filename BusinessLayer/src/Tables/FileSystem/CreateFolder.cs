using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// Rows of the CreateFolder table, keyed by directory.
    /// </summary>
    class CreateFolder : IdentifierTable<CreateFolderRecord>
    {
        public override string TableName
        {
            get {  return "CreateFolder"; }
        }

        /// <summary>
        /// A second component for the same directory gets a row of its own under a new key; the
        /// first row stays under the directory.
        /// </summary>
        public void AddRecord(Identifier directoryId, Identifier componentId)
        {
            var key = ContainsKey(directoryId) && this[directoryId].Component != componentId ? NewUniqueKey(directoryId.ToString()) : directoryId;
            this[key] = new CreateFolderRecord(directoryId, componentId);
        }
    }
}
