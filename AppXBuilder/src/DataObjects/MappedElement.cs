using System;
using BusinessLayer.TreeProcessing.ImportExport;

namespace AppXBuilder.DataObjects
{
    /// <summary>
    /// A captured file system element and the path it takes in the package.
    /// </summary>
    public abstract class MappedElement
    {
        protected MappedElement(TNode node, string oldElement, string newElement)
        {
            Node = node;
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TNode Node { get; private set; }

        public string OldElement { get; private set; }

        public string NewElement { get; private set; }

        /// <summary>
        /// Why InitNewElement failed; null while it has not failed.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Makes the element at its new path; false (with Exception set) when that fails.
        /// </summary>
        public bool InitNewElement(bool overwrite)
        {
            try
            {
                CreateNewElement(overwrite);
                return true;
            }
            catch (Exception ex)
            {
                Exception = ex;
                return false;
            }
        }

        protected abstract void CreateNewElement(bool overwrite);
    }
}
