/*
 * Gives the IdentifierTable of DuplicateFileRecord rows its table name, DuplicateFile.
 */
namespace BusinessLayer.Tables.FileSystem
{
    internal class DuplicateFile : IdentifierTable<DuplicateFileRecord>
    {
        public override string TableName
        {
            get { return "DuplicateFile"; }
        }
    }
}
