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
        /// Adding a second row for the same directory replaces the first, so each directory keeps
        /// only its last component.
        /// </summary>
        public void AddRecord(Identifier directoryId, Identifier componentId)
        {
            this[directoryId] = new CreateFolderRecord(directoryId, componentId);
        }
    }
}
