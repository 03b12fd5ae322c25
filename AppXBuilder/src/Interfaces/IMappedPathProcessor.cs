using AppXBuilder.DataObjects;
using BusinessLayer.TreeProcessing.ImportExport;

namespace AppXBuilder.Interfaces
{
    /// <summary>
    /// Maps captured file system nodes to their package paths and makes them there.
    /// </summary>
    interface IMappedPathProcessor
    {
        MappedElement MapElement(TNode node);

        bool Copy(MappedElement mappedPath, bool overwrite);
    }
}
