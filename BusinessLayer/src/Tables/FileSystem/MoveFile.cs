/*
 * Gives the IdentifierTable of MoveFileRecord rows its table name, MoveFile.
 */
namespace BusinessLayer.Tables.FileSystem
{
    internal class MoveFile : IdentifierTable<MoveFileRecord>
    {
        public override string TableName
        {
            get { return "MoveFile"; }
        }
    }
}
