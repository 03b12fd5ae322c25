/*
 * Gives the IdentifierTable of BinaryRecord rows its table name, Binary.
 */
namespace BusinessLayer.Tables.Misc
{
    internal class Binary : IdentifierTable<BinaryRecord>
    {
        public override string TableName
        {
            get { return "Binary"; }
        }
    }
}
