using BusinessLayer.TreeProcessing.ImportExport;
using ZetaLongPaths;

namespace AppXBuilder.DataObjects
{
    public class MappedFile : MappedElement
    {
        public MappedFile(TFile file, string oldElement, string newElement)
            : base(file, oldElement, newElement)
        {
        }

        /// <summary>
        /// Copies the captured file (OldElement) to its package path, making the folder first.
        /// </summary>
        protected override void CreateNewElement(bool overwrite)
        {
            ZlpIOHelper.CreateDirectory(ZlpPathHelper.GetDirectoryPathNameFromFilePath(NewElement));
            ZlpIOHelper.CopyFile(OldElement, NewElement, overwrite);
        }
    }
}
