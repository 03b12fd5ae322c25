namespace BusinessLayer.Tables.FileSystem
{
}
