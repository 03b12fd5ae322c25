namespace Helpers
{
    using Lorvevo.LibV.Data;

    /// <summary>
    /// Holds a type library id read from a manifest
    /// </summary>
    internal sealed class TypeLibraryIdHolder
    {
        /// <summary>
        /// Remains the default ComGuid until a TypeLibraryId node is read.
        /// </summary>
        public ComGuid TypeLibraryId;
    }
}
