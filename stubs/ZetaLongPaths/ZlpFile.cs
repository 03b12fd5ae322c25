// Stand-in for ZetaLongPaths.ZlpFile (003's DirectoryParser names it as an alias and calls none of its members).
namespace ZetaLongPaths
{
    public static class ZlpFile
    {
    }
}
