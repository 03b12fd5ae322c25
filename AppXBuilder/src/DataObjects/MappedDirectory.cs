/*
 * Makes a captured folder at its package path (NewElement); MappedElement.InitNewElement calls
 * CreateNewElement and turns any exception into a false result.
 */
using BusinessLayer.TreeProcessing.ImportExport;
using ZetaLongPaths;

namespace AppXBuilder.DataObjects
{
    public class MappedDirectory : MappedElement
    {
        public MappedDirectory(TDirectory directory, string oldElement, string newElement)
            : base(directory, oldElement, newElement)
        {
        }

        protected override void CreateNewElement(bool overwrite)
        {
            ZlpIOHelper.CreateDirectory(NewElement);
        }
    }
}
